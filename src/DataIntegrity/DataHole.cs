/*
 * Checks whether a pulled batch of historical bars covers enough of its date range, then either
 * sends the request back for another try or marks it complete. treat asks
 * MissedPoints.countNoOfPoints how many bars the range, currency and increment should give, and
 * compares that with the bars received. A short batch with retries left records the shortfall,
 * raises the retry count, restores the original range, appends the current database user to the
 * failed accounts and resets progress. Any other case clears the error and missed counters. The
 * request passed in is changed in place and returned.
 */
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend.DataIntegrity
{
    public class DataHole
    {
        /// <summary>
        /// The request that treat changes; the original one supplies the expected range and the
        /// dates restored on a retry.
        /// </summary>
        RequestAndStatistics requestAndStatistic;
        RequestAndStatistics originalRequestAndStatistic;
        List<HistoData> histoData;
        DateTime? fromDate;
        DateTime toDate;
        public DataHole(RequestAndStatistics requestAndStatistic, RequestAndStatistics originalRequestAndStatistic, List<HistoData> histoData, DateTime? fromDate, DateTime toDate)
        
        {
            this.requestAndStatistic = requestAndStatistic;
            this.originalRequestAndStatistic = originalRequestAndStatistic;
            this.histoData = histoData;
            this.fromDate = fromDate;
            this.toDate = toDate;
        }

        public RequestAndStatistics treat()
        {
            // With no start date there is nothing to count against, so the request comes back
            // unchanged.
            if (fromDate == null || toDate == null)
            {
                return requestAndStatistic;
            }
            var expectedNoOfHistoricalRecords = MissedPoints.countNoOfPoints((DateTime)fromDate, toDate, originalRequestAndStatistic.Currency, originalRequestAndStatistic.Increment);
            // Despite its name this is true while retries remain: NoOfRetry at or below retryNo. A
            // null NoOfRetry counts as no retries yet, so a first request may retry here.
            var isMaxRetryReached = ((requestAndStatistic.NoOfRetry ?? 0) <= Settings.Setting.retryNo);
            // A batch is short when it is below the acceptable fraction of the expected count.
            // With a fraction of 0.9 and 100 expected bars, 85 bars retry and 90 or more are
            // accepted.
            if (expectedNoOfHistoricalRecords * Settings.Setting.dataHoleAcceptablefraction > histoData.Count && isMaxRetryReached )
            {
                // Only a partial batch is logged; an empty one retries with no log line.
                if(histoData.Count > 0 && expectedNoOfHistoricalRecords > histoData.Count)
                {
                    LogManager.MsgLogger.WriteLine("data gap detected"); ;
                }
                // With 100 expected and 85 received, this stores 15.
                requestAndStatistic.NoOfMissedPoints = expectedNoOfHistoricalRecords - histoData.Count;
                System.Diagnostics.Debug.WriteLine($"Identifier:{requestAndStatistic.Identifier}, Id = {requestAndStatistic.Id}, no of missed datapoints = {requestAndStatistic.NoOfMissedPoints}");
                // A null count means no retries yet, so the first retry sets it to 1.
                if (requestAndStatistic.NoOfRetry == null)
                {
                    requestAndStatistic.NoOfRetry = 1;
                }
                else
                {
                    requestAndStatistic.NoOfRetry = requestAndStatistic.NoOfRetry + 1;
                }
                // The retry covers the original request's full range again.
                requestAndStatistic.FromDate = originalRequestAndStatistic.FromDate;
                requestAndStatistic.ToDate = originalRequestAndStatistic.ToDate;
                requestAndStatistic = FailedAccountManager.addCurrentUser2FailedAccount(requestAndStatistic);
                requestAndStatistic.Progress = 0;
                return requestAndStatistic;
            }
            // Reached by a complete batch and also by a short one past the retry limit; both leave
            // with no error and zero missed days and points.
            requestAndStatistic.Error = null;
            requestAndStatistic.NoOfMissedDays = 0;
            requestAndStatistic.NoOfMissedPoints = 0;
            return requestAndStatistic;
        }
    }
}
