/*
 * Adds timestamped entries at the top of the dashboard's rich-text log, so the newest entry shows
 * first. It changes the control directly, so callers must be on the UI thread.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Documents;
using System;

namespace RALRENOR.Backend.Pages.Dashboards
{
    public class Logger
    {
        public Dashboard dashboard;
        public Logger(Dashboard _dashboard)
        {
            dashboard = _dashboard;
        }
        public void addLog(string log)
        {
            dashboard.rtbLogs.Blocks.Insert(0, new Paragraph
            {
                Inlines =
            {
                new Run { Text = $" [{DateTime.Now.ToString()}] " + log }
            }
            });
        }
    }
}
