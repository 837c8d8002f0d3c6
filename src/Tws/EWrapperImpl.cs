using IBApi;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Other;
using RALRENOR.Backend.Utilities;

namespace RALRENOR.Backend.Tws
{
    /// <summary>
    /// Receives TWS's answers and writes them to the shared state that TwsHist and DataHoleFinder
    /// read: CurrentContract and NextOrderId.
    /// </summary>
    internal class EWrapperImpl : EWrapper
    {
        /// <summary>
        /// Identifier, currency, data type, security type, bar size and step dates of each request,
        /// by request id, so every bar can be stored with the request it answers.
        /// </summary>
        private readonly LimitedSizeCache<int, RequestAndStatistics> requestDetails;

        public EWrapperImpl(int maxNumberOfCachedRequests)
        {
            requestDetails = new LimitedSizeCache<int, RequestAndStatistics>(maxNumberOfCachedRequests);
            Signal = new AutoResetReaderSignal();
            ClientSocket = new EClientSocket(this, Signal);
        }

        public EClientSocket ClientSocket { get; }

        public EReaderSignal Signal { get; }

        public int NextOrderId { get; private set; }

        public void AddRequestDetails(int reqId, string identifier, string currency, string whatToShow, string secType, string barSize, DateTime stepFromDate, DateTime stepToDate)
        {
            requestDetails.Add(reqId, new RequestAndStatistics
            {
                Identifier = identifier,
                Currency = currency,
                DataType = whatToShow,
                SecType = secType,
                Increment = barSize,
                StepFromDate = stepFromDate,
                StepToDate = stepToDate
            });
        }

        public void nextValidId(int orderId)
        {
            NextOrderId = orderId;
        }

        public void managedAccounts(string accountsList)
        {
            CurrentContract.TwsAccountId = accountsList;
        }

        /// <summary>
        /// TwsHist asks with formatDate 1, so the time arrives as text such as 20240102-09:30:00.
        /// </summary>
        public void headTimestamp(int reqId, string headTimestamp)
        {
            CurrentContract.headTimeStamp = Convertor.String2DateTime(headTimestamp);
        }

        /// <summary>
        /// TwsHist asks with formatDate 2: intraday bars carry epoch seconds, daily bars yyyyMMdd.
        /// A bar whose request is unknown, or no longer cached, is dropped.
        /// </summary>
        public void historicalData(int reqId, Bar bar)
        {
            if (!requestDetails.TryGetValue(reqId, out RequestAndStatistics request))
            {
                LogManager.MsgLogger.WriteLine($"bar for unknown request id {reqId} dropped");
                return;
            }
            bool isDaily = bar.Time.Length == 8;
            CurrentContract.histoData.Add(new HistoData
            {
                Identifier = request.Identifier,
                Cur = request.Currency,
                SecType = request.SecType,
                BarSize = request.Increment,
                DataType = request.DataType,
                BarDateTime = isDaily ? Convertor.String2Date(bar.Time)?.ToDateTime(TimeOnly.MinValue) : Convertor.UnixToMdt(bar.Time),
                Open = (decimal)bar.Open,
                High = (decimal)bar.High,
                Low = (decimal)bar.Low,
                Close = (decimal)bar.Close,
                UnixTime = isDaily ? null : long.Parse(bar.Time)
            });
        }

        public void historicalDataEnd(int reqId, string start, string end)
        {
            CurrentContract.wasPullSuccessful = true;
        }

        /// <summary>
        /// Kept in the form TwsHist matches, e.g. "Error. Id: 154, Code: 10294, Msg: ...".
        /// </summary>
        public void error(int id, int errorCode, string errorMsg)
        {
            CurrentContract.ErrorMsg = $"Error. Id: {id}, Code: {errorCode}, Msg: {errorMsg}";
            CurrentContract.ErrorCode = errorCode;
        }
    }
}
