/*
 * Pulls historical price bars from Interactive Brokers TWS through the IBApi client, one request
 * object at a time, and writes progress, errors and continuation dates back onto that object.
 * getData picks a start time: the request's FromDate, else the latest stored bar, else TWS's head
 * timestamp, else a default. breakDurationPullHisto then splits the range into fixed-duration
 * steps, walking backwards from the end date. Each step goes through getHistoricalFromTws, which
 * sends the request, waits in manageSleep and retries through the handleErrors chain. Results pass
 * through static CurrentContract fields, which this class clears before a request and reads after
 * a wait. connect and connectLowLevel build a fresh wrapper, socket and reader thread, and many
 * paths call them again mid-request.
 */
using IBApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RALRENOR.Backend;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.DataIntegrity;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Pages.Dashboards;
using RALRENOR.Backend.Settings;
using RALRENOR.Backend.Utilities;
namespace RALRENOR.Backend.Tws
{
    /// <summary>
    /// Every wait here uses Thread.Sleep on the calling thread, so getData blocks for as long as
    /// all its steps, retries and reconnects take.
    /// </summary>
    internal class TwsHist : IDisposable
    {
        /// <summary>
        /// Set by handleNoSecurity when TWS reports "No security definition". A successful
        /// head-timestamp reply and the start of each getData clear it. While it is true, getData
        /// skips pulling and only copies the error.
        /// </summary>
        Boolean invalidSecurity = false;
        /// <summary>
        /// ToDate of the request as it arrived. breakDurationPullHisto overwrites the request's
        /// ToDate, and updateRequestAndStatistics puts this value back when the pull is partial. A
        /// null here makes the request count as partial.
        /// </summary>
        DateOnly? originalToDate = null;
        EClientSocket? clientSocket;
        EReaderSignal? readerSignal;
        EReader? reader;
        /// <summary>
        /// Reset by each low-level connect and raised on each connect pass, failed step, failed
        /// retry and missing head timestamp.
        /// </summary>
        int failCounter;
        /// <summary>
        /// Start of the current step, moved back one step duration by getHistoricalFromTwsStepI.
        /// getFromDate may replace it with the head timestamp.
        /// </summary>
        DateTime? fromDate = null;
        /// <summary>
        /// End bound exposed through getToDate. It is capped at now in breakDurationPullHisto and
        /// moved to end plus one day after a partial pull.
        /// </summary>
        DateTime? toDate = null;
        /// <summary>
        /// Only written when the start time came from the head-timestamp request, so it may hold a
        /// value from an earlier request.
        /// </summary>
        DateTime? headDateTimeStamp = null;
        ApplicationDbContext dbContext;
        Thread? mainThread;
        /// <summary>
        /// Time of the last low-level connect, compared against Setting.secondsToResetTwsConnection
        /// by timelyResetTwsConnection.
        /// </summary>
        DateTime connectTime;
        Dashboard? dashboard;
        /// <summary>
        /// Current request, kept so handleNotSubscribed can read its security type, currency and
        /// exchanges.
        /// </summary>
        RequestAndStatistics _requestAndStatistic;
        Connect2Tws _connect2Tws;
        DateTime lastTwsConStatusUpdate;
        /// <summary>
        /// Static, so all TwsHist instances share one wrapper. Each low-level connect replaces it.
        /// </summary>
        static EWrapperImpl? wrapperImpl;
        /// <summary>
        /// Set on the last retry of a "no security" error. The step loop in breakDurationPullHisto
        /// checks it before each step.
        /// </summary>
        bool shouldSkipRequest = false;
        /// <summary>
        /// Connects from the constructor itself. The object is therefore usable for requests as
        /// soon as construction returns.
        /// </summary>
        public TwsHist(ApplicationDbContext context, Dashboard _dashboard, string host = "127.0.0.1", int port = 7496)
        {
            this.dbContext = context;
            this.dashboard = _dashboard;
            _connect2Tws = new(_dashboard);
            // connect loops until a connect attempt finishes without throwing, so construction can
            // block while TWS is unreachable.
            connect();
        }
        /// <summary>
        /// Fills toDate with the current time only when nothing has set it yet; after that it
        /// returns the stored value.
        /// </summary>
        public DateTime getToDate()
        {
            if (toDate == null)
            {
                toDate = DateTime.Now;
            }
            return (DateTime)toDate;
        }
        /// <summary>
        /// Returns the later of fromDate and the head timestamp and keeps it in fromDate. Example:
        /// fromDate at day 1 and headDateTimeStamp at day 60 returns day 60. A lifted comparison
        /// against a null fromDate is false, so fromDate is left as it is.
        /// </summary>
        public DateTime getFromDate()
        {
            if (headDateTimeStamp != null && headDateTimeStamp > fromDate)
            {
                fromDate = headDateTimeStamp;
            }
            return (DateTime)fromDate;
        }
        /// <summary>
        /// checks connection with tws, updates connection in global setting also
        /// </summary>
        /// <returns>connection true or false</returns>
        public bool connectionStatus()
        {
            bool result = clientSocket.IsConnected();
            // Every check publishes the state, including the one on each pass of the reader thread
            // loop.
            _connect2Tws.UpdateTwsConnectStatus(result);
            return result;
        }
        /// <summary>
        /// makes the connection with tws and imitates it.
        /// </summary>
        /// <returns>true if connection successful.</returns>
        public bool connect()
        {
            bool connectionStatus = false;
            // Has no attempt limit. It ends only when connectLowLevel returns without throwing and
            // passes on that result, which may be false.
            while (true)
            {
                try
                {
                    connectionStatus = connectLowLevel();
                }
                catch (Exception ex)
                {
                    MsgLogger.WriteLine("TWS connection error " + ex.Message);
                    // One second between attempts keeps a failing TWS from being hit in a tight
                    // loop.
                    Thread.Sleep(1000);
                    continue;
                }
                catch
                {
                    MsgLogger.WriteLine("Non-managed exception caught.");
                    Thread.Sleep(1000);
                    continue;
                }

                break;
            }

            return connectionStatus;
        }
        private bool connectLowLevel()
        {
            // Resetting connectTime here means the periodic reset counts from the latest
            // reconnect, including reconnects made while handling errors.
            connectTime = DateTime.Now;
            failCounter = 0;
            bool isConnected = false;
            int connectionCounter = 0;
            int TwsClientID = 0;
            int safetyNumber = 0;
            try
            {
                // The old connection is closed first. disconnect also sleeps
                // Setting.secondToStablishTwsDiscon seconds, and any error it raises is logged but
                // does not stop the new connect.
                if (clientSocket != null)
                    disconnect();
            }
            catch (Exception ex)
            {
                MsgLogger.WriteLine($"Error in killing old connection {ex}");
            }
            // Each pass either stores a positive NextOrderId in TwsClientID, which ends the loop,
            // or throws out to connect(), which starts the whole low-level connect again.
            while (!isConnected && TwsClientID <= 0 && safetyNumber < 5)
            {
                safetyNumber++;
                // A fresh wrapper means data cached and request details registered on the previous
                // wrapper are not carried over. Its cache size comes from
                // Setting.maxNumberOfCachedDataInEwrapper.
                wrapperImpl = new EWrapperImpl(Setting.maxNumberOfCachedDataInEwrapper);
                clientSocket = wrapperImpl.ClientSocket;
                // This local, not the field of the same name, is the signal the reader thread
                // waits on.
                EReaderSignal readerSignal = wrapperImpl.Signal;
                // The "+PACEAPI" connect option asks TWS to pace API requests itself rather than
                // reject fast ones.
                clientSocket.SetConnectOptions("+PACEAPI");


                int clientId = Setting.clientId;
                connectionCounter++;
                // With dynamic ids each connect takes a new id from Utils.getNextClientId;
                // otherwise every connect reuses Setting.clientId.
                if (Setting.dynamicClientId)
                {
                    clientId = Utils.getNextClientId();
                }
                try
                {


                    clientSocket.eConnect(Setting.hostTws, Setting.portTws, clientId);
                    // The EReader reads the socket on its own thread and raises the signal. The
                    // thread below turns queued messages into wrapper callbacks.
                    reader = new EReader(clientSocket, readerSignal);
                    reader.Start();
                    // These copies are captured by the lambda, so it can compare the socket it was
                    // started for with the current field.
                    EClientSocket threadSocket = clientSocket;
                    EReader threadReader = reader;
                    mainThread = new Thread(() =>
                    {
                        // The reader thread runs only while its own socket is the current one and
                        // reports connected, so a reconnect ends it. Each pass also publishes the
                        // connection state. An exception here is logged and ends the thread.
                        while (threadSocket == clientSocket && connectionStatus())
                        {
                            try
                            {
                                // waitForSignal blocks until the EReader has queued input, and
                                // processMsgs then runs the wrapper callbacks on this thread.
                                readerSignal.waitForSignal();
                                threadReader.processMsgs();
                            }
                            catch (Exception ex)
                            {
                                MsgLogger.WriteLine($"signal does not respond {ex}");
                                break;
                            }

                            Thread.Sleep(200);
                        }
                    })
                    { IsBackground = true };

                    mainThread.Start();
                    Thread.Sleep(5);
                    int safetyCounter = 0;
                    // Checks NextOrderId up to five times, five seconds apart, so a silent TWS
                    // costs about 25 seconds before the exception below.
                    while (wrapperImpl.NextOrderId <= 0 && safetyCounter < 5)
                    {
                        safetyCounter++;
                        MsgLogger.WriteLine($"Connection did not stablish, going to sleep for 5 s, nextOrderId: {wrapperImpl.NextOrderId}");
                        Thread.Sleep(5000);
                        MsgLogger.WriteLine("sleep finished");
                    }
                    if (wrapperImpl.NextOrderId <= 0)
                    {
                        MsgLogger.WriteLine($"Exception: NextOrderId is <=0");
                        // Caught just below, logged and rethrown to connect(), which waits one
                        // second and retries from the start.
                        throw new Exception($"Exception: NextOrderId is <=0");
                    }

                    // The positive order id lands in TwsClientID, which is what ends the while
                    // loop.
                    TwsClientID = wrapperImpl.NextOrderId;
                    isConnected = connectionStatus();
                }
                catch (Exception ex)
                {
                    MsgLogger.WriteLine("can not pull data from TWS " + ex);
                    throw;
                }
                failCounter++;
                if (failCounter == 10)
                {
                    dashboard.addLog("Connection to TWS can not stablish. restarting TWS may help");
                }
            }
            // Returns and publishes the state at the moment of return, not the isConnected value
            // from the loop.
            return connectionStatus();
        }
        /// <summary>
        /// Example: with secondsToResetTwsConnection at 600, a call 601 seconds after connectTime
        /// reconnects. getData and every retry in getHistoricalFromTws run this check.
        /// </summary>
        void timelyResetTwsConnection()
        {
            if ((DateTime.Now - connectTime).TotalSeconds > Setting.secondsToResetTwsConnection)
            {
                disconnect();
                connect();
            }
        }
        /// <summary>
        /// gets requested data from tws
        /// </summary>
        /// <param name="requestAndStatistic"></param>
        /// <returns></returns>
        public RequestAndStatistics getData(RequestAndStatistics requestAndStatistic)
        {
            _requestAndStatistic = requestAndStatistic;
            try
            {
                requestAndStatistic.Error = null;
                requestAndStatistic.HasError = false;
                // Captured before breakDurationPullHisto overwrites ToDate, so a partial pull can
                // put it back.
                originalToDate = requestAndStatistic.ToDate;

                timelyResetTwsConnection();

                // TwsId holds the account id during the pull and is overwritten with
                // CurrentContract.UserId on return, on the exception path as well.
                requestAndStatistic.TwsId = CurrentContract.TwsAccountId;
                requestAndStatistic.ReqStartDate = DateTime.Now;
                Contract contract = requestAndStatistic.getContract();
                invalidSecurity = false;
                shouldSkipRequest = false;
                // May send head-timestamp requests, and its error handling can set
                // invalidSecurity, which is why that flag is checked right after.
                DateTime? startDateTime = getStartDateTime(ref requestAndStatistic, contract);
                fromDate = startDateTime;

                if (invalidSecurity == false)
                {
                    if (startDateTime != null)
                    {
                        breakDurationPullHisto(ref requestAndStatistic, (DateTime)startDateTime, contract);
                        requestAndStatistic.ReqEndDate = DateTime.Now;
                        CurrentContract.EndTime = DateTime.Now.ToString();
                        requestAndStatistic.PullDuration = ((TimeSpan)(requestAndStatistic.ReqEndDate - requestAndStatistic.ReqStartDate)).TotalSeconds;
                        // histoData is not cleared in this class, so its count covers everything
                        // collected, not only this request.
                        if (CurrentContract.histoData.Count == 0 && !Setting.ignoreRequestsWithoutData)
                        {
                            requestAndStatistic.Progress = 0;
                        }
                    }
                    else
                    {
                        handleWhenNoHeadDateTimeStamp(ref requestAndStatistic);
                    }
                }
                else
                {
                    requestAndStatistic.Error = CurrentContract.ErrorMsg;
                }
                // Overrides any progress set above. updateRequestAndStatistics clears this global
                // on a partial pull, so later requests keep real progress until something sets it
                // again.
                if (Setting.tagProcessedRequestAsComplete)
                {
                    requestAndStatistic.Progress = 100;
                }
                // When bars were collected and the setting allows it, errors from individual steps
                // are dropped from the request.
                if (CurrentContract.histoData.Count > 0 && Setting.hideErrorWhenThereIsData)
                {
                    requestAndStatistic.Error = null;
                    requestAndStatistic.HasError = false;
                }



            }
            catch (Exception ex)
            {
                MsgLogger.WriteLine(ex.ToString());
                requestAndStatistic.Error = ex.Message;
                requestAndStatistic.HasError = true;
                requestAndStatistic.Progress = 0;
            }
            // Runs after the catch as well, so the request always leaves with UserId in TwsId.
            requestAndStatistic.TwsId = CurrentContract.UserId;
            return requestAndStatistic;

        }
        /// <summary>
        /// Example: a 60-second bar gives barCoefficient ceil(3000/60) = 50, and 200 for a "cash"
        /// security type. With maxNumberOfCallsBeforeSaving 1000 the step cap is 1000/200 = 5. A
        /// range of 10 steps is then cut to 5, ending 5 step durations after the start, and is
        /// marked partial so a later call resumes from there.
        /// </summary>
        private void breakDurationPullHisto(ref RequestAndStatistics requestAndStatistic, DateTime startDateTime, Contract contract)
        {
            DurationCalculator durationCalculator = new DurationCalculator();
            DateTime endDataTime = getEndDataTime(requestAndStatistic);
            // Returns the step count and outputs each step's length in seconds and the duration
            // string sent to TWS.
            int numberOfSteps = durationCalculator.getNoOfSteps(requestAndStatistic.Increment, startDateTime, endDataTime, out float durationInSeconds, out string durationStr);
            CurrentContract.twsCallsCounter = numberOfSteps;
            string barSizeSetting = requestAndStatistic.Increment;
            string whatToShow = requestAndStatistic.DataType;
            int userRTH = (int)requestAndStatistic.RTHDataOnly;
            int formatDate = 2;
            // A one-off historical request, not a subscription that keeps sending updates.
            bool keepUpToDate = false;
            List<TagValue> chartOptions = new List<TagValue>();
            int noOfSuccessfulSteps = 0;
            bool partiallyPull = false;
            DateTime time = DateTime.Now;
            CurrentContract.StartTime = time.ToString();
            float barCoefficient = 1;
            float barDurationSizeInSecond = durationCalculator.ParseBarSize(requestAndStatistic.Increment);
            // Bars of an hour or longer keep a coefficient of 1. Shorter bars weigh more because
            // each step returns more bars.
            if (barDurationSizeInSecond < 3600)
            {
                barCoefficient = (int)Math.Ceiling((3000 / barDurationSizeInSecond));
            }
            if (contract.SecType.ToLower() == "cash")
            {
                barCoefficient = barCoefficient * 4;
            }
            // Sizes the fetch count from the weighted step count before that count is cut below.
            setFetch((int)(numberOfSteps * barCoefficient));
            if (numberOfSteps > Setting.maxNumberOfCallsBeforeSaving / barCoefficient)
            {
                numberOfSteps = (int)Math.Ceiling(Setting.maxNumberOfCallsBeforeSaving / barCoefficient);
                endDataTime = startDateTime.AddSeconds(numberOfSteps * durationInSeconds);
                partiallyPull = true;
            }
            // Two days past the step end, but never later than now.
            toDate = endDataTime.AddDays(2);
            if (toDate > DateTime.Now)
            {
                toDate = DateTime.Now;
            }
            requestAndStatistic.ToDate = DateOnly.FromDateTime((DateTime)toDate);
            CurrentContract.ErrorMsg = null;
            requestAndStatistic.StepFromDate = startDateTime;
            requestAndStatistic.StepToDate = endDataTime;
            // Step j covers the window ending j step durations before endDataTime, so steps walk
            // backwards in time from the end toward the start.
            for (int j = 0; j < numberOfSteps; j++)
            {
                if (shouldSkipRequest)
                {
                    break;
                }
                // Both flags are reset per step, so the success check below only reflects this
                // step.
                CurrentContract.wasPullSuccessful = false;
                CurrentContract.ErrorMsg = null;
                try
                {
                    getHistoricalFromTwsStepI(j, durationInSeconds, contract, endDataTime, durationStr, barSizeSetting, whatToShow, userRTH, formatDate, keepUpToDate, chartOptions, requestAndStatistic);
                    this.dashboard.UpdateStatus($"{CurrentContract.histoData.Count()} data points pulled.");
                    // Missing data permissions would fail every later step the same way, so the
                    // loop stops.
                    if (CurrentContract.ErrorMsg != null && (CurrentContract.ErrorMsg.ToLower().Contains("no data subscription") || CurrentContract.ErrorMsg.ToLower().Contains("no market data permissions"))) //Error. Id: 154, Code: 10294, Msg: Historical Market Data Service error message:No market data permissions for GBSE FUT; Error. Id: 154, Code: 10090, Msg: Part of requested market data is not subscribed. Subscription-independent ticks are still active.Delayed market data is not enabled.Historical market data Service error message:No market data permissions for GBSE FUT
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    MsgLogger.WriteLine(ex.ToString());
                    break;
                }
                // "s" stops the loop and "p" pauses it, polling every two seconds. Both values are
                // set outside this class.
                if (CurrentContract.runStatus == "s")
                {
                    break;
                }
                else if (CurrentContract.runStatus == "p")
                {
                    while (CurrentContract.runStatus == "p")
                    {
                        Thread.Sleep(2 * 1000);
                    }
                }

                if (CurrentContract.wasPullSuccessful)
                {
                    noOfSuccessfulSteps++;
                }
                else
                {
                    failCounter++;
                }
            }
            this.dashboard.UpdateStatus("Ready");
            // wasPullSuccessful read there is the value left by the last step run.
            updateRequestAndStatistics(ref requestAndStatistic, partiallyPull, endDataTime, noOfSuccessfulSteps, numberOfSteps);

        }

