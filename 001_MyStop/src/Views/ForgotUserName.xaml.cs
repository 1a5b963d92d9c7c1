/*
 * A modal page takes an email address and asks the district's service to send that account's
 * username, then reports the outcome through alerts. The constructor copies the district's email
 * and phone from the globals and hides the contact link when both are empty. The OK handler checks
 * connectivity and input, calls the data helper, and maps the reply's text result code to a
 * message. A 404 reply triggers a lookup of the district by the app's serial number, and if that
 * lookup gives a different service URL, the request is repeated once against it.
 */
using CommunityToolkit.Mvvm.Messaging;
using MyStop.Helpers;
using MyStop.Interfaces;
using Newtonsoft.Json;
using MyStop.Models;
using MyStop.Resources.dic;
using MyStop.Services;
using static MyStop.Helpers.Globals;
using static MyStop.Helpers.MessagingHelper;

namespace MyStop.Views;

public partial class ForgotUserName : ContentPage
{
	/// <summary>
	/// Set once in the constructor from the district globals and used only to decide whether the
	/// contact link stays visible.
	/// </summary>
	private readonly string _strEmailAddress;
	private readonly string _strPhoneNumber;

	public ForgotUserName()
	{
		InitializeComponent();

        _strEmailAddress = DistrictEmail;
		_strPhoneNumber = DistrictPhoneNumber;

        // if districtEmail and district PhoneNumber are null or string.empty then the Contact School Ditrict link will be no longer accesable
        if (string.IsNullOrEmpty(_strEmailAddress) && string.IsNullOrEmpty(_strPhoneNumber))
        {
			lblContactSchoolDitrict.IsVisible = false;
        }
    }

	/// <summary>
	/// Opens the contact page as a further modal on top of this one, so closing it returns here.
	/// </summary>
	private async void ContactSchoolDitrict_Tapped(object sender, TappedEventArgs e)
	{
		await Navigation.PushModalAsync(new ContactSchoolDistrict());
	}

    #region Buttons
    private async void BtnCancel_Clicked(object sender, EventArgs e)
    {
        // Closes this page, which relies on it having been pushed modally.
        await Navigation.PopModalAsync();
	}

    /// <summary>
    /// Exceptions are sent to Sentry, the busy indicator is hidden and the generic message shown.
    /// </summary>
    private async void BtnOK_Clicked(object sender, EventArgs e)
    {
		try
		{
			// A false result ends the handler here, before the email field is even checked.
			if (!await Utilities.CheckInternet())
			{
				return;
			}

			// Access is read here but tested only after the email check, so an empty email is
			// reported before a missing connection.
			NetworkAccess accessType = Connectivity.Current.NetworkAccess;
			if (string.IsNullOrEmpty(entEmailAddress.Text))
			{
				await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.EmailAddressRequired, AppResources.OK);
				return;
			}

			if (accessType != NetworkAccess.Internet)
			{
				await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.NoNetworkConnection, AppResources.OK);
				return;
			}

            // This flag stays true for every outcome that does not show its own alert.
            bool showUserNotReterivedMessage = true;
            var response = new HttpResponseMessage();

            // The indicator is hidden right after the call; if RetrieveUserName throws, the catch
            // block hides it instead.
            BusyIndicator.Show(string.Empty, false);
            var dataHelper = ServiceHelper.GetService<IDataHelper>();
            response = await dataHelper.RetrieveUserName(entEmailAddress.Text);
            BusyIndicator.Hide();

            // A 200 reply with content goes through the result-code checks. A 404 looks the
            // district up again and retries, and any other status falls to the generic message.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                if (response.Content != null)
                {
                    string result = response.Content.ReadAsStringAsync().Result;

                    // The body is compared as raw text: "1" means the username was sent, "-2" a
                    // locked account, and "-3" shows the PasswordCantReleased text. Any other body
                    // falls through to the generic message unless the reason phrase holds the
                    // connect/apply text.
                    if (result == "1")
                    {
                        showUserNotReterivedMessage = false;
                        await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "The requested Username information has been sent to the provided email address. Please check spam/junk folders for this email.", AppResources.OK);
                    }
                    else if (result.Equals("-2"))
                    {
                        showUserNotReterivedMessage = false;
                        // For a logged-in user the lock is announced through the messenger and
                        // this page closes; otherwise the locked-account alert is shown here.
                        if (App.user != null && App.user.IsLoggedIn)
                        {                            
                            WeakReferenceMessenger.Default.Send(new DisplayLoginLockedMessage(""));
                            await Navigation.PopModalAsync();
                        }
                        else
                        {
                            await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.UserAccountLocked, AppResources.OK);
                        }
                    }
                    else if (result.Equals("-3"))
                    {
                        showUserNotReterivedMessage = false;
                        await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.PasswordCantReleased, AppResources.OK);
                    }
                    else if (response.ReasonPhrase != null && response.ReasonPhrase.Contains("Unable to connect/apply"))
                    {
                        showUserNotReterivedMessage = false;
                        await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, response.ReasonPhrase, AppResources.OK);
                    }

                }
            }
            else
            {
                    // Try again with the district's service URL
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // Fetches the district record by the app's serial through the Azure
                        // client, which does not depend on ApiUrl.
                        string _strURL = "ClientListAdmin/getclientbyserialnumber/" + AppSettings.Serial;
                        HttpResponseMessage response_district_data = await MyStopHttpClient.Azure.GetAsync(_strURL);
                        if (response_district_data.IsSuccessStatusCode)
                        {
                            Client clientItem = JsonConvert.DeserializeObject<Client>(await response_district_data.Content.ReadAsStringAsync());
                            if (clientItem != null)
                            {
                                // Set to found even when the URL is unchanged; in that case no
                                // retry is made and the generic message follows.
                                AppSettings.IsSchoolDistrictFound = true;
                                if (AppSettings.ApiUrl != clientItem.ServiceUrl)
                                {
                                    // The stored ApiUrl is replaced before the retry, so it stays
                                    // replaced even if the retry fails.
                                    AppSettings.ApiUrl = clientItem.ServiceUrl;
                                    BusyIndicator.Show(string.Empty, false);
                                    var response_UserName = await dataHelper.RetrieveUserName(entEmailAddress.Text);
                                    BusyIndicator.Hide();

                                    // The retry's status code is not checked, and only a body of
                                    // "1" counts as success. Every other result, including "-2"
                                    // and "-3", ends at the generic message.
                                    if (response_UserName.Content != null)
                                    {
                                        string result = response_UserName.Content.ReadAsStringAsync().Result;
                                        if (result == "1")
                                        {
                                            showUserNotReterivedMessage = false;
                                            await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "The requested Username information has been sent to the provided email address. Please check spam/junk folders for this email.", AppResources.OK);
                                        }
                                    }
                                }
                            }
                        }
                    }
            }

            // For example, a 500 reply skips both branches and reaches this alert, as do a failed
            // district lookup, an unchanged URL and an unrecognized result code.
            if (showUserNotReterivedMessage)
            {
                await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Username could not be retrieved based on the information provided. Please contact your school district.", AppResources.OK);
            }
        }
        catch (Exception ex)
        {
            Sentry.SentrySdk.CaptureException(ex);
            BusyIndicator.Hide();
            await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Username could not be retrieved based on the information provided. Please contact your school district.", AppResources.OK);
		}
    }
    #endregion Buttons
}
