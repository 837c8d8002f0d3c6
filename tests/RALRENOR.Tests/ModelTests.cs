/*
 * Checks how FullRequest.getContract and HistoTwsReq turn request fields into an IBApi Contract,
 * and that a RequestAndStatistics comes back unchanged after ToDto, JSON and
 * toRequestAndStatistics. Each test builds its inputs inline and compares tuples, so one Assert
 * covers several fields at once. The identifier test switches the current culture to de-DE and
 * restores it in finally, so parsing is checked under a comma-decimal culture without leaking that
 * culture into other tests.
 */
using System.Globalization;
using System.Text.Json;
using RALRENOR.Backend;
using RALRENOR.Backend.Models;
using Xunit;

namespace RALRENOR.Tests
{
    /// <summary>
    /// The contract a request becomes for TWS, and the request's trip through the data-integrity
    /// service as JSON.
    /// </summary>
    public class ModelTests
    {
        [Fact]
        public void GetContractFollowsTheRulesOfEachSecurityType()
        {
            // For a future the test expects IncludeExpired true, TradingClass set to the symbol,
            // PrimaryExch dropped even though "CME" was given, LTD written as "20240315" and Mult
            // written as the string "50".
            var future = new FullRequest { Symbol = "ES", SecType = "FUT", Currency = "USD", Exchange = "CME", PrimaryExchange = "CME", LTD = new DateOnly(2024, 3, 15), Mult = 50 }.getContract();
            var stock = new FullRequest { Symbol = "AAPL", SecType = "STK", Currency = "USD", Exchange = "SMART", PrimaryExchange = "NASDAQ", TradingClass = "NMS" }.getContract();
            var cash = new FullRequest { Symbol = "EUR", SecType = "CASH", Currency = "USD", Exchange = "IDEALPRO" }.getContract();
            // Strike 152.456 is expected back as 152.46, rounded to two decimals, and the
            // lower-case right "c" as "C".
            var option = new FullRequest { Symbol = "AAPL", SecType = "OPT", Currency = "USD", Strike = 152.456, POrC = "c" }.getContract();

            Assert.Equal((true, "ES", null, "20240315", "50"), (future.IncludeExpired, future.TradingClass, future.PrimaryExch, future.LastTradeDateOrContractMonth, future.Multiplier));
            Assert.Equal((false, "NMS", "NASDAQ"), (stock.IncludeExpired, stock.TradingClass, stock.PrimaryExch));
            Assert.Null(cash.TradingClass);
            Assert.Equal((152.46, "C"), (option.Strike, option.Right));
        }

        [Fact]
        public void AnOptionIdentifierBecomesAnOptionRequestOverItsRange()
        {
            var culture = CultureInfo.CurrentCulture;
            // In de-DE the decimal separator is a comma, so an identifier strike like "100.5" must
            // still parse as 100.5.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The symbol "AB CD" contains a space, and 15Jan'25 must become expiry "20250115".
                // Monday 6 to Friday 10 January is expected as "5 D", ending at the last date
                // joined with the end time, and "1" becomes useRTH 1.
                var request = new HistoTwsReq("AB CD 15Jan'25 100.5 Call", "USD", "2025-01-06", "2025-01-10", "09:30:00", "16:00:00", "1 hour", "TRADES", "1");

                Assert.Equal(("AB CD", "OPT", 100.5, "C", "20250115"), (request.Contract.Symbol, request.Contract.SecType, request.Contract.Strike, request.Contract.Right, request.Contract.LastTradeDateOrContractMonth));
                Assert.Equal(("20250110-16:00:00", "5 D", 1), (request.endDateTime, request.durationStr, request.useRTH));
            }
            finally
            {
                // CurrentCulture belongs to the thread, and test runners can reuse threads, so it
                // is put back even when an assert fails.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void RequestDatesSurviveTheTripAsJson()
        {
            var request = new RequestAndStatistics
            {
                Id = 3, Identifier = "AAPL", Currency = "USD", FromDate = new DateOnly(2024, 1, 2), ToDate = new DateOnly(2024, 1, 31),
                LTD = new DateOnly(2024, 12, 20), StartTime = new TimeOnly(9, 30, 15), EndTime = new TimeOnly(16, 0, 0),
                StepToDate = new DateTime(2024, 1, 5, 23, 59, 59), Progress = 100
            };
            // CleanDataObject carries a list of DTOs, so the request is converted with ToDto
            // before it is serialised.
            var sent = new CleanDataObject { RequestAndStatistics = new List<RequestAndStatisticsDto> { request.ToDto() } };

            // The same Web defaults (camelCase names, case-insensitive reading) are used in both
            // directions so that property names match.
            string json = JsonSerializer.Serialize(sent, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            var back = JsonSerializer.Deserialize<CleanDataObject>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                .RequestAndStatistics.Single().toRequestAndStatistics();

            // StepToDate carries 23:59:59 and StartTime carries 15 seconds, so the round trip must
            // keep seconds as well as dates.
            Assert.Equal((request.Id, request.Identifier, request.Progress, request.StepToDate), (back.Id, back.Identifier, back.Progress, back.StepToDate));
            Assert.Equal((request.FromDate, request.ToDate, request.LTD), (back.FromDate, back.ToDate, back.LTD));
            Assert.Equal((request.StartTime, request.EndTime), (back.StartTime, back.EndTime));
        }
    }
}
