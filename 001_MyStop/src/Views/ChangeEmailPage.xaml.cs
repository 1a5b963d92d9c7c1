/*
 * Lets the user view and change their stored email address. When the page appears it fills the
 * entry from the current user's parent record. OK checks connectivity, validates the text and
 * sends it through the data helper; the local record is updated only when the server answers with
 * the body "1". A 401 answer triggers one automatic re-login and retry. A 404 answer looks the
 * client up by serial number and, if its service URL has changed, switches to it, logs in again
 * and retries.
 */
using MyStop.Helpers;
using CommunityToolkit.Mvvm.Messaging;
using System.Text.RegularExpressions;
using Sentry;
using MyStop.Services;
using Newtonsoft.Json;
using MyStop.Interfaces;
using MyStop.Models;
using System.Net;
using MyStop.Resources.dic;

namespace MyStop.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ChangeEmailPage : ContentPage
{
    public ChangeEmailPage()
	{
		InitializeComponent();
	}

    protected override void OnAppearing()
    {
        // Either the user or the parent record can be null here, and then the entry keeps whatever
        // text it already had.
        if (App.user != null && App.user.ParentRecord != null)
        {
            entEmailAddress.Text = App.user.ParentRecord.ElinkUserEmail;
        }
        base.OnAppearing();
    }

