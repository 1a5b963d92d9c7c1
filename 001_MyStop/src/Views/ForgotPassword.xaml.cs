using System.Net;
using System.Net.Http;
using Microsoft.Maui.Networking;
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.Messaging;
using MyStop.Interfaces;
using MyStop.Models;
using MyStop.Services;
using MyStop.Helpers;
using Sentry;
using AppResources = MyStop.Resources.dic.AppResources;

namespace MyStop.Views;

/// <summary>
/// Represents the ForgotPassword page which allows users to reset their password.
/// </summary>
public partial class ForgotPassword : ContentPage
{
    /// <summary>
    /// Read once when the page is built; if both contact fields are empty, the constructor hides
    /// the district contact link.
    /// </summary>
    private readonly string _strEmailAddress = Globals.DistrictEmail; 
    private readonly string _strPhoneNumber = Globals.DistrictPhoneNumber; 
    
    /// <summary>
    /// Constructor that initializes the ForgotPassword page.
    /// </summary>
    public ForgotPassword()
    {
        InitializeComponent();
        
        // The link stays visible while either an email address or a phone number is set.
        if (string.IsNullOrEmpty(_strEmailAddress) && string.IsNullOrEmpty(_strPhoneNumber))
        {
            lblContactSchoolDitrict.IsVisible = false;
        }
    }

    /// <summary>
    /// Event handler for the Cancel button click event. Pops the modal page.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">The event arguments.</param>
    private async void BtnCancel_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// Event handler for the ContactSchoolDitrict button tapped event. Pushes the ContactSchoolDistrict page modally.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">The event arguments.</param>
    private async void ContactSchoolDitrict_Tapped(object sender, TappedEventArgs e)
    {
        await Navigation.PushModalAsync(new ContactSchoolDistrict());
    }

    /// <summary>
    /// Event handler for the ForgetUsername button tapped event. Pushes the ForgotUserName page modally.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">The event arguments.</param>
    private async void ForgetUsername_Tapped(object sender, TappedEventArgs e)
    {
        await Navigation.PushModalAsync(new ForgotUserName());
    }
        
