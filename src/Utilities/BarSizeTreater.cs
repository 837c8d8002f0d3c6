/*
 * Turns a bar size text such as "5 mins" into a TimeSpan and adds it to a bar's start time to get
 * the bar's close time.
 */
using RALRENOR.Backend.Settings;

namespace RALRENOR.Backend.Utilities
{

    public class BarSizeTreater
    {
        public static DateTime getCloseBarDateTime(DateTime barDateTime, string barSize)
        {
            // Example: a bar starting at 09:30 with "5 mins" closes at 09:35, and a bad bar size
            // throws during conversion before anything is added.
            DateTime closeBarDateTime = barDateTime + ConvertBarSizeToTimeSpan(barSize);
            return closeBarDateTime;
        }
        public static TimeSpan ConvertBarSizeToTimeSpan(string barSize)
        {
            // Lowercasing lets "1 Hour" match, but exactly one space must separate amount and
            // unit, so "1  hour" splits into three parts and is rejected.
            string[] parts = barSize.ToLower().Split(' ');

            if (parts.Length != 2 || !int.TryParse(parts[0], out int amount))
            {
                throw new ArgumentException("Invalid bar size format");
            }

            // Months count as 30 days and years as 365, so these are fixed lengths, not calendar
            // steps; "2 weeks" gives 14 days.
            return parts[1] switch
            {
                "sec" or "secs" => TimeSpan.FromSeconds(amount),
                "min" or "mins" => TimeSpan.FromMinutes(amount),
                "hour" or "hours" => TimeSpan.FromHours(amount),
                "day" or "days" => TimeSpan.FromDays(amount),
                "week" or "weeks" => TimeSpan.FromDays(amount * 7),
                "month" or "months" => TimeSpan.FromDays(amount * 30),
                "year" or "years" => TimeSpan.FromDays(amount * 365),
                _ => throw new ArgumentException("Invalid time unit"),
            };
        }

    }
}
