/*
 * Pulls historical bar data for queued requests from a TWS connection, shows one grid row per
 * processed request, and passes the results to a save layer. Clicking the request button sets the
 * shared CurrentContract.runStatus to "r" and starts two loops. fillDatabaseRequestsBatchQueue
 * reads request batches from the database into databaseRequestsBatchQueue. processRequestDatabase
 * takes batches out, runs each request through TwsHist and RequestAndStatisticTreater, and starts
 * a background save of the HistoData and statistics it gathered. Pause, resume and stop work only
 * by writing "p", "r" or "s" into runStatus, which the loops poll between steps. Worker threads
 * reach UI controls through DispatcherQueue, and the remaining handlers pass settings, export,
 * local database, port, upload and logout actions to helper classes.
 */
using CommunityToolkit.WinUI;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RALRENOR.ApiCallers;
using RALRENOR.Backend;
using RALRENOR.Backend.DataIntegrity;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Pages;
using RALRENOR.Backend.Pages.Dashboards;
using RALRENOR.Backend.Settings;
using RALRENOR.Backend.Tws;
using Windows.Graphics;
using Windows.Storage;
using WinRT.Interop;

namespace RALRENOR
{
    public sealed partial class Dashboard : Microsoft.UI.Xaml.Window
    {
        /// <summary>
        /// Rows of the results grid. DataGridFiller gets this collection by ref, and
        /// addItem2DataGridView appends one row per processed request through it.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<dataGridItem> dataGridItems
            = new System.Collections.ObjectModel.ObservableCollection<dataGridItem>();

        /// <summary>
        /// Market list shown in its own grid. addMarketTodatGridClick adds to it through
        /// DataGridMarketController.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<RALRENOR.Backend.Models.DataGridMarket> dataGridMarkets
            = new System.Collections.ObjectModel.ObservableCollection<DataGridMarket>();

        private ApplicationDbContext dbContext;
        private DataGridFiller dataGridFiller;
        private DataGridMarketController dataGridMarketController;
        /// <summary>
        /// Cleared after the first row is added, so the grid's columns are cleared only once for
        /// the life of the window.
        /// </summary>
        private bool doesDataGridNeedClear = true;
        private bool wasInitiallyValidRequestInDatabase = false;

        /// <summary>
        /// Replaced on each pass of the request loop in requestDataClick, after the previous source
        /// is cancelled.
        /// </summary>
        private CancellationTokenSource? pullThreadcancellationTokenSource;
        private Logger logger;
        private UiSettingManager uiSettingManager;
        private UiStatus uiStatus;
        private HistoDataDuplicateId histoDataDuplicateId;
        private SaveDataToDb saveDataToDb;
        private LocalDbOperations localDbOperations;
        private ResetOpts resetOpt;
        private IbPortManager ibPortManager = new IbPortManager();

        /// <summary>
        /// Buffer between the database producer and the TWS consumer. Each entry is one non-empty
        /// batch, and the producer adds only while fewer than Setting.numberOfBatchedInQueue
        /// batches are waiting.
        /// </summary>
        ConcurrentQueue<List<RequestAndStatistics>> databaseRequestsBatchQueue;
        private RequestAndStatisticTreater requestAndStatisticTreater;

        /// <summary>
        /// Per-batch accumulators. processRequestDatabase resets both before each batch,
        /// updateProcessedRequestsInDb fills them, and processRequestList also appends requests
        /// that auto-fetch skips.
        /// </summary>
        List<HistoData> histoDatasForDb = new List<HistoData>();
        List<RequestAndStatistics> requestsAndStatisticsForDb = new List<RequestAndStatistics>();

        private Connect2Tws _connect2Tws;

        private UploadInstruments uploadInstruments;

        private DashboardDatabaseHandler _dashboardDatabaseHandler;

