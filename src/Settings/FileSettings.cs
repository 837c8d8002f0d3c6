/*
 * Saves and restores the static Setting values. Building a FileSettings copies Setting into its
 * private fields through their initializers, and setting2Json writes those fields as indented
 * JSON; SettingsSaver.save2File uses this to store the current state. On load,
 * loadSettingsFromFile gets the text from SettingsSaver and deserializes a new FileSettings.
 * loadSettings then copies that object's fields into Setting with updateSettings and fills the
 * Dashboard controls. Exceptions on the load path are logged, not thrown.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using RALRENOR.Backend.Settings;
using RALRENOR.Backend.LogManager;

namespace RALRENOR.Backend.Settings
{
    class FileSettings
    {

        /// <summary>
        /// Set only by loadSettingsFromFile. It has no JsonProperty, so it is never written to
        /// JSON, and it stays null on the deserialized instance.
        /// </summary>
        Dashboard dashboard;


        /// <summary>
        /// JsonProperty makes Newtonsoft read and write these private fields, which it would
        /// otherwise skip.
        /// </summary>
        [JsonProperty]
        string remoteDbUserName = Setting.remoteDbUserName;
        [JsonProperty]
        string remoteDbPassword = Setting.remoteDbPassword;
        [JsonProperty]
        string remoteDbIp = Setting.remoteDbIp;
        [JsonProperty]
        bool useLocalDb = Setting.useLocalDb;
        [JsonProperty]
        string localDbAddress = Setting.localDbAddress;
        [JsonProperty]
        string hostTws = Setting.hostTws;
        [JsonProperty]
        int portTws = Setting.portTws;
        /// <summary>
        /// The list fields hold the same list objects as Setting, not copies. When Newtonsoft fills
        /// an existing list it appends to it by default, so a load can add the file's items to
        /// Setting's own list. list2String drops the repeats for display.
        /// </summary>
        [JsonProperty]
        List<string> markets = Setting.markets;
        [JsonProperty]
        List<string> Currency = Setting.Currency;
        [JsonProperty]
        bool shouldWriteLogsToFile = Setting.shouldWriteLogsToFile;
        [JsonProperty]
        List<string> secTypes = Setting.secTypes;
        [JsonProperty]
        int maxNoOfRowsInDataGrid = Setting.maxNoOfRowsInDataGrid;
        [JsonProperty]
        bool autoChoke = Setting.autoChoke;
        [JsonProperty]
        int chokeStepSize = Setting.chokeStepSize;
        [JsonProperty]
        int chokeMinSize = Setting.chokeMinSize;
        [JsonProperty]
        int choke = Setting.choke;
        [JsonProperty]
        bool dynamicClientId = Setting.dynamicClientId;
        [JsonProperty]
        int minClientId = Setting.minClientId;
        [JsonProperty]
        int maxClientId = Setting.maxClientId;
        [JsonProperty]
        int clientId = Setting.clientId;
        [JsonProperty]
        int fixedClientId = Setting.fixedClientId;
        [JsonProperty]
        bool autoFetch = Setting.autoFetch;
        [JsonProperty]
        int noOfFetch = Setting.noOfFetch;
        [JsonProperty]
        bool autoRequestId = Setting.autoRequestId;
        [JsonProperty]
        int minReqId = Setting.minReqId;
        [JsonProperty]
        int maxReqId = Setting.maxReqId;
        [JsonProperty]
        int requestId = Setting.requestId;
        [JsonProperty]
        int pacingVoilationSleep = Setting.pacingVoilationSleep;
        [JsonProperty]
        int sleepBeforeRetry = Setting.sleepBeforeRetry;
        [JsonProperty]
        float minSleepBeforeResettingCon = Setting.minSleepBeforeResettingCon;
        [JsonProperty]
        int sleepWhenTwsHasError = Setting.sleepWhenTwsHasError;
        [JsonProperty]
        int sleepSecInExceptions = Setting.sleepSecInExceptions;

        
        [JsonProperty]
        float sleepWhenThereIsNoData = Setting.sleepWhenThereIsNoData;
        
        [JsonProperty]
        float noOfDaysToDelayExpiry = Setting.noOfDaysToDelayExpiry;
        [JsonProperty]
        int retryNo = Setting.retryNo;
        [JsonProperty]
        DateTime  defaultDateTimeStamp = Setting.defaultDateTimeStamp;
        [JsonProperty]
        bool onCompletion = Setting.onCompletion;
        [JsonProperty]
        bool onIdle = Setting.onIdle;
        [JsonProperty]
        float notificationActionThreshold = Setting.notificationActionThreshold;
        [JsonProperty]
        string notificationEmail = Setting.notificationEmail;
        [JsonProperty]
        string logBaseDirectotyRemote = Setting.logBaseDirectotyRemote;
        /// <summary>
        /// Writes the values captured when this instance was built, not Setting's values at call
        /// time.
        /// </summary>
        public string setting2Json()
        {
            string jsonString = JsonConvert.SerializeObject(this, Formatting.Indented);
            return jsonString;
        }



        /// <summary>
        /// Needs the Dashboard whose controls get filled. A failure while reading or deserializing
        /// happens before anything is applied. A failure inside loadSettings can leave Setting and
        /// the controls partly updated.
        /// </summary>
        public void loadSettingsFromFile(Dashboard _dashboard)
        {
            dashboard = _dashboard;
            SettingsSaver settingsSaver = new SettingsSaver();
            try
            {
                string jsonString = settingsSaver.LoadFromJsonFile();
                // Newtonsoft calls the default constructor first, so every field starts with
                // Setting's current value. A field missing from the file keeps that value.
                FileSettings settings =  JsonConvert.DeserializeObject<FileSettings>(jsonString);

                loadSettings(settings);
            }
            catch(Exception ex) 
            {
                  // The interpolated exception includes its stack trace. Nothing is rethrown, so
                  // the app carries on with whatever Setting holds.
                  MsgLogger.WriteLine($"loading settings error {ex}");
            }


        }

        /// <summary>
        /// Runs on the instance that holds dashboard, reading its values from the deserialized
        /// object.
        /// </summary>
        void loadSettings(FileSettings settings)
        {
            // Setting takes the loaded values first, the remote database ones included, since
            // ticking chbUseLocalDb below already saves the settings.
            settings.updateSettings(settings);
            dashboard.chbUseLocalDb.IsChecked = settings.useLocalDb;
            Setting.useLocalDb = settings.useLocalDb;
            dashboard.txbHost.Text = settings.hostTws;
            dashboard.nbxPort.Value = settings.portTws;
            dashboard.txbMarket.Text = list2String(settings.markets);
            dashboard.txbCurrency.Text = list2String(settings.Currency);
            dashboard.chbSaveLog.IsChecked = settings.shouldWriteLogsToFile;
            dashboard.txbSecType.Text = list2String(settings.secTypes);
            dashboard.cbxItemNoDg.SelectedItem = settings.maxNoOfRowsInDataGrid;
            dashboard.chbAutoChoke.IsChecked =settings.autoChoke;
            // Choke values are stored as whole numbers and shown divided by 1000. A choke of 3000
            // appears as 3, and a step of 500 as 0.5.
            dashboard.nbxChokeStepSize.Value = (settings.chokeStepSize/1000.0);
            dashboard.nbxMinChoke.Value = (settings.chokeMinSize/1000.0);
            dashboard.nbxFixedChokeSize.Value =   (settings.choke/1000.0);
            dashboard.chbDynamicClientId.IsChecked = settings.dynamicClientId;
            dashboard.nbxMinClientId.Value = settings.minClientId;
            dashboard.nbxMaxClientId.Value = settings.maxClientId;
            dashboard.nbxFixedClientId.Value = settings.clientId;
            dashboard.nbxFixedClientId.Value = settings.fixedClientId;
            dashboard.chbAutoFetch.IsChecked = settings.autoFetch;
            dashboard.nbxNoFetch.Value = settings.noOfFetch;
            dashboard.chbSetRequestIdAuto.IsChecked = settings.autoRequestId;
            dashboard.chbSetRequestIdAuto.IsChecked = settings.autoRequestId;
            dashboard.nbxMinRequestId.Value = settings.minReqId;
            dashboard.nbxMaxRequestId.Value = settings.maxReqId;
            dashboard.nbxFixedRequestId.Value = settings.requestId;
            dashboard.nbxPacingVoilationSleep.Value = settings.pacingVoilationSleep;
            dashboard.nbxSleepBeforeRetry.Value = settings.sleepBeforeRetry;
            // Shown multiplied by 60, so a stored 0.5 appears as 30.
            dashboard.nbxSleepBeforeResettingCon.Value = (settings.minSleepBeforeResettingCon*60);
            dashboard.nbxSleepAfterTwsError.Value = settings.sleepWhenTwsHasError;
            dashboard.nbxSleepGeneralException.Value = settings.sleepSecInExceptions;
            dashboard.nbxSleepNoRequestInDb.Value = settings.sleepWhenThereIsNoData;
            dashboard.nbxNoDaysToDelayExpiry.Value = settings.noOfDaysToDelayExpiry;
            dashboard.nbxRetryNo.Value = settings.retryNo;
            dashboard.dpDefaultDateTimeStamp.Date = settings.defaultDateTimeStamp;
            dashboard.txbLogFolder.Text = settings.logBaseDirectotyRemote;


        }

        /// <summary>
        /// Drops repeated entries through a HashSet and joins the rest with commas, without spaces.
        /// For example, ["STK", "OPT", "STK"] gives two entries separated by one comma. An empty
        /// list gives an empty string. A null list makes the HashSet constructor throw, and the
        /// catch in loadSettingsFromFile logs it.
        /// </summary>
        string list2String(List<string> list) 
        {
            HashSet<string> hashSetTest = new HashSet<string>(list);
            list = hashSetTest.ToList();
            string market = "";
            if (list.Count > 0) 
            {
                market = list[0];
            }
            // Starts at 1 because the first item is already in market, so commas appear only
            // between items.
            for (int i = 1; i < list.Count; i++)
            {
                market = market + "," + list[i];
            }
            return market; 
        }

        /// <summary>
        /// Copies this instance's fields into the static Setting, the reverse of the field
        /// initializers, so code that reads Setting afterwards sees the loaded values.
        /// </summary>
        void updateSettings(FileSettings settings)
        {
            Setting.remoteDbUserName = remoteDbUserName;
            Setting.remoteDbPassword = remoteDbPassword;
            Setting.remoteDbIp = remoteDbIp;
            Setting.useLocalDb = useLocalDb;
            Setting.localDbAddress = localDbAddress;
            Setting.hostTws = hostTws;
            Setting.portTws = portTws;
            Setting.markets = markets;
            Setting.Currency = Currency;
            Setting.shouldWriteLogsToFile = shouldWriteLogsToFile;
            Setting.secTypes = secTypes;
            Setting.maxNoOfRowsInDataGrid = maxNoOfRowsInDataGrid;
            Setting.autoChoke = autoChoke;
            Setting.chokeStepSize = chokeStepSize;
            Setting.chokeMinSize = chokeMinSize;
            Setting.choke = choke;

            Setting.dynamicClientId = dynamicClientId;
            Setting.minClientId = minClientId;
            Setting.maxClientId = maxClientId;
            Setting.clientId = clientId;
            Setting.fixedClientId = fixedClientId;
            Setting.autoFetch = autoFetch;
            Setting.noOfFetch = noOfFetch;
            Setting.autoRequestId = autoRequestId;
            Setting.minReqId = minReqId;
            Setting.maxReqId = maxReqId;
            Setting.requestId = requestId;
            Setting.pacingVoilationSleep = pacingVoilationSleep;
            Setting.sleepBeforeRetry = sleepBeforeRetry;
            Setting.minSleepBeforeResettingCon = minSleepBeforeResettingCon;
            Setting.sleepWhenTwsHasError = sleepWhenTwsHasError;
            Setting.sleepSecInExceptions = sleepSecInExceptions;
            Setting.sleepWhenThereIsNoData = sleepWhenThereIsNoData;
            Setting.noOfDaysToDelayExpiry = noOfDaysToDelayExpiry;
            Setting.retryNo = retryNo;
            Setting.defaultDateTimeStamp = defaultDateTimeStamp;
            Setting.onCompletion = onCompletion;
            Setting.onIdle = onIdle;
            Setting.notificationActionThreshold = notificationActionThreshold;
            Setting.notificationEmail = notificationEmail;
            Setting.logBaseDirectotyRemote = logBaseDirectotyRemote;
        }

    }
}
