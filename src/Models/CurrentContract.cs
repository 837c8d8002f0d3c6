using System;
using System.Collections.Generic;

namespace RALRENOR.Backend.Models
{
    /// <summary>
    /// Holds the state of the contract being fetched in static members, so every caller in the
    /// process shares one copy.
    /// </summary>
    internal class CurrentContract
    {
		public static List<HistoData> histoData = new List<HistoData>();

        public static List<TwsPulled> twsPulleds = new List<TwsPulled>();

        /// <summary>
        /// A HashSet stores each account only once, as long as NotSubbedAccount defines equality.
        /// </summary>
        public static HashSet<NotSubbedAccount> notSubbedAccounts = new HashSet<NotSubbedAccount>();

        public static string? runStatus;

        public static int twsCallsCounter;

        public static int processedRows;

        /// <summary>
        /// 1: no subscribe, 2: with subscribe OR Backtest, 3: import, 4: stop fetching, 21: manual run fetching, 22: manual subscribe, 23: manual import
        /// </summary>
        public static int reqId = 1;

		/// <summary>
		/// This equals the ContractStatus in a successful backtest
		/// </summary>
		public static bool wasPullSuccessful = false;	

		public static string CurrentStatus = "-";

		public static string TwsAccountId = "";

		/// <summary>
		/// Notwendig, falls das UserProfile erst nach der vollständigen Inittiierung von GlobalVariables verfügbar wird, standardisiert in GlobalVariables oder Auch wenn man das UserProfile vom Hauptprogramm initiiert
		/// </summary>
		public static string UserId = Backend.Settings.Setting.dbUserName;


		/// <summary>
		/// Used to first inform about the tws restart protocol/the need to restart TWS or IB Gateway, will only be reset when the program is restarted
		/// </summary>
        public static bool showTwsRestartMsg = true;

		/// <summary>
		/// These properties describe the single contract being fetched and have to be set again for
		/// each new contract.
		/// </summary>
		public static ContractStatus Status { get; set; }

		public static string? Identifier { get; set; }

		public static string? Currency { get; set; }

		public static string? ToDate { get; set; }

		public static string? StartTime { get; set; }

		public static string? EndTime { get; set; }

		public static string? Increment { get; set; }

		public static string? SecType { get; set; }

		public static string? DataType { get; set; }

        public static DateTime? headTimeStamp { get; set; }

		public static string? RTHDataOnly { get; set; }

		public static bool useHeadTimeStamp { get; set; }

		public static DateOnly? HeadTimeStampFromDate { get; set; }

		public static TimeOnly? HeadTimeStampStartTime { get; set; }

		public static string? ErrorMsg { get; set; }

		public static int? ErrorCode { get; set; }
	}
}
