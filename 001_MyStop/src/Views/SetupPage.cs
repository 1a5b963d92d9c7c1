/*
 * Builds a settings screen with the user's notification list, account buttons and server and app
 * version labels, and refreshes it from the server each time the page appears. The constructor
 * binds the ListView to App.user.Notifications and keeps the labels in fields, so OnAppearing can
 * update those same controls after DataHelper.GetLatestSetupData returns. OnAppearing branches on
 * the HTTP status. OK refreshes the view, NotFound looks the client up by serial number to switch
 * service URL or reset the stored login, Unauthorized retries automatic login, and any other
 * status shows its reason phrase. An "errorsaving" message subscription lives from OnAppearing
 * until OnDisappearing.
 */
using Microsoft.AppCenter.Crashes;
using MyStop.Helpers;
using MyStop.models;
using MyStop.resources;
using MyStop.WebServices;
using Newtonsoft.Json;
using Plugin.Connectivity;
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading;
using Xamarin.Forms;

namespace MyStop.views
{
    /// <summary>
    /// Page state lives in the fields below. Later refreshes change these controls in place rather
    /// than rebuilding Content.
    /// </summary>
    public class SetupPage : ContentPage
    {
        /// <summary>
        /// OnAppearing reassigns this ListView's ItemsSource after each successful refresh, so it
        /// shows the current App.user.Notifications.
        /// </summary>
        ListView list = new ListView();
        DataTemplate notifCellDataTemplate = new DataTemplate(typeof(NotificationCell));
        private CancellationTokenSource setupcts;
        /// <summary>
        /// Notification count taken at the last bind. Zero makes isNotifEnabled visible, and any
        /// other value hides it.
        /// </summary>
        int count;
        /// <summary>
        /// These label instances are replaced in the constructor. The replacements are the objects
        /// placed in the layout, and OnAppearing edits those through these fields.
        /// </summary>
        Label appVersionLabel = new Label ();
        Label versionLabel = new Label ();
        Label isNotifEnabled = new Label();
        /// <summary>
        /// Platform info service from DependencyService. When it is null the app version text stays
        /// empty instead of calling GetAppVersion.
        /// </summary>
        IInfoService appLbl;
        public SetupPage ()
        {
            Title = AppStrings.Setup;
            // Only iOS sets a tab icon and 20 units of top padding; other platforms get a top
            // padding of 0.
            if (Device.RuntimePlatform == Device.iOS)
                Icon = (FileImageSource)"setupSelected.png";

            double paddingtop;
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    paddingtop = 20;
                    break;
                default:
                    paddingtop = 0;
                    break;
            }
            Padding = new Thickness (10, paddingtop, 10, 5);
            // Tapping a row does nothing but clear the selection (see list_ItemTapped).
            list.ItemTapped += list_ItemTapped;
            ObservableCollection<Switch> switchlist = new ObservableCollection<Switch>();

            var logoutBtn = new Button {
                Text = "Logout",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            logoutBtn.Clicked += (sender, e) => App.Logout();

            var changePswdBtn = new Button 
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.FromHex("#4581ed"),
                Text = "Change Password",
                BindingContext = this,
                BackgroundColor = Color.Transparent,
                BorderWidth = 0,
                BorderColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            changePswdBtn.Clicked += changePswdBtn_Clicked;
            var emailBtn = new Button
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.FromHex("#4581ed"),
                Text = "Add/Edit Email Address",
                BindingContext = this,
                BackgroundColor = Color.Transparent,
                BorderWidth = 0,
                BorderColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            emailBtn.Clicked += emailBtn_Clicked;
            // Hidden by default. It is shown whenever the notification list is empty, both here
            // and after each refresh in OnAppearing.
            isNotifEnabled = new Label{Text = "Notifications are not enabled by the school district.", IsVisible = false, FontAttributes =FontAttributes.Bold, FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)), HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand};
            var mainlabel = new Label {
                Text = AppStrings.NotificationTableTitle,
                FontAttributes =FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            var mainstack = new StackLayout
            {
            };
            mainstack.Children.Add(mainlabel);

            var listview = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HeightRequest = 100
            };
            // The list is bound to the collection object itself, while count is a snapshot taken
            // now. An empty list at construction shows the "not enabled" message until OnAppearing
            // re-checks it.
            list.ItemsSource = App.user.Notifications;
            list.ItemTemplate = notifCellDataTemplate;
            list.HasUnevenRows = true;
            count = App.user.Notifications.Count;

