/*
 * Gets the next batch of pending historical-data requests. getData either reads and reserves a
 * batch from the database with a raw SELECT, or gets one from RequestApi. The database path loops
 * until it has reserved a batch. It picks rows that are new or whose reservation has expired,
 * keeps only rows with the first row's SecType, and marks them Progress 50 with a UTC fetch time.
 * It then commits and fills in any missing primary exchanges. The requestsInDatabse field carries
 * the batch between these steps, so the reservation and history query builders read whatever the
 * last read stored there.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALRENOR.ApiCallers;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Other;
using RALRENOR.Backend.Settings;
using RALRENOR.Backend.Utilities;

namespace RALRENOR.Backend.Pages
{
    internal class DatabaseRequests
    {
        /// <summary>
        /// Symbol and currency pairs that queryCurrencySymbol turns into an OR filter.
        /// </summary>
        private List<CurrencySymbol> currencySymbols;
        private List<DateTime?> headDateTimeStamp;
        /// <summary>
        /// Set by initilizeDbQueryParams when the futures market entry is found in Setting.markets.
        /// </summary>
        private bool shouldPullFutute = false;
        /// <summary>
        /// The current batch. Several query builders index its first element, so they need a
        /// non-empty list.
        /// </summary>
        private List<RequestAndStatistics> requestsInDatabse = new List<RequestAndStatistics>();
        private List<RequestAndStatistics> similarRequestInDatabase;
        private Dashboard dashboard;
        public DatabaseRequests(Dashboard _dashboard)
        {
            dashboard = _dashboard;
        }
        /// <summary>
        /// On the local-database path this blocks the calling thread until at least one request is
        /// reserved, because readRequestsFromDb loops and sleeps with Thread.Sleep.
        /// </summary>
        public async Task<List<RequestAndStatistics>> getData()
        {
            using (var _dbContext = new ApplicationDbContext())
            {
                
                initilizeDbQueryParams();

                
                if (Setting.useLocalDb)
                {
                    readRequestsFromDb(_dbContext);
                }
                else
                {
                    requestsInDatabse = await RequestApi.getRequests();
                }
                return requestsInDatabse;
            }
        }
        /// <summary>
        /// Stores the newest bar of each request in the batch in Setting.HistoDataLatestPull. An
        /// empty batch leaves the previous value in place.
        /// </summary>
        private void getLatestHistoData(ApplicationDbContext dbContext)
        {
            if (requestsInDatabse != null && requestsInDatabse.Count > 0)
            {
                var query = makeLatestHistoDataQuery();
                Setting.HistoDataLatestPull = dbContext.HistoData.FromSqlRaw(query).ToList();
            }
        }
        /// <summary>
        /// ROW_NUMBER ranks each Identifier, Cur, SecType, BarSize and DataType group by
        /// BarDateTime, newest first, and RowRank 1 keeps the latest bar. Each request adds one OR
        /// clause, so two requests give WHERE ((A) OR (B)). Identifier is escaped inline with
        /// Replace, so it must not be null.
        /// </summary>
        private string makeLatestHistoDataQuery()
        {
            var query = "WITH RankedRows AS (" +
                        "SELECT *, ROW_NUMBER() OVER (PARTITION BY Identifier, Cur, SecType, BarSize, DataType ORDER BY BarDateTime DESC) AS RowRank " +
                        "FROM [RALRENOR].[dbo].[HistoData] " +
                        "WHERE " +
                        "((Identifier = '" + requestsInDatabse[0].Identifier.Replace("'", "''") +
                        "' AND Cur = '" + escapeSql(requestsInDatabse[0].Currency) +
                        "' AND SecType = '" + escapeSql(requestsInDatabse[0].SecType) +
                        "' AND BarSize = '" + escapeSql(requestsInDatabse[0].Increment) +
                        "' AND DataType = '" + escapeSql(requestsInDatabse[0].DataType) + "')";

            for (int i = 1; i < requestsInDatabse.Count; i++)
            {
                query += " OR (Identifier = '" + requestsInDatabse[i].Identifier.Replace("'", "''") +
                         "' AND Cur = '" + escapeSql(requestsInDatabse[i].Currency) +
                         "' AND SecType = '" + escapeSql(requestsInDatabse[i].SecType) +
                         "' AND BarSize = '" + escapeSql(requestsInDatabse[i].Increment) +
                         "' AND DataType = '" + escapeSql(requestsInDatabse[i].DataType) + "')";
            }

            query += ")" +
                     ") SELECT " +
                     "* " +
                     "FROM RankedRows WHERE RowRank = 1;";

            return query;
        }
        
        /// <summary>
        /// The outer loop runs until a batch is committed. The transaction sits inside the
        /// execution strategy so that a retrying strategy can replay the whole unit.
        /// </summary>
        private void readRequestsFromDb(ApplicationDbContext dbContext)
        {
            bool hasError = true;
            while (hasError)
            {
                try
                {
                    var strategy = dbContext.Database.CreateExecutionStrategy();
                    bool noDataAvailable = false;
                    strategy.Execute(() =>
                    {
                        using (var transaction = dbContext.Database.BeginTransaction())
                        {
                
                            try
                            {
                                var query = makeRequestQuery();
                                requestsInDatabse = dbContext.RequestAndStatistics.FromSqlRaw(query).ToList();
                                // Keeps only rows with the first row's SecType, so each batch has
                                // a single security type and the query's ORDER BY decides which
                                // type that is.
                                if (requestsInDatabse.Count > 0)
                                {
                                    string firstSecType = requestsInDatabse[0].SecType;
                                    requestsInDatabse = requestsInDatabse.Where(s => s.SecType == firstSecType).ToList();
                                }
                                else
                                {
                                    MsgLogger.WriteLine("no request found in database");
                                    // With no rows, it waits 10 seconds inside the transaction. It
                                    // then sleeps sleepWhenThereIsNoData minutes outside it, for
                                    // example 0.5 gives 30,000 ms, and loops again because
                                    // hasError is still true.
                                    Thread.Sleep(1000 * 10); //in case there is no data available, sleeps 10 second
                                }
                                if (requestsInDatabse.Count > 0)
                                {
                                    // Locally, each row is reserved by changing and updating the
                                    // tracked entities. Otherwise a raw UPDATE reserves the rows
                                    // by Id.
                                    if (Setting.useLocalDb)
                                    {
                                        for (int i = 0; i < requestsInDatabse.Count; i++)
                                        {
                                            requestsInDatabse[i].Progress = 50;
                                            requestsInDatabse[i].LastDateFetched = DateTime.UtcNow;
                                        }
                                        dbContext.RequestAndStatistics.UpdateRange(requestsInDatabse);
                                    }
                                    else
                                    {
                                        var reserveQuery = makeQueryToReserveInstruments();
                                        dbContext.Database.ExecuteSqlRaw(reserveQuery);
                                    }
                                    // The changes are saved before the commit. Setting hasError to
                                    // false ends the outer loop after this pass.
                                    dbContext.SaveChanges();
                                    transaction.Commit();
                                    hasError = false;
                                }
                                else
                                {
                                    noDataAvailable = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                dashboard.addLog("Code2, reading requests error Retrying...");
                                MsgLogger.WriteLine("Code2, reading requests error" + ex.Message + " Retrying...");
                                hasError = true;
                                transaction.Rollback();
                                Thread.Sleep(1000);
                            }
                            // Runs after either a commit or a rollback. PrimaryExchangeAdder's
                            // result replaces the batch.
                            if (isThereNeedToPrimaryExchange(requestsInDatabse))
                            {
                                PrimaryExchangeAdder primaryExchangeAdder = new PrimaryExchangeAdder(dbContext, requestsInDatabse);
                                requestsInDatabse = primaryExchangeAdder.addPrimaryExchange();
                            }
                        }
                    });
                    if (noDataAvailable)
                    {
                        Thread.Sleep((int)(Setting.sleepWhenThereIsNoData * 60 * 1000));
                    }
                    // Clears the tracked entities so that the next pass starts without the
                    // previous pass's rows.
                    dbContext.ChangeTracker.Clear();
                }
                catch (Exception ex)
                {
                    MsgLogger.WriteLine("Reading requests failed: " + ex.Message);
                    Thread.Sleep((int)(Setting.sleepSqlConnectionError * 1000)); //sleep if there is a problem reading from data base
                }
            }

        }
        /// <summary>
        /// Produces, for example, Update ... Set Progress = 50, LastDateFetched = '&lt;UTC now&gt;'
        /// where id in (1, 2, 3). It needs a non-empty batch.
        /// </summary>
        private string makeQueryToReserveInstruments()
        {
            var dt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            string query = "Update [RALRENOR].[dbo].[RequestAndStatistics] Set Progress = 50, LastDateFetched = '" +
                dt + "'" +
                " where id in (" + requestsInDatabse[0].Id.ToString();
            for (int i = 1; i < requestsInDatabse.Count; i++)
            {
                query += ", " + requestsInDatabse[i].Id.ToString();
            }
            query += ")";
            return query;
        }
        /// <summary>
        /// True if at least one request has a null PrimaryExchange. It is false when the
        /// requestsInDatabse field is null or empty.
        /// </summary>
        private bool isThereNeedToPrimaryExchange(List<RequestAndStatistics> requests)
        {
            bool output = false;
            if (requestsInDatabse != null && requestsInDatabse.Count > 0)
            {
                for (int i = 0; i < requests.Count; i++)
                {
                    if (requests[i].PrimaryExchange == null)
                    {
                        output = true; break;
                    }
                }
            }
            return output;
        }
        /// <summary>
        /// Removes the futures entry from the shared Setting.markets list. Later calls no longer
        /// find it and leave the flag unchanged.
        /// </summary>
        private void initilizeDbQueryParams()
        {
            if (Setting.markets.Contains("US FUTURES/ICE FUTURES US"))
            {
                shouldPullFutute = true;
                Setting.markets.Remove("US FUTURES/ICE FUTURES US");
            }
        }
        /// <summary>
        /// A row is chosen when its Progress is 0, or when it is 50 and LastDateFetched is older
        /// than minutesToExpireRequestProcess minutes, meaning its reservation has expired. On SQL
        /// Server, TOP limits the batch and UPDLOCK with READPAST makes concurrent workers skip
        /// rows already locked by others. A local database uses LIMIT at the end instead.
        /// </summary>
        private string makeRequestQuery()
        {
            var query = "SELECT";
            if (Setting.useLocalDb == false) { query += " TOP(" + Setting.noOfFetch + ") "; }

            query += " * FROM RequestAndStatistics "; if (Setting.useLocalDb == false) { query += " WITH (UPDLOCK, READPAST)"; }
            query += " WHERE";
            var datetimeThreshold = DateTime.UtcNow.AddMinutes(-Setting.minutesToExpireRequestProcess);
            query += " (Progress = 0 or (Progress=50";
            query += " and LastDateFetched < '" + datetimeThreshold.ToString("yyyy-MM-dd HH:mm:ss") + "'" +
            "))";
            // Rows that used up retryNo retries are still picked when their SecType is in
            // livePullingSecs and their ToDate is null.
            query += " AND (NoOfRetry IS NULL OR NoOfRetry<=" + Setting.retryNo + " OR (SecType in "+list2SQLString(Setting.livePullingSecs)+" AND ToDate is null))";
            // Leaves out rows whose SecType, Currency, Exchange and PrimaryExchange match a
            // NotSubbedAccount entry for this account. An entry with a null PrimaryExchange
            // matches any primary exchange.
            if (Setting.useLocalDb == false)
            {
                query += "AND NOT EXISTS (SELECT 10 " +
                                 " FROM [RALRENOR].[dbo].[NotSubbedAccount]" +
                                 " WHERE Account = '" + escapeSql(Setting.dbUserName) + "' " +
                                 " AND [RALRENOR].[dbo].[NotSubbedAccount].SecType = [RALRENOR].[dbo].[RequestAndStatistics].SecType " +
                                 " AND [RALRENOR].[dbo].[NotSubbedAccount].Currency = [RALRENOR].[dbo].[RequestAndStatistics].Currency" +
                                 " AND [RALRENOR].[dbo].[NotSubbedAccount].Exchange = [RALRENOR].[dbo].[RequestAndStatistics].Exchange" +
                                 " AND ([RALRENOR].[dbo].[NotSubbedAccount].PrimaryExchange = [RALRENOR].[dbo].[RequestAndStatistics].PrimaryExchange " +
                                 " OR [RALRENOR].[dbo].[NotSubbedAccount].PrimaryExchange is null)) ";
            }
            // Keeps rows with no LTD, futures, and rows whose LTD is no more than
            // noOfDaysToDelayExpiry days in the past. On a local database, any row that is not OPT
            // also passes.
            query += " AND (LTD is null or SecType = 'FUT' or LTD >= ";
                                                                        if (Setting.useLocalDb) { query += "datetime('now', '-" + Setting.noOfDaysToDelayExpiry + " days') or SecType!='OPT'"; }

            else { query += "DATEADD(DAY,-" + Setting.noOfDaysToDelayExpiry + ",GETDATE())"; }
            query += ")";
            // FromDate and StepToDate must be null or earlier than local midnight today.
            var now = DateTime.Today.Date;
            query += " AND ([FromDate] IS NULL OR FromDate< '" +
                now.ToString("yyyy-MM-dd HH:mm:ss") + "') ";

            query += " AND (StepToDate IS NULL OR StepToDate< '" +
                now.ToString("yyyy-MM-dd HH:mm:ss") + "') ";

            // Sorts by PrioritizeLevel, then by the SecType's position in Setting.secTypes, then
            // by the Currency's position in Setting.Currency. After that come never-retried rows,
            // fewer retries, rows with a null FromDate, the oldest FromDate, and ByWhen. For
            // example, secTypes [STK, OPT] gives STK the value 0 and OPT the value 1. A SecType
            // not in the list gets NULL, which both SQL Server and SQLite sort first in ascending
            // order.
            if (Setting.ignoreOrderInSelectingRequests == false)
            {
                query += "ORDER BY PrioritizeLevel DESC, ";
                if (Setting.secTypes.Count() > 0)
                {
                    query += "(CASE  ";
                    for (int i = 0; i < Setting.secTypes.Count(); i++)
                    {
                        query += $"WHEN SecType = '{escapeSql(Setting.secTypes[i])}' THEN {i} ";
                    }
                    query += "END), ";
                }
                if (Setting.Currency.Count() > 0)
                {
                    query += " (CASE ";
                    for (int i = 0; i < Setting.Currency.Count(); i++)
                    {
                        query += $"WHEN Currency = '{escapeSql(Setting.Currency[i])}' THEN {i} ";
                    }
                    query += "END), ";
                }
                query += "CASE WHEN NoOfRetry IS NULL THEN 0 ELSE 1 END, NoOfRetry, ";
                query += " (CASE WHEN [FromDate] IS NULL THEN 1 ELSE 0 END) DESC, FromDate ASC, ByWhen ASC";
            }
            if (Setting.useLocalDb)
            {
                query += " LIMIT " + Setting.noOfFetch;
            }
            return query;
        }
        /// <summary>
        /// ["STK","FUT"] gives ('STK','FUT'), and an empty list gives ().
        /// </summary>
        private string list2SQLString(List<string> input)
        {
            var output = "(";
            if (input.Count > 0)
            {
                output += "'" + escapeSql(input[0]) + "'";
            }
            for (int i = 1; i < input.Count; i++)
            {
                output += ",'" + escapeSql(input[i]) + "'";
            }
            output += ")";
            return output;
        }
        /// <summary>
        /// Produces pairs joined with OR, such as (Symbol = 'X' AND Currency = 'USD') OR (...). An
        /// empty list gives an empty string.
        /// </summary>
        private string queryCurrencySymbol()
        {
            var output = "";
            if (currencySymbols.Count > 0)
            {
                output += "(Symbol = '" + escapeSql(currencySymbols[0].Symbol) + "' AND Currency = '" + escapeSql(currencySymbols[0].Currency) + "')";
            }
            for (int i = 1; i < currencySymbols.Count; i++)
            {
                output += " OR (Symbol = '" + escapeSql(currencySymbols[i].Symbol) + "' AND Currency = '" + escapeSql(currencySymbols[i].Currency) + "')";
            }
            return output;
        }
        /// <summary>
        /// Doubles single quotes, so O'Neil becomes O''Neil. Null stays null.
        /// </summary>
        private static string escapeSql(string value)
        {
            return value?.Replace("'", "''");
        }
    }
}
