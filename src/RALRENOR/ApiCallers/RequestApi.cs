using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Models;
using RALRENOR.Backend.Settings;

namespace RALRENOR.ApiCallers
{
    public class RequestApi
    {
        /// <summary>
        /// Reserves the next batch of Setting.noOfFetch requests for this user on RALRENOR's request
        /// service. Requests travel as RequestAndStatisticsDto, since RequestAndStatistics ignores its
        /// dates in JSON. An error status is logged and gives an empty batch.
        /// </summary>
        public static async Task<List<RequestAndStatistics>> getRequests()
        {
            string apiUrl = Setting.servicesUrl + "/Requests?count=" + Setting.noOfFetch;

            using HttpClient client = await ServiceClient.create();

            List<RequestAndStatistics> output = new List<RequestAndStatistics>();
            using HttpResponseMessage response = await client.GetAsync(apiUrl);
            if (response.IsSuccessStatusCode)
            {
                List<RequestAndStatisticsDto> requests = await response.Content.ReadFromJsonAsync<List<RequestAndStatisticsDto>>();
                output = requests.Select(s => s.toRequestAndStatistics()).ToList();
            }
            else
            {
                string errorContent = await response.Content.ReadAsStringAsync();
                MsgLogger.WriteLine(errorContent);
            }
            return output;
        }
    }
}
