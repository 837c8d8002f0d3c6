/*
 * Decides which days count as working days for a currency, turns a date range into an expected
 * number of bars, and post-processes the result of a history pull on a request record. Holidays
 * answers day questions from one static dictionary of holiday dates keyed by currency code.
 * MissedPoints uses it to count working days and multiplies that count by a per-bar-size number of
 * points per day. RequestAndStatisticTreater takes a request, its original snapshot and the pulled
 * bars, and deduplicates the bars. It reads counts and flags from the static CurrentContract and
 * runs a DataHole pass, then applies a fixed sequence of private steps that set Progress, Error,
 * retry and failed-account fields. Progress 100 leaves the request finished and 0 puts it back on
 * the list, so later steps can overturn earlier ones and their order in treat matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Settings;
namespace RALRENOR.Backend.DataIntegrity
{
    /// <summary>
    /// Has no instance state. Every member reads the one public static dictionary, so a change to
    /// it affects every caller, including MissedPoints.
    /// </summary>
    public class Holidays
    {
       /// <summary>
       /// Keys are matched with the default ordinal, case-sensitive comparer, so "usd" finds
       /// nothing. The lists are parsed once when the type initializes, using the invariant
       /// culture, so the month/day/year text reads the same on any machine locale. A malformed
       /// entry would throw a TypeInitializationException and make every Holidays member unusable.
       /// Days past the last listed date have no holidays, so only weekends are excluded there.
       /// </summary>
       public static Dictionary<string, List<DateOnly>> CurHolidaysDict = new Dictionary<string, List<DateOnly>>
       {
           {
                "USD", 
                new List<DateOnly>
                {
                    DateOnly.Parse("11/12/2018", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/22/2018", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2018", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/21/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/18/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/19/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/27/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/4/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/2/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/11/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/28/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/20/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/17/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/10/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/25/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/3/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/7/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/11/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/26/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/18/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/15/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/2/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/31/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/5/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/6/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/11/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/25/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/24/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/17/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/21/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/15/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/30/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("6/20/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/4/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/5/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/11/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/24/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/26/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/2/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/16/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/20/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/7/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/29/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/4/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/4/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/10/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/23/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/15/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/19/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("3/29/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/27/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("6/19/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/4/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/2/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/11/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/28/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/20/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/17/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/18/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/26/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("6/19/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/4/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/1/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/11/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/27/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/19/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/16/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/3/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/25/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/3/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/7/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/11/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("11/26/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/18/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/15/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("3/26/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/31/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("6/18/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/5/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/6/2027", CultureInfo.InvariantCulture),
                }
            },
           {
                "CAD", 
                new List<DateOnly>
                {
                    DateOnly.Parse("12/25/2018", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/26/2018", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/18/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/19/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/20/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/1/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("8/5/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/2/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("10/14/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/26/2019", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/17/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/10/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/18/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/1/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("8/3/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/7/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("10/12/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/28/2020", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/15/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/2/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/24/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/1/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("8/2/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/6/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("10/11/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/27/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/28/2021", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/3/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/21/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/15/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/23/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/1/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("8/1/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/5/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("10/10/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/26/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/27/2022", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/2/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/20/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/7/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/22/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/3/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("8/7/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/4/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("10/9/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/26/2023", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/19/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("3/29/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/20/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/1/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("8/5/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/2/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("10/14/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/26/2024", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/17/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/18/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/19/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/1/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("8/4/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/1/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("10/13/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/26/2025", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/16/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("4/3/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/18/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/1/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("8/3/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/7/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("10/12/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/25/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("12/28/2026", CultureInfo.InvariantCulture),
                    DateOnly.Parse("1/1/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("2/15/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("3/26/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("5/24/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("7/1/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("8/2/2027", CultureInfo.InvariantCulture),
                    DateOnly.Parse("9/6/2027", CultureInfo.InvariantCulture),
                }
            }
        };

        /// <summary>
        /// Both overloads share one rule; this one only adapts the type.
        /// </summary>
        public static bool isWorkingDay(string currency, DateOnly date)
        {
            // Midnight is used because the time never matters: DayOfWeek and the holiday check
            // depend only on the calendar day.
            var dt = date.ToDateTime(new TimeOnly(0, 0, 0));
            return isWorkingDay(currency, dt);
        }

        /// <summary>
        /// The date is used as given, with no time zone conversion, so the caller's DateTime alone
        /// decides which calendar day is tested.
        /// </summary>
        public static bool isWorkingDay(string currency, DateTime date)
        {
            // Starts as true and is only cleared by the combined check below.
            var isWorkingDay = true;
            // A day is working only when it is not a holiday, not a Saturday and not a Sunday.
            // A currency missing from the dictionary has no listed holidays.
            if (!(!isHoliday(currency, date) && (date.DayOfWeek != DayOfWeek.Saturday)) || date.DayOfWeek == DayOfWeek.Sunday)
            {
                isWorkingDay = false;
            }
            return isWorkingDay;
        }

        /// <summary>
        /// Weekends are not tested here, so a Saturday returns false unless it is listed. A null
        /// currency makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static bool isHoliday(string currency, DateTime date)
        {
            var isHoliday = false;

            // Lookup is by exact currency key, and a currency with no list has no holidays. Only the
            // date part of the DateTime is compared, so any time of day on a listed date counts as a
            // holiday.
            if (CurHolidaysDict.ContainsKey(currency))
            {
                // A linear scan of the currency's list. countWorkingDays calls this once per day
                // in its range.
                isHoliday = CurHolidaysDict[currency].Contains(DateOnly.FromDateTime(date));
            }

            return isHoliday;
        }
    }

    /// <summary>
    /// Converts a date range and a bar size into an expected count of data points, from the holiday
    /// calendar and a fixed table.
    /// </summary>
    public class MissedPoints
    {
        // return no of points exactly when barsize = 1 secs, else return no of points in days it misses
        public static int countNoOfPoints(DateTime startDate, DateTime endDate, string currency, string barSize)
        {
            // The exact path needs four things: a "1 secs" bar size, a span under 24 hours, and a
            // start that is on a weekday and is not a holiday for the currency. The end's day is
            // not checked. Every other case falls through to the per-day estimate.
            if (((barSize == "1 secs") && 
                (endDate - startDate).TotalHours < 24) && 
                (
                    startDate.DayOfWeek != DayOfWeek.Saturday &&
                    startDate.DayOfWeek != DayOfWeek.Sunday
                ) &&
                ( !Holidays.isHoliday(currency, startDate))
            )
            {
                // The cast truncates fractional seconds. For example, 09:30:00 to 10:00:00.7 on a
                // Monday gives 1800.
                return (int)((endDate - startDate).TotalSeconds);
            }

            // Past this point whole days are counted inclusively, so a range that touches part of
            // a working day is charged a full day of points.
            var noOfWorkingDays = countWorkingDays(startDate, endDate, currency);

            // Keys must match exactly, including spacing and plural, as in "1 min" against "2
            // mins". An unknown bar size yields 0 rather than an exception.
            if (barSizeNoOfPointsInDay.TryGetValue(barSize, out var dayCover))
            {
                // For example, "5 mins" over Monday to Friday with no holidays is 5 working days
                // times 78, which gives 390.
                return noOfWorkingDays * dayCover;
            }

            return 0;
        }

        /// <summary>
        /// Points per day for each bar size. The second and minute entries are 23400 divided by the
        /// bar length in seconds, using integer division; "3 mins" gives 23400 / 180 = 130. "20
        /// mins" and the hour entries are fixed counts. The "1 secs" entry is only used when
        /// countNoOfPoints does not take its exact path, such as for spans of 24 hours or more.
        /// </summary>
        private static Dictionary<string, int> barSizeNoOfPointsInDay = new Dictionary<string, int>
        {
            { "1 secs", 23400 },
            { "5 secs", 23400 / 5 },
            { "10 secs", 23400 / 10 },
            { "15 secs", 23400 / 15 },
            { "30 secs", 23400 / 30 },
            { "1 min", 23400 / 60 },
            { "2 mins", 23400 / (60 * 2) },
            { "3 mins", 23400 / (60 * 3) },
            { "5 mins", 23400 / (60 * 5)},
            { "10 mins", 23400 / (60 * 10) },
            { "20 mins", 20 },
            { "30 mins", 23400 / (60 * 30) },
            { "1 hour", 7 },
            { "2 hours", 4 },
            { "3 hours", 3 },
            { "4 hours", 2 },
            { "8 hours", 1 }
        };

        /// <summary>
        /// find total working days from start date to end date
        /// </summary>
        private static int countWorkingDays(DateTime startDate, DateTime endDate, string currency)
        {
            // Uses the same test as Holidays.isWorkingDay, written out inline. An end day before
            // the start day skips the loop and returns 0.
            int workingDays = 0;

            // The loop keeps startDate's time of day and runs while its day is not later than
            // endDate's day, so each day from start to end counts once whatever the times. For
            // example, Monday to Thursday gives 4.
            for (var i = startDate; i.Date <= endDate.Date; i = i.AddDays(1))
            {
                // The loop value still carries startDate's time of day. That does not matter,
                // because isHoliday compares only the date part.
                if (i.DayOfWeek != DayOfWeek.Saturday && i.DayOfWeek != DayOfWeek.Sunday && (!Holidays.isHoliday(currency, i)))
                {
                    workingDays = workingDays + 1;
                }
            }

            // The result is at most the number of calendar days in the range, and it is less for
            // each weekend day or listed holiday.
            return workingDays;
        }
    }

    /// <summary>
    /// Carries one request through the post-pull steps in instance fields. Each treat call
    /// overwrites those fields, so an instance serves one call at a time.
    /// </summary>
    public class RequestAndStatisticTreater
    {
        /// <summary>
        /// The working request. Every private step reads it, and some replace it. treat returns it
        /// once all steps have run.
        /// </summary>
        private RequestAndStatistics requestAndStatistic;
        /// <summary>
        /// The request as it stood before the pull. handleNotSubscribed restores it.
        /// treatLivePulling and handleBreakRequest compare its FromDate and ToDate against the
        /// working request.
        /// </summary>
        private RequestAndStatistics originalRequestAndStatistic;
        /// <summary>
        /// The deduplicated bars, which are passed on to DataHole.
        /// </summary>
        private List<HistoData> histoData;
        /// <summary>
        /// Built anew on every attempt from the current fields and the pulled window.
        /// </summary>
        private DataHole dataHole;

        /// <summary>
        /// All state is set by treat, so nothing is prepared here.
        /// </summary>
        public RequestAndStatisticTreater()
        {
        }

        /// <summary>
        /// Runs the whole treatment up to five times. Any exception is logged and restarts it from
        /// the top, reassigning the fields from the arguments and restoring the retry count and
        /// failed accounts, so a rerun does not count them twice. If all five attempts throw, the
        /// request comes back with progress 0, so it is queued again rather than taken as done.
        /// </summary>
        public RequestAndStatistics treat(RequestAndStatistics requestAndStatistic, RequestAndStatistics originalRequestAndStatistic, List<HistoData> histoData, DateTime pulledFromDate, DateTime pulledToDate)
        {
            // Counts failed attempts only; a successful pass leaves the loop through break.
            var attempt = 0;
            var noOfRetry = requestAndStatistic.NoOfRetry;
            var failedAccount = requestAndStatistic.FailedAccount;
            while (attempt < 5)
            {
                try
                {
                    this.requestAndStatistic = requestAndStatistic;
                    this.requestAndStatistic.NoOfRetry = noOfRetry;
                    this.requestAndStatistic.FailedAccount = failedAccount;
                    // Progress starts at 100, so the request counts as finished unless a later
                    // step sets it back to 0.
                    this.requestAndStatistic.Progress = 100;
                    this.originalRequestAndStatistic = originalRequestAndStatistic;
                    // Bars that share timestamp, identifier, currency, security type, bar size and
                    // data type collapse to the first one in input order, and the rest of each
                    // duplicate is dropped. A null list throws in ToList, so all five attempts
                    // fail and the request returns with progress 0.
                    this.histoData = histoData
                    .ToList()
                        .GroupBy(data =>
                            new
                            {
                                data.BarDateTime,
                                data.Identifier,
                                data.Cur,
                                data.SecType,
                                data.BarSize,
                                data.DataType
                            })
                    .Select(group => group.First())
                        .ToList();

                    // Runs before countPulledData and the error-text steps, so a matching
                    // connection error is already cleared before anything else reads Error.
                    handleNotConnectedToTws();
                    // The count comes from CurrentContract.histoData, not from the deduplicated
                    // list built above.
                    countPulledData();

                    // Copies the head-timestamp flag from CurrentContract onto the request.
                    assingUsedHeadTimeStamp();
                    // Must follow countPulledData, because it decides on the DataPointperPull
                    // value set there.
                    addCurrentAsFailedToZeroPulledData();

                    // Receives the working request, the original, the deduplicated bars and the
                    // pulled window.
                    dataHole = new DataHole(this.requestAndStatistic, originalRequestAndStatistic,
                        this.histoData, pulledFromDate, pulledToDate);
                    // The private steps below go on with the request DataHole returns;
                    // handleNotSubscribed may swap that for the original, so the result is taken
                    // from this.requestAndStatistic once every step has run.
                    this.requestAndStatistic = dataHole.treat();

                    // The steps below run in a fixed order, and a later step can undo an earlier
                    // one. For example, checkProgress sets 100 because data arrived, then
                    // handleBreakRequest sets 0 because FromDate jumped, then OptReachToday can
                    // restore 100 for an option past today.
                    checkProgress();
                    handleNotSubscribed();
                    handleBreakRequest();
                    treatLivePulling();
                    OptReachToday();
                    treatStepToDate();
                    // Copies the working request into the local variable, so the return after the
                    // loop gives the treated object.
                    requestAndStatistic = this.requestAndStatistic;
                    // Stamped last, so it also applies when handleNotSubscribed swapped the
                    // original back in.
                    requestAndStatistic.TwsId = CurrentContract.TwsAccountId;
                    break;

                }
                catch (Exception ex)
                {
                    // On failure the local variable still refers to the argument passed in, not to
                    // any request a step put in the field.
                    attempt++;
                    // The interpolated exception includes its type, message and stack trace.
                    LogManager.MsgLogger.WriteLine($"Treating request {requestAndStatistic.Id} failed in attempt {attempt}: {ex}");
                    if (attempt == 5)
                    {
                        // Set only after the fifth failure; earlier failures go straight to the
                        // next attempt.
                        requestAndStatistic.Progress = 0;
                    }
                }
            }

            return requestAndStatistic;
        }

        /// <summary>
        /// A request can reach here at 100 from treat's start, and this method only raises it to
        /// 100 or lowers it to 0.
        /// </summary>
        private void checkProgress()
        {
            // Any one of these marks the request complete. Either data came back without an error,
            // or the error text (compared in lower case) says no data or no such security exists.
            // It is also complete when ToDate lies after today, or when an option has stepped past
            // today; a request with no StepToDate has not stepped anywhere.
            if ((requestAndStatistic.DataPointperPull > 0 && requestAndStatistic.HasError == false)
                || (requestAndStatistic.Error != null && requestAndStatistic.Error.ToLower().Contains("query returned no data"))
                || (requestAndStatistic.Error != null && requestAndStatistic.Error.ToLower().Contains("no historical data"))
                || (requestAndStatistic.Error != null && requestAndStatistic.Error.ToLower().Contains("no security"))
                || (requestAndStatistic.Error != null && requestAndStatistic.Error.ToLower().Contains("is ambiguous"))
                || (requestAndStatistic.ToDate.HasValue && requestAndStatistic.ToDate.Value > DateOnly.FromDateTime(DateTime.Today))
                || (requestAndStatistic.StepToDate > DateTime.Today && requestAndStatistic.SecType == "OPT")
                )
            {
                requestAndStatistic.Progress = 100;
            }

            // Runs after the first check and overrides it. An open-ended request, one with no
            // ToDate, whose step ended before today goes back with FromDate moved to the step's
            // day, so the next pull starts there. A null StepToDate never compares as less, so
            // .Value below is only reached with a value.
            if (!requestAndStatistic.ToDate.HasValue && requestAndStatistic.StepToDate < DateTime.Today)
            {
                requestAndStatistic.Progress = 0;
                requestAndStatistic.FromDate = DateOnly.FromDateTime(requestAndStatistic.StepToDate.Value);
            }
        }

        /// <summary>
        /// If nothing was pulled and the setting is on, the current account is added to the failed
        /// list and the retry count goes up. For example, a retry count of 2 becomes 3. In every
        /// other case, including no data with the setting off, the retry count is cleared to null.
        /// </summary>
        private void addCurrentAsFailedToZeroPulledData()
        {
            if (requestAndStatistic.DataPointperPull == 0 && Setting.addAccountAsFailedWhenNoDataIsPulled)
            {
                // FailedAccountManager returns the request that becomes the working one, so the
                // field is reassigned.
                requestAndStatistic = FailedAccountManager.addCurrentUser2FailedAccount(requestAndStatistic);
                increaseRetryByOne();
            }
            else
            {
                requestAndStatistic.NoOfRetry = null;
            }
        }

        /// <summary>
        /// Checked in lower case, after checkProgress, so the 0 set here overrides any 100 from
        /// that step.
        /// </summary>
        private void handleNotSubscribed()
        {
            if (
                (requestAndStatistic.Error != null
                && requestAndStatistic.Error.ToLower().Contains("no market data permissions"))
                )
            {
                // Replacing the working request with the original discards everything DataHole and
                // the earlier steps changed. Only the account marking and progress are then
                // applied.
                requestAndStatistic = originalRequestAndStatistic;
                requestAndStatistic = FailedAccountManager.addCurrentUser2FailedAccount(requestAndStatistic);
                requestAndStatistic.Progress = 0;
            }
        }

        /// <summary>
        /// Matching here is case-sensitive, unlike the lower-cased checks in the other steps. It
        /// applies only when CurrentContract pulled no bars. The error is logged and then cleared,
        /// so no later step sees it, and progress drops to 0, though later steps can still change
        /// it.
        /// </summary>
        private void handleNotConnectedToTws()
        {
            if (requestAndStatistic.Error != null
                    && (requestAndStatistic.Error.Contains("Not connected") ||
                        requestAndStatistic.Error.Contains("Connectivity between IBKR and Trader Workstation has been lost") ||
                        requestAndStatistic.Error.Contains("Already Connected") ||
                        requestAndStatistic.Error.Contains("Duplicate head time stamp") ||
                        requestAndStatistic.Error.Contains("Code: 366"))
                    && CurrentContract.histoData.Count == 0
                )
            {
                LogManager.MsgLogger.WriteLine("not written to db: " + requestAndStatistic.Error);
                requestAndStatistic.Error = null;
                requestAndStatistic.HasError = false;
                requestAndStatistic.Progress = 0;
            }
        }

        private void countPulledData()
        {
            if (requestAndStatistic.DataPointperPull == null)
            {
                requestAndStatistic.DataPointperPull = 0;
            }

            // Either value of Setting.countTwsPulledData yields CurrentContract.histoData.Count,
            // which replaces whatever the null check set.
            requestAndStatistic.DataPointperPull =
                Setting.countTwsPulledData
                    ? CurrentContract.histoData.Count
                    : CurrentContract.histoData.Count;

            // Any pulled bars clear Error. So, for example, a missing-permission error that
            // arrives along with some data no longer triggers handleNotSubscribed.
            if (requestAndStatistic.DataPointperPull != 0)
            {
                requestAndStatistic.Error = null;
            }
        }

        /// <summary>
        /// Only ever sets the flag to true. A request that already has it set keeps it, even when
        /// CurrentContract's flag is off.
        /// </summary>
        private void assingUsedHeadTimeStamp()
        {
            if (CurrentContract.useHeadTimeStamp)
            {
                requestAndStatistic.UseHeadTimeStamp = true;
            }
        }

        /// <summary>
        /// Applies to security types listed in Setting.livePullingSecs whose original request had
        /// no ToDate. Such a request always goes back with progress 0 and no ToDate, so it keeps
        /// being pulled.
        /// </summary>
        private void treatLivePulling()
        {
            if (Setting.livePullingSecs.Contains(requestAndStatistic.SecType) && originalRequestAndStatistic.ToDate == null)
            {
                requestAndStatistic.Progress = 0;
                requestAndStatistic.ToDate = null;

                // A null retry count never compares as reaching Setting.retryNo. When this block
                // is entered with a null StepToDate, .Value throws, and treat catches that as a
                // failed attempt.
                if (requestAndStatistic.NoOfRetry >= Setting.retryNo ||
                    (requestAndStatistic.Error != null && requestAndStatistic.Error.ToLower().Contains("query returned no data")) ||
                    (requestAndStatistic.Error != null && requestAndStatistic.Error.ToLower().Contains("no historical data"))
                    )
                {
                    // Moves the start to the step's day, so exhausted retries or an empty answer
                    // advance the window instead of repeating it.
                    requestAndStatistic.FromDate = DateOnly.FromDateTime(requestAndStatistic.StepToDate.Value);
                    requestAndStatistic.NoOfRetry = null;
                }

                // Any start that differs from the original's is a fresh window, so its retry count
                // starts over.
                if(requestAndStatistic.FromDate != originalRequestAndStatistic.FromDate)
                {
                    requestAndStatistic.NoOfRetry = null;
                }
            }
        }

        /// <summary>
        /// Repeats the option rule from checkProgress after the steps that set 0. This lets an
        /// option whose step is past today end at 100 even after handleNotSubscribed,
        /// handleBreakRequest or treatLivePulling reset it.
        /// </summary>
        private void OptReachToday()
        {
            if (requestAndStatistic.StepToDate > DateTime.Today && requestAndStatistic.SecType == "OPT")
            {
                requestAndStatistic.Progress = 100;
            }
        }

        /// <summary>
        /// Sends a bounded request that looks finished back to the list when its step has not yet
        /// reached ToDate and lies before today, unless the error says no data. For example, a
        /// ToDate at month end, a mid-month StepToDate before today and progress 100 together give
        /// 0 and a log line.
        /// </summary>
        private void treatStepToDate()
        {
            if (requestAndStatistic.ToDate.HasValue &&
                requestAndStatistic.StepToDate != null &&
                DateOnly.FromDateTime(requestAndStatistic.StepToDate.Value) < requestAndStatistic.ToDate.Value &&
                requestAndStatistic.Progress == 100 &&
                (requestAndStatistic.Error == null || !requestAndStatistic.Error.ToLower().Contains("query returned no data")) &&
                (requestAndStatistic.Error == null || !requestAndStatistic.Error.ToLower().Contains("no historical data")) &&
                requestAndStatistic.StepToDate < DateTime.Today)
            {
                requestAndStatistic.Progress = 0;
                LogManager.MsgLogger.WriteLine($"Step to Date {requestAndStatistic.StepToDate} < to date {requestAndStatistic.ToDate} in {requestAndStatistic.Identifier}, item backed to list");
            }
        }

        private void handleBreakRequest()
        {
            // A FromDate that moved by more than one day means a new segment is being pulled. A
            // forward shift of exactly one day does not count. Retries, failed accounts and missed
            // counts are then cleared for that segment.
            if (originalRequestAndStatistic.FromDate != requestAndStatistic.FromDate &&
                originalRequestAndStatistic.FromDate != requestAndStatistic.FromDate.Value.AddDays(-1) &&
                requestAndStatistic.ToDate != null &&
                requestAndStatistic.FromDate < requestAndStatistic.ToDate)
            {
                // For example, a FromDate that moved from Monday to Thursday with a later ToDate
                // resets the fields here, while a move to Tuesday does not. Clearing FailedAccount
                // also drops the accounts treat restored at the start of the attempt.
                requestAndStatistic.NoOfRetry = null;
                requestAndStatistic.FailedAccount = null;
                requestAndStatistic.NoOfMissedPoints = 0;
                requestAndStatistic.NoOfMissedDays = 0;
                requestAndStatistic.Progress = 0;
            }
        }

        /// <summary>
        /// A null count is treated as zero, so the first increment gives 1.
        /// </summary>
        private void increaseRetryByOne()
        {
            if (requestAndStatistic.NoOfRetry == null)
            {
                requestAndStatistic.NoOfRetry = 1;
            }
            else
            {
                requestAndStatistic.NoOfRetry = requestAndStatistic.NoOfRetry + 1;
            }
        }
    }
}
