/*
 * Stamps lists of requests or historical rows with the current Mountain time and the database user
 * name from settings. It edits the items in place and returns the same list.
 */
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Settings;

namespace RALRENOR.Backend.Utilities
{
    public class ByWhoByWhenAdder
    {
        public static List<RequestAndStatistics> add(List<RequestAndStatistics> requests)
        {
            // Read once before the loop so every item gets the same timestamp, whatever order the
            // parallel workers run in.
            DateTime mstNow = getCurrentMstTime();

            string dbUserName = Setting.dbUserName;
            Parallel.ForEach(requests, request =>
            {
                request.ByWhen = mstNow;
                request.ByWho = dbUserName;
            }
            );
            return requests;
        }

        public static List<HistoData> add(List<HistoData> histoDatas)
        {
            // A null list is replaced by a new empty list, so callers always get a list back; the
            // request overload has no such check and passes its list straight to Parallel.ForEach.
            if ( histoDatas != null)
            {
                DateTime mstNow = getCurrentMstTime();
                string dbUserName = Setting.dbUserName;
                Parallel.ForEach(histoDatas, histoData =>
                {
                    histoData.ByWhen = mstNow;
                    histoData.ByWho = dbUserName;
                }
                );
            }
            else
            {
                histoDatas = new List<HistoData>();
            }
            return histoDatas;
        }

        public static DateTime getCurrentMstTime(DateTime? utcDateTime = null)
        {
            if (!utcDateTime.HasValue)
            {
                utcDateTime = DateTime.UtcNow;  // Get current UTC time
            }
            // Relabels the value as UTC without shifting the clock value, since ConvertTimeFromUtc
            // rejects values whose Kind is Local.
            utcDateTime = DateTime.SpecifyKind(utcDateTime.Value, DateTimeKind.Utc);

            // FindSystemTimeZoneById throws TimeZoneNotFoundException when the host has no zone
            // with this ID.
            TimeZoneInfo mst = TimeZoneInfo.FindSystemTimeZoneById("Mountain Standard Time");
            DateTime mstTime = TimeZoneInfo.ConvertTimeFromUtc(utcDateTime.Value, mst);  // Convert UTC time to MST

            return mstTime;  // Return MST time
        }
    }
}
