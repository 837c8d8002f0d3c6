using System.Net.Http;
using System.Threading.Tasks;

namespace RALRENOR.ApiCallers
{
    internal static class ServiceClient
    {
        /// <summary>
        /// A new HttpClient for one call to RALRENOR's services, carrying the bearer token and the
        /// access headers. The token may be null when there is no session or the refresh failed;
        /// the call still goes out, and the server's rejection takes the error branch.
        /// </summary>
        public static async Task<HttpClient> create()
        {
            var bearerToken = await AuthApi.GetAccessTokenAsync();

            HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Clear();

            client.DefaultRequestHeaders.Authorization =
new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);

            client.DefaultRequestHeaders.Add("CF-Access-Client-Id", "YOUR_CF_ACCESS_CLIENT_ID");
            client.DefaultRequestHeaders.Add("CF-Access-Client-Secret", "YOUR_CF_ACCESS_CLIENT_SECRET");
            return client;
        }
    }
}
