/*
 * Compact form of a request: id, identifier, currency, increment, data type and RTH flag. The four
 * date and time properties carry JsonIgnore, so System.Text.Json neither writes nor reads them,
 * and their JsonPropertyName names have no effect.
 */
using System;
using System.Text.Json.Serialization;

namespace RALRENOR.Backend.Models
{
    public class ShortRequest
    {
        [JsonPropertyName("id")]  
        public int Id { get; set; }
        
        [JsonPropertyName("identifier")]  
        public string Identifier { get; set; }
        
        [JsonPropertyName("currency")]  
        public string Currency { get; set; }
        
        [JsonPropertyName("fromDate")]  
        [JsonIgnore]
        public DateOnly? FromDate { get; set; }
        
        [JsonPropertyName("toDate")]  
        [JsonIgnore]
        public DateOnly? ToDate { get; set; }
        
        [JsonPropertyName("startTime")]  
        [JsonIgnore]
        public TimeOnly? StartTime { get; set; }
        
        [JsonPropertyName("endTime")]  
        [JsonIgnore]
        public TimeOnly? EndTime { get; set; }
        
        [JsonPropertyName("increment")]  
        public string Increment { get; set; }
        
        [JsonPropertyName("dataType")]  
        public string DataType { get; set; }
        
        /// <summary>
        /// Nullable, so a missing rthDataOnly reads as null rather than 0.
        /// </summary>
        [JsonPropertyName("rthDataOnly")]  
        public int? RTHDataOnly { get; set; }
    }
}
