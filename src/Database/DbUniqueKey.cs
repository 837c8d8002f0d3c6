/*
 * Carries the four values that identify one HistoData bar row: identifier, bar time, bar size and
 * data type. Lookups of matching remote rows are keyed on these values.
 */
using System;

namespace RALRENOR.Backend.Database
{
    public class DbUniqueKey
    {

        public DateTime? BarDateTime { get; set; }
        public string Identifier { get; set; }
        public string BarSize { get; set; }
        public string DataType { get; set; }


        public DbUniqueKey(string _Identifier, DateTime? _BarDateTime, string _BarSize, string _DataType)
        {
            Identifier = _Identifier;
            BarDateTime = _BarDateTime;
            BarSize = _BarSize;
            DataType = _DataType;

            }
        }
    }
