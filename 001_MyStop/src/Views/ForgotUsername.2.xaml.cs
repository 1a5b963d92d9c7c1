/*
 * Lets a user ask the server to email their username to a given address. SubmitButtonClicked
 * checks connectivity and the email entry, shows a progress overlay, calls
 * DataHelper.RetrieveUserName, and maps the HTTP status and a short text body to an alert. A 404
 * triggers a lookup of the client record for the device serial. When that record names a different
 * service URL, AppSettings.ApiUrl is switched and the request is retried once. The constructor and
 * the appearance hooks keep AppSettings.IsSchoolDistrictFound true only while the page is on
 * screen, and the optional contact view model decides whether the district contact button appears.
 */
using MyStop.models;
using Plugin.Connectivity;
using System;
using System.Net;
using System.Net.Http;
using Xamarin.Forms;

namespace MyStop.views
{
    public partial class ForgotUsername : ContentPage
    {
        /// <summary>
        /// Optional district contact details passed in by the caller; may be null, so both the
        /// constructor's button setup and ContactInfoBtnClicked test it before use.
        /// </summary>
        ContactInfoViewModel _contactInfoViewModel;

        public ForgotUsername(ContactInfoViewModel contactInfoViewModel)
        {
            InitializeComponent();
            this.Title = "Forgot Username";

            // The flag is set as soon as the page exists; OnAppearing sets it again and
            // OnDisappearing clears it, so it follows whether this page is showing.
            AppSettings.IsSchoolDistrictFound = true;
            // Top padding is 20 only on iOS, giving Thickness(10, 20, 10, 5) there and
            // Thickness(10, 0, 10, 5) on other platforms.
            this.Padding = new Thickness(10, Device.RuntimePlatform == Device.iOS ? 20 : 0, 10, 5);
            _contactInfoViewModel = contactInfoViewModel;

            // The contact button is shown only when there is a view model with at least one
            // non-blank email or phone number; a view model with both blank hides it just like a
            // null one.
            if (_contactInfoViewModel != null && (!string.IsNullOrWhiteSpace(_contactInfoViewModel.DistrictEmail) || !string.IsNullOrWhiteSpace(_contactInfoViewModel.DistrictPhoneNumber)))
            {
                BtnContactSchoolDist.Text = "Contact School District";
                BtnContactSchoolDist.IsVisible = true;
                BtnContactSchoolDist.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            }
            else
            {
                BtnContactSchoolDist.IsVisible = false;
            }
        }

        protected override void OnAppearing()
        {
            AppSettings.IsSchoolDistrictFound = true;
            base.OnAppearing();
        }

        /// <summary>
        /// Pushing DistrictContactInfo modally over this page also runs this, so the flag is false
        /// while that page is up and is set back to true by OnAppearing on return.
        /// </summary>
        protected override void OnDisappearing()
        {
            AppSettings.IsSchoolDistrictFound = false;
            base.OnDisappearing();
        }

        void OnTextChanged(object sender, EventArgs args)
        {
        }

        void CancelButtonClicked(object sender, EventArgs args)
        {
            // Cleared before popping; OnDisappearing clears it again once the pop completes.
            AppSettings.IsSchoolDistrictFound = false;
            Navigation.PopModalAsync();
        }