        /// <summary>
        /// A partial or open-ended pull sets Progress 0, moves FromDate to the date reached and
        /// restores the original ToDate, so the next getData continues from there. A complete pull
        /// sets 100 on success, or 0 and one more retry on failure.
        /// </summary>
        private void updateRequestAndStatistics(ref RequestAndStatistics requestAndStatistic, bool partiallyPull, DateTime endDateTime, int counterSteps, int numberOfSteps)
        {
            if (partiallyPull || !originalToDate.HasValue)
            {
                requestAndStatistic.Progress = 0;
                toDate = endDateTime.AddDays(1);
                requestAndStatistic.FromDate = DateOnly.FromDateTime(endDateTime);
                requestAndStatistic.ToDate = originalToDate;
                Setting.tagProcessedRequestAsComplete = false;
            }
            else
            {
                if (CurrentContract.wasPullSuccessful)
                {

                    requestAndStatistic.Progress = 100;


                }
                else
                {

                    requestAndStatistic.Progress = 0;
                    // A null retry count starts at 1 rather than being incremented.
                    if (requestAndStatistic.NoOfRetry == null)
                    {
                        requestAndStatistic.NoOfRetry = 1;
                    }
                    else
                    {
                        requestAndStatistic.NoOfRetry = requestAndStatistic.NoOfRetry + 1;
                    }
                }
            }
            // Copies the error only when fewer steps succeeded than were planned, with newlines
            // removed.
            if (counterSteps < numberOfSteps && CurrentContract.ErrorMsg != null)
            {
                requestAndStatistic.Error = CurrentContract.ErrorMsg.Replace("\n", "");
                requestAndStatistic.HasError = true;
            }
            if (requestAndStatistic.Error == null)
            {
                requestAndStatistic.HasError = false;
            }
        }
        /// <summary>
        /// Example: desiredFetch 1000 and 200 weighted steps give noOfFetch ceil(1000/200.0) = 5.
        /// Nothing changes unless autoFetch is on.
        /// </summary>
        void setFetch(int numberOfSteps)
        {
            if (Setting.autoFetch)
            {
                Setting.noOfFetch = (int)Math.Ceiling(Setting.desiredFetch / (double)numberOfSteps);
            }


        }
        /// <summary>
        /// Example: with a step duration of 86400 seconds, step 2 ends 172800 seconds before
        /// endDataTime, and fromDate is set one step duration earlier than that. Exceptions are
        /// logged and swallowed, so the caller's step loop goes on.
        /// </summary>
        private void getHistoricalFromTwsStepI(int step, float durationInSeconds, Contract contract, DateTime endDataTime, string? durationStr, string? barSizeSetting, string? whatToShow, int userRTH, int formatDate, bool keepUpToDate, List<TagValue>? chartOptions, RequestAndStatistics requestAndStatistic)
        {
            try
            {
                endDataTime = endDataTime.AddSeconds(-step * durationInSeconds);
                string endDateTimeStr = endDataTime.ToString("yyyMMdd-HH:mm:ss");
                fromDate = endDataTime.AddSeconds(-durationInSeconds);
                getHistoricalFromTws(contract, endDateTimeStr, durationStr, barSizeSetting, whatToShow, userRTH, formatDate, keepUpToDate, chartOptions, requestAndStatistic);
                // Holes found in the stored data for this window are each re-requested with their
                // own end time and duration string.
                List<Holes> holes = DataHoleFinder.findHoles(contract, endDataTime, durationInSeconds, barSizeSetting, whatToShow, requestAndStatistic.Identifier);
                for (int i = 0; i < holes.Count; i++)
                {
                    getHistoricalFromTws(contract, holes[i].endDateTimeStr, holes[i].durationStr, barSizeSetting, whatToShow, userRTH, formatDate, keepUpToDate, chartOptions, requestAndStatistic);
                }

            }
            catch (Exception ex)
            {
                MsgLogger.WriteLine("Did not get TWS data in step: " + ex.ToString());
            }
        }
        private void getHistoricalFromTws(Contract contract, string? endDateTimeStr, string? durationStr, string? barSizeSetting, string? whatToShow, int userRTH, int formatDate, bool keepUpToDate, List<TagValue>? chartOptions, RequestAndStatistics requestAndStatistic)
        {
            // All retries of this window share one request id, which is registered with the
            // wrapper and cancelled by id.
            int requestId = Utils.getNextRequestId();
            // Runs at most Setting.retryNo times. Success, a "no data" reply or an empty error
            // ends it early.
            for (int i = 0; i < Setting.retryNo; i++)
            {
                timelyResetTwsConnection();
                CurrentContract.ErrorMsg = "";
                if (CurrentContract.runStatus == "s")
                {
                    break;
                }
                else if (CurrentContract.runStatus == "p")
                {
                    while (CurrentContract.runStatus == "p")
                    {
                        Thread.Sleep(2 * 1000);
                        MsgLogger.WriteLine("Operation paused");
                    }
                }
                // Blocks until connected, sleeping five seconds and reconnecting between checks.
                while (!connectionStatus())
                {
                    Thread.Sleep(5000);
                    MsgLogger.WriteLine("not connected to TWS, retrying");
                    connect();
                }
                MsgLogger.WriteLine($"request sent for id: {i}");
                cleanCurrentContractOfPreviousPull();
                MsgLogger.WriteLine("Error: " + CurrentContract.ErrorMsg);
                CurrentContract.wasPullSuccessful = false;
                CurrentContract.twsPulleds = new List<TwsPulled>();
                // Registers identifier, currency, data type, security type, bar size and step
                // range under requestId before any request with that id is sent.
                wrapperImpl.AddRequestDetails(requestId, requestAndStatistic.Identifier, contract.Currency, whatToShow, contract.SecType, barSizeSetting, (DateTime)requestAndStatistic.StepFromDate, (DateTime)requestAndStatistic.StepToDate);
                clientSocket.reqContractDetails(requestId, contract);
                bool pullStatus = false;
                int safetyCounter = 0;
                // Up to five send-and-wait rounds. Each round reconnects when manageSleep reports
                // no response.
                while (pullStatus == false && safetyCounter < 5)
                {
                    safetyCounter++;
                    contract.TradingClass = null;
                    clientSocket.reqHistoricalData(requestId, contract, endDateTimeStr, durationStr, barSizeSetting, whatToShow, userRTH, formatDate, keepUpToDate, chartOptions);
                    MsgLogger.WriteLine("symbol:" + contract.Symbol+", Error: " + CurrentContract.ErrorMsg);
                    pullStatus = manageSleep(durationStr, barSizeSetting);
                    // Cancelled after each wait, whether or not data arrived, so the same id can
                    // be sent again.
                    clientSocket.cancelHistoricalData(requestId);
                    if (pullStatus == false)
                    {
                        MsgLogger.WriteLine("TWS did not return data, disconnet and connect in process.");
                        disconnect();
                        connect();
                        // connect() builds a new EWrapperImpl in wrapperImpl, so the request details
                        // registered before the reconnect are gone and must be added again.
                        wrapperImpl.AddRequestDetails(requestId, requestAndStatistic.Identifier, contract.Currency, whatToShow, contract.SecType, barSizeSetting, (DateTime)requestAndStatistic.StepFromDate, (DateTime)requestAndStatistic.StepToDate);
                    }
                }
                // "query returned no data" and "no historical data query" count as finished, so an
                // empty window is not retried.
                if (CurrentContract.wasPullSuccessful || (CurrentContract.ErrorMsg != null && (CurrentContract.ErrorMsg.ToLower().Contains("query returned no data") || CurrentContract.ErrorMsg.ToLower().Contains("no historical data query"))))
                {
                    // The choke is lowered only after a success on the first try, once the success
                    // counter passes its threshold and the lowered value would not go below
                    // chokeMinSize.
                    if (i == 0 && Setting.autoChoke && Setting.choke - Setting.chokeStepSize >= Setting.chokeMinSize && Setting.SuccessfulPullCounter > Setting.reduceChokeAfterNSuccessfulPull)
                    {
                        ChokeSetter.decreaseChoke();
                        MsgLogger.WriteLine($"new choke is :{Setting.choke}");
                        Setting.SuccessfulPullCounter = 0;
                    }
                    else
                    {
                        Setting.SuccessfulPullCounter++;
                    }
                    break;
                }
                // With this setting, a retry that ends with no error text gives up instead of
                // retrying.
                if (Setting.DonotRetryWhenTwsErrorIsEmpty && CurrentContract.ErrorMsg == "")
                {
                    break;
                }

                // Each handler checks the error text itself, so one message can trigger more than
                // one action, in the order listed in handleErrors.
                handleErrors(i, ref contract);

                failCounter++;
                MsgLogger.WriteLine($"Thread went to sleep before retry, retry no: {i}");
                MsgLogger.WriteLine("retry sleep finished");
                // Once set, the step loop of this request breaks before its next step; getData
                // clears it for the next request.
                if (i == (Setting.retryNo - 1) && CurrentContract.ErrorMsg != null && CurrentContract.ErrorMsg.ToLower().Contains("no security"))
                {
                    shouldSkipRequest = true;
                }

            }
            if (CurrentContract.wasPullSuccessful == false)
            {
                MsgLogger.WriteLine("failed after several retry");


            }
        }
        /// <summary>
        /// Leaves histoData untouched. Only the error, the success flag and the raw pulled list are
        /// reset.
        /// </summary>
        void cleanCurrentContractOfPreviousPull()
        {
            CurrentContract.ErrorMsg = null;
            CurrentContract.wasPullSuccessful = false;
            CurrentContract.twsPulleds = new List<TwsPulled>();
        }
        /// <summary>
        /// Copies raw bars into histoData while their reqId matches. At the first mismatch it marks
        /// the pull failed and returns, keeping bars copied before it.
        /// </summary>
        void fixPulledData(int reqId, Contract contract, string barSizeSetting, string whatToShow, string identifier)
        {

            for (int i = 0; i < CurrentContract.twsPulleds.Count; i++)
            {
                if (CurrentContract.twsPulleds[i].reqId == reqId)
                {
                    HistoData pulledBar = new HistoData();
                    pulledBar.Identifier = identifier;
                    pulledBar.Cur = contract.Currency;
                    pulledBar.SecType = contract.SecType;
                    pulledBar.BarSize = barSizeSetting;
                    pulledBar.DataType = whatToShow;
                    pulledBar.BarDateTime = CurrentContract.twsPulleds[i].barDateTime;
                    pulledBar.Open = CurrentContract.twsPulleds[i].Open;
                    pulledBar.High = CurrentContract.twsPulleds[i].High;
                    pulledBar.Low = CurrentContract.twsPulleds[i].Low;
                    pulledBar.Close = CurrentContract.twsPulleds[i].Close;
                    pulledBar.UnixTime = CurrentContract.twsPulleds[i].UnixTime;
                    CurrentContract.histoData.Add(pulledBar);
                }
                else
                {
                    CurrentContract.wasPullSuccessful = false;
                    MsgLogger.WriteLine("reqId did not match, fixPulledData in twsHist failed");
                    return;
                }


            }


        }
        /// <summary>
        /// Always waits one choke period. If waitUntilRespond is set, it keeps waiting one choke
        /// per round while there is no error and no success. Example: with
        /// maxNumberOfWaitWhenNoResponse 10 it returns false after 6 extra waits. Otherwise it
        /// returns true.
        /// </summary>
        private bool manageSleep(string? durationStr, string? barSizeSetting)
        {
            int extendedWaitCount = 0;
            Thread.Sleep(Setting.choke);
            Debug.WriteLine("Error0: " + CurrentContract.ErrorMsg);
            int countedData = CurrentContract.histoData.Count;
            while (Setting.waitUntilRespond && CurrentContract.ErrorMsg == null && extendedWaitCount < Setting.maxNumberOfWaitWhenNoResponse && !CurrentContract.wasPullSuccessful)
            {
                Debug.WriteLine("*******ExtendedWaitCount:" + extendedWaitCount.ToString() + ", End:" + CurrentContract.wasPullSuccessful.ToString() + ",   Error: " + CurrentContract.ErrorMsg);
                Thread.Sleep(Setting.choke);
                extendedWaitCount++;
                MsgLogger.WriteLine("Waiting for tws to respond. data in memory: " + CurrentContract.histoData.Count.ToString());
                if (extendedWaitCount == Setting.maxNumberOfWaitWhenNoResponse - 4)
                {
                    return false;
                }
            }
            // No bars and no error means TWS has not answered yet. The choke is raised, the
            // success streak is reset, and up to five more choke periods are waited while
            // connected.
            if (CurrentContract.histoData.Count == 0 && CurrentContract.ErrorMsg == null)
            {
                ChokeSetter.increaseChoke();
                Setting.SuccessfulPullCounter = 0;
                MsgLogger.WriteLine(DateTime.Now.ToString() + " sleep before TWS retry started");
                int retryNo = 0;
                while (retryNo < 5 && !CurrentContract.wasPullSuccessful && connectionStatus())
                {
                    Thread.Sleep(Setting.choke);
                    retryNo++;
                    MsgLogger.WriteLine("waiting to pull whole data");
                }
                MsgLogger.WriteLine(DateTime.Now.ToString() + " sleep before TWS retry finished retry no: " + retryNo.ToString());


            }
            return true;
        }