        public Dashboard()
        {


            // Registered first, so Trace output written during the rest of startup reaches the
            // file listener.
            FileTraceListener fileListener = new FileTraceListener();
            Trace.Listeners.Add(fileListener);

            // Puts the window at screen position 100,100 with a size of 1200 by 885.
            this.AppWindow.MoveAndResize(
           new RectInt32(100, 100,
                      1200, 885));

            if (Setting.isProduction == false)
            {
                // The debug console opens only when Setting.isProduction is false.
                MainConsole.main();
            }

            dbContext = new ApplicationDbContext();

            uiSettingManager = new UiSettingManager(this);
            // InitializeComponent creates the named controls (btnApply, dpDefaultDateTimeStamp,
            // txtUserEmail and others) that later lines write to.
            this.InitializeComponent();
            logger = new Logger(this);
            uiStatus = new UiStatus(this);
            Title = "RALRENOR Histo (Beta) - Dashboard v" + Setting.version;
            StatusUpdater.processedInThisSession = 0;
            dataGridFiller = new DataGridFiller(ref dataGridItems);
            dataGridMarketController = new DataGridMarketController(ref dataGridMarkets);
            histoDataDuplicateId = new HistoDataDuplicateId();
            saveDataToDb = new SaveDataToDb(this);
            localDbOperations = new LocalDbOperations(this);
            // The same release runs again in stopOperationClick when the user stops a pull.
            localDbOperations.releasePreviouslyReserverdRows();
            addLog("System initilized");
            // Apply starts disabled; applySettingClick disables it again after reading the UI.
            btnApply.IsEnabled = false;
            dpDefaultDateTimeStamp.Date = new DateTimeOffset(Setting.defaultDateTimeStamp);
            databaseRequestsBatchQueue = new ConcurrentQueue<List<RequestAndStatistics>>();
            requestAndStatisticTreater = new RequestAndStatisticTreater();
            FileSettings fileSettings = new FileSettings();
            // The file load comes before getSettingsFromUI, which then reads the controls back
            // into the settings.
            fileSettings.loadSettingsFromFile(this);
            uiSettingManager.getSettingsFromUI(this);
            // setPort is awaited in searchPortClick but not here, so construction goes on while it
            // may still be running.
            ibPortManager.setPort(this, false);
            _connect2Tws = new Connect2Tws(this);
            uploadInstruments = new UploadInstruments(dbContext, this);

            // The update check is posted to the dispatcher so it runs after the constructor
            // returns, and only if the window has content by then.
            this.DispatcherQueue.TryEnqueue(async () =>
            {
                // Check if updates are available
                if (this.Content != null)
                {
                    await UpdateManager.CheckForUpdateAsync(this);
                }
            });
            _dashboardDatabaseHandler = new DashboardDatabaseHandler(this, dbContext);
            // Expects a "userName" entry in the app's local settings; if the entry is missing,
            // ToString on it throws and the constructor fails.
            txtUserEmail.Text = ApplicationData.Current.LocalSettings.Values["userName"].ToString();
        }

        
        /// <summary>
        /// Safe to call from any thread because the text is set on the UI thread. This is separate
        /// from the private updateStatus, which refreshes progress labels.
        /// </summary>
        public void UpdateStatus(string message)
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                StatusTextBlock.Text = message;
            });
        }

        private void exitAppClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => this.Close();
        private async void downloadPulledDataClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                // Exceptions from the exporter are reported with a hint to pull data first.
                CsvExporter csvExporter = new CsvExporter(dbContext, this);
                // An empty path means nothing was exported, so no dialog is shown. Exceptions are
                // reported with a hint to pull data first.
                string filePath = await csvExporter.ExportHistoDataToCsvAsync("data.csv");
                if (!string.IsNullOrEmpty(filePath))
                {
                    var dialog = new ContentDialog
                    {
                        Title = "Export Successful",
                        Content = $"Data exported successfully to {filePath}.",
                        CloseButtonText = "OK",
                        XamlRoot = this.settingBar.XamlRoot
                    };
                    await dialog.ShowAsync();
                }
            }
            catch (Exception ex)
            {
                await addLog($"Export failed: {ex.Message} Ensure you have pulled some data first");
            }
        }
        /// <summary>
        /// EnqueueAsync runs on the UI thread, so the returned task completes only after both the
        /// on-screen log and MsgLogger have the line. Most callers in this class do not await it.
        /// </summary>
        public async Task addLog(String log)
        {
            await this.DispatcherQueue.EnqueueAsync(() =>
            {
                logger.addLog(log);
                MsgLogger.WriteLine(log);
            });
        }
        private void applySettingClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            uiSettingManager.getSettingsFromUI(this);
            btnApply.IsEnabled = false;
        }
        private void resetSettingClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => uiSettingManager.resetSettings(this);
        /// <summary>
        /// Three overloads with one name, so the same handler fits Click, DatePicker and NumberBox
        /// change events.
        /// </summary>
        private void settingChangedClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => uiSettingManager.settingChanged();
        private void settingChangedClick(object sender, Microsoft.UI.Xaml.Controls.DatePickerValueChangedEventArgs args) => uiSettingManager.settingChanged();
        private void settingChangedClick(Microsoft.UI.Xaml.Controls.NumberBox sender, Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs args) => uiSettingManager.settingChanged();
        private void updateStatusClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => updateStatus();

        private void chbLocalDbClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // A null checkbox state counts as unchecked, and the full UI settings are re-read
            // afterwards.
            Setting.useLocalDb = chbUseLocalDb.IsChecked.GetValueOrDefault();
            uiSettingManager.getSettingsFromUI(this);
        }

        private void chbSaveLogClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                // IsChecked.Value throws when the state is null; the empty catch swallows that,
                // and the setting change is still reported below.
                if (chbSaveLog.IsChecked.Value && txbLogFolder != null)
                {
                    txbLogFolder.IsEnabled = true;
                }
                else if (!chbSaveLog.IsChecked.Value && txbLogFolder != null)
                    txbLogFolder.IsEnabled = false;
            }
            catch { }
            settingChangedClick(sender, e);
        }

        private void updateStatus()
        {
            try
            {
                // updateProgress runs on the calling thread and only the label refresh goes to the
                // UI thread. Any exception is only logged.
                StatusUpdater.updateProgress(false);
                this.DispatcherQueue.TryEnqueue(() =>
                {
                    uiStatus.updateStatusLabels();
                });
            }
            catch (Exception e)
            {
                MsgLogger.WriteLine(e.Message);
            }
        }

        private void enableDisableBtnWhileException()
        {
            // Called after a failed pass of the request loop so the user can start again.
            this.DispatcherQueue.TryEnqueue(() =>
            {
                btnRequestData.IsEnabled = true;
            });
        }

        private void LatestPullerClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            uiStatus.getLatestPuller();
        }

        public async void DatabaseSizeClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Marked async but contains no await, so it runs synchronously on the UI thread.
            uiStatus.databaseSizeUpdate();
        }

        public void PreprocessRequestsInDbBtnClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            localDbOperations.preprocessRequests();
        }
        public async void PushHistoDataBtnClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            await localDbOperations.pushHistoData2Remote();

        }
        public void resetLocalDbBtnClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            localDbOperations.resetLocalDb(dbContext);

        }

        /// <summary>
        /// Puts the option requests back in the queue, with the window's database context.
        /// </summary>
        private void resetOptsClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            resetOpt = new ResetOpts(this, dbContext);
            // A new ResetOpts is built on each click.
            resetOpt.reset();
        }

        private void pauseOperationClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Request Data stays disabled while paused or resumed; only Pause and Stop stay
            // usable.
            this.DispatcherQueue.TryEnqueue(() =>
            {
                btnRequestData.IsEnabled = false;
                btnPause.IsEnabled = true;
                btnStop.IsEnabled = true;
            });
            // The button's own text holds the toggle state: "Pause" while running, "Resume" while
            // paused. Content changes right away because click handlers run on the UI thread.
            if (btnPause.Content.ToString() == "Pause")
            {
                btnPause.Content = "Resume";
                CurrentContract.runStatus = "p";
                addLog("Operation paused command  received");
            }
            else if (btnPause.Content.ToString() == "Resume")
            {
                btnPause.Content = "Pause";
                CurrentContract.runStatus = "r";
                addLog("Operation resumed command received");
            }
        }

        private void stopOperationClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // All three buttons stay disabled until processRequestDatabase sees "s" and re-enables
            // Request Data.
            this.DispatcherQueue.TryEnqueue(() =>
            {
                btnRequestData.IsEnabled = false;
                btnPause.IsEnabled = false;
                btnStop.IsEnabled = false;
            });
            CurrentContract.runStatus = "s";
            addLog("Operation stopped by user");
            // Reserved request rows are released right after the stop flag is set.
            localDbOperations.releasePreviouslyReserverdRows();
        }

        private async void OpenLogFolderAddressClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            try
            {
                var folderPicker = new Windows.Storage.Pickers.FolderPicker();
                folderPicker.ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail;

                // In a desktop WinUI 3 app a picker must be bound to the window handle before it
                // is shown.
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
                WinRT.Interop.InitializeWithWindow.Initialize(folderPicker, hwnd);

                Windows.Storage.StorageFolder folder = await folderPicker.PickSingleFolderAsync();
                // A null folder means the user cancelled, so the text box keeps its value.
                if (folder != null)
                {
                    txbLogFolder.Text = folder.Path;
                }
            }
            catch (Exception ex)
            {
                MsgLogger.WriteLine(ex.ToString());
                // The delay is awaited, so the UI thread is not blocked while waiting.
                await Task.Delay(Setting.sleepSecInExceptions * 1000);
            }
        }

        /// <summary>
        /// One button serves as both Start and Stop, depending on its text. Because the run loop
        /// below awaits, the UI thread stays free, and a second click, with the text now "Stop",
        /// takes the else branch.
        /// </summary>
        private async void requestDataClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (btnRequestData.Content.ToString() == "Request Data")
            {
                CurrentContract.runStatus = "r";
                // Reserved requests are released before the first batch is taken.
                await _dashboardDatabaseHandler.releaseReservedRequest();
                bool shouldRun = true;
                // shouldRun is never changed; the loop ends only through the runStatus check
                // below.
                while (shouldRun)
                {
                    if (CurrentContract.runStatus == "s")
                    {
                        break;
                    }
                    try
                    {
                        // The producer is started without await on each pass. Its own catch logs
                        // errors because no code observes this task.
                        Task.Run(async () =>
                        {
                            try
                            {
                                await fillDatabaseRequestsBatchQueue();
                            }
                            catch (Exception ex)
                            {
                                MsgLogger.WriteLine(ex.Message);
                            }
                        });
                        requestDataInitilizer();
                        // Any earlier token source is cancelled and given 200 ms before a new one
                        // replaces it.
                        if (pullThreadcancellationTokenSource != null && pullThreadcancellationTokenSource.Token.IsCancellationRequested == false)
                        {
                            pullThreadcancellationTokenSource.Cancel();
                            await Task.Delay(200);
                        }
                        pullThreadcancellationTokenSource = new CancellationTokenSource();
                        // The token only affects a task that has not yet started.
                        // processRequestDatabase contains no await, so dataRequestTask returns
                        // only when that loop leaves on "s", and this await lasts for the whole
                        // run.
                        await Task.Run(() => dataRequestTask(), pullThreadcancellationTokenSource.Token);
                    }
                    catch (Exception ex)
                    {
                        MsgLogger.WriteLine(ex.Message + ", Retrying...");
                        // The setting is in seconds, so 5 means a 5000 ms wait before looping
                        // again; the wait does not hold the UI thread.
                        await Task.Delay(Setting.sleepSecInExceptions * 1000);
                        enableDisableBtnWhileException();
                    }
                }
            }
            else if (btnRequestData.Content.ToString() == "Stop")
            {
                // Sets the stop flag, then blocks the UI thread for 200 ms before the button text
                // changes back.
                CurrentContract.runStatus = "s";
                Thread.Sleep(200);
                btnRequestData.Content = "Request Data";
            }
        }
        private void requestDataInitilizer()
        {
            // Changing the text to "Stop" is what sends the next click to the stop branch of
            // requestDataClick.
            btnRequestData.Content = "Stop";
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed - Consider applying the 'await' operator to the result of the call.
            // The status refresh runs on a pool thread so the click handler is not held up.
            Task.Run(() =>
            {
                updateStatus();
            });
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed - Consider applying the 'await' operator to the result of the call.
        }

        /// <summary>
        /// Marked async but contains no await, so it runs to completion before getAndSave1Request
        /// moves on and clears CurrentContract.histoData.
        /// </summary>
        private async void updateProcessedRequestsInDb(RequestAndStatistics requestAndStatistic, RequestAndStatistics originalRequestAndStatistics)
        {
            try
            {
                if (CurrentContract.runStatus == "r")
                {
                    // Keeps bars from midnight of FromDate up to and including midnight after
                    // ToDate. For FromDate D and ToDate D+2, bars from D 00:00 through D+3 00:00
                    // pass; without a ToDate there is no upper limit. A null FromDate throws and
                    // is caught below.
                    List<HistoData> histoDatas = CurrentContract.histoData.Where(s => s.BarDateTime.Value >= originalRequestAndStatistics.FromDate!.Value.ToDateTime(new TimeOnly(00, 00, 00)) &&
                    (originalRequestAndStatistics.ToDate.HasValue ? s.BarDateTime.Value <= originalRequestAndStatistics.ToDate!.Value.AddDays(1).ToDateTime(new TimeOnly(00, 00, 00)) : true)).ToList();
                    histoDatasForDb.AddRange(histoDatas);
                    requestAndStatistic.DataPointperPull = histoDatas.Count();
                    if (CurrentContract.ErrorMsg == null || CurrentContract.ErrorMsg == "")
                    {
                        requestAndStatistic.HasError = false;
                        requestAndStatistic.Error = null;
                    }
                    else
                    {
                        // Newlines are flattened so the error is stored as a single line.
                        requestAndStatistic.Error = CurrentContract.ErrorMsg.Replace("\n", " ");
                    }
                    // Any returned bar clears the error, even if TWS reported one. HasError is not
                    // set to true here; saveCachedHistoData2Db derives it from Error later.
                    if (requestAndStatistic.DataPointperPull > 0)
                    {
                        requestAndStatistic.Error = null;
                    }
                    requestsAndStatisticsForDb.Add(requestAndStatistic);
                }
                // On stop, the bars gathered for the current contract are discarded.
                if (CurrentContract.runStatus == "s")
                {
                    CurrentContract.histoData = new List<HistoData>();
                }
            }
            catch (Exception e)
            {
                // The sleep is in seconds and blocks the worker thread; a value of 5 waits 5000
                // ms.
                Thread.Sleep(Setting.sleepSecInExceptions * 1000);
                MsgLogger.WriteLine(e.Message);
            }
        }

        private void clearDatagridClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                dataGridItems.Clear();
            });
        }

        /// <summary>
        /// Copies the request's contract fields into the shared static CurrentContract. ErrorMsg is
        /// cleared so an earlier request's error is not read as this one's.
        /// </summary>
        private void fillCurrentContract(RequestAndStatistics requestAndStatistic)
        {

            CurrentContract.Identifier = requestAndStatistic.Identifier;
            CurrentContract.Currency = requestAndStatistic.Currency;
            CurrentContract.SecType = requestAndStatistic.SecType;
            CurrentContract.Increment = requestAndStatistic.Increment;
            CurrentContract.DataType = requestAndStatistic.DataType;
            CurrentContract.ErrorMsg = null;
        }
        private void dataRequestTask()
        {
            processRequestDatabase();
        }
        /// <summary>
        /// Producer loop that runs until runStatus is "s". Errors are logged and the loop keeps
        /// going, pausing 500 ms on each pass.
        /// </summary>
        private async Task fillDatabaseRequestsBatchQueue()
        {
            MsgLogger.WriteLine("filling DatabaseRequestsBatchQueue startred");
            while (true)
            {
                try
                {
                    if (CurrentContract.runStatus == "s")
                    {
                        break;
                    }
                    // With numberOfBatchedInQueue set to 2 and two batches already waiting, no
                    // query runs on this pass; the loop only sleeps 500 ms.
                    if (databaseRequestsBatchQueue.Count < Setting.numberOfBatchedInQueue)
                    {
                        MsgLogger.WriteLine("Start to get request from database");
                        List<RequestAndStatistics> requestsInDatabse = await getData();

                        // sleepAfterSqlQuery is in seconds. Empty results are dropped, not queued.
                        Thread.Sleep((int)Setting.sleepAfterSqlQuery * 1000);
                        if (requestsInDatabse.Count > 0)
                        {
                            databaseRequestsBatchQueue.Enqueue(requestsInDatabse);
                            MsgLogger.WriteLine("Item took from database and saved in queue first id: " + requestsInDatabse.First().Id);
                        }
                    }
                    Thread.Sleep(500);
                }
                catch (Exception e)
                {
                    MsgLogger.WriteLine(e.Message);
                }
            }
        }
        /// <summary>
        /// Polls the queue every 5 seconds while runStatus is "r". If the run leaves "r" while
        /// waiting, for example on pause or stop, an empty list is returned.
        /// </summary>
        private List<RequestAndStatistics> dequeueRequestsBatch()
        {

            List<RequestAndStatistics> requestsInDatabse = new List<RequestAndStatistics>();
            // The producer on another thread writes to databaseRequestsBatchQueue, which is read
            // here; the queue is a concurrent one, so both sides may use it at once.
            while (requestsInDatabse.Count == 0 && CurrentContract.runStatus == "r")
            {
                if (!databaseRequestsBatchQueue.TryDequeue(out var batch))
                {
                    Thread.Sleep(5000);
                    MsgLogger.WriteLine("no item in DatabaseRequestsBatchQueue");
                }
                else
                {
                    requestsInDatabse = batch;
                }
            }
            return requestsInDatabse;
        }
        private async Task<List<RequestAndStatistics>> getData()
        {
            DatabaseRequests databaseRequests = new DatabaseRequests(this);
            var requestsInDatabse = new List<RequestAndStatistics>();
            // Posts a 200 ms sleep onto the UI thread, then sleeps 200 ms on this thread before
            // the database query.
            this.DispatcherQueue.TryEnqueue(() =>
            {
                Thread.Sleep(200);
            });
            Thread.Sleep(200);
            MsgLogger.WriteLine("start to get new batch of requests");
            requestsInDatabse = await databaseRequests.getData();
            MsgLogger.WriteLine("new batch of requests");
            return requestsInDatabse;


        }
        /// <summary>
        /// Consumer loop, run on a pool thread from requestDataClick. Each pass takes one batch,
        /// processes it against TWS, and starts a save without waiting for it, so TWS work on the
        /// next batch can overlap with the save.
        /// </summary>
        private async void processRequestDatabase()
        {
            while (true)
            {
                if (CurrentContract.runStatus == "s")
                {
                    this.DispatcherQueue.TryEnqueue(() =>
                    {
                        btnRequestData.IsEnabled = true;
                    });
                    break;
                }
                // While paused no batch is taken and no workstation client is made; the loop polls
                // every 2 seconds until resume or stop.
                if (CurrentContract.runStatus == "p")
                {
                    Thread.Sleep(2000);
                    continue;
                }
                try
                {
                    List<RequestAndStatistics> requestsInDatabse = dequeueRequestsBatch();


                    // The request id counter restarts at 4001 for each batch.
                    CurrentContract.reqId = 4001;

                    // An empty batch while still running means the producer found nothing. The
                    // user is told, the buttons are re-enabled, and the loop waits here for new
                    // work.
                    if (requestsInDatabse?.Count == 0 && CurrentContract.runStatus == "r")
                    {
                        addLog("There is no request with specificed setting that can be processed");
                        this.DispatcherQueue.TryEnqueue(() =>
                        {
                            btnRequestData.IsEnabled = true;
                            btnStop.IsEnabled = true;
                        });
                        while (requestsInDatabse?.Count == 0 && CurrentContract.runStatus == "r")
                        {
                            // The setting is in minutes. For example, 2 gives 2 * 60 * 1000 =
                            // 120000 ms. Then the next batch is waited for.
                            Thread.Sleep((int)(Setting.sleepWhenThereIsNoData * 60 * 1000));
                            requestsInDatabse = dequeueRequestsBatch();
                        }
                    }
                    else
                    {
                        wasInitiallyValidRequestInDatabase = true;
                    }

                    wasInitiallyValidRequestInDatabase = true;
                    // Both accumulators are reset before processRequestList refills them. An empty
                    // list returned because of pause or stop still passes through
                    // processRequestList and the save.
                    requestsAndStatisticsForDb = new List<RequestAndStatistics>();
                    histoDatasForDb = new List<HistoData>();
                    processRequestList(requestsInDatabse);
                    var histoDatas = new List<HistoData>(histoDatasForDb);
                    // The save uses a copy of the full fetched batch, not
                    // requestsAndStatisticsForDb. Both lists are copied so that the reset at the
                    // top of the next batch cannot change what the background save writes.
                    var requestStatistics = new List<RequestAndStatistics>(requestsInDatabse);
                    MsgLogger.WriteLine("Operation to save to database started.*************************");
                    bool prioritizeMode = false;


                    // The save gets up to 5 tries. A failed try is logged and retried at once;
                    // after a success it sleeps sleepAfterSqlQuery seconds and stops. After 5
                    // failures it gives up without further notice.
                    _ = Task.Run(async () =>
                    {
                        var counter = 0;
                        while (counter < 5)
                        {
                            try
                            {
                                await saveCachedHistoData2Db(histoDatas, requestStatistics);
                                Thread.Sleep((int)Setting.sleepAfterSqlQuery * 1000);
                                break;
                            }
                            catch (Exception ex)
                            {
                                MsgLogger.WriteLine(ex.ToString());
                            }
                            counter++;
                        }

                        // A statusUpdateFrequency of 2 refreshes progress once per batch; a value
                        // of 1 refreshes once per row in addItem2DataGridView.
                        if (Setting.statusUpdateFrequency == 2)
                        {
                            StatusUpdater.updateProgress(prioritizeMode);
                        }

                    });

                    // Labels are refreshed right away, not after the background save finishes.
                    this.DispatcherQueue.TryEnqueue(() =>
                    {
                        uiStatus.updateStatusLabels();
                    });

                    MsgLogger.WriteLine("Operation to save to database finished.***************");
                }
                catch (Exception e)
                {
                    // Exceptions rethrown by processRequestList land here. After a pause the loop
                    // goes on to the next batch, and nothing from the failed batch is saved by
                    // this pass.
                    MsgLogger.WriteLine("process request list reset: " + e.Message);
                    Thread.Sleep(Setting.sleepSecInExceptions * 1000);
                    this.DispatcherQueue.TryEnqueue(() =>
                    {
                        btnRequestData.IsEnabled = true;
                        btnStop.IsEnabled = true;
                    });
                }
            }
        }

        /// <summary>
        /// Derives HasError from Error on every item before saving. For example, an item with Error
        /// "timeout" gets HasError true, and one with a null Error gets false.
        /// </summary>
        async Task saveCachedHistoData2Db(List<HistoData> _histoDatas, List<RequestAndStatistics> _requestAndStatistics)
        {
            for (int i = 0; i < _requestAndStatistics.Count; i++)
            {
                if (_requestAndStatistics[i].Error != null)
                {
                    _requestAndStatistics[i].HasError = true;
                }
                else
                {
                    _requestAndStatistics[i].HasError = false;
                }
            }
            await saveDataToDb.saveCachedHistoData2Db(_histoDatas, _requestAndStatistics);


        }
        void processRequestList(List<RequestAndStatistics> requestsInDatabse)
        {
            // hasError is set in the loop below, but nothing else in this method reads it.
            bool hasError = false;

            if (requestsInDatabse != null)
            {

                try
                {
                    // A new TwsHist is created for each batch, using the current host and port
                    // settings.
                    var twsHist = new TwsHist(this.dbContext, this, Setting.hostTws, Setting.portTws);
                    bool isConnectable = twsHist.connectionStatus();

                    MsgLogger.WriteLine($"TWS connected: {isConnectable}");

                    // Tries again every 2 seconds with no limit, and writes a log line on each
                    // failed attempt.
                    while (!isConnectable)
                    {
                        MsgLogger.WriteLine("TWs is not connected");
                        addLog("TWS connection failed");
                        isConnectable = twsHist.connect();
                        System.Threading.Thread.Sleep(2000);
                    }

                    // Starts as the full batch size and is lowered only when auto-fetch stops the
                    // batch early.
                    CurrentContract.processedRows = requestsInDatabse.Count;
                    for (int i = 0; i < requestsInDatabse?.Count; i++)
                    {

                        hasError = false;
                        try
                        {
                            getAndSave1Request(requestsInDatabse[i], twsHist);

                            // Once the TWS call count reaches desiredFetch, the rest of the batch
                            // is skipped. For example, with 10 requests and the limit reached at i
                            // = 3, items 4 to 9 get Progress 0 and join the statistics list, and
                            // processedRows becomes 4.
                            if (Setting.autoFetch && !(CurrentContract.twsCallsCounter < Setting.desiredFetch))
                            {
                                for (int j = i + 1; j < requestsInDatabse.Count; j++)
                                {
                                    requestsInDatabse[j].Progress = 0;
                                    requestsAndStatisticsForDb.Add(requestsInDatabse[j]);
                                }
                                CurrentContract.processedRows = i + 1;
                                break;
                            }


                            if (CurrentContract.runStatus == "r")
                            {

                            }
                            else if (CurrentContract.runStatus == "p")
                            {
                                // A pause is honoured mid-batch: the thread waits here,
                                // re-asserting the paused button states every 2 seconds.
                                while (CurrentContract.runStatus == "p")
                                {
                                    pauseBtnEnableDisabler();
                                    System.Threading.Thread.Sleep(2000);
                                }
                            }
                            else if (CurrentContract.runStatus == "s")
                            {
                                stopBtnEnableDisabler();
                                // On stop the connection is closed and the rest of the batch is
                                // abandoned.
                                twsHist.disconnect();
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            hasError = true;
                            MsgLogger.WriteLine("can not pull data from TWS" + e.Message);
                            // Rethrown so the whole batch aborts into processRequestDatabase's
                            // handler.
                            throw;
                        }
                        if (requestsInDatabse[i].Error != null)
                        {
                            hasError = true;
                        }


                        // These connection-type errors end the batch, so the next batch opens a
                        // fresh TwsHist.
                        if (requestsInDatabse[i].Error != null && (requestsInDatabse[i].Error.Contains("Not connected") || requestsInDatabse[i].Error.Contains("Connectivity between IBKR and Trader Workstation has been lost") || requestsInDatabse[i].Error.Contains("Already Connected") || requestsInDatabse[i].Error.Contains("Duplicate head time stamp")))
                        {
                            MsgLogger.WriteLine("reset in progress");
                            // Thread.Sleep(int) takes milliseconds, so sleepWhenTwsHasError is in
                            // ms, unlike the second- and minute-based settings elsewhere.
                            Thread.Sleep(Setting.sleepWhenTwsHasError);
                            break;
                        }
                    }
                    Thread.Sleep(200);
                }
                catch (Exception e)
                {

                    MsgLogger.WriteLine("TWS main in Dashboard: " + e.Message);
                    throw;
                }

            }
        }
        /// <summary>
        /// minSleepBeforeResettingCon is in minutes; for example, 3 gives 180000 ms.
        /// </summary>
        private void sleepWhenError(bool hasError)
        {

            if (hasError)
            {
                MsgLogger.WriteLine("Request has error, thread slept after disconnection.");
                System.Threading.Thread.Sleep((int)(Setting.minSleepBeforeResettingCon * 60 * 1000));
                MsgLogger.WriteLine("Thread woke up after disconnection");
            }
        }
        /// <summary>
        /// The order matters: the contract is filled before TWS is called, the original is copied
        /// before getData can change it, and histoData is cleared only after
        /// updateProcessedRequestsInDb has filtered it.
        /// </summary>
        private void getAndSave1Request(RequestAndStatistics requestInDatabse, TwsHist twsHist)
        {
            try
            {
                RequestAndStatistics statisticsInstance = requestInDatabse;
                fillCurrentContract(requestInDatabse);
                var originalRequestAndStatistic = requestInDatabse.Copy();

                statisticsInstance = twsHist.getData(requestInDatabse);
                // The actual date range TWS served is read after getData and handed to the treater
                // with the original request.
                DateTime actualFromDate = twsHist.getFromDate();
                DateTime actualToDate = twsHist.getToDate();

                statisticsInstance = requestAndStatisticTreater.treat(statisticsInstance, originalRequestAndStatistic,
                    RALRENOR.Backend.Models.CurrentContract.histoData, actualFromDate, actualToDate);

                updateProcessedRequestsInDb(statisticsInstance, originalRequestAndStatistic);
                // The grid receives a copy, so later changes to statisticsInstance do not reach
                // the displayed row.
                addItem2DataGridView(statisticsInstance.Copy());
                CurrentContract.histoData = new List<HistoData>();

            }
            catch (Exception e)
            {
                MsgLogger.WriteLine(e.ToString());
                throw;
            }
        }

        private void addItem2DataGridView(RequestAndStatistics requestAndStatistic)
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                // A statusUpdateFrequency of 1 refreshes progress for every row added.
                if (Setting.statusUpdateFrequency == 1)
                {
                    updateStatus();
                }
                if (doesDataGridNeedClear)
                {
                    // The columns are cleared only before the first row.
                    dataGrid.Columns.Clear();
                    doesDataGridNeedClear = false;
                }
                dataGridFiller.addToItem(requestAndStatistic);
            });

        }


        /// <summary>
        /// Sets the same button states as pauseBtnEnableDisabler.
        /// </summary>
        private void runBtnEnableDisabler()
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                btnRequestData.IsEnabled = false;
                btnPause.IsEnabled = true;
                btnStop.IsEnabled = true;
            });
        }
        private void pauseBtnEnableDisabler()
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                btnRequestData.IsEnabled = false;
                btnPause.IsEnabled = true;
                btnStop.IsEnabled = true;
            });
        }
        private void stopBtnEnableDisabler()
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                btnRequestData.IsEnabled = true;
                btnPause.IsEnabled = false;
                btnStop.IsEnabled = false;
            });
        }

        private void portChanged(object sender, Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs args)
        {
            // An emptied box (no port found) keeps the stored port.
            if (!double.IsNaN(nbxPort.Value))
                Setting.portTws = (int)nbxPort.Value;
        }
        private void addMarketTodatGridClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            dataGridMarketController.addItem(txbMarket.Text);
            // The market is added both to the grid and to Setting.markets.
            Setting.markets.Add(txbMarket.Text);
            txbMarket.Text = "";
        }
        private void clearLogClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            rtbLogs.Blocks.Clear();
        }

        private void hideSettingBarClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            this.settingBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        private void openSettingBarClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            this.settingBar.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

        private async void searchPortClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Passing true here, unlike the false used in the constructor, starts an explicit port
            // search.
            await ibPortManager.setPort(this, true);
        }

        private async void uploadInstrumentsClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            await uploadInstruments.upload();
        }
        private async void logoutClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The logout API call is awaited before the UI switches windows.
            await AuthApi.logout();
            logOutUi();
        }
        private void logOutUi()
        {
            // The login window is activated before this one closes.
            var loginWindow = new Login();
            loginWindow.Activate();

            this.Close();
        }
    }
}
