/*
 * Drives the sign-in window. The constructor sizes the window, and two tap handlers open account
 * web pages in the system's default handler. The login button checks both fields, awaits
 * `AuthApi.login` and, on success, opens a `Dashboard`, fills its email box from local settings
 * and closes this window; on failure it shows a message in `txtMsg`.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Windows.Storage;
using WinRT.Interop;
using System.Text.Json;
using System;
using Microsoft.UI.Xaml.Input;

namespace RALRENOR
{
    public sealed partial class Login : Window
    {
        public Login()
        {
            this.InitializeComponent();
			SetWindowSize(700, 500);
        }
		
		/// <summary>
		/// Goes from the window's native handle to its window id and then to its `AppWindow`, which
		/// does the resizing. If no `AppWindow` is found, the size stays unchanged.
		/// </summary>
		private void SetWindowSize(int width, int height)
        {
            var hWnd = WindowNative.GetWindowHandle(this);
            var windowId = Win32Interop.GetWindowIdFromWindow(hWnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            if (appWindow != null)
            {
                appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
            }
        }
		/// <summary>
		/// `UseShellExecute` has to be true for `Process.Start` to open a URL instead of looking
		/// for an executable.
		/// </summary>
		private void ResetPassword_Tapped(object sender, TappedRoutedEventArgs e)
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
			{
				FileName = "https://portal.example/Identity/Account/ForgotPassword", // URL to open
				UseShellExecute = true
			});
		}
		private void Register_Tapped(object sender, TappedRoutedEventArgs e)
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
			{
				FileName = "https://portal.example/Identity/Account/Register", // URL to open
				UseShellExecute = true
			});
		}
        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            var username = txtUsername.Text;
			var password = txtPassword.Password;

            // Input that is empty or only whitespace stops here, before any call to the auth API.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                txtMsg.Text = "Please enter both username and password.";
                return;
            }

            bool isLoggedIn = await ApiCallers.AuthApi.login(username, password);
            if (isLoggedIn)
            {
                // Navigate to the main window
                var mainWindow = new Dashboard();
                mainWindow.Activate();
                // This reads the `userName` entry, so it fails if that entry is absent after a
                // successful login.
                mainWindow.txtUserEmail.Text = Windows.Storage.ApplicationData.Current.LocalSettings.Values["userName"].ToString();
                this.Close(); // Close the login window
            }
            else
            {
                ShowError("Invalid Credentials");
            }
        }

        /// <summary>
        /// Uses the same `txtMsg` label as the validation message, so a new message replaces the
        /// previous one.
        /// </summary>
        private void ShowError(string message)
        {
            txtMsg.Text = message;
        }
    }
}