        void ContactInfoBtnClicked(object sender, EventArgs e)
        {
            if (_contactInfoViewModel != null)
            {
                // Repeats the constructor's test, so a tap opens the contact page only when there
                // is an email or phone number to show.
                if (!string.IsNullOrWhiteSpace(_contactInfoViewModel.DistrictEmail) ||
                !string.IsNullOrWhiteSpace(_contactInfoViewModel.DistrictPhoneNumber))
                {
                    Navigation.PushModalAsync(new DistrictContactInfo(_contactInfoViewModel));
                }
            }
        }
        /// <summary>
        /// Validates input, requests the username, and turns the reply into an alert or, for a
        /// locked account of a logged-in user, a login page.
        /// </summary>
        async void SubmitButtonClicked(object sender, EventArgs args)
        {
            // When offline, only an alert is shown and the method returns before the overlay
            // appears or any request is made.
            if (!CrossConnectivity.Current.IsConnected)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Only the Text of these labels reaches DisplayAlert.
                    var title = new Label { Text = resources.AppStrings.NoConnectionDialogTitle, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                    var body = new Label { Text = resources.AppStrings.NoNetworkConnection, FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)) };
                    await DisplayAlert(title.Text, body.Text, "Ok");
                });
                return;
            }

            string alertMsg = "";
            var dh = new Helpers.DataHelper();
            // Only null or empty text is rejected; whitespace-only input is sent on as the email.
            if (string.IsNullOrEmpty(EmailEntry.Text))
            {
                alertMsg = "Email Address is a required field";
                await DisplayAlert("My Stop", alertMsg, "Ok");
            }
            else
            {
                string email = EmailEntry.Text;

                // DependencyService.Get returns null when no platform implementation is
                // registered, which is why every Show and Dismiss below is guarded.
                var hud = DependencyService.Get<IHud>();
                if (hud != null)
                    hud.Show("Retrieving Username...");

                // Placeholder replaced by the awaited response; the lambdas capture this variable,
                // so the nested callbacks below read that same response.
                HttpResponseMessage resp = new HttpResponseMessage();
                // The request runs inside this main-thread callback, so the handler returns right
                // after queuing it; each result branch below dismisses the overlay before showing
                // its message.
                Device.BeginInvokeOnMainThread(async () =>
                    {
                        resp = await dh.RetrieveUserName(email);

                        // A 200 answer carries a short code in the body: the alerts show "1" as
                        // the username being emailed, "-2" as a locked account, "-3" as an
                        // unregistered device, and anything else gets the generic message.
                        if (resp.StatusCode == HttpStatusCode.OK)
                        {
                            if (resp.Content != null)
                            {
                                // Compared by exact string equality, so a body with quotes or
                                // surrounding whitespace falls through to the generic message.
                                string strUserName = resp.Content.ReadAsStringAsync().Result;

                                if (strUserName == "1")
                                {
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        if (hud != null)
                                            hud.Dismiss();
                                        await DisplayAlert("My Stop", "The requested Username information has been sent to the provided email address. Please check spam/junk folders for this email.", "Ok");
                                    });
                                }
                                else if (strUserName == "-2")
                                {
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        if (hud != null)
                                            hud.Dismiss();
                                        // A locked account sends a logged-in user to a new
                                        // LoginPage carrying the locked-account text; a user who
                                        // is not logged in only sees an alert.
                                        if (App.user != null && App.user.IsLoggedIn)
                                        {
                                            await Navigation.PushModalAsync(new LoginPage(App.current.CurrentLoginManager, "Your user account is locked. Please contact your school district."));
                                        }
                                        else
                                        {
                                            await DisplayAlert("My Stop", "Your user account is locked and the requested information could not be retrieved. Please contact your school district.", "Ok");
                                        }
                                    });
                                }
                                else if (strUserName == "-3")
                                {
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        if (hud != null)
                                            hud.Dismiss();
                                        await DisplayAlert("My Stop", "For security reasons, username cannot be released to an unregistered My Stop device.  Please contact the school district for login credentials. ", "Ok");
                                    });
                                }
                                else
                                {
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        if (hud != null)
                                            hud.Dismiss();
                                        await DisplayAlert("My Stop", "Username could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                    });
                                }
                            }
                            else
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (hud != null)
                                        hud.Dismiss();
                                    await DisplayAlert("My Stop", "Username could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                });
                            }
                        }
                        else if (resp.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            // A 500 answer is read with the same code mapping as a 200.
                            string strUserName = resp.Content.ReadAsStringAsync().Result;

                            if (strUserName == "1")
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (hud != null)
                                        hud.Dismiss();
                                    await DisplayAlert("My Stop", "The requested Username information has been sent to the provided email address. Please check spam/junk folders for this email.", "Ok");
                                });
                            }
                            else if (strUserName == "-2")
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (hud != null)
                                        hud.Dismiss();
                                    if (App.user != null && App.user.IsLoggedIn)
                                    {
                                        await Navigation.PushModalAsync(new LoginPage(App.current.CurrentLoginManager, "Your user account is locked. Please contact your school district."));
                                    }
                                    else
                                    {
                                        await DisplayAlert("My Stop", "Your user account is locked and the requested information could not be retrieved. Please contact your school district.", "Ok");
                                    }
                                });
                            }
                            else if (strUserName == "-3")
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (hud != null)
                                        hud.Dismiss();
                                    await DisplayAlert("My Stop", "For security reasons, username cannot be released to an unregistered My Stop device.  Please contact the school district for login credentials. ", "Ok");
                                });
                            }
                            else
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (hud != null)
                                        hud.Dismiss();
                                    // For an unrecognised body, a reason phrase containing "Unable
                                    // to connect/apply" is shown verbatim; any other phrase is
                                    // replaced by the generic message.
                                    if (resp.ReasonPhrase.Contains("Unable to connect/apply"))
                                   {
                                       await DisplayAlert("My Stop", resp.ReasonPhrase, "Ok");
                                   }
                                   else
                                   {
                                       await DisplayAlert("My Stop", "Username could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                   }
                                });
                            }
                        }
                        else if (resp.StatusCode == HttpStatusCode.NotFound)
                        {
                            // On a 404, the client record for AppSettings.Serial is fetched and
                            // its ServiceUrl compared with AppSettings.ApiUrl; connectivity is
                            // checked again first, and being offline at this point yields the
                            // generic message.
                            if (CrossConnectivity.Current.IsConnected)
                            {
                                // For serial ABC123 this requests
                                // ClientListAdmin/getclientbyserialnumber/ABC123, resolved against
                                // the HttpClient's base address.
                                var strUri = "ClientListAdmin/getclientbyserialnumber/" + AppSettings.Serial;
                                HttpResponseMessage response = new HttpResponseMessage();
                                response = await WebServices.MyStopHttpClient.Azure.GetAsync(strUri);

                                if (!response.IsSuccessStatusCode)
                                {
                                    resp.StatusCode = HttpStatusCode.NotFound;
                                    if (hud != null)
                                        hud.Dismiss();
                                    await DisplayAlert("My Stop", "Username could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                }
                                else
                                {
                                    var result = await response.Content.ReadAsStringAsync();
                                    // The body is deserialized as a Client; a null result, such as
                                    // from a JSON null body, gets the generic message.
                                    Client item = Newtonsoft.Json.JsonConvert.DeserializeObject<Client>(result);
                                    if (item != null)
                                    {
                                        // Set to true whenever a client record comes back, whether
                                        // or not the retry below happens.
                                        AppSettings.IsSchoolDistrictFound = true;
                                        // When the stored URL already equals the client's
                                        // ServiceUrl, a retry would go to the same place, so the
                                        // generic message is shown instead.
                                        if (AppSettings.ApiUrl == item.ServiceUrl)
                                        {
                                            resp.StatusCode = HttpStatusCode.NotFound;
                                            if (hud != null)
                                                hud.Dismiss();
                                            await DisplayAlert("My Stop", "Username could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                        }
                                        else
                                        {
                                            // Replaces the stored API URL with the client's before
                                            // the retry, and it stays replaced whatever the retry
                                            // returns.
                                            AppSettings.ApiUrl = item.ServiceUrl;
                                            Device.BeginInvokeOnMainThread(async () =>
                                            {
                                                HttpResponseMessage result_username = new HttpResponseMessage();
                                                // A single retry with the same email; only its body
                                                // is examined, not its status code.
                                                result_username = await dh.RetrieveUserName(email);

                                                if (result_username.Content != null)
                                                {
                                                    string strusername = result_username.Content.ReadAsStringAsync().Result;
                                                    // Only "1" counts as success here; unlike the first
                                                    // attempt, "-2", "-3" and everything else share the
                                                    // generic message.
                                                    if (strusername == "1")
                                                    {
                                                        if (hud != null)
                                                            hud.Dismiss();
                                                        await DisplayAlert("My Stop", "The requested Username information has been sent to the provided email address. Please check spam/junk folders for this email.", "Ok");
                                                    }
                                                    else
                                                    {
                                                        if (hud != null)
                                                            hud.Dismiss();
                                                        await DisplayAlert("My Stop", "Username could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                                    }
                                                }
                                                else
                                                {
                                                    if (hud != null)
                                                        hud.Dismiss();
                                                    await DisplayAlert("My Stop", "Username could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                                }
                                            });
                                        }
                                    }
                                    else
                                    {
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            if (hud != null)
                                                hud.Dismiss();
                                            DisplayAlert("My Stop", "Username could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                        });
                                    }
                                }
                            }
                            else
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    if (hud != null)
                                        hud.Dismiss();
                                    DisplayAlert("My Stop", "Username could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                });
                            }
                        }
                        else
                        {
                            // Any other status, such as 400 or 401, ends with the generic message.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (hud != null)
                                    hud.Dismiss();
                                DisplayAlert("My Stop", "Username could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                            });
                        }
                    });
            }
            
        }
    }
}
