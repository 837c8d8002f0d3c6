/*
 * Holds a connection string taken from Setting.localDbAddress when the class initializes.
 */
using RALRENOR.Backend.Settings;
namespace RALRENOR.Backend.Settings
{
    internal class Credentials
    {

       public static string dbConnectionString = Setting.localDbAddress;

    }
}
