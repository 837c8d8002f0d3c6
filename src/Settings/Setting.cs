using System;
using System.Collections.Generic;
using System.Linq;
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend.Settings
{
    /// <summary>
    /// Settings shared by the whole process, kept in static fields that any class can read or
    /// write. Fields without a FileSettings counterpart are not saved, so they start from these
    /// values on every run.
    /// </summary>
    class Setting
    {
        public static string version = "0.0.13";
        public static string remoteDbUserName;
        public static string remoteDbPassword;
        public static string dbUserName = "";
        public static string hostTws = "127.0.0.1";
        public static int  portTws = 7497;
        /// <summary>
        /// This is the default Choke
        /// </summary>
        public  static int choke = 3000; 
        /// <summary>
        ///  this is the augument for 
        /// Choke is the multiplier of no of days to send the request at in one go
        /// So, for example if for a given choke of 720, if you send a request only for 30 days, the choke will be 30*chokeMultiplier i.e.30*6 = 180
        /// However, if you are sending request for more  day than chokeMultiplier+1, the choke will be 720
        /// The default is 6
        /// </summary>
        public static int chokeMultiplier = 6; 

        /// <summary>
        /// This is the parameter to decide by how much  you should decrease  or increase the choke
        /// </summary>
        public static int chokeStepSize = 500;
        /// <summary>
        /// This is the minimum size that should be set when using auto choke
        /// </summary>
        public static int chokeMinSize = 3000;
        /// <summary>
        /// This is the maximum size that should be set when using auto choke
        /// </summary>
        public static int chokeMaxSize =10000;
        /// <summary>
        /// chokeMaxSize and chokeMultiplier are not in FileSettings, so the settings file never
        /// changes them.
        /// </summary>
        public static bool autoChoke = true;
        public static int reduceChokeAfterNSuccessfulPull = 20;
        /// <summary>
        /// Runtime counter. It is not saved with the settings file.
        /// </summary>
        public static int SuccessfulPullCounter = 0;
        
        public static  int requestId = 1;
        public static float noOfDaysToDelayExpiry = 2;
        public static int retryNo = 3;
        public static bool ignoreLastDataInDb = true;
        public static bool countTwsPulledData = true;
        public static bool ignoreRowWhenHeadDateTimeStampIsNotReturened = false;
        public static bool autoFetch = true;
        public static int desiredFetch = 10;
        public static int noOfFetch = 1;
        public static int maxNoOfRowsInDataGrid = 20;
        public static float sleepWhenThereIsNoData = 0; //sleep in minute
        public static int secondToStablishTwsDiscon = 6;
        public static int clientId = 8181;
        public static int pushToRemoteDbBatchSize = 10000;
        public static int saveDataRemoteDbBatchSize = 2000;
        public static int maxNumberOfCallsBeforeSaving = 20;
        /// <summary>
        /// number of hours jumped by last puller which is okay before a new last puller can be initiated
        /// </summary>
        public static float lastPullerCheckHr = 10;

        /// <summary>
        /// digit for the Maximum Client Id used when using dynamic clientid
        /// </summary>
        public static int maxClientId = 11040;

        /// <summary>
        /// digit for the Minimum Client Id used when using dynamic clientid
        /// </summary>
        public static int minClientId = 11000;

        /// <summary>
        /// digit for the Client Id used when not using dynamic clientid
        /// </summary>
        public static int fixedClientId = 50;

        public static bool dynamicClientId = true;
        public static bool trimPulledDataBasedOnToFromDate = false;

        public static DateTime defaultDateTimeStamp = new DateTime(2023, 12, 20, 0,0,0,0);

        /// <summary>
        /// How many failed request (specifially request with Null data) should be reset to reconnect 
        /// </summary>
        public static int resetConnectionAfterNoFail = 10;
        /// <summary>
        ///  Minimum sleep before resetting connection .. it should be just 2-5 seconds
        /// </summary>
        public static float minSleepBeforeResettingCon = 0;
        /// <summary>
        /// In case of a TWS error we should sleep for some time  before proceeding to the next request
        /// </summary>
        public static int sleepWhenTwsHasError = 10; //in Sec
        /// <summary>
        /// Should the requestId allocate dynamically
        /// </summary>
        public static bool autoRequestId = true;

        public static int minReqId=4000;
        public static int maxReqId = 4100;
        /// <summary>
        /// Set from minReqId when the type initializes, which depends on minReqId being declared
        /// above it. If the order were reversed it would read 0. Loading a different minReqId from
        /// the file does not move it.
        /// </summary>
        public static int currentReqId = minReqId;

        /// <summary>
        /// how long should wait when after pacing error.. pacing error is usually when you make more than defined no of request
        /// </summary>
        public static int pacingVoilationSleep = 20;
     
        /// <summary>
        /// after error when pulling data, how long should you sleep before retring pulling the same data
        /// </summary>
        public static int sleepBeforeRetry =2;
        /// <summary>
        /// Starts empty and is filled from the settings file. With no file it stays empty, and the
        /// dashboard shows an empty string.
        /// </summary>
        public static List<string> secTypes = new List<string>();

        /// <summary>
        /// should missing data from tws pulling be ignored?
        /// </summary>
        public static bool ignoreRequestsWithoutData = true;
        /// <summary>
        /// should requests that have been processed completed where no date is missing be tagged as completed
        /// </summary>
        public static bool tagProcessedRequestAsComplete = true;
        public static bool hideErrorWhenThereIsData = false;
        public static bool useLocalDb = false;

        public static bool overWriteHistoData = true;
        public static string remoteDbIp = "";

        public static bool waitUntilRespond = true;

        /// <summary>
        /// This is needed when there is a missing headdatatimestamp i.e. no data, so it would wait just it to a max time before closing the data caused by no data
        /// </summary>
        public static int maxNumberOfWaitWhenNoResponse = 30;
        /// <summary>
        /// This is potect the app that keep accumulating data that are yet pu in the database for more than this i.e KeepDataInProcess
        /// </summary>
        public static int maxNumberOfCachedDataInEwrapper = 50;


        /// <summary>
        /// This parameter determine if there is a posibility to write a remote request2 in local table.
        /// It should remain false, until debugging is needed
        /// </summary>
        public static bool writeRemoteRequest2Local = false;

        /// <summary>
        /// In the select query, should the program presevere the selection order -i.e we are going to still get the earliest date from the DB, not based on the order 
        /// </summary>
        public static bool ignoreOrderInSelectingRequests = false;

        public static bool onCompletion = false;
        public static bool onIdle = false;
        public static float notificationActionThreshold = 10;
        public static string notificationEmail = "";

        /// <summary>
        /// Replaced by the loaded list when settings are read from the file.
        /// </summary>
        public static List<string> markets = new List<string>();
        public static List<string> Currency = new List<string>();



        public static bool writeTotalWirttenToDbToday = false;
        
        public static bool DonotRetryWhenTwsErrorIsEmpty = false;
        public static bool showStepFromDateInUi = true;

        public static List<string> SecTypeNeedPrimExchange = new List<string> { "OPT", "STK", "IND", "WAR" };
        public static List<string> SecTypeNotNeedPrimExchange = new List<string> { "FUT" };
        public static string remoteDbConnectionString;
        public static int sleepSecInExceptions = 0;
        public static string databaseName = "AntiFragile_Test";
        public static bool isProduction = false ;
        public static int uploadBatchSize = 1000;
        public static float minutesToExpireRequestProcess = 120;

        public static float sleepAfterSqlQuery = 3;
        public static float sleepDuplicateHeadtimeStamprequest = 10;
        public static float sleepSqlConnectionError = 60;

        public static float SecondsSleepTwsOldConnectionReset = 15;

        public static int statusUpdateFrequency = 2;

        /// <summary>
        /// Verbatim string, so the backslashes are literal. Credentials copies this value the first
        /// time it is used.
        /// </summary>
        public static string localDbAddress = @"C:\RALRENOR\HistoAppC1.db";

        /// <summary>
        /// The sign-in service and RALRENOR's other services (data integrity, requests, status, upload,
        /// update). Each is taken from its environment variable when that is set, so the app can be
        /// pointed at the stand-in in stubs/ServicesStandIn. The sign-in address keeps its leading space.
        /// </summary>
        public static string authUrl = Environment.GetEnvironmentVariable("RALRENOR_AUTH_URL") ?? " https://api6.service.example/api/Auth";
        public static string servicesUrl = Environment.GetEnvironmentVariable("RALRENOR_SERVICES_URL") ?? "https://api3.service.example";

        public static bool setProgressZeroWhenError366 = true;
        public static int secondsToResetTwsConnection = 600;
        public static int rejectDataWithMinDaysJumpOf = 5;

        public static bool rejectDataWithHole = false;

        public static bool addAccountAsFailedWhenNoDataIsPulled = true;
        public static bool addRepeatedAccountAsFailed = true;
        /// <summary>
        /// Resolved once, when Setting is first used.
        /// </summary>
        public static string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static string logBaseDirectoty = @"C:\RALRENOR\Logs\HistoApp";
        public static string logBaseDirectotyRemote = @"C:\RALRENOR\Logs\HistoApp";
        public static bool shouldWriteLogsToFile = true;

        //when pulling from remote db.. it pulls a sizeable data and put them in a queue
        public static int numberOfBatchedInQueue = 1;

        public static float dataHoleAcceptablefraction = 1;
        public static List<string> dateFormats = new List<string>
        { "dd MMM+yy", "d MMM+yy",
                     "yyyyMMdd", "dd MMM'yy",
                     "d MMM'yy", "MM/dd/yyyy",
                     "M/d/yyyy", "MM/d/yyyy",
                     "M/dd/yyyy", "dd-MMM-yyyy",
                     "yyyy-MM-dd"};
        public static List<string> timeFormats = new List<string>
        { "h:mm:ss tt", "h:mm tt",
                         "hh:mm:ss tt", "hh:mm tt",
                         "HH:mm", "H:mm",
                         "HH:mm:ss", "H:mm:ss" };
        public static List<string> dateTimeFormats = new List<string> { "yyyyMMdd HH:mm:ss", "yyyyMMdd-HH:mm:ss", "yyyy-MM-dd HH:mm:ss" };
        public static List<string> livePullingSecs = new List<string> { "STK", "IND", "CASH" };
        public static float callStkToleranceHr = 10;
        public static bool useStkInDatabaseWhenYahooReturnsNull = false;
        /// <summary>
        /// Null until some code assigns it.
        /// </summary>
        public static List<HistoData> HistoDataLatestPull;

    }
}
