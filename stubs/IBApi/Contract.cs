// Stand-in for the TWS API client library (see stubs/IBApi/IBApi.csproj): the contract and tag-value
// types as this project's code sets and reads them.
namespace IBApi
{
    /// <summary>
    /// Describes one instrument in a request to TWS.
    /// </summary>
    public class Contract
    {
        public string? Symbol { get; set; }
        public string? SecType { get; set; }
        public string? LastTradeDateOrContractMonth { get; set; }
        public double Strike { get; set; }
        public string? Right { get; set; }
        public string? Multiplier { get; set; }
        public string? Exchange { get; set; }
        public string? PrimaryExch { get; set; }
        public string? Currency { get; set; }
        public string? TradingClass { get; set; }
        public bool IncludeExpired { get; set; }
    }

    /// <summary>
    /// A request option for TWS; this project only ever sends an empty list of them.
    /// </summary>
    public class TagValue
    {
    }
}
