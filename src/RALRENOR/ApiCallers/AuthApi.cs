/*
 * Talks to an authentication service with JSON POST requests and keeps the session in the app's
 * local settings under "token", "refreshToken" and "userName". login stores the returned token
 * pair and the user name, and logout clears all three keys only after the server reports success.
 * GetAccessTokenAsync is the read path for callers. It returns nothing unless both tokens are
 * stored, and it swaps in a refreshed pair through RefreshTokenAsync once the access token's JWT
 * expiry has passed. IsUserLoggedInAsync goes through GetAccessTokenAsync first, so a login check
 * can refresh the stored tokens before asking the server to validate. The network methods catch
 * exceptions, write them to debug output and report failure as false or null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using RALRENOR.ApiCallers.Models;
using RALRENOR.Backend.Settings;
using Windows.Storage;

namespace RALRENOR.ApiCallers
{
    internal class AuthApi
    {
        /// <summary>
        /// Setting.authUrl; its default keeps a leading space, so every URL built from it starts
        /// with that space.
        /// </summary>
        static string mainUrl = Setting.authUrl;

        /// <summary>
        /// Sends the credentials as a JSON body to /login. A non-success status or any exception
        /// returns false and leaves the stored settings untouched.
        /// </summary>
        public static async Task<bool> login(string username, string password)
        {
            string url = mainUrl + "/login";
            try
            {
                // Each call creates its own client and disposes it when the block ends, so no
                // headers or state carry over between requests.
                using (HttpClient client = new HttpClient())
                {
                    var requestBody = new
                    {
                        username = username,
                        password = password
                    };

                    string json = JsonSerializer.Serialize(requestBody);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await client.PostAsync(url, content);

                    if (response.IsSuccessStatusCode)
                    {
                        string responseContent = await response.Content.ReadAsStringAsync();
                        var authResponse = JsonSerializer.Deserialize<LoginResponse>(responseContent);
                        // Both tokens have to be written, because GetAccessTokenAsync returns null
                        // when either one is missing or empty.
                        ApplicationData.Current.LocalSettings.Values["token"] = authResponse.token;
                        ApplicationData.Current.LocalSettings.Values["refreshToken"] = authResponse.refreshToken;
                        ApplicationData.Current.LocalSettings.Values["userName"] = username;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Auth login " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// An absent or empty stored token returns false before any request is sent.
        /// </summary>
        public static async Task<bool> logout()
        {
            string url = mainUrl + "/logout";
            try
            {
                string token = ApplicationData.Current.LocalSettings.Values["token"]?.ToString();
                if (string.IsNullOrEmpty(token))
                {
                    Debug.WriteLine("No token found to log out.");
                    return false;
                }

                using (HttpClient client = new HttpClient())
                {
                    // The token is sent twice, as the bearer header and in the JSON body.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var requestBody = new
                    {
                        token = token
                    };
                    string json = JsonSerializer.Serialize(requestBody);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    // The stored keys are removed only on a success status. After a failed or
                    // thrown logout, the local session still exists.
                    if (response.IsSuccessStatusCode)
                    {
                        ApplicationData.Current.LocalSettings.Values.Remove("token");
                        ApplicationData.Current.LocalSettings.Values.Remove("refreshToken");
                        ApplicationData.Current.LocalSettings.Values.Remove("userName");
                        Debug.WriteLine("Logged out successfully.");
                        return true;
                    }
                    else
                    {
                        // The error body is read only so that it can be logged. The method still
                        // returns false.
                        string errorContent = await response.Content.ReadAsStringAsync();
                        Debug.WriteLine($"Logout failed: {response.StatusCode}, {errorContent}");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Logout exception: " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// The server decides the result. A token that is valid locally still yields false if
        /// /validate fails or cannot be reached.
        /// </summary>
        public static async Task<bool> IsUserLoggedInAsync()
        {
            string token = await GetAccessTokenAsync();
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            string url = mainUrl + "/validate";
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var requestBody = new
                    {
                        token = token
                    };
                    string json = JsonSerializer.Serialize(requestBody);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await client.PostAsync(url, content);
                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Token validation error: " + ex.Message);
            }

            return false;
        }

        //use this when making calls
        public static async Task<string?> GetAccessTokenAsync()
        {
            // A stored access token with no refresh token is treated the same as having no
            // session.
            string? token = ApplicationData.Current.LocalSettings.Values["token"]?.ToString();
            string? refreshToken = ApplicationData.Current.LocalSettings.Values["refreshToken"]?.ToString();

            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(refreshToken)) return null;

            // Expiry is judged locally from the token's own claim, with no grace margin. A token
            // whose expiry is exactly now is not yet expired and is returned unchanged.
            if (IsTokenExpired(token))
            {
                Debug.WriteLine("Access token expired. Attempting to refresh...");
                LoginResponse? newTokens = await RefreshTokenAsync(refreshToken);
                if (newTokens != null)
                {
                    ApplicationData.Current.LocalSettings.Values["token"] = newTokens.token;
                    ApplicationData.Current.LocalSettings.Values["refreshToken"] = newTokens.refreshToken;
                    return newTokens.token;
                }
                // After a failed refresh, the expired pair stays stored, so the next call tries
                // the refresh again.
                return null;
            }

            return token;
        }

        /// <summary>
        /// Reads the JWT without verifying its signature and compares its UTC expiry with the
        /// current UTC time. A token without an exp claim has a ValidTo of DateTime.MinValue, so it
        /// counts as expired.
        /// </summary>
        private static bool IsTokenExpired(string token)
        {
            try
            {
                var handler = new JwtSecurityTokenHandler();
                var jwt = handler.ReadJwtToken(token);
                return jwt.ValidTo < DateTime.UtcNow;
            }
            catch
            {
                // A string that cannot be parsed as a JWT counts as expired, which sends it down
                // the refresh path.
                return true;
            }
        }

        /// <summary>
        /// Posts only the refresh token, with no bearer header. It returns the deserialized pair on
        /// success, or null on a non-success status or any exception. The caller does the storing.
        /// </summary>
        private static async Task<LoginResponse?> RefreshTokenAsync(string refreshToken)
        {
            string url = mainUrl + "/refresh";
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var requestBody = new
                    {
                        refreshToken = refreshToken
                    };

                    string json = JsonSerializer.Serialize(requestBody);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await client.PostAsync(url, content);

                    if (response.IsSuccessStatusCode)
                    {
                        string responseContent = await response.Content.ReadAsStringAsync();
                        var refreshResponse = JsonSerializer.Deserialize<LoginResponse>(responseContent);
                        return refreshResponse;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Refresh token error: " + ex.Message);
            }

            return null;
        }
    }
}
