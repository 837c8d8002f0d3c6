/*
 * Resets option (SecType OPT) requests in RequestAndStatistics so they are pulled again. reset
 * reads the identifier filter and start date from the dashboard form, builds a raw UPDATE and runs
 * it on the given context. Errors go only to MsgLogger, and the dashboard log gets a message only
 * on success.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.LogManager;

using RALRENOR.Backend.Tws;
using RALRENOR.Backend.Utilities;

namespace RALRENOR.Backend.Pages.Dashboards
{
    public class ResetOpts
    {
        private Dashboard dashboard;
        private string identifiers;
        private DateTime? startDate;
        private ApplicationDbContext dbContext;
        public ResetOpts(Dashboard _dashboard, ApplicationDbContext _dbContext)
        {
            dashboard = _dashboard;
            dbContext = _dbContext;
        }
        /// <summary>
        /// Contains no await, so it runs to the end on the caller's thread. Every exception is
        /// caught here, so none escape this async void method.
        /// </summary>
        public async void reset()
        {
            try
            {
                readFormData();
                            string query = makeQuery();
                        dbContext.Database.ExecuteSqlRaw(query);
                        dashboard.addLog("options reset successfully");
            }
            catch (Exception ex)
            {
                MsgLogger.WriteLine(ex);
            }
        }
        /// <summary>
        /// An empty identifiers box resets every OPT request; no start date picked clears FromDate.
        /// </summary>
        private void readFormData()
        {
            identifiers = dashboard.txbResetOptsIdentifiers.Text;
            startDate = dashboard.dpResetOptsStartDate.SelectedDate?.DateTime;
        }
        /// <summary>
        /// Uses the fully qualified SQL Server table name, or the plain name on a local database.
        /// It clears the progress, retry, error, ToDate, point-count and missed-count columns.
        /// </summary>
        private string makeQuery()
        {
            var query = " Update [RALRENOR].[dbo].[RequestAndStatistics] ";
            if (Settings.Setting.useLocalDb) { 
                       query = " Update RequestAndStatistics "; }
               query +=
                       "SET Progress = 0, NoOfRetry = null, Error = null, hasError = 0, ToDate=null, DataPointperPull=0, ";
            // A picked date in the year 2000 or earlier is treated as no date and sets FromDate to
            // null.
            if (startDate is DateTime date && date.Year > 2000)
            {
                query += "FromDate = '" + date.ToString("yyyy-MM-dd") + "', ";
            }
            else
            {
                query += "FromDate = null, ";
            }
            query += "NoOfMissedPoints=null, NoOfMissedDays=null WHERE SecType = 'OPT' ";
            if (identifiers == null || identifiers == "")
            {

            }
            else if (identifiers.Contains(",") == true || identifiers.Contains("%") == false)
            {
                var words = identifiers.Split(",");
                query += "AND Identifier in ('" + RegExpresses.setQuotesNumberTo2(words[0]) + "'";
                for (int i = 1; i < words.Length; i++)
                {
                    query += ",'" + RegExpresses.setQuotesNumberTo2(words[i]) + "'";
                }
                query += ")";
            }
            else if (identifiers.Contains("%") == true)
            {
                query += "AND Identifier like '" + RegExpresses.setQuotesNumberTo2(identifiers) + "'";
            }
            return query;
        }
    }
}
