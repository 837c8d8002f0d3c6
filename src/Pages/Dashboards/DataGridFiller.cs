/*
 * Turns RequestAndStatistics records into text-only grid rows and inserts them at the top of a
 * shared ObservableCollection. Rows are trimmed from the bottom so the count never goes above
 * Setting.maxNoOfRowsInDataGrid. The public overload formats the dates, times and nullable values
 * as text, then passes them to the 27-parameter overload, which builds the dataGridItem.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Settings;

namespace RALRENOR.Backend.Pages.Dashboards
{
    internal class DataGridFiller
    {
        private ObservableCollection<dataGridItem> dataGridItems;
        /// <summary>
        /// Keeps the collection object the caller passed in, so rows added here show in any grid
        /// bound to that same collection.
        /// </summary>
        public DataGridFiller(ref ObservableCollection<dataGridItem> dataGridItems) {
            this.dataGridItems = dataGridItems;  
        }
        /// <summary>
        /// Inserts a row in which every field is an empty string.
        /// </summary>
        private void addToItem() {
            addToItem("", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "");
        }
        private void addToItem(string progress, string identifier, string currency, string fromDate, string startTime, string toDate, 
            string endTime, string increment, string dataType, string rthDataOnly, string Symbol, string LocalSymbol, string TradingClass,
            string SecType, string Exchange, string LTD, string Mult, string Strike, string POrC, string PullDuration, string DataPointPerPull,
            string Progress, string ReqStartDate, string RequestEndDate,string HasError,string Error, string useHeadTimeStamp) {
            // Inserting at index 0 puts the newest row first.
            dataGridItems.Insert(0, new dataGridItem
            {
                Prg = progress,
                Identifier = identifier,
                Cur = currency,
                FromDate = fromDate,
                StartTime = startTime,
                ToDate = toDate,
                EndTime = endTime,
                Increment = increment,
                DataType = dataType,
                RTH = rthDataOnly,
                Symbol = Symbol,
                LocalSymbol = LocalSymbol,
                TC = TradingClass,
                SecType =  SecType,
                Exchange = Exchange,
                LTD = LTD,
                Mult = Mult,
                Strike = Strike,
                POrC = POrC,
                PullDuration = PullDuration,
                Pts = DataPointPerPull,
                ReqStartDate = ReqStartDate,
                ReqEndDate = RequestEndDate,
                HasError = HasError,
                Error = Error,
                UseHeadTimeStamp = useHeadTimeStamp
            });
            // The oldest rows are removed from the end. For example, with a maximum of 100 and 103
            // rows after the insert, count is 3 and the last three rows are removed. The loop also
            // handles a maximum that was lowered while the grid was already full.
            if (dataGridItems.Count > Setting.maxNoOfRowsInDataGrid) {
                var count = dataGridItems.Count-Setting.maxNoOfRowsInDataGrid;
                for (int i = 0; i < count; i++)
                {
                    dataGridItems.RemoveAt(dataGridItems.Count-1);
                }
            }
        }
        public void addToItem(RequestAndStatistics ras)
        {
            // A missing LTD becomes an empty string, while other missing dates are passed as null.
            // Month names in "dd MMM yy" follow the current culture.
            var ltd = ras.LTD is DateOnly ltdX ? ltdX.ToString("dd MMM yy") : "";
            addToItem(
                ras.Progress.ToString(),
                ras.Identifier,
                ras.Currency,
                ras.StepFromDate is DateTime sfd1 ? sfd1.ToString("dd MMM yy"):null,
                ras.StartTime is TimeOnly st ? st.ToString("HH:mm"):null,
                ras.StepToDate is DateTime std1 ? std1.ToString("dd MMM yy"):null,
                ras.EndTime is TimeOnly et ? et.ToString("HH:mm"):null,
                ras.Increment,
                ras.DataType,
                ras.RTHDataOnly.ToString(),
                ras.Symbol,
                ras.LocalSymbol,
                ras.TradingClass,
                ras.SecType,
                ras.Exchange,    
                ltd,
                ras.Mult.ToString(),    
                ras.Strike.ToString(),    
                ras.POrC,    
                ras.PullDuration?.ToString(),    
                ras.DataPointperPull.ToString(),
                ras.Progress.ToString(),
                ras.ReqStartDate is DateTime rsd?rsd.ToString("dd MMM yy HH:mm:ss"):null,
                ras.ReqEndDate is DateTime red ? red.ToString("dd MMM yy HH:mm:ss") : null,
                ras.HasError.ToString(),
                ras.Error,
                ras.UseHeadTimeStamp.ToString()
                );
        }
        /// <summary>
        /// Rows are added in list order, and each one goes to the top, so the last request in the
        /// list ends up as the first grid row.
        /// </summary>
        private void addToItem(List<RequestAndStatistics> ras)
        {
            for (int i=0;i<ras.Count;i++) {
                addToItem(ras[i]);
            }
        }
    }
}
