/*
 * Shows a map page where the user picks one of their students, fetches that student's recent bus
 * data and keeps vehicle data refreshed while the page is visible. OnAppearing, CalledOnAppResume
 * and the student picker each queue the same work on the main thread: call GetRecentBusData, store
 * the result in App.current.BusData, and, in the first two, call RefreshData(true), which then
 * stays in ScheduleRefresh's polling loop. The loop runs while the shared "istimerOFF" entry in
 * Application.Current.Properties is false; OnAppearing sets it false and OnDisappearing sets it
 * true. Failed responses go to FetchVehicleDataError, which logs in again on 401, looks up the
 * service URL again on "Not Found", or shows an alert. Map updates reach CustomMapView subscribers
 * through the "onmapchange" and "onvehicledatachange" messages.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

using Plugin.Connectivity;
using Plugin.Settings;

using Xamarin.Forms;
using Xamarin.Forms.Maps;

using MyStop.models;
using MyStop.resources;
using MyStop.WebServices;
using MyStop.Helpers;


namespace MyStop.views
{
    /// <summary>
    /// Page made of a student selector row, the map view, and two labels bound to the map's info
    /// text.
    /// </summary>
    public class CustomMapPage : ContentPage
    {
        readonly object lockObject = new object();
        CustomMapView _customMap;
        Button selStuBtn;
        bool done = false;
        /// <summary>
        /// Counts errors that are neither 401 nor no-connection since it was last reset to 0 on
        /// appearing, resume or student change. Alerts for these errors show only when it reaches
        /// 1.
        /// </summary>
        int appErrorCounter = 0;
        DataHelper dataHelper = new DataHelper();
        /// <summary>
        /// Its token goes to RefreshData and so to the polling loop's delays. OnAppearing cancels
        /// and replaces it, and OnDisappearing cancels it and sets it to null.
        /// </summary>
        System.Threading.CancellationTokenSource mapcts;
        bool _timerFlag = false;
        Command refreshVehicleDataCmd;
        CancellationTokenSource timerToken;
        /// <summary>
        /// Cancelled and replaced on each resume, and cancelled and set to null in OnDisappearing.
        /// </summary>
        CancellationTokenSource resumects;
        /// <summary>
        /// RefreshData(false) does nothing if fewer than this many seconds have passed since
        /// LastRefresh.
        /// </summary>
        const int MIN_RESUME_DIFF_SEC = 10;
        /// <summary>
        /// Stamped by OnAppearing, by CalledOnAppResume and by each RefreshData that passes its
        /// time check.
        /// </summary>
        DateTime LastRefresh;
        Label test;

        /// <summary>
        /// Set true when a recent-bus-data call returns any non-success status (not only 401) or
        /// throws, and false on success. After a re-login or URL change, FetchVehicleDataError
        /// fetches bus data again only while this is true.
        /// </summary>
        bool _isRecentBusDataResultUnauth;
        bool _isAppResumed;
        bool _isHttpError;

        /// <summary>
        /// Builds no content. The layout, the map and the selector button are set up only by the
        /// constructor that takes a map view.
        /// </summary>
        public CustomMapPage()
        {
        }

        /// <summary>
        /// Builds the layout once. Data loading waits for OnAppearing.
        /// </summary>
        public CustomMapPage(CustomMapView customMap)
        {
            test = new Label();
            Title = AppStrings.Map;
            // The tab icon is set only on iOS.
            if(Device.RuntimePlatform == "iOS") {
                Icon = "mapSelected.png";
            }

            _customMap = customMap;

            double top = 0;

            // The top padding is 20 on iOS and 0 elsewhere. Padding.Top below depends on this
            // value.
            switch (Device.RuntimePlatform) {
                case Device.iOS:
                    top = 20;
                    break;
                default:
                    top = 0;
                    break;
            }

            Padding = new Thickness(10, top, 10, 5);

            _customMap.VerticalOptions = LayoutOptions.FillAndExpand;
            _customMap.HorizontalOptions = LayoutOptions.FillAndExpand;
            // The two 400s cancel, so the request is Padding.Bottom minus Padding.Top: 5 − 20 =
            // −15 on iOS and 5 − 0 = 5 elsewhere. FillAndExpand lets the map take the remaining
            // space.
            _customMap.HeightRequest = (Padding.Bottom - 400) - (Padding.Top - 400);

            selStuBtn = new Button {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.Start
            };
            // Shows an action sheet of the students' full names. Picking one makes it the selected
            // student and fetches its bus data.
            selStuBtn.Clicked += async (sender, e) => {
                IHud hud = null;
                hud = DependencyService.Get<IHud>();
                if (hud != null) {
                    hud.Show("Loading students...");
                }
                // With no students the sheet shows only the Cancel choice. The HUD is shown only
                // while the names are built.
                var lstStudents = App.user.Students.Select(i => i.FullName).ToArray();
                if (hud != null) {
                    hud.Dismiss();
                }
                var action = await DisplayActionSheet("Select Students", "Cancel", null, lstStudents);

                // A sheet closed without a choice gives null, and Cancel gives its own text. In
                // both cases nothing changes.
                if (action != null && action != "Cancel") {
                    Device.BeginInvokeOnMainThread(async () => {
                        // Reset so that the first error for the newly picked student shows an
                        // alert again.
                        appErrorCounter = 0;
                        // Kept in the field hud1, not a local, so the "mapchangedone" handler in
                        // OnAppearing can dismiss it 5 s after that message arrives.
                        hud1 = DependencyService.Get<IHud>();
                        if (hud1 != null) {
                            hud1.Show("Loading..");
                        }

                        // Takes the first student whose FullName equals the chosen text, so with
                        // duplicate names the earlier student wins. The selection is copied into
                        // both App.user and App.current.
                        App.user.SelectedStudent = App.user.Students.First(i => i.FullName == action);
                        // The setter also writes App.current and puts the name on the button.
                        SelectedStudent = App.user.SelectedStudent;
                        App.user.SelectedVehicleId = SelectedStudent.VehicleId;
                        App.current.CurrentSelectedStudent = App.user.SelectedStudent;
                        App.current.CurrentSelectedVehicleId = SelectedStudent.VehicleId;

                        // A new HttpResponseMessage has status 200 (OK). When VehicleId is empty
                        // no request is made and the success branch runs on this empty message.
                        var response = new HttpResponseMessage();

                        if (Versioning.IsNewerThan(Versioning.V10151271)) {
                            if (App.current.CurrentSelectedStudent != null) {
                                if (!string.IsNullOrEmpty(App.current.CurrentSelectedStudent.VehicleId)) {
                                    response = await GetRecentBusData(App.current.CurrentSelectedStudent.VehicleId);
                                }
                                // Any non-success status marks the recent-bus-data result as
                                // failed and hands the response to FetchVehicleDataError, which
                                // decides what to show.
                                if (!response.IsSuccessStatusCode) {
                                    _isRecentBusDataResultUnauth = true;
                                    this.FetchVehicleDataError(this, response);
                                } else {
                                    _isRecentBusDataResultUnauth = false;
                                    if (response != null) {
                                        BusDatas busData = MyStopHttpClient.Current.GetClientData<BusDatas>(response);
                                        if (busData != null) {
                                            App.current.BusData = busData.BusData;
                                        }
                                    }
                                }
                            }
                        }
                        // Sent whether or not the fetch succeeded. CustomMapView subscribers
                        // redraw for the new selection.
                        Xamarin.Forms.MessagingCenter.Send<CustomMapView>(new CustomMapView(), "onmapchange");
                    });

                }
            };

            // The initial Text is overwritten by the binding to the map's InfoTextLine1 property,
            // so the label follows later changes.
            var busLabel1 = new Label() { Text = _customMap.InfoTextLine1, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineBreakMode = LineBreakMode.WordWrap};
            busLabel1.BindingContext = _customMap;
            busLabel1.SetBinding(Label.TextProperty, new Binding("InfoTextLine1"));

            var busLabel2 = new Label() { Text = _customMap.InfoTextLine2, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                LineBreakMode = LineBreakMode.WordWrap};
            busLabel2.BindingContext = _customMap;
            busLabel2.SetBinding(Label.TextProperty, new Binding("InfoTextLine2"));

            var sl = new StackLayout(){Spacing = 0};

            // With no selected student the button shows a fixed text. Otherwise the
            // SelectedStudent setter writes "FullName▼" into it.
            if (App.current.CurrentSelectedStudent == null) {
                selStuBtn.Text = "No students found.";
            } else {
                SelectedStudent = App.current.CurrentSelectedStudent;
                selStuBtn.BindingContext = SelectedStudent;
            }

            var sl1 = new StackLayout(){Orientation = StackOrientation.Horizontal};
            // Selector row height: 35 on iOS, 45 on Android, 40 on any other platform.
            switch (Device.RuntimePlatform) {
                case Device.iOS:
                    sl1.HeightRequest = 35;
                    break;
                case Device.Android:
                    sl1.HeightRequest = 45;
                    break;
                default:
                    sl1.HeightRequest = 40;
                    break;
            }

            sl1.Children.Add(selStuBtn);

            //StackLayout for host and vehicle
            var sl2 = new StackLayout() {Padding = new Thickness(5, 0, 5, 0)};
            sl2.Children.Add(busLabel1);
            sl2.Children.Add(busLabel2);
            // Vertical order: selector row, map, then the two info labels.
            sl.Children.Add(sl1);
            sl.Children.Add(_customMap);
            sl.Children.Add(sl2);

            Content = sl;
        }

        async Task GetBusData(string vehicleId)
        {
            if (Versioning.IsNewerThan(Versioning.V10151271)) {
                if (!string.IsNullOrEmpty(vehicleId)) {
                    await GetRecentBusData(vehicleId);
                }
            }
        }

        /// <summary>
        /// HUD from the student picker. It is shared with the "mapchangedone" handler, which
        /// dismisses it and clears the field.
        /// </summary>
        IHud hud1 = null;
        /// <summary>
        /// Order matters here: the timer flag is cleared, map visibility is applied from
        /// preferences, the old token is cancelled, and then the fetch and the refresh start on the
        /// main thread.
        /// </summary>
        protected override void OnAppearing()
        {
            // Waits 5 s after a "mapchangedone" message from a CustomMapPage before dismissing the
            // picker's HUD. OnDisappearing removes this subscription.
            MessagingCenter.Subscribe<CustomMapPage>(this, "mapchangedone", async (se) => {

                await Task.Delay(5000);
                if (hud1 != null) {
                    hud1.Dismiss();
                    hud1 = null;
                }
            });

            // Must be false before ScheduleRefresh runs, or the loop exits at once. Creating the
            // key here also meets ScheduleRefresh's need for the key to exist.
            Application.Current.Properties["istimerOFF"] = false;
            App.current.IsSetupLoaded = false;

            done = false;
            // Stamped now, so non-instant refreshes in the next 10 s are skipped. The instant
            // refresh queued below is not affected.
            LastRefresh = DateTime.Now;

            // A default Preferences is used when there is no parent record. Its MSShowMap decides
            // whether the map below stays visible.
            Preferences prefers = new Preferences();

            if (App.user.ParentRecord != null) {
                prefers = App.user.ParentRecord.Preferences;
            }
            // MSShowMap "0" collapses the map to height 0. Any other non-empty value restores the
            // full layout. A null or empty value leaves the layout as it is.
            if (prefers != null) {//new function turned on if show map is on
                if (!string.IsNullOrEmpty(prefers.MSShowMap)) {
                    try {
                        if (prefers.MSShowMap == "0") {
                            _customMap.VerticalOptions = LayoutOptions.Start;
                            _customMap.HorizontalOptions = LayoutOptions.Start;
                            _customMap.HeightRequest = 0;
                        } else {
                            _customMap.VerticalOptions = LayoutOptions.FillAndExpand;
                            _customMap.HorizontalOptions = LayoutOptions.FillAndExpand;
                            _customMap.HeightRequest = (Padding.Bottom - 400) - (Padding.Top - 400);
                        }
                    } catch (Exception e) {
                        Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                    }
                }//end of if ============= new function turned on if show map is on
            }
            Initialize();

            appErrorCounter = 0;

            // Cancelling the previous token ends a loop left from an earlier appearance at its
            // next delay.
            if (mapcts != null)
                mapcts.Cancel();

            mapcts = new CancellationTokenSource();

            try {
                DataHelper dh = new DataHelper();
                HttpResponseMessage response = new HttpResponseMessage();
                // The lambda runs later from the main-thread queue. Exceptions thrown inside it
                // after OnAppearing has returned do not reach the surrounding try.
                Device.BeginInvokeOnMainThread(async () => {
                    // If the host is unreachable, a 503 is built here. FetchVehicleDataError then
                    // shows the no-connection alert when offline. Otherwise appErrorCounter has
                    // just been reset to 0, so it becomes 1 and "The service is not available" is
                    // shown.
                    var reachable = dh.CheckIfHostReachable();
                    if (!reachable) {
                        response.StatusCode = HttpStatusCode.ServiceUnavailable;
                        response.ReasonPhrase = "The service is not available";
                        FetchVehicleDataError(this, response);
                        return;
                    }

                    // Rebinds the button to the current student and asks the map to redraw before
                    // any data arrives.
                    if (App.current.CurrentSelectedStudent != null) {
                        SelectedStudent = App.current.CurrentSelectedStudent;
                        selStuBtn.BindingContext = SelectedStudent;

                        Xamarin.Forms.MessagingCenter.Send<CustomMapView>(new CustomMapView(), "onmapchange");
                    }

                    // The same fetch-and-store sequence as the student picker, run only when
                    // Versioning.IsNewerThan(Versioning.V10151271) is true.
                    if (Versioning.IsNewerThan(Versioning.V10151271)) {
                        if (App.current.CurrentSelectedStudent != null) {
                            if (!string.IsNullOrEmpty(App.current.CurrentSelectedStudent.VehicleId)) {
                                response = await GetRecentBusData(App.current.CurrentSelectedStudent.VehicleId);
                            }
                            if (!response.IsSuccessStatusCode) {
                                _isRecentBusDataResultUnauth = true;
                                this.FetchVehicleDataError(this, response);
                            } else {
                                _isRecentBusDataResultUnauth = false;
                                if (response != null) {
                                    BusDatas busData = MyStopHttpClient.Current.GetClientData<BusDatas>(response);
                                    if (busData != null) {
                                        App.current.BusData = busData.BusData;
                                    }
                                }
                            }
                        }
                    }

                    // RefreshData(true) skips the 10 s check and then enters the polling loop. The
                    // await therefore does not finish until polling stops.
                    if (App.current.CurrentSelectedStudent != null) {
                        // mapcts can be null if OnDisappearing ran before this queued lambda.
                        if (mapcts == null) {
                            mapcts = new CancellationTokenSource();
                        }
                        await RefreshData(true, mapcts.Token);
                    }
                });

                // Compared in lower case, so any casing of "service unavailable" in the stored
                // error shows the alert.
                if (!string.IsNullOrEmpty(App.user.ErrorMessage) && App.user.ErrorMessage.ToLower() == "service unavailable") {
                    Device.BeginInvokeOnMainThread(async () => {
                        await DisplayAlert("My Stop", "Service Unavailable", "Ok");
                    });
                }

                base.OnAppearing();

            } catch (AggregateException ae) {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ae);
            } catch (TaskCanceledException tce) {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(tce);
            } catch (OperationCanceledException oce) {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(oce);
            } catch (Exception e) {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// On resume, reloads data for the selected student behind a HUD. Nothing happens if no
        /// student is selected.
        /// </summary>
        public void CalledOnAppResume()
        {
            appErrorCounter = 0;

            // Cancels the token from the previous resume before creating a new one.
            if (resumects != null)
                resumects.Cancel();

            resumects = new CancellationTokenSource();

            try {
                var response = new HttpResponseMessage();

                if (App.current.CurrentSelectedStudent != null) {

                    Device.BeginInvokeOnMainThread(async () => {
                        IHud hud = DependencyService.Get<IHud>();
                        if (hud != null) {
                            hud.Show("Refreshing data...");
                        }

                        if (dataHelper == null) {
                            dataHelper = new DataHelper();
                        }

                        // When the host is unreachable it returns without an alert, unlike
                        // OnAppearing, which reports a 503.
                        if(!dataHelper.CheckIfHostReachable()) {
                            if (hud != null) {
                                hud.Dismiss();
                            }
                            return;
                        }
                        // Stamped before fetching, so polling iterations in the next 10 s do not
                        // refresh again.
                        LastRefresh = DateTime.Now;
                        if (Versioning.IsNewerThan(Versioning.V10151271)) {
                            if (!string.IsNullOrEmpty(App.current.CurrentSelectedStudent.VehicleId)) {
                                response = await GetRecentBusData(App.current.CurrentSelectedStudent.VehicleId);
                            }
                            if (!response.IsSuccessStatusCode) {
                                _isRecentBusDataResultUnauth = true;
                                this.FetchVehicleDataError(this, response);
                            } else {
                                _isRecentBusDataResultUnauth = false;
                                if (response != null) {
                                    BusDatas busData = MyStopHttpClient.Current.GetClientData<BusDatas>(response);
                                    if (busData != null) {
                                        App.current.BusData = busData.BusData;
                                    }
                                }
                            }
                        }
                        // mapcts is null after OnDisappearing, so a new source is made for the
                        // refresh.
                        if (mapcts == null) {
                            mapcts = new CancellationTokenSource();
                        }

                        // Dismissed before RefreshData, because RefreshData(true) stays in the
                        // polling loop and would keep the HUD up.
                        if (hud != null) {
                            hud.Dismiss();
                        }

                        await RefreshData(true, mapcts.Token);
                    });
                }

            } catch (TaskCanceledException tce) {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(tce);
            } catch (OperationCanceledException oce) {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(oce);
            } catch (Exception e) {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
            }
        }

        void Initialize()
        {
            if (App.current == null)
                return;

            var loginManager = App.current.CurrentLoginManager;
        }

        /// <summary>
        /// This is async void, so callers go on without waiting. The order of checks is: offline,
        /// then 401 (re-login), then counted errors, which alert only for the first one. All
        /// exceptions are tracked and swallowed.
        /// </summary>
        async void FetchVehicleDataError(Page p, HttpResponseMessage arg)
        {
            try {
                var message = "";
                var loginManager = App.current.CurrentLoginManager;

                // Checked before the counter, so the no-connection alert shows on every failure
                // while offline.
                if (!CrossConnectivity.Current.IsConnected) {
                    Device.BeginInvokeOnMainThread(async () => {
                        var noInternetTitleLbl = new Label {
                            Text = AppStrings.NoConnectionDialogTitle,
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                        };

                        var noInternetDescriptionLbl = new Label {
                            Text = AppStrings.NoNetworkConnection,
                            FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                        };
                        await DisplayAlert(noInternetTitleLbl.Text, noInternetDescriptionLbl.Text, "Ok");
                    });
                    return;
                }

                // A 401 never increments appErrorCounter, because every path in this branch
                // returns.
                if (arg.StatusCode == HttpStatusCode.Unauthorized) {
                    _isRecentBusDataResultUnauth = true;

                    // An exact match on this reason phrase skips auto-login and replaces MainPage
                    // with the login page, showing the reason.
                    if (arg.ReasonPhrase == "Unable to authenticate the user credentials") {//Error with access token is expired or not
                        App.user.IsLoggedIn = false;
                        App.user.ErrorMessage = arg.ReasonPhrase;
                        Device.BeginInvokeOnMainThread(() => {
                            App.current.MainPage = new LoginPage(loginManager, App.user.ErrorMessage);
                        });
                        return;
                    }

                    dataHelper = new DataHelper();

                    // Tries to log in again with the stored ID and password. On failure the
                    // returned message is shown on a new login page.
                    if (!dataHelper.CanAutoLogin(AppSettings.LoginID, AppSettings.Password, loginManager, out message)) {
                        App.user.IsLoggedIn = false;
                        App.user.ErrorMessage = message;
                        Device.BeginInvokeOnMainThread(() => {
                            App.current.MainPage = new LoginPage(loginManager, App.user.ErrorMessage);
                        });
                    } else {
                        // After auto-login succeeds, the error is cleared and the selection is
                        // copied from App.current into App.user. IsRouteReloaded makes the next
                        // successful RefreshData send "onmapchange".
                        App.user.ErrorMessage = "";
                        message = "";

                        App.user.SelectedVehicleId = App.current.CurrentSelectedVehicleId;
                        App.user.SelectedStudent = App.current.CurrentSelectedStudent;

                        App.user.IsLoggedIn = true;
                        App.current.IsRouteReloaded = true;

                        // The flag was set at the top of this 401 branch, so after a successful
                        // auto-login the bus data is fetched again and polling restarts.
                        if (_isRecentBusDataResultUnauth) {
                            var response = new HttpResponseMessage();
                            Device.BeginInvokeOnMainThread(async () => {

                                if (App.current.CurrentSelectedStudent != null) {

                                    if (Versioning.IsNewerThan(Versioning.V10151271)) {
                                        if (!string.IsNullOrEmpty(App.current.CurrentSelectedStudent.VehicleId)) {
                                            response = await GetRecentBusData(App.current.CurrentSelectedStudent.VehicleId);
                                        }
                                        if (!response.IsSuccessStatusCode) {
                                            // A failed refetch only sets the flag. RefreshData
                                            // still runs below.
                                            _isRecentBusDataResultUnauth = true; // use regular bus data
                                        } else {
                                            _isRecentBusDataResultUnauth = false;
                                            if (response != null) {
                                                BusDatas busData = MyStopHttpClient.Current.GetClientData<BusDatas>(response);
                                                if (busData != null) {
                                                    App.current.BusData = busData.BusData;
                                                }
                                            }
                                        }
                                    }

                                    if (mapcts == null) {
                                        mapcts = new CancellationTokenSource();
                                    }

                                    // An instant refresh restarts polling. RefreshData does not
                                    // start polling itself after a 401, so the loop resumes here.
                                    await this.RefreshData(true, mapcts.Token);
                                }
                            });
                        }
                    }

                    return;
                }

                // Example: OnAppearing resets the counter to 0, so the first 503 raises it to 1
                // and shows an alert. A second failure from polling makes it 2 and shows nothing
                // until the next reset.
                appErrorCounter++;

                if (appErrorCounter == 1) {
                    // This reason phrase is what RefreshData puts on its WebException response, so
                    // network failures get the no-connection dialog.
                    if (arg.ReasonPhrase == AppStrings.NoNetworkConnection) {
                        var noInternetTitleLbl = new Label {
                            Text = AppStrings.NoConnectionDialogTitle,
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                        };

                        var noInternetDescriptionLbl = new Label {
                            Text = arg.ReasonPhrase,
                            FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                        };
                        Device.BeginInvokeOnMainThread(async () => {
                            await DisplayAlert(noInternetTitleLbl.Text, noInternetDescriptionLbl.Text, "Ok");
                        });
                    } else if (arg.ReasonPhrase == "Not Found") {
                        if (CrossConnectivity.Current.IsConnected) {
                            #region checkClient

                            // The client record is looked up by serial number. A non-success reply
                            // shows the original reason phrase.
                            var url = "ClientListAdmin/getclientbyserialnumber/" + AppSettings.Serial;
                            var response = new HttpResponseMessage();
                            // This lookup uses MyStopHttpClient.Azure, not the Current client used
                            // for bus data.
                            response = await MyStopHttpClient.Azure.GetAsync(url);

                            if (!response.IsSuccessStatusCode) {
                                Device.BeginInvokeOnMainThread(async () => {
                                    await DisplayAlert("My Stop", arg.ReasonPhrase, "Ok");
                                });
                                return;
                            }

                            // The body is deserialized as a Client. Newtonsoft returns null for an
                            // empty or JSON-null body, which leads to the reset branch below.
                            var result = JsonConvert.DeserializeObject<Client>(await response.Content.ReadAsStringAsync());
                            if (result != null) {
                                AppSettings.IsSchoolDistrictFound = true;
                                // If the stored URL already matches, the failed vehicle lookup is
                                // reported as missing GPS data.
                                if (AppSettings.ApiUrl == result.ServiceUrl) {
                                    Device.BeginInvokeOnMainThread(async () => {
                                        await DisplayAlert("My Stop", "Unable to get GPS data for the vehicle", "Ok");
                                    });
                                } else {
                                    // A different service URL is stored, and bus data is fetched
                                    // again and polling restarts, but only while the last
                                    // recent-bus-data call is marked as failed.
                                    AppSettings.ApiUrl = result.ServiceUrl;

                                    if (App.current.CurrentSelectedStudent != null) {
                                        App.current.IsRouteReloaded = true;

                                        if (_isRecentBusDataResultUnauth) {
                                            var response1 = new HttpResponseMessage();

                                            Device.BeginInvokeOnMainThread(async () => {
                                                if (App.current.CurrentSelectedStudent != null) {

                                                    if (Versioning.IsNewerThan(Versioning.V10151271)) {
                                                        if (!string.IsNullOrEmpty(App.current.CurrentSelectedStudent.VehicleId)) {
                                                            response1 = await GetRecentBusData(App.current.CurrentSelectedStudent.VehicleId);
                                                        }
                                                        if (!response1.IsSuccessStatusCode) {
                                                            _isRecentBusDataResultUnauth = true; // use regular bus data
                                                        } else {
                                                            _isRecentBusDataResultUnauth = false;
                                                            if (response1 != null) {
                                                                BusDatas busData = MyStopHttpClient.Current.GetClientData<BusDatas>(response1);
                                                                if (busData != null) {
                                                                    App.current.BusData = busData.BusData;
                                                                }
                                                            }
                                                        }
                                                    }

                                                    if (mapcts == null) {
                                                        mapcts = new CancellationTokenSource();
                                                    }

                                                    await this.RefreshData(true, mapcts.Token);
                                                }
                                            });
                                        }
                                    }
                                }

                            } else {
                                // If no client matches the serial, the stored district,
                                // credentials, URL and serial are cleared, and a login page is
                                // pushed modally.
                                AppSettings.IsSchoolDistrictFound = false;
                                AppSettings.LoginID = "";
                                AppSettings.LoginGuid = "";
                                AppSettings.Password = "";
                                App.user.IsLoggedIn = false;
                                App.current.BusData = null;
                                AppSettings.ApiUrl = "";
                                AppSettings.SchoolDistrict = "";
                                AppSettings.Serial = "";
                                Page page = App.GetLoginPage(App.current.CurrentLoginManager);
                                Device.BeginInvokeOnMainThread(async () => {
                                    await Navigation.PushModalAsync(page);
                                });

                            }
                            #endregion
                        } else {
                            // When offline, the "Not Found" reason is shown as it came.
                            Device.BeginInvokeOnMainThread(async () => {
                                await DisplayAlert("My Stop", arg.ReasonPhrase, "Ok");
                            });
                        }
                    } else {
                        

                        // For example, OnAppearing's reachability failure arrives here with "The
                        // service is not available".
                        if (arg.StatusCode == HttpStatusCode.ServiceUnavailable) {
                            Device.BeginInvokeOnMainThread(async () => {
                                await DisplayAlert("My Stop", arg.ReasonPhrase, "Ok");
                            });
                        }

                        // A 500 is shown only when its reason mentions the database query. Other
                        // statuses reaching this branch show nothing.
                        if (arg.StatusCode == HttpStatusCode.InternalServerError && arg.ReasonPhrase.Contains("apply query to the database")) {
                            Device.BeginInvokeOnMainThread(async () => {
                                await DisplayAlert("My Stop", arg.ReasonPhrase, "Ok");
                            });
                        }
                    }
                }
            } catch (Exception e) {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
            }
        }

        /// <summary>
        /// Bus data is requested only for a non-empty vehicle id. For an empty id, a fresh response
        /// with the default 200 status is returned; an exception gives a failed one.
        /// </summary>
        async Task<HttpResponseMessage> GetRecentBusData(string rpVehicleId)
        {
            try {
                var dataHelper = new DataHelper();
                if (!string.IsNullOrEmpty(rpVehicleId)) {
                    var response = new HttpResponseMessage();
                    // The DataHelper result is returned unchanged. Callers check its status.
                    return await dataHelper.GetRecentBusData(rpVehicleId);

                }
            } catch (Exception e) {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                // Status 417 with the exception message as reason makes callers take their failure
                // branch. In FetchVehicleDataError it shows an alert only if the message matches
                // one of the reason checks.
                var response = new HttpResponseMessage(HttpStatusCode.ExpectationFailed);
                _isRecentBusDataResultUnauth = true;
                response.ReasonPhrase = e.Message;
                return response;
            }
            return new HttpResponseMessage();
        }

        /// <summary>
        /// Polling loop that refreshes and then waits 10 s, for as long as the "istimerOFF"
        /// property stays false and the token is not cancelled. The key must already exist, or the
        /// method returns without refreshing. The flag is checked again before the delay so that
        /// turning the timer off does not leave a 10 s wait pending.
        /// </summary>
        async Task ScheduleRefresh(CancellationToken token)
        {
            try {
                if (Application.Current.Properties.ContainsKey("istimerOFF")) {
                    // The stored value is cast to bool on each pass. A non-bool value throws, and
                    // the exception is tracked and rethrown.
                    while (!(bool) Application.Current.Properties["istimerOFF"]) {
                        App.current.IsMapPageInFocus = true;
                        // This call passes false, and RefreshData starts ScheduleRefresh only when
                        // refreshInstant is true, so loops never nest. Example: a refresh at t=0
                        // taking 1 s, then a 10 s delay, gives the next check at t=11, and 11 ≥ 10
                        // so it refreshes.
                        await RefreshData(false, token);
                        try {
                            if (!(bool) Application.Current.Properties["istimerOFF"])
                                await Task.Delay(TimeSpan.FromMilliseconds(10000), token);
                        } catch (TaskCanceledException tce) {
                            Microsoft.AppCenter.Crashes.Crashes.TrackError(tce);
                            // Cancelling the token, for example mapcts in OnDisappearing, ends the
                            // loop here.
                            break;
                        }
                    }
                }
            } catch (Exception ex) {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Stops polling, removes message subscriptions and cancels the tokens.
        /// </summary>
        protected override async void OnDisappearing()
        {
            // Set before the call below, so running loops stop at their next flag check.
            Application.Current.Properties["istimerOFF"] = true;
            MessagingCenter.Unsubscribe<CustomMapPage>(this, "mapchangedone");
            MessagingCenter.Unsubscribe<CustomMapView>(new CustomMapView(), "onmapchange");
            MessagingCenter.Unsubscribe<CustomMapView>(new CustomMapView(), "onvehicledatachange");

            done = false;

            var tokenSource = new CancellationTokenSource();
            // The flag is already true, so ScheduleRefresh finds the key, fails the while
            // condition and returns without refreshing.
            await ScheduleRefresh(tokenSource.Token);
            tokenSource.Cancel();

            // Cancelling here also ends a Task.Delay still pending in a loop that holds this
            // token.
            if (mapcts != null) {
                mapcts.Cancel();
                mapcts = null;
            }

            if (resumects != null) {
                resumects.Cancel();
                resumects = null;
            }

            base.OnDisappearing();
        }

        /// <summary>
        /// Fetches vehicle data, merges it into App.user.ParentRecord, picks the selected vehicle
        /// and notifies the map. With refreshInstant true it then stays in the polling loop.
        /// </summary>
        async Task RefreshData(bool refreshInstant, CancellationToken token)
        {
            // Example: LastRefresh at 12:00:00. A call at 12:00:07 with false is skipped (7 < 10),
            // while true always runs.
            if (DateTime.Now.Subtract(LastRefresh).TotalSeconds >= MIN_RESUME_DIFF_SEC || refreshInstant) {

                // Stamped before the request, so another non-instant call within 10 s does
                // nothing.
                LastRefresh = DateTime.Now;

                // A general exception is captured here and handled after the try. There the error
                // is reported and polling may restart.
                ExceptionDispatchInfo capturedException = null;
                DataHelper dataHelper = new DataHelper();

                try {
                    var response = await dataHelper.RefreshVehicleData(token);

                    if (!response.IsSuccessStatusCode) {
                        // A locked account opens the login page modally and returns without
                        // starting polling.
                        if (!string.IsNullOrWhiteSpace(response.ReasonPhrase) && response.ReasonPhrase.Contains("user account is locked")) {
                            await Navigation.PushModalAsync(new LoginPage(App.current.CurrentLoginManager, response.ReasonPhrase));
                            return;
                        }
                        FetchVehicleDataError(this, response);
                        // A 401 starts the polling again after the re-login; any other failure
                        // starts it here.
                        if (refreshInstant && response.StatusCode != HttpStatusCode.Unauthorized) {
                            await ScheduleRefresh(token);
                        }
                        return;
                    }

                    MapHelper mapHelper = new MapHelper();
                    // Merge rules: if the user has no record yet, this one is taken. A non-empty
                    // student list replaces the stored one. An empty list keeps the stored
                    // students by copying them into pr. A null list changes neither.
                    ParentRecord pr = MyStopHttpClient.Current.GetClientData<ParentRecord>(response);
                    if (App.user.ParentRecord == null) {
                        App.user.ParentRecord = pr;
                    } else if (pr != null && pr.Students != null) {
                        if (pr.Students.Count > 0) {
                            App.user.ParentRecord.Students = pr.Students;
                        } else {
                            pr.Students = App.user.ParentRecord.Students;
                        }
                    }

                    // Starts as a blank record and stays blank when there are no students.
                    // FirstOrDefault gives null when no RecordID matches the current student's
                    // RecordId, which skips everything that follows.
                    StudentRecord selectedStr = new StudentRecord();

                    if (App.user.ParentRecord.Students != null && App.user.ParentRecord.Students.Count > 0) {
                        if (App.current.CurrentSelectedStudent != null) {
                            selectedStr = App.user.ParentRecord.Students.FirstOrDefault(i => i.RecordID == App.current.CurrentSelectedStudent.RecordId);
                        }

                        // Attaches this response's bus data and route to the matched student.
                        if (pr != null && pr.StuBusData != null && selectedStr != null) {
                            selectedStr.MatchedBusData = pr.StuBusData;
                        }

                        if (pr != null && pr.StuRouteData != null && selectedStr != null) {
                            selectedStr.MatchedRoute = pr.StuRouteData;
                        }
                    }

                    // Replaced preferences take effect at the next OnAppearing, where MSShowMap is
                    // read again.
                    if (pr != null && pr.Preferences != null) {
                        App.user.ParentRecord.Preferences = pr.Preferences;
                    }

                    // The selected vehicle comes from the bus data unless its original vehicle is
                    // blank and a route exists. Example: if OrigBusBeforeOverRide_Vehicle is "17",
                    // VehicleOrig is "17" and the vehicle becomes RPVehicleId. If it is blank and
                    // the route and pr's students exist, the route's original and its
                    // CurrentRpVehicleId (when not blank) are used instead.
                    String VehicleOrig = "";
                    if (selectedStr != null && selectedStr.MatchedBusData != null) {
                        VehicleOrig = selectedStr.MatchedBusData.OrigBusBeforeOverRide_Vehicle;

                        if (selectedStr.MatchedRoute != null && string.IsNullOrWhiteSpace(VehicleOrig)) {
                            if (pr != null && pr.Students != null && pr.Students.Count > 0) {
                                VehicleOrig = selectedStr.MatchedRoute.OrigBusBeforeOverRide_Route;
                                if (!string.IsNullOrWhiteSpace(selectedStr.MatchedRoute.CurrentRpVehicleId)) {
                                    App.user.SelectedVehicleId = selectedStr.MatchedRoute.CurrentRpVehicleId;
                                    App.current.CurrentSelectedVehicleId = selectedStr.MatchedRoute.CurrentRpVehicleId;
                                }
                            }
                        } else {
                            App.user.SelectedVehicleId = selectedStr.MatchedBusData.RPVehicleId;
                            App.current.CurrentSelectedVehicleId = selectedStr.MatchedBusData.RPVehicleId;
                        }
                    }

                    // Written back to the route. With no bus data VehicleOrig stays "", so the
                    // route's original vehicle is cleared.
                    if (selectedStr != null && selectedStr.MatchedRoute != null) {
                        selectedStr.MatchedRoute.OrigBusBeforeOverRide_Route = VehicleOrig;
                    }

                    // A one-time flag set after re-login or a URL change. It is cleared before
                    // sending, so the map redraws once.
                    if (App.current.IsRouteReloaded) {
                        App.current.IsRouteReloaded = false;
                        MessagingCenter.Send<CustomMapView>(new CustomMapView(), "onmapchange");
                    }

                    if (selectedStr != null && selectedStr.MatchedBusData != null) {
                        // Looks up the street nearest the bus's latitude and longitude with the
                        // same token, then tells the map the vehicle data changed.
                        selectedStr.MatchedBusData.ClosestStreet = await mapHelper.GetCurrentLocationAsync(new Position(selectedStr.MatchedBusData.Latitude, selectedStr.MatchedBusData.Longitude), token);
                        MessagingCenter.Send<CustomMapView>(new CustomMapView(), "onvehicledatachange");
                    }

                    //show again
                    if (refreshInstant) {
                        await ScheduleRefresh(token);
                    }

                } catch (System.Net.ProtocolViolationException pve) {
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(pve);
                } catch (TaskCanceledException tce) {
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(tce);
                } catch (OperationCanceledException oce) {
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(oce);
                } catch (System.Net.WebException we) {
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(we);
                    var response = new HttpResponseMessage();
                    if (we != null) {
                        // The default status 200 is not 401, so this goes to the counted path,
                        // where this reason shows the no-connection dialog.
                        response.ReasonPhrase = AppStrings.NoNetworkConnection;
                    }
                    FetchVehicleDataError(this, response);
                } catch (Exception e) {
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                    capturedException = ExceptionDispatchInfo.Capture(e);
                }

                if (capturedException != null) {
                    // A default 200 response carrying the exception message. FetchVehicleDataError
                    // shows an alert only when the message matches one of its reason checks.
                    var response = new HttpResponseMessage();
                    response.ReasonPhrase = capturedException.SourceException.Message;
                    FetchVehicleDataError(this, response);
                    if (refreshInstant) {
                        await ScheduleRefresh(token);
                    }
                }
            }
        }

        /// <summary>
        /// Backed by App.current.CurrentSelectedStudent rather than a field. The setter needs
        /// selStuBtn, which only the map-view constructor creates.
        /// </summary>
        public Student SelectedStudent {
            get => App.current.CurrentSelectedStudent;
            set
            {
                App.current.CurrentSelectedStudent = value;
                if (App.current.CurrentSelectedStudent != null) {
                    // The ▼ after the name marks the button as a picker.
                    selStuBtn.Text = App.current.CurrentSelectedStudent.FullName + "▼";
                } else {
                    selStuBtn.Text = "No students found";
                }
            }
        }
    }
}
