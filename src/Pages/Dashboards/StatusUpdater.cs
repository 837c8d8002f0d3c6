/*
 * Tracks progress and database size for a dashboard in static fields that a caller refreshes by
 * calling the update methods. updateProgress reads processed and total request counts, either by
 * querying RequestAndStatistics locally or from the status API, and turns them into a percentage
 * and label strings. updateVolume reads the used database size, stores at most one snapshot per
 * day in DatabaseVol, and builds size strings from the snapshots taken 1, 7, 30 and 365 days ago.
 * updateLatestPuller lists who wrote to RequestAndStatistics recently and when each last did.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Data.SqlClient;
using System.Linq.Expressions;
using RALRENOR.ApiCallers.Models;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Settings;

namespace RALRENOR.Backend.Pages.Dashboards
{
    /// <summary>
    /// Every member is static, so all callers share one set of counters, strings and lists, and
    /// each update call overwrites what the previous one left.
    /// </summary>
    public class StatusUpdater
    {
        public static int totalRequests = 0;
        public static string lblProcessed;
        public static string lblTotalRequests;
        public static string lblInQueue;
        public static string lblProcessedInThisSession;
        public static int inQueue = 0, gotInThisSession = 0, pgbStatus = 0, pgbRetry = 0;
        public static int processedInThisSession = 0;
        static double? lastDayVol = null;
        static double? lastDayAveSpeed = null;
        static double? lastWeekVol = null;
        static double? lastWeekAveSpeed = null;
        static double? lastMonthVol = null;
        static double? lastMonthAveSpeed = null;
        static double? lastYearVol = null;
        static double? lastYearAveSpeed = null;
        public static string msgSizeFull = "";
        public static string lastDayStr = "";
        public static string lastWeekStr = "";
        public static string lastMonthStr = "";
        public static string lastYearStr = "";
        /// <summary>
        /// updateLatestPuller replaces this with a new list on every call, so a reference held from
        /// an earlier call keeps the old entries.
        /// </summary>
        public static List<Puller> pullers = new List<Puller>();

        /// <summary>
        /// CurrentDatabaseVolume is the used size in GB from the last updateVolume call, or -1 if
        /// the query could not be read; mdfLdfVolume is the summed size of the database files.
        /// </summary>
        public static float CurrentDatabaseVolume = 0, mdfLdfVolume;

        /// <summary>
        /// Maps the flag to a level: true gives 1 and false gives null, meaning no level.
        /// </summary>
        static int? prioritizeMode2PrioritizeLevel(bool prioritizeMode)
        {
            int? prioritizeLevel = null;
            if (prioritizeMode)
                prioritizeLevel = 1;
            return prioritizeLevel;
        }
        /// <summary>
        /// Being async void, callers cannot await this or see its exceptions; any failure from
        /// either source is written to the log and the fields keep their previous values.
        /// </summary>
        public async static void updateProgress(bool prioritizeMode)
        {
            try
            {
                //getting new updates
                int processed, totalRequest;
                // The local path counts rows directly in the database; otherwise the remote status
                // API supplies the same two numbers.
                if (Setting.useLocalDb)
                    (processed, totalRequest) = getProgressFromLocal(prioritizeMode);
                else
                {
                    ProgressStatus progressStatus = await ApiCallers.StatusApi.getStatus();
                    processed = progressStatus.Processed;
                    totalRequest = progressStatus.TotalRequests;
                }

                if (totalRequest != 0)
                {
                    // Integer division truncates the percentage: processed 37 of 120 gives 3700 /
                    // 120 = 30, so the label becomes " 37 (30%)".
                    pgbStatus = (processed) * 100 / (totalRequest);
                    lblProcessed = " " + processed.ToString() + " (" + ((processed) * 100 / (totalRequest)).ToString() + "%)";
                }
                else
                {
                    // A zero total would divide by zero, so the bar, label and retry value are
                    // reset instead.
                    pgbStatus = 0;
                    lblProcessed = "0";
                    pgbRetry = 0;
                }
                lblTotalRequests = " " + totalRequest.ToString();
                // In queue is whatever is not yet counted as processed, e.g. 120 - 37 = 83.
                lblInQueue = " " + (totalRequest - processed).ToString();
                lblProcessedInThisSession = " " + processedInThisSession.ToString();
            }
            catch (Exception ex)
            {
                RALRENOR.Backend.LogManager.MsgLogger.WriteLine(ex.ToString());
            }
        }
        public static (int, int) getProgressFromLocal(bool prioritizeMode)
        {
            int? prioritizeLevel = prioritizeMode2PrioritizeLevel(prioritizeMode);

            //get request and their statistics
            int inTotal = 0;

            int marketData = 0, fetchExhausted = 0;
            int processed = 0;

            // Rows whose LTD falls on or before this date are left out of every count; with
            // noOfDaysToDelayExpiry = 3 a request stays counted until its LTD is three days or
            // more in the past.
            DateOnly delayedExipiry = DateOnly.FromDateTime(DateTime.Now.AddDays(-Setting.noOfDaysToDelayExpiry));
            DateOnly today = DateOnly.FromDateTime(DateTime.Today);


            // A row counts as processed when its progress is 100, or its retries reached retryNo
            // unless its SecType (compared without case) is in livePullingSecs with no ToDate, or
            // its FromDate is today or later; every row must also pass the expiry cutoff.
            using (var db = new ApplicationDbContext())
            {
                //Done
                processed = db.RequestAndStatistics.AsQueryable().Where(s => (s.Progress == 100
                || (s.NoOfRetry >= Setting.retryNo
                && !(Setting.livePullingSecs.Select(st => st.ToLower()).Contains(s.SecType.ToLower())
                && s.ToDate == null))
                || (s.FromDate != null
                && s.FromDate.Value > today.AddDays(-1)))
                && (s.LTD == null || s.LTD > delayedExipiry)).Count();

                fetchExhausted = db.RequestAndStatistics.AsQueryable().Where(s => s.NoOfRetry != null && s.NoOfRetry > Setting.retryNo && (s.LTD == null || s.LTD > delayedExipiry)).Count();
                marketData = db.RequestAndStatistics.AsQueryable().Where(s => s.NoOfRetry != null && (s.LTD == null || s.LTD > delayedExipiry)).Count();
                // The total is every row that passes the expiry cutoff, so processed can never
                // exceed it.
                inTotal = db.RequestAndStatistics.AsQueryable().Where(s => s.LTD == null || s.LTD > delayedExipiry).Count();
            }

            // Only processed and total are returned; updateProgress derives everything else from
            // these two.
            return (processed, inTotal);
        }

        public static void updateVolume()
        {
            // If getDatabaseSizeOnDisk cannot open its connection the exception is not caught here
            // and reaches the caller.
            using (var db = new ApplicationDbContext())
            {
                CurrentDatabaseVolume = getDatabaseSizeOnDisk();

                // Loads the last 366 days of snapshots, so the 365-day figure below can find one.
                List<DatabaseVol> databaseVols = db.DatabaseVol.Where(s => s.DateTime >= (DateTime.Now.AddDays(-366).Date)).ToList();
                //update today's value, unless the size could not be read (-1)
                if (CurrentDatabaseVolume >= 0 && !databaseVols.Where(s => s.DateTime > DateTime.Now.Date).Any())
                {
                    // A snapshot is added only when none is stamped after today's midnight, which
                    // keeps one row per day however often this runs.
                    DatabaseVol todayVol = new DatabaseVol();
                    todayVol.dbVolume = CurrentDatabaseVolume;
                    todayVol.DateTime = DateTime.Now;
                    db.DatabaseVol.Add(todayVol);
                    db.SaveChanges();
                }
                // The list was loaded before today's row was added, so each call looks only at
                // earlier snapshots.
                calcAveSpeedVol(databaseVols, 1, ref lastDayStr);
                calcAveSpeedVol(databaseVols, 7, ref lastWeekStr);
                calcAveSpeedVol(databaseVols, 30, ref lastMonthStr);
                calcAveSpeedVol(databaseVols, 365, ref lastYearStr);
                mdfLdfVolume = getmdfldfDatabaseSizeOnDisk();
            }
        }
        /// <summary>
        /// Looks for the first snapshot taken on the calendar day noOfDays before today and writes
        /// its size into str, or "-" when that day has none.
        /// </summary>
        static void calcAveSpeedVol(List<DatabaseVol> databaseVols, int noOfDays, ref string str)
        {
            // The window runs strictly between the two midnights: with noOfDays = 7 it spans
            // midnight seven days ago to midnight six days ago, and a snapshot stamped exactly at
            // midnight falls outside it.
            DateTime startDate = DateTime.Now.AddDays(-noOfDays).Date;
            DateTime finishDate = DateTime.Now.AddDays(-noOfDays + 1).Date;
            double? snapshotVolume = databaseVols.Where(s => s.DateTime > startDate && s.DateTime < finishDate).FirstOrDefault()?.dbVolume;
            // The default is set before the lookup, so a day with no snapshot always shows "-".
            str = "-";
            if (snapshotVolume != null)
            {
                // Math.Round uses banker's rounding: 12.6 becomes 13 and 12.5 becomes 12, so str
                // reads "13 GB" or "12 GB".
                snapshotVolume = Math.Round(snapshotVolume.Value);
                double? VolumeIn_Mb_LastDay = (CurrentDatabaseVolume - snapshotVolume) * 100;
                DateTime? stDate = databaseVols.Where(s => s.DateTime > startDate && s.DateTime < finishDate).FirstOrDefault()?.DateTime;
                if (stDate != null)
                {
                    double? VolumeIn_Mb_PerSec_LastDay = VolumeIn_Mb_LastDay / ((DateTime.Now - stDate.Value).TotalSeconds / (24.0 * 60 * 60));
                    VolumeIn_Mb_PerSec_LastDay = Math.Round(VolumeIn_Mb_PerSec_LastDay.Value * 1000);
                    str = snapshotVolume.ToString() + " GB";
                }
            }
        }
        /// <summary>
        /// Returns used pages in GB (8 KB pages / 1024 / 1024).
        /// Returns -1 when the scalar cannot be read or cast; an empty result is DBNull and fails
        /// the decimal cast.
        /// </summary>
        public static float getDatabaseSizeOnDisk()
        {
            // Stays -1 if ExecuteScalar throws or its result is not a decimal, and updateVolume
            // then skips saving today's snapshot.
            float dbSizeGB = -1;
            using (SqlConnection conn = new SqlConnection(Credentials.dbConnectionString))
            {
                conn.Open();
                // SQL query to get the used size in GB
                string query = "SELECT SUM(used_page_count * 8.0 / 1024.0/1024) AS UsedSpaceGB FROM sys.dm_db_partition_stats;";

                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    try
                    {
                        // SUM over the decimal arithmetic returns decimal, so the value is unboxed
                        // as decimal before narrowing to float.
                        dbSizeGB = (float)(decimal)cmd.ExecuteScalar();
                    }
                    catch (Exception ex)
                    {
                        RALRENOR.Backend.LogManager.MsgLogger.WriteLine($"Error: {ex.Message}");
                    }
                }
                return dbSizeGB;
            }
        }
        /// <summary>
        /// Sums the sizes of the database files, counted in 8 KB pages: 131072 pages gives 131072 *
        /// 8 / 1024 / 1024 = 1 GB; returns -1 if the value cannot be read.
        /// </summary>
        public static float getmdfldfDatabaseSizeOnDisk()
        {
            float dbSizeGB = -1;
            using (SqlConnection conn = new SqlConnection(Credentials.dbConnectionString))
            {
                conn.Open();

                // SQL query to get the total size in GB
                string query = "SELECT SUM((size * 8) / 1024.0 / 1024) AS SizeGB FROM sys.database_files;";

                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    try
                    {
                        dbSizeGB = (float)(decimal)cmd.ExecuteScalar();
                    }
                    catch (Exception ex)
                    {
                        RALRENOR.Backend.LogManager.MsgLogger.WriteLine($"Error: {ex.Message}");
                    }
                }
                return dbSizeGB;
            }
        }

        public static void updateLatestPuller()
        {
            // The list is cleared before the query, so after a failure it holds only the rows read
            // before the error.
            pullers = new List<Puller>();
            try
            {
                using (SqlConnection conn = new SqlConnection(Credentials.dbConnectionString))
                {
                    conn.Open();
                    // SQL query to get the latest pullers
                    string query = "SELECT ByWho, MAX(ByWhen) as LatestPull " +
                        " FROM [RALRENOR].[dbo].[RequestAndStatistics] where Bywhen>@since" +
                        " Group by ByWho order by LatestPull Desc";

                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        // The cutoff is passed as a parameter: with lastPullerCheckHr = 24 only
                        // writes from the past day are grouped, newest first.
                        cmd.Parameters.AddWithValue("@since", DateTime.Now.AddHours(-Setting.lastPullerCheckHr));
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string pullerName = reader["ByWho"].ToString();
                                // ByWhen must exceed the cutoff to pass the filter, so each
                                // group's MAX is a non-null date and the cast holds.
                                DateTime latestPull = (DateTime)reader["LatestPull"];
                                pullers.Add(new Puller { pullerName = pullerName, latestPull = latestPull });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RALRENOR.Backend.LogManager.MsgLogger.WriteLine(ex.ToString());
            }
        }
    }

    /// <summary>
    /// Pairs a name from ByWho with the time of that name's latest write.
    /// </summary>
    public class Puller
    {
        public string pullerName;
        public DateTime latestPull;
    }
}
