/*
 * Builds requests and bars by hand and passes them to the request treater, the data-hole check,
 * the missed-point count, the holiday calendar and the failed-account list. Each test then asserts
 * the progress, retry count, dates and failed accounts left on the request. xUnit creates a new
 * instance for each test, so the constructor resets the static Setting and CurrentContract values
 * before every test; without that, one test's changes would carry into the next. pulled copies a
 * request and stamps it with a step window and an error, and treat passes that copy, the shared
 * bar list and the fixed window to the treater.
 */
using System.Globalization;
using System.Runtime.Loader;
using RALRENOR.Backend.DataIntegrity;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Settings;
using Xunit;

namespace RALRENOR.Tests
{
    /// <summary>
    /// How a pulled request is judged before it is saved (DataIntegrity/).
    /// </summary>
    public class DataIntegrityTests
    {
        /// <summary>
        /// The window runs from the start of a Monday to the last second of that Friday; at seven
        /// hourly points a day, the hourly tests expect 35 points over it.
        /// </summary>
        static readonly DateTime pulledFrom = new DateTime(2024, 3, 4), pulledTo = new DateTime(2024, 3, 8, 23, 59, 59);

        /// <summary>
        /// Every test starts from a retry setting of 3, a data-hole fraction of 1 and both
        /// failed-account flags on, so a test that flips one of them affects only itself.
        /// </summary>
        public DataIntegrityTests()
        {
            // This is the name the failed-account assertions expect to find appended.
            Setting.dbUserName = "puller1";
            Setting.retryNo = 3;
            Setting.dataHoleAcceptablefraction = 1;
            Setting.addAccountAsFailedWhenNoDataIsPulled = true;
            Setting.addRepeatedAccountAsFailed = true;
            // The treater reads bars from this static list, so each test starts with it empty and
            // only addBars fills it.
            CurrentContract.histoData = new List<HistoData>();
            CurrentContract.TwsAccountId = "DU1";
            CurrentContract.useHeadTimeStamp = false;
        }

        /// <summary>
        /// Every request has the same id, symbol, hourly bar size and data type, and starts on the
        /// window's first day; only the security type, end date and retry count vary.
        /// </summary>
        static RequestAndStatistics request(string secType, DateOnly? toDate, int? noOfRetry = null) => new RequestAndStatistics
        {
            Id = 7, Identifier = "AAPL", Currency = "USD", SecType = secType, Increment = "1 hour", DataType = "TRADES",
            FromDate = new DateOnly(2024, 3, 4), ToDate = toDate, NoOfRetry = noOfRetry, HasError = false
        };

        /// <summary>
        /// The request as TwsHist hands it back after the pull.
        /// </summary>
        static RequestAndStatistics pulled(RequestAndStatistics original, DateTime stepToDate, string error = null)
        {
            // The original is copied so it stays untouched, because several tests compare the
            // result with the original or check that they are the same object.
            var pulled = original.Copy();
            pulled.StepFromDate = pulledFrom;
            pulled.StepToDate = stepToDate;
            pulled.Error = error;
            // HasError follows the error text, so a pull given no error is treated as clean.
            pulled.HasError = error != null;
            return pulled;
        }

        /// <summary>
        /// The static bar list is passed in, so whatever addBars put there is what the treater
        /// counts.
        /// </summary>
        static RequestAndStatistics treat(RequestAndStatistics pulled, RequestAndStatistics original) =>
            new RequestAndStatisticTreater().treat(pulled, original, CurrentContract.histoData, pulledFrom, pulledTo);

        /// <summary>
        /// Each bar gets the request's key fields and sits one hour after the one before, starting
        /// at the window's start.
        /// </summary>
        static void addBars(int count)
        {
            for (int i = 0; i < count; i++)
                CurrentContract.histoData.Add(new HistoData { Identifier = "AAPL", Cur = "USD", SecType = "STK", BarSize = "1 hour", DataType = "TRADES", BarDateTime = pulledFrom.AddHours(i) });
        }

        [Fact]
        public void APullWithBarsCompletes()
        {
            // Thirty-five bars match the 35 points the window expects, so the request is expected
            // to reach full progress with its retries cleared.
            addBars(35);
            var original = request("STK", new DateOnly(2024, 3, 8));

            var result = treat(pulled(original, pulledTo), original);

            Assert.Equal(100, result.Progress);
            Assert.Equal(35, result.DataPointperPull);
            Assert.Null(result.NoOfRetry);
            Assert.Equal("DU1", result.TwsId);
        }

        [Fact]
        public void AnEmptyPullCountsARetryAgainstTheCurrentAccount()
        {
            // No bars are added, so this pull comes back empty.
            var original = request("FUT", new DateOnly(2024, 3, 8));

            var result = treat(pulled(original, pulledTo), original);

            Assert.Equal(0, result.Progress);
            // Counted once for the empty pull and once more as a data hole.
            Assert.Equal(2, result.NoOfRetry);
            // The current user is expected in the failed accounts, and the start date is expected
            // back at the original's so the same window is pulled again.
            Assert.Contains("puller1", result.FailedAccount);
            Assert.Equal(original.FromDate, result.FromDate);
        }

