/*
 * Code-behind for a XAML page where a user asks for their password by entering a username and
 * email address. The optional contact view model decides whether the "Contact School District"
 * button is shown and is passed on to DistrictContactInfo and ForgotUsername. Submit checks
 * connectivity and required fields, shows an optional progress HUD, checks the host, then calls
 * DataHelper.VerifyForgotPswdInfo and turns the response body ("1", "-2", "-3" or anything else)
 * into a message. On 404, it looks up the device's client record by serial number and, if that
 * gives a different service URL, stores it in AppSettings.ApiUrl and retries once. The page sets
 * the shared AppSettings.IsSchoolDistrictFound flag to true on construction and clears it on
 * Cancel and on disappearing.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MyStop.models;
using MyStop.Helpers;
using System.Net.Http;
using Newtonsoft.Json;
using MyStop.WebServices;
using MyStop.resources;

namespace MyStop.views
{	
	public partial class ForgotPassword : ContentPage
	{
        /// <summary>
        /// May be null; null hides the contact button, makes ContactInfoBtnClicked return early,
        /// and is passed unchanged to ForgotUsername.
        /// </summary>
        ContactInfoViewModel _contactInfoViewModel = null;

        public ForgotPassword(ContactInfoViewModel contactInfoViewModel)
		{
			// Must run first: it creates BtnContactSchoolDist, UserNameEntry and EmailEntry from
			// the XAML, and the code below and the handlers use them.
			InitializeComponent ();
			Title = "Forgot Password";
            AppSettings.IsSchoolDistrictFound = true;
			var topPadding = 0.0;
			if (Device.RuntimePlatform == Device.iOS)
			{
				topPadding = 20;
			}
			Padding = new Thickness(10, topPadding, 10, 5);
            _contactInfoViewModel = contactInfoViewModel;
            // The button is shown only when the view model exists and has at least one non-blank
            // contact value; for example, a phone set with a blank email still shows it.
            // ContactInfoBtnClicked repeats the same test.
            if (_contactInfoViewModel ==null)
            {
                BtnContactSchoolDist.IsVisible = false;                
            }
            else
            {
                if(String.IsNullOrWhiteSpace(_contactInfoViewModel.DistrictEmail) && String.IsNullOrWhiteSpace(_contactInfoViewModel.DistrictPhoneNumber))
                {
                    BtnContactSchoolDist.IsVisible = false;
                }
                else
                {
                    BtnContactSchoolDist.Text = "Contact School District";
                    BtnContactSchoolDist.IsVisible = true;
                    BtnContactSchoolDist.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                }                
            }
		}

        /// <summary>
        /// Cleared on every disappearance; CancelButtonClicked also clears it before popping.
        /// </summary>
        protected override void OnDisappearing()
        {
            AppSettings.IsSchoolDistrictFound = false;
            base.OnDisappearing();
        }

        void OnTextChanged(object sender, EventArgs args)
		{
		}
        private void CancelButtonClicked(object sender, EventArgs args)
        {
            AppSettings.IsSchoolDistrictFound = false;
            this.Navigation.PopModalAsync();
        }
        private async void SubmitButtonClicked(object sender, EventArgs args)
        {
            // When offline, only an alert is shown; no HUD is started and no request is made.
            if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var title = new Label { Text = AppStrings.NoConnectionDialogTitle, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                    var message = new Label { Text = AppStrings.NoNetworkConnection, FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)) };
                    await this.DisplayAlert(title.Text, message.Text, "Ok");
                });
            }
            else
            {
                string errorMessage = "";
                var dh = new DataHelper();
                // IsNullOrEmpty lets whitespace-only input through; for example, "  " in both
                // fields passes this check and is sent to the service.
                if (string.IsNullOrEmpty(UserNameEntry.Text) || string.IsNullOrEmpty(EmailEntry.Text))
                {
                    errorMessage = "Username and Email Address fields are required";
                    await this.DisplayAlert("My Stop", errorMessage, "Ok");
                    return;
                }
                // Copied before the queued work runs, so later edits to the fields do not change
                // the request.
                string email = EmailEntry.Text;
                string userName = UserNameEntry.Text;
                
                // The HUD service is optional, so every Show and Dismiss below is guarded by a
                // null check.
                var hud = DependencyService.Get<IHud>();
                if(hud != null)
                {
                    hud.Show("Retrieving Password...");
                }
                // The request runs in a lambda queued on the main thread; the outer handler does
                // not await it and returns right after queuing.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    
                    // If the host check fails, the HUD is dismissed and no request is sent.
                    if (!dh.CheckIfHostReachable())
                    {
                        if (hud != null)
                        {
                            hud.Dismiss();
                        }
                        await this.DisplayAlert("My Stop", "Unable to connect with the service", "Ok");

                    }
                    else
                    {
                        var response = await dh.VerifyForgotPswdInfo(userName, email);
                        // On 200, the body is a result code: "1" means the details were emailed,
                        // "-2" a locked account, "-3" an unregistered device, and any other value
                        // gets the generic failure message.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            if (response.Content != null)
                            {
                                // The body is read synchronously through Result, and the codes are
                                // matched exactly, so a body such as "\"1\"" or "1\n" falls to the
                                // generic message.
                                var data = response.Content.ReadAsStringAsync().Result;
                                if (data == "1")
                                {
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        if (hud != null)
                                        {
                                            hud.Dismiss();
                                        }
                                        await DisplayAlert("My Stop", "The requested Password information has been sent to the provided email address. Please check spam/junk folders for this email."
                                            , "Ok");
                                    });
                                }
                                else if (data == "-2")
                                {
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        if (hud != null)
                                        {
                                            hud.Dismiss();
                                        }
                                        // For a locked account, a logged-in user is sent to a new
                                        // LoginPage carrying the lock message; otherwise only an
                                        // alert is shown.
                                        if (App.user != null && App.user.IsLoggedIn)
                                        {
                                            await this.Navigation.PushModalAsync(new LoginPage(App.current.CurrentLoginManager, "Your user account is locked. Please contact your school district."));
                                        }
                                        else
                                        {
                                            await this.DisplayAlert("My Stop", "Your user account is locked and the requested information could not be retrieved. Please contact your school district.", "Ok");
                                        }
                                    });
                                }
                                else if (data == "-3")
                                {
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        if (hud != null)
                                        {
                                            hud.Dismiss();
                                        }
                                        await this.DisplayAlert("My Stop", "For security reasons, password cannot be released to an unregistered My Stop device.  Please contact the school district for login credentials. ", "Ok");
                                    });
                                }
                                else
                                {
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        if (hud != null)
                                        {
                                            hud.Dismiss();
                                        }
                                        await this.DisplayAlert("My Stop", "Password could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                    });
                                }
                            }
                        }
                        else if(response.StatusCode == System.Net.HttpStatusCode.InternalServerError )
                        {
                            var data = response.Content.ReadAsStringAsync().Result;
                            if (data == "1")
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (hud != null)
                                    {
                                        hud.Dismiss();
                                    }
                                    await DisplayAlert("My Stop", "The requested Password information has been sent to the provided email address. Please check spam/junk folders for this email."
                                        , "Ok");
                                });
                            }
                            else if (data == "-2")
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (hud != null)
                                    {
                                        hud.Dismiss();
                                    }
                                    if (App.user != null && App.user.IsLoggedIn)
                                    {
                                        await this.Navigation.PushModalAsync(new LoginPage(App.current.CurrentLoginManager, "Your user account is locked. Please contact your school district."));
                                    }
                                    else
                                    {
                                        await this.DisplayAlert("My Stop", "Your user account is locked and the requested information could not be retrieved. Please contact your school district.", "Ok");
                                    }
                                });

                            }
                            else if (data == "-3")
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (hud != null)
                                    {
                                        hud.Dismiss();
                                    }
                                    await this.DisplayAlert("My Stop", "For security reasons, password cannot be released to an unregistered My Stop device.  Please contact the school district for login credentials. ", "Ok");
                                });
                            }
                            else
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    if (hud != null)
                                    {
                                        hud.Dismiss();
                                    }
                                    // A reason phrase containing "Unable to connect/apply" is
                                    // shown verbatim; any other phrase gets the generic message.
                                    if (response.ReasonPhrase.Contains("Unable to connect/apply"))
                                    {
                                        this.DisplayAlert("My Stop", response.ReasonPhrase, "Ok");
                                    }
                                    else
                                    { 
                                        this.DisplayAlert("My Stop", "Password could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                    }
                                });
                            }
                        }
                        else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            // Connectivity is checked again because this branch makes another
                            // network call; when offline, it shows the generic message.
                            if (Plugin.Connectivity.CrossConnectivity.Current.IsConnected)
                            {
                                // The path is relative to the base address of
                                // MyStopHttpClient.Azure and ends with AppSettings.Serial.
                                var ClientQuery = "ClientListAdmin/getclientbyserialnumber/" + AppSettings.Serial;
                                HttpResponseMessage httpResponse = new HttpResponseMessage();
                                httpResponse = await MyStopHttpClient.Azure.GetAsync(ClientQuery);
                                if (!httpResponse.IsSuccessStatusCode)
                                {
                                    response.StatusCode = System.Net.HttpStatusCode.NotFound;
                                    if (hud != null)
                                    {
                                        hud.Dismiss();
                                    }
                                    await this.DisplayAlert("My Stop", "Password could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                }
                                else
                                {
                                    // A missing or unparsable client record ends in the generic
                                    // failure message.
                                    Client client = JsonConvert.DeserializeObject<Client>(await httpResponse.Content.ReadAsStringAsync());

                                    if (client != null)
                                    {
                                        // Set as soon as a client record is found, whether or not
                                        // a retry follows.
                                        AppSettings.IsSchoolDistrictFound = true;
                                        // If the stored URL already equals the client's URL, a
                                        // retry would repeat the same request, so it stops with
                                        // the generic message.
                                        if (AppSettings.ApiUrl == client.ServiceUrl)
                                        {
                                            response.StatusCode = System.Net.HttpStatusCode.NotFound;
                                            if (hud != null)
                                            {
                                                hud.Dismiss();
                                            }
                                            await this.DisplayAlert("My Stop", "Password could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                        }
                                        else
                                        {
                                            // Example: ApiUrl holds A and the client reports B, so
                                            // ApiUrl becomes B before the single retry below.
                                            AppSettings.ApiUrl = client.ServiceUrl;
                                            Device.BeginInvokeOnMainThread(async () =>
                                            {
                                                // The retry checks only whether the body is exactly
                                                // "1"; its status code is ignored, and "-2" or "-3"
                                                // get the generic message rather than their own.
                                                var res = await dh.VerifyForgotPswdInfo(userName, email);
                                                if (res.Content != null)
                                                {
                                                    if (res.Content.ReadAsStringAsync().Result == "1")
                                                    {
                                                        if (hud != null)
                                                        {
                                                            hud.Dismiss();
                                                        }
                                                        await this.DisplayAlert("My Stop", "The requested Password information has been sent to the provided email address. Please check spam/junk folders for this email.", "Ok");
                                                    }
                                                    else
                                                    {
                                                        if (hud != null)
                                                        {
                                                            hud.Dismiss();
                                                        }
                                                        await this.DisplayAlert("My Stop", "Password could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                                    }
                                                }
                                                else
                                                {
                                                    if (hud != null)
                                                    {
                                                        hud.Dismiss();
                                                    }
                                                    await this.DisplayAlert("My Stop", "Password could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                                }
                                            });
                                        }

                                    }
                                    else
                                    {
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            if (hud != null)
                                            {
                                                hud.Dismiss();
                                            }
                                            this.DisplayAlert("My Stop", "Password could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                        });
                                    }
                                }
                            }
                            else
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    if (hud != null)
                                    {
                                        hud.Dismiss();
                                    }
                                    this.DisplayAlert("My Stop", "Password could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                                });
                            }
                        }
                        else
                        {
                            // Any other status code gets the generic failure message.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (hud != null)
                                {
                                    hud.Dismiss();
                                }
                                this.DisplayAlert("My Stop", "Password could not be retrieved based on the information provided. Please contact your school district.", "Ok");
                            });
                        }
                    }
                });
            }

        }

        private void ContactInfoBtnClicked(Object sender, EventArgs e)
        {
            // The same guard that hid the button in the constructor, so a hidden button would do
            // nothing here either.
            if(_contactInfoViewModel == null)
            {
                return;
            }
            if(String.IsNullOrWhiteSpace(_contactInfoViewModel.DistrictEmail) && String.IsNullOrWhiteSpace(_contactInfoViewModel.DistrictPhoneNumber))
            {
                return;
            }

            // DistrictContactInfo sets IsSchoolDistrictFound to true again in its own constructor,
            // after this page's OnDisappearing may have cleared it.
            this.Navigation.PushModalAsync(new DistrictContactInfo(_contactInfoViewModel));
        }

        private void BtnForgotUserName_OnBtnClicked(Object sender, EventArgs e)
        {
            // The view model is passed on even when null.
            this.Navigation.PushModalAsync(new ForgotUsername(_contactInfoViewModel));
        }
    }
}
