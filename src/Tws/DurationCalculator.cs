/*
 * Converts a bar-size string and a date span into a per-request duration and the number of
 * requests needed to cover the span. ParseBarSize turns text like "5 mins" into seconds using the
 * unit table. getNoOfSteps matches that value against the bar-size ranges to choose the chunk
 * length, then divides the span by it.
 */
using System;
using System.Collections.Generic;

namespace RALRENOR.Backend.Tws
{
    public class DurationCalculator
    {
        /// <summary>
        /// Maps lowercase unit words to seconds. A month is fixed at 30 days and a year at 365.
        /// </summary>
        private readonly Dictionary<string, int> ConversionFactor2Secs = new Dictionary<string, int>
        {
            { "sec", 1 },
            { "secs", 1 },
            { "s", 1 },
            { "second", 1 },
            { "seconds", 1 },
            { "min", 60 },
            { "mins", 60 },
            { "minute", 60 },
            { "minutes", 60 },
            { "hr", 3600 },
            { "hrs", 3600 },
            { "hour", 3600 },
            { "hours", 3600 },
            { "day", 86400 },
            { "days", 86400 },
            { "d", 86400 },
            { "week", 604800 },
            { "weeks", 604800 },
            { "w", 604800 },
            { "month", 2592000 },
            { "months", 2592000 },
            { "year", 31536000 },
            { "years", 31536000 }
        };

        /// <summary>
        /// Ranges are half-open, [BarSizeMin, BarSizeMax), so a bar size matches at most one row.
        /// For example, 60 seconds falls in the 5–120 row.
        /// </summary>
        private readonly (int BarSizeMin, int BarSizeMax, string DurationStr, int DurationInSeconds)[] DurationRanges =
        {
            (1, 5, "1800 S", 1800),
            (5, 120, "1 D", 86400),
            (120, 180, "2 D", 172800),
            (180, 1800, "1 W", 604800),
            (1800, 86400, "1 M", 2592000),
            (86400, 2592000, "1 Y", 31536000)
        };

        /// <summary>
        /// Example: "1 hour" is 3600 s, which selects "1 M". A 90-day span is 7776000 s, and
        /// 7776000 / 2592000 gives 3 steps. A bar size below 1 s or at least 2592000 s matches no
        /// row, leaving durationStr empty, DurationInSeconds 0 and one step.
        /// </summary>
        public int getNoOfSteps(string barSize, DateTime startDate, DateTime endDate, out float DurationInSeconds, out string durationStr)
        {
            int noSteps = 1; // Default to 1 step
            DurationInSeconds = 0;
            float durationInSecs = (float)(endDate - startDate).TotalSeconds;
            float barSizeInSeconds = ParseBarSize(barSize);
            durationStr = "";

            // Compute the step and durationStr based on the bar size
            foreach (var range in DurationRanges)
            {
                if (range.BarSizeMin <= barSizeInSeconds && barSizeInSeconds < range.BarSizeMax)
                {
                    DurationInSeconds = range.DurationInSeconds;
                    noSteps = (int)Math.Ceiling(durationInSecs / DurationInSeconds);
                    durationStr = range.DurationStr;
                }
            }

            // Special case for large durations with small bar sizes
            if (durationInSecs > 86400 && barSizeInSeconds < 60)
            {
                DurationInSeconds = 86400;
                durationStr = "1 D";
                noSteps = (int)Math.Ceiling(durationInSecs / DurationInSeconds);
            }

            // A zero or negative span makes the ceiling zero or less, so the result is clamped to
            // a single step.
            if (noSteps < 1)
            {
                noSteps = 1;
            }

            return noSteps;
        }

        public float ParseBarSize(string barSize)
        {
            float barSizeInSec = 0;

            // Input must be exactly a number and a unit separated by one space. The unit is
            // matched case-insensitively, but the number goes through float.Parse with the current
            // culture.
            string[] parts = barSize.Split(' ');
            if (parts.Length == 2 && ConversionFactor2Secs.TryGetValue(parts[1].ToLower(), out int multiplier))
            {
                barSizeInSec = multiplier * float.Parse(parts[0]);
                return barSizeInSec;
            }
            else
            {
                throw new ArgumentException("Invalid bar size format.");
            }
        }
    }
}
