/*
 * Moves a date forward or back by a number of working days, skipping Saturdays, Sundays and a
 * fixed list of holiday dates. Both public entry points end in Add(DateTime, int), which rebuilds
 * the holiday list into the shared static field on every call and then steps one calendar day at a
 * time. IsHoliday reads that field, so it only works after Add has filled it. The helpers based on
 * the current time start from DateTime.Now, so they depend on the machine's local clock and keep
 * its time of day.
 */
using System.Globalization;
using RALRENOR.Backend.Utilities;

namespace RALRENOR.Backend.Utilities
{
    public class BussinesDays
    {
        /// <summary>
        /// Filled by Add on each call and read by IsHoliday; it stays null until the first Add
        /// call, so IsHoliday must not run before then.
        /// </summary>
        private static List<DateTime> holidays;

        /// <summary>
        /// Steps two working days back from the local current time, not one. From a Wednesday it
        /// lands on Monday, and from a Monday it lands on the previous Thursday when no listed
        /// holiday is in between.
        /// </summary>
        public static DateTime calculateYtday()
        {
            DateTime now = DateTime.Now;
            DateTime yestWorkingDay = Add(now, -2);
            return yestWorkingDay;

        }

        /// <summary>
        /// Offsets the local current time by working days, and a negative count moves back.
        /// </summary>
        public static DateTime Add(int days)
        {
            DateTime now = DateTime.Now;
            DateTime workingDay = Add(now, days);
            return workingDay;

        }

        /// <summary>
        /// The result keeps the time of day of current, since only whole days are added.
        /// </summary>
        public static DateTime Add(DateTime current, int days)
        {
            // Rebuilt here so IsHoliday always has a filled list; the contents are the same on
            // every call.
            holidays = getHolidays();

            DateTime result = current;
            // Zero days counts as forward, but the loop below then never runs and current comes
            // back unchanged, even if it falls on a weekend or a holiday.
            int direction = days < 0 ? -1 : 1;

            int workingDaysMoved = 0;
            // The start day itself is never counted; only days reached by stepping count, and
            // stepping goes on until exactly the requested number has been counted.
            while (workingDaysMoved != Math.Abs(days))
            {
                result = result.AddDays(direction);
                // Example: from a Friday with days = 1, Saturday and Sunday are skipped and Monday
                // is counted, so Monday is returned. If that Monday is a listed holiday, the loop
                // goes on to Tuesday.
                if (!IsHoliday(result)
                    && result.DayOfWeek != DayOfWeek.Saturday
                    & result.DayOfWeek != DayOfWeek.Sunday)
                {
                    workingDaysMoved++;
                }
            }
            return result;
        }


        /// <summary>
        /// Compares on the date part only, so a time of day on the checked value still matches the
        /// midnight list entries.
        /// </summary>
        private static bool IsHoliday(DateTime date)
        {
            return holidays.Contains(date.Date);
        }