        /// <summary>
        /// Order: empty error reconnects, stale query reconnects, no security, pacing sleep, lost
        /// connection, cancelled query, duplicate head stamp, missing subscription, ambiguous
        /// contract.
        /// </summary>
        private void handleErrors(int retryNo, ref Contract contract)
        {
            MsgLogger.WriteLine("Error returned::" + CurrentContract.ErrorMsg);
            handleEmptyError();
            handleTwsOldConnection();
            handleNoSecurity(ref contract);
            handlePacingVoilataion(retryNo);
            handleDisconnection();
            handleQueryCaneled(retryNo);
            handleduplicateHeadDateTimeStamp();
            handleNotSubscribed();
            handleAmbigious(ref contract);
        }

        private void handleAmbigious(ref Contract contract)
        {
            if (CurrentContract.ErrorMsg != null && CurrentContract.ErrorMsg.ToLower().Contains("is ambiguous"))
            {
                // Uses the symbol as trading class to narrow an ambiguous contract.
                contract.TradingClass = contract.Symbol;
            }
        }

        /// <summary>
        /// Each matching call adds an entry, so repeated retries add repeated entries to
        /// notSubbedAccounts.
        /// </summary>
        private void handleNotSubscribed()
        {
            if (CurrentContract.ErrorMsg != null && (CurrentContract.ErrorMsg.ToLower().Contains("no data subscription") || CurrentContract.ErrorMsg.ToLower().Contains("no market data permissions"))) //Error. Id: 154, Code: 10294, Msg: Historical Market Data Service error message:No market data permissions for GBSE FUT; Error. Id: 154, Code: 10090, Msg: Part of requested market data is not subscribed. Subscription-independent ticks are still active.Delayed market data is not enabled.Historical market data Service error message:No market data permissions for GBSE FUT
            {
                NotSubbedAccount notSubbedAccount = new NotSubbedAccount();
                notSubbedAccount.Account = Setting.dbUserName;
                notSubbedAccount.SecType = _requestAndStatistic.SecType;
                notSubbedAccount.Currency = _requestAndStatistic.Currency;
                notSubbedAccount.Exchange = _requestAndStatistic.Exchange;
                notSubbedAccount.PrimaryExchange = _requestAndStatistic.PrimaryExchange;
                CurrentContract.notSubbedAccounts.Add(notSubbedAccount);
                Debug.WriteLine($"no subscription:{CurrentContract.ErrorMsg}, {CurrentContract.Identifier}, {CurrentContract.Increment}{CurrentContract.ToDate}, {CurrentContract.DataType}");
            }
        }

