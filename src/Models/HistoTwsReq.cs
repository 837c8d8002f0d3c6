/*
 * Turns one option request, given as strings, into the arguments of an IBApi historical data
 * request. The constructor keeps the raw strings, parses the identifier into a Contract, and then
 * derives the end time, the duration in days and the RTH flag. The other settings are fixed
 * values. Only option contracts are built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IBApi;
using RALRENOR.Backend.Utilities;

namespace RALRENOR.Backend.Models
{
    class HistoTwsReq
    {
        public int tickerId { get; set; }
        public Contract Contract { get; set; }
        public string endDateTime { get; set; }
        public string durationStr { get; set; }
        public string barSizeSetting { get; set; }
        public string whatToShow { get; set; }
        public int useRTH { get; set; }
        public int formatDate { get; set; }
        public List<TagValue> chartOption { get; set; }
        public Boolean keepUpToDate { get; set; }
        private string identifier;
        private string currency;
        private string from;
        private string to;
        private string startTime;
        private string endTime;
        private string increment;
        private string dataType;
        private string rthDataOnly;
        /// <summary>
        /// Parses the expiry token after fillContract has turned its apostrophe into '+'.
        /// </summary>
        private string dateFormat = "dd MMM+yy";
        public HistoTwsReq(string identifier, string currency, string from, string to, string startTime, string endTime, string increment, string dataType, string rthDataOnly )
        {
            fillPrivateParams(identifier, currency, from, to, startTime, endTime, increment, dataType, rthDataOnly);
            fillContract();
            barSizeSetting = increment;
            // The request ends at to and endTime (the whole day when no end time is given) and
            // reaches back to from and startTime, in whole days.
            DateOnly? fromDay = Convertor.String2Date(from), toDay = Convertor.String2Date(to);
            // If either date fails to parse, endDateTime and durationStr stay null.
            if (fromDay != null && toDay != null)
            {
                DateTime fromDateTime = Convertor.combineDateAndTime(fromDay.Value, Convertor.String2Time(startTime) ?? new TimeOnly(0, 0, 0));
                DateTime toDateTime = Convertor.combineDateAndTime(toDay.Value, Convertor.String2Time(endTime) ?? new TimeOnly(23, 59, 59));
                endDateTime = toDateTime.ToString("yyyyMMdd-HH:mm:ss");
                // Partial days round up. From 09:30 on one day to two days later with no end time
                // (so 23:59:59), the span is about 2.6 days and gives "3 D". A single whole day
                // gives "1 D".
                durationStr = $"{Math.Ceiling((toDateTime - fromDateTime).TotalDays)} D";
            }
            // "1" asks for regular trading hours only; an empty value leaves all hours.
            this.useRTH = Convertor.String2Int(rthDataOnly) ?? 0;
            whatToShow = dataType;
            formatDate = 1;
            keepUpToDate = false;
            chartOption = null;
        }

        /// <summary>
        /// Only stores the strings; Contract and the derived request fields are not rebuilt.
        /// </summary>
        public void fillPrivateParams(string identifier, string currency, string from, string to, string startTime, string endTime, string increment, string dataType, string rthDataOnly) {
            this.identifier = identifier;
            this.currency = currency;
            this.from = from;
            this.to = to;
            this.startTime = startTime;
            this.endTime = endTime;
            this.increment = increment;
            this.dataType = dataType;
            this.rthDataOnly = rthDataOnly;
        }



        /// <summary>
        /// The last three tokens are expiry, strike and right, and all tokens before them form the
        /// symbol. "ABC DEF &lt;expiry&gt; 100 PUT" gives Symbol "ABC DEF", Strike 100 and Right
        /// "P". With exactly three tokens, the first token serves as both symbol and expiry. With
        /// fewer, an index goes negative and the call throws.
        /// </summary>
        private void fillContract()
        {
                var mixedIdfSplitted = identifier.Split(" ");
                var l = mixedIdfSplitted.Length;
                Contract = new Contract();
                Contract.Symbol = mixedIdfSplitted[0];
                for (var i = 1; i < l - 3; i++)
                    Contract.Symbol = Contract.Symbol + " " + mixedIdfSplitted[i];
                // The strike is read with a dot as decimal point whatever the culture, and a
                // non-numeric strike token throws.
                Contract.Strike = Double.Parse(mixedIdfSplitted[l - 2], CultureInfo.InvariantCulture);
                Contract.SecType = "OPT";
                Contract.Currency = currency;
                var dateOnIdf = mixedIdfSplitted[l - 3];
                dateOnIdf = dateOnIdf.Replace("'", "+");
                // The format's space also lets the day and month stand together, as in 15Jan'25;
                // a token that is no date throws.
                Contract.LastTradeDateOrContractMonth = DateTime.ParseExact(dateOnIdf, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AllowInnerWhite).ToString("yyyyMMdd");
                // Right defaults to call and changes only when the last token is put, in any
                // letter case.
                Contract.Right = "C";

                if (mixedIdfSplitted[l - 1].ToUpper() == "PUT")
                {
                    Contract.Right = "P";
                }
                else if (mixedIdfSplitted[l - 1].ToUpper() == "CALL")
                {
                    Contract.Right = "C";
                }
            
        }

    }
}
