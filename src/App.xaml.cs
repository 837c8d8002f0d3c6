using Microsoft.UI.Xaml;
using RALRENOR.ApiCallers;

namespace RALRENOR
{
    public partial class App : Application
    {
        private Window window;

        public App()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Opens the Dashboard when the stored session is still valid, else the Login window.
        /// </summary>
        protected override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            if (await AuthApi.IsUserLoggedInAsync())
            {
                window = new Dashboard();
            }
            else
            {
                window = new Login();
            }
            window.Activate();
        }
    }
}
