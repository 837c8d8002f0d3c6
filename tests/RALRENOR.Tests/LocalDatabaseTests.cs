/*
 * Creates a new SQLite file for each test and checks that the shared and local contexts store
 * requests and bars and read them back. It also checks that a bar with a repeated key is refused
 * or dropped, and that the exchange, primary exchange and ticker lookups take their values from
 * the InstDesc rows. The static Setting and Credentials values pick the file before a context is
 * created, and each file name holds a fresh GUID, so no test sees another's rows.
 * localDatabaseWith seeds InstDesc for the lookup tests, and bar builds one hourly bar whose
 * prices are set around its close.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Other;
using RALRENOR.Backend.Settings;
using RALRENOR.Backend.Utilities;
using RALRENOR.Backend.YahooFetcher;
using Xunit;

namespace RALRENOR.Tests
{
    /// <summary>
    /// The local SQLite database that the pull loop, the upload and the CSV export rest on, and the
    /// rules that read and clean what goes into it.
    /// </summary>
    public class LocalDatabaseTests
    {
        /// <summary>
        /// The GUID in N format is 32 hex digits with no dashes, so each call names a file no other
        /// test uses.
        /// </summary>
        static string newDatabaseFile() => Path.Combine(Path.GetTempPath(), $"ralrenor-{Guid.NewGuid():N}.db");

        /// <summary>
        /// Points the shared context at a new local file holding these InstDesc rows.
        /// </summary>
        static ApplicationDbContext localDatabaseWith(params InstDesc[] instDescs)
        {
            // Both statics are set before the context is created so that it opens this new file.
            Setting.useLocalDb = true;
            Credentials.dbConnectionString = newDatabaseFile();
            var db = new ApplicationDbContext();
            // EnsureCreated builds the model's schema in the empty file.
            db.Database.EnsureCreated();
            db.InstDesc.AddRange(instDescs);
            db.SaveChanges();
            // The caller receives the open context and disposes it with using.
            return db;
        }

        /// <summary>
        /// Open, high and low are set one or two away from the close, so the close alone tells bars
        /// apart in the asserts.
        /// </summary>
        static HistoData bar(DateTime at, decimal close) => new HistoData
        {
            BarDateTime = at, Identifier = "AAPL", Cur = "USD", SecType = "STK", BarSize = "1 hour", DataType = "TRADES",
            Open = close - 1, High = close + 1, Low = close - 2, Close = close
        };

        [Fact]
        public void SharedContextStoresRequestsAndBarsInTheLocalFileAndRefusesADuplicateBar()
        {
            Setting.useLocalDb = true;
            Credentials.dbConnectionString = newDatabaseFile();
            int requestId;
            // The connection is kept so that, after the context is disposed, the test can check
            // the file was closed.
            System.Data.Common.DbConnection connection;
            using (var db = new ApplicationDbContext())
            {
                db.Database.EnsureCreated();
                connection = db.Database.GetDbConnection();
                var request = new RequestAndStatistics
                {
                    Identifier = "AAPL", Currency = "USD", Symbol = "AAPL", SecType = "STK", Increment = "1 hour", DataType = "TRADES",
                    FromDate = new DateOnly(2024, 1, 2), ToDate = new DateOnly(2024, 1, 31),
                    StartTime = new TimeOnly(9, 30, 15), LTD = new DateOnly(2024, 12, 20), Progress = 0
                };
                db.RequestAndStatistics.Add(request);
                db.HistoData.AddRange(bar(new DateTime(2024, 1, 2, 10, 0, 0), 101.5m), bar(new DateTime(2024, 1, 2, 11, 0, 0), 102.25m));
                db.SaveChanges();
                requestId = request.Id;
            }
            // Disposing the context is expected to leave its connection closed.
            Assert.Equal(System.Data.ConnectionState.Closed, connection.State);

            // A second context reads from the file rather than from objects the first context
            // tracked.
            using (var db = new ApplicationDbContext())
            {
                var request = db.RequestAndStatistics.Single(s => s.Id == requestId);
                Assert.Equal(new DateOnly(2024, 1, 2), request.FromDate);
                Assert.Equal(new DateOnly(2024, 1, 31), request.ToDate);
                // The start time is expected to keep its seconds through the round trip.
                Assert.Equal(new TimeOnly(9, 30, 15), request.StartTime);
                Assert.Equal(new DateOnly(2024, 12, 20), request.LTD);
                var bars = db.HistoData.OrderBy(s => s.BarDateTime).ToList();
                Assert.Equal(new[] { 101.5m, 102.25m }, bars.Select(s => s.Close.Value));
                Assert.Equal(new DateTime(2024, 1, 2, 11, 0, 0), bars[1].BarDateTime);

                // This bar has the same key fields and time as the first, only a different close,
                // and saving it is expected to throw, so the file refuses a second bar with that
                // key.
                db.HistoData.Add(bar(new DateTime(2024, 1, 2, 10, 0, 0), 99m));
                Assert.Throws<DbUpdateException>(() => db.SaveChanges());
            }
        }

        [Fact]
        public void TheLocalContextWritesDatesAndTimesAsTextAndReadsThemBack()
        {
            // The local context takes its file path from this setting.
            Setting.localDbAddress = newDatabaseFile();
            System.Data.Common.DbConnection localConnection;
            using (var db = new ApplicationDbContextLocal())
            {
                db.Database.EnsureCreated();
                localConnection = db.Database.GetDbConnection();
                db.RequestAndStatistics.Add(new RequestAndStatistics
                {
                    Identifier = "AAPL", FromDate = new DateOnly(2024, 1, 2), ToDate = new DateOnly(2024, 1, 31),
                    LTD = new DateOnly(2024, 12, 20), StartTime = new TimeOnly(9, 30, 15), EndTime = new TimeOnly(16, 0, 0)
                });
                db.SaveChanges();
            }
            Assert.Equal(System.Data.ConnectionState.Closed, localConnection.State);

            using (var connection = new SqliteConnection($"Data Source={Setting.localDbAddress}"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT FromDate, ToDate, LTD, StartTime, EndTime FROM RequestAndStatistics";
                using var reader = command.ExecuteReader();
                reader.Read();
                // Read as raw text, FromDate carries a midnight time, the other two dates are
                // date-only, and both times are hours, minutes and seconds.
                Assert.Equal(new[] { "2024-01-02 00:00:00", "2024-01-31", "2024-12-20", "09:30:15", "16:00:00" },
                    Enumerable.Range(0, 5).Select(reader.GetString));
            }
            using (var db = new ApplicationDbContextLocal())
            {
                // Read back through the context, each text column returns as the same DateOnly or
                // TimeOnly.
                var request = db.RequestAndStatistics.Single();
                Assert.Equal((new DateOnly(2024, 1, 2), new DateOnly(2024, 1, 31), new DateOnly(2024, 12, 20)), (request.FromDate, request.ToDate, request.LTD));
                Assert.Equal((new TimeOnly(9, 30, 15), new TimeOnly(16, 0, 0)), (request.StartTime, request.EndTime));
            }
        }

        [Fact]
        public void DuplicateBarsAreDroppedAndIdsClearedBeforeSaving()
        {
            var at = new DateTime(2024, 1, 2, 10, 0, 0);
            var first = bar(at, 101m);
            // Ids are set so the test can see them cleared.
            first.ID = 5;
            var sameKey = bar(at, 99m);
            sameKey.ID = 6;
            var otherBarSize = bar(at, 98m);
            otherBarSize.ID = 7;
            // It has the same time and key as first, but a daily bar size makes it a separate bar.
            otherBarSize.BarSize = "1 day";

            // The null entry and the later duplicate are expected to be dropped, and the first of
            // the duplicates, with close 101, is the one kept.
            var cleaned = new HistoDataDuplicateId().clearHistoDataForDbIntegrity(new List<HistoData> { first, sameKey, null, otherBarSize }, (object)null);

            Assert.Equal(new[] { (101m, "1 hour"), (98m, "1 day") }, cleaned.Select(s => (s.Close.Value, s.BarSize)));
            // Every kept bar is expected to have a null ID.
            Assert.All(cleaned, s => Assert.Null(s.ID));
        }

        [Fact]
        public void PrimaryExchangeAdderTakesThePrimaryExchangeOfTheMatchingSymbolAndCurrency()
        {
            // Both rows share a symbol and differ only by currency, so the match has to use both.
            using var db = localDatabaseWith(
                new InstDesc { ConId = 1, Symbol = "SHOP", Currency = "CAD", PrimExchange = "TSE" },
                new InstDesc { ConId = 2, Symbol = "SHOP", Currency = "USD", PrimExchange = "NYSE" });
            var requests = new List<RequestAndStatistics>
            {
                new RequestAndStatistics { Symbol = "SHOP", Currency = "USD" },
                new RequestAndStatistics { Symbol = "SHOP", Currency = "CAD" },
                new RequestAndStatistics { Symbol = "XYZ", Currency = "USD", PrimaryExchange = "ARCA" }
            };

            var result = new PrimaryExchangeAdder(db, requests).addPrimaryExchange();

            // The first two requests take the primary exchange of their currency's row. The third
            // has no matching row and ends with null even though it came in with an exchange set.
            Assert.Equal(new[] { "NYSE", "TSE", null }, result.Select(s => s.PrimaryExchange));
            // An empty request list gives an empty result.
            Assert.Empty(new PrimaryExchangeAdder(db, new List<RequestAndStatistics>()).addPrimaryExchange());
        }

        [Fact]
        public void ExchangeFillsOnlyBlankExchangesByTypeCurrencyOrTheInstDescTable()
        {
            using var db = localDatabaseWith(
                new InstDesc { ConId = 1, Symbol = "BRK B", Currency = "USD", Exchange = "NYSE ARCA", PrimExchange = "NYSE" },
                new InstDesc { ConId = 2, Symbol = "MSFT", Currency = "USD", Exchange = "NASDAQ", PrimExchange = "NASDAQ" });
            // The list covers options in dollars and in Canadian dollars, a currency pair, a stock
            // in the table with and without an exchange set, a stock not in the table, and a table
            // stock with an exchange set.
            var requests = new List<FullRequest>
            {
                new FullRequest { Identifier = "AAPL Mar15'24 150 Call", Symbol = "AAPL", SecType = "OPT", Currency = "USD" },
                new FullRequest { Identifier = "SHOP Mar15'24 90 Put", Symbol = "SHOP", SecType = "OPT", Currency = "CAD" },
                new FullRequest { Identifier = "EUR.USD", Symbol = "EUR", SecType = "CASH", Currency = "USD" },
                new FullRequest { Identifier = "BRK B", Symbol = "BRK B", SecType = "STK", Currency = "USD" },
                new FullRequest { Identifier = "BRK B", Symbol = "BRK B", SecType = "STK", Currency = "USD", Exchange = "ISLAND" },
                new FullRequest { Identifier = "XYZ", Symbol = "XYZ", SecType = "STK", Currency = "USD" },
                new FullRequest { Identifier = "MSFT", Symbol = "MSFT", SecType = "STK", Currency = "USD", Exchange = "ISLAND" }
            };

            var result = Exchange.addExchange(requests, db);

            // Blank exchanges are filled by type and currency: SMART for dollar options, CDE for
            // Canadian options, IDEALPRO for cash. A blank stock found in the table gets NYSEARCA
            // from its row's NYSE ARCA, and one not found gets SMART; an exchange already set is
            // kept.
            Assert.Equal(new[] { "SMART", "CDE", "IDEALPRO", "NYSEARCA", "ISLAND", "SMART", "ISLAND" }, result.Select(s => s.Exchange));
            // The primary exchange comes from the matching row whenever the symbol is in the
            // table, even when the exchange was already set; options, cash and unknown symbols get
            // none.
            Assert.Equal(new[] { null, null, null, "NYSE", "NYSE", null, "NASDAQ" }, result.Select(s => s.PrimaryExchange));
        }

        [Fact]
        public void YahooTickersComeFromTheInstDescRowsOfTheEntriesSymbolsAndCurrencies()
        {
            using var db = localDatabaseWith(
                new InstDesc { ConId = 1, Symbol = "SHOP", Currency = "CAD", YahooTicker = "SHOP.TO" },
                new InstDesc { ConId = 2, Symbol = "SHOP", Currency = "USD", YahooTicker = "SHOP" });

            // The manager is given only the CAD entry, so the USD row's ticker is not returned
            // although that row is in the table; with no entries, nothing is returned.
            var manager = new YahooTickersManager(db, new List<HistoDataPlus> { new HistoDataPlus { ticker = "SHOP", Cur = "CAD" } });
            var withoutEntries = new YahooTickersManager(db, new List<HistoDataPlus>());

            Assert.Equal(("SHOP.TO", null), (manager.getYahooTicker("SHOP", "CAD"), manager.getYahooTicker("SHOP", "USD")));
            Assert.Null(withoutEntries.getYahooTicker("SHOP", "CAD"));
        }
    }
}