        [Fact]
        public void ANotConnectedErrorWithNoBarsIsClearedAndTheRequestGoesBackToTheQueue()
        {
            var original = request("FUT", new DateOnly(2024, 3, 8));

            // With code 504 and no bars, the error text and flag are expected to be cleared and
            // progress left at zero.
            var result = treat(pulled(original, pulledTo, "Error. Id: -1, Code: 504, Msg: Not connected"), original);

            Assert.Null(result.Error);
            Assert.False(result.HasError);
            Assert.Equal(0, result.Progress);
        }

        [Fact]
        public void NoMarketDataPermissionsRollsBackToTheOriginalAndQueuesIt()
        {
            // A request never pulled before has no step dates yet.
            var original = request("FUT", new DateOnly(2024, 3, 8));
            // This is a market data permissions error with code 10294.
            var afterPull = pulled(original, pulledTo, "Error. Id: 154, Code: 10294, Msg: Historical Market Data Service error message:No market data permissions for GBSE FUT");
            // The copy's end date is moved so the test can tell whether the result came from the
            // copy or from the original.
            afterPull.ToDate = new DateOnly(2024, 3, 10);

            var result = treat(afterPull, original);

            // The treater is expected to return the original object itself: its own end date, no
            // step end, zero progress, and the current user as the only failed account.
            Assert.Same(original, result);
            Assert.Equal(new DateOnly(2024, 3, 8), result.ToDate);
            Assert.Null(result.StepToDate);
            Assert.Equal(0, result.Progress);
            Assert.Equal("puller1", result.FailedAccount);
        }

        [Fact]
        public void ALivePulledTypeWithNoToDateStaysQueuedAndMovesOnOnlyAfterItsRetries()
        {
            // The step ends at the current time, which is how far a request with no end date is
            // pulled.
            DateTime now = DateTime.Now;
            var fresh = request("STK", null);
            var retried = request("STK", null, noOfRetry: 2);

            // A fresh request is expected to have its retry count raised to 2 and keep its start
            // date. One already at 2 retries has the count cleared and its start moved to today,
            // so its next pull begins from now.
            var afterFirstTry = treat(pulled(fresh, now), fresh);
            var afterLastTry = treat(pulled(retried, now), retried);

            Assert.Equal((0d, null, new DateOnly(2024, 3, 4), 2), (afterFirstTry.Progress, afterFirstTry.ToDate, afterFirstTry.FromDate, afterFirstTry.NoOfRetry));
            Assert.Equal((0d, null, DateOnly.FromDateTime(now), null), (afterLastTry.Progress, afterLastTry.ToDate, afterLastTry.FromDate, afterLastTry.NoOfRetry));
        }

        [Fact]
        public void AStepThatThrowsIsRetriedWithoutCountingTwiceAndTheRequestIsQueued()
        {
            // A live-pulled stock with no security definition never got a step, and its retries are
            // used up, so treatLivePulling reads the missing StepToDate on every attempt.
            var original = request("STK", null, noOfRetry: 2);
            // Code 200 is the error for a contract with no security definition.
            var afterPull = pulled(original, pulledTo, "Error. Id: 4003, Code: 200, Msg: No security definition has been found for the request");
            afterPull.StepToDate = null;

            var result = treat(afterPull, original);

            // Starting from 2 retries, the count is expected to end at 4 and the current user to
            // appear twice, with progress left at zero.
            Assert.Equal((0d, 4, "puller1,puller1"), (result.Progress, result.NoOfRetry, result.FailedAccount));
        }

        [Fact]
        public void AnOptionWhoseStepPassedTodayCompletesEvenWithoutBars()
        {
            var original = request("OPT", new DateOnly(2024, 3, 8));

            // The step ends tomorrow, after today, so the option is expected to reach 100 even
            // though no bars were added.
            var result = treat(pulled(original, DateTime.Today.AddDays(1)), original);

            Assert.Equal(100, result.Progress);
        }

        [Fact]
        public void DataHoleRetriesAShortPullWhileRetriesRemainAndClearsTheCountersAfter()
        {
            var original = request("STK", new DateOnly(2024, 3, 8));
            // Five bars against the 35 points the window expects leave 30 missed points.
            var bars = new List<HistoData> { new HistoData(), new HistoData(), new HistoData(), new HistoData(), new HistoData() };
            var shortPull = pulled(original, pulledTo);
            // The start date is set later than the original's so the test can see it restored to
            // the original's.
            shortPull.FromDate = new DateOnly(2024, 3, 6);
            var countedPull = pulled(original, pulledTo);
            // One retry is already counted; the data hole is expected to raise it to 2.
            countedPull.NoOfRetry = 1;
            var exhausted = pulled(original, pulledTo, "some error");
            // With four retries, more than the retry setting of 3, the data hole is expected to
            // clear the error and both missed counters.
            exhausted.NoOfRetry = 4;

            var retried = new DataHole(shortPull, original, bars, pulledFrom, pulledTo).treat();
            var counted = new DataHole(countedPull, original, bars, pulledFrom, pulledTo).treat();
            var cleared = new DataHole(exhausted, original, bars, pulledFrom, pulledTo).treat();

            Assert.Equal((35 - 5, 1, 0d), (retried.NoOfMissedPoints, retried.NoOfRetry, retried.Progress));
            Assert.Equal(2, counted.NoOfRetry);
            Assert.Equal(original.FromDate, retried.FromDate);
            Assert.Equal("puller1", retried.FailedAccount);
            Assert.Equal((null, 0, 0), (cleared.Error, cleared.NoOfMissedPoints, cleared.NoOfMissedDays));
        }

