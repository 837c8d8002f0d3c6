/*
 * Describes one instrument keyed by ConId: symbol, trading class, security type, exchanges,
 * currency, minimum tick, description and classification, time zone, stock type, a YahooTicker,
 * and six optional HVH/HVL values for 13, 26 and 52.
 */
using System.ComponentModel.DataAnnotations;

namespace RALRENOR.Backend.Models
{
    public class InstDesc
    {
        /// <summary>
        /// ConId is the primary key.
        /// </summary>
        [Key]
        public int ConId { get; set; }
        public string Symbol { get; set; }
        public string TradingClass { get; set; }
        public string SecType { get; set; }
        public string Exchange { get; set; }
        public string PrimExchange { get; set; }
        public string Currency { get; set; }
        public decimal? MinTick { get; set; }
        public string Description { get; set; }
        public string Industry { get; set; }
        public string Category { get; set; }
        public string Subcategory { get; set; }
        public string TimeZoneID { get; set; }
        public string StockType { get; set; }
        public string YahooTicker { get; set; }
        public decimal? HVH13 { get; set; }
        public decimal? HVL13 { get; set; }
        public decimal? HVH26 { get; set; }
        public decimal? HVL26 { get; set; }
        public decimal? HVH52 { get; set; }
        public decimal? HVL52 { get; set; }
    }
}
