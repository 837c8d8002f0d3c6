/*
 * Carries historical bars and request statistics as one payload, together with a saveToCloud flag.
 */
using RALRENOR.Backend.Models;

namespace RALRENOR.Backend
{
    public class CleanDataObject
    {
        public List<HistoData>? HistoDatas { get; set; }

        public List<RequestAndStatisticsDto>? RequestAndStatistics { get; set; }

        public bool saveToCloud { get; set; }
    }
}