        [Fact]
        public void MissedPointsCountsWorkingDaysTimesPointsPerDayOrExactSecondsWithinADay()
        {
            DateTime monday = new DateTime(2024, 7, 1), friday = new DateTime(2024, 7, 5, 23, 0, 0);

            // A 9:30 to 16:00 weekday session with one-second bars counts every second: 6.5 hours
            // times 3600 gives 23400.
            Assert.Equal(23400, MissedPoints.countNoOfPoints(new DateTime(2024, 3, 5, 9, 30, 0), new DateTime(2024, 3, 5, 16, 0, 0), "USD", "1 secs"));
            // Over one Monday-to-Friday week of hourly bars, the dollar count leaves out a weekday
            // holiday, giving four days of seven points; the euro count keeps all five days.
            Assert.Equal(4 * 7, MissedPoints.countNoOfPoints(monday, friday, "USD", "1 hour"));
            Assert.Equal(5 * 7, MissedPoints.countNoOfPoints(monday, friday, "EUR", "1 hour"));
            // An end at midnight on the Thursday still gives four days of seven points.
            Assert.Equal(4 * 7, MissedPoints.countNoOfPoints(monday, new DateTime(2024, 7, 4), "EUR", "1 hour"));
            // A seven-hour bar size is expected to give zero points.
            Assert.Equal(0, MissedPoints.countNoOfPoints(monday, friday, "USD", "7 hours"));
        }

        [Fact]
        public void AWorkingDayIsAWeekdayNotListedAsAHolidayForItsCurrency()
        {
            // The dollar's weekday holiday and a Saturday are not working days. That same weekday
            // is a working day for the euro and the Canadian dollar, while the Canadian dollar has
            // its own holiday on that week's Monday.
            Assert.False(Holidays.isWorkingDay("USD", new DateOnly(2024, 7, 4)));
            Assert.False(Holidays.isWorkingDay("USD", new DateOnly(2024, 7, 6)));
            Assert.True(Holidays.isWorkingDay("USD", new DateOnly(2024, 7, 5)));
            Assert.True(Holidays.isWorkingDay("EUR", new DateOnly(2024, 7, 4)));
            Assert.True(Holidays.isWorkingDay("CAD", new DateOnly(2024, 7, 4)));
            Assert.False(Holidays.isWorkingDay("CAD", new DateOnly(2024, 7, 1)));
        }

        [Fact]
        public void TheHolidayListsReadTheSameUnderADayFirstCulture()
        {
            // The lists are built once per load, so a fresh load of the assembly builds them here.
            var holidays = new AssemblyLoadContext("dayFirst", true).LoadFromAssemblyPath(typeof(Holidays).Assembly.Location)
                .GetType(typeof(Holidays).FullName).GetMethod(nameof(Holidays.isHoliday), new[] { typeof(string), typeof(DateTime) });
            // A day-first culture is set before the fresh load runs, and finally restores the old
            // culture so later tests are unaffected.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                // The method is called by reflection because it must come from the fresh load, not
                // from the type that is already loaded.
                Assert.Equal(true, holidays.Invoke(null, new object[] { "USD", new DateTime(2019, 1, 21) }));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FailedAccountManagerAppendsTheCurrentUserAndRepeatsItOnlyWhenAllowed()
        {
            // With no entries the result is the user name alone; after another entry the name is
            // appended with a comma; an entry that already holds the user gets it again while
            // repeats are allowed.
            var fresh = FailedAccountManager.addCurrentUser2FailedAccount(new RequestAndStatistics());
            var other = FailedAccountManager.addCurrentUser2FailedAccount(new RequestAndStatistics { FailedAccount = "other" });
            var repeated = FailedAccountManager.addCurrentUser2FailedAccount(new RequestAndStatistics { FailedAccount = "puller1" });
            // With repeats turned off, a list that already holds the user is left unchanged; the
            // constructor turns repeats back on for the next test.
            Setting.addRepeatedAccountAsFailed = false;
            var notRepeated = FailedAccountManager.addCurrentUser2FailedAccount(new RequestAndStatistics { FailedAccount = "puller1" });

            Assert.Equal(new[] { "puller1", "other,puller1", "puller1,puller1", "puller1" },
                new[] { fresh.FailedAccount, other.FailedAccount, repeated.FailedAccount, notRepeated.FailedAccount });
        }
    }
}
