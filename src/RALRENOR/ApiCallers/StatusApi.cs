using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using RALRENOR.ApiCallers.Models;
using RALRENOR.Backend.LogManager;

namespace RALRENOR.ApiCallers
{
    public class StatusApi
    {
        /// <summary>
        /// The progress of this user's requests on RALRENOR's request service. An error status is
        /// logged and thrown, so StatusUpdater keeps the labels it has.
        /// </summary>
        public static async Task<ProgressStatus> getStatus()
        {
            string apiUrl = RALRENOR.Backend.Settings.Setting.servicesUrl + "/Status";

            using HttpClient client = await ServiceClient.create();

            using HttpResponseMessage response = await client.GetAsync(apiUrl);
            if (!response.IsSuccessStatusCode)
            {
                string errorContent = await response.Content.ReadAsStringAsync();
                MsgLogger.WriteLine(errorContent);
            }
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<ProgressStatus>();
        }
    }
}
