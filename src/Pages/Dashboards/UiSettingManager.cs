/*
 * Moves values between the dashboard's input controls and the static Setting class.
 * getSettingsFromUI copies every control into Setting, picks the local or remote connection
 * string, enables or disables the market data button, and saves the settings to a file.
 * resetSettings only puts default values back into the controls, so they reach Setting once
 * getSettingsFromUI runs again. settingChanged enables the Apply button after an edit.
 */
using Microsoft.UI.Xaml.Controls;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.Settings;

namespace RALRENOR.Backend.Pages.Dashboards
{
    public class UiSettingManager
    {
        Dashboard dashboard;
        public UiSettingManager(Dashboard _dashboard)
        {
            dashboard = _dashboard;
        }
        /// <summary>
        /// The dashboard parameter hides the field of the same name, so controls are read from the
        /// instance passed in, not the one given to the constructor.
        /// </summary>
        public void getSettingsFromUI(Dashboard dashboard)
        {
            if (RALRENOR.Backend.Settings.Setting.useLocalDb)
            {
                Setting.useLocalDb = true;
                // The connection string chosen here is the one StatusUpdater's direct SQL queries
                // use.
                Credentials.dbConnectionString = Setting.localDbAddress;
                dashboard.btnViewMarketData.IsEnabled = true;
            }
            else
            {
                Setting.useLocalDb = false;
                Credentials.dbConnectionString = DbUtil.makeConnectionString(Setting.remoteDbUserName, Setting.remoteDbPassword);
                dashboard.btnViewMarketData.IsEnabled = false;
            }

            Setting.hostTws = dashboard.txbHost.Text;
            Setting.portTws = (int)dashboard.nbxPort.Value;
            Setting.markets = text2List(dashboard.txbMarket.Text);
            Setting.Currency = text2List(dashboard.txbCurrency.Text);
            Setting.shouldWriteLogsToFile = dashboard.chbSaveLog.IsChecked.GetValueOrDefault();

            Setting.secTypes = text2List(dashboard.txbSecType.Text);
            // int.Parse throws if no item is selected or its text is not a whole number, and then
            // nothing after this line is copied and nothing is saved.
            Setting.maxNoOfRowsInDataGrid = int.Parse(dashboard.cbxItemNoDg.SelectedItem.ToString());

            Setting.autoChoke = dashboard.chbAutoChoke.IsChecked.GetValueOrDefault();
            // The three choke boxes are scaled by 1000, so a step of 0.5 is stored as 500.
            Setting.chokeStepSize = (int)(dashboard.nbxChokeStepSize.Value * 1000);
            Setting.chokeMinSize = (int)(dashboard.nbxMinChoke.Value * 1000);
            Setting.choke = (int)(dashboard.nbxFixedChokeSize.Value * 1000);

            Setting.dynamicClientId = dashboard.chbDynamicClientId.IsChecked.GetValueOrDefault();
            Setting.minClientId = (int)dashboard.nbxMinClientId.Value;
            Setting.maxClientId = (int)dashboard.nbxMaxClientId.Value;
            Setting.clientId = (int)dashboard.nbxFixedClientId.Value;
            // clientId and fixedClientId both come from the same box.
            Setting.fixedClientId = (int)dashboard.nbxFixedClientId.Value;

            Setting.autoFetch = dashboard.chbAutoFetch.IsChecked.GetValueOrDefault();
            Setting.noOfFetch = (int)dashboard.nbxNoFetch.Value;
            
            Setting.autoRequestId = dashboard.chbSetRequestIdAuto.IsChecked.GetValueOrDefault();
            Setting.minReqId = (int)dashboard.nbxMinRequestId.Value;
            Setting.maxReqId = (int)dashboard.nbxMaxRequestId.Value;
            Setting.requestId = (int)dashboard.nbxFixedRequestId.Value;
            Setting.pacingVoilationSleep = (int)dashboard.nbxPacingVoilationSleep.Value;
            Setting.sleepBeforeRetry = (int)dashboard.nbxSleepBeforeRetry.Value;
            // The box value is divided by 60, so 30 is stored as 0.5.
            Setting.minSleepBeforeResettingCon = (float)dashboard.nbxSleepBeforeResettingCon.Value / 60f;
            Setting.sleepWhenTwsHasError = (int)dashboard.nbxSleepAfterTwsError.Value;
            Setting.sleepSecInExceptions = (int)dashboard.nbxSleepGeneralException.Value;
            Setting.sleepWhenThereIsNoData = (float)dashboard.nbxSleepNoRequestInDb.Value;
            Setting.noOfDaysToDelayExpiry = (float)dashboard.nbxNoDaysToDelayExpiry.Value;
            Setting.retryNo = (int)dashboard.nbxRetryNo.Value;
            // The picker's DateTimeOffset is converted to local time before being stored.
            Setting.defaultDateTimeStamp = dashboard.dpDefaultDateTimeStamp.Date.LocalDateTime;

            Setting.logBaseDirectotyRemote = dashboard.txbLogFolder.Text;
            RALRENOR.Backend.Settings.SettingsSaver settingsSaver = new RALRENOR.Backend.Settings.SettingsSaver();
            // Saving happens only at the end, after all fields above are copied.
            settingsSaver.save2File();
        }
        public void resetSettings(Dashboard dashboard)
        {
            // These defaults change only the controls; only notificationEmail below is written to
            // Setting directly.
            dashboard.txbHost.Text  = "127.0.0.1";
            dashboard.nbxPort.Value  = 7497;
            dashboard.txbMarket.Text  = "";
            dashboard.txbCurrency.Text  = "USD,CAD";
            dashboard.chbSaveLog.IsChecked  = true;


            dashboard.txbSecType.Text  = "OPT,FUT,CASH,IND,STK";
            dashboard.cbxItemNoDg.SelectedItem  = 50;

            dashboard.chbAutoChoke.IsChecked  = true;
            dashboard.nbxChokeStepSize.Value  = 0.5;
            dashboard.nbxMinChoke.Value  = 3;
            dashboard.nbxFixedChokeSize.Value  = 3;

            dashboard.chbDynamicClientId.IsChecked  = true;
            dashboard.nbxMinClientId.Value  = 11000;
            dashboard.nbxMaxClientId.Value  = 11100;
            dashboard.nbxFixedClientId.Value  = 11050;

            dashboard.chbAutoFetch.IsChecked  = true;
            dashboard.nbxNoFetch.Value  = 1;

            dashboard.chbSetRequestIdAuto.IsChecked  = true;
            dashboard.nbxMinRequestId.Value  = 4000;
            dashboard.nbxMaxRequestId.Value  = 4100;
            dashboard.nbxFixedRequestId.Value  = 4000;
            dashboard.nbxPacingVoilationSleep.Value  = 20;
            dashboard.nbxSleepBeforeRetry.Value  = 5;
            dashboard.nbxSleepBeforeResettingCon.Value  = 1;
            dashboard.nbxSleepAfterTwsError.Value  = 10;
            dashboard.nbxSleepGeneralException.Value  = 10;
            dashboard.nbxSleepNoRequestInDb.Value  = 1;
            dashboard.nbxNoDaysToDelayExpiry.Value  = 3;
            dashboard.nbxRetryNo.Value  = 3;
            dashboard.dpDefaultDateTimeStamp.Date = (new DateTime(2004 ,1, 1));

            Setting.notificationEmail = "";
        }
        /// <summary>
        /// Splits on commas and removes every space: "USD, CAD" gives ["USD", "CAD"], null or empty
        /// text gives an empty list, and "a,,b" keeps an empty middle entry.
        /// </summary>
        List<string> text2List(string text)
        {
            List<string> returnVal = new List<string>();
            if (text != null && !String.IsNullOrEmpty(text))
            {
                returnVal.AddRange(text.Split(',').Select(s => s.Replace(" ", "")).ToList());
            }
            return returnVal;
        }
        /// <summary>
        /// Any exception from enabling the button is caught and discarded.
        /// </summary>
        public void settingChanged()
        {
            try
            {
                dashboard.btnApply.IsEnabled = true;
            }
            catch (Exception ex)
            { 
            
            }
        }
    }
}