            if (count == 0)
            {
                isNotifEnabled.IsVisible = true;
            }
            listview.Children.Add(list);
            var accountlabel = new Label
            {
                Text = "Account",
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            var button = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 10,
                Padding = new Thickness(0, 10, 0, 0)
            };
            button.Children.Add(accountlabel);
            // The password and email buttons are added only when Versioning.IsNewerThan(V20160841)
            // is true. Logout is always added, after them.
            if (Versioning.IsNewerThan(Versioning.V20160841))
            {
                button.Children.Add(changePswdBtn);
                button.Children.Add(emailBtn);
            }
            button.Children.Add(logoutBtn);
            versionLabel = new Label {
                Text = "Srv Version: " + AppSettings.ServiceVersion,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.End,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
            };
            // Fetched once here and reused by OnAppearing when it rebuilds the app version text.
            appLbl = DependencyService.Get<IInfoService>();
            appVersionLabel = new Label {
                Text = "App Version: " + (appLbl != null ? GetAppVersion(appLbl.AppVersionCode, appLbl.AppVersionName) : ""),
                VerticalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
            };
            var versionView = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.EndAndExpand
            };
            versionView.Children.Add(versionLabel);
            versionView.Children.Add (appVersionLabel);
            // The whole page scrolls, with the title, the empty-list message, the list, the
            // account buttons and the version row stacked in that order.
            this.Content = new ScrollView()
            {
                Content =new StackLayout
                {
                    Padding = 10,
                    Spacing = 0,
                    Children =
                    {
                        mainstack,
                        isNotifEnabled,
                        listview,
                        button,
                        versionView
                    }
                }
            };
        }

        /// <summary>
        /// Shows the loading hud while the AssociateEmail page is pushed modally; the hud is
        /// optional, so a missing IHud is skipped.
        /// </summary>
        private void emailBtn_Clicked(object sender, EventArgs e)
        {
            var hud = DependencyService.Get<IHud>();
            if (hud != null)
                hud.Show("Loading...");
            Navigation.PushModalAsync(new AssociateEmail());
            if (hud != null)
                hud.Dismiss();
        }

        /// <summary>
        /// Same pattern as emailBtn_Clicked, pushing ChangePassword instead.
        /// </summary>
        private void changePswdBtn_Clicked(object sender, EventArgs e)
        {
            var hud = DependencyService.Get<IHud>();
            if (hud != null)
                hud.Show("Loading...");
            Navigation.PushModalAsync(new ChangePassword());
            if (hud != null)
                hud.Dismiss();
        }

        /// <summary>
        /// Turns platform version info into display text. Android shows the version code unchanged,
        /// and other platforms reformat the version name.
        /// </summary>
        string GetAppVersion(string appVersion, string appVersionName)
        {
            if (Device.RuntimePlatform == Device.Android)
                return appVersion;
            try
            {
                string[] verName = appVersionName.Split('.');
                // The first dot-separated part is split at its first '0' into major and minor. For
                // example, "203.0.7" gives "2" before the '0', "3" after it, and part three "7",
                // so the result is "2.3.7". With no '0', IndexOf returns -1 and the whole first
                // part is used twice.
                string version = string.Empty + verName[0].Split('0')[0] + "." + verName[0].Substring(verName[0].IndexOf('0') + 1) + "." + verName[2];
                return version;
            }
            catch (Exception ex)
            {
                // A name with fewer than three dot-separated parts throws
                // IndexOutOfRangeException, and a null name throws NullReferenceException. Both
                // are reported to App Center and shown as "Undefined".
                Crashes.TrackError(ex);
                return "Undefined";
            }

        }

        /// <summary>
        /// Runs on every appearance. Being async void, its awaits let the page finish appearing
        /// while the refresh continues, and exceptions are caught below rather than returned.
        /// </summary>
        protected override async void OnAppearing()
        {
            // Any sender that publishes "errorsaving" with a string gets that string shown as an
            // alert on the main thread while this page is visible.
            MessagingCenter.Subscribe<SetupPage, string>(this, "errorsaving", (sender, arg) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DisplayAlert("My Stop", arg, "Ok");
                });
            });
            // When offline, only an alert is shown and the method returns before showing the hud
            // or fetching. base.OnAppearing is not reached in that case.
            if (!CrossConnectivity.Current.IsConnected)
            {

                Device.BeginInvokeOnMainThread( async () =>
                {
                    Label noConTitle = new Label { Text = AppStrings.NoConnectionDialogTitle , FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                    Label noConText = new Label { Text = AppStrings.NoNetworkConnection, FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)) };
                    await DisplayAlert(noConTitle.Text, noConText.Text, "Ok");
                });
                return;
            }
            var hud = DependencyService.Get<IHud>();
            // Every branch below dismisses this hud itself, often inside a main-thread callback,
            // so a new branch must do the same.
            hud?.Show("Refreshing Setup...");
            try
            {
                DataHelper dataHelper = new DataHelper();
                HttpResponseMessage ret = new HttpResponseMessage();
                ret = await dataHelper.GetLatestSetupData();

                // GetLatestSetupData has refreshed App.user, so the list and labels are rebound
                // from it.
                if (ret.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    count = App.user.Notifications.Count;
                    list.ItemsSource = App.user.Notifications;
                    
                    if (count == 0)
                    {
                        isNotifEnabled.IsVisible = true;
                    }
                    else
                    {
                        isNotifEnabled.IsVisible = false;
                    }
                    versionLabel.Text = "Srv Version: " + AppSettings.ServiceVersion;
                    // appLbl gets the same null check that the constructor uses.
                    appVersionLabel.Text = "App Version: " + (appLbl != null ? GetAppVersion(appLbl.AppVersionCode, appLbl.AppVersionName) : "");
                    // Marks setup data as loaded. Only this branch and a successful auto-login
                    // after Unauthorized set it.
                    App.current.IsSetupLoaded = true;
                    hud?.Dismiss();
                }
                else if (ret.StatusCode == System.Net.HttpStatusCode.NotFound) //Service not found
                {
                    string errorMsg = "";
                    // Connectivity is checked again before the second request. When offline, the
                    // user gets the no-network alert instead.
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        // A relative path resolved against the MyStopHttpClient.Azure base
                        // address, keyed by the stored serial number.
                        string taskUrl = "ClientListAdmin/getclientbyserialnumber/" + AppSettings.Serial;

                        var taskResp = new HttpResponseMessage();
                        taskResp = await MyStopHttpClient.Azure.GetAsync (taskUrl);
                        // A failed lookup shows the server's reason phrase and leaves every
                        // setting unchanged.
                        if (!taskResp.IsSuccessStatusCode)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                hud?.Dismiss();
                                await DisplayAlert("My Stop", taskResp.ReasonPhrase, "Ok");
                            });

                        }
                        else
                        {
                            var client = JsonConvert.DeserializeObject<Client>(taskResp.Content.ReadAsStringAsync().Result);
                            if (client != null)
                            {
                                AppSettings.IsSchoolDistrictFound = true;
                                // If the stored URL already matches the client's service URL,
                                // switching would change nothing, so only an error alert is shown.
                                if (AppSettings.ApiUrl == client.ServiceUrl)
                                {
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        hud?.Dismiss();

                                        await DisplayAlert("My Stop", "Unable to get settings data", "Ok");
                                    });
                                }
                                else
                                {
                                    // The new URL is saved before CanAutoLogin runs with the
                                    // stored login ID and password.
                                    AppSettings.ApiUrl = client.ServiceUrl;
                                    var ilm = App.current.CurrentLoginManager;
                                    if (!dataHelper.CanAutoLogin(AppSettings.LoginID, AppSettings.Password, ilm, out errorMsg))
                                    {
                                        App.user.IsLoggedIn = false;
                                        App.user.ErrorMessage = errorMsg;
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            hud?.Dismiss();

                                            // A failed auto-login opens the login page modally and
                                            // passes the error message to it.
                                            Navigation.PushModalAsync(new LoginPage(ilm, App.user.ErrorMessage));
                                        });
                                    }
                                    else
                                    {
                                        App.user.ErrorMessage = "";
                                        errorMsg = "";
                                        App.user.IsLoggedIn = true;
                                        Device.BeginInvokeOnMainThread( async() =>
                                        {
                                           
                                            // With the new URL and a fresh login, setup data is
                                            // fetched again on the main thread before the hud is
                                            // dismissed.
                                            var resp = await dataHelper.GetLatestSetupData();
                                      
                                            hud?.Dismiss();
                                        });
                                    }
                                }
                            }
                            else
                            {
                                // No client matched the serial number, so every stored login,
                                // district and URL setting is cleared and the user is sent to the
                                // login page.
                                AppSettings.IsSchoolDistrictFound = false;
                                AppSettings.LoginID = "";
                                AppSettings.LoginGuid = "";
                                AppSettings.Password = "";
                                App.user.IsLoggedIn = false;
                                App.current.BusData = null;
                                AppSettings.ApiUrl = "";
                                AppSettings.SchoolDistrict = "";
                                AppSettings.Serial = "";
                                hud?.Dismiss();
                                // The login page is built before the main-thread dispatch; only
                                // the modal push runs on the main thread.
                                var p = App.GetLoginPage(App.current.CurrentLoginManager);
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
                            hud?.Dismiss();
                            await DisplayAlert("My Stop", AppStrings.NoNetworkConnection, "Ok");
                        });
                    }
                }
                else if (ret.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // The server rejected the session, so the stored credentials are retried
                    // through a new DataHelper.
                    string errorMsg = "";
                    var ilm = App.current.CurrentLoginManager;
                    dataHelper = new DataHelper();
                    if (!dataHelper.CanAutoLogin(AppSettings.LoginID, AppSettings.Password, ilm, out errorMsg))
                    {
                        App.user.IsLoggedIn = false;
                        App.user.ErrorMessage = errorMsg;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            hud?.Dismiss();
                            // Unlike the NotFound branch, this replaces App.current.MainPage
                            // instead of pushing a modal page.
                            App.current.MainPage = new LoginPage(ilm, App.user.ErrorMessage);
                        });


                    }
                    else
                    {
                         App.user.ErrorMessage = "";
                        errorMsg = "";
                        App.user.IsLoggedIn = true;

                        // After a successful auto-login the view is rebound from the current
                        // App.user data. Setup data is not fetched again in this branch.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            count = App.user.Notifications.Count;
                            list.ItemsSource = App.user.Notifications;

                            if (count == 0)
                            {
                                isNotifEnabled.IsVisible = true;
                            }
                            else
                            {
                                isNotifEnabled.IsVisible = false;
                            }
                            versionLabel.Text = "Srv Version: " + AppSettings.ServiceVersion;
                            appVersionLabel.Text = "App Version: " + (appLbl != null ? GetAppVersion(appLbl.AppVersionCode, appLbl.AppVersionName) : "");
                            App.current.IsSetupLoaded = true;
                            hud?.Dismiss();
                        });
                    }
                }
                else
                {
                    // Any other status, such as a server error, shows the response's reason
                    // phrase.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        hud?.Dismiss();

                        await DisplayAlert("My Stop", ret.ReasonPhrase, "Ok");
                    });
                }
                // Reached after every status branch has only dispatched its UI work, so the
                // main-thread callbacks above may still be pending.
                base.OnAppearing();
            }
            catch (Exception ex)
            {
                // Exceptions from the requests or deserialisation are reported to App Center, and
                // the hud is dismissed so it does not stay on screen.
                Crashes.TrackError(ex);
                hud?.Dismiss();
            }
        }

        protected override void OnDisappearing()
        {
            // Removes the subscription added in OnAppearing, so "errorsaving" alerts appear only
            // while this page is visible.
            MessagingCenter.Unsubscribe<SetupPage, string>(this,"errorsaving");
            base.OnDisappearing();

        }

        /// <summary>
        /// Clearing SelectedItem stops the tapped row from staying highlighted.
        /// </summary>
        void list_ItemTapped (object sender, ItemTappedEventArgs e)
        {
            if (e == null) { return; } // has been set to null, do not 'process' tapped event
            ((ListView)sender).SelectedItem = null; // de-select the row
        }

        /// <summary>
        /// Logs out through App.Logout, the same call the logout button makes.
        /// </summary>
        void OnLabelClicked ()
        {
            App.Logout ();
        }

    }
}
