/*
 * A flat row that CsvExporter reads through reflection, so the property names become the CSV
 * header. Every property is nullable, and a null value is written as an empty field.
 */
using System;
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend.Pages.Models
{
    public class CsvModel
    {
        public DateTime? BarDateTime { get; set; }
        public string? Identifier { get; set; }
        public string? Cur { get; set; }
        public string? SecType { get; set; }
        public string? BarSize { get; set; }
        public string? DataType { get; set; }
        public decimal? Open { get; set; }
        public decimal? High { get; set; }
        public decimal? Low { get; set; }
        public decimal? Close { get; set; }
    }
}
