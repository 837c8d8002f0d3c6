using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using RALRENOR.Backend;
using RALRENOR.Backend.LogManager;

namespace RALRENOR.ApiCallers
{
    public class DataIntegrityApi
    {
        /// <summary>
        /// takes in a data integrity input and outputs it's corresponding data integrity output. this function 
        /// uses RALRENOR's remote service to check for blacklisted/suspicious contact information.
        /// </summary>
        /// <param name="cleanDataObject"></param>
        public static async Task<CleanDataObject> check(CleanDataObject cleanDataObject, Dashboard dashboard)
        {
            string apiUrl = RALRENOR.Backend.Settings.Setting.servicesUrl + "/CleanData";

            using HttpClient client = await ServiceClient.create();

            CleanDataObject output = new CleanDataObject();
            // This changes the caller's object, so saveToCloud stays set on it after the call.
            cleanDataObject.saveToCloud = !RALRENOR.Backend.Settings.Setting.useLocalDb;

            using HttpResponseMessage response = await client.PostAsJsonAsync(apiUrl, cleanDataObject);
            if (response.IsSuccessStatusCode)
            {
                // A literal null body makes output null here despite the declared return type.
                output = await response.Content.ReadFromJsonAsync<CleanDataObject>();
            }
            else
            {
                string errorContent = await response.Content.ReadAsStringAsync();
                MsgLogger.WriteLine(errorContent);
                // Exceptions from the request itself are not caught here and reach the caller;
                // only error statuses are logged and shown.
                await dashboard.addLog("Unable to connect to RALRENOR servers. Please check your network connection and contact RALRENOR support.");
            }
            return output;
        }
    }
}
