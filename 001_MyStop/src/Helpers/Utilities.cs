using MyStop.Interfaces;
using MyStop.Resources.dic;
using MyStop.Views;

namespace MyStop.Helpers
{
    public static class Utilities
    {
        /// <summary>
        /// Tells the user when the phone has no connection, and returns whether it has one.
        /// </summary>
        public static async Task<bool> CheckInternet()
        {
            if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            {
                return true;
            }

            await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.NoConnectionDialogTitle, AppResources.NoNetworkConnection, AppResources.OK);
            return false;
        }

        /// <summary>
        /// The district picker until a district is chosen, the tabs when the stored login is
        /// still accepted, otherwise the login page.
        /// </summary>
        public static async Task<Page> GetLandingPage()
        {
            if (string.IsNullOrEmpty(AppSettings.ApiUrl))
            {
                return new SchoolPickerPage();
            }

            if (!string.IsNullOrEmpty(AppSettings.LoginID) && !string.IsNullOrEmpty(AppSettings.Password) &&
                await ServiceHelper.GetService<IDataHelper>().CanAutoLoginAsync(AppSettings.LoginID, AppSettings.Password))
            {
                return App.CurrentApp.GetShell();
            }

            return new LoginPage();
        }

        /// <summary>
        /// Logs in again with the stored login once the phone is back online.
        /// </summary>
        public static async Task RefreshAfterInternetAvailable()
        {
            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {
                return;
            }

            Globals.CheckInternetLogin = false;
            await ServiceHelper.GetService<IDataHelper>().CanAutoLoginAsync(AppSettings.LoginID, AppSettings.Password);
        }

        /// <summary>
        /// Hands the district serial to the platform, which registers the device for pushes.
        /// </summary>
        public static void RegisterForPushNotification()
        {
            ServiceHelper.GetService<IPushNotificationManager>()?.RegisterForNotifications(AppSettings.Serial);
        }
    }
}