    /// <summary>
    /// Event handler for the OK button click event. Verifies forgot password information.
    /// </summary>
    /// <param name="sender">The object that raised the event.</param>
    /// <param name="e">The event arguments.</param>
    private async void BtnOK_Clicked(object sender, EventArgs e)
    {
        if (!await Utilities.CheckInternet())
        {
            return;
        }

        try
        {
            // Checks if a password sent error message should be shown.
            bool showFailedPasswordMessage = true;

            // Determines current internet availability status.
            NetworkAccess accessType = Connectivity.Current.NetworkAccess;

            // Checks if the email address or username is null.
            if (string.IsNullOrEmpty(entEmailAddress.Text) || string.IsNullOrEmpty(entUsername.Text))
            {
                await ServiceHelper.GetService<IAlertService>()
                    .ShowAlertAsync(AppResources.MyStop, 
                        AppResources.UsernameEmailRequired,
                        AppResources.OK);

                return;
            }

            // Checks if internet is available.
            if (accessType != NetworkAccess.Internet)
            {
                await ServiceHelper.GetService<IAlertService>()
                    .ShowAlertAsync(AppResources.MyStop, 
                        AppResources.NoNetworkConnection, 
                        AppResources.OK);
                return;
            }
                
            // The busy indicator is hidden after a normal return, and by the catch block if the
            // request throws.
            BusyIndicator.Show(BusyIndicator.ProcessingData, false);
                
            // For dependency injection.
            IDataHelper? dh = ServiceHelper.GetService<IDataHelper>();
                
            // Forgot password through DataHelper.
            HttpResponseMessage forgotResult = await dh.VerifyForgotPasswordInfo(entUsername.Text, entEmailAddress.Text);
                
            BusyIndicator.Hide();
                
            // If API responds with 200 OK.
            if (forgotResult.StatusCode == HttpStatusCode.OK)
            {
                if (forgotResult.Content != null)
                {
                    // .Result blocks the UI thread until the body has been read. The same applies
                    // to the other .Result calls below.
                    string resultString = forgotResult.Content.ReadAsStringAsync().Result;

                    // The server answers 200 OK with a code in the body: "1" means the password
                    // was sent, "-2" a locked account, "-3" a refused release. Any other body
                    // falls through to the generic failure alert below.
                    if (resultString == "1")
                    {
                        showFailedPasswordMessage = false;
                        await ServiceHelper.GetService<IAlertService>()
                            .ShowAlertAsync(AppResources.MyStop,
                                AppResources.PasswordSentSuccess,
                                AppResources.OK);
                    }
                    else if (resultString == "-2")
                    {
                        showFailedPasswordMessage = false;
                        // A signed-in user gets the locked-account message through the messenger
                        // and this page closes. Otherwise the alert is shown here, since no page
                        // behind it is listening.
                        if (App.user is { IsLoggedIn: true })
                        {
                            WeakReferenceMessenger.Default.Send(new MessagingHelper.DisplayLoginLockedMessage(""));
                            await Navigation.PopModalAsync();
                        }
                        else
                        {
                            await ServiceHelper.GetService<IAlertService>()
                                .ShowAlertAsync(AppResources.MyStop,
                                    AppResources.UserAccountLocked,
                                    AppResources.OK);
                        }

                    }
                    else if (resultString == "-3")
                    {
                        showFailedPasswordMessage = false;
                        await ServiceHelper.GetService<IAlertService>()
                            .ShowAlertAsync(AppResources.MyStop, 
                            AppResources.PasswordCantReleased, 
                            AppResources.OK);
                    }
                }
            }
            else if (forgotResult.StatusCode == HttpStatusCode.NotFound)
            {
                // httpGetClient for serial number assigned URL
                string relativeUrl = "ClientListAdmin/getclientbyserialnumber/" + AppSettings.Serial;

                // A 404 means the current server does not know this user. The client record for
                // this device's serial number gives the district server to retry against.
                HttpResponseMessage response = await MyStopHttpClient.Azure.GetAsync(relativeUrl);

                if (response.IsSuccessStatusCode)
                {
                    Client? item = JsonConvert.DeserializeObject<Client>(await response.Content.ReadAsStringAsync());

                    // If the record is null or the request fails, nothing changes and the generic
                    // failure alert is shown.
                    if (item != null)
                    {
                        // flag to indicate subsequent requests don't have to go through SchoolDistrict.
                        AppSettings.IsSchoolDistrictFound = true;

                        // checks for url change
                        if (AppSettings.ApiUrl != item.ServiceUrl)
                        {
                            // Makes new url the base_url
                            AppSettings.ApiUrl = item.ServiceUrl;

                            BusyIndicator.Show(BusyIndicator.ProcessingData, false);

                            // Resend forgot password request to API through DataHelper.
                            HttpResponseMessage forgotRetry = await dh.VerifyForgotPasswordInfo(entUsername.Text, entEmailAddress.Text);

                            BusyIndicator.Hide();

                            // Only "1" counts on the retry. Any other answer, including "-2" or
                            // "-3", ends in the generic failure alert.
                            if (forgotRetry.Content != null)
                            {
                                string resultString = forgotRetry.Content.ReadAsStringAsync().Result;

                                if (resultString == "1")
                                {
                                    showFailedPasswordMessage = false;
                                    await ServiceHelper.GetService<IAlertService>()
                                        .ShowAlertAsync(AppResources.MyStop,
                                            AppResources.PasswordSentSuccess,
                                            AppResources.OK);
                                }
                            }
                        }
                    }
                }
            }

            // Shown for non-200/404 statuses, empty content, and unknown result codes.
            if (showFailedPasswordMessage)
            {
                await ServiceHelper.GetService<IAlertService>()
                    .ShowAlertAsync(AppResources.MyStop, 
                        AppResources.CantProvidePassword,
                        AppResources.OK);
            }
        }
        catch (Exception ex)
        {
            // Errors are reported to Sentry, and the user sees the generic failure alert.
            SentrySdk.CaptureException(ex);
            BusyIndicator.Hide();
            await ServiceHelper.GetService<IAlertService>()
                .ShowAlertAsync(AppResources.MyStop,
                    AppResources.CantProvidePassword,
                    AppResources.OK);
        }
    }
}
