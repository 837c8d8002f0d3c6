using IBApi;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Settings;
using RALRENOR.Backend.Tws;
using TwsStandIn;
using Xunit;

namespace RALRENOR.Tests
{
    /// <summary>
    /// Drives EWrapperImpl as TwsHist.connectLowLevel and getHistoricalFromTws do, against the TWS
    /// stand-in on a free loopback port.
    /// </summary>
    public class TwsPullTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which is read back through tws.Port
        /// when connecting.
        /// </summary>
        readonly StandInServer tws = new StandInServer(0);
        readonly EWrapperImpl wrapper = new EWrapperImpl(Setting.maxNumberOfCachedDataInEwrapper);

        public TwsPullTests()
        {
            // CurrentContract is static, so leftover bars, errors or flags from an earlier test
            // could satisfy a later waitFor if they were not cleared here.
            CurrentContract.histoData = new List<HistoData>();
            CurrentContract.ErrorMsg = null;
            CurrentContract.wasPullSuccessful = false;
            CurrentContract.headTimeStamp = null;
            tws.Start();
            EClientSocket clientSocket = wrapper.ClientSocket;
            clientSocket.SetConnectOptions("+PACEAPI");
            clientSocket.eConnect("127.0.0.1", tws.Port, 11001);
            var reader = new EReader(clientSocket, wrapper.Signal);
            reader.Start();
            // Callbacks reach the wrapper only while this loop waits on the signal and calls
            // processMsgs. It stops once the socket is disconnected, and it runs as a background
            // thread so it cannot keep the test process alive.
            new Thread(() =>
            {
                while (clientSocket.IsConnected())
                {
                    wrapper.Signal.waitForSignal();
                    reader.processMsgs();
                }
            }) { IsBackground = true }.Start();
            // A positive NextOrderId is taken as the sign that the handshake is complete and
            // requests can be sent.
            waitFor(() => wrapper.NextOrderId > 0);
        }

        public void Dispose()
        {
            wrapper.ClientSocket.eDisconnect();
            tws.Stop();
        }

        static void waitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about five seconds, then checks the condition once
            // more so that a timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        static Contract contract(string symbol) =>
            new FullRequest { Symbol = symbol, SecType = "STK", Currency = "USD", Exchange = "SMART" }.getContract();

        [Fact]
        public void AWeekOfHourlyBarsLandInTheCurrentContractWithTheRequestsFields()
        {
            var end = new DateTime(2024, 3, 8, 23, 59, 59);
            // Registers request 4001 with the fields the test expects to see stamped on every bar.
            wrapper.AddRequestDetails(4001, "AAPL", "USD", "TRADES", "STK", "1 hour", end.AddDays(-7), end);
            // For 2024 the "yyy" year pattern still yields four digits, giving
            // "20240308-23:59:59".
            wrapper.ClientSocket.reqHistoricalData(4001, contract("AAPL"), end.ToString("yyyMMdd-HH:mm:ss"), "1 W", "1 hour", "TRADES", 1, 2, false, new List<TagValue>());

            waitFor(() => CurrentContract.wasPullSuccessful);
            Assert.Equal(StandInServer.Account, CurrentContract.TwsAccountId);
            // 120 bars is five days of 24 hourly bars, Monday 4 to Friday 8 March; the earliest
            // bar is asserted below.
            Assert.Equal(5 * 24, CurrentContract.histoData.Count);
            Assert.All(CurrentContract.histoData, bar =>
            {
                Assert.Equal(("AAPL", "USD", "STK", "1 hour", "TRADES"), (bar.Identifier, bar.Cur, bar.SecType, bar.BarSize, bar.DataType));
                Assert.InRange(bar.BarDateTime.Value, end.AddDays(-7), end);
                Assert.InRange(bar.Close.Value, bar.Low.Value, bar.High.Value);
            });
            Assert.Equal(new DateTime(2024, 3, 4, 0, 0, 0), CurrentContract.histoData.Min(s => s.BarDateTime));
        }

        [Fact]
        public void TheHeadTimestampReachesTheCurrentContract()
        {
            // Request id 4002 asks for the earliest TRADES timestamp with useRTH 1 and formatDate
            // 1.
            wrapper.ClientSocket.reqHeadTimestamp(4002, contract("AAPL"), "TRADES", 1, 1);

            waitFor(() => CurrentContract.headTimeStamp != null);
            Assert.Equal(StandInServer.EarliestData, CurrentContract.headTimeStamp);
        }

        [Fact]
        public void AnUnservableSymbolGivesNoSecurityDefinitionAndNoBars()
        {
            // An empty symbol should produce error 200, "No security definition", leave histoData
            // empty and leave wasPullSuccessful false.
            wrapper.AddRequestDetails(4003, "", "USD", "TRADES", "STK", "1 hour", DateTime.Today.AddDays(-7), DateTime.Today);
            wrapper.ClientSocket.reqHistoricalData(4003, contract(""), DateTime.Today.ToString("yyyMMdd-HH:mm:ss"), "1 W", "1 hour", "TRADES", 1, 2, false, new List<TagValue>());

            waitFor(() => CurrentContract.ErrorMsg != null);
            Assert.Contains("No security definition", CurrentContract.ErrorMsg);
            Assert.Equal(200, CurrentContract.ErrorCode);
            Assert.Empty(CurrentContract.histoData);
            Assert.False(CurrentContract.wasPullSuccessful);
        }
    }
}
