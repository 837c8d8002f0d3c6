/*
 * Holds one volume value stamped with its date and time, keyed by id.
 */
using System;

namespace RALRENOR.Backend.Models
{
    public class DatabaseVol
    {
        public int id { get; set; }
        public DateTime DateTime { get; set; }
        public double dbVolume { get; set; }
    }
}
