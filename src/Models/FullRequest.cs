/*
 * Carries one request's contract fields, read from JSON under camel-case names, and turns them
 * into an IBApi Contract in getContract. getContract copies the fields across and adds expiry
 * handling, trading class and primary exchange only for the security types that take them.
 */
using IBApi;
using System;
using System.Linq;
using System.Text.Json.Serialization;
using RALRENOR.Backend.Utilities;

namespace RALRENOR.Backend.Models
{
    /// <summary>
    /// Requests from introducer or TWS file
    /// </summary>
    public class FullRequest : ShortRequest
    {
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = null!;

        //lokales symbol
        [JsonPropertyName("localSymbol")]
        public string? LocalSymbol { get; set; }

        [JsonPropertyName("tradingClass")]
        public string? TradingClass { get; set; }

        [JsonPropertyName("secType")]
        public string? SecType { get; set; }

        [JsonPropertyName("exchange")]
        public string? Exchange { get; set; }

        /// <summary>
        /// JsonIgnore keeps LTD out of JSON reading and writing, so the "ltd" name is never used
        /// and LTD stays null unless code sets it.
        /// </summary>
        [JsonIgnore]
        [JsonPropertyName("ltd")]
        public DateOnly? LTD { get; set; }

        //Contract Mulitplier, nur im Futures Handel wichtig
        [JsonPropertyName("mult")]
        public double? Mult { get; set; }

        //Optionen Strike Preis
        [JsonPropertyName("strike")]
        public double? Strike { get; set; }

        //Optionen Call oder Put P/C
        [JsonPropertyName("pOrC")]
        public string? POrC { get; set; }

        [JsonPropertyName("duration")]
        public string? Duration { get; set; }

        [JsonPropertyName("primaryExchange")]
        public string? PrimaryExchange { get; set; }

        [JsonPropertyName("prioritizeLevel")]
        public int? PrioritizeLevel { get; set; }

        public Contract getContract()
        {
            var contract = new Contract();

            contract.Symbol = this.Symbol;
            contract.SecType = this.SecType;
            // Futures set IncludeExpired so expired contract months can still be resolved.
            if (this.SecType == "FUT")
            {
                contract.IncludeExpired = true;
            }
            // CASH contracts get no trading class; others fall back to Symbol, so Symbol "ES" with
            // no TradingClass gives trading class "ES".
            if (this.SecType != "CASH")
            {
                if (this.TradingClass != null)
                {
                    contract.TradingClass = this.TradingClass;
                }
                else
                {
                    contract.TradingClass = this.Symbol;
                }
            }
            // A primary exchange is set only for stocks (STK) that have one.
            if (this.PrimaryExchange != null && this.SecType == "STK")
            {
                contract.PrimaryExch = this.PrimaryExchange;
            }
            contract.Exchange = this.Exchange;
            contract.Currency = this.Currency;
            // An expiry becomes the "yyyyMMdd" string; with no LTD the field stays null.
            contract.LastTradeDateOrContractMonth = this.LTD?.ToString("yyyyMMdd");
            contract.Multiplier = this.Mult?.ToString();
            if(this.Strike != null)
            {
                // Strike stays at the Contract's default unless a value is given, which is then
                // rounded through IdentifierParse.RoundToTwoDigits.
                contract.Strike = IdentifierParse.RoundToTwoDigits(this.Strike.Value);
            }
            // The right is uppercased, so "p" becomes "P"; null stays null.
            contract.Right = this.POrC?.ToUpper();
            return contract;
        }
    }
}
