/*
 * Parses text into dates, times, date-times and numbers, and splits or joins DateTime values as
 * DateOnly and TimeOnly parts. The date and date-time parsers try each pattern from Setting in
 * order and return the first exact match, or null when none fits. The numeric parsers map null or
 * empty text to null and otherwise leave bad input to the framework's Parse, which throws.
 */
using System.Globalization;
using RALRENOR.Backend.Settings;

namespace RALRENOR.Backend.Utilities
{
    class Convertor
    {

        public static DateOnly? String2Date(string dateStr)
        {
            if (dateStr == null)
            {
                return null;
            }
            // Apostrophes become plus signs before matching, so the patterns in Setting must
            // expect '+' wherever the input had an apostrophe.
            dateStr = dateStr.Replace("'", "+");

            foreach (string format in Setting.dateFormats)
            {
                if (DateTime.TryParseExact(dateStr, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                {

                    return DateOnly.FromDateTime(parsedDate);
                }
            }
            return null;
        }

        public static TimeOnly? String2Time(string timeStr)
        {
            foreach (string format in Setting.timeFormats)
            {
                if (TimeOnly.TryParseExact(timeStr, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedTime))
                {
                    return parsedTime;
                }
            }
            return null;
        }

        public static DateTime combineDateAndTime(DateOnly date, TimeOnly time)
        {
            // Whole seconds are the finest part kept: milliseconds of the time are dropped and the
            // result has Unspecified kind.
            DateTime combinedDateTime = new DateTime(date.Year, date.Month, date.Day, time.Hour, time.Minute, time.Second);
            return combinedDateTime;
        }

        public static DateOnly getDate(DateTime dateTime)
        {
            DateOnly date = new DateOnly(dateTime.Year, dateTime.Month, dateTime.Day);
            return date;
        }

        public static TimeOnly getTime(DateTime dateTime)
        {
            // Fractions of a second are dropped, so getTime and combineDateAndTime round-trip a
            // value only to the whole second.
            TimeOnly time = new TimeOnly(dateTime.Hour, dateTime.Minute, dateTime.Second);
            return time;
        }

        public static DateTime UnixToMdt(string unixTime)
        {
            // Convert Unix time to DateTime in UTC

            long unixTimestamp = long.Parse(unixTime);
            // Input is whole seconds since the Unix epoch, and long.Parse throws on text that is
            // not an integer.
            DateTime dateTimeUtc = DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).UtcDateTime;

            // Convert UTC to MDT
            DateTime dateTimeMdt = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(dateTimeUtc, "UTC", "Mountain Standard Time");
            // Example: "0" becomes 17:00 on the day before the epoch, because the zone is seven
            // hours behind UTC at its standard offset.
            return dateTimeMdt;
        }

        public static DateTime? String2DateTime(string dateTimeStr)
        {
            // Unlike String2Date there is no null guard here, so a null string throws at Replace.
            dateTimeStr = dateTimeStr.Replace("'", "+");
            foreach (string format in Setting.dateTimeFormats)
            {
                if (DateTime.TryParseExact(dateTimeStr, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                {
                    return parsedDate;
                }
            }
            return null;

        }

        public static int? String2Int(string intStr)
        {
            if (intStr == null || intStr == "")
            {
                return null;
            }
            else
            {
                // Whitespace-only text is not treated as empty and makes Parse throw. Parse also
                // uses the current culture's number format, and the same holds for the float,
                // double and decimal versions below.
                return int.Parse(intStr);
            }
        }

        public static float? String2Float(string floatStr)
        {
            if (floatStr == null || floatStr == "")
            {
                return null;
            }
            return float.Parse(floatStr);
        }

        public static double? String2Double(string doubleStr)
        {
            if (doubleStr == null || doubleStr == "")
            {
                return null;
            }
            return double.Parse(doubleStr);
        }
        public static decimal? String2Decimal(string decimalStr)
        {
            if (decimalStr == null || decimalStr == "")
            {
                return null;
            }
            return decimal.Parse(decimalStr);
        }
    }
}
