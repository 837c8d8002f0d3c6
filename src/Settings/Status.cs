/*
 * Holds shared static request counts that start from fixed values.
 */
namespace RALRENOR.Backend.Settings
{
    internal class Status
    {
        public static int totalRequests = 1000;
        public static int processed = 143;
        public static int processedInThisSession = 86;

    }

}
