/*
 * Exercises the static Setting fields and the helpers that read them: request and client id
 * generators, ChokeSetter, culture-independent date and strike parsing, EncryptionHelper and
 * DataGridFiller. Each test writes the Setting fields it depends on before calling the code under
 * test. Setting is shared static state and the tests do not reset every field they change, so
 * later code in the same process sees those values.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Pages.Dashboards;
using RALRENOR.Backend.Settings;
using RALRENOR.Backend.Utilities;
using Xunit;

namespace RALRENOR.Tests
{
    /// <summary>
    /// Request and client ids, the auto choke, the settings file's encryption and the dashboard grid.
    /// </summary>
    public class SettingsAndUtilitiesTests
    {
        /// <summary>
        /// Request ids run 4000 to 4002 from a current value of 4001. The test expects 4002, then a
        /// wrap back to 4000, then 4001.
        /// </summary>
        [Fact]
        public void RequestAndClientIdsCycleInsideTheirRanges()
        {
            (Setting.autoRequestId, Setting.minReqId, Setting.maxReqId, Setting.currentReqId) = (true, 4000, 4002, 4001);
            (Setting.dynamicClientId, Setting.minClientId, Setting.maxClientId, Setting.clientId) = (true, 11000, 11001, 50);

            // Enumerable.Range is only a counter here; ToList forces the three calls to run before
            // the settings are changed below.
            var requestIds = Enumerable.Range(0, 3).Select(_ => Utils.getNextRequestId()).ToList();
            // The current client id 50 lies outside 11000 to 11001, and the first id expected is
            // 11000, the minimum. The ids then alternate 11001 and 11000.
            var clientIds = Enumerable.Range(0, 3).Select(_ => Utils.getNextClientId()).ToList();
            (Setting.autoRequestId, Setting.requestId) = (false, 77);
            (Setting.dynamicClientId, Setting.fixedClientId) = (false, 88);

            Assert.Equal(new[] { 4002, 4000, 4001 }, requestIds);
            Assert.Equal(new[] { 11000, 11001, 11000 }, clientIds);
            // With automatic and dynamic ids switched off, the fixed values 77 and 88 are expected
            // instead of the next id in the range.
            Assert.Equal((77, 88), (Utils.getNextRequestId(), Utils.getNextClientId()));
        }

        [Fact]
        public void TheAutoChokeMovesByItsStepWithinItsBounds()
        {
            (Setting.autoChoke, Setting.chokeStepSize, Setting.chokeMinSize, Setting.chokeMaxSize) = (true, 500, 3000, 4000);

            // Starting at 3500 with step 500, the first raise gives 4000 and the second stays
            // capped at 4000. Three lowers then give 3500, 3000 and 3000 at the floor.
            Setting.choke = 3500;
            ChokeSetter.increaseChoke();
            ChokeSetter.increaseChoke();
            int raised = Setting.choke;
            ChokeSetter.decreaseChoke();
            ChokeSetter.decreaseChoke();
            ChokeSetter.decreaseChoke();
            int lowered = Setting.choke;
            // With autoChoke off, increaseChoke is expected to leave the choke at 3000.
            Setting.autoChoke = false;
            ChokeSetter.increaseChoke();

            Assert.Equal((4000, 3000, 3000), (raised, lowered, Setting.choke));
        }

        [Fact]
        public void BusinessDaysAndStrikesReadTheSameUnderADayFirstCommaDecimalCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Wednesday 3 July 2024 plus one business day is expected to be Friday 5 July, so
                // 4 July is not counted.
                Assert.Equal(new DateTime(2024, 7, 5), BussinesDays.Add(new DateTime(2024, 7, 3), 1));
                // Under de-DE the dot is a group separator, so culture-bound parsing would read
                // "152.5" as 1525.
                Assert.Equal(152.5, IdentifierParse.getStrikeFromIdentifier("AAPL Jan15'24 152.5 Call"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TheSettingsFileFormatDecryptsBackToItsJson()
        {
            // EncryptString and DecryptString must be given the same key and IV for the text to
            // come back.
            byte[] key = new byte[32], iv = new byte[16];
            string json = "{\n  \"hostTws\": \"127.0.0.1\",\n  \"portTws\": 7497\n}";

            byte[] encrypted = EncryptionHelper.EncryptString(json, key, iv);

            // The encrypted bytes, read as UTF-8, must not show the field name in plain text.
            Assert.DoesNotContain("hostTws", Encoding.UTF8.GetString(encrypted));
            Assert.Equal(json, EncryptionHelper.DecryptString(encrypted, key, iv));
        }

        [Fact]
        public void TheDataGridKeepsTheNewestRowsUpToItsLimit()
        {
            // With a limit of three rows and five inserts, the two oldest rows must be dropped.
            Setting.maxNoOfRowsInDataGrid = 3;
            var rows = new ObservableCollection<dataGridItem>();
            // DataGridFiller gets the collection by ref and writes its rows into it, so rows is
            // what the test inspects.
            var filler = new DataGridFiller(ref rows);

            for (int i = 1; i <= 5; i++)
                filler.addToItem(new RequestAndStatistics { Identifier = $"R{i}", Progress = 100, StepToDate = new DateTime(2024, 3, i) });

            // The newest row is expected at index 0, and ToDate shows StepToDate in the "05 Mar
            // 24" form.
            Assert.Equal(new[] { "R5", "R4", "R3" }, rows.Select(s => s.Identifier));
            Assert.Equal("05 Mar 24", rows[0].ToDate);
        }
    }
}
