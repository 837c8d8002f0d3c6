/*
 * Sends cached historical bar data and request-progress rows through a data integrity API and,
 * when a local database is configured, writes them in batches. saveCachedHistoData2Db drives the
 * flow: it checks both lists, stamps the results with ByWho/ByWhen, removes duplicates, and then
 * runs each HistoData batch as raw SQL built by the query helpers. RequestAndStatistics rows are
 * updated only when every batch was written or there was nothing to write. Otherwise their
 * progress is reset and their retry counter lowered. The helpers build either a SQL Server MERGE
 * or a SQLite INSERT OR REPLACE, with all values inlined as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Other;
using RALRENOR.Backend.Settings;

namespace RALRENOR.Backend.Database
{
    public class SaveDataToDb
    {
        /// <summary>
        /// Handles duplicate histo data
        /// </summary>
        HistoDataDuplicateId histoDataDuplicateId;
        /// <summary>
        /// Receives the log lines written by saveCachedHistoData2Db and is also passed to the
        /// integrity check API.
        /// </summary>
        Dashboard dashboard;
        public SaveDataToDb(Dashboard _dashboard)
        {
            dashboard = _dashboard;
            histoDataDuplicateId = new HistoDataDuplicateId();
        }
        /// <summary>
        /// Both lists are copied first, so the caller's lists are never reassigned, although the
        /// HistoData objects inside them are shared. When useLocalDb is off, this method writes
        /// nothing itself and only logs.
        /// </summary>
        public async Task saveCachedHistoData2Db(List<Models.HistoData> _histoDatas, List<Models.RequestAndStatistics> _requestAndStatistics)
        {
            List<Models.HistoData> histoDatas = new List<Models.HistoData>(_histoDatas);
            List<Models.RequestAndStatistics> requestAndStatistics = new List<Models.RequestAndStatistics>(_requestAndStatistics);
            using ApplicationDbContext context = new ApplicationDbContext();
            /** check integrity **/
            CleanDataObject obj = new CleanDataObject() { HistoDatas = histoDatas, RequestAndStatistics = requestAndStatistics.Select(s => s.ToDto()).ToList() };
            // From here on, the checked result replaces the input, so rows dropped by the
            // integrity API are never written.
            CleanDataObject checkedObj = await ApiCallers.DataIntegrityApi.check(obj, dashboard);
            if (Setting.useLocalDb)
            {
                /** add ByWho and ByWhen **/
                histoDatas = RALRENOR.Backend.Utilities.ByWhoByWhenAdder.add(checkedObj.HistoDatas);
                // The DTOs are converted back to entities so that ByWhoByWhenAdder and the later
                // UpdateRange work on RequestAndStatistics entities.
                requestAndStatistics = RALRENOR.Backend.Utilities.ByWhoByWhenAdder.add(checkedObj.RequestAndStatistics.Select(s => s.toRequestAndStatistics()).ToList());
                ManageNotSubbed manageNotSubbed = new ManageNotSubbed(context);
                // The NotSubbedAccount rows come from the first context but are added to
                // contextLocal. They are stored by the first contextLocal.SaveChanges that runs.
                var notSubbed = manageNotSubbed.getNotSubbed();
                using ApplicationDbContext contextLocal = new ApplicationDbContext();
                /** remove duplicates **/
                contextLocal.ChangeTracker.Clear();

                // The timeout is in seconds, so a single batch statement may run for up to six
                // minutes.
                contextLocal.Database.SetCommandTimeout(360);
                // The contract must still be in the "r" run status at this point; otherwise
                // nothing is written and the requests are left untouched.
                if (Models.CurrentContract.runStatus != "r")
                {
                    return;
                }
                var cleanedHistoDatas = histoDataDuplicateId.clearHistoDataForDbIntegrity(histoDatas, contextLocal);
                int failedWrites = 0;
                MsgLogger.WriteLine("Start to write items to Db");
                contextLocal.NotSubbedAccount.AddRange(notSubbed);
                int savedBatchCount = 0;
                // The same limit of 10 tries applies to the batch loop and to the progress update
                // loop below.
                int maxTries = 10;
                if (cleanedHistoDatas.Count > 0)
                {
                    // Batches are taken in steps of saveDataRemoteDbBatchSize. For example, 250
                    // rows with a size of 100 give batches starting at 0, 100 and 200.
                    for (int j = 0; j < cleanedHistoDatas.Count; j = j + RALRENOR.Backend.Settings.Setting.saveDataRemoteDbBatchSize)
                    {
                        // failedWrites is not reset between batches, so the 10 tries are shared by
                        // the whole call. Once they are used up, the remaining batches are skipped
                        // without writing.
                        while (failedWrites < maxTries)
                        {
                            try
                            {
                                // Each batch is cut again from cleanedHistoDatas on every try,
                                // because the catch below may have rebuilt that list.
                                var histoData = cleanedHistoDatas.Skip(j).Take(Setting.saveDataRemoteDbBatchSize).ToList();
                                // With writeRemoteRequest2Local set, the batch goes to the
                                // separate SQLite context, and contextLocal does not see these
                                // rows.
                                if (Setting.writeRemoteRequest2Local)
                                {
                                    using ApplicationDbContextLocal contextSqlite = new ApplicationDbContextLocal();
                                    string query2 = addHistoDataToSqliteQuery(histoData);
                                    contextSqlite.Database.ExecuteSqlRaw(query2);
                                    await contextSqlite.SaveChangesAsync();
                                }
                                else
                                {
                                    // This path runs only while useLocalDb is set, so
                                    // addHistoDataToSqlQuery returns the SQLite INSERT OR REPLACE
                                    // form here.
                                    string query = addHistoDataToSqlQuery(histoData);
                                    contextLocal.Database.ExecuteSqlRaw(query);
                                    contextLocal.SaveChanges();
                                }
                                // The batch counts as saved only after the statement ran without
                                // throwing. The break then ends the retry loop for this batch.
                                System.Threading.Thread.Sleep(300);
                                savedBatchCount++;
                                break;
                            }
                            catch (Exception ev)
                            {
                                dashboard.addLog($"Code 1, Writing Histo data error: {ev.Message} retrying...");
                                // The duplicate filter is rebuilt from the full histoDatas list
                                // against the current database, so later batches and the
                                // completion check below use the new list and its count.
                                cleanedHistoDatas = histoDataDuplicateId.clearHistoDataForDbIntegrity(histoDatas, contextLocal);
                                MsgLogger.WriteLine(ev.Message);
                                System.Threading.Thread.Sleep(1000);
                                failedWrites++;
                            }
                        }
                        // There is a 200 ms pause after each batch, whether the batch succeeded or
                        // its tries ran out.
                        System.Threading.Thread.Sleep(200);
                    }
                }
                /** save RequestAndStatistics (for Progress) and delete from Process table**/
                if (cleanedHistoDatas.Count == 0 || savedBatchCount == Math.Ceiling((double)cleanedHistoDatas.Count / (double)RALRENOR.Backend.Settings.Setting.saveDataRemoteDbBatchSize))
                {
                    // This branch runs when the list is empty or every batch was saved. For 250
                    // rows with a batch size of 100, savedBatchCount must equal Math.Ceiling(2.5)
                    // = 3.
                    int i = 0;
                    while (i < maxTries)
                    {
                        try
                        {
                            // UpdateRange marks every request as modified, so SaveChanges writes
                            // all of their columns. On a concurrency conflict, it can throw
                            // DbUpdateConcurrencyException.
                            contextLocal.RequestAndStatistics.UpdateRange(requestAndStatistics);
                            contextLocal.SaveChanges();
                            string msg = "";
                            if (RALRENOR.Backend.Settings.Setting.writeTotalWirttenToDbToday)
                            {
                                // The count covers every request of the configured user that has
                                // reached Progress 100, not only the requests in this call.
                                int totalSaved = contextLocal.RequestAndStatistics.Where(s => s.ByWho == RALRENOR.Backend.Settings.Setting.dbUserName && s.Progress == 100).Count();
                                msg = $" Total written by user: {totalSaved}";
                            }
                            // The session counter grows by the number of rows before duplicate
                            // removal, not by the rows actually written.
                            RALRENOR.Backend.Pages.Dashboards.StatusUpdater.processedInThisSession += histoDatas.Count();
                            if (requestAndStatistics.Count() > 0)
                            {
                                // A request counts as "completed" when it reached Progress 100 or
                                // used up retryNo retries.
                                var failedNo = requestAndStatistics.Where(s => s.Progress == 100 || s.NoOfRetry >= RALRENOR.Backend.Settings.Setting.retryNo).Count();
                                dashboard.addLog($"{requestAndStatistics.Count()} requests processed successfully   ({failedNo} completed), and {histoDatas.Count()} histoData wrote to the database successfully.{msg}");
                            }
                            else if (Models.CurrentContract.ErrorMsg != null && RALRENOR.Backend.Models.CurrentContract.ErrorMsg.Contains("Code: 366"))
                            {
                                // When no request survived the integrity check and the contract
                                // error holds "Code: 366", the first request the caller passed in
                                // is logged as returned.
                                dashboard.addLog($"{_requestAndStatistics[0].Identifier} (id: {_requestAndStatistics[0].Id}) data integrity did not pass. Request returned to the waiting list");
                            }


                            MsgLogger.WriteLine("Items wrote to the database successfully");
                            break;
                        }
                        catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
                        {
                            // Handle concurrency conflict
                            foreach (var entry in ex.Entries)
                            {
                                // Only RequestAndStatistics conflicts get reloaded; entries of any
                                // other type are left as they are.
                                if (entry.Entity is Models.RequestAndStatistics)
                                {
                                    // Reload the entity from the database and retry
                                    var databaseValues = entry.GetDatabaseValues();
                                    // GetDatabaseValues returns null when the row no longer
                                    // exists, so it cannot be retried.
                                    if (databaseValues == null)
                                    {
                                        // Entity was deleted, handle as needed
                                        MsgLogger.WriteLine("Entity was deleted by another user.");
                                    }
                                    else
                                    {
                                        // Update the entity with the database values
                                        entry.OriginalValues.SetValues(databaseValues);

                                        // Retry the operation
                                        try
                                        {
                                            // The database values were copied into OriginalValues
                                            // while the current values were kept, so this save
                                            // writes the in-memory progress over the stored row.
                                            contextLocal.SaveChanges();
                                        }
                                        catch (Exception evv)
                                        {
                                            MsgLogger.WriteLine("Retry failed: " + evv.Message);
                                        }
                                    }
                                }
                                System.Threading.Thread.Sleep(100);
                            }
                            // A conflict that stays, such as a row deleted by another user, uses up
                            // the tries like any other error.
                            i++;
                        }
                        catch (Exception ev)
                        {
                            MsgLogger.WriteLine(ev.Message);
                            System.Threading.Thread.Sleep(1000);
                            i++;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                }
                else
                {
                    try
                    {
                        // This runs when some batch failed for good. It reloads the requests by Id
                        // and rolls them back so that they can be picked up again.
                        var idsToUpdate = requestAndStatistics.Select(x => x.Id);
                        var requestsToUpdate = contextLocal.RequestAndStatistics.Where(rs => idsToUpdate.Contains(rs.Id)).ToList();
                        foreach (var request in requestsToUpdate)
                        {
                            request.Progress = 0;
                            // NoOfRetry is lowered by one, so a try whose data was not written is
                            // not counted. A null NoOfRetry stays null.
                            if (request.NoOfRetry != null)
                                request.NoOfRetry = request.NoOfRetry - 1;
                            // A counter that drops below 1 is stored as null. For example, 1
                            // becomes 0 and then null, while 3 becomes 2 and is kept.
                            if (request.NoOfRetry < 1)
                                request.NoOfRetry = null;
                        }
                        contextLocal.SaveChanges();
                    }
                    catch (Exception ex) { MsgLogger.WriteLine(ex.Message); }
                }

            }
            else
            {
                // The counts come from obj, the lists sent to the integrity check, not from its
                // result.
                dashboard.addLog($"{obj.RequestAndStatistics.Count} Requests and {obj.HistoDatas.Count} HistoData wrote the the database successfully");
            }

        }
        /// <summary>
        /// Adds a new HistoData row and updates an existing row if the same HistoData inserted.
        /// </summary>
        /// <param name="histData"></param>
        /// <returns></returns>
        public string addHistoDataToSqlQuery(List<Models.HistoData> histData)
        {
            // The target is chosen by Setting.useLocalDb alone, not by the context that will run
            // the query.
            string query = "";
            if (RALRENOR.Backend.Settings.Setting.useLocalDb)
            {
                query = addHistoDataToSqliteQuery(histData);
            }
            else
            {
                query = addHistoDataToSqlServerQuery(histData);
            }

            return query;
        }
        /// <summary>
        /// Builds one MERGE batch keyed on DataType, BarSize, Identifier and BarDateTime. Each
        /// source row is inserted when no match exists.
        /// </summary>
        public string addHistoDataToSqlServerQuery(List<Models.HistoData> histData)
        {
            var queryBuilder = new StringBuilder();
            // The session's CONTEXT_INFO is set to the 'MERGE_STATEMENT' tag in the same batch,
            // before the MERGE runs.
            queryBuilder.Append("DECLARE @context VARBINARY(128); SET @context = CAST('MERGE_STATEMENT' AS VARBINARY(128)); SET CONTEXT_INFO @context;");
            queryBuilder.Append("MERGE HistoData AS target USING (VALUES ");
            if (histData.Count > 0)
            {
                AppendHistoData(queryBuilder, histData[0]);
            }
            for (int i = 1; i < histData.Count; i++)
            {
                queryBuilder.Append(",");
                AppendHistoData(queryBuilder, histData[i]);
            }
            queryBuilder.Append(") AS source (BarDateTime, Identifier, Cur, SecType, BarSize, DataType, [Open], [High], [Low], [Close], UnixTime,ByWhen,ByWho,CloseBarDateTime) ");
            // These four columns decide whether a source row matches a stored row. Cur, SecType
            // and the prices are not part of the key.
            queryBuilder.Append("ON target.DataType = source.DataType ");
            queryBuilder.Append("AND target.BarSize = source.BarSize ");
            queryBuilder.Append("AND target.Identifier = source.Identifier ");
            queryBuilder.Append("AND target.BarDateTime = source.BarDateTime ");
            // Check if overwriting data is enabled
            if (RALRENOR.Backend.Settings.Setting.overWriteHistoData)
            {
                // Only with overWriteHistoData set are matched rows updated. This also clears
                // LastChecked and IsCalculated. Otherwise matched rows are left unchanged.
                queryBuilder.Append("WHEN MATCHED THEN ");
                queryBuilder.Append("UPDATE SET ");
                queryBuilder.Append("target.Cur = source.Cur, ");
                queryBuilder.Append("target.[Open] = source.[Open], ");
                queryBuilder.Append("target.[High] = source.[High], ");
                queryBuilder.Append("target.[Low] = source.[Low], ");
                queryBuilder.Append("target.[Close] = source.[Close], ");
                queryBuilder.Append("target.UnixTime = source.UnixTime, ");
                queryBuilder.Append("target.ByWhen = source.ByWhen, ");
                queryBuilder.Append("target.ByWho = source.ByWho, ");
                queryBuilder.Append("target.LastChecked = null, ");
                queryBuilder.Append("target.IsCalculated = null, ");
                queryBuilder.Append("target.CloseBarDateTime = source.[CloseBarDateTime] ");
            }
            // SQL Server needs the terminating semicolon after a MERGE; it is added at the end of
            // this INSERT clause.
            queryBuilder.Append("WHEN NOT MATCHED THEN ");
            queryBuilder.Append("INSERT (BarDateTime, Identifier, Cur, SecType, BarSize, DataType, [Open], [High], [Low], [Close],UnixTime,ByWhen,ByWho,CloseBarDateTime) ");
            queryBuilder.Append("VALUES (source.BarDateTime, source.Identifier, source.Cur, source.SecType, source.BarSize, source.DataType, source.[Open], source.[High], source.[Low], source.[Close], source.UnixTime,source.ByWhen,source.ByWho,source.[CloseBarDateTime]);");
            return queryBuilder.ToString();
        }
        /// <summary>
        /// Writes one parenthesised value row in the column order of the source alias. A null
        /// string field becomes an empty quoted string, because interpolating null gives "".
        /// </summary>
        private void AppendHistoData(StringBuilder queryBuilder, Models.HistoData data)
        {
            // A null BarDateTime also turns into '' rather than SQL NULL.
            queryBuilder.Append($"('{data.BarDateTime?.ToString("yyyy-MM-dd HH:mm:ss")}',");
            queryBuilder.Append($"'{data.Identifier.Replace("'", "''")}',");  // Escape single quotes
            queryBuilder.Append($"'{data.Cur?.Replace("'", "''")}',");
            queryBuilder.Append($"'{data.SecType?.Replace("'", "''")}',");
            queryBuilder.Append($"'{data.BarSize?.Replace("'", "''")}',");
            queryBuilder.Append($"'{data.DataType?.Replace("'", "''")}',");
            // The invariant culture keeps decimals with a dot, so 1.5 is written as 1.5 and not
            // "1,5", which would split into two values. ByWhen and CloseBarDateTime must not be
            // null, because .Value throws on null.
            queryBuilder.Append(CultureInfo.InvariantCulture, $"{data.Open},{data.High},{data.Low},{data.Close},{data.UnixTime},'{data.ByWhen.Value.ToString("yyyyMMdd HH:mm:ss")}','{data.ByWho?.Replace("'", "''")}','{data.CloseBarDateTime.Value.ToString("yyyyMMdd HH:mm:ss")}')");  // Assuming numeric fields don't need escaping
        }
        /// <summary>
        /// Builds one SQLite statement for the whole list. A row that conflicts with an existing
        /// key replaces it instead of failing.
        /// </summary>
        private string addHistoDataToSqliteQuery(List<Models.HistoData> histData)
        {
            // This column list has no ByWho or ByWhen, so those values are not stored on the
            // SQLite path.
            var queryBuilder = new StringBuilder($"INSERT OR REPLACE INTO HistoData (BarDateTime, Identifier,Cur,SecType,BarSize,DataType,[Open],[High],[Low],[Close],UnixTime,CloseBarDateTime) Values");
            if (histData.Count > 0)
            {
                queryBuilder.Append(CultureInfo.InvariantCulture, $"('{histData[0].BarDateTime?.ToString("yyyy-MM-dd HH:mm:ss")}','{histData[0].Identifier.Replace("'", "''")}','{histData[0].Cur?.Replace("'", "''")}','{histData[0].SecType?.Replace("'", "''")}','{histData[0].BarSize?.Replace("'", "''")}','{histData[0].DataType?.Replace("'", "''")}',{histData[0].Open},{histData[0].High},{histData[0].Low},{histData[0].Close},{histData[0].UnixTime},'{histData[0].CloseBarDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss")}')");
            }
            for (int i = 1; i < histData.Count; i++)
            {
                queryBuilder.Append(CultureInfo.InvariantCulture, $",('{histData[i].BarDateTime?.ToString("yyyy-MM-dd HH:mm:ss")}','{histData[i].Identifier.Replace("'", "''")}','{histData[i].Cur?.Replace("'", "''")}','{histData[i].SecType?.Replace("'", "''")}','{histData[i].BarSize?.Replace("'", "''")}','{histData[i].DataType?.Replace("'", "''")}',{histData[i].Open},{histData[i].High},{histData[i].Low},{histData[i].Close},{histData[i].UnixTime},'{histData[i].CloseBarDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss")}')");
            }
            return queryBuilder.ToString();
        }
    }
}
