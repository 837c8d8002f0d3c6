/*
 * Writes every HistoData row to a CSV file that the user picks. ExportHistoDataToCsvAsync loads
 * the rows as CsvModel objects and builds the CSV text from CsvModel's public properties through
 * reflection. It then opens a save picker owned by the dashboard window and writes the text to the
 * chosen path. A failure while reading is logged and exports no rows. Any other failure is
 * rethrown, wrapped with a prefixed message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Pages.Models;
using Windows.Storage.Pickers;
using WinRT.Interop;
namespace RALRENOR.Backend.Pages.Dashboards
{
    public class CsvExporter
    {
        private readonly ApplicationDbContext _context;
        private readonly Dashboard _dashboard;
        public CsvExporter(ApplicationDbContext context, Dashboard dashboard)
        {
            _context = context;
            _dashboard = dashboard;
        }
        /// <summary>
        /// The data is read and the CSV is built before the picker opens. If the user cancels,
        /// nothing is written and null is returned. With no rows, choosing a file writes an empty
        /// file.
        /// </summary>
        public async Task<string> ExportHistoDataToCsvAsync(string suggestedFileName)
        {
            try
            {
                var data = await GetDataFromDatabaseAsync();
                var csvContent = GenerateCsv(data);
                string filePath = await SaveFileAsync(suggestedFileName);
                if (!string.IsNullOrEmpty(filePath))
                {
                    File.WriteAllText(filePath, csvContent);
                }

                return filePath;
            }
            catch (Exception ex)
            {
                // The original exception is kept as the InnerException, so its stack trace is not
                // lost.
                throw new Exception("Failed to export data to CSV: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// ToList loads the whole table into memory at once. On failure the error is logged and the
        /// empty list is returned, so the export goes on with no rows instead of throwing.
        /// </summary>
        private async Task<List<CsvModel>> GetDataFromDatabaseAsync()
        {
            List<CsvModel> data = new List<CsvModel>();
            try
            {
                data = _context.HistoData.Select(s => s.ToCsvModel()).ToList();
            }
            catch (Exception ex)
            {
                MsgLogger.WriteLine(ex.Message);
                _dashboard.addLog("Can not read the data");
            }
            return data;
        }
        private string GenerateCsv(List<CsvModel> csvModels)
        {
            // With no rows, nothing is written, not even a header line.
            if (csvModels.Count == 0)
            {
                _dashboard.addLog("There is not pulled data in the database");
                return string.Empty;
            }

            var csvBuilder = new StringBuilder();
            // The header is made from the property names, escaped in the same way as the values.
            var properties = typeof(CsvModel).GetProperties();

            // Add the CSV header
            csvBuilder.AppendLine(string.Join(",", properties.Select(p => EscapeCsv(p.Name))));

            // Add each row of data
            foreach (var data in csvModels)
            {
                var values = properties.Select(p =>
                {
                    // Null properties become empty fields. Other values use ToString, so decimals
                    // and DateTime values follow the current culture's format.
                    var value = p.GetValue(data, null)?.ToString() ?? string.Empty;
                    return EscapeCsv(value);
                });
                csvBuilder.AppendLine(string.Join(",", values));
            }
            return csvBuilder.ToString();
        }
        /// <summary>
        /// Quotes a value only when it holds a comma, a double quote, a CR or an LF. For example,
        /// a"b,c becomes "a""b,c". Every other value passes through unchanged.
        /// </summary>
        private string EscapeCsv(string value)
        {
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
            {
                value = value.Replace("\"", "\"\""); // Double any double quotes
                return $"\"{value}\""; // Enclose the value in double quotes
            }

            return value;
        }
        private async Task<string> SaveFileAsync(string suggestedFileName)
        {
            var savePicker = new FileSavePicker();
            savePicker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            savePicker.FileTypeChoices.Add("CSV File", new List<string> { ".csv" });
            savePicker.SuggestedFileName = suggestedFileName;

            // A WinUI desktop app must give the picker an owner window handle before showing it.
            // Without this step the picker cannot be shown.
            var hWnd = WindowNative.GetWindowHandle(_dashboard);
            InitializeWithWindow.Initialize(savePicker, hWnd);

            var file = await savePicker.PickSaveFileAsync();

            // Null when the user cancels the dialog.
            return file?.Path;
        }
    }
}
