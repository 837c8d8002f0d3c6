/*
 * Defines row models for data grids. dataGridItem holds every field as a string, and only its Prg
 * value tells listeners when it changes, so a subscriber sees progress updates while the other
 * fields stay as first set. DataGridMarket holds one market string per row.
 */
using System.ComponentModel;

namespace RALRENOR.Backend.Models
{
    public record dataGridItem : INotifyPropertyChanged
    {
        private string progress;

        public string Prg
        {
            get
            {
                return progress;
            }
            set
            {
                // Strings compare by value here, so assigning the same text again changes nothing
                // and raises no event.
                if (value != progress)
                {
                    progress = value;
                    // The event fires only after the field is updated, so a handler reading Prg
                    // gets the new value.
                    OnPropertyChanged(nameof(Prg));
                }
            }
        }
        /// <summary>
        /// These auto-properties raise no event, so changes made after binding are not pushed to
        /// listeners.
        /// </summary>
        public string Pts { get; set; }
        public string Identifier { get; set; }
        public string Cur { get; set; }
        public string ReqStartDate { get; set; }
        public string ReqEndDate { get; set; }
        public string FromDate { get; set; }
        public string ToDate { get; set; }
        public string Error { get; set; }
        public string Increment { get; set; }
        public string DataType { get; set; }
        public string RTH { get; set; }
        public string Symbol { get; set; }
        public string LocalSymbol { get; set; }
        public string TC { get; set; }
        public string SecType { get; set; }
        public string Exchange { get; set; }
        public string LTD { get; set; }
        public string Mult { get; set; }
        public string Strike { get; set; }
        public string POrC { get; set; }
        public string PullDuration { get; set; }
        public string HasError { get; set; }
        public string UseHeadTimeStamp { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and the call is skipped.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    public record DataGridMarket
    {
        public string Market { get; set; }
    }
}