    private async void BtnOK_Clicked(object sender, EventArgs e)
    {
        // With no internet the handler stops without validating or sending anything.
        if (!await Utilities.CheckInternet())
        {
            return;
        }

        IDataHelper dh = ServiceHelper.GetService<IDataHelper>();

        // An empty or whitespace-only entry is rejected here, before the regex runs, so IsValid
        // never receives a blank string.
        if (string.IsNullOrWhiteSpace(entEmailAddress.Text))
        {
            await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Email Address is a required field", AppResources.OK);
            return;
        }

        if (!IsValid(entEmailAddress.Text))
        {
            await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Please enter a valid email address", AppResources.OK);
            return;
        }

        BusyIndicator.Show(BusyIndicator.SavingEmail, false);
        // The login GUID from settings identifies the session; the returned status and body decide
        // every branch below.
        HttpResponseMessage response = await dh.UpdateEmail(entEmailAddress.Text, AppSettings.LoginGuid);
        BusyIndicator.Hide();

        if (response.StatusCode == HttpStatusCode.OK)
        {
            if (response.Content != null)
            {
                // The body "1" means the email was saved; reading Result waits synchronously for
                // the body. Any other body is treated as a locked login, which raises the
                // locked-login message and logs the user out.
                if (response.Content.ReadAsStringAsync().Result == "1")
                {
                    if (App.user != null && App.user.ParentRecord != null)
                    {
                        App.user.ParentRecord.ElinkUserEmail = entEmailAddress.Text;
                    }
                    await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.EmailSaved, AppResources.OK);
                }
                else
                {
                    WeakReferenceMessenger.Default.Send(new MessagingHelper.DisplayLoginLockedMessage(""));
                    App.Logout();
                }
            }
            // An OK answer ends the handler here, even when Content is null and no alert is shown.
            return;
        }

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Tries to sign in again with the stored login ID and password before retrying once.
            bool canAutoLogin = await dh.CanAutoLoginAsync(AppSettings.LoginID, AppSettings.Password);
            if (!canAutoLogin)
            {
                if (App.user != null) App.user.IsLoggedIn = false;
                await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.UnableAuthorize, AppResources.OK);
                // Failed re-authentication clears the logged-in flag, tells the user and logs out,
                // and the handler returns below without showing the generic alert.
                App.Logout();
            }
            else
            {
                if (App.user != null)
                {
                    App.user.ErrorMessage = string.Empty;
                    App.user.IsLoggedIn = true;
                }
                BusyIndicator.Show(BusyIndicator.SavingEmail, false);
                // The retry reads AppSettings.LoginGuid again rather than reusing the value sent
                // on the first attempt.
                response = await dh.UpdateEmail(entEmailAddress.Text, AppSettings.LoginGuid);
                BusyIndicator.Hide();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    if (response.Content != null)
                    {
                        if (response.Content.ReadAsStringAsync().Result == "1")
                        {
                            if (App.user != null && App.user.ParentRecord != null)
                            {
                                App.user.ParentRecord.ElinkUserEmail = entEmailAddress.Text;
                            }
                            await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.EmailSaved, AppResources.OK);
                        }
                        else
                        {
                            WeakReferenceMessenger.Default.Send(new MessagingHelper.DisplayLoginLockedMessage(""));
                            App.Logout();
                        }
                    }
                }
            }
            // A refused retry falls through to the alert below.
            if (!canAutoLogin || response.StatusCode == HttpStatusCode.OK)
            {
                return;
            }
        }

        // Without internet access a 404 skips the lookup and goes straight to the final alert with
        // the original reason phrase.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            {
                string url = $"ClientListAdmin/getclientbyserialnumber/{AppSettings.Serial}";
                // The path is relative to the Azure client, which is separate from the data
                // helper's API URL.
                HttpResponseMessage res = await MyStopHttpClient.Azure.GetAsync(url);

                if (res.IsSuccessStatusCode)
                {
                    Client client = JsonConvert.DeserializeObject<Client>(await res.Content.ReadAsStringAsync());
                    if (client != null)
                    {
                        // The flag is set whenever a client record comes back, even when its URL
                        // matches the current one.
                        AppSettings.IsSchoolDistrictFound = true;
                        // Only a changed service URL leads to a re-login and retry. An unchanged
                        // URL means the 404 was not caused by a move, so the final alert shows
                        // "Unable to save email".
                        if (AppSettings.ApiUrl != client.ServiceUrl)
                        {
                            AppSettings.ApiUrl = client.ServiceUrl;
                            bool canAutoLogin = await dh.CanAutoLoginAsync(AppSettings.LoginID, AppSettings.Password);
                            if (!canAutoLogin)
                            {
                                if (App.user != null) App.user.IsLoggedIn = false;
                                await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.UnableAuthorize, AppResources.OK);
                                App.Logout();
                            }
                            else
                            {
                                if (App.user != null)
                                {
                                    App.user.ErrorMessage = string.Empty;
                                    App.user.IsLoggedIn = true;
                                }
                                BusyIndicator.Show(BusyIndicator.SavingEmail, false);
                                HttpResponseMessage retry = await dh.UpdateEmail(entEmailAddress.Text, AppSettings.LoginGuid);
                                BusyIndicator.Hide();

                                // This retry's status code is not checked, only its body. A body
                                // other than "1" shows a plain failure alert instead of logging
                                // the user out as the earlier branches do.
                                if (retry.Content != null)
                                {
                                    if (retry.Content.ReadAsStringAsync().Result == "1")
                                    {
                                        if (App.user != null && App.user.ParentRecord != null)
                                        {
                                            App.user.ParentRecord.ElinkUserEmail = entEmailAddress.Text;
                                        }
                                        await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.EmailSaved, AppResources.OK);
                                    }
                                    else
                                    {
                                        await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Unable to save email", AppResources.OK);
                                    }
                                }
                            }
                            // Returns whether or not the re-login succeeded, so the final alert is
                            // skipped.
                            return;
                        }
                        else
                        {
                            // Status and reason are rewritten so the final alert shows "Unable to
                            // save email" instead of the server's 404 phrase.
                            response.StatusCode = HttpStatusCode.NotFound;
                            response.ReasonPhrase = "Unable to save email";
                        }
                    }
                    else
                    {
                        response.StatusCode = HttpStatusCode.NotFound;
                        response.ReasonPhrase = "Unable to save email";
                    }
                }
                else
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                    response.ReasonPhrase = "Unable to save email";
                }
            }
        }

        // For any other status, and a 404 that finds no moved service, the server's reason phrase
        // is shown, or "Server error" when there is none.
        await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, response.ReasonPhrase ?? "Server error", AppResources.OK);
    }

    private async void BtnCancel_Clicked(object sender, EventArgs e)
    {
        // Closes this page without saving, which assumes it was pushed as a modal page.
        await Navigation.PopModalAsync();
    }

    private static bool IsValid(string emailAddress)
    {
        try
        {
            string pattern = @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$";

            return Regex.IsMatch(emailAddress, pattern, RegexOptions.IgnoreCase);
        }
        catch (FormatException fe)
        {
            // Any exception from the regex is reported to Sentry and counts as an invalid address
            // rather than reaching the click handler.
            SentrySdk.CaptureException(fe);
            return false;
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            return false;
        }
    }
}
