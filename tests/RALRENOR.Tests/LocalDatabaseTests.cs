using Microsoft.EntityFrameworkCore;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Settings;
using Xunit;

namespace RALRENOR.Tests
{
    public class LocalDatabaseTests
    {
        static HistoData bar(DateTime at, decimal close) => new HistoData
        {
            BarDateTime = at, Identifier = "AAPL", Cur = "USD", SecType = "STK", BarSize = "1 hour", DataType = "TRADES",
            Open = close - 1, High = close + 1, Low = close - 2, Close = close
        };

        [Fact]
        public void SharedContextStoresRequestsAndBarsInTheLocalFileAndRefusesADuplicateBar()
        {
            Setting.useLocalDb = true;
            Credentials.dbConnectionString = Path.Combine(Path.GetTempPath(), $"ralrenor-{Guid.NewGuid():N}.db");
            int requestId;
            using (var db = new ApplicationDbContext())
            {
                db.Database.EnsureCreated();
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

            using (var db = new ApplicationDbContext())
            {
                var request = db.RequestAndStatistics.Single(s => s.Id == requestId);
                Assert.Equal(new DateOnly(2024, 1, 2), request.FromDate);
                Assert.Equal(new DateOnly(2024, 1, 31), request.ToDate);
                Assert.Equal(new TimeOnly(9, 30, 15), request.StartTime);
                Assert.Equal(new DateOnly(2024, 12, 20), request.LTD);
                var bars = db.HistoData.OrderBy(s => s.BarDateTime).ToList();
                Assert.Equal(new[] { 101.5m, 102.25m }, bars.Select(s => s.Close.Value));
                Assert.Equal(new DateTime(2024, 1, 2, 11, 0, 0), bars[1].BarDateTime);

                db.HistoData.Add(bar(new DateTime(2024, 1, 2, 10, 0, 0), 99m));
                Assert.Throws<DbUpdateException>(() => db.SaveChanges());
            }
        }
    }
}
