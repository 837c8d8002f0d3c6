/*
 * Shared helpers. Request and client ids are drawn from the static counters in Setting, and each
 * call advances them. Other members check for weekends and expiry tokens and count weekdays that
 * have no historical bars.
 */
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Settings;

namespace RALRENOR.Backend.Utilities
{
    public class Utils
    {
        public static int getNextRequestId()
        {
            // With auto ids off, the same configured id is returned on every call. Otherwise the
            // counter is incremented first and then wraps: with min 1 and max 3, a current value
            // of 3 yields 1.
            if (!Setting.autoRequestId)
            {
                return Setting.requestId;
            }
            else
            {
                Setting.currentReqId++;
                if (Setting.currentReqId > Setting.maxReqId)
                {
                    Setting.currentReqId = Setting.minReqId;
                }
                return Setting.currentReqId;
            }

        }
        public static int getNextClientId()
        {
            if (Setting.dynamicClientId)
            {

                Setting.clientId++;
                // The lower-bound check also moves a counter that started below the range back to
                // minClientId.
                if (Setting.clientId > Setting.maxClientId || Setting.clientId < Setting.minClientId)
                {
                    Setting.clientId = Setting.minClientId;
                }

            }
            else
            {
                Setting.clientId = Setting.fixedClientId;
            }





            return Setting.clientId;
        }
        public static bool isWeekend(DateOnly date)
        {
            return date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
        }

        public static int countNumberOfMissedDays(RequestAndStatistics requestAndStatistics, List<HistoData> histoDatas)
        {
            // Every bar needs a BarDateTime, because the cast fails on null. The range is
            // inclusive: Monday to Friday with bars only on Monday counts 4. Weekends never count,
            // and a ToDate before FromDate gives 0.
            List<DateOnly> hasData = histoDatas.Select(s => DateOnly.FromDateTime((DateTime)s.BarDateTime)).Distinct().OrderBy(s => s).ToList();
            int totalDays = requestAndStatistics.ToDate.Value.DayNumber - requestAndStatistics.FromDate.Value.DayNumber;
            int missedCount = 0;
            for (int i = 0; i < totalDays + 1; i++)
            {
                DateOnly dt = requestAndStatistics.FromDate.Value.AddDays(i);

                if (!hasData.Contains(dt) && !isWeekend(dt))
                {
                    missedCount++;
                }
            }
            return missedCount;
        }

        public static int countNumberOfMissedDays(RequestAndStatistics requestAndStatistics, List<HistoDataPlus> histoDatas)
        {
            List<DateOnly> hasData = histoDatas.Select(s => DateOnly.FromDateTime((DateTime)s.BarDateTime)).Distinct().OrderBy(s => s).ToList();
            int totalDays = requestAndStatistics.ToDate.Value.DayNumber - requestAndStatistics.FromDate.Value.DayNumber;
            int missedCount = 0;
            for (int i = 0; i < totalDays + 1; i++)
            {
                DateOnly dt = requestAndStatistics.FromDate.Value.AddDays(i);

                if (!hasData.Contains(dt) && !isWeekend(dt))
                {
                    missedCount++;
                }
                else if (hasData.Contains(dt))
                {
                    // Unlike the overload above, a day with data resets the count, so the result
                    // is the run of missed weekdays after the last day with data. For Monday to
                    // Thursday with bars only on Tuesday, the result is 2. Weekend days neither
                    // add nor reset.
                    missedCount = 0;
                }
            }
            return missedCount;
        }

        public static bool IsDateStringValid(string dateString)
        {
            String format = "MMMdd+yy";
            // The apostrophe is swapped for '+', which the format treats as a literal, so JAN17'25
            // parses while tokens such as 150 or CALL do not.
            return DateTime.TryParseExact(dateString.Replace("\'", "+"), 
                format, 
                System.Globalization.CultureInfo.InvariantCulture, 
                System.Globalization.DateTimeStyles.None,
                out _);
        }
    }
}
