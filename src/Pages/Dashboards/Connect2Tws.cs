/*
 * Shows whether the app is connected to TWS on the dashboard, and can test a connection by opening
 * a short-lived TwsHist, reading its status and disconnecting it. Label updates are queued onto
 * the dashboard's UI thread, so callers on any thread can report a status change.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using RALRENOR.Backend.Settings;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.Tws;
using RALRENOR.Backend.LogManager;

namespace RALRENOR.Backend.Pages.Dashboards
{
    internal class Connect2Tws
    {
        private Dashboard _dashboard;
        private ApplicationDbContext _context;
        public Connect2Tws(Dashboard dashboard)
        {
            _dashboard = dashboard;
        }
        /// <summary>
        /// XAML elements can only be changed on their own UI thread, so TryEnqueue runs the text
        /// and colour change on the dashboard's dispatcher queue. True shows green "Connected to
        /// TWS" and false shows red "Not Connected to TWS".
        /// </summary>
        public void UpdateTwsConnectStatus(bool isConnected)
        {
            _dashboard.DispatcherQueue.TryEnqueue(() =>
            {
                if (isConnected)
                {
                    _dashboard.TwsStatusTextBlock.Text = "Connected to TWS";
                    _dashboard.TwsStatusTextBlock.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Green);
                }
                else
                {
                    _dashboard.TwsStatusTextBlock.Text = "Not Connected to TWS";
                    _dashboard.TwsStatusTextBlock.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
                }
            });
        }
        /// <summary>
        /// Uses the host and port from Setting and logs the result. It calls disconnect before the
        /// using block disposes the TwsHist, so no connection stays open after the test.
        /// </summary>
        private bool canConnect2Tws()
        {
            bool result = false;
            using (TwsHist twsHist2 = new TwsHist(_context, _dashboard, Setting.hostTws, Setting.portTws))
            {
                result = twsHist2.connectionStatus();
                MsgLogger.WriteLine($"test Tws ConnectionTWS connected: {result}");
                twsHist2.disconnect();
            }
            return result;
        }
    }
}
