using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Models;

namespace RALRENOR.ApiCallers
{
    public class UploadApi
    {
        /// <summary>
        /// Sends the chosen .csv or .xlsx request file to RALRENOR's upload service and returns the
        /// requests it read from it. With saveToCloud the service also keeps them for this user, as
        /// DataIntegrityApi sends it. An error status is logged and shown, and gives no requests.
        /// </summary>
        public static async Task<List<RequestAndStatistics>> uploadAsync(string path, Dashboard dashboard)
        {
            string apiUrl = RALRENOR.Backend.Settings.Setting.servicesUrl + "/Upload";

            using HttpClient client = await ServiceClient.create();

            List<RequestAndStatistics> output = new List<RequestAndStatistics>();
            using (var content = new MultipartFormDataContent())
            {
                content.Add(new ByteArrayContent(await File.ReadAllBytesAsync(path)), "file", Path.GetFileName(path));
                content.Add(new StringContent((!RALRENOR.Backend.Settings.Setting.useLocalDb).ToString()), "saveToCloud");

                using HttpResponseMessage response = await client.PostAsync(apiUrl, content);
                if (response.IsSuccessStatusCode)
                {
                    List<RequestAndStatisticsDto> requests = await response.Content.ReadFromJsonAsync<List<RequestAndStatisticsDto>>();
                    output = requests.Select(s => s.toRequestAndStatistics()).ToList();
                }
                else
                {
                    string errorContent = await response.Content.ReadAsStringAsync();
                    MsgLogger.WriteLine(errorContent);
                    await dashboard.addLog("Unable to upload the request file to RALRENOR servers. Please check your network connection and contact RALRENOR support.");
                }
            }
            return output;
        }
    }
}
