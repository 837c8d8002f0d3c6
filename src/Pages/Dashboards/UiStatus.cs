/*
 * Copies status values held in static fields of StatusUpdater onto the Dashboard's progress bar
 * and labels. Database volume figures are refreshed either synchronously or on a worker thread,
 * with a busy indicator swapped in for the refresh icon. The figures are then shown in gigabytes
 * rounded to three decimals, and the latest-puller report goes to the dashboard log. The label
 * methods only read values StatusUpdater already holds, so they show whatever the last refresh
 * left there.
 */
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Threading.Tasks;
using RALRENOR.Backend.Settings;

namespace RALRENOR.Backend.Pages.Dashboards
{
    internal class UiStatus
    {
        private Dashboard dashboard;
        public UiStatus (Dashboard _dashboard) 
        {
            dashboard = _dashboard;
        }
         public void updateStatusLabels()
        {
            dashboard.pgbStatus.Value = StatusUpdater.pgbStatus;
            dashboard.lblProcessed.Text = StatusUpdater.lblProcessed;
            dashboard.lblTotalRequests.Text = StatusUpdater.lblTotalRequests;
            dashboard.lblInQueue.Text = StatusUpdater.lblInQueue;
            dashboard.lblProcessedInThisSession.Text = StatusUpdater.lblProcessedInThisSession;

        }

        public void setDiskSizeLabels()
        {
            // Rounds to three decimals: 1.23456 becomes 1234.56, rounds to 1235, and prints as
            // 1.235 GB.
            dashboard.lblCurrentSize.Text = (Math.Round(StatusUpdater.CurrentDatabaseVolume * 1000) / 1000).ToString() + " GB";


            dashboard.lblYesterday.Text = StatusUpdater.lastDayStr;
            dashboard.lblLastWeek.Text = StatusUpdater.lastWeekStr;
            dashboard.lblLastMonth.Text = StatusUpdater.lastMonthStr;

            dashboard.lblMdfLdf.Text = (Math.Round(StatusUpdater.mdfLdfVolume * 1000) / 1000).ToString() + " GB";
        }

        public async void databaseSizeUpdate()
        {
            dashboard.refreshIcDatabase.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            dashboard.loadingIcDatabase.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

            // The volume query runs off the UI thread, and the controls are touched again only
            // after the await. A failed refresh still restores the icons and shows whatever
            // figures StatusUpdater holds.
            await Task.Run(() =>
            {

                try
                {
                    StatusUpdater.updateVolume();
                }
                catch (Exception)
                {
                }
            });

            setDiskSizeLabels();

            dashboard.refreshIcDatabase.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            dashboard.loadingIcDatabase.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

        }


        public void getDatabaseSize()
        {
            // Unlike databaseSizeUpdate, this blocks the caller until the volume query finishes
            // and lets its exceptions propagate.
            StatusUpdater.updateVolume();
            setDiskSizeLabels();

        }
        /// <summary>
        /// async void, like databaseSizeUpdate: the query runs on a worker thread and each puller
        /// with its latest pull is then shown in the log panel.
        /// </summary>
        public async void getLatestPuller()
        {
            await Task.Run(() => StatusUpdater.updateLatestPuller());
            if (StatusUpdater.pullers.Count == 0)
            {
                await dashboard.addLog($"No pull in the last {Setting.lastPullerCheckHr} hours");
            }
            foreach (Puller puller in StatusUpdater.pullers)
            {
                await dashboard.addLog($"Latest pull of {puller.pullerName}: {puller.latestPull}");
            }
        }
    }

}