        private void handleEmptyError()
        {
            // A null or empty error after a failed request is treated as a stale connection.
            // Reconnect exceptions are logged, not thrown.
            if (CurrentContract.ErrorMsg == null || CurrentContract.ErrorMsg == "")
            {
                MsgLogger.WriteLine("Empty Error: " + CurrentContract.ErrorMsg + ", diconnect and reconnect in progress");
                try
                {
                    this.disconnect();
                    this.connect();
                }
                catch (Exception ex)
                {
                    MsgLogger.WriteLine(ex.ToString());
                }
                MsgLogger.WriteLine("connection refreshed");
            }
        }

        private void handleTwsOldConnection()
        {
            if (CurrentContract.ErrorMsg != null && CurrentContract.ErrorMsg.ToLower().Contains("no historical data query found for"))
            {
                disconnect();
                connect();
            }
        }

        private void handleduplicateHeadDateTimeStamp()
        {
            if (CurrentContract.ErrorMsg != null && CurrentContract.ErrorMsg.ToLower().Contains("duplicate head time stamp"))
            {
                // The setting is in seconds and may be fractional; it is converted to
                // milliseconds.
                Thread.Sleep((int)(Setting.sleepDuplicateHeadtimeStamprequest * 1000));
            }
        }

        private void handleQueryCaneled(int retryNo)
        {
            // Unlike most handlers, this match and the next one are case-sensitive.
            if (CurrentContract.ErrorMsg != null && CurrentContract.ErrorMsg.Contains("data query cancelled"))
            {
                Thread.Sleep((int)(Setting.sleepBeforeRetry * 1000));
                MsgLogger.WriteLine($"Data query cancelled, in tryry {retryNo}");
            }
        }

