/*
 * Moves data between the local and remote databases and reports progress on the dashboard passed
 * in. InstDesc is copied from remote to local by replacing the local rows. Local HistoData is
 * pushed to the remote in batches, and each pushed batch is deleted locally. Requests left at
 * Progress 50 are set back to 0, and the local database file can be deleted and recreated. Each
 * operation opens and disposes its own contexts, except resetLocalDb, which uses the context it is
 * given.
 */
using Microsoft.EntityFrameworkCore;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Settings;
using RALRENOR.Backend.Utilities;



namespace RALRENOR.Backend.Database
{


    public class LocalDbOperations
    {
        /// <summary>
        /// Receives the user-facing messages, while most errors go to MsgLogger only.
        /// </summary>
        Dashboard dashboard;
        public LocalDbOperations(Dashboard _dashboard) 
        {
            dashboard = _dashboard;
        }

        /// <summary>
        /// Pull instDesc data from remote
        /// </summary>
        public void pullInsdescFromRemote()
        {
            // Any exception from the pull is caught and logged here, so callers such as
            // preprocessRequests carry on without learning that the pull failed. The success
            // message is shown only after a completed pull.
            try
            {
                pullInstDescData();
                dashboard.addLog("InstDesc transferred succesfully");

            }
            catch(Exception ex)
            {
                MsgLogger.WriteLine(ex.Message);
            }
        }

        public void releasePreviouslyReserverdRows()
        {
            // Does nothing unless the local database is in use. EnsureCreated lets this run on a
            // fresh local database whose tables do not exist yet.
            if (Setting.useLocalDb)
            {
                    using var dbContext = new ApplicationDbContextLocal();
                    dbContext.Database.EnsureCreated();

                    var reservedRows = dbContext.RequestAndStatistics.Where(s => s.Progress == 50) .ToList();
                for (int i = 0; i < reservedRows.Count; i++)
                {
                    reservedRows[i].Progress = 0;
                }
              // One SaveChanges writes all the resets together.
              dbContext.SaveChanges();

                
            }
        }

        /// <summary>
        /// pull InstDesc Data from remote database
        /// </summary>
        private void pullInstDescData()
        {

            using (var remoteContext = new ApplicationDbContextRemote())
            {
              // The remote rows are read fully into memory before the local context is opened.
              var results = remoteContext.InstDesc.ToList();

                    using (var localContext = new ApplicationDbContextLocal())
                    {
                        localContext.Database.EnsureCreated();

                        // The local rows are replaced by the remote ones, so a second pull does not
                        // collide with the keys of the first.
                        localContext.InstDesc.RemoveRange(localContext.InstDesc);
                        localContext.InstDesc.AddRange(results);
                // The deletes and the inserts are written together by this one SaveChanges.
                localContext.SaveChanges();
                    }
                
            }


        }




