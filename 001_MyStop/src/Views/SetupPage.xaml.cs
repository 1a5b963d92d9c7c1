/*
 * Settings page that shows the user's push-notification switches, account links and server and app
 * version text, and reloads setup data each time it appears. OnAppearing fetches the latest setup
 * data and branches on the HTTP status: OK redraws the controls, NotFound looks up the district by
 * serial number and retries against its service URL after a fresh login, Unauthorized logs in
 * again, and any other status is shown in an alert. Both switch handlers copy the switch state
 * into the matching entry of App.user.Notifications, then post the whole list through
 * SaveNotificationSubscription. Save failures travel as ErrorSaving messages to the handler that
 * OnAppearing registers and OnDisappearing removes.
 */
using CommunityToolkit.Mvvm.Messaging;
using MyStop.Helpers;
using MyStop.Interfaces;
using MyStop.Models;
using MyStop.Services;
using Newtonsoft.Json;
using Sentry;
using static MyStop.Helpers.MessagingHelper;

namespace MyStop.Views
{

    public partial class SetupPage : ContentPage
    {

        public SetupPage()
        {
            InitializeComponent();

            // Draws the switches from whatever App.user already holds, before OnAppearing fetches
            // fresh setup data; with no user it does nothing.
            SetNotificationContols();

            // The change-password and edit-email links stay visible only when
            // Versioning.IsNewerThan reports true for V20160841.
            if (!Versioning.IsNewerThan(Versioning.V20160841))
            {
                lblChangePassword.IsVisible = false;
                lblAddEditEmail.IsVisible = false;
            }
        }

        private void DisplayVersionInfo()
        {
            // Without a service version nothing is written, so the app version label is left
            // unchanged too.
            if (string.IsNullOrEmpty(AppSettings.ServiceVersion))
                return;

            lblServerVersion!.Text = "Srv Version: " + AppSettings.ServiceVersion;
            // The semantic description is what screen readers announce, so it is kept in step with
            // the visible text.
            lblServerVersion.SetValue(SemanticProperties.DescriptionProperty, "Service version is " + AppSettings.ServiceVersion);
            var avs = GetAppVersion();
            lblAppVersion!.Text = "App Version: " + avs;
            lblAppVersion.SetValue(SemanticProperties.DescriptionProperty, "App version is " + avs);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // A failed save of the notification settings is told while the page is shown.
            if (!WeakReferenceMessenger.Default.IsRegistered<ErrorSaving>(string.Empty))
            {
                // The IsRegistered guard avoids a second Register call for the same message type
                // and token, which the messenger rejects. The handler shows the message text in an
                // alert.
                WeakReferenceMessenger.Default.Register<ErrorSaving>(string.Empty, async (r, m) =>
                    await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(MyStop.Resources.dic.AppResources.MyStop, m.Value, MyStop.Resources.dic.AppResources.OK));
            }

            // With no connection the method stops before the version labels or the busy indicator
            // are touched.
            if (await Utilities.CheckInternet() == false)
                return;
            try
            {
                // Version labels are drawn once from the stored settings before the request, and
                // again after an OK response.
                DisplayVersionInfo();
                var dataHelper = ServiceHelper.GetService<IDataHelper>();
                BusyIndicator.Show(BusyIndicator.SetupData);
                var response = await dataHelper.GetLatestSetupData();
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    SetNotificationContols();
                    DisplayVersionInfo();
                    App.CurrentApp.IsSetupLoaded = true;
                    // After a successful load the busy indicator stays up for 800 ms before it is
                    // hidden.
                    await Task.Delay(800);
                    BusyIndicator.Hide();
                }

                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound) // could not find school district for the serial number passed in
                {
                    BusyIndicator.Hide();

                    var msg = string.Empty;

                    // The client record is fetched by AppSettings.Serial through
                    // MyStopHttpClient.Azure rather than through dataHelper.
                    string url = "ClientListAdmin/getclientbyserialnumber/" + AppSettings.Serial;
                    HttpResponseMessage result = await MyStopHttpClient.Azure.GetAsync(url);
                    if (!result.IsSuccessStatusCode)
                    {
                        await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(MyStop.Resources.dic.AppResources.MyStop,
                            result.ReasonPhrase ?? "Internal server error", MyStop.Resources.dic.AppResources.OK);
                        return;
                    }
                    var json = result.Content.ReadAsStringAsync().Result;
                    // If deserialization yields null, the else branch below logs the user out.
                    var district = JsonConvert.DeserializeObject<Client>(json);
                    if (district != null)
                    {
                        // This flag is set before the URL comparison, so it stays true even when
                        // the branch then gives up.
                        AppSettings.IsSchoolDistrictFound = true;
                        // If the district's service URL is the one already in use, a retry would
                        // call the same server that just answered NotFound, so the page alerts and
                        // stops.
                        if(AppSettings.ApiUrl == district.ServiceUrl)
                        {
                            await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(MyStop.Resources.dic.AppResources.MyStop,
                                "Unable to get settings data", MyStop.Resources.dic.AppResources.OK);
                            return;
                        }
                        // The new URL is stored before the login attempt and stays stored whether
                        // or not that login succeeds.
                        AppSettings.ApiUrl = district.ServiceUrl;

                        // Stored credentials are used to log in again. On failure the user is
                        // marked logged out and App.Logout runs.
                        if (!(await dataHelper.CanAutoLoginAsync(AppSettings.LoginID, AppSettings.Password)))
                        {
                            if (App.user != null)
                            {
                                App.user.IsLoggedIn = false;
                                App.user.ErrorMessage = msg;
                            }
                            App.Logout();
                            return;
                        }
                        if (App.user != null)
                        {
                            App.user.ErrorMessage = string.Empty;
                            // this logs them in
                            App.user.IsLoggedIn = true;
                        }
                        BusyIndicator.Show(BusyIndicator.SetupData);
                        // Setup data is fetched once more. Any status other than OK leaves the
                        // controls and IsSetupLoaded untouched and shows no alert.
                        if ((await dataHelper.GetLatestSetupData()).StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            SetNotificationContols();
                            DisplayVersionInfo();
                            App.CurrentApp.IsSetupLoaded = true;
                        }
                        BusyIndicator.Hide();
                    }
                    else
                    {
                        App.Logout();
                    }

                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) // auth token expired, try to login again
                {
                    dataHelper = ServiceHelper.GetService<IDataHelper>();
                    
                    BusyIndicator.Hide();

                    // Unlike the NotFound branch, a successful re-login here does not fetch setup
                    // data again. IsSetupLoaded is set and the controls are redrawn from the
                    // current App.user.
                    if (!(await dataHelper.CanAutoLoginAsync(AppSettings.LoginID, AppSettings.Password)))
                    {
                        if (App.user != null)
                        {
                            App.user.IsLoggedIn = false;
                        }
                        App.Logout();
                    }
                    else
                    {
                        if (App.user != null)
                        {
                            App.user.ErrorMessage = string.Empty;
                            // this logs them in
                            App.user.IsLoggedIn = true;
                        }
                        SetNotificationContols();
                        DisplayVersionInfo();
                        App.CurrentApp.IsSetupLoaded = true;
                    }
                }
                else
                {
                    BusyIndicator.Hide();
                    // Any other status shows the response's reason phrase, or a fixed text when
                    // the phrase is null.
                    await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(MyStop.Resources.dic.AppResources.MyStop,
                        response.ReasonPhrase ?? "Internal server error", MyStop.Resources.dic.AppResources.OK);
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the load goes to Sentry, and only the busy indicator is
                // cleared; the user sees no alert.
                SentrySdk.CaptureException(ex);
                BusyIndicator.Hide();
            }
        }

