/*
 * Two plain records: a currency and symbol pair, and a symbol and currency entry that notes who
 * stored it and when.
 */
using System;

namespace RALRENOR.Backend.Models
{
    public class CurrencySymbol
    {
        public string Currency { get; set; }
        public string Symbol { get; set; }
    }
    
    public class MissedInstDesc
    {
        public int Id { get; set; }
        public string Symbol { get; set; }
        public string Currency { get; set; }
        public string ByWho { get; set; }
        public DateTime? ByWhen { get; set; }
    }
}
