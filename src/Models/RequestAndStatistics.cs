/*
 * RequestAndStatistics extends FullRequest with the timing, progress, retry and failure
 * bookkeeping of one data pull. It can compare its request fields with a FullRequest and make a
 * shallow copy of itself. It can also turn into a RequestAndStatisticsDto, which carries dates and
 * times as formatted strings and converts back through Convertor. The DTO derives from
 * RequestAndStatistics and redeclares LTD, StartTime and EndTime as strings, hiding the base
 * properties of those names.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using RALRENOR.Backend.Utilities;

namespace RALRENOR.Backend.Models
{
    public class RequestAndStatistics : FullRequest
    {
        /// <summary>
        /// These three are serialized under the names given here, whatever naming policy the
        /// serializer uses.
        /// </summary>
        [JsonPropertyName("pullDuration")]
        public double? PullDuration { get; set; }
        
        [JsonPropertyName("dataPointperPull")]
        public double? DataPointperPull { get; set; }
        
        [JsonPropertyName("progress")]
        public double? Progress { get; set; }
        
        public DateTime? ReqStartDate { get; set; }
        public DateTime? ReqEndDate { get; set; }
        public bool? HasError { get; set; }
        public string Error { get; set; }
        public string ByWho { get; set; }
        public DateTime? ByWhen { get; set; }
        public DateTime? LastDateFetched { get; set; }
        /// <summary>
        /// DataHole.treat counts null as zero retries, sets 1 on the first retry and adds one on
        /// each later retry.
        /// </summary>
        public int? NoOfRetry { get; set; }
        public int? NoOfMissedDays { get; set; }
        public int? NoOfMissedPoints { get; set; }
        public bool? UseHeadTimeStamp { get; set; }
        /// <summary>
        /// Comma-separated database user names, appended by FailedAccountManager.
        /// </summary>
        public string FailedAccount { get; set; }
        public string TwsId { get; set; }
        public string userId { get; set; }
        
        public DateTime? StepFromDate { get; set; }
        public DateTime? StepToDate { get; set; }

        /// <summary>
        /// True only when fr is not null and all seventeen listed request fields match with ==. Id,
        /// Symbol, Duration, PrimaryExchange, LTD and the statistics are ignored, so two pulls of
        /// the same request compare equal whatever their progress.
        /// </summary>
        public bool isEquivalent2FullRequest(FullRequest fr) {
            Boolean r = false;
            if (fr != null) {
                if (Identifier == fr.Identifier
                && LocalSymbol == fr.LocalSymbol
                && TradingClass == fr.TradingClass
                && SecType == fr.SecType
                && Currency == fr.Currency
                && Mult == fr.Mult
                && ToDate == fr.ToDate
                && FromDate == fr.FromDate
                && StartTime == fr.StartTime
                && EndTime == fr.EndTime
                && Exchange == fr.Exchange
                && Strike == fr.Strike
                && POrC == fr.POrC
                && Increment == fr.Increment
                && DataType == fr.DataType
                && RTHDataOnly == fr.RTHDataOnly
                && PrioritizeLevel == fr.PrioritizeLevel)
                {
                    r = true;
                }
            }
            return r;
        }

        /// <summary>
        /// MemberwiseClone copies the fields one level deep; objects they point to are shared with
        /// the source.
        /// </summary>
        public RequestAndStatistics Copy() { 
            return (RequestAndStatistics)this.MemberwiseClone();
        }
        /// <summary>
        /// Copies the statistics and request fields and turns a null or empty ByWho into "". It
        /// formats FromDate, ToDate and LTD as yyyy-MM-dd and StartTime and EndTime as HH:mm:ss,
        /// and nulls stay null. The DTO's inherited FromDate, ToDate and typed LTD, StartTime and
        /// EndTime are left unset.
        /// </summary>
        public RequestAndStatisticsDto ToDto()
        {
            var dto = new RequestAndStatisticsDto()
            {
                PullDuration = this.PullDuration,
                DataPointperPull = this.DataPointperPull,
                Progress = this.Progress,
                ReqStartDate = this.ReqStartDate,
                ReqEndDate = this.ReqEndDate,
                HasError = this.HasError,
                Error = this.Error,
            };
            
            dto.ByWho = string.IsNullOrEmpty(this.ByWho) ? "" : this.ByWho;
            dto.ByWhen = this.ByWhen;
            dto.LastDateFetched = this.LastDateFetched;
            dto.NoOfRetry = this.NoOfRetry;
            dto.NoOfMissedDays = this.NoOfMissedDays;
            dto.NoOfMissedPoints = this.NoOfMissedPoints;
            dto.UseHeadTimeStamp = this.UseHeadTimeStamp;
            dto.FailedAccount = this.FailedAccount;
            dto.TwsId = this.TwsId;
            dto.userId = this.userId;
            dto.StepFromDate = this.StepFromDate;
            dto.StepToDate = this.StepToDate;
            dto.Symbol = this.Symbol;
            dto.LocalSymbol = this.LocalSymbol;
            dto.TradingClass = this.TradingClass;
            dto.SecType = this.SecType;
            dto.Exchange = this.Exchange;
            dto.Mult = this.Mult;
            dto.Strike = this.Strike;
            dto.POrC = this.POrC;
            dto.Duration = this.Duration;
            dto.PrimaryExchange = this.PrimaryExchange;
            dto.PrioritizeLevel = this.PrioritizeLevel;
            dto.Id = this.Id;
            dto.Identifier = this.Identifier;
            dto.Currency = this.Currency;
            dto.Increment = this.Increment;
            dto.DataType = this.DataType;
            dto.RTHDataOnly = this.RTHDataOnly;
            dto.fromDate = this.FromDate?.ToString("yyyy-MM-dd");
            dto.toDate = this.ToDate?.ToString("yyyy-MM-dd");
            dto.LTD = this.LTD?.ToString("yyyy-MM-dd");
            dto.StartTime = this.StartTime?.ToString("HH:mm:ss");
            dto.EndTime = this.EndTime?.ToString("HH:mm:ss");

            return dto;
        }
    }

    /// <summary>
    /// The string dates use the lowercase names toDate and fromDate, which are separate from the
    /// inherited ToDate and FromDate.
    /// </summary>
    public class RequestAndStatisticsDto : RequestAndStatistics
    {
        public string toDate { get; set; }
        public string fromDate { get; set; }

        [JsonPropertyName("ltd")]
        public string LTD { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }

        /// <summary>
        /// Builds a new RequestAndStatistics rather than casting, and parses the string dates and
        /// times back with Convertor. The DTO's inherited FromDate, ToDate and hidden typed fields
        /// are ignored.
        /// </summary>
        public RequestAndStatistics toRequestAndStatistics() {
            var r = new RequestAndStatistics() {
                Id = this.Id,
                ToDate = Convertor.String2Date(this.toDate),
                FromDate = Convertor.String2Date(this.fromDate),
                LTD = Convertor.String2Date(this.LTD),
                StartTime = Convertor.String2Time(this.StartTime),
                EndTime = Convertor.String2Time(this.EndTime),
                PullDuration = this.PullDuration,
                DataPointperPull = this.DataPointperPull,
                Progress = this.Progress,
                ReqStartDate = this.ReqStartDate,
                ReqEndDate = this.ReqEndDate,
                HasError = this.HasError,
                Error = this.Error,
                ByWho = this.ByWho,
                ByWhen = this.ByWhen,
                LastDateFetched = this.LastDateFetched,
                NoOfRetry = this.NoOfRetry,
                NoOfMissedDays = this.NoOfMissedDays,
                NoOfMissedPoints = this.NoOfMissedPoints,
                UseHeadTimeStamp = this.UseHeadTimeStamp,
                FailedAccount = this.FailedAccount,
                TwsId = this.TwsId,
                userId = this.userId,
                StepFromDate = this.StepFromDate,
                StepToDate = this.StepToDate,
                Symbol = this.Symbol,
                LocalSymbol = this.LocalSymbol,
                TradingClass = this.TradingClass,
                SecType = this.SecType,
                Exchange = this.Exchange,
                Mult = this.Mult,
                Strike = this.Strike,
                POrC = this.POrC,
                Duration = this.Duration,
                PrimaryExchange = this.PrimaryExchange,
                PrioritizeLevel = this.PrioritizeLevel,
                Identifier = this.Identifier,
                Currency = this.Currency,
                Increment = this.Increment,
                DataType = this.DataType,
                RTHDataOnly = this.RTHDataOnly
            };
            return r;
        }
    }
}