        protected override void OnDisappearing()
        {
            // This pairs with the registration in OnAppearing. Save errors raised while the page
            // is hidden find no handler and are not shown.
            WeakReferenceMessenger.Default.Unregister<ErrorSaving>(string.Empty);
            base.OnDisappearing();
        }

        async private void ChangePassword_Tapped(object sender, TappedEventArgs e)
        {
            await Navigation.PushModalAsync(new ChangePasswordPage());
        }

        async private void AddEditEmail_Tapped(object sender, TappedEventArgs e)
        {
            await Navigation.PushModalAsync(new ChangeEmailPage());
        }

        private void BtnLogout_Clicked(object sender, EventArgs e)
        {

            App.Logout();
        }

        private void SwtDelayedBus_Toggled(object sender, ToggledEventArgs e)
        {
            if (App.user != null)
            {
                if (App.user.Notifications.Any(o => o.NotificationTypeCode == (int)PushNotification.NotificationType.BusDelayed))
                {
                    // Only an existing delayed-bus entry is updated. The save below still runs even
                    // when there is no such entry or no user, and it sends whatever list exists,
                    // which may be empty.
                    App.user.Notifications.First(o => o.NotificationTypeCode == (int)PushNotification.NotificationType.BusDelayed).Value = swtDelayedBus.IsToggled;
                }
            }
            SaveNotificationSubscription();
        }

        private void SwtStudentScan_Toggled(object sender, ToggledEventArgs e)
        {
            if (App.user != null)
            {
                // Same rule as the delayed-bus handler: only an existing StudentScan entry is
                // updated, and the save always follows.
                if (App.user.Notifications.Any(o => o.NotificationTypeCode == (int)PushNotification.NotificationType.StudentScan))
                {
                    App.user.Notifications.First(o => o.NotificationTypeCode == (int)PushNotification.NotificationType.StudentScan).Value = swtStudentScan.IsToggled;
                }
            }

            SaveNotificationSubscription();
        }

