/*
 * One bar received for a request id, with a required bar time, optional prices and an optional
 * Unix time.
 */
using System;

namespace RALRENOR.Backend.Models
{
    public class TwsPulled
    {
        public int reqId { get; set; }
        public DateTime barDateTime { get; set; }
        public decimal? Open { get; set; }
        public decimal? High { get; set; }
        public decimal? Low { get; set; }
        public decimal? Close { get; set; }
        public Int64? UnixTime { get; set; }
    }
}
