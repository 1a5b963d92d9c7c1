/*
 * Lets a signed-in user change their password from a modal page. The constructor reads the parent
 * record's preferences to decide whether to show the forgot-password link and, on newer server
 * versions, the rule text. Submitting checks the three entries locally against the stored password
 * and the same preference-driven rules, then calls SaveChangePasswordAsync. That method sends the
 * new password and reports its own outcomes. A 401 or 404 returns to the submit handler, which
 * re-authenticates or refreshes the API URL by serial number and then retries the save once.
 */
using System.Net;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Networking;
using MyStop.Helpers;
using MyStop.Interfaces;
using MyStop.Models;
using MyStop.Resources.dic;
using MyStop.Services;
using Newtonsoft.Json;

namespace MyStop.Views;

public partial class ChangePasswordPage : ContentPage
{
	/// <summary>
	/// Resolved here and again on each submit, so ChangePassword and CanAutoLoginAsync use the
	/// service that is current at submit time.
	/// </summary>
	IDataHelper dh = ServiceHelper.GetService <IDataHelper>();

	public ChangePasswordPage ()
	{
		InitializeComponent();
		// Without a user, parent record and preferences, the forgot-password link stays hidden and
		// PswdInfoLbl keeps its default text.
		if (App.user != null &&
			App.user.ParentRecord != null &&
			App.user.ParentRecord.Preferences != null)
		{
			if (App.user.ParentRecord.Preferences.MSIsPasswordRetrievalEnabled == "1")
			{ lblForgotUserPwd.IsVisible = true; }

			// Rule text is set only for servers newer than V21161131, and blank preferences fall
			// back to 4 characters and no special characters. For example, a length of "8" and a
			// special count of "2" give "at least 8 characters long and shall have 2 special
			// character(s)". A non-numeric preference makes Convert.ToInt32 throw.
			if (Versioning.IsNewerThan(Versioning.V21161131))
			{
				int minLen = 4;
				int minSplChars = 0;

				if (!string.IsNullOrWhiteSpace(App.user.ParentRecord.Preferences.ElinkMinimumPswdLength))
				{
					minLen = Convert.ToInt32(App.user.ParentRecord.Preferences.ElinkMinimumPswdLength);
				}

				if (!string.IsNullOrWhiteSpace(App.user.ParentRecord.Preferences.ElinkMinimumPswdSpecial))
				{
					minSplChars = Convert.ToInt32(App.user.ParentRecord.Preferences.ElinkMinimumPswdSpecial);
				}

				if (minSplChars > 0)
				{
					if (PswdInfoLbl != null)
					{
						PswdInfoLbl.Text = "* Password must be at least " + minLen.ToString() + " characters long and shall have " + minSplChars.ToString() + " special character(s).";
					}
				}
				else
				{
					if (PswdInfoLbl != null)
					{
						PswdInfoLbl.Text = "* Password must be at least " + minLen.ToString() + " characters long.";
					}
				}
			}
		}
	}

	/// <summary>
	/// Closes the modal without saving anything.
	/// </summary>
	async void BtnCancel_Clicked(object sender, EventArgs e)
	{
		await Navigation.PopModalAsync();
	}

	async void BtnSubmit_Clicked(object sender, EventArgs e)
	{
		// Stops before any validation when there is no connection.
		if (!await Utilities.CheckInternet())
		{ return; }

		bool canSubmit = true;
		dh = ServiceHelper.GetService<IDataHelper>();

		// Every empty field is flagged before the single alert, so the user sees all the missing
		// fields marked at once.
		if (string.IsNullOrEmpty(entCurrentPassword.Text))
		{
			entCurrentPassword.Placeholder = "Required Field";
			canSubmit = false;
			entCurrentPassword.PlaceholderColor = Globals.FailColor;
		}

		if (string.IsNullOrEmpty(entNewPassword.Text))
		{
			entNewPassword.Placeholder = "Required Field";
			canSubmit = false;
			entNewPassword.PlaceholderColor = Globals.FailColor;
		}

		if (string.IsNullOrEmpty(entConfirmNewPassword.Text))
		{
			entConfirmNewPassword.Placeholder = "Required Field";
			canSubmit = false;
			entConfirmNewPassword.PlaceholderColor = Globals.FailColor;
		}

		if (!canSubmit)
		{
			await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Password is a required field", AppResources.OK);
			return;
		}

		// Checks against the locally stored password rather than the server, using an exact,
		// case-sensitive comparison.
		if (AppSettings.Password != entCurrentPassword.Text)
		{
			await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "The current password is not valid", AppResources.OK);
			return;
		}

