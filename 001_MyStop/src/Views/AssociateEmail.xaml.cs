/*
 * Collects an email address from the user, checks it, and sends it to the server with the current
 * login GUID through DataHelper.UpdateEmail. The entry is pre-filled from App.user.ParentRecord
 * each time the page appears. AppSettings.IsSchoolDistrictFound is set when the page is built and
 * cleared when it closes or is cancelled. The save handler branches on the status code. A 200 with
 * body "1" counts as saved. A 401 tries an automatic re-login and then one retry. A 404 looks the
 * district up again by serial number and, if its service URL changed, switches to it, logs in
 * again and retries.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Connectivity;
using MyStop.Helpers;
using Newtonsoft.Json;
using System.Net.Http;
using MyStop.DependencyServices;
using MyStop.models;
using MyStop.WebServices;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using XLabs.Platform;
using MyStop.resources;

namespace MyStop.views 
{
    public partial class AssociateEmail : ContentPage
    {
        /// <summary>
        /// initialize constructor to initialize component from xaml
        /// set page title
        /// add default padding to page content
        /// enable the schooldistrictfound flag
        /// </summary>
        /// <returns>void</returns>
        public AssociateEmail()
        {
            // Loads the page's XAML layout; EmailEntry and the other controls used below are
            // touched only after this call.
            InitializeComponent();
            this.Title = "Email Address";
            // Raised here and cleared again in OnDisappearing and CancelButtonClicked, so the flag
            // stays on only while this page is in use; the 404 path below may raise it again.
            AppSettings.IsSchoolDistrictFound = true;
            // Only iOS gets a top inset, so on Android the padding is Thickness(10, 0, 10, 5) and
            // on iOS Thickness(10, 20, 10, 5).
            var topMargin = (Device.RuntimePlatform == Device.iOS) ? 20 : 0;
            this.Padding = new Thickness(10, topMargin, 10, 5);
        }

        /// <summary>
        /// Override OnAppearing of content page
        /// </summary>
        /// <returns>void</returns>
        protected override void OnAppearing()
        {
            //start reading email address from user object if not null and populate email address entry
            if (EmailEntry != null && App.user != null && App.user.ParentRecord != null)
            {
                // This runs on every appearance, so after a successful save has updated
                // ElinkUserEmail, the next visit shows the saved value; any unsaved text in the
                // entry is replaced.
                this.EmailEntry.Text = App.user.ParentRecord.ElinkUserEmail;
            }
            base.OnAppearing();
        }

        /// <summary>
        /// Override OnDisappearing of content page
        /// </summary>
        /// <returns>void</returns>
        protected override void OnDisappearing()
        {
            // Popping the modal page also leads here, so the flag is cleared on every way out of
            // the page.
            AppSettings.IsSchoolDistrictFound = false;
            base.OnDisappearing();
        }

        /// <summary>
        /// added on text changed event
        /// </summary>
        /// <returns>void</returns>
        void OnTextChanged(object sender, EventArgs args)
        {
        }

        /// <summary>
        /// Cancel Button clicked event
        /// disable the schooldistrictfound flag
        /// close the modal page
        /// </summary>
        /// <returns>void</returns>
        void CancelButtonClicked(object sender, EventArgs args)
        {
            // The flag is cleared before the pop so it is already off when the page starts
            // closing.
            AppSettings.IsSchoolDistrictFound = false;
            Navigation.PopModalAsync();
        }

        /// <summary>
        /// Submit Button clicked event
        /// validate and save the email address
        /// </summary>
        /// <returns>void</returns>
        async void SubmitButtonClicked(object sender, EventArgs args)
        {
            // Connectivity is checked before any validation, so an offline user gets the
            // no-connection alert even when the field is empty.
            if (!CrossConnectivity.Current.IsConnected)
            {
                // display an alert
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The alert's title and message come from AppStrings; DisplayAlert receives
                    // only the two Text values.
                    Label lblTitle = new Label
                    {
                        Text = AppStrings.NoConnectionDialogTitle,
                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                    };

                    Label lblMessage = new Label
                    {
                        Text = AppStrings.NoNetworkConnection,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };
                    await DisplayAlert(lblTitle.Text, lblMessage.Text, "Ok");
                });
                // Returning here means the hud is never shown and no request is made while
                // offline.
                return;
            }
            // Reused later as the out parameter of CanAutoLogin, which fills it with the reason a
            // re-login failed.
            string strError = "";
            var dataHelper = new DataHelper();
            // Whitespace-only input counts as empty, so "   " gets the required-field message
            // rather than the format message.
            if (string.IsNullOrWhiteSpace(EmailEntry.Text))
            {
                strError = "Email Address is a required field";
                await DisplayAlert("My Stop", strError, "Ok");
                return;
            }
            // IsValid returns false both on a regex mismatch and on any exception it catches, so
            // both cases show the same message.
            if (!IsValid(EmailEntry.Text))
            {
                strError = "Please enter a valid email address";
                await DisplayAlert("My Stop", strError, "Ok");
                return;
            }

            // The hud is optional; each later branch dismisses it only when it is non-null.
            var hud = DependencyService.Get<IHud>();
            if (hud != null) hud.Show("Saving email...");
            var email = this.EmailEntry.Text;
            var response = new HttpResponseMessage();
            // The status of this first call picks one of four branches: 200 (saved or locked), 401
            // (re-login and retry), 404 (district lookup), or anything else (reason phrase shown).
            response = await dataHelper.UpdateEmail(email, AppSettings.LoginGuid);
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                // display an alert
                if (response.Content != null)
                {
                    // The body must be exactly "1". Any other body, such as "0", is taken as a
                    // locked account and sends the user to the login page.
                    if (response.Content.ReadAsStringAsync().Result == "1")
                    {
                        // The cached email is changed only after the server confirms, so
                        // OnAppearing shows the new address from then on.
                        if(App.user != null && App.user.ParentRecord != null)
                            App.user.ParentRecord.ElinkUserEmail = email;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if (hud != null) hud.Dismiss();

                            Label lblTitle = new Label
                            {
                                Text = "My Stop",
                                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                            };

                            Label lblMessage = new Label
                            {
                                Text = "Email Address was saved successfully",
                                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                            };
                            await DisplayAlert(lblTitle.Text, lblMessage.Text, "Ok");
                        });
                    }
                    else
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if (hud != null) hud.Dismiss();
                            // The login page is pushed modally on top of this one, carrying the
                            // locked-account message.
                            await Navigation.PushModalAsync(new LoginPage(App.current.CurrentLoginManager, "Your user account is locked. Please contact your school district."));
                        });
                }
                // Ends the 200 branch whether or not Content was present.
                return;
            } else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Captured before the lambdas so the login page queued on the main thread receives
                // this same manager instance.
                ILoginManager ilm = App.current.CurrentLoginManager;

                // An exact match on this reason text marks bad stored credentials, which go
                // straight to the login page. Any other 401 reason first tries an automatic login
                // with the stored LoginID and Password.
                if (response.ReasonPhrase == "Unable to authenticate the user credentials")
                {
                    App.user.IsLoggedIn = false;
                    App.user.ErrorMessage = response.ReasonPhrase;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (hud != null) hud.Dismiss();
                        Navigation.PushModalAsync(new LoginPage(ilm, App.user.ErrorMessage));
                    });
                    return;
                }
                else if (!dataHelper.CanAutoLogin(AppSettings.LoginID, AppSettings.Password, ilm, out strError))
                {
                    // The CanAutoLogin reason is kept in App.user.ErrorMessage, but the login page
                    // pushed below shows the fixed text "Unable to authorize the user".
                    App.user.IsLoggedIn = false;
                    App.user.ErrorMessage = strError;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (hud != null) hud.Dismiss();
                        Navigation.PushModalAsync(new LoginPage(ilm, "Unable to authorize the user"));
                    });
                }
                else
                {
                    // After a successful automatic login, the error state is cleared and the user
                    // is marked logged in before the retry.
                    App.user.ErrorMessage = "";
                    strError = "";
                    App.user.IsLoggedIn = true;
                    HttpResponseMessage emailResponse = new HttpResponseMessage();
                    // The save is retried once with the same email after the auto-login.
                    // AppSettings.LoginGuid is read again here, so the retry picks up whatever
                    // value it holds after CanAutoLogin. A second failure that is not a 200 is
                    // told.
                    emailResponse = await dataHelper.UpdateEmail(email, AppSettings.LoginGuid);
                    // The retry result is handled like the first 200: body "1" saves locally and
                    // confirms, and any other body leads to the locked-account login page.
                    if (emailResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        // display an alert
                        if (emailResponse.Content != null)
                        {
                            if (emailResponse.Content.ReadAsStringAsync().Result == "1")
                            {
                                if (App.user != null && App.user.ParentRecord != null)
                                    App.user.ParentRecord.ElinkUserEmail = email;
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (hud != null) hud.Dismiss();

                                    Label lblTitle = new Label
                                    {
                                        Text = "My Stop",
                                        FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                                    };

                                    Label lblMessage = new Label
                                    {
                                        Text = "Email Address was saved successfully",
                                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                                    };
                                    await DisplayAlert(lblTitle.Text, lblMessage.Text, "Ok");
                                });
                            }
                            else
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (hud != null) hud.Dismiss();
                                    await Navigation.PushModalAsync(new LoginPage(App.current.CurrentLoginManager, "Your user account is locked. Please contact your school district."));
                                });
                        }
                        return;
                    }
                    else
                    {
                        if (hud != null) hud.Dismiss();
                        await DisplayAlert("My Stop", emailResponse.ReasonPhrase, "Ok");
                    }
                }
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // Connectivity is checked again because the first request has already completed
                // and the connection may have dropped since.
                if (CrossConnectivity.Current.IsConnected)
                {
                    // The serial number is appended as the last path segment, so with Serial S the
                    // request goes to ClientListAdmin/getclientbyserialnumber/S.
                    var uri = "ClientListAdmin/getclientbyserialnumber/" + AppSettings.Serial;
                    HttpResponseMessage content1 = new HttpResponseMessage();
                    // The district lookup by serial number goes through the Azure client, not the
                    // school district's API URL.
                    content1 = await MyStopHttpClient.Azure.GetAsync(uri);
                    // Any non-success status from the lookup ends with the generic failure alert;
                    // no re-login is tried.
                    if (!content1.IsSuccessStatusCode)
                    {
                        // Where these fallbacks rewrite the status and reason, the reason is told.
                        response.StatusCode = System.Net.HttpStatusCode.NotFound;
                        response.ReasonPhrase = "Unable to save email";
                        if (hud != null) hud.Dismiss();
                        await DisplayAlert("My Stop", response.ReasonPhrase, "Ok");
                    }
                    else
                    {
                        //Parse the response body.
                        var client = JsonConvert.DeserializeObject<Client>(await content1.Content.ReadAsStringAsync());
                        // A body that deserializes to null, such as the JSON literal null, is
                        // handled like a failed lookup.
                        if (client != null)
                        {
                            // Set as soon as a district comes back, even when its URL matches the
                            // current one and no retry follows.
                            AppSettings.IsSchoolDistrictFound = true;
                            // Only a changed service URL leads to a re-login and a retry. When the
                            // lookup returns the URL already in use, the page tells "Unable to save
                            // email".
                            if (AppSettings.ApiUrl != client.ServiceUrl) // do not save email when school district found is same as before
                            {
                                // ApiUrl is written before CanAutoLogin is called, so that call
                                // and the retried UpdateEmail run with AppSettings.ApiUrl already
                                // holding the new service URL.
                                AppSettings.ApiUrl = client.ServiceUrl;
                                ILoginManager ilm = App.current.CurrentLoginManager;
                                if (!dataHelper.CanAutoLogin(AppSettings.LoginID, AppSettings.Password, ilm, out strError))
                                {
                                    // Unlike the 401 path, this login page shows the message
                                    // CanAutoLogin returned in strError.
                                    App.user.IsLoggedIn = false;
                                    App.user.ErrorMessage = strError;
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        if (hud != null) hud.Dismiss();
                                        Navigation.PushModalAsync(new LoginPage(ilm, App.user.ErrorMessage));
                                    });
                                }
                                else
                                {
                                    App.user.ErrorMessage = "";
                                    strError = "";
                                    App.user.IsLoggedIn = true;
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        // The retried save runs inside the main-thread callback,
                                        // after the re-login has replaced the API URL. If the body
                                        // is not "1", the hud is dismissed and the failure told.
                                        var updateResponse = await dataHelper.UpdateEmail(email, AppSettings.LoginGuid);
                                        if (hud != null) hud.Dismiss();
                                        // A null Content and a body other than "1" both lead to
                                        // the failure alert in the else branch.
                                        if (updateResponse.Content != null && updateResponse.Content.ReadAsStringAsync().Result == "1")
                                        {
                                            if (App.user != null && App.user.ParentRecord != null)
                                                App.user.ParentRecord.ElinkUserEmail = email;
                                            Device.BeginInvokeOnMainThread(async () =>
                                            {
                                                if (hud != null) hud.Dismiss();

                                                Label lblTitle = new Label
                                                {
                                                    Text = "My Stop",
                                                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                                                };

                                                Label lblMessage = new Label
                                                {
                                                    Text = "Email Address was saved successfully",
                                                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                                                };
                                                await DisplayAlert(lblTitle.Text, lblMessage.Text, "Ok");
                                            });
                                        }
                                        else
                                            await DisplayAlert("My Stop", "Unable to save email", "Ok");
                                    });
                                }
                            }
                            else
                            {
                                // A district whose URL matches the one already in use gets the
                                // same message as a failed lookup, so the two cases look alike to
                                // the user.
                                response.StatusCode = System.Net.HttpStatusCode.NotFound;
                                response.ReasonPhrase = "Unable to save email";
                                if (hud != null) hud.Dismiss();
                                await DisplayAlert("My Stop", response.ReasonPhrase, "Ok");
                            }
                        }
                        else
                        {
                            // Reached when the lookup succeeded but yielded no Client object.
                            response.StatusCode = System.Net.HttpStatusCode.NotFound;
                            response.ReasonPhrase = "Unable to save email";
                            if (hud != null) hud.Dismiss();
                            await DisplayAlert("My Stop", response.ReasonPhrase, "Ok");
                        }

                    }
                }
                else
                {
                    // Offline at lookup time: the hud is dismissed and the same no-network text as
                    // the first check is shown, without a title from AppStrings.
                    if (hud != null) hud.Dismiss();
                    await DisplayAlert("My Stop", AppStrings.NoNetworkConnection, "Ok");
                }
            }
            else
            {
                // display an alert
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Any other status, such as 500, shows the server's reason phrase as the alert
                    // message.
                    if (hud != null) hud.Dismiss();
                    await DisplayAlert("My Stop", response.ReasonPhrase, "Ok");
                });
            }
        }

        /// <summary>
        /// Returns true only when the whole string matches the address pattern. It returns false on
        /// a mismatch or on any exception, which is also reported to App Center Crashes.
        /// </summary>
        bool IsValid(string emailaddress)
        {
            try
            {
                string strRegex = @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
                    @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$";
                return (new Regex(strRegex, RegexOptions.IgnoreCase)).IsMatch(emailaddress);
            }
            catch(FormatException ex) {
                // A FormatException gets its own catch but is handled exactly like the general
                // case: tracked, then treated as invalid.
                Crashes.TrackError(ex, null);
                return false;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, null);
                return false;
            }
        }
    }
}
