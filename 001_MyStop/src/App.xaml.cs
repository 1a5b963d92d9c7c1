using CommunityToolkit.Mvvm.Messaging;
using MyStop.Helpers;
using MyStop.Models;
#if ANDROID
using Android.Content;
#endif

namespace MyStop
{
    public partial class App : Microsoft.Maui.Controls.Application, IRecipient<RequestPermissionsMessage>
    {
        public static User user { get; set; }
        public static System.Collections.ObjectModel.ObservableCollection<Client> Clients { get; private set; }

        public Client CurrentClient;

        public GeolocatorViewModel geolocatorViewModel;
        public ClientViewModel clientViewModel;

        public string SchoolPickerBtnText = string.Empty;
        public string SchoolPickerLblText = string.Empty;
        public string AzureBaseUrl = "https://clientlist-api.example/api/";
        public string OnResumeMessage = string.Empty;
        public string OnAutoLoginMessage = string.Empty;

        public bool IsForeground;
        public bool IsMapPageInFocus;
        public DateTime LastRefreshDate;
        public bool IsRouteReloaded;
        public bool IsSetupLoaded;
        public bool CanLoginOnResume;
        public int Counter;

        public Page CurrentPageInFocus;
        public Student CurrentSelectedStudent;
        public List<BusData> BusData;
        public string CurrentSelectedVehicleId = string.Empty;

        public App()
        {
            InitializeComponent();

            Microsoft.Maui.Controls.Application.Current.UserAppTheme = AppTheme.Light;

            geolocatorViewModel = new GeolocatorViewModel();
            clientViewModel = new ClientViewModel();
            Clients = new System.Collections.ObjectModel.ObservableCollection<Client>();

            Init();
            // Register this App instance to receive permission requests
            WeakReferenceMessenger.Default.Register<RequestPermissionsMessage>(this);
            MainPage = new Views.LoadingPage();
        }

        public void Init()
        {
            if (user == null)
            {
                user = new User() { IsLoggedIn = false };
            }

            if (!geolocatorViewModel.HasPosition)
            {
                if (geolocatorViewModel.GetPositionCommand.CanExecute(null))
                {
                    geolocatorViewModel.GetPositionCommand.Execute(null);
                }
            }
        }

        public static App CurrentApp => Microsoft.Maui.Controls.Application.Current as App ?? GetNewAppJustToShutupTheCompiler();

        private static App GetNewAppJustToShutupTheCompiler() => new App();

        public static void Logout()
        {
            AppSettings.LoginID = string.Empty;
            AppSettings.LoginGuid = string.Empty;
            AppSettings.Password = string.Empty;
            AppSettings.IsSchoolDistrictFound = false;

            if (user != null)
            {
                user.IsLoggedIn = false;
                user.Students.Clear();
                user.userid = string.Empty;
                user.SelectedStudent = null;
            }

            if (CurrentApp != null)
            {
                CurrentApp.BusData = null;
                CurrentApp.CurrentSelectedStudent = null;
                CurrentApp.CurrentSelectedVehicleId = string.Empty;
                CurrentApp.IsMapPageInFocus = false;
            }

            if (Microsoft.Maui.Controls.Application.Current != null)
                Microsoft.Maui.Controls.Application.Current.MainPage = new Views.LoginPage();
        }

        protected override void OnStart()
        {
            IsForeground = true;

            // Ensure Preferences flags are clean on startup to avoid stale background timer disablement
            if (Microsoft.Maui.Storage.Preferences.ContainsKey("istimerOFF")) Microsoft.Maui.Storage.Preferences.Remove("istimerOFF");
            if (Microsoft.Maui.Storage.Preferences.ContainsKey("needReAuthentication")) Microsoft.Maui.Storage.Preferences.Remove("needReAuthentication");
            if (Microsoft.Maui.Storage.Preferences.ContainsKey("isResuming")) Microsoft.Maui.Storage.Preferences.Remove("isResuming");

            base.OnStart();
        }

