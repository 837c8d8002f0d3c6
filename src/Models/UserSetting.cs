/*
 * One stored row of user configuration keyed by Id. It holds the remote and local database
 * connection, the TWS host and port, and lists of markets, currencies and security types kept as
 * JSON text, plus file logging and grid size. Groups follow for the choke semaphore, client ids,
 * request ids, sleep and retry constants, completion and idle flags, a notification threshold and
 * address, and the remote log directory.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace RALRENOR.Backend.Models
{
    public class UserSetting
    {
        [Key]
        public int Id { get; set; }
        
        public string RemoteDbUserName { get; set; }
        public string RemoteDbPassword { get; set; }
        public string RemoteDbIp { get; set; }
        public bool UseLocalDb { get; set; }
        public string LocalDbAddress { get; set; }
        public string HostTws { get; set; }
        public int PortTws { get; set; }
        public string MarketsJson { get; set; }
        public string CurrencyJson { get; set; }
        public bool ShouldWriteLogsToFile { get; set; }
        public string SecTypesJson { get; set; }
        public int MaxNoOfRowsInDataGrid { get; set; }
        
        // ---- TWS budget choke semaphore ------------
        public bool AutoChoke { get; set; }
        public int ChokeStepSize { get; set; }
        public int ChokeMinSize { get; set; }
        public int Choke { get; set; }
        
        // ---- client IDs ----------------------------
        public bool DynamicClientId { get; set; }
        /// <summary>
        /// Client ids and request ids each have an enable flag, a minimum, a maximum and a current
        /// value; client ids also keep a fixed one.
        /// </summary>
        public int MinClientId { get; set; }
        public int MaxClientId { get; set; }
        public int ClientId { get; set; }
        public int FixedClientId { get; set; }
        
        // ---- data pulling protocol -----------------
        public bool AutoFetch { get; set; }
        public int NoOfFetch { get; set; }
        public bool AutoRequestId { get; set; }
        public int MinReqId { get; set; }
        public int MaxReqId { get; set; }
        public int RequestId { get; set; }
        
        // ---- all kind of initialization constants
        public int PacingVoilationSleep { get; set; }
        public int SleepBeforeRetry { get; set; }
        public float MinSleepBeforeResettingCon { get; set; }
        public int SleepWhenTwsHasError { get; set; }
        public int SleepSecInExceptions { get; set; }
        public float SleepWhenThereIsNoData { get; set; }
        public float NoOfDaysToDelayExpiry { get; set; }
        public int RetryNo { get; set; }
        public DateTime DefaultDateTimeStamp { get; set; }
        
        public bool OnCompletion { get; set; }
        public bool OnIdle { get; set; }

        public float NotificationActionThreshold { get; set; }

        public string NotificationEmail { get; set; }
        public string LogBaseDirectotyRemote { get; set; }
    }

}