        private void handleNoSecurity(ref Contract contract)
        {
            if (CurrentContract.ErrorMsg != null && CurrentContract.ErrorMsg.Contains("No security definition"))
            {
                contract.TradingClass = null;
                // getData reads this flag after getStartDateTime, and getHeadDateTimeStamp clears
                // it on a later success.
                invalidSecurity = true;
            }
        }

        /// <summary>
        /// Keeps reconnecting until connect returns true, so this can block indefinitely. For three
        /// of the messages it first sleeps sleepWhenTwsHasError seconds; for the different-IP
        /// message it reconnects without that sleep.
        /// </summary>
        private void handleDisconnection()
        {
            if (CurrentContract.ErrorMsg != null && ((CurrentContract.ErrorMsg.Contains("Connectivity between IBKR and Trader Workstation has been lost") || CurrentContract.ErrorMsg.Contains("Not connected") || CurrentContract.ErrorMsg.Contains("from a different IP address")) || CurrentContract.ErrorMsg.Contains("Already Connected")))
            {
                Boolean reconnectStatus = false;
                while (reconnectStatus == false)
                {
                    try
                    {
                        if (CurrentContract.ErrorMsg.Contains("Connectivity between IBKR and Trader Workstation has been lost") || CurrentContract.ErrorMsg.Contains("Not connected") || CurrentContract.ErrorMsg.Contains("Already Connected"))
                        {
                            MsgLogger.WriteLine("can not connect to TWS, connectivity sleep started");
                            Thread.Sleep(Setting.sleepWhenTwsHasError * 1000);
                            MsgLogger.WriteLine("connectivity sleep finished");
                        }
                        reconnectStatus = connect();
                    }
                    catch (Exception ex)
                    {
                        MsgLogger.WriteLine(ex.ToString());
                        Thread.Sleep(2000);
                    }
                }
            }
        }

