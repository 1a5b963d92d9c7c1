/*
 * Drives the login screen: the constructor shows the district name, registers a single app-wide
 * handler that shows an account-locked alert, and colours the status bar. Each time the page
 * appears it refetches the service version and, from that, decides whether to fetch district
 * contact info and a password-retrieval flag that reveal optional labels, or shows a network or
 * service alert. A permission request message is sent afterwards in either case. Tapping login
 * checks that both fields are filled, tests the network and the host, then calls InitMyStopData
 * and reads the outcome from App.user. On success it saves the credentials, registers for push,
 * resets the map zoom and swaps MainPage for the shell.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Maui.Behaviors;
using MyStop.Helpers;
using MyStop.Interfaces;
using MyStop.Models;
using MyStop.Resources.dic;
using StatusBarBehavior = CommunityToolkit.Maui.Behaviors.StatusBarBehavior;

namespace MyStop.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LoginPage : ContentPage
{
    public LoginPage()
    {
        InitializeComponent();

        lblDistrictName.Text = AppSettings.SchoolDistrict;

        // The recipient is the empty-string instance, so every LoginPage shares one registration;
        // checking first stops a later page instance from registering the same recipient and
        // message type again, which the messenger rejects.
        if (!WeakReferenceMessenger.Default.IsRegistered<MessagingHelper.DisplayLoginLockedMessage>(string.Empty))
        {
            WeakReferenceMessenger.Default.Register<MessagingHelper.DisplayLoginLockedMessage>(string.Empty, async (r, m) =>
            {
                await Task.Delay(100);
                await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.UserAccountLockedMessage2, AppResources.OK);
            });
        }

        // The behavior is added only when a "Primary" resource exists, and the same colour is used
        // for light and dark themes; the cast expects that resource to be a Color.
        if (Application.Current.Resources.TryGetValue("Primary", out object priColr))
        {
            sb.SetAppThemeColor(StatusBarBehavior.StatusBarColorProperty, (Microsoft.Maui.Graphics.Color)priColr, (Microsoft.Maui.Graphics.Color)priColr);
            Behaviors.Add(sb);
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so sb already exists when the
    /// constructor adds it as a behavior.
    /// </summary>
    readonly StatusBarBehavior sb = new StatusBarBehavior();

    /// <summary>
    /// Both fields keep their values across appearances, so a value fetched earlier stays in effect
    /// if a later version check skips that fetch.
    /// </summary>
    private MyStop.Models.ContactInfoViewModel? contactInfoViewModel;
    private string strCanRetrivePassword = string.Empty;

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        BusyIndicator.Show(BusyIndicator.LoadingMessage, blockHUD: false);

        // reset for check verion again
        AppSettings.ServiceVersion = string.Empty;

        // ServiceVersion was just cleared, so an empty value after this call means the service
        // could not be reached during this appearance.
        IDataHelper dataHelper = ServiceHelper.GetService<IDataHelper>();
        await dataHelper.PopulateServiceVersion();

        if (!string.IsNullOrWhiteSpace(AppSettings.ServiceVersion))
        {
            if (Versioning.IsNewerThan(Versioning.V19))
            {
                contactInfoViewModel = await dataHelper.GetDistrictContactInfo();
            }

            if (Versioning.IsNewerThan(Versioning.V20160841))
            {
                strCanRetrivePassword = await dataHelper.GetPasswordRetrievalInfo();
            }

            // Either an email or a phone number is enough to show the label, and both values are
            // copied to Globals for the contact page.
            if (!string.IsNullOrWhiteSpace(contactInfoViewModel?.DistrictEmail) || !string.IsNullOrWhiteSpace(contactInfoViewModel?.DistrictPhoneNumber))
            {
                lblDistrictContactInfo.IsVisible = true;
                Globals.DistrictEmail = contactInfoViewModel?.DistrictEmail;
                Globals.DistrictPhoneNumber = contactInfoViewModel?.DistrictPhoneNumber;
            }

            // The flag must be exactly the string "1"; any other value, including the initial
            // empty string, leaves the label hidden.
            if (strCanRetrivePassword == "1")
            {
                lblForgotUserPwd.IsVisible = true;
            }

            BusyIndicator.Hide();
        }
        else
        {
            BusyIndicator.Hide();

            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {
                await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.NoNetworkConnection, AppResources.OK);
            }
            else
            {
                await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.UnableToConnectService, AppResources.OK);
            }

        }

        // Sent on both the success and the failure path, after any alert has been awaited.
        WeakReferenceMessenger.Default.Send(new RequestPermissionsMessage(true));
    }

    private async void DistrictContactInfo_Tapped(object sender, TappedEventArgs e) => await Navigation.PushModalAsync(new ContactSchoolDistrict());

    private async void NotYourSchool_Tapped(object sender, TappedEventArgs e) => await Navigation.PushModalAsync(new SchoolPickerPage());

    private async void ForgotUserPwd_Tapped(object sender, TappedEventArgs e) => await Navigation.PushModalAsync(new ForgotPassword());

    private async void BtnLogin_Clicked(object sender, EventArgs e)
    {
        // Validate entered username and password
        if (string.IsNullOrEmpty(entUsername.Text) || string.IsNullOrEmpty(entPassword.Text))
        {
            await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.LoginError1, AppResources.OK);
            return;
        }

        await RequestForLoginAsync();
    }

    private async Task RequestForLoginAsync()
    {
        BusyIndicator.Show(BusyIndicator.LoggingInMessage, blockHUD: false);

        try
        {
            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {
                BusyIndicator.Hide();
                await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.NoConnectionDialogTitle, AppResources.NoNetworkConnection, AppResources.OK);
                return;
            }

            IDataHelper dataHelper = ServiceHelper.GetService<IDataHelper>();

            if (dataHelper.CheckIfHostReachable())
            {
                await dataHelper.InitMyStopData(entUsername.Text, entPassword.Text);
            }
            else
            {
                BusyIndicator.Hide();
                await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.UnableToConnectService, AppResources.OK); ;
                return;
            }


            // A missing user counts as a failed login too.
            if (App.user?.IsLoggedIn != true)
            {
                // InitMyStopData returns nothing, so success is read from App.user: a null user or
                // an IsLoggedIn that is not true both end here, and the alert text is null when
                // the user is null.
                BusyIndicator.Hide();
                //display error message
                await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, App.user?.ErrorMessage, AppResources.OK);
                return;
            }

            // Credentials are saved only after a successful login, so a failed attempt leaves the
            // earlier stored values in place.
            AppSettings.LoginID = entUsername.Text;
            AppSettings.Password = entPassword.Text;
            AppSettings.LoginGuid = App.user?.ParentRecord?.LoginGUID ?? string.Empty;

            if (App.user != null)
            {
                App.user.ErrorMessage = string.Empty;
                App.user.IsLoggedIn = true;
                App.user.userid = AppSettings.LoginID;
            }
            else
            {
                App.user!.IsLoggedIn = false;
                App.user.userid = string.Empty;
            }

            //track the date we logged in.
            App.CurrentApp.LastRefreshDate = DateTime.Now.Date;

            Utilities.RegisterForPushNotification();

            // Sets a 500 m zoom and raises the flag so the map applies it on its next display.
            Globals.ResetMapScale = Microsoft.Maui.Maps.Distance.FromMeters(500);
            Globals.ForceResetMapScale = true;

            //Go to home screen
            Application.Current!.MainPage = (Application.Current! as App)!.GetShell();

            BusyIndicator.Hide();
        }
        catch (Exception ex)
        {
            // The exception is sent to Sentry and the busy indicator is closed, but no alert is
            // shown and the page stays on login.
            Sentry.SentrySdk.CaptureException(ex);
            BusyIndicator.Hide();
        }
    }
}