        /// <summary>
        /// Push local HistoData to remote database in batches
        /// </summary>
        public async Task<string> pushHistoData2Remote()
        {
            // runStatus is set before the transfer starts, whether the transfer then succeeds or
            // not.
            CurrentContract.runStatus = "s";
            var result = "";
            int batchSize = Setting.pushToRemoteDbBatchSize;
            try
            {
                // Task.Run runs the transfer on a thread-pool thread. Awaiting it lets exceptions
                // from inside reach the catch below.
                await Task.Run(async () =>
                {
                    using (var localDb = new ApplicationDbContextLocal())
                    {
                        using (var remoteDb = new ApplicationDbContextRemote())
                        {
                            // SetCommandTimeout takes seconds, so each remote command may run for
                            // up to 4000 seconds.
                            remoteDb.Database.SetCommandTimeout(4000);

                            await PushToRemoteInBatchesAsync(localDb, remoteDb, batchSize);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                MsgLogger.WriteLine(ex.Message);
                result = "Error occurred during data transfer.";
            }
            // Returns an empty string on success. A batch that keeps failing ends the transfer
            // further down and is reported here.
            return result;

        }

        /// <summary>
        /// Each pass reads the first batchSize local rows, sends them and deletes them locally, so
        /// the next pass's Take reaches the next rows. The loop ends on the first empty read. With
        /// 1000 rows and batchSize 400, the passes move 400, 400 and 200 rows and then stop.
        /// </summary>
        private async Task PushToRemoteInBatchesAsync(ApplicationDbContextLocal localDb, ApplicationDbContextRemote remoteDb, int batchSize)
        {
            int totalItems = await localDb.HistoData.CountAsync();
            var histoDataDuplicateId = new HistoDataDuplicateId();
            int counter = 0;
            int failedPasses = 0;
            while (true)
            {

                try
                {
                    var batch = ByWhoByWhenAdder.add(localDb.HistoData
                       .AsNoTracking()
                       .Take(batchSize).ToList());
                    if (!batch.Any())
                        break;

                    for (int i = 0; i < batch.Count; i++)
                    {
                        // Rows without a CloseBarDateTime get one computed from BarDateTime and
                        // BarSize. A null BarDateTime throws here and counts as a failed pass.
                        if (!batch[i].CloseBarDateTime.HasValue)
                        {
                            batch[i].CloseBarDateTime = BarSizeTreater.getCloseBarDateTime(batch[i].BarDateTime.Value, batch[i].BarSize);
                        }
                    }
                    // Duplicates within the batch are left out of what is sent. The local delete
                    // below covers the whole batch, so those duplicates are removed locally as
                    // well.
                    var cleanedBatch = histoDataDuplicateId.clearHistoDataForDbIntegrity(batch, remoteDb);


                    var saveDataToDb = new SaveDataToDb(dashboard);
                    string saveQuery = saveDataToDb.addHistoDataToSqlServerQuery(cleanedBatch);
                    

                    // The cleaned batch is written by the single raw SQL command that SaveDataToDb
                    // builds.
                    await remoteDb.Database.ExecuteSqlRawAsync(saveQuery);                    
                    await remoteDb.SaveChangesAsync();

                    
                    // The local delete comes after the remote write, so a failure in between
                    // leaves the rows in the local database, and they are sent again on the next
                    // pass.
                    localDb.HistoData.RemoveRange(batch);
                    await localDb.SaveChangesAsync();

                    counter = counter + batch.Count;
                    MsgLogger.WriteLine($"Batch {counter} transferred to remote Db");
                    dashboard.addLog($"{counter} rows transferred to remote Db");
                    // A successful pass resets the count of consecutive failures.
                    failedPasses = 0;
                }
                catch (Exception ex)
                {
                    // A batch is tried again on the next pass, up to retryNo times in a row; then
                    // the error ends the transfer.
                    MsgLogger.WriteLine(ex.Message);
                    // With retryNo 3, three failing passes in a row rethrow to
                    // pushHistoData2Remote, while a success in between starts the count again.
                    failedPasses++;
                    if (failedPasses >= Setting.retryNo)
                        throw;
                }
            }
            dashboard.addLog("All data transferred to the database");
        }




        /// <summary>
        /// Reset local db
        /// </summary>
        public void resetLocalDb(ApplicationDbContext dbContext)
        {
            try
            {
                // Whether or not the file existed, EnsureCreated then runs on the given context.
                // Any error, such as a file that is still open, is only logged, and the dashboard
                // message appears only on success.
                if (File.Exists(Setting.localDbAddress))
                {
                    // if local Dbs exist, remove local Db and recreate it
                    File.Delete(Setting.localDbAddress);
                    MsgLogger.WriteLine("local HistoData deleted successfully.");
                }
                else
                {
                    MsgLogger.WriteLine("local HistoData File not found.");
                }

                // create local db
                dbContext.Database.EnsureCreated();
                dashboard.addLog("All previous data removed successfully");
            }
            catch (Exception ex)
            {
                MsgLogger.WriteLine("An error occurred: " + ex.Message);
            }
        }



        /// <summary>
        /// Pulls InstDesc from the remote database, then fills the blank Exchange and
        /// PrimaryExchange of the local requests from it and saves them.
        /// </summary>
        public bool preprocessRequests()
        {
            // Returns true only when the pull and the request update finish without an exception.
            // The local-only check returns false before anything runs.
            bool result = false;
            if (!Setting.useLocalDb)
            {
                dashboard.addLog("Preprocessing works on the local database only");
                return result;
            }
            try
            {
                // pullInsdescFromRemote handles its own errors, so a failed pull does not stop
                // this method, which then works with whatever InstDesc the local database holds.
                pullInsdescFromRemote();
                using (var dbContext = new ApplicationDbContext())
                {
                    // All requests are loaded and tracked by this context, so any changes made to
                    // them by Exchange.addExchange are written by the SaveChanges that follows.
                    List<FullRequest> requests = dbContext.RequestAndStatistics.ToList<FullRequest>();
                    Exchange.addExchange(requests, dbContext);
                    dbContext.SaveChanges();
                    dashboard.addLog($"Exchanges of {requests.Count} requests preprocessed");
                }
                result = true;
            }
            catch (Exception ex)
            {
                MsgLogger.WriteLine(ex.Message);
                dashboard.addLog("Preprocessing requests failed");
            }
            return result;
        }
    }
}