        /// <summary>
        /// The sleep grows with the retry number. Example: pacingVoilationSleep 10 on retry index 2
        /// sleeps 30 seconds.
        /// </summary>
        private void handlePacingVoilataion(int retryNo)
        {
            if (CurrentContract.ErrorMsg != null && CurrentContract.ErrorMsg.Contains("pacing violation"))
            {
                if (Setting.autoChoke)
                {

                    ChokeSetter.increaseChoke();
                    Setting.SuccessfulPullCounter = 0;
                }
                MsgLogger.WriteLine($"pacing voilation sleep started, new choke: {Setting.choke / 1000}");
                Thread.Sleep((int)((Setting.pacingVoilationSleep * (retryNo + 1)) * 1000));
                MsgLogger.WriteLine("pacing voilation sleep finished");
            }
        }

        /// <summary>
        /// Marks the request failed with the TWS error. The setting then lets such rows count as
        /// done at Progress 100.
        /// </summary>
        private void handleWhenNoHeadDateTimeStamp(ref RequestAndStatistics requestAndStatistic)
        {
            failCounter++;
            requestAndStatistic.Progress = 0;
            requestAndStatistic.HasError = true;
            requestAndStatistic.Error = CurrentContract.ErrorMsg;
            if (Setting.ignoreRowWhenHeadDateTimeStampIsNotReturened)
            {
                requestAndStatistic.Progress = 100;
            }
        }

