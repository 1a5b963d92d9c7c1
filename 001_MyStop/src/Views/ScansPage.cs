/*
 * Shows the signed-in user's scans as a grouped list with a disclaimer below it, and refreshes
 * them from the server each time the page appears. OnAppearing checks connectivity, shows the hud
 * and calls DataHelper.GetLatestScans. On success it rebinds the list to App.user.ScansGrouped. On
 * 401 it tries an automatic login and retries once, and falls back to the login page if that login
 * fails. On 404 it looks the client up by stored serial and then reports an error, moves to a new
 * ApiUrl and logs in again, or wipes stored credentials and opens the login page. State is shared
 * through App.user, App.current and AppSettings.
 */
using Plugin.Connectivity;
using System;
using System.Threading;
using Xamarin.Forms;
using MyStop.resources;
using MyStop.WebServices;

namespace MyStop.views
{
    public class ScansPage : ContentPage
    {
        /** MEMBERS **/
        private CancellationTokenSource scancts;
        /// <summary>
        /// The grouped ListView; it is bound once in the constructor and bound again after each
        /// successful refresh, so these settings must match in both places.
        /// </summary>
        private ListView list;
        /// <summary>
        /// The templates are held in fields so the rebinding in OnAppearing reuses the same
        /// template objects instead of building new ones on every refresh.
        /// </summary>
        private DataTemplate grpHeaderDataTemplate = new DataTemplate(typeof(ScanHeaderCell));
        private DataTemplate cellDataTemplate = new DataTemplate(typeof(ScansCell));

        /** CTOR **/
        public ScansPage()
        {
            // iOS gets 20 units of top padding and every other platform gets 0; the side and
            // bottom padding are the same on all platforms.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    Padding = new Thickness(10, 20, 10, 5);
                    break;
                default:
                    Padding = new Thickness(10, 0, 10, 5);
                    break;
            }

            Title = MyStop.resources.AppStrings.Scans;
            if (Device.RuntimePlatform == Device.iOS)
            {
                // The tab icon is set only on iOS; other platforms keep no icon.
                this.Icon = "listSelected.png";
            }

            list = new ListView();

			// The first binding shows whatever App.user.ScansGrouped already holds, so cached
			// scans appear before the refresh in OnAppearing completes. Grouping uses
			// ScanHeaderCell for each group header, and HasUnevenRows lets each ScansCell size
			// itself.
			list.ItemsSource = App.user.ScansGrouped;
			list.IsGroupingEnabled = true;
			list.GroupHeaderTemplate = grpHeaderDataTemplate;
			list.HasUnevenRows = true;
            list.ItemTemplate = cellDataTemplate;

