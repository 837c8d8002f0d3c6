using Microsoft.Data.SqlClient;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Settings;

namespace RALRENOR.Backend.Database
{
    class DbUtil
    {

        /// <summary>
        /// Builds a SQL Server connection string for the RALRENOR catalog. When ip is null, the
        /// configured remote address is used.
        /// </summary>
        public static string makeConnectionString(string userName, string password, string ip = null)
        {
            if(ip == null)
            {
                ip = Setting.remoteDbIp;
            }
            // An empty user name or password gives an empty string rather than a partial
            // connection string.
            if (userName == "" || password == "")
            {
                return "";
            }
            // The values are concatenated as they are, so a ';' inside any of them would split
            // into extra keywords.
            string connectionString = "Data Source=" + ip + ";Initial Catalog=RALRENOR;User ID=" + userName + ";Password=" + password + ";TrustServerCertificate=True;";
            return connectionString;
        }

       

        
    }
}