        /// <summary>
        /// Tries four sources in order: FromDate at midnight, the stored latest bar with matching
        /// identifier, currency, security type, data type and bar size, TWS's head timestamp, then
        /// the default. The start then moves forward a day at a time until Holidays.isWorkingDay
        /// accepts it, and FromDate is rewritten to that date.
        /// </summary>
        private DateTime? getStartDateTime(ref RequestAndStatistics requestAndStatistic, Contract contract)
        {
            // Only the default-timestamp branch sets this to false; every other source leaves it
            // null.
            requestAndStatistic.UseHeadTimeStamp = null;
            DateTime? startDateTime = null;
            if (requestAndStatistic.FromDate != null)
            {
                startDateTime = new DateTime(requestAndStatistic.FromDate.Value.Year, requestAndStatistic.FromDate.Value.Month, requestAndStatistic.FromDate.Value.Day, 0, 0, 0);
                MsgLogger.WriteLine($"Start time read from user request: {startDateTime}");
            }
            if (startDateTime == null)
            {
                try
                {
                    RequestAndStatistics rs = requestAndStatistic;
                    if (Setting.HistoDataLatestPull != null && Setting.HistoDataLatestPull.Where(s => s.Identifier == rs.Identifier && s.Cur == rs.Currency && s.SecType == rs.SecType && s.DataType == rs.DataType && s.BarSize == rs.Increment).Any())
                    {
                        // FirstOrDefault takes the first matching entry in collection order.
                        startDateTime = Setting.HistoDataLatestPull.Where(s => s.Identifier == rs.Identifier && s.Cur == rs.Currency && s.SecType == rs.SecType && s.DataType == rs.DataType && s.BarSize == rs.Increment)?.FirstOrDefault()?.BarDateTime;
                    }
                    MsgLogger.WriteLine($"Start time read from latest pull: {startDateTime}");
                }
                catch (Exception ex)
                {
                    MsgLogger.WriteLine(ex.ToString());
                }
            }
            if (startDateTime == null)
            {
                startDateTime = getHeadDateTimeStamp(contract, requestAndStatistic);
                headDateTimeStamp = startDateTime;
                MsgLogger.WriteLine($"Start time read from head date time stamp: {startDateTime}");
            }
            if (startDateTime == null)
            {
                startDateTime = Setting.defaultDateTimeStamp;
                MsgLogger.WriteLine($"Start time read from default date time stamp: {startDateTime}");
                requestAndStatistic.UseHeadTimeStamp = false;
            }

            // Example: if isWorkingDay is false for two days in a row, the start moves two days
            // forward.
            while (!Holidays.isWorkingDay(requestAndStatistic.Currency, (DateTime)startDateTime))
            {
                startDateTime = startDateTime.Value.AddDays(1);
            }
            requestAndStatistic.FromDate = new DateOnly(startDateTime.Value.Year, startDateTime.Value.Month, startDateTime.Value.Day);
            return startDateTime;
        }

