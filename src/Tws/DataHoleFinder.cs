/*
 * Finds calendar days with no stored historical bars for a contract and turns them into request
 * windows. findHoles walks back one day at a time from the end time, skips days Holidays reports
 * as non-working for the contract currency, and keeps days with no matching histoData row.
 * convertToHole then merges consecutive missing days into runs, and AddHole renders each run as an
 * end-time string plus a day-count duration string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALRENOR.Backend.DataIntegrity;
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend.Tws
{
    class DataHoleFinder
    {
        public static List<Holes> findHoles(IBApi.Contract contract, DateTime endDateTime, float durationInSeconds, string barSizeSetting, string whatToShow, string identifier)
        {
            List<Holes> holes = new List<Holes>();
            List<DateTime> dateTimes = new List<DateTime>();
            // One step per started day, so 1.5 days of seconds gives 2 steps. Each step keeps the
            // time of day of endDateTime.
            int noSteps = (int)Math.Ceiling(durationInSeconds / 86400);
            for (int i = 0; i < noSteps; i++)
            {
                DateTime currentDay = endDateTime.AddDays(-i);
                if (RALRENOR.Backend.DataIntegrity.Holidays.isWorkingDay(contract.Currency, currentDay))
                {
                    // A day counts as present if any bar matches every key field and falls on that
                    // calendar date.
                    int existingData = RALRENOR.Backend.Models.CurrentContract.histoData.Where(s => s.Identifier == identifier && s.Cur == contract.Currency && s.SecType == contract.SecType && s.BarSize == barSizeSetting && s.DataType == whatToShow && s.BarDateTime?.Date == currentDay.Date).Count();
                    if (existingData <= 0)
                    {
                        dateTimes.Add(currentDay);
                    }
                }
            }
            holes = convertToHole(dateTimes);
            return holes;
        }
        public static List<Holes> convertToHole(List<DateTime> dateTimes)
        {
            List<Holes> holes = new List<Holes>();
            if (dateTimes == null || dateTimes.Count == 0) return holes;

            // Sorting puts days in ascending order; findHoles adds them newest first.
            dateTimes = dateTimes.OrderBy(dt => dt).ToList();

            DateTime startDate = dateTimes[0];
            DateTime currentDate = startDate;

            for (int i = 1; i < dateTimes.Count; i++)
            {
                // Exact DateTime equality works because every entry shares one time of day. A
                // skipped non-working day breaks a run, so a Friday and the following Monday
                // become two separate holes.
                if (dateTimes[i] == currentDate.AddDays(1))
                {
                    currentDate = dateTimes[i];
                }
                else
                {
                    AddHole(holes, startDate, currentDate);
                    startDate = dateTimes[i];
                    currentDate = startDate;
                }
            }

            // Add the last interval
            AddHole(holes, startDate, currentDate);

            return holes;
        }
        private static void AddHole(List<Holes> holes, DateTime start, DateTime end)
        {
            // The window ends at 23:59:59 on the day after the run's last day.
            DateTime durationEndDateTime = end.Date.AddDays(1).Add(new TimeSpan(23, 59, 59));
            // Runs on days 3, 4 and 5 give (5-3)+2 = 4, so "4 D" ends late on day 6.
            int noOfDates = (end - start).Days + 2;
            holes.Add(new Holes
            {
                endDateTimeStr = durationEndDateTime.ToString("yyyyMMdd-HH:mm:ss"),
                durationStr = noOfDates + " D"
            });
        }
    }
    class Holes
    {
        public string? endDateTimeStr { get; set; }
        public string? durationStr { get; set; }
    }
}