            var noScansLabel = new Label
            {
                Text = MyStop.resources.AppStrings.NoScansFound
            };
            noScansLabel.HorizontalTextAlignment = TextAlignment.Center;
            noScansLabel.VerticalTextAlignment = TextAlignment.Center;
            noScansLabel.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label));
            noScansLabel.FontAttributes = FontAttributes.Bold;

            var disclaimerLabel = new Label
            {
                Text = MyStop.resources.AppStrings.ScansDisclaimer,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
            };

            var disclaimerLayout = new StackLayout
            {
                Children = { disclaimerLabel },
                Padding = new Thickness(0, 8, 0, 0)
            };

            // Spacing is 0, so the 8-unit top padding on disclaimerLayout is the only gap between
            // the list and the disclaimer.
            var sl = new StackLayout
            {
                Children = { list, disclaimerLayout },
                Padding = (Thickness)new Thickness(10),
                Spacing = 0,
                Orientation = StackOrientation.Vertical,
                
            };

            Content = sl;

        }

        protected override void OnDisappearing()
        {
			base.OnDisappearing();
        }
        protected async override void OnAppearing()
        {
            // When there is no connection, the alert is queued and the method returns before the
            // hud is shown or base.OnAppearing runs. The two labels only carry text; DisplayAlert
            // receives just their Text values.
            if(!CrossConnectivity.Current.IsConnected)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var title = new Label
                    {
                        Text = MyStop.resources.AppStrings.NoConnectionDialogTitle,
                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                    };

                    var txt = new Label
                    {
                        Text = MyStop.resources.AppStrings.NoNetworkConnection,
                        FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                    };
                    await DisplayAlert(title.Text, txt.Text, "Ok");
                });
                return;
            }
            // The hud service may resolve to null, so every Show and Dismiss below checks for null
            // first.
            var hud = DependencyService.Get<IHud>(DependencyFetchTarget.GlobalInstance);
            if (hud != null)
                hud.Show("Refreshing Scans...");
            // IsSetupLoaded is cleared before the refresh and is not set back anywhere in this
            // method.
            App.current.IsSetupLoaded = false;
            try
            {
                var ret = new System.Net.Http.HttpResponseMessage();

                var dataHelper = new Helpers.DataHelper();
                // The empty response created above is replaced by the awaited result, so ret
                // always holds the server's reply.
                ret = await dataHelper.GetLatestScans();
                if (ret.IsSuccessStatusCode)
                {
                    // The list picks up App.user.ScansGrouped as it stands after GetLatestScans
                    // returns.
                    list.ItemsSource = App.user.ScansGrouped;
                    list.IsGroupingEnabled = true;
                    list.GroupHeaderTemplate = grpHeaderDataTemplate;
                    list.HasUnevenRows = true;
                    list.ItemTemplate = cellDataTemplate;

                    if (hud != null)
                        hud.Dismiss();
                }
                else
                {
                    var errMsg = "";
                    // Status 401 means the stored login has been rejected, so the code tries the
                    // saved LoginID and Password again through the current login manager.
                    if ((int)ret.StatusCode == (int)System.Net.HttpStatusCode.Unauthorized)
                    {
                        ILoginManager ilm = App.current.CurrentLoginManager;
                        dataHelper = new Helpers.DataHelper();
                        // When CanAutoLogin fails, errMsg carries the reason. The user is marked
                        // logged out, and MainPage is replaced outright by a LoginPage showing
                        // that message instead of having one pushed on top.
                        if(!dataHelper.CanAutoLogin(AppSettings.LoginID, AppSettings.Password, ilm, out errMsg))
                        {
                            App.user.IsLoggedIn = false;
                            App.user.ErrorMessage = errMsg;
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (hud != null)
                                    hud.Dismiss();
                                App.current.MainPage = new LoginPage(ilm, App.user.ErrorMessage);
                            });
                        }
                        else
                        {
                            // Retried once after the new login. If the retry fails, the hud is
                            // dismissed and the reason shown.
                            ret = await dataHelper.GetLatestScans();
                            // The retry result comes back after an await, so the list rebinding
                            // and the hud dismissal are sent to the main thread.
                            if(ret.IsSuccessStatusCode)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    list.ItemsSource = App.user.ScansGrouped;
                                    list.IsGroupingEnabled = true;
                                    list.GroupHeaderTemplate = grpHeaderDataTemplate;
                                    list.HasUnevenRows = true;
                                    list.ItemTemplate = cellDataTemplate;
                                    if (hud != null)
                                        hud.Dismiss();
                                });
                            }
                            else
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (hud != null)
                                        hud.Dismiss();
                                    await DisplayAlert("My Stop", ret.ReasonPhrase, "Ok");
                                });
                            }
                        }
                    }
                    else if ((int)ret.StatusCode == (int)System.Net.HttpStatusCode.NotFound)
                    {
                        // The 404 branch checks connectivity again before making the client
                        // lookup. When offline, it only shows the original reason phrase.
                        if (CrossConnectivity.Current.IsConnected)
                        {
                            // The path is relative to the MyStopHttpClient.Azure client and looks
                            // the district up by the serial saved in AppSettings.
                            string requestString = "ClientListAdmin/getclientbyserialnumber/" + AppSettings.Serial;

                            var taskResp = new System.Net.Http.HttpResponseMessage();
                            taskResp = await MyStopHttpClient.Azure.GetAsync(requestString);
                            if (!taskResp.IsSuccessStatusCode)
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    if (hud != null)
                                        hud.Dismiss();
                                    await DisplayAlert("My Stop", taskResp.ReasonPhrase, "Ok");
                                });
                            }
                            else
                            {
                                // The body is read by blocking on .Result and is deserialized into
                                // a Client; a JSON body of null produces a null foundClient and
                                // leads to the reset branch.
                                var foundClient = Newtonsoft.Json.JsonConvert.DeserializeObject<models.Client>(taskResp.Content.ReadAsStringAsync().Result);
                                if (foundClient != null)
                                {
                                    AppSettings.IsSchoolDistrictFound = true;
                                    // When the lookup returns the same service URL the app already
                                    // uses, there is no other server to switch to, so only a
                                    // generic alert is shown.
                                    if (AppSettings.ApiUrl == foundClient.ServiceUrl)
                                    {
                                        Device.BeginInvokeOnMainThread(async () =>
                                        {
                                            if (hud != null)
                                                hud.Dismiss();
                                            await DisplayAlert("My Stop", "Unable to get student scans", "Ok");
                                        });
                                    }
                                    else
                                    {
                                        // ApiUrl is changed before CanAutoLogin is called. When
                                        // that login fails, the LoginPage is pushed modally here,
                                        // unlike the 401 path, which replaces MainPage.
                                        AppSettings.ApiUrl = foundClient.ServiceUrl;
                                        ILoginManager ilm = App.current.CurrentLoginManager;
                                        if (!dataHelper.CanAutoLogin(AppSettings.LoginID, AppSettings.Password, ilm, out errMsg))
                                        {
                                            App.user.IsLoggedIn = false;
                                            App.user.ErrorMessage = errMsg;
                                            Device.BeginInvokeOnMainThread(() =>
                                            {
                                                if (hud != null)
                                                    hud.Dismiss();
                                                Navigation.PushModalAsync(new LoginPage(ilm,App.user.ErrorMessage));
                                            });
                                        }
                                        else
                                        {
                                            // After a successful login on the new URL, the error
                                            // state is cleared and the scans are fetched again on
                                            // the main thread. The hud is dismissed once that call
                                            // completes, and its response is not inspected.
                                            App.user.ErrorMessage = "";
                                            errMsg = "";
                                            App.user.IsLoggedIn = true;
                                            Device.BeginInvokeOnMainThread(async () =>
                                            {
                                                await dataHelper.GetLatestScans();
                                                if (hud != null)
                                                    hud.Dismiss();
                                            }); 
                                        }
                                    }
                                }
                                else
                                {
                                    //send to login
                                    AppSettings.IsSchoolDistrictFound = false;
                                    // No client matches the serial, so every stored login and
                                    // district setting is emptied and BusData is dropped. The user
                                    // must pick a district and sign in from scratch.
                                    AppSettings.LoginID = "";
                                    AppSettings.LoginGuid = "";
                                    AppSettings.Password = "";
                                    App.user.IsLoggedIn = false;
                                    App.current.BusData = null;
                                    AppSettings.ApiUrl = "";
                                    AppSettings.SchoolDistrict = "";
                                    AppSettings.Serial = "";
                                    if (hud != null) { hud.Dismiss(); }
									// The hud is dismissed before the login page is built and
									// pushed, so it never stays over the modal page.
									Page p = App.GetLoginPage(App.current.CurrentLoginManager);
									Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        await Navigation.PushModalAsync(p);
                                    });
                                }
                            }

                        }
                        else
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                if (hud != null)
                                    hud.Dismiss();
                                await DisplayAlert("My Stop", ret.ReasonPhrase, "Ok");
                            });
                        }
                    }
                    else
                    {
                        // Any other failing status shows the server's reason phrase under the
                        // app's title.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if (hud != null)
                                hud.Dismiss();
                            await DisplayAlert("My Stop", ret.ReasonPhrase, "Ok");
                        });
                    }
                }
                // base.OnAppearing runs only when the try block finishes without throwing; the
                // offline early return also skips it.
                base.OnAppearing();
            }
            catch(Exception ex)
            {
                // Exceptions are reported to App Center and the hud is dismissed, and no alert is
                // shown to the user.
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                if (hud != null)
                    hud.Dismiss();
            }
        }
    }
}