        /// <summary>
        /// Returns a new list on each call. Entries are month/day/year text read with the invariant
        /// culture, so the local culture cannot swap month and day. A date later than the last
        /// entry is checked only against weekends.
        /// </summary>
        private static List<DateTime> getHolidays()
        {
            List<DateTime> holidays = new List<DateTime>
            {
                DateTime.Parse("11/12/2018", CultureInfo.InvariantCulture),
                DateTime.Parse("11/22/2018", CultureInfo.InvariantCulture),
                DateTime.Parse("12/25/2018", CultureInfo.InvariantCulture),
                DateTime.Parse("1/1/2019", CultureInfo.InvariantCulture),
                DateTime.Parse("1/21/2019", CultureInfo.InvariantCulture),
                DateTime.Parse("2/18/2019", CultureInfo.InvariantCulture),
                DateTime.Parse("4/19/2019", CultureInfo.InvariantCulture),
                DateTime.Parse("5/27/2019", CultureInfo.InvariantCulture),
                DateTime.Parse("7/4/2019", CultureInfo.InvariantCulture),
                DateTime.Parse("9/2/2019", CultureInfo.InvariantCulture),
                DateTime.Parse("11/11/2019", CultureInfo.InvariantCulture),
                DateTime.Parse("11/28/2019", CultureInfo.InvariantCulture),
                DateTime.Parse("12/25/2019", CultureInfo.InvariantCulture),
                DateTime.Parse("1/1/2020", CultureInfo.InvariantCulture),
                DateTime.Parse("1/20/2020", CultureInfo.InvariantCulture),
                DateTime.Parse("2/17/2020", CultureInfo.InvariantCulture),
                DateTime.Parse("4/10/2020", CultureInfo.InvariantCulture),
                DateTime.Parse("5/25/2020", CultureInfo.InvariantCulture),
                DateTime.Parse("7/3/2020", CultureInfo.InvariantCulture),
                DateTime.Parse("9/7/2020", CultureInfo.InvariantCulture),
                DateTime.Parse("11/11/2020", CultureInfo.InvariantCulture),
                DateTime.Parse("11/26/2020", CultureInfo.InvariantCulture),
                DateTime.Parse("12/25/2020", CultureInfo.InvariantCulture),
                DateTime.Parse("1/1/2021", CultureInfo.InvariantCulture),
                DateTime.Parse("1/18/2021", CultureInfo.InvariantCulture),
                DateTime.Parse("2/15/2021", CultureInfo.InvariantCulture),
                DateTime.Parse("4/2/2021", CultureInfo.InvariantCulture),
                DateTime.Parse("5/31/2021", CultureInfo.InvariantCulture),
                DateTime.Parse("7/5/2021", CultureInfo.InvariantCulture),
                DateTime.Parse("9/6/2021", CultureInfo.InvariantCulture),
                DateTime.Parse("11/11/2021", CultureInfo.InvariantCulture),
                DateTime.Parse("11/25/2021", CultureInfo.InvariantCulture),
                DateTime.Parse("12/24/2021", CultureInfo.InvariantCulture),
                DateTime.Parse("1/17/2022", CultureInfo.InvariantCulture),
                DateTime.Parse("2/21/2022", CultureInfo.InvariantCulture),
                DateTime.Parse("4/15/2022", CultureInfo.InvariantCulture),
                DateTime.Parse("5/30/2022", CultureInfo.InvariantCulture),
                DateTime.Parse("6/20/2022", CultureInfo.InvariantCulture),
                DateTime.Parse("7/4/2022", CultureInfo.InvariantCulture),
                DateTime.Parse("9/5/2022", CultureInfo.InvariantCulture),
                DateTime.Parse("11/11/2022", CultureInfo.InvariantCulture),
                DateTime.Parse("11/24/2022", CultureInfo.InvariantCulture),
                DateTime.Parse("12/26/2022", CultureInfo.InvariantCulture),
                DateTime.Parse("1/2/2023", CultureInfo.InvariantCulture),
                DateTime.Parse("1/16/2023", CultureInfo.InvariantCulture),
                DateTime.Parse("2/20/2023", CultureInfo.InvariantCulture),
                DateTime.Parse("4/7/2023", CultureInfo.InvariantCulture),
                DateTime.Parse("5/29/2023", CultureInfo.InvariantCulture),
                DateTime.Parse("7/4/2023", CultureInfo.InvariantCulture),
                DateTime.Parse("9/4/2023", CultureInfo.InvariantCulture),
                DateTime.Parse("11/10/2023", CultureInfo.InvariantCulture),
                DateTime.Parse("11/23/2023", CultureInfo.InvariantCulture),
                DateTime.Parse("12/25/2023", CultureInfo.InvariantCulture),
                DateTime.Parse("1/1/2024", CultureInfo.InvariantCulture),
                DateTime.Parse("1/15/2024", CultureInfo.InvariantCulture),
                DateTime.Parse("2/19/2024", CultureInfo.InvariantCulture),
                DateTime.Parse("3/29/2024", CultureInfo.InvariantCulture),
                DateTime.Parse("5/27/2024", CultureInfo.InvariantCulture),
                DateTime.Parse("6/19/2024", CultureInfo.InvariantCulture),
                DateTime.Parse("7/4/2024", CultureInfo.InvariantCulture),
                DateTime.Parse("9/2/2024", CultureInfo.InvariantCulture),
                DateTime.Parse("11/11/2024", CultureInfo.InvariantCulture),
                DateTime.Parse("11/28/2024", CultureInfo.InvariantCulture),
                DateTime.Parse("12/25/2024", CultureInfo.InvariantCulture),
                DateTime.Parse("1/1/2025", CultureInfo.InvariantCulture),
                DateTime.Parse("1/20/2025", CultureInfo.InvariantCulture),
                DateTime.Parse("2/17/2025", CultureInfo.InvariantCulture),
                DateTime.Parse("4/18/2025", CultureInfo.InvariantCulture),
                DateTime.Parse("5/26/2025", CultureInfo.InvariantCulture),
                DateTime.Parse("6/19/2025", CultureInfo.InvariantCulture),
                DateTime.Parse("7/4/2025", CultureInfo.InvariantCulture),
                DateTime.Parse("9/1/2025", CultureInfo.InvariantCulture),
                DateTime.Parse("11/11/2025", CultureInfo.InvariantCulture),
                DateTime.Parse("11/27/2025", CultureInfo.InvariantCulture),
                DateTime.Parse("12/25/2025", CultureInfo.InvariantCulture),
                DateTime.Parse("1/1/2026", CultureInfo.InvariantCulture),
                DateTime.Parse("1/19/2026", CultureInfo.InvariantCulture),
                DateTime.Parse("2/16/2026", CultureInfo.InvariantCulture),
                DateTime.Parse("4/3/2026", CultureInfo.InvariantCulture),
                DateTime.Parse("5/25/2026", CultureInfo.InvariantCulture),
                DateTime.Parse("7/3/2026", CultureInfo.InvariantCulture),
                DateTime.Parse("9/7/2026", CultureInfo.InvariantCulture),
                DateTime.Parse("11/11/2026", CultureInfo.InvariantCulture),
                DateTime.Parse("11/26/2026", CultureInfo.InvariantCulture),
                DateTime.Parse("12/25/2026", CultureInfo.InvariantCulture),
                DateTime.Parse("1/1/2027", CultureInfo.InvariantCulture),
                DateTime.Parse("1/18/2027", CultureInfo.InvariantCulture),
                DateTime.Parse("2/15/2027", CultureInfo.InvariantCulture),
                DateTime.Parse("3/26/2027", CultureInfo.InvariantCulture),
                DateTime.Parse("5/31/2027", CultureInfo.InvariantCulture),
                DateTime.Parse("6/18/2027", CultureInfo.InvariantCulture),
                DateTime.Parse("7/5/2027", CultureInfo.InvariantCulture),
                DateTime.Parse("9/6/2027", CultureInfo.InvariantCulture),
            };
            return holidays;
        }
    }
}