        protected override void OnSleep()
        {
            AppSettings.AppSleepDateTime = DateTime.Now;
            if (user != null) user.ErrorMessage = string.Empty;
            IsForeground = false;
            Microsoft.Maui.Storage.Preferences.Set("istimerOFF", true);
            Microsoft.Maui.Storage.Preferences.Set("needReAuthentication", false);
            Microsoft.Maui.Storage.Preferences.Set("isResuming", true);
            base.OnSleep();
        }

        protected override async void OnResume()
        {
            try
            {
                AppSettings.AppResumeDateTime = DateTime.Now;
                if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("isResuming") && Convert.ToBoolean(Microsoft.Maui.Storage.Preferences.Get("isResuming", false)))
                {
                    // reset isResuming so we don't get into an infinite loop
                    Microsoft.Maui.Storage.Preferences.Set("isResuming", false);

                    IsForeground = true;
                    Microsoft.Maui.Storage.Preferences.Set("istimerOFF", false);
                    Microsoft.Maui.Storage.Preferences.Set("needReAuthentication", true);

                    if (LastRefreshDate.Date != DateTime.Now.Date)
                    {
                        LastRefreshDate = DateTime.Now.Date;
                        Utilities.RegisterForPushNotification();
                    }

                    // Optionally navigate to landing or map pages as needed
                    if (user != null && user.ParentRecord is null)
                    {
                        // We don't dispose currentpage so that
                        // start up of the app is faster
                        var landingPage = await Utilities.GetLandingPage();

                        if (MainPage != null &&
                            MainPage.GetType() != landingPage.GetType())
                        {
                            MainPage = landingPage;
                        }
                    }

                    if (this.IsMapPageInFocus && user != null && user.ParentRecord is not null)
                    {
                        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
                        {
                            Globals.ForceResetMapScale = true;
                        }

                        MainPage = GetShell();
                    }

                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new Helpers.MessagingHelper.AppResumed(""));
                }

                base.OnResume();
            }
            catch (Exception ex)
            {
                Sentry.SentrySdk.CaptureException(ex, scope =>
                {
                    scope.Level = Sentry.SentryLevel.Warning;
                    scope.SetTag("OnResume", "N/A");
                });
            }
        }

        protected override void OnAppLinkRequestReceived(Uri uri)
        {
            var baseUrl = "ixrolia.garbero://" + AppName.ToLowerInvariant() + "/";

            if (uri.ToString().ToLowerInvariant().StartsWith(baseUrl, StringComparison.Ordinal))
            {
                Microsoft.Maui.Controls.Application.Current.MainPage = new Views.LoadingPage();
            }
            else
            {
                return;
            }

            base.OnAppLinkRequestReceived(uri);
        }

        // Recheck Android location permissions on startup and refresh flows.
        static void CheckAndroidPermissions()
        {
            if (Microsoft.Maui.Devices.DeviceInfo.Platform != Microsoft.Maui.Devices.DevicePlatform.Android)
                return;

            Task.Run(async () =>
            {
                await Task.Delay(100);
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    int attempts = 2;

                    while (attempts-- > 0)
                    {
                        try
                        {
                            if (App.CurrentApp?.geolocatorViewModel != null)
                            {
                                await App.CurrentApp.geolocatorViewModel.RequestPermissions();
                            }

                            // Safely exit after a successful run to skip the catch block 
                            attempts = 0;
                        }
                        catch (Exception ex)
                        {
                            if (attempts == 0)
                            {
                                Sentry.SentrySdk.CaptureException(ex, scope =>
                                {
                                    scope.Level = Sentry.SentryLevel.Warning;
                                    scope.SetTag("app", "requestpermissions");
                                });
                            }
                            else
                            {
                                // Wait 100 milliseconds before automatically re-trying
                                await Task.Delay(100);
                            }
                        }
                    }
                });
            });
        }
        // Receive the permission request message and perform the action on main thread.
        public void Receive(RequestPermissionsMessage message)
        {
            // avoid repeatedly running permission checks during the same app run
            if (!PermissionsRequestedForThisRun)
            {
                PermissionsRequestedForThisRun = true;
                CheckAndroidPermissions();
            }
        }
        bool PermissionsRequestedForThisRun;
        AppShell currentShell;

        public AppShell GetShell()
        {
            return currentShell ??= new AppShell();
        }

        private static readonly string AppName = "mystop";
    }
}
