/*
 * Lets a signed-in user change their password. The constructor lays out the page and shows the
 * password rules read from App.user.ParentRecord.Preferences. The submit handler checks the three
 * entries in a fixed order, stops with an alert at the first failure, and then calls
 * DataHelper.ChangePassword. The reply is handled by status: OK reads a text body, Unauthorized
 * tries an automatic re-login and one retry, and NotFound looks the client up by serial number and
 * may switch AppSettings.ApiUrl before retrying. AppSettings.IsSchoolDistrictFound is set true
 * while the page is built and cleared when it is cancelled or disappears.
 */
using MyStop.Helpers;
using MyStop.models;
using MyStop.WebServices;
using Newtonsoft.Json;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace MyStop.views
{
    public partial class ChangePassword
    {
        public ChangePassword()
        {
            InitializeComponent();
            Title = "Change Password";
            // The flag stays true while the page is live; OnDisappearing and CancelButtonClicked
            // set it back to false.
            AppSettings.IsSchoolDistrictFound = true;
            double topMargin;
            // Only iOS gets a top margin of 20 units; every other platform gets 0. The sides
            // always get 10 and the bottom 5.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    topMargin = 20;
                    break;
                default:
                    topMargin = 0;
                    break;
            }
            this.Padding = new Thickness(10, topMargin, 10, 5);
            // All preference-driven setup below is skipped when the user, parent record or
            // preferences are null, and the button and label are then left untouched.
            if (App.user != null && App.user.ParentRecord != null && App.user.ParentRecord.Preferences != null)
            {
                // The forgot-password button is shown only when this preference is exactly the
                // string "1"; any other value leaves the button as it was.
                if (App.user.ParentRecord.Preferences.MSIsPasswordRetrievalEnabled == "1")
                {
                    if (BtnForgotPswd != null)
                    {
                        BtnForgotPswd.Text = "Forgot Password";
                        BtnForgotPswd.IsVisible = true;
                        BtnForgotPswd.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
                    }
                }
                // The rule text is written only when Versioning.IsNewerThan(Versioning.V21161131)
                // holds, the same gate that guards the preference-driven checks in
                // SubmitButtonClicked.
                if (Versioning.IsNewerThan(Versioning.V21161131))
                {
                    // A blank preference keeps the defaults of 4 characters and 0 special
                    // characters. SubmitButtonClicked uses the same defaults, so the label and the
                    // checks have to be changed together.
                    int minPswdLength = 4;
                    int minSpecialChars = 0;

                    if (!string.IsNullOrWhiteSpace(App.user.ParentRecord.Preferences.ElinkMinimumPswdLength))
                    {
                        minPswdLength = Convert.ToInt32(App.user.ParentRecord.Preferences.ElinkMinimumPswdLength);
                    }
                    if (!string.IsNullOrWhiteSpace(App.user.ParentRecord.Preferences.ElinkMinimumPswdSpecial))
                    {
                        minSpecialChars = Convert.ToInt32(App.user.ParentRecord.Preferences.ElinkMinimumPswdSpecial);
                    }
                    // For example, preferences "8" and "2" give "* Password must be at least 8
                    // characters long and shall have 2 special character(s).", while a special
                    // count of 0 drops the second clause.
                    if (minSpecialChars > 0)
                    {
                        if (PswdInfoLbl != null)
                        {
                            PswdInfoLbl.Text = "* Password must be at least " + minPswdLength.ToString() + " characters long and shall have " + minSpecialChars.ToString() + " special character(s).";
                        }
                    }
                    else
                    {
                        if (PswdInfoLbl != null)
                        {
                            PswdInfoLbl.Text = "* Password must be at least " + minPswdLength.ToString() + " characters long.";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the flag the constructor set whenever the page leaves the screen, not only when
        /// it is cancelled.
        /// </summary>
        protected override void OnDisappearing()
        {
            AppSettings.IsSchoolDistrictFound = false;
            base.OnDisappearing();
        }

        void OnTextChanged(object sender, EventArgs args)
        {

        }

        /// <summary>
        /// Clears the flag and closes the page by popping the modal stack, without saving anything.
        /// </summary>
        void CancelButtonClicked(object sender, EventArgs args)
        {
            AppSettings.IsSchoolDistrictFound = false;
            Navigation.PopModalAsync();
        }

        async void SubmitButtonClicked(object sender, EventArgs args)
        {
            // Without a connection the handler alerts and returns before any validation. The
            // labels built inside only supply the alert's title and message text.
            if (!CrossConnectivity.Current.IsConnected)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    Label noConnectionDialogTitle = new Label { Text = resources.AppStrings.NoConnectionDialogTitle, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) };
                    Label noConnectionDialogMessage = new Label { Text = resources.AppStrings.NoNetworkConnection, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                    await DisplayAlert(noConnectionDialogTitle.Text, noConnectionDialogMessage.Text, "Ok");
                });
                return;
            }
            string errMsg = "";
            var dh = new DataHelper();


            // All three entries must be non-empty; text made only of whitespace passes this check.
            if (string.IsNullOrEmpty(this.CurrPswdEntry.Text) || string.IsNullOrEmpty(this.NewPswdEntry.Text) || string.IsNullOrEmpty(this.RetypePswdEntry.Text))
            {
                errMsg = "Password is a required field";
                await DisplayAlert("My Stop", errMsg, "Ok");
                return;
            }
            // The current password is compared on the device with AppSettings.Password, which is
            // updated below after each successful change.
            if (AppSettings.Password != this.CurrPswdEntry.Text)
            {
                errMsg = "The current password is not valid";
                await DisplayAlert("My Stop", errMsg, "Ok");
                return;
            }
            else if (this.NewPswdEntry.Text != this.RetypePswdEntry.Text)
            {
                errMsg = "Password does not match with the new password";
                await DisplayAlert("My Stop", errMsg, "Ok");
                return;
            }
            else if (string.IsNullOrWhiteSpace(dh.Encrypt(this.NewPswdEntry.Text)) || string.IsNullOrWhiteSpace(dh.Encrypt(this.RetypePswdEntry.Text)))
            {
                // Reached when DataHelper.Encrypt returns null, empty or whitespace for either
                // entry. The encrypted values are only tested here; the unencrypted text is what
                // gets passed to ChangePassword later.
                errMsg = "One or more characters provided cannot be saved as part of the password";
                await DisplayAlert("My Stop", errMsg, "Ok");
                return;
            }
            // On versions newer than V21161131 the limits come from the preferences; older
            // versions enforce only a 4-character minimum.
            if (Versioning.IsNewerThan(Versioning.V21161131))
            {
                if (App.user != null && App.user.ParentRecord != null && App.user.ParentRecord.Preferences != null)
                {
                    // Matches any of &, <, >, ' or a single backslash; the verbatim string keeps
                    // the doubled backslash as the regex escape for one backslash.
                    Regex excludeChars = new Regex(@"[&<>'\\]");
                    char[] NewPswdCharArray = this.NewPswdEntry.Text.ToCharArray();
                    char[] RetypePswdCharArray = this.RetypePswdEntry.Text.ToCharArray();
                    // Any character that is not a letter or digit counts as special, so each
                    // space, underscore or punctuation mark adds one to the count.
                    IEnumerable<char> specialInNewPswd = NewPswdCharArray.Where(c =>
                                    !char.IsLetterOrDigit(c));
                    List<char> specialNewPswd = specialInNewPswd.ToList();
                    IEnumerable<char> specialInRetypePswd = RetypePswdCharArray.Where(c =>
                                    !char.IsLetterOrDigit(c));
                    List<char> specialRetypePswd = specialInRetypePswd.ToList();
                    int minPswdLength = 4;
                    int minSpecialChars = 0;

                    if (!string.IsNullOrWhiteSpace(App.user.ParentRecord.Preferences.ElinkMinimumPswdLength))
                    {
                        minPswdLength = Convert.ToInt32(App.user.ParentRecord.Preferences.ElinkMinimumPswdLength);
                    }
                    if (!string.IsNullOrWhiteSpace(App.user.ParentRecord.Preferences.ElinkMinimumPswdSpecial))
                    {
                        minSpecialChars = Convert.ToInt32(App.user.ParentRecord.Preferences.ElinkMinimumPswdSpecial);
                    }
                    // The checks run in this order: length, then excluded characters, then special
                    // count, and the first one that fails decides the message. Both entries are
                    // tested even though they are already known to be equal.
                    if (this.NewPswdEntry.Text.Length < minPswdLength || this.RetypePswdEntry.Text.Length < minPswdLength)
                    {
                        errMsg = "New password must be at least " + minPswdLength.ToString() + " characters long";
                        await DisplayAlert("My Stop", errMsg, "Ok");
                        return;
                    }
                    if (excludeChars.IsMatch(this.NewPswdEntry.Text) || excludeChars.IsMatch(this.RetypePswdEntry.Text))
                    {
                        errMsg = "New password must be at least " + minPswdLength.ToString() + " characters long and shall not contain the following characters: &, <, >, \\, '";
                        await DisplayAlert("My Stop", errMsg, "Ok");
                        return;
                    }
                    // Example with preferences "8" and "2": "ab!c#def" has 8 characters and two
                    // specials and passes, while "ab_cdefg" has only one special and is rejected.
                    // An excluded character would also count as special, but the previous check
                    // has already rejected it.
                    if (minSpecialChars > 0 && (specialNewPswd.Count < minSpecialChars || specialRetypePswd.Count < minSpecialChars))
                    {
                        errMsg = "New password must be at least " + minPswdLength.ToString() + " characters long and should have at least " + minSpecialChars.ToString() + " special character(s)";
                        await DisplayAlert("My Stop", errMsg, "Ok");
                        return;
                    }
                }
            }
            else
            {
                if (this.NewPswdEntry.Text.Length < 4 || this.RetypePswdEntry.Text.Length < 4)
                {
                    errMsg = "New password must be between 4-40 characters long";
                    await DisplayAlert("My Stop", errMsg, "Ok");
                    return;
                }
            }

            // The progress indicator is optional: without an IHud implementation nothing is shown,
            // and each result branch below dismisses it only if it exists.
            var hud = DependencyService.Get<IHud>();
            if (hud != null)
                hud.Show("Changing Password...");
            string newPassword = this.NewPswdEntry.Text;
            HttpResponseMessage response = new HttpResponseMessage();
            // On OK the reply body is read as text: "1" is treated as success, "-2" sends the user
            // to the login page with a locked-account message, and anything else shows a generic
            // failure.
            response = await dh.ChangePassword(newPassword);
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                if (response.Content != null)
                {
                    string retData = response.Content.ReadAsStringAsync().Result;
                    if (retData == "1")
                    {
                        // Only a "1" reply updates AppSettings.Password, so a later submit on this
                        // page and the auto-login paths use the new value.
                        AppSettings.Password = newPassword;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if (hud != null)
                                hud.Dismiss();
                            await DisplayAlert("My Stop", "Password changed successfully", "Ok");
                        });
                    }
                    else if (retData == "-2")
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (hud != null)
                                hud.Dismiss();
                            // A "-2" reply pushes the login page with the locked-account message
                            // instead of showing an alert.
                            this.Navigation.PushModalAsync(new LoginPage(App.current.CurrentLoginManager, "Your user account is locked. Please contact your school district."));
                        });
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (hud != null)
                                hud.Dismiss();
                            DisplayAlert("My Stop", "Unable to change password.", "Ok");
                        });
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (hud != null)
                            hud.Dismiss();
                        DisplayAlert("My Stop", "Unable to change password.", "Ok");
                    });
                }
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized) //Unauthorized
            {
                var ilm = App.current.CurrentLoginManager;
                // Only this exact reason phrase signs the user out straight away; any other 401
                // first tries CanAutoLogin with the stored login ID and password.
                if (response.ReasonPhrase == "Unable to authenticate the user credentials")
                {
                    App.user.IsLoggedIn = false;
                    App.user.ErrorMessage = response.ReasonPhrase;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (hud != null)
                            hud.Dismiss();
                        this.Navigation.PushModalAsync(new LoginPage(ilm, App.user.ErrorMessage));
                    });
                }
                else
                {
                    // CanAutoLogin reports its failure text through errMsg, which is stored on
                    // App.user, while the login page shown here carries a fixed message.
                    if (!dh.CanAutoLogin(AppSettings.LoginID, AppSettings.Password, ilm, out errMsg))
                    {
                        App.user.IsLoggedIn = false;
                        App.user.ErrorMessage = errMsg;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (hud != null)
                                hud.Dismiss();
                            this.Navigation.PushModalAsync(new LoginPage(ilm, "Unable to authorize the user"));
                        });
                    }
                    else
                    {
                        // A successful re-login clears the stored error and marks the user as
                        // logged in before the retry.
                        App.user.ErrorMessage = "";
                        errMsg = "";
                        App.user.IsLoggedIn = true;
                        HttpResponseMessage response1 = new HttpResponseMessage();
                        // There is exactly one retry. A non-OK status on the retry is told as a
                        // failure.
                        response1 = await dh.ChangePassword(newPassword);
                        if (response1.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            if (response1.Content != null)
                            {
                                string retData = response1.Content.ReadAsStringAsync().Result;
                                if (retData == "1")
                                {
                                    AppSettings.Password = newPassword;
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        if (hud != null)
                                            hud.Dismiss();
                                        await DisplayAlert("My Stop", "Password changed successfully", "Ok");
                                    });
                                }
                                else if (retData == "-2")
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        if (hud != null)
                                            hud.Dismiss();
                                        this.Navigation.PushModalAsync(new LoginPage(App.current.CurrentLoginManager, "Your user account is locked. Please contact your school district."));
                                    });
                                }
                                else
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        if (hud != null)
                                            hud.Dismiss();
                                        DisplayAlert("My Stop", "Unable to change password.", "Ok");
                                    });
                                }
                            }
                            else
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    if (hud != null)
                                        hud.Dismiss();
                                    DisplayAlert("My Stop", "Unable to change password.", "Ok");
                                });
                            }
                        }
                        else
                        {
                            // Unlike the other outcomes, this branch dismisses and alerts directly
                            // instead of posting to the main thread.
                            if (hud != null)
                                hud.Dismiss();
                            await DisplayAlert("My Stop", "Unable to change password.", "Ok");
                        }
                    }
                }
            }
            else if (response.StatusCode == HttpStatusCode.NotFound) //Not Found
            {
                // A 404 is followed up only while still connected: the client record is fetched by
                // AppSettings.Serial so its ServiceUrl can be compared with AppSettings.ApiUrl.
                if (CrossConnectivity.Current.IsConnected)
                {
                    string endpoint = "ClientListAdmin/getclientbyserialnumber/" + AppSettings.Serial;
                    HttpResponseMessage response1 = new HttpResponseMessage();
                    response1 = await MyStopHttpClient.Azure.GetAsync(endpoint);
                    if (!response1.IsSuccessStatusCode)
                    {
                        // The original response object is reused only to carry the status and the
                        // message shown in the alert.
                        response.StatusCode = HttpStatusCode.NotFound;
                        response.ReasonPhrase = "Unable to change password.";
                        if (hud != null)
                            hud.Dismiss();

                        await DisplayAlert("My Stop", response.ReasonPhrase, "Ok");
                    }
                    else
                    {
                        Client schoolDistrict = JsonConvert.DeserializeObject<Client>(await response1.Content.ReadAsStringAsync());
                        if (schoolDistrict != null)
                        {
                            AppSettings.IsSchoolDistrictFound = true;
                            // If the looked-up address equals the current one there is nothing to
                            // switch to, and a failure is shown.
                            if (AppSettings.ApiUrl == schoolDistrict.ServiceUrl)
                            {
                                response.StatusCode = HttpStatusCode.NotFound;
                                response.ReasonPhrase = "Unable to change password.";
                                if (hud != null)
                                    hud.Dismiss();
                                await DisplayAlert("My Stop", response.ReasonPhrase, "Ok");
                            }
                            else
                            {
                                // ApiUrl is replaced before both CanAutoLogin and the retried
                                // ChangePassword run.
                                AppSettings.ApiUrl = schoolDistrict.ServiceUrl;
                                var ilm = App.current.CurrentLoginManager;
                                if (!dh.CanAutoLogin(AppSettings.LoginID, AppSettings.Password, ilm, out errMsg))
                                {
                                    App.user.IsLoggedIn = false;
                                    App.user.ErrorMessage = errMsg;
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        if (hud != null)
                                            hud.Dismiss();
                                        this.Navigation.PushModalAsync(new LoginPage(ilm, App.user.ErrorMessage));
                                    });
                                }
                                else
                                {
                                    App.user.ErrorMessage = "";
                                    errMsg = "";
                                    App.user.IsLoggedIn = true;
                                    // This retry runs inside a main-thread callback and checks
                                    // only the body, not the status code. Only "1" counts as
                                    // success, so "-2" gets the generic failure here.
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        response1 = new HttpResponseMessage();
                                        response1 = await dh.ChangePassword(newPassword);
                                        if (response1.Content != null)
                                        {
                                            string retData = response1.Content.ReadAsStringAsync().Result;
                                            if (retData == "1")
                                            {
                                                AppSettings.Password = newPassword;
                                                Device.BeginInvokeOnMainThread(async () =>
                                                {
                                                    if (hud != null)
                                                        hud.Dismiss();
                                                    await DisplayAlert("My Stop", "Password changed successfully", "Ok");
                                                });
                                            }
                                            else
                                            {
                                                Device.BeginInvokeOnMainThread(() =>
                                                {
                                                    if (hud != null)
                                                        hud.Dismiss();
                                                    DisplayAlert("My Stop", "Unable to change password.", "Ok");
                                                });
                                            }
                                        }
                                        else
                                        {
                                            Device.BeginInvokeOnMainThread(() =>
                                            {
                                                if (hud != null)
                                                    hud.Dismiss();
                                                DisplayAlert("My Stop", "Unable to change password.", "Ok");
                                            });
                                        }
                                    });
                                }
                            }
                        }
                        else
                        {
                            // A record that deserializes to null is reported as a failure.
                            if (hud != null)
                                hud.Dismiss();
                            await DisplayAlert("My Stop", "Unable to change password.", "Ok");
                        }

                    }
                }
                else
                {
                    if (hud != null)
                        hud.Dismiss();
                    await DisplayAlert("My Stop", "Unable to change password.", "Ok");
                }
            }
            else
            {
                // Any other status shows the server's reason phrase as the alert text.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (hud != null)
                        hud.Dismiss();
                    DisplayAlert("My Stop", response.ReasonPhrase, "Ok");
                });
            }

        }

        /// <summary>
        /// Opens the forgot-password page with the district's phone number and email. When both are
        /// blank, empty strings are passed instead; when the user, parent record or preferences are
        /// missing, the tap does nothing.
        /// </summary>
        void ForgotPswdBtnClicked(object sender, EventArgs e)
        {


            if (App.user != null && App.user.ParentRecord != null && App.user.ParentRecord.Preferences != null)
            {
                if (string.IsNullOrWhiteSpace(App.user.ParentRecord.Preferences.MSDistContactNumber) && string.IsNullOrWhiteSpace(App.user.ParentRecord.Preferences.MSDistEmail))
                {
                    ContactInfoViewModel dummyContactInfo = new ContactInfoViewModel("", "");
                    Navigation.PushModalAsync(new ForgotPassword(dummyContactInfo));
                }
                else
                {
                    ContactInfoViewModel contactInfo = new ContactInfoViewModel(App.user.ParentRecord.Preferences.MSDistContactNumber, App.user.ParentRecord.Preferences.MSDistEmail);
                    Navigation.PushModalAsync(new ForgotPassword(contactInfo));
                }
            }
        }
    }
}