		if (entNewPassword.Text != entConfirmNewPassword.Text)
		{
			await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Password does not match with the new password", AppResources.OK);
			return;
		}

		// A blank result from Encrypt for either entry is taken to mean characters that cannot be
		// stored, and nothing is sent.
		if (String.IsNullOrWhiteSpace(dh.Encrypt(entNewPassword.Text)) || String.IsNullOrWhiteSpace(dh.Encrypt(entConfirmNewPassword.Text)))
		{
			await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "One or more characters provided cannot be saved as part of the password", AppResources.OK);
			return;
		}

		if (Versioning.IsNewerThan(Versioning.V21161131))
		{
			// On a newer server with no preferences, none of the length or character rules run and
			// the save goes ahead.
			if (App.user != null &&
				App.user.ParentRecord != null &&
				App.user.ParentRecord.Preferences != null)
			{
				// The character class matches &, <, >, an apostrophe, or a backslash, because the
				// C# literal "\\\\" becomes the regex \\.
				Regex rgx = new Regex("[&<>'\\\\]");

				char[] strArrNew = entNewPassword.Text.ToCharArray();
				char[] strArrConfirm = entConfirmNewPassword.Text.ToCharArray();

				// Any character that is not a letter or digit counts as special, including spaces,
				// so "ab c!" has 2.
				var newSpecChars = strArrNew.Where(c => !(char.IsLetterOrDigit(c))).ToList();
				var confirmSpecChars = strArrConfirm.Where(c => !(char.IsLetterOrDigit(c))).ToList();

				int minLen = 4;
				int minSplChars = 0;

				if (!string.IsNullOrWhiteSpace(App.user.ParentRecord.Preferences.ElinkMinimumPswdLength))
				{
					minLen = Convert.ToInt32(App.user.ParentRecord.Preferences.ElinkMinimumPswdLength);
				}

				if (!string.IsNullOrWhiteSpace(App.user.ParentRecord.Preferences.ElinkMinimumPswdSpecial))
				{
					minSplChars = Convert.ToInt32(App.user.ParentRecord.Preferences.ElinkMinimumPswdSpecial);
				}

				// Both entries are tested, but since they already match, the result is the same
				// for either.
				if (entNewPassword.Text.Length < minLen || entConfirmNewPassword.Text.Length < minLen)
				{
					await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "New password must be at least " + minLen.ToString() + " characters long", AppResources.OK);
					return;
				}


				// Forbidden characters are rejected before the special-character count, so a
				// password relying on "&" to reach the minimum fails here first.
				if (rgx.IsMatch(entNewPassword.Text) || rgx.IsMatch(entConfirmNewPassword.Text))
				{
					await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "New password must be at least " + minLen.ToString() + " characters long and shall not contain the following characters: &, <, >, \\, '", AppResources.OK);
					return;
				}

				if (minSplChars > 0)
				{
					if(newSpecChars.Count < minSplChars || confirmSpecChars.Count < minSplChars)
					{
						await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "New password must be at least " + minLen.ToString() + " characters long and should have at least " + minSplChars.ToString() + " special character(s)", AppResources.OK);
						return;
					}
				}
			}
		}
		else if (entNewPassword.Text.Length < 4 || entConfirmNewPassword.Text.Length < 4)
		{
			// Older servers only get a fixed four-character minimum, with no forbidden-character
			// or special-character checks.
			await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "New password must be between 4-40 characters long", AppResources.OK);
			return;
		}

		// SaveChangePasswordAsync alerts on success and on other failures itself, so only 401 and
		// 404 are handled below.
		var ret = await SaveChangePasswordAsync();
		if (ret.StatusCode == HttpStatusCode.Unauthorized)
		{
			// they are not authorized, so get out of here
			if (ret.ReasonPhrase == "Unable to authenticate the user credentials")
			{
				if (App.user != null)
				{
					// This reason phrase means the stored credentials themselves were rejected, so
					// the user is logged out instead of retrying.
					App.user.ErrorMessage = ret.ReasonPhrase;
					await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, App.user.ErrorMessage, AppResources.OK);
				}
				App.Logout();
				return;
			}

			// Any other 401 is treated as an expired session: log in again with the stored ID and
			// password, then retry the save once. The retry's alerts come from
			// SaveChangePasswordAsync.
			if (!await dh.CanAutoLoginAsync(AppSettings.LoginID, AppSettings.Password))
			{
				await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, AppResources.UnableAuthorize, AppResources.OK);
				App.Logout();
			}
			else
			{
				if (App.user != null)
				{ App.user.IsLoggedIn = true; }

				// try again because we had to reauthenticate
				await SaveChangePasswordAsync();
			}
		}
		// akin to no network access for some reason
		else if (ret.StatusCode == HttpStatusCode.NotFound)
		{
			// check to see if we have internet
			if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
			{
				// Update the school district url in case it has changed
				string webQuery = "ClientListAdmin/getclientbyserialnumber/" + AppSettings.Serial;
				// Looks up the client record by device serial to get its current service URL.
				var response = await MyStopHttpClient.Azure.GetAsync(webQuery);
				if (!response.IsSuccessStatusCode)
				{
					await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Unable to change password.", AppResources.OK);
					return;
				}

				var content = await response.Content.ReadAsStringAsync();
				Client? selectedClient = JsonConvert.DeserializeObject<Client>(content);
				if (selectedClient != null)
				{
					AppSettings.IsSchoolDistrictFound = true;
					// An unchanged URL means the 404 was not caused by a moved server, so a retry
					// would not help.
					if (AppSettings.ApiUrl == selectedClient.ServiceUrl)
					{
						await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Unable to change password.", AppResources.OK);
						return;
					}

					// The new URL is stored before logging in again, so both CanAutoLoginAsync and
					// the retried save go to it.
					AppSettings.ApiUrl = selectedClient.ServiceUrl;
					if (!await dh.CanAutoLoginAsync(AppSettings.LoginID, AppSettings.Password))
					{
						if (App.user != null)
						{ await ServiceHelper.GetService<IAlertService>().ShowAlertAsync( AppResources.MyStop, App.user.ErrorMessage, AppResources.OK); }
						App.Logout();
					}
					else
					{
						if (App.user != null)
						{ App.user.IsLoggedIn = true; }

						// SaveChangePasswordAsync hides the indicator after its own server call,
						// so the Hide call after it runs a second time.
						BusyIndicator.Show(BusyIndicator.ChangingPassword, false);
						await SaveChangePasswordAsync();
						BusyIndicator.Hide();
					}
				}
			}
		}
	}

	/// <summary>
	/// Sends the new password through dh and reads the body of a 200 response. "1" means success,
	/// "-2" means a locked login, and anything else, or no content, is a failure. The response goes
	/// back unchanged so the caller can branch on its status.
	/// </summary>
	async Task<HttpResponseMessage> SaveChangePasswordAsync()
	{
		BusyIndicator.Show(BusyIndicator.ChangingPassword, false);
		// call the backend and change the password
		var ret = await dh.ChangePassword(entNewPassword.Text);
		BusyIndicator.Hide();

		if (ret.StatusCode == HttpStatusCode.OK)
		{
			if (ret.Content != null)
			{
				// get the return value
				string v = ret.Content.ReadAsStringAsync().Result;
				if (v == "1")
				{
					// change saved
					// save the new password
					AppSettings.Password = entNewPassword.Text;
					await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Password changed successfully", "Ok");
				}
				else if (v == "-2")
				{
					//login locked message
					WeakReferenceMessenger.Default.Send(new MessagingHelper.DisplayLoginLockedMessage(""));
					App.Logout();
				}
				else
				{
					await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Unable to change password.", AppResources.OK);
				}
			}
			else
			{
				await ServiceHelper.GetService<IAlertService>().ShowAlertAsync( AppResources.MyStop, "Unable to change password.", AppResources.OK);
			}
		}
		// A 401 or 404 is handled by the caller; any other failure is told here.
		else if (ret.StatusCode != HttpStatusCode.Unauthorized && ret.StatusCode != HttpStatusCode.NotFound)
		{
			await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Unable to change password.", AppResources.OK);
		}
		return ret;
	}

	async void ForgotPassword_Tapped(object sender, TappedEventArgs e)
	{
		// Opens the forgot-password page as another modal on top of this one.
		await Navigation.PushModalAsync(new ForgotPassword());
	}
}
