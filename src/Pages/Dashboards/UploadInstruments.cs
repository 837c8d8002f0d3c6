/*
 * Lets the user pick a CSV or Excel file of requests from the dashboard and stores the parsed
 * requests in the database. With the local database, upload counts existing HistoData and
 * RequestAndStatistics rows and asks whether to keep them if any exist; otherwise it goes straight
 * to the picker and keeps existing data. proceedWithUploadAsync opens the picker, hands the file
 * to UploadApi.uploadAsync, optionally clears both tables and saves the requests. Exceptions from
 * these steps propagate to upload, which offers to reset the local database through
 * LocalDbOperations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RALRENOR.Backend.Database;
using RALRENOR.Backend.LogManager;
using RALRENOR.Backend.Models;
using Windows.Foundation;
using Windows.Storage.Pickers;
using WinRT.Interop;
using static System.Net.Mime.MediaTypeNames;
using Application = Microsoft.UI.Xaml.Application;
using File = System.IO.File;
using Task = System.Threading.Tasks.Task;
using Window = Microsoft.UI.Xaml.Window;

namespace RALRENOR.Backend.Pages.Dashboards
{
    public class UploadInstruments
    {
        private ApplicationDbContext _dbContext;
        private Dashboard _dashboard;
        private LocalDbOperations localDbOperations;
        public UploadInstruments(ApplicationDbContext dbContext, Dashboard dashboard)
        {
            _dbContext = dbContext;
            _dashboard = dashboard;
            localDbOperations = new LocalDbOperations(_dashboard);

            // The schema is created only for the local database, when its file is missing or empty.
            // An existing, non-empty file is used as it stands.
            if (Settings.Setting.useLocalDb && (!File.Exists(Settings.Setting.localDbAddress) || (new FileInfo(Settings.Setting.localDbAddress)).Length == 0))
            {
                // EnsureCreated builds the tables from the model when the database has none; it
                // does not apply migrations.
                _dbContext.Database.EnsureCreated();

            }
        }

        public async Task upload()
        {
            try
            {
                // Only the local database is checked for existing data; any other database always
                // keeps what is there, so the table-clearing path in proceedWithUploadAsync is
                // reachable only through the dialog.
                if (Settings.Setting.useLocalDb)
                {
                    int currentHistoDataNo = _dbContext.HistoData.Count();
                    int currentRequestNo = _dbContext.RequestAndStatistics.Count();

                    // Either table having rows is enough to ask the user: 0 HistoData and 5
                    // Requests still opens the dialog.
                    if (currentHistoDataNo != 0 || currentRequestNo != 0)
                    {
                        await proceedWithDialogueBox(currentHistoDataNo, currentRequestNo);
                    }
                    else
                    {
                        await proceedWithUploadAsync(true);
                    }
                }
                else
                {
                    await proceedWithUploadAsync(true);
                }
            }
            catch (Exception ex) 
            {

                // Any exception from the counts, the dialog or the upload itself, including those
                // rethrown below, ends here and becomes the reset offer instead of reaching the
                // caller.
                await ResetDatabaseWithDialogue();
            }
         }



        private void DisposeDbContext()
        {
            if (_dbContext != null)
            {
                _dbContext.Dispose();
                _dbContext = null;
            }
        }


        private async Task ResetDatabaseWithDialogue()
        {
            ContentDialog resetConfirmationDialog = new ContentDialog
            {
                Title = "Upload Failed",
                Content = "Something went wrong during the upload process. Do you want to reconfigure the app? This will clear all requests and pulled data.",
                PrimaryButtonText = "Yes, Reconfigure",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = _dashboard.Content.XamlRoot
            };

            // ShowAsync resolves when the dialog closes; the Cancel button and Escape both give
            // None, which falls into the cancel branch.
            ContentDialogResult resetResult = await resetConfirmationDialog.ShowAsync();

            if (resetResult == ContentDialogResult.Primary)
            {
                try
                {
                    // The reset receives the same context the upload used; a failure here is
                    // logged without rethrowing, so upload still completes normally.
                    localDbOperations.resetLocalDb(_dbContext);

                    await _dashboard.addLog("All requests and pulled data have been cleared. Reconfiguration in progress...");
                }
                catch (Exception resetEx)
                {
                    await _dashboard.addLog("Error while resetting the database.");
                }
            }
            else
            {
                await _dashboard.addLog("Reconfiguration canceled by the user.");
            }
        }


        private async Task proceedWithDialogueBox(int currentHistoDataNo, int currentRequestNo)
        {
            // The default button is No, so pressing Enter replaces the existing data rather than
            // keeping it.
            ContentDialog dialog = new ContentDialog
            {
                Title = "Database Contains Existing Instruments",
                Content = $"There are {currentHistoDataNo} HistoData and {currentRequestNo} Requests in the database. Do you want to keep them?",
                PrimaryButtonText = "Yes",
                SecondaryButtonText = "No",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Secondary,
                XamlRoot = _dashboard.Content.XamlRoot
            };

            try
            {
                ContentDialogResult result = await dialog.ShowAsync();

                // Yes keeps existing rows and adds the new requests; No passes false, so
                // proceedWithUploadAsync clears both tables before adding.
                if (result == ContentDialogResult.Primary)
                {
                    await proceedWithUploadAsync(true);
                }
                else if (result == ContentDialogResult.Secondary)
                {
                    await proceedWithUploadAsync(false);
                }
                else
                {
                    // Cancel or Escape: nothing is picked, uploaded or deleted.
                    await _dashboard.addLog("Upload operation canceled by the user.");
                }
            }
            catch (Exception ex)
            {
                // Logged, and rethrown after the configured pause, which does not hold the UI
                // thread, so upload offers its reset dialog.
                MsgLogger.WriteLine(ex.ToString());
                await Task.Delay(Settings.Setting.sleepSecInExceptions * 1000);
                throw;
            }
        }

        private async Task proceedWithUploadAsync(bool keepExisting)
        {
            try
            {
                FileOpenPicker fileOpenPicker = new FileOpenPicker
                {
                    ViewMode = PickerViewMode.Thumbnail,
                    FileTypeFilter = { ".csv", ".xlsx" }
                };

                // A desktop WinUI window has no core window, so the picker must be bound to the
                // dashboard's window handle before it can be shown.
                var hwnd = WindowNative.GetWindowHandle(_dashboard);
                InitializeWithWindow.Initialize(fileOpenPicker, hwnd);

                var file = await fileOpenPicker.PickSingleFileAsync();

                // PickSingleFileAsync returns null when the user dismisses the picker, which leads
                // to the 'file not found' branch.
                var newPath = file?.Path;
                if (newPath != null)
                {
                    // Reading the chosen file is left to uploadAsync; the list it returns is what
                    // gets stored below, and an exception from it skips every later step.
                    List<RequestAndStatistics> requests = await RALRENOR.ApiCallers.UploadApi.uploadAsync(newPath, _dashboard);

                    if (!keepExisting && requests.Count > 0)
                    {
                        // These bulk deletes run at once in the database, bypassing the change
                        // tracker, only once the chosen file has given requests, so a cancelled
                        // picker or a file that fails to parse leaves both tables as they were.
                        await _dbContext.HistoData.ExecuteDeleteAsync();
                        await _dbContext.RequestAndStatistics.ExecuteDeleteAsync();
                    }

                    // Requests go into this context only when the local database is in use;
                    // AddRangeAsync only tracks them, and SaveChanges writes them in one call.
                    if (Settings.Setting.useLocalDb)
                    {
                        await _dbContext.RequestAndStatistics.AddRangeAsync(requests);
                        _dbContext.SaveChanges();
                    }

                    await _dashboard.addLog("Requests added to the database successfully.");
                }
                else
                {
                    await _dashboard.addLog("file not found");
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

    }
}
