/*
 * Unit tests for DurationCalculator, which splits a date range into fixed-size request steps
 * chosen by bar size, and DataHoleFinder, which reads CurrentContract.histoData and returns
 * end-time and duration windows for the working days that have no bars.
 */
using IBApi;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Tws;
using Xunit;

namespace RALRENOR.Tests
{
    /// <summary>
    /// How TwsHist cuts a request into steps and finds the days a step left empty.
    /// </summary>
    public class TwsRulesTests
    {
        [Fact]
        public void DurationCalculatorPicksTheStepByBarSizeAndCountsTheSteps()
        {
            var calculator = new DurationCalculator();
            var start = new DateTime(2024, 3, 1);

            // For 5-minute bars the step is "1 W", 604800 seconds, and 30 days need 5 such steps,
            // since 4.29 rounds up.
            int fiveMinuteSteps = calculator.getNoOfSteps("5 mins", start, start.AddDays(30), out float fiveMinuteSeconds, out string fiveMinuteDuration);
            // For 1-second bars the step is "1 D", so two days take 2 steps.
            int secondSteps = calculator.getNoOfSteps("1 secs", start, start.AddDays(2), out _, out string secondDuration);
            // For daily bars the step is "1 Y", and an end date before the start still yields 1
            // step.
            int dailySteps = calculator.getNoOfSteps("1 day", start, start.AddDays(-3), out _, out string dailyDuration);

            Assert.Equal((5, 604800f, "1 W"), (fiveMinuteSteps, fiveMinuteSeconds, fiveMinuteDuration));
            Assert.Equal((2, "1 D"), (secondSteps, secondDuration));
            Assert.Equal((1, "1 Y"), (dailySteps, dailyDuration));
            // A bar size without a space between the number and the unit is rejected with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => calculator.ParseBarSize("5minutes"));
        }

        [Fact]
        public void DataHoleFinderTurnsRunsOfMissingWorkingDaysIntoDurationWindows()
        {
            var contract = new Contract { Currency = "USD", SecType = "STK" };
            CurrentContract.histoData = new List<HistoData>();
            // Bars exist only for 5 to 7 March, leaving 4 and 8 March empty in the week that ends
            // 8 March.
            foreach (int day in new[] { 5, 6, 7 })
                CurrentContract.histoData.Add(new HistoData { Identifier = "AAPL", Cur = "USD", SecType = "STK", BarSize = "1 hour", DataType = "TRADES", BarDateTime = new DateTime(2024, 3, day, 10, 0, 0) });

            // 7 * 86400 seconds is one week back from the end time.
            var holes = DataHoleFinder.findHoles(contract, new DateTime(2024, 3, 8, 23, 59, 59), 7 * 86400, "1 hour", "TRADES", "AAPL");

            // Each expected window ends at 23:59:59 on the day after a missing weekday and covers
            // "2 D".
            Assert.Equal(new[] { ("20240305-23:59:59", "2 D"), ("20240309-23:59:59", "2 D") },
                holes.Select(h => (h.endDateTimeStr, h.durationStr)));
        }
    }
}
