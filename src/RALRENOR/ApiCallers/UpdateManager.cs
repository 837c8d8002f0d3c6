/*
 * Fetches the latest version from the services' /Version path using a ServiceClient HttpClient,
 * compares it with Setting.version, and, for a newer one, shows a dialog on the Dashboard's
 * XamlRoot that can launch the download page. Errors end the method without reaching its caller.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Settings;

namespace RALRENOR.ApiCallers
{
    public class UpdateManager
    {
        /// <summary>
        /// Asks RALRENOR's update service for the latest version and, when it is newer than
        /// Setting.version, offers to open the download page. Any failure is only logged, since this
        /// runs from the dispatcher where nobody awaits it.
        /// </summary>
        public static async Task CheckForUpdateAsync(Dashboard dashboard)
        {
            string apiUrl = Setting.servicesUrl + "/Version";
            try
            {
                using HttpClient client = await ServiceClient.create();

                using HttpResponseMessage response = await client.GetAsync(apiUrl);
                if (!response.IsSuccessStatusCode)
                {
                    MsgLogger.WriteLine(await response.Content.ReadAsStringAsync());
                    return;
                }
                // The body must be a JSON string such as "1.4.0"; any other JSON throws into the
                // catch below, and JSON null leaves latestVersion null, which TryParse rejects.
                string latestVersion = await response.Content.ReadFromJsonAsync<string>();
                // Version compares part by part, and a missing part counts below zero, so "1.3"
                // beats "1.2.9" and "1.2.0" counts as newer than "1.2". An unreadable answer skips
                // the dialog; an unreadable Setting.version throws into the catch.
                if (Version.TryParse(latestVersion, out Version latest) && latest > Version.Parse(Setting.version))
                {
                    ContentDialog dialog = new ContentDialog
                    {
                        Title = "Update Available",
                        Content = $"Version {latestVersion} is available; this is version {Setting.version}.",
                        PrimaryButtonText = "Download",
                        CloseButtonText = "Later",
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = dashboard.Content.XamlRoot
                    };
                    // Only the Download button gives Primary; Later or dismissing the dialog opens
                    // nothing.
                    if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                    {
                        // UseShellExecute lets the shell open the URL in the default browser;
                        // without it Process.Start would try to run the URL as a program and fail.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "https://portal.example/Download",
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                MsgLogger.WriteLine("update check error: " + ex.Message);
            }
        }
    }
}
