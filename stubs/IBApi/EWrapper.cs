// Stand-in for the TWS API client library (see stubs/IBApi/IBApi.csproj): the receiver of TWS's
// answers, with only the callbacks this project's EWrapperImpl needs, and the bar they carry.
namespace IBApi
{
    /// <summary>
    /// Receives TWS's answers; EReader.processMsgs calls these on the thread that processes messages.
    /// </summary>
    public interface EWrapper
    {
        void nextValidId(int orderId);

        /// <summary>
        /// The accounts of the signed-in TWS user, comma separated.
        /// </summary>
        void managedAccounts(string accountsList);

        /// <summary>
        /// The earliest time TWS holds data for, in the form the request's formatDate asked for.
        /// </summary>
        void headTimestamp(int reqId, string headTimestamp);

        void historicalData(int reqId, Bar bar);

        void historicalDataEnd(int reqId, string start, string end);

        void error(int id, int errorCode, string errorMsg);
    }

    /// <summary>
    /// One historical bar. Time is epoch seconds for intraday bars asked with formatDate 2, yyyyMMdd
    /// for daily and longer bars, and yyyyMMdd-HH:mm:ss otherwise.
    /// </summary>
    public class Bar
    {
        public Bar(string time, double open, double high, double low, double close)
        {
            Time = time;
            Open = open;
            High = high;
            Low = low;
            Close = close;
        }

        public string Time { get; }
        public double Open { get; }
        public double High { get; }
        public double Low { get; }
        public double Close { get; }
    }
}
