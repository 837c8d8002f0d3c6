/*
 * HistoData is one stored price bar for an instrument, with a database-generated key and audit
 * fields. It converts to a HistoDataPlus, which adds option fields parsed from Identifier, or to a
 * CsvModel that holds only the bar values and their descriptors.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Utilities;

namespace RALRENOR.Backend.Models
{
    public class HistoData
    {
        /// <summary>
        /// The database assigns ID on insert.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long? ID { get; set; }
        public DateTime? BarDateTime { get; set; }
        public string Identifier { get; set; }
        public string Cur { get; set; }
        public string SecType { get; set; }
        public string BarSize { get; set; }
        public string DataType { get; set; }
        public decimal? Open { get; set; }
        public decimal? High { get; set; }
        public decimal? Low { get; set; }
        public decimal? Close { get; set; }
        public DateTime? ByWhen { get; set; }
        public long? UnixTime { get; set; }
        public string TwsId { get; set; }
        public string userId { get; set; }
        public DateTime? CloseBarDateTime { get; set; }
        public string ByWho { get; set; } = " ";

        /// <summary>
        /// An identifier with more than three space-separated tokens is read as ticker words,
        /// expiry, strike and right. "ABC DEF &lt;expiry&gt; 100 Put" gives ticker "ABC DEF",
        /// strike from "100", pOrC 'p' and the expiry parsed from the third-last token. With three
        /// or fewer tokens the option fields stay null. ByWhen, TwsId, userId and ByWho are not
        /// copied, and a null Identifier throws.
        /// </summary>
        public HistoDataPlus ToHistDataplus() {
            string[] identifierParts = this.Identifier.Split(' ');
            HistoDataPlus histDatPlus = new HistoDataPlus() { ID = this.ID,  BarDateTime = this.BarDateTime, Identifier = this.Identifier, Cur = this.Cur, SecType = this.SecType, BarSize = this.BarSize, DataType = this.DataType, Open = this.Open, High = this.High, Low = this.Low, Close = this.Close, UnixTime = this.UnixTime, CloseBarDateTime = this.CloseBarDateTime  };
            if (identifierParts.Length > 3) {
                histDatPlus.strike = Convertor.String2Decimal(identifierParts[identifierParts.Length - 2]);
                histDatPlus.ticker = String.Join(" ", identifierParts.Take(identifierParts.Length - 3));
                // A right other than call or put, in any letter case, gives a blank.
                histDatPlus.pOrC = identifierParts[identifierParts.Length - 1].ToLower() == "call" ? 'c' : identifierParts[identifierParts.Length - 1].ToLower() == "put" ? 'p' : ' ';
                histDatPlus.expirationDate = Convertor.String2DateTime(identifierParts[identifierParts.Length - 3]);
            }
            return histDatPlus;
        }

        /// <summary>
        /// ID, UnixTime, CloseBarDateTime and the audit fields are left out of the export row.
        /// </summary>
        public Pages.Models.CsvModel ToCsvModel() {
            return (new Pages.Models.CsvModel()
            {
                BarDateTime = this.BarDateTime,
                Identifier = this.Identifier,
                Cur = this.Cur,
                SecType = this.SecType,
                BarSize = this.BarSize,
                DataType = this.DataType,
                Open = this.Open,
                High = this.High,
                Low = this.Low,
                Close = this.Close,

            });
        }

    }

    public class HistoDataPlus : HistoData {
        public decimal? strike { get; set; }
        public char? pOrC { get; set; }
        public string ticker { get; set; }
        public DateTime? expirationDate { get; set; }
    }
}
