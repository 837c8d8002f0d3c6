// Stand-in for the TWS API client library (see stubs/IBApi/IBApi.csproj). It talks to the TWS
// stand-in (stubs/TwsStandIn) over TCP in this replacement's own format: one request or answer per
// line, its fields separated by tabs.
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace IBApi
{
    /// <summary>
    /// Sends requests to TWS. Answers come back through an EReader to the EWrapper given here.
    /// </summary>
    public class EClientSocket
    {
        private readonly EReaderSignal signal;
        private readonly object sendLock = new object();
        private TcpClient? tcpClient;
        private StreamWriter? writer;
        private string connectOptions = "";
        private volatile bool connected;

        public EClientSocket(EWrapper wrapper, EReaderSignal signal)
        {
            Wrapper = wrapper;
            this.signal = signal;
        }

        internal EWrapper Wrapper { get; }

        internal StreamReader? Reader { get; private set; }

        /// <summary>
        /// Options sent to TWS with the next connection.
        /// </summary>
        public void SetConnectOptions(string connectOptions) => this.connectOptions = connectOptions;

        /// <summary>
        /// Opens the TCP connection and introduces the client; a refused connection throws.
        /// </summary>
        public void eConnect(string host, int port, int clientId)
        {
            tcpClient = new TcpClient();
            tcpClient.Connect(host, port);
            NetworkStream stream = tcpClient.GetStream();
            Reader = new StreamReader(stream, Encoding.UTF8);
            writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            connected = true;
            send(-1, "HELLO", clientId.ToString(CultureInfo.InvariantCulture), connectOptions);
        }

        public bool IsConnected() => connected;

        public void eDisconnect()
        {
            connectionClosed();
            tcpClient?.Close();
        }

        public void reqHeadTimestamp(int tickerId, Contract contract, string whatToShow, int useRTH, int formatDate)
        {
            send(tickerId, "HEAD", tickerId.ToString(CultureInfo.InvariantCulture), contract.Symbol, contract.SecType, contract.Currency, contract.Exchange,
                whatToShow, useRTH.ToString(CultureInfo.InvariantCulture), formatDate.ToString(CultureInfo.InvariantCulture));
        }

        public void reqContractDetails(int reqId, Contract contract)
        {
            send(reqId, "DETAILS", reqId.ToString(CultureInfo.InvariantCulture), contract.Symbol, contract.SecType, contract.Currency, contract.Exchange);
        }

        /// <summary>
        /// endDateTime is yyyyMMdd-HH:mm:ss in TWS's time zone; duration is "number unit" with unit S, D,
        /// W, M or Y. The stand-in answers at once and never updates a query, so keepUpToDate and
        /// chartOptions are not sent.
        /// </summary>
        public void reqHistoricalData(int tickerId, Contract contract, string endDateTime, string durationStr, string barSizeSetting, string whatToShow,
            int useRTH, int formatDate, bool keepUpToDate, List<TagValue> chartOptions)
        {
            send(tickerId, "HIST", tickerId.ToString(CultureInfo.InvariantCulture), contract.Symbol, contract.SecType, contract.Currency, contract.Exchange,
                endDateTime, durationStr, barSizeSetting, whatToShow, useRTH.ToString(CultureInfo.InvariantCulture), formatDate.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The stand-in answers every query at once, so no query is ever left to cancel.
        /// </summary>
        public void cancelHeadTimestamp(int tickerId)
        {
        }

        /// <summary>
        /// The stand-in answers every query at once, so no query is ever left to cancel.
        /// </summary>
        public void cancelHistoricalData(int reqId)
        {
        }

        /// <summary>
        /// Marks the connection closed and wakes whoever waits on the signal, so it can see that.
        /// </summary>
        internal void connectionClosed()
        {
            connected = false;
            signal.issueSignal();
        }

        private void send(int id, params string?[] fields)
        {
            lock (sendLock)
            {
                try
                {
                    if (connected)
                    {
                        writer!.WriteLine(string.Join('\t', fields.Select(f => f ?? "")));
                        return;
                    }
                }
                catch (IOException)
                {
                    connectionClosed();
                }
                catch (ObjectDisposedException)
                {
                    connectionClosed();
                }
            }
            Wrapper.error(id, 504, "Not connected");
        }
    }
}