        /// <summary>
        /// Because the method is async void, callers do not wait for it and each toggle starts its
        /// own request. The list is rebuilt from every entry in App.user.Notifications, not only
        /// the one that changed, and each item is tagged with this device's id.
        /// </summary>
        async private void SaveNotificationSubscription()
        {
            var notificationSettings = new List<NotificationData>();
            var deviceInfo = new MyDeviceInfo();
            try
            {
                if (App.user != null)
                {
                    foreach (var row in App.user.Notifications)
                    {
                        var item = new NotificationData()
                        {
                            DeviceId = deviceInfo.Id,
                            IsNotificationEnabled = row.Value,
                            NotificationTypeCode = row.NotificationTypeCode
                        };
                        notificationSettings.Add(item);
                    }
                }
                // The blocking HUD stays up for the length of the request.
                BusyIndicator.Show(string.Empty, Globals.BlockHUD);
                var _dataHelper = ServiceHelper.GetService<IDataHelper>();
                HttpResponseMessage response = await _dataHelper.SaveNotificationSettings(notificationSettings);
                BusyIndicator.Hide();
                // A non-OK reply is reported through the messenger instead of a direct alert, so
                // it only reaches the handler registered in OnAppearing.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    WeakReferenceMessenger.Default.Send(new ErrorSaving(response.ReasonPhrase ?? string.Empty));
                }
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                BusyIndicator.Hide();
                // A thrown exception sends a fixed message in place of a reason phrase.
                WeakReferenceMessenger.Default.Send(new ErrorSaving("Unable to save the notification settings."));
            }
        }

        private string GetAppVersion()
        {
            // getting crazy version numbers like 20161.0.3/20151
            // VersionString: 3.1.3 
            // BuildString: 20155.0.3 (Android) and 3.0.3.0(iOs)
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                // On Android, VersionString is returned as is; only other platforms parse
                // BuildString.
                return AppInfo.VersionString;
            }

            try
            {
                string[] aVersion = AppInfo.BuildString.Split('.'); // 3.3.0.0 (minor can exceed 9)
                string sVersion = string.Empty;
                // The first dot-separated part is read as major digits, a 0 separator, then minor
                // digits. For BuildString 3012.0.5, the part 3012 gives major 3 (the text before
                // the first 0) and minor 12 (the text after it), and part three gives patch 5, so
                // the result is 3.12.5.
                sVersion += aVersion[0].Split('0')[0] + "."; // major version
                // When the first part has no 0, IndexOf returns -1 and the slice starts at 0, so
                // the whole part is used as the minor version too.
                sVersion += aVersion[0][(aVersion[0].IndexOf('0') + 1)..] + "."; // minor version
                // With fewer than three parts, the string ends with a trailing dot and has no
                // patch number.
                if (aVersion.Length > 2)
                    sVersion += aVersion[2]; // patch number
                return sVersion;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                return "Undefined";
            }
        }

        private void SetNotificationContols()
        {
            if (App.user == null)
                return;

            // An empty list hides both rows and their borders and shows the not-enabled label
            // instead.
            if (App.user.Notifications.Count == 0)
            {
                lblDelayedBus.IsVisible = false;
                swtDelayedBus.IsVisible = false;
                border1.IsVisible = false;
                lblNotificationNotEnabled.IsVisible = true;
                lblStudentScan.IsVisible = false;
                swtStudentScan.IsVisible = false;
                border2.IsVisible = false;
            }
            else
            {
                // Each row is shown only when its entry exists. A row missing from a non-empty
                // list is not hidden here, so it keeps its earlier visibility.
                if (App.user.Notifications.Any(o => o.NotificationTypeCode == (int)PushNotification.NotificationType.StudentScan))
                {
                    lblStudentScan.IsVisible = true;
                    swtStudentScan.IsVisible = true;
                    border2.IsVisible = true;
                    // Setting IsToggled raises the switch's Toggled event when the value changes,
                    // so any Toggled handler on the switch runs as well.
                    swtStudentScan.IsToggled = App.user.Notifications.First(o => o.NotificationTypeCode == (int)PushNotification.NotificationType.StudentScan).Value;
                }
                if (App.user.Notifications.Any(o => o.NotificationTypeCode == (int)PushNotification.NotificationType.BusDelayed))
                {
                    lblDelayedBus.IsVisible = true;
                    swtDelayedBus.IsVisible = true;
                    border1.IsVisible = true;
                    swtDelayedBus.IsToggled = App.user.Notifications.First(o => o.NotificationTypeCode == (int)PushNotification.NotificationType.BusDelayed).Value;
                }

                lblNotificationNotEnabled.IsVisible = false;

            }
        }

    }
}
