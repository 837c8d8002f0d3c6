namespace RALRENOR.ApiCallers.Models
{
    /// <summary>
    /// How many of this user's requests the request service counts, and how many are processed.
    /// </summary>
    public class ProgressStatus
    {
        public int Processed { get; set; }
        public int TotalRequests { get; set; }
    }
}
