using System;
using System.Collections.Concurrent;
using System.Net.Http;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend.Settings
{
    using System;
    using System.Collections.Concurrent;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Pairs a price column number with the time of day it was pulled. It holds no logic.
    /// </summary>
    internal class ColPullTime
    {
        /// <summary>
        /// Column is one of open_p, high_p, low_p, or close_p 
        /// pullTime is the central hour when the price was fetched
        /// </summary>
        public int column { get; set; }
        /// <summary>
        /// TimeOnly keeps only the time of day, with no date or time zone.
        /// </summary>
        public TimeOnly pullTime { get; set; }
    }
}