        private RequestAndStatistics setStartDateInRequestAndStatistic(RequestAndStatistics requestAndStatistic, DateTime? startDateTime)
        {


            try
            {
                // A null startDateTime makes the cast throw, which is logged, and the request
                // comes back without those fields changed.
                requestAndStatistic.FromDate = DateOnly.FromDateTime((DateTime)startDateTime);
                requestAndStatistic.StartTime = TimeOnly.FromDateTime((DateTime)startDateTime);
            }
            catch (Exception ex)
            {
                MsgLogger.WriteLine(ex.ToString());
            };
            return requestAndStatistic;
        }

        private DateTime getEndDataTime(RequestAndStatistics requestAndStatistic)
        {
            DateTime endDataTime;
            if (requestAndStatistic.ToDate == null)
            {

                endDataTime = DateTime.Now;
            }
            else
            {
                // A given ToDate is taken at 23:59:59, so that whole day is included.
                endDataTime = Convertor.combineDateAndTime((DateOnly)requestAndStatistic.ToDate, new TimeOnly(23, 59, 59));
            }

            return endDataTime;
        }

        /// <summary>
        /// One id for all retries. Each try waits one choke period. A reply is taken and cancelled;
        /// no reply means cancel, wait two chokes and run handleErrors before the next try.
        /// </summary>
        private DateTime? getHeadDateTimeStamp(Contract contract, RequestAndStatistics requestAndStatistic)
        {
            CurrentContract.headTimeStamp = null;
            CurrentContract.ErrorCode = null;
            DateTime? datetime = null;
            int id = Utils.getNextRequestId();
            for (int i = 0; i < Setting.retryNo; i++)
            {
                // Passes 1 for both the regular-hours flag and the date format, whatever the
                // request's RTHDataOnly says.
                clientSocket.reqHeadTimestamp(id, contract, requestAndStatistic.DataType, 1, 1);
                Thread.Sleep(Setting.choke);
                if (CurrentContract.headTimeStamp != null)
                {
                    datetime = CurrentContract.headTimeStamp;
                    clientSocket.cancelHeadTimestamp(id);
                    invalidSecurity = false;
                    break;
                }
                clientSocket.cancelHeadTimestamp(id);
                Thread.Sleep(Setting.choke * 2);
                handleErrors(i, ref contract);

            }
            // Records whether a head timestamp was used and clears CurrentContract.headTimeStamp,
            // so the next request starts from null.
            setCurrentContractHeadTime(datetime);

            return datetime;
        }

        private void setCurrentContractHeadTime(DateTime? startDateTime)
        {
            if (startDateTime != null)
            {
                setCurrentContractHeadTimeUse(startDateTime.Value);
            }
            else
            {
                setCurrentContractNoHeadTimeUse();
            }
        }

        private void setCurrentContractHeadTimeUse(DateTime startDateTime)
        {
            CurrentContract.HeadTimeStampFromDate = Convertor.getDate(startDateTime);
            CurrentContract.HeadTimeStampStartTime = Convertor.getTime(startDateTime);
            CurrentContract.useHeadTimeStamp = true;
            CurrentContract.headTimeStamp = null;
        }

        private void setCurrentContractNoHeadTimeUse()
        {
            CurrentContract.HeadTimeStampFromDate = null;
            CurrentContract.HeadTimeStampStartTime = null;
            CurrentContract.useHeadTimeStamp = false;
            CurrentContract.headTimeStamp = null;
        }

        /// <summary>
        /// Sleeps secondToStablishTwsDiscon seconds after disconnecting so a following connect does
        /// not overlap the teardown.
        /// </summary>
        public void disconnect()
        {
            this.clientSocket.eDisconnect();
            Thread.Sleep(Setting.secondToStablishTwsDiscon * 1000);
        }
        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// disposedValue makes repeated Dispose calls disconnect only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    disconnect();
                }
                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // The object is already cleaned up, so the runtime is told not to run a finalizer for
            // it.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
