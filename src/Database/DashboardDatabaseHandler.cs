/*
 * Releases reserved requests through the context given at construction: when the local database is
 * in use, rows of RequestAndStatistics at Progress 50 are set back to 0 and saved, and any failure
 * is logged and reported on the dashboard.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Models;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;





namespace RALRENOR.Backend.Database
{
    public class DashboardDatabaseHandler
    {

        private Dashboard _dashboard;
        private ApplicationDbContext _dbContext;
        public DashboardDatabaseHandler(Dashboard dashboard, ApplicationDbContext dbContext) 
        { 
            _dashboard = dashboard;
            _dbContext = dbContext;
        }


        public async Task releaseReservedRequest()
        {
            try
            {
                 if (Settings.Setting.useLocalDb)
                {
                    // The query runs as the foreach enumerates it, and the context tracks each
                    // row, so the changes made in the loop are written by the save below.
                    var reservedRows = _dbContext.RequestAndStatistics.Where(s => s.Progress == 50);
                    foreach (var row in reservedRows)
                    {
                        row.Progress = 0;
                    }

                    await _dbContext.SaveChangesAsync();

                }
            }
            catch(Exception ex)
            {
                // Any failure, including a missing table, is logged and reported as this dashboard
                // message.
                MsgLogger.WriteLine(ex.Message);
                await _dashboard.addLog("Please upload some requests first" );
            }
        }
    }



}
