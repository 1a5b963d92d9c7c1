/*
 * Shows the selected student's bus stop, the bus's live position and the route lines on a map, and
 * writes status and arrival text into two footer labels. OnNavigatedTo rebuilds the pins, hydrates
 * the current student's route and starts BackgroundDataRefresh. Every MIN_RESUME_DIFF_SEC seconds
 * that loop calls RefreshData, which fetches parent and vehicle data, merges it into
 * App.user.ParentRecord and then redraws the bus through HydrateVehicleData. HydrateRouteData
 * fills the shared fields _routeData, newStopLocation, _stopLocationLine and _recentBusData, so it
 * must run before vehicle data can be drawn or an ETA computed. Failed HTTP responses go through
 * FetchVehicleDataError, which may log in again, switch the API URL or log out, and OnDisappearing
 * stops the loop.
 */
using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps;
using MyStop.Helpers;
using MyStop.Interfaces;
using MyStop.Models;
using MyStop.Resources.dic;
using MyStop.Services;
using Newtonsoft.Json;
using Sentry;
using System.Net;
using System.Timers;
using Location = Microsoft.Maui.Devices.Sensors.Location;
using Preferences = MyStop.Models.Preferences;

namespace MyStop.Views;

public partial class MapPage : ContentPage
{
    /// <summary>
    /// Resolved once through the service locator when the page is created. RefreshDataEx uses it
    /// for the vehicle refresh, GetRecentBusData for recent readings and FetchVehicleDataError for
    /// auto-login.
    /// </summary>
    private readonly IDataHelper dh = ServiceHelper.GetService<IDataHelper>();
    /// <summary>
    /// Map radius in metres used on first display, after a student change and whenever
    /// Globals.ForceResetMapScale is set.
    /// </summary>
    private static readonly double defaultMapScalingMeters = 500;
    /// <summary>
    /// Radius of the most recent move. MoveMapToLocation reloads it from Globals.ResetMapScale on
    /// every call, so it is not a separate store of the user's zoom.
    /// </summary>
    private Distance oldDistance = Distance.FromMeters(defaultMapScalingMeters);
    /// <summary>
    /// True while the picker holds only the placeholder text item.
    /// PickerStudent_SelectedIndexChanged ignores selections in that state, because that item is a
    /// string and not a Student.
    /// </summary>
    private bool noStudentFound;
    /// <summary>
    /// Counts the non-401 failures handled by FetchVehicleDataError. Dialogs are shown only when it
    /// reaches 1, so a failure that repeats on every timer tick alerts once. OnNavigatedTo and a
    /// student change reset it to 0.
    /// </summary>
    private int appErrorCounter;
    /// <summary>
    /// Non-null while a refresh loop belongs to this visit. OnNavigatedTo starts
    /// BackgroundDataRefresh only when it is null, and OnDisappearing cancels and clears it.
    /// </summary>
    private CancellationTokenSource? dataCTS;
    /// <summary>
    /// Set after any non-success recent-bus response or exception, not only after a 401.
    /// FetchVehicleDataError reloads bus data after a re-login or URL switch only while it is true.
    /// </summary>
    private bool _isRecentBusDataResultUnauth = false;

    /// <summary>
    /// Time of the last refresh that got past the throttle in RefreshDataEx. It starts at page
    /// construction, so a timer tick within 10 seconds of construction is skipped as well.
    /// </summary>
    private DateTime LastRefresh = DateTime.Now;
    /// <summary>
    /// Serves both as the PeriodicTimer period and as the minimum gap, in seconds, between
    /// non-instant refreshes.
    /// </summary>
    private const int MIN_RESUME_DIFF_SEC = 10;

    // Concurrency lock for vehicle data refresh
    private readonly SemaphoreSlim resLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Time of the last MoveMapToLocation call. Both that method and MyMaps_OnPropertyChanged
    /// compare against it with an 800 ms window.
    /// </summary>
    private DateTime LastMapScalingRefresh;

    // Map helper and line polyline variables
    private readonly MapHelper mapHelper = new();
    /// <summary>
    /// Route line colours as chosen in AddPolylinesToMap: this one for segments whose
    /// CalculatedType is neither S nor A, polyLineColorS for S and polyLineColorA for A.
    /// </summary>
    private readonly Color polyLineColor = Color.FromArgb("#32ff32");
    private readonly Color polyLineColorS = Color.FromArgb("#87CEFA");
    private readonly Color polyLineColorA = Color.FromArgb("#EE82EE");
    /// <summary>
    /// Stroke width shared by all three route polylines.
    /// </summary>
    private readonly float polyLineWidth = 10;

    /// <summary>
    /// Hold the most recently created bus and stop pins, which RemovePin uses to take them off the
    /// map. Each update removes the old pin and adds a new instance instead of moving the existing
    /// one.
    /// </summary>
    CustomMapPin? vehiclePin;
    CustomMapPin? stopPin;

    /// <summary>
    /// Segments collected by HydrateRouteData while route lines are enabled. AddPolylinesToMap
    /// turns them into map polylines.
    /// </summary>
    private List<MapPolyline> polyLineList = new List<MapPolyline>();
    /// <summary>
    /// Threshold taken from ParentRecord.ProximityBusSegment, and 0 when that is absent. It decides
    /// whether a GPS reading lies on a route segment and is compared with
    /// mapHelper.DistanceBetweenPoints results.
    /// </summary>
    private double _proximityRouteSegment = 0;
    /// <summary>
    /// Display switches read from preferences in HydrateRouteData. The value "1" turns one on and
    /// any other non-empty value turns it off; an empty or missing value keeps the previous
    /// setting.
    /// </summary>
    private bool _showRouteLines;
    private bool _UIVehNotRunningMsg;
    private bool _UIBusLocation;
    private bool _UISchedArrivalTime;
    private bool _UIEstOnTimeStatus;
    /// <summary>
    /// Reset by OnMapChange and OnVehicleDataChanged before each hydration. ProcessETA and
    /// ProcessETA_GTV10151271 then set it from the matched route segment and choose their footer
    /// text from it.
    /// </summary>
    private bool isVehicleHeadingToStop = false;

    private const string noStudentFoundMessage = "No students found";
    /// <summary>
    /// Device position fetched once by ShowCurrentLocation and reused on later calls.
    /// </summary>
    private Location? currentLocation;
    /// <summary>
    /// Set after the first RefreshDataEx run that gets past its early returns. Until then
    /// MyMaps_OnPropertyChanged records no zoom changes.
    /// </summary>
    private bool refreshMapStarted = false;
    /// <summary>
    /// Created by BackgroundDataRefresh and disposed by OnDisappearing. Disposing it makes
    /// WaitForNextTickAsync return false, which ends the loop.
    /// </summary>
    private PeriodicTimer? refreshTimer;
    /// <summary>
    /// Attached only when the app resources contain a Primary colour; otherwise it stays null.
    /// </summary>
    private readonly StatusBarBehavior sb;

    /// <summary>
    /// Route detail ids of the student's pickup and drop-off. FindClosestRouteLineForBusStop looks
    /// for the pickup id, or for the drop-off id when the pickup id is 0.
    /// </summary>
    private int _pickupRouteDetailID = 0;
    private int _dropOffRouteDetailID = 0;

    /// <summary>
    /// Route of the selected student, set by HydrateRouteData. HydrateVehicleData draws nothing
    /// while it is null, and several methods reorder its MapLines list in place.
    /// </summary>
    private RouteData _routeData;
    /// <summary>
    /// The two most recent distinct bus readings, with the older one in [0] and the newer one in
    /// [1]. ShowVehicle maintains the pair, and ProcessETA_GTV10151271 compares the two to tell
    /// which way the bus moves along the route.
    /// </summary>
    private BusData[]? _recentBusData;
    /// <summary>
    /// Stop position shown on the map. It comes first from the closest StudentRoute and is then
    /// replaced by the matched RouteData's stop when that route exists.
    /// </summary>
    private Location? newStopLocation;
    /// <summary>
    /// Set in HydrateVehicleData from the bus data's IsActive flag; ShowVehicle clears it after
    /// taking the cached reading.
    /// </summary>
    private bool canUseCached = false;
    /// <summary>
    /// Route segment that FindClosestRouteLineForBusStop marks as the stop segment. Its Sequence is
    /// the point beyond which the bus counts as past the stop.
    /// </summary>
    private MapLine _stopLocationLine;
    /// <summary>
    /// Bus data from the last ShowVehicle call that did not use the cache. Both ETA methods read
    /// position, heading and server time from it.
    /// </summary>
    private BusData? _lastBusData;
    /// <summary>
    /// Set by ProcessETA_GTV10151271 when the bus is found beyond the stop segment. Only that
    /// method assigns it, so it stays true for the page's lifetime and keeps the passed-stop text
    /// showing whenever the bus is not heading to the stop.
    /// </summary>
    private bool busReachedStop = false;

    public MapPage()
    {
        InitializeComponent();
        // The picker is filled before any navigation, so it already shows students or the
        // placeholder when OnNavigatedTo runs.
        FillStudentList();
        myMaps.Pins.Clear();

        // The status bar takes the Primary colour for both the light and the dark theme; without
        // that resource no behaviour is added.
        if (App.Current.Resources.TryGetValue("Primary", out var statusBarColor))
        {
            sb = new StatusBarBehavior();
            sb.SetAppThemeColor(StatusBarBehavior.StatusBarColorProperty, (Color)statusBarColor, (Color)statusBarColor);

            Behaviors.Add(sb);
        }
    }

    /// <summary>
    /// Runs on each visit to rebuild the pins, hydrate the current student's route, load recent bus
    /// data and start or trigger a refresh. It is async void, so the caller does not wait.
    /// Exceptions inside the try go to Sentry, and the finally block always re-enables layout and
    /// hides the busy indicator.
    /// </summary>
    protected override async void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        BusyIndicator.Show("", false);

        LastMapScalingRefresh = DateTime.Now;
        // Short pause before the map is touched. Layout is then suspended through DisableLayout
        // until the finally block turns it back on.
        await Task.Delay(100);
        myMaps.DisableLayout = true;
        InitializeMap();
        // Clears the flag that OnDisappearing set, so the timer loop's ticks refresh again.
        Microsoft.Maui.Storage.Preferences.Set("istimerOFF", false);
        appErrorCounter = 0;

        try
        {
            // WeakReferenceMessenger throws when the same recipient registers twice for one
            // message type, so this check keeps repeat visits from registering the handler again.
            if (!WeakReferenceMessenger.Default.IsRegistered<MessagingHelper.AppResumed>(""))
            {
                WeakReferenceMessenger.Default.Register<MessagingHelper.AppResumed>("", (r, m) =>
                {
                    try
                    {
                        // Failures while rebuilding the picker on resume are swallowed, so the
                        // messenger callback never throws.
                        ReinitializePickerOnAppResume();
                    }
                    catch (Exception ex)
                    {
                    }
                });
            }

            // With a remembered student, setting SelectedStudent selects it in the picker and
            // OnMapChange rebuilds the route. Without one, the map centres on the device.
            if (App.CurrentApp.CurrentSelectedStudent != null)
            {
                SelectedStudent = App.CurrentApp.CurrentSelectedStudent;
                OnMapChange();
            }
            else
            {
                ShowCurrentLocation();
            }

            // Newer versions: get latest bus data
            if (Versioning.IsNewerThan(Versioning.V10151271))
            {
                // Recent readings are loaded after the route hydration above. That hydration
                // therefore seeds _recentBusData from whatever App.CurrentApp.BusData held before
                // this call.
                await GetLatestBusData();
            }

            if (App.CurrentApp.CurrentSelectedStudent != null)
            {
                // A null dataCTS means no refresh loop runs for this visit, so one is started.
                // Otherwise the existing loop is kept and an instant refresh runs straight away.
                if (dataCTS == null)
                {
                    dataCTS = new CancellationTokenSource();
                    // The refresh loop runs on its own until the page disappears, so the
                    // statements below run now.
                    _ = BackgroundDataRefresh();
                }
                else
                {
                    await RefreshData(true, dataCTS.Token);
                }
            }

            // The error text stored on the user is compared case-insensitively with the current
            // culture.
            if (!string.IsNullOrEmpty(App.user?.ErrorMessage) && App.user.ErrorMessage.Equals("service unavailable", StringComparison.CurrentCultureIgnoreCase))
            {
                BusyIndicator.Hide();
                await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, "Service Unavailable", AppResources.OK);
            }

        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
        }
        finally
        {
            myMaps.DisableLayout = false;
            BusyIndicator.Hide();
        }
    }

    /// <summary>
    /// Fetches the recent readings of the selected student's vehicle into App.CurrentApp.BusData.
    /// With forceExcludeFetchVehicleDataError set, a failure only sets the flag, which keeps
    /// FetchVehicleDataError from calling itself again through this method. The result is always
    /// true.
    /// </summary>
    private async Task<bool> GetLatestBusData(bool forceExcludeFetchVehicleDataError = false)
    {
        // Starts as a default response, whose status is 200. When the student has no VehicleId it
        // stays that way and counts as a success.
        HttpResponseMessage? responseBusData = new HttpResponseMessage();

        if (App.CurrentApp.CurrentSelectedStudent != null)
        {
            if (!string.IsNullOrEmpty(App.CurrentApp.CurrentSelectedStudent.VehicleId))
            {
                responseBusData = await GetRecentBusData(App.CurrentApp.CurrentSelectedStudent.VehicleId);
            }

            // Any non-success status sets the flag, including the 417 that GetRecentBusData
            // returns for an exception.
            if (!responseBusData.IsSuccessStatusCode)
            {
                _isRecentBusDataResultUnauth = true;

                if (!forceExcludeFetchVehicleDataError)
                {
                    FetchVehicleDataError(responseBusData);
                }
            }
            else
            {
                _isRecentBusDataResultUnauth = false;

                if (responseBusData != null)
                {
                    BusDatas? busDatas = await MyStopHttpClient.Current.GetClientData<BusDatas>(responseBusData);
                    if (busDatas != null)
                    {
                        App.CurrentApp.BusData = busDatas.BusData;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Handles a picker choice. It copies the student to App.user and App.CurrentApp, resets the
    /// zoom to the default, loads the new vehicle's readings, recentres the map and hydrates the
    /// route.
    /// </summary>
    private async void PickerStudent_SelectedIndexChanged(object? sender, EventArgs e)
    {
        var picker = (Picker)sender;
        // An index of -1 occurs when the selection is cleared. The placeholder item is a string,
        // which the Student cast below would reject.
        if (picker.SelectedIndex == -1 || noStudentFound)
        {
            return;
        }

        var student = (Student)picker.SelectedItem;
        appErrorCounter = 0;

        if (App.user != null)
        {
            // The student is looked up again by StudentId in App.user.Students. If it is not
            // found, SelectedStudent becomes null, which shows the no-students alert.
            App.user.SelectedStudent = App.user.Students.FirstOrDefault(i => i.StudentId == student.StudentId);
            SelectedStudent = App.user.SelectedStudent;
            App.user.SelectedVehicleId = SelectedStudent?.VehicleId ?? string.Empty;
            App.CurrentApp.CurrentSelectedStudent = App.user.SelectedStudent;
        }

        App.CurrentApp.CurrentSelectedVehicleId = SelectedStudent?.VehicleId ?? string.Empty;

        // Both the page's radius and the shared Globals.ResetMapScale go back to 500 m. The next
        // move then uses the default zoom and not the zoom chosen for the previous student.
        oldDistance = Distance.FromMeters(defaultMapScalingMeters);
        Globals.ResetMapScale = oldDistance;

        await GetLatestBusData();

        // Centres on the existing pins before OnMapChange replaces them, giving the vehicle pin
        // priority over the stop pin.
        if (vehiclePin?.Location != null)
        {
            MoveMapToLocation(vehiclePin.Location);
        }
        else if (stopPin?.Location != null)
        {
            MoveMapToLocation(stopPin.Location);
        }

        OnMapChange();
    }

    /// <summary>
    /// Handles every failed vehicle response. It is async void and never awaited, so callers carry
    /// on; a RefreshData call made here waits on resLock until the refresh that raised the error
    /// has released it. A 401 leads to logout or to a silent re-login and reload, while other
    /// failures alert only on the first error of a visit. Exceptions go to Sentry.
    /// </summary>
    private async void FetchVehicleDataError(HttpResponseMessage arg)
    {
        try
        {
            // Without internet nothing is shown or changed, not even appErrorCounter.
            var has = await Utilities.CheckInternet();
            if (!has)
            {
                return;
            }

            if (arg.StatusCode == HttpStatusCode.Unauthorized)
            {
                _isRecentBusDataResultUnauth = true;

                // This exact reason phrase ends the session at once, without trying the stored
                // credentials.
                if (arg.ReasonPhrase == "Unable to authenticate the user credentials")
                {
                    BusyIndicator.Hide();

                    if (App.user != null)
                    {
                        App.user.IsLoggedIn = false;
                        App.user.ErrorMessage = arg.ReasonPhrase;
                        await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, App.user.ErrorMessage, AppResources.OK);
                    }

                    App.Logout();

                    return;
                }

                // Any other 401 first retries login with the stored login ID and password.
                bool result = await dh.CanAutoLoginAsync(AppSettings.LoginID, AppSettings.Password);
                if (!result)
                {
                    BusyIndicator.Hide();

                    if (App.user != null)
                    {
                        App.user.IsLoggedIn = false;
                        await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, App.user.ErrorMessage, AppResources.OK);
                    }

                    App.Logout();

                    return;
                }
                else
                {
                    if (App.user != null)
                    {
                        App.user.ErrorMessage = string.Empty;
                        // The selections kept in App.CurrentApp are copied back onto App.user.
                        App.user.SelectedVehicleId = App.CurrentApp.CurrentSelectedVehicleId;
                        App.user.SelectedStudent = App.CurrentApp.CurrentSelectedStudent;
                        App.user.IsLoggedIn = true;
                    }

                    // Makes the next successful RefreshDataEx call OnMapChange and rebuild the
                    // route.
                    App.CurrentApp.IsRouteReloaded = true;

                    if (_isRecentBusDataResultUnauth && App.CurrentApp.CurrentSelectedStudent != null)
                    {
                        // Passing true keeps a second failure from re-entering this method.
                        await GetLatestBusData(true);

                        if (dataCTS != null)
                        {
                            await RefreshData(true, dataCTS.Token);
                        }
                    }

                    return;
                }
            }

            // Non-401 failures count towards appErrorCounter; the dialogs and recovery below run
            // only for the first of them.
            appErrorCounter++;

            if (appErrorCounter == 1)
            {
                // The WebException handler in RefreshDataEx sets this reason phrase, so lost
                // connections arrive here.
                if (arg.ReasonPhrase == AppResources.NoNetworkConnection)
                {
                    BusyIndicator.Hide();
                    await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(
                        AppResources.NoConnectionDialogTitle,
                        arg.ReasonPhrase,
                        AppResources.OK);
                }
                else if (arg.ReasonPhrase == "Not Found")
                {
                    // A Not Found response leads to a lookup of the client by the device's serial
                    // number, to find the service URL it should use.
                    bool result = await Utilities.CheckInternet();
                    if (result)
                    {
                        string seqJsonURL = "ClientListAdmin/getclientbyserialnumber/" + AppSettings.Serial;

                        HttpResponseMessage response = await MyStopHttpClient.Azure.GetAsync(seqJsonURL);
                        if (!response.IsSuccessStatusCode)
                        {
                            BusyIndicator.Hide();
                            await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop,
                            arg.ReasonPhrase, AppResources.OK);
                            return;
                        }
                        else
                        {
                            Client? client = JsonConvert.DeserializeObject<Client>(await response.Content.ReadAsStringAsync());
                            if (client != null)
                            {
                                AppSettings.IsSchoolDistrictFound = true;
                                // When the lookup returns the URL already in use, the GPS message
                                // is shown and nothing is reloaded.
                                if (AppSettings.ApiUrl == client.ServiceUrl)
                                {
                                    BusyIndicator.Hide();
                                    await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop,
                                        "Unable to get GPS data for the vehicle", AppResources.OK);
                                    return;
                                }
                                // Stores the service URL from the lookup. The reload below then
                                // runs only while the last recent-bus fetch failed.
                                AppSettings.ApiUrl = client.ServiceUrl;

                                if (App.CurrentApp.CurrentSelectedStudent != null)
                                {
                                    App.CurrentApp.IsRouteReloaded = true;

                                    if (_isRecentBusDataResultUnauth && App.CurrentApp.CurrentSelectedStudent != null)
                                    {
                                        await GetLatestBusData(true);

                                        if (dataCTS != null)
                                        {
                                            await RefreshData(true, dataCTS.Token);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A success response that carries no client body logs the user
                                // out.
                                App.Logout();
                                return;
                            }
                        }
                    }
                    else
                    {
                        BusyIndicator.Hide();
                        await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop,
                                  arg.ReasonPhrase, AppResources.OK);
                    }

                }
                else
                {
                    // Among the remaining statuses, dialogs appear only for 503 and for 500
                    // responses whose reason mentions the database query. Every other status
                    // passes without a dialog.
                    if (arg.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        BusyIndicator.Hide();
                        await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(
                            AppResources.MyStop,
                            "Service unavailable",
                            AppResources.OK);

                    }
                    else if (arg.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        if ((arg.ReasonPhrase ?? string.Empty).Contains("apply query to the database"))
                        {
                            BusyIndicator.Hide();
                            await ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop,
                                 arg.ReasonPhrase ?? "Internal server error", AppResources.OK);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
        }
    }

    /// <summary>
    /// Serialises refreshes from the timer loop, OnNavigatedTo and FetchVehicleDataError, so only
    /// one RefreshDataEx runs at a time. The wait ignores the token, so a refresh already queued
    /// still runs after cancellation; the token only reaches the street lookup inside.
    /// </summary>
    private async Task RefreshData(bool refreshInstant, CancellationToken token)
    {
        await resLock.WaitAsync(CancellationToken.None);

        try
        {
            await RefreshDataEx(refreshInstant, token);
        }
        finally
        {
            // Released in finally, so a refresh that throws cannot leave the lock held and stall
            // every later tick.
            resLock.Release();
        }
    }

    /// <summary>
    /// Fetches parent, student, bus and route data, merges it into App.user.ParentRecord, picks the
    /// vehicle id to show and updates the map.
    /// </summary>
    private async Task RefreshDataEx(bool refreshInstant, CancellationToken token)
    {
        // Timer calls pass false and are skipped when the last refresh was under
        // MIN_RESUME_DIFF_SEC seconds ago. For example, after an instant refresh at 2 s, the tick
        // at 10 s (8 s later) does nothing and the tick at 20 s (18 s later) runs.
        if (!refreshInstant)
        {
            if (DateTime.Now.Subtract(LastRefresh).TotalSeconds < MIN_RESUME_DIFF_SEC)
            {
                return;
            }
        }

        // Stamped before the request, so a failed refresh also counts for throttling.
        LastRefresh = DateTime.Now;

        try
        {
            BusyIndicator.Show(BusyIndicator.RefreshingData, Globals.BlockHUD);

            HttpResponseMessage pResult = await dh.RefreshVehicleData();
            BusyIndicator.Hide();
            if (!pResult.IsSuccessStatusCode)
            {
                // A locked account is reported to the login screen through the messenger and ends
                // the session. Other failures go to FetchVehicleDataError.
                if (!string.IsNullOrWhiteSpace(pResult.ReasonPhrase) && pResult.ReasonPhrase.Contains("user account is locked"))
                {
                    WeakReferenceMessenger.Default.Send(new MessagingHelper.DisplayLoginLockedMessage(""));

                    App.Logout();

                    return;
                }
                else
                {
                    FetchVehicleDataError(pResult);
                }
            }
            else
            {
                ParentRecord? pRecord = await MyStopHttpClient.Current.GetClientData<ParentRecord>(pResult);
                if (App.user != null)
                {
                    // The first response becomes the whole ParentRecord. Later responses replace
                    // only the student list here and the preferences further down.
                    if (App.user?.ParentRecord == null)
                    {
                        App.user.ParentRecord = pRecord;
                    }
                    else
                    {
                        // A response with no student list at all leaves the stored students
                        // untouched.
                        if (pRecord != null && pRecord.Students != null)
                        {
                            if (pRecord.Students.Count > 0)
                            {
                                App.user.ParentRecord.Students = pRecord.Students;
                            }
                            else
                            {
                                // Note: If pRecord.Students.Count is < 1 then use last API Record to retain more student data and not lose the
                                //       bus data, route data and preference data, yet still provide partial updates to the current API Record.
                                pRecord.Students = App.user.ParentRecord.Students;
                            }
                        }
                    }
                }

                // The response carries bus and route data at parent level. They are attached to
                // the selected student's stored record, which is matched by RecordID.
                StudentRecord? sRecord = null;

                if (App.user?.ParentRecord?.Students != null && App.user.ParentRecord.Students.Count > 0)
                {
                    if (App.CurrentApp.CurrentSelectedStudent != null)
                    {
                        sRecord = App.user.ParentRecord.Students.FirstOrDefault(i => i.RecordID == App.CurrentApp.CurrentSelectedStudent.RecordId);
                    }

                    if (pRecord != null && pRecord.StuBusData != null && sRecord != null)
                    {
                        sRecord.MatchedBusData = pRecord.StuBusData;
                    }

                    if (pRecord != null && pRecord.StuRouteData != null && sRecord != null)
                    {
                        sRecord.MatchedRoute = pRecord.StuRouteData;
                    }
                }

                if (pRecord != null && pRecord.Preferences != null)
                {
                    if (App.user?.ParentRecord != null)
                    {
                        App.user.ParentRecord.Preferences = pRecord.Preferences;
                    }
                }

                // Decides which vehicle id to show. If the bus data names no substitute and a
                // route exists, the route's original bus is used, and when the response has
                // students and the route gives CurrentRpVehicleId, that vehicle is selected.
                // Otherwise (a substitute is named, or there is no route) the bus data's
                // RPVehicleId is selected. Example: an empty OrigBusBeforeOverRide_Vehicle and a
                // route with CurrentRpVehicleId 12 select vehicle 12.
                string origBusBeforeOverRide = string.Empty;

                if (sRecord != null && sRecord.MatchedBusData != null)
                {
                    origBusBeforeOverRide = sRecord.MatchedBusData.OrigBusBeforeOverRide_Vehicle;

                    if (sRecord.MatchedRoute != null && string.IsNullOrWhiteSpace(origBusBeforeOverRide))
                    {
                        if (pRecord != null && pRecord.Students != null && pRecord.Students.Count > 0)
                        {
                            origBusBeforeOverRide = sRecord.MatchedRoute.OrigBusBeforeOverRide_Route;

                            if (!string.IsNullOrWhiteSpace(sRecord.MatchedRoute.CurrentRpVehicleId))
                            {
                                if (App.user != null)
                                {
                                    App.user.SelectedVehicleId = sRecord.MatchedRoute.CurrentRpVehicleId;
                                }
                                App.CurrentApp.CurrentSelectedVehicleId = sRecord.MatchedRoute.CurrentRpVehicleId;
                            }
                        }
                    }
                    else
                    {
                        if (App.user != null)
                        {
                            App.user.SelectedVehicleId = sRecord.MatchedBusData.RPVehicleId;
                        }
                        App.CurrentApp.CurrentSelectedVehicleId = sRecord.MatchedBusData.RPVehicleId;
                    }
                }

                // The route's original-bus field is overwritten with the chosen value, so an empty
                // result clears it too.
                if (sRecord != null && sRecord.MatchedRoute != null)
                {
                    sRecord.MatchedRoute.OrigBusBeforeOverRide_Route = origBusBeforeOverRide;
                }

                // Set after a re-login or URL switch; the route is rebuilt once and the flag is
                // cleared.
                if (App.CurrentApp.IsRouteReloaded)
                {
                    App.CurrentApp.IsRouteReloaded = false;
                    OnMapChange();
                }

                if (sRecord != null && sRecord.MatchedBusData != null)
                {
                    // The closest street is looked up from the bus position before the footer text
                    // is rebuilt. The page's cancellation token is passed to this lookup.
                    sRecord.MatchedBusData.ClosestStreet = await mapHelper.GetCurrentLocationAsync(new Location
                    {
                        Latitude = sRecord.MatchedBusData.Latitude,
                        Longitude = sRecord.MatchedBusData.Longitude
                    }, token);

                    OnVehicleDataChanged();
                }
            }
        }
        catch (WebException wex)
        {
            SentrySdk.CaptureException(wex);
            // A WebException becomes a response carrying the no-network reason phrase. On the
            // first error of a visit, and with internet available, FetchVehicleDataError then
            // shows the connection dialog.
            HttpResponseMessage result = new HttpResponseMessage();

            if (wex != null)
            {
                result.ReasonPhrase = AppResources.NoNetworkConnection;
            }
            FetchVehicleDataError(result);
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
        }
        finally
        {
            BusyIndicator.Hide();
        }

        // Reached after any refresh that passed the throttle and did not hit the locked-account
        // return, whether it succeeded or not. From then on, the user's zoom changes are recorded.
        refreshMapStarted = true;
    }

    /// <summary>
    /// Refresh loop that OnNavigatedTo starts without awaiting. Each tick runs a throttled
    /// RefreshData unless istimerOFF is set. The loop ends when OnDisappearing disposes the timer,
    /// which makes WaitForNextTickAsync return false, or when the token is found cancelled after a
    /// tick.
    /// </summary>
    private async Task BackgroundDataRefresh()
    {
        // Creates the timer once; the assignment makes the condition false, so the body runs a
        // single time.
        while (refreshTimer == null)
        {
            refreshTimer = new PeriodicTimer(new TimeSpan(0, 0, MIN_RESUME_DIFF_SEC));
        }

        while (await refreshTimer.WaitForNextTickAsync())
        {
            try
            {
                // OnDisappearing sets this flag before disposing the timer, so a tick that fires
                // in between does nothing.
                if (!Microsoft.Maui.Storage.Preferences.Get("istimerOFF", false))
                {
                    if (dataCTS != null)
                        await RefreshData(false, dataCTS.Token);
                }
            }
            catch (TaskCanceledException aex)
            {
                // just ignone as user has been moved to a different screen
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }

            // OnDisappearing sets dataCTS to null right after cancelling it. In that case the
            // disposed timer ends the loop, not this check.
            if (dataCTS != null && dataCTS.Token.IsCancellationRequested)
            {
                dataCTS = null;
                break;
            }
        }

        // Cleared so that the next BackgroundDataRefresh creates a new timer.
        refreshTimer = null;
    }

    /// <summary>
    /// Stops background refreshing when the page leaves view; OnNavigatedTo restarts it on return.
    /// </summary>
    protected override void OnDisappearing()
    {
        // Stored in app preferences, so the loop sees the flag at once and it stays set until the
        // next OnNavigatedTo.
        Microsoft.Maui.Storage.Preferences.Set("istimerOFF", true);

        if (dataCTS != null)
        {
            dataCTS.Cancel();
            dataCTS = null;
        }
        // Ends the refresh loop; the next OnNavigatedTo starts a new one.
        refreshTimer?.Dispose();

        base.OnDisappearing();
    }

    /// <summary>
    /// Applies the show-map preference to the layout and replaces all pins with fresh placeholder
    /// bus and stop pins. It then refills the picker, or centres on the device, when no student is
    /// chosen.
    /// </summary>
    private void InitializeMap()
    {
        // Defaults to an empty Preferences when the user has none, and in that case the map is
        // shown.
        Preferences? preferences = new();

        if (App.user?.ParentRecord?.Preferences != null)
        {
            preferences = App.user?.ParentRecord?.Preferences;
        }

        // MSShowMap "0" hides the map and gives the spare height to row 2. Any other value, or
        // none, shows the map with its row taking the space.
        if (preferences != null && !string.IsNullOrEmpty(preferences.MSShowMap) && preferences.MSShowMap == "0")
        {
            myMaps.IsVisible = false;
            mapGrid.RowDefinitions[1].Height = GridLength.Auto;
            mapGrid.RowDefinitions[2].Height = GridLength.Star;
            labelStack.VerticalOptions = LayoutOptions.Start;
        }
        else
        {
            myMaps.IsVisible = true;
            mapGrid.RowDefinitions[1].Height = GridLength.Star;
            mapGrid.RowDefinitions[2].Height = GridLength.Auto;
            labelStack.VerticalOptions = LayoutOptions.End;
        }

        isVehicleHeadingToStop = false;
        // Clearing all pins also drops pins that vehiclePin and stopPin do not track. The new pins
        // are created without a location until HydrateRouteData and ShowVehicle replace them.
        myMaps.Pins.Clear();
        vehiclePin = new CustomMapPin()
        {
            Label = "Bus",
            ImageSource = ImageSource.FromFile("bus30.png"),
        };

        stopPin = new CustomMapPin()
        {
            Label = App.user?.SelectedStudent?.FullName ?? string.Empty,
        };

        myMaps.Pins.Add(vehiclePin);
        myMaps.Pins.Add(stopPin);

        // Centres on the device only when the picker is enabled and has nothing chosen or holds
        // the placeholder.
        if (pickerStudent.IsEnabled)
        {
            if (pickerStudent.SelectedIndex == -1 || noStudentFound)
            {
                ShowCurrentLocation();
            }
        }

        // Refills the picker when students exist but nothing is chosen.
        if (App.user?.Students != null && App.user.Students.Any())
        {
            if (pickerStudent.SelectedIndex == -1 || noStudentFound)
            {
                FillStudentList();
            }
        }
    }

    /// <summary>
    /// Centres on the device for accounts with no students. The position is fetched only when the
    /// student list is empty and none is cached yet. The method is async void, and any exception
    /// ends it silently.
    /// </summary>
    private async void ShowCurrentLocation()
    {
        try
        {
            if (App.user?.Students != null && !App.user.Students.Any() && currentLocation == null)
            {
                await App.CurrentApp.geolocatorViewModel.GetCurrentLocation();
                currentLocation = new Location(App.CurrentApp.geolocatorViewModel.Latitude, App.CurrentApp.geolocatorViewModel.Longitude);
            }

            if (currentLocation != null)
            {
                MoveMapToLocation(currentLocation);
            }

            // An empty student list also disables the picker and shows the no-students message in
            // the footer and in the picker title.
            if (App.user?.Students != null && !App.user.Students.Any())
            {
                lblFooterText1.Text = noStudentFoundMessage;
                lblFooterText2.Text = string.Empty;
                pickerStudent.IsEnabled = false;
                pickerStudent.Title = noStudentFoundMessage.ToUpper();
            }
        }
        catch (Exception ex)
        {
            return;
        }
    }

    /// <summary>
    /// Backed by App.CurrentApp.CurrentSelectedStudent and not by a field, so the value outlives
    /// page instances. Setting a student also selects it in the picker, which may raise
    /// SelectedIndexChanged. Setting null shows the no-students alert without waiting for it.
    /// </summary>
    public Student? SelectedStudent
    {
        get => App.CurrentApp.CurrentSelectedStudent;
        set
        {
            App.CurrentApp.CurrentSelectedStudent = value;
            if (App.CurrentApp.CurrentSelectedStudent != null)
            {
                pickerStudent.SelectedItem = App.CurrentApp.CurrentSelectedStudent;
            }
            else
            {
                ServiceHelper.GetService<IAlertService>().ShowAlertAsync(AppResources.MyStop, noStudentFoundMessage, AppResources.OK);
            }
        }
    }

    /// <summary>
    /// Requests the recent readings of one vehicle while the busy indicator is shown. An empty id
    /// skips the request and returns a default response with status 200.
    /// </summary>
    private async Task<HttpResponseMessage> GetRecentBusData(string rpVehicleId)
    {
        try
        {
            if (!string.IsNullOrEmpty(rpVehicleId))
            {
                BusyIndicator.Show(BusyIndicator.RefreshingData, Globals.BlockHUD);
                return await dh.GetRecentBusData(rpVehicleId);
            }
        }
        catch (Exception e)
        {
            SentrySdk.CaptureException(e);
            // An exception becomes a failed response whose reason phrase is the exception message.
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.ExpectationFailed);
            // An exception sets the same flag that a failed response sets in GetLatestBusData.
            _isRecentBusDataResultUnauth = true;

            result.ReasonPhrase = e.Message;

            return result;
        }
        finally
        {
            // The finally also runs after the return inside the try, so the indicator is hidden on
            // every path.
            BusyIndicator.Hide();
        }

        return new HttpResponseMessage();
    }

    /// <summary>
    /// Centres the map using the shared radius in Globals.ResetMapScale. While
    /// Globals.ForceResetMapScale is set, the default 500 m is used instead, and the flag is
    /// cleared once a move comes at least 800 ms after the previous one. Example: with the flag
    /// set, a move 300 ms after the last one uses 500 m, and a move 900 ms later clears the flag
    /// and uses the stored radius.
    /// </summary>
    private void MoveMapToLocation(Location loc)
    {
        if (myMaps != null && loc != null)
        {
            if (Globals.ForceResetMapScale)
            {
                if (DateTime.Now.Subtract(LastMapScalingRefresh).TotalMilliseconds >= 800)
                {
                    Globals.ForceResetMapScale = false;
                }
            }

            // Stamped on every move, so MyMaps_OnPropertyChanged can tell region changes caused by
            // this move from the user's own zooming.
            LastMapScalingRefresh = DateTime.Now;

            oldDistance = Globals.ResetMapScale;

            if (Globals.ForceResetMapScale)
            {
                oldDistance = Distance.FromMeters(defaultMapScalingMeters);
            }

            var mapSpan = MapSpan.FromCenterAndRadius(loc, oldDistance);
            myMaps.MoveToRegion(mapSpan);
        }
    }

    /// <summary>
    /// Records the user's zoom. Once the first refresh has finished, a VisibleRegion change at
    /// least 800 ms after the last MoveMapToLocation stores its radius in Globals.ResetMapScale,
    /// which later moves reuse. Exceptions are swallowed.
    /// </summary>
    private void MyMaps_OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        try
        {
            if (e.PropertyName == nameof(myMaps.VisibleRegion) && myMaps.VisibleRegion != null && refreshMapStarted)
            {
                if (DateTime.Now.Subtract(LastMapScalingRefresh).TotalMilliseconds >= 800)
                {
                    Globals.ResetMapScale = myMaps.VisibleRegion.Radius;
                }
            }
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Runs when AppResumed arrives, and only when there are students and a selection. It swaps the
    /// picker in mapGrid for a new instance at the same child index, wires the selection handler
    /// again, refills the list and reselects the current student.
    /// </summary>
    private void ReinitializePickerOnAppResume()
    {
        if (App.user?.Students != null && App.user.Students.Any() && App.CurrentApp.CurrentSelectedStudent != null)
        {
            var shownPicker = pickerStudent;
            pickerStudent = new()
            {
                Title = "Select Student",
                FontAttributes = FontAttributes.Bold,
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Start
            };
            // The new picker is built in code, so its handler has to be attached here.
            pickerStudent.SelectedIndexChanged += (sender, e) =>
            {
                if (sender != null)
                {
                    PickerStudent_SelectedIndexChanged(sender, e);
                }
            };
            mapGrid.Children[mapGrid.Children.IndexOf(shownPicker)] = pickerStudent;

            FillStudentList();
            SelectedStudent = App.CurrentApp.CurrentSelectedStudent;
        }
    }

    /// <summary>
    /// Hides the busy indicator five seconds after being called. It is async void, so callers do
    /// not wait, and each call hides the indicator after its own delay.
    /// </summary>
    private static async void MapChangesDone()
    {
        await Task.Delay(5000);
        BusyIndicator.Hide();
    }

    /// <summary>
    /// Fills the picker with the user's students, shown by FullName. When there are none, it adds a
    /// single placeholder string and sets noStudentFound.
    /// </summary>
    private void FillStudentList()
    {
        // ItemsSource is cleared first, because the picker's Items list cannot be changed while an
        // ItemsSource is set.
        pickerStudent.ItemsSource = null;
        pickerStudent.Items.Clear();
        noStudentFound = false;

        if (App.user?.Students != null && App.user.Students.Any())
        {
            pickerStudent.IsEnabled = true;
            pickerStudent.ItemDisplayBinding = new Binding("FullName");
            pickerStudent.Title = "Select Student";

            pickerStudent.ItemsSource = App.user.Students;
            return;
        }

        noStudentFound = true;
        pickerStudent.Items.Add(noStudentFoundMessage);
    }

    /// <summary>
    /// Rebuilds the route, stop pin and lines for the selected student. The heading flag is cleared
    /// first, so the ETA starts from a fresh estimate.
    /// </summary>
    private void OnMapChange()
    {
        isVehicleHeadingToStop = false;

        if (App.user?.ParentRecord != null)
        {
            HydrateRouteData();
        }
    }

    /// <summary>
    /// Redraws the bus and the footer text after fresh vehicle data, again clearing the heading
    /// flag first.
    /// </summary>
    private void OnVehicleDataChanged()
    {
        isVehicleHeadingToStop = false;

        if (App.user?.ParentRecord != null)
        {
            HydrateVehicleData();
        }
    }
    #region APIV2 Hyrdation Functions

    /// <summary>
    /// Method creates new arrays, assigns a value to the element of the newly created array that is maintained by the last current bus data (assigned to array element 1)
    /// outside this logic, assigns the previously maintained information to the element in array 0, this presents a running tally of how far, how
    /// long it took to travel between 2 points for calculations per time after travel
    /// </summary>
    private bool ShowVehicle(bool useCached, BusData busData)
    {
        // Returns true while the bus is active, and HydrateVehicleData computes an ETA only in
        // that case. An inactive bus returns false after the not-active and schedule text has been
        // written.
        bool running = true;

        if (Versioning.IsNewerThan(Versioning.V10151271))
        {
            if (App.CurrentApp.BusData != null)
            {
                // When the history is missing or incomplete, it is seeded from
                // App.CurrentApp.BusData, but only when that holds exactly two readings, copied in
                // the collection's order.
                if (_recentBusData == null || _recentBusData[0] == null || _recentBusData[1] == null)
                {
                    if (App.CurrentApp.BusData.Count == 2)
                    {
                        int index = 0;

                        // Will allways instantiate [2]
                        _recentBusData = new BusData[2];

                        foreach (BusData item in App.CurrentApp.BusData)
                        {
                            _recentBusData[index] = item;
                            index++;
                        }
                    }
                }
            }

            // The history gets a copy holding only position, heading, times and the substitute
            // field. Heading normalisation on history entries therefore changes the copy and not
            // the caller's object.
            BusData bd = new BusData
            {
                LogTime = busData.LogTime,
                Latitude = busData.Latitude,
                Longitude = busData.Longitude,
                HeadingDegrees = busData.HeadingDegrees,
                CurrentServerTime = busData.CurrentServerTime,
                OrigBusBeforeOverRide_Vehicle = busData.OrigBusBeforeOverRide_Vehicle
            };

            // A reading enters the history only when its LogTime is later than the newest stored
            // one and its position differs. With both slots full, [1] moves to [0] and the new
            // reading fills [1]. Example: [0]=A at 08:00 and [1]=B at 08:01; a reading C at 08:02
            // at a new spot gives [0]=B and [1]=C, while a reading at 08:03 on C's exact spot is
            // ignored.
            if (_recentBusData != null)
            {
                if (_recentBusData[1] != null)
                {
                    if (busData.LogTime > _recentBusData[1].LogTime)
                    {
                        if (bd.Latitude != _recentBusData[1].Latitude ||
                            bd.Longitude != _recentBusData[1].Longitude)
                        {
                            _recentBusData[0] = _recentBusData[1];
                            _recentBusData[1] = bd;
                        }
                    }
                }
                else
                {
                    BusData oldData = _recentBusData[0];

                    if (oldData != null)
                    {
                        if (bd.LogTime > oldData.LogTime)
                        {
                            if (_recentBusData[0] != null &&
                                (bd.Latitude != (_recentBusData[0]).Latitude ||
                                bd.Longitude != (_recentBusData[0]).Longitude)
                            )
                            {
                                _recentBusData[1] = bd;
                            }
                        }
                    }
                }
            }
            else
            {
                _recentBusData = new BusData[2];
                _recentBusData[0] = bd;
            }
        }

        // With useCached, the last non-cached reading is shown instead of the argument when one
        // exists. Otherwise the argument becomes the new cached reading.
        if (useCached)
        {
            if (_lastBusData != null)
            {
                busData = _lastBusData;
            }

            canUseCached = false;
        }
        else
        {
            _lastBusData = busData;
        }

        if (busData == null)
        {
            return false;
        }

        double latitude = busData.Latitude; //adjusted to pull from bus data.
        double longitude = busData.Longitude;
        var position = new Location(latitude, longitude);

        // An active bus centres the map on itself when bus location display is on, and on the stop
        // otherwise. An inactive bus centres on the stop.
        if (myMaps != null && position != null)
        {
            if (busData.IsActive)
            {
                if (_UIBusLocation)
                {
                    MoveMapToLocation(position);
                }
                else if (newStopLocation != null)
                {
                    MoveMapToLocation(newStopLocation);
                }
            }
            else
            {
                if (newStopLocation != null)
                {
                    MoveMapToLocation(newStopLocation);
                }
            }
        }

        // The heading is rounded to a multiple of 15 degrees to pick one of the rotated bus
        // images.
        double roundedBearing = GetRoundUpBearing(busData.HeadingDegrees);

        if (busData.IsActive)
        {
            if (position != null && _UIBusLocation)
            {
                string annotationImage = GetAnnotationImage(roundedBearing);

                UpdateVehicleProgressOnMap(position, annotationImage);
            }

            if (_UIBusLocation)
            {
                lblFooterText1.Text = string.Empty;

                // Until RefreshDataEx has looked up the street, the text says calculating. A
                // substitute vehicle also names the bus it replaces.
                if (string.IsNullOrEmpty(busData.ClosestStreet))
                {
                    if (!string.IsNullOrWhiteSpace(busData.OrigBusBeforeOverRide_Vehicle))
                    {
                        lblFooterText1.Text = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " (Sub for " + busData.OrigBusBeforeOverRide_Vehicle + ") is at [calculating...]. ";
                    }
                    else
                    {
                        lblFooterText1.Text = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " is at [calculating...]. ";
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(busData.OrigBusBeforeOverRide_Vehicle))
                    {
                        lblFooterText1.Text = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " (Sub for " + busData.OrigBusBeforeOverRide_Vehicle + ") is at " + busData.ClosestStreet + ". ";
                    }
                    else
                    {
                        lblFooterText1.Text = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " is at " + busData.ClosestStreet + ". ";
                    }
                }
            }

            lblFooterText2.Text = string.Empty;

            // A shifted schedule time is shown with its reason; otherwise the plain scheduled time
            // is shown.
            if (_UISchedArrivalTime)
            {
                if (_routeData != null)
                {
                    if (!string.IsNullOrEmpty(_routeData.ScheduledBusStopTimeWithRouteShift))
                    {
                        lblFooterText2.Text = "Estimated Time of Arrival: " + _routeData?.ScheduledBusStopTimeWithRouteShift + " " + _routeData?.ScheduledBusStopTimeWithRouteShiftReason + ". ";
                    }
                    else
                    {
                        lblFooterText2.Text = "Estimated Time of Arrival: " + _routeData?.ScheduledBusStopTime + ". ";
                    }
                }
                else
                {
                    lblFooterText2.Text = string.Empty;
                }
            }
        }
        else
        {
            // The substitute wording is used only when the route's original bus differs from the
            // selected vehicle.
            if (_UIVehNotRunningMsg)
            {
                lblFooterText1.Text = string.Empty;

                if (!string.IsNullOrWhiteSpace(_routeData?.OrigBusBeforeOverRide_Route) && _routeData.OrigBusBeforeOverRide_Route != App.CurrentApp.CurrentSelectedVehicleId)
                {
                    lblFooterText1.Text = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " (Sub for " + _routeData?.OrigBusBeforeOverRide_Route + ") is not active.";
                }
                else
                {
                    lblFooterText1.Text = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " is not active.";
                }
            }
            else
            {
                lblFooterText1.Text = string.Empty;
            }

            lblFooterText2.Text = string.Empty;

            if (_UISchedArrivalTime)
            {
                if (!string.IsNullOrWhiteSpace(_routeData?.ScheduledBusStopTimeWithRouteShift))
                {
                    lblFooterText2.Text = "Estimated Time of Arrival: " + _routeData?.ScheduledBusStopTimeWithRouteShift + " " + _routeData?.ScheduledBusStopTimeWithRouteShiftReason + " (per schedule). ";
                }
                else
                {
                    lblFooterText2.Text = "Estimated Time of Arrival: " + _routeData?.ScheduledBusStopTime + " (per schedule). ";
                }
            }

            // Appended after the schedule text, so both show in the second footer line.
            if (_UIEstOnTimeStatus)
            {
                lblFooterText2.Text += "Your route is scheduled to run on-time.";
            }

            running = false;
        }
        return running;
    }

    /// <summary>
    /// Draws the selected student's bus and footer text from its MatchedBusData. For an active bus
    /// it then runs the ETA method that matches the Versioning check. It needs _routeData from
    /// HydrateRouteData, and each return path except an exception calls MapChangesDone, so the busy
    /// indicator goes away.
    /// </summary>
    private void HydrateVehicleData()
    {
        try
        {
            if (_routeData == null)
            {
                MapChangesDone();
                return;
            }
            // Stays an empty record when there is no ParentRecord or no students.
            StudentRecord? sRecord = new StudentRecord();
            if (App.user?.ParentRecord != null)
            {
                if (App.user.ParentRecord.Students != null && App.user.ParentRecord.Students.Count > 0)
                {
                    sRecord = App.user.ParentRecord.Students.FirstOrDefault(i => i.RecordID == App.CurrentApp.CurrentSelectedStudent?.RecordId);
                    if (sRecord != null)
                    {
                        RouteData? route = sRecord.MatchedRoute;
                        if (route == null || route.Route == null)
                        {
                            MapChangesDone();
                            return;
                        }
                    }
                }
            }

            // When the student has no bus data, the footer gets the same not-active and schedule
            // text that ShowVehicle writes for an inactive bus.
            if (sRecord == null || sRecord.MatchedBusData == null)
            {
                lblFooterText1.Text = string.Empty;
                lblFooterText2.Text = string.Empty;
                if (_UIVehNotRunningMsg)
                {
                    if (!string.IsNullOrWhiteSpace(_routeData.OrigBusBeforeOverRide_Route) && _routeData.OrigBusBeforeOverRide_Route != App.CurrentApp.CurrentSelectedVehicleId)
                    {
                        lblFooterText1.Text = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " (Sub for " + _routeData.OrigBusBeforeOverRide_Route + ") is not active.";
                    }
                    else
                    {
                        lblFooterText1.Text = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " is not active.";
                    }
                }

                if (_UISchedArrivalTime)
                {
                    if (!string.IsNullOrEmpty(_routeData.ScheduledBusStopTimeWithRouteShift))
                    {
                        lblFooterText2.Text = "Estimated Time of Arrival: " + _routeData?.ScheduledBusStopTimeWithRouteShift + " " + _routeData?.ScheduledBusStopTimeWithRouteShiftReason + " (per schedule). ";
                    }
                    else
                    {
                        lblFooterText2.Text = "Estimated Time of Arrival: " + _routeData?.ScheduledBusStopTime + " (per schedule). ";
                    }
                }

                if (_UIEstOnTimeStatus)
                {
                    lblFooterText2.Text += "Your route is scheduled to run on-time.";
                }

                MapChangesDone();

                return;
            }

            BusData busData = sRecord.MatchedBusData;

            // On the newer data path, canUseCached follows IsActive.
            if (Versioning.IsNewerThan(Versioning.V10151271))
            {
                if (busData.IsActive)
                {
                    canUseCached = true;
                }
                else
                {
                    canUseCached = false;
                }
            }

            if (Versioning.IsNewerThan(Versioning.V10151271))
            {
                // Under the older version check, the cached reading is never used and ProcessETA
                // computes the ETA.
                if (ShowVehicle(!busData.IsActive && canUseCached, busData))
                {
                    ProcessETA_GTV10151271();
                }
            }
            else
            {
                if (ShowVehicle(false, busData))
                {
                    ProcessETA();
                }
            }

            MapChangesDone();
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
        }
    }

    /// <summary>
    /// Rebuilds everything that depends on the selected student's route. It clears pins and lines,
    /// places the stop, reads the display preferences, renumbers and draws the route segments,
    /// marks the stop segment, reseeds the reading history and finally calls HydrateVehicleData.
    /// With no student, no students or no matched route, it centres on a fallback location instead.
    /// </summary>
    private void HydrateRouteData()
    {
        try
        {
            if (App.CurrentApp.CurrentSelectedStudent == null)
            {
                lblFooterText1.Text = "No student found";
                ShowDeviceLocation();
                return;
            }

            lblFooterText1.Text = App.CurrentApp.CurrentSelectedStudent.FullName;

            if (App.user?.ParentRecord != null)
            {
                // An empty list, as opposed to a missing one, means the account has no students.
                if (App.user.ParentRecord.Students != null && App.user.ParentRecord.Students.Count == 0)
                {
                    lblFooterText1.Text = "No students were found for the logged in account.";
                    lblFooterText2.Text = string.Empty;
                    ShowDeviceLocation();
                    return;
                }
            }

            RemoveAllPinsFromMap(true);

            if (App.user?.ParentRecord != null)
            {
                if (App.user.ParentRecord.Students != null && App.user.ParentRecord.Students.Count != 0)
                {
                    StudentRecord? sRecord = App.user.ParentRecord.Students.FirstOrDefault(i => i.RecordID == App.CurrentApp.CurrentSelectedStudent.RecordId);
                    if (sRecord != null)
                    {
                        RouteData? route = sRecord.MatchedRoute;

                        // The reference time is today's date with the server hour and minute from
                        // preferences, or 00:00 when they are missing.
                        var now = DateTime.Now;
                        var rYear = now.Year;
                        var rMonth = now.Month;
                        var rDay = now.Day;
                        var rHour = App.user?.ParentRecord?.Preferences?.CurrentServerHour ?? 0;
                        var rMinute = App.user?.ParentRecord?.Preferences?.CurrentServerMinute ?? 0;

                        DateTime rNow = new DateTime(rYear, rMonth, rDay, rHour, rMinute, 0);

                        // Picks the trip whose start time is nearest the reference, whether
                        // earlier or later. Example: trips at 07:00 and 15:00 with server time
                        // 08:30 differ by 1.5 h and 6.5 h, so the 07:00 trip's stop is used. A
                        // missing start time counts as DateTime.MinValue, far from any reference.
                        // With no trips, the empty StudentRoute supplies the stop coordinates.
                        StudentRoute closestRoute = new StudentRoute();

                        if (sRecord.Routes != null && sRecord.Routes.Count > 0)
                        {
                            closestRoute = sRecord.Routes.Select(q => new { q, diff = Math.Abs(q.RouteStartTime.GetValueOrDefault().Subtract(rNow).Ticks) })
                                .OrderBy(i => i.diff)
                                .Select(i => i.q)
                                .First();
                        }

                        //New code accomodates more than one trip

                        newStopLocation = new Location()
                        {
                            Latitude = closestRoute.BusStopLatitude,
                            Longitude = closestRoute.BusStopLongitude
                        };

                        MoveMapToLocation(newStopLocation);

                        // A missing proximity gives 0, so only readings exactly on a segment count
                        // as near it.
                        _proximityRouteSegment = App.user?.ParentRecord?.ProximityBusSegment ?? 0;
                        Preferences? preferences = App.user?.ParentRecord?.Preferences;
                        var uiRouteLines = preferences?.MSRoutesEnabled;

                        if (!string.IsNullOrEmpty(uiRouteLines))
                        {
                            try
                            {
                                // The value "1" turns a display flag on and any other non-empty
                                // value turns it off.
                                _showRouteLines = uiRouteLines == "1";
                            }
                            catch (Exception ex)
                            {
                                SentrySdk.CaptureException(ex);
                                _showRouteLines = false;
                            }
                        }

                        var uiNotRunning = preferences?.MSNotRunningMsg;

                        if (!string.IsNullOrEmpty(uiNotRunning))
                        {
                            try
                            {
                                _UIVehNotRunningMsg = uiNotRunning == "1";
                            }
                            catch (Exception ex)
                            {
                                SentrySdk.CaptureException(ex);
                                _UIVehNotRunningMsg = false;
                            }
                        }

                        var uiBusLocation = preferences?.MSBusLocation;

                        if (!string.IsNullOrEmpty(uiBusLocation))
                        {
                            try
                            {
                                _UIBusLocation = uiBusLocation == "1";
                            }
                            catch (Exception ex)
                            {
                                SentrySdk.CaptureException(ex);
                                _UIBusLocation = false;
                            }
                        }

                        var uiSchedEstTime = preferences?.MSSchedArrTime;

                        if (!string.IsNullOrEmpty(uiSchedEstTime))
                        {
                            try
                            {
                                _UISchedArrivalTime = uiSchedEstTime == "1";
                            }
                            catch (Exception ex)
                            {
                                SentrySdk.CaptureException(ex);
                                _UISchedArrivalTime = false;
                            }
                        }

                        var uiEstOnTime = preferences?.MSEstOnTimeStatus;

                        if (!string.IsNullOrEmpty(uiEstOnTime))
                        {
                            try
                            {
                                _UIEstOnTimeStatus = uiEstOnTime == "1";
                            }
                            catch (Exception ex)
                            {
                                SentrySdk.CaptureException(ex);
                                _UIEstOnTimeStatus = false;
                            }
                        }
                        // Only a route whose Route value is set is drawn. Its stop coordinates
                        // replace those of the chosen trip.
                        if (route != null && route.Route != null)
                        {
                            _routeData = route;

                            //_routeData is better named recordRoute
                            newStopLocation = new Location()
                            {
                                Latitude = route.StopLatitude,
                                Longitude = route.StopLongitude
                            };

                            _pickupRouteDetailID = route.PickupRouteDetailID;
                            _dropOffRouteDetailID = route.DropOffrouteDetailID;

                            // MapLines is sorted by Sequence only when lines are shown. The
                            // renumbering below then follows that order, and otherwise it follows
                            // the received order.
                            if (_showRouteLines && _routeData != null)
                            {
                                _routeData.MapLines = _routeData.MapLines?.OrderBy(i => i.Sequence)?.ToList();
                            }

                            int sequence = 0;

                            if (route.MapLines != null && route.MapLines.Count > 0)
                            {
                                // When the first segment's Sequence is 0, every segment is
                                // renumbered 1, 2, 3 and so on in list order, so Sequence
                                // comparisons elsewhere start at 1.
                                var startAt1 = route.MapLines[0].Sequence == 0;

                                polyLineList = new List<MapPolyline>();

                                for (int i = 0; i < route.MapLines.Count; i++)
                                {
                                    MapLine m = route.MapLines[i];
                                    if (startAt1)
                                    {
                                        sequence = sequence + 1;
                                        m.Sequence = sequence;
                                    }

                                    if (_showRouteLines)
                                    {
                                        polyLineList.Add(new MapPolyline()
                                        {
                                            colorCode = m.CalculatedType,
                                            latitude1 = m.Latitude1,
                                            longitude1 = m.Longitude1,
                                            latitude2 = m.Latitude2,
                                            longitude2 = m.Longitude2
                                        });
                                    }

                                    // The stop pin is placed after the last segment, so a route
                                    // with no map lines gets no stop pin.
                                    if (i == route.MapLines.Count - 1)
                                    {
                                        UpdateStopPinProgress(newStopLocation);
                                    }

                                }
                            }

                            lblFooterText1.Text = string.Empty;

                            // Polylines are drawn from polyLineList first.
                            // FindClosestRouteLineForBusStop then needs newStopLocation and the
                            // detail ids set above, and it leaves MapLines sorted by distance to
                            // the stop.
                            AddPolylinesToMap();

                            FindClosestRouteLineForBusStop();

                            // Newer versions: get latest bus data
                            if (Versioning.IsNewerThan(Versioning.V10151271))
                            {
                                // The history is discarded on every route rebuild. It is reseeded
                                // from App.CurrentApp.BusData only when that holds exactly two
                                // readings; otherwise ShowVehicle starts it again.
                                _recentBusData = null;

                                if (App.CurrentApp.BusData != null)
                                {
                                    if (App.CurrentApp.BusData.Count == 2)
                                    {
                                        int index = 0;

                                        _recentBusData = new BusData[2];

                                        foreach (BusData item in App.CurrentApp.BusData)
                                        {
                                            _recentBusData[index] = item;
                                            index++;
                                        }
                                    }
                                }
                            }

                            // Runs with the new _routeData, so the bus and ETA match the route
                            // just drawn.
                            HydrateVehicleData();
                        }
                        else
                        {
                            lblFooterText1.Text = "No active routes found";
                            lblFooterText2.Text = string.Empty;
                            ShowDeviceLocation();
                            MapChangesDone();
                        }
                    }
                }
            }

        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
        }
    }

    /// <summary>
    /// Clears the map and centres on the known stop. A fallback location is used when there is no
    /// stop or when either of its coordinates is exactly 0.
    /// </summary>
    private void ShowDeviceLocation()
    {
        RemoveAllPinsFromMap(true);

        if (newStopLocation != null)
        {
            if (newStopLocation.Latitude != 0 && newStopLocation.Longitude != 0)
            {
                MoveMapToLocation(newStopLocation);
            }
            else
            {
                GetAlternateLocation();
            }
        }
        else
        {
            GetAlternateLocation();
        }
    }

    /// <summary>
    /// Chooses a centre when no stop is known: the stored last-known coordinates first, then the
    /// geolocator's position if it has one, and otherwise the fixed coordinates below.
    /// </summary>
    private void GetAlternateLocation()
    {
        var latitude = 37d;
        var longitude = -22d;

        try
        {
            if (!string.IsNullOrEmpty(AppSettings.LastKnownLatitude) && !string.IsNullOrEmpty(AppSettings.LastKnownLongitude))
            {
                latitude = Convert.ToDouble(AppSettings.LastKnownLatitude);
                longitude = Convert.ToDouble(AppSettings.LastKnownLongitude);
            }
            else if (!string.IsNullOrEmpty(AppSettings.LastKnownLatitude) && !string.IsNullOrEmpty(AppSettings.LastKnownLongitude))
            {
                latitude = Convert.ToDouble(AppSettings.LastKnownLatitude);
                longitude = Convert.ToDouble(AppSettings.LastKnownLongitude);
            }
            else
            {
                var gLocator = App.CurrentApp.geolocatorViewModel;

                if (gLocator != null && gLocator.HasPosition)
                {
                    latitude = gLocator.Latitude;
                    longitude = gLocator.Longitude;
                }
            }
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
        }

        Location location = new Location(latitude, longitude);

        MoveMapToLocation(location);
    }

    /// <summary>
    /// Stores each segment's distance to the stop, marks the stop segment and leaves MapLines
    /// sorted by that distance, nearest first. _stopLocationLine keeps a reference to the marked
    /// segment.
    /// </summary>
    private void FindClosestRouteLineForBusStop()
    {
        if (_routeData?.MapLines == null || _routeData.MapLines.Count == 0 || newStopLocation == null)
        {
            return;
        }

        var latitude = newStopLocation.Latitude;
        var longitude = newStopLocation.Longitude;
        var routeDetailId = 0;

        // Sorted by Sequence first, so the index found below refers to the same order used when
        // marking.
        _routeData.MapLines = _routeData.MapLines?.OrderBy(i => i.Sequence)?.ToList();

        for (int i = 0; i < _routeData.MapLines.Count; i++)
        {
            MapLine item = _routeData.MapLines[i];

            Point refPoint = new Point();
            Point point1 = new Point();
            Point point2 = new Point();
            Point closestPoint = new Point();

            int id = 0;

            refPoint.X = longitude;
            refPoint.Y = latitude;

            point1.X = item.Longitude1;
            point1.Y = item.Latitude1;

            point2.X = item.Longitude2;
            point2.Y = item.Latitude2;

            double distance = mapHelper.GetLatLongDistance(refPoint, point1, point2, out closestPoint);
            _routeData.MapLines[i].DistanceToStop = distance;
            _routeData.MapLines[i].IsStopSegment = false;

            // The stop segment is the one carrying the pickup detail id, or the drop-off id when
            // the pickup id is 0. If several segments match, the last in Sequence order wins. If
            // none matches, routeDetailId stays 0 and the first segment in Sequence order is
            // marked.
            if (_pickupRouteDetailID == 0)
            {
                id = _dropOffRouteDetailID;
            }
            else
            {
                id = _pickupRouteDetailID;
            }

            if (_routeData.MapLines[i].RouteDetailID == id)
            {
                routeDetailId = i;
            }
        }

        _routeData.MapLines[routeDetailId].IsStopSegment = true;

        _stopLocationLine = _routeData.MapLines[routeDetailId];

        // Afterwards MapLines is in distance order. ProcessETA_GTV10151271 puts it back in
        // Sequence order when the first entry is not Sequence 1, and ProcessETA sorts it by its
        // own distances.
        _routeData.MapLines = _routeData.MapLines?.OrderBy(i => i.DistanceToStop)?.ToList();
    }

    /// <summary>
    /// Null pins are skipped, which covers calls made before any pin exists.
    /// </summary>
    private void RemovePin(Pin? pin)
    {
        if (pin == null)
        {
            return;
        }

        myMaps.Pins.Remove(pin);
    }

    /// <summary>
    /// Replaces the bus pin with a new one at the location, showing the image for its heading.
    /// </summary>
    private void UpdateVehicleProgressOnMap(Location location, string imageSource)
    {
        RemovePin(vehiclePin);

        vehiclePin = new CustomMapPin
        {
            Label = "Bus",
            Location = location,
            ImageSource = ImageSource.FromFile(imageSource)
        };

        myMaps.Pins.Add(vehiclePin);
    }

    /// <summary>
    /// Replaces the stop pin. Its label is the user's selected student's name, or a fixed fallback.
    /// </summary>
    private void UpdateStopPinProgress(Location location)
    {
        RemovePin(stopPin);

        stopPin = new CustomMapPin
        {
            Label = App.user?.SelectedStudent?.FullName ?? "Unknown Student",
            ImageSource = ImageSource.FromFile("student"),
            Location = location
        };

        myMaps.Pins.Add(stopPin);
    }

    /// <summary>
    /// Removes both tracked pins. With clearPolyList it also clears every map element, which
    /// removes the route polylines, and it empties polyLineList.
    /// </summary>
    private void RemoveAllPinsFromMap(bool clearPolyList = false)
    {
        RemovePin(stopPin);
        RemovePin(vehiclePin);

        if (clearPolyList)
        {
            myMaps.MapElements.Clear();

            polyLineList.Clear();
        }


    }
    #endregion

    #region Map Line Helpers
    /// <summary>
    /// Draws the collected segments as three polylines, one per colour. All segments of one type
    /// share a polyline, so consecutive entries of that type are also joined end to start, even
    /// when the segments are not adjacent on the route. Nothing is drawn when route lines are
    /// disabled or no segments were collected.
    /// </summary>
    private void AddPolylinesToMap()
    {
        if (polyLineList != null && polyLineList.Any() && _showRouteLines)
        {

            Polyline routeLine1 = new Polyline()
            {
                StrokeWidth = polyLineWidth,
                StrokeColor = polyLineColor,
            };

            Polyline routeLine2 = new Polyline()
            {
                StrokeWidth = polyLineWidth,
                StrokeColor = polyLineColorA,
            };

            Polyline routeLine3 = new Polyline()
            {
                StrokeWidth = polyLineWidth,
                StrokeColor = polyLineColorS,
            };

            // Each segment adds its two end points to the polyline of its type's colour.
            foreach (MapPolyline m in polyLineList)
            {
                Polyline routeLine = m.colorCode == "S" ? routeLine3 : m.colorCode == "A" ? routeLine2 : routeLine1;
                routeLine.Geopath.Add(new(m.latitude1, m.longitude1));
                routeLine.Geopath.Add(new(m.latitude2, m.longitude2));
            }

            myMaps.MapElements.Add(routeLine1);
            myMaps.MapElements.Add(routeLine2);
            myMaps.MapElements.Add(routeLine3);
        }
    }

    /// <summary>
    /// ETA logic used when the Versioning check is false. It matches the last reading to a route
    /// segment by distance and heading. It then reports the bus as off its route, computes an
    /// arrival time from segment TimeOffsets, or reports it as past the stop, and writes the result
    /// into the second footer line.
    /// </summary>
    private void ProcessETA()
    {
        if (_routeData?.MapLines == null)
        {
            return;
        }

        double timeOffTemp, partialTime = 0;
        string scheduledETA = string.Empty;

        if (_lastBusData == null)
        {
            return;
        }

        double latitude = _lastBusData.Latitude;
        double longitude = _lastBusData.Longitude;

        string newTimeNow = _lastBusData.CurrentServerTime;
        DateTime serverTimeNow;

        try
        {
            serverTimeNow = Convert.ToDateTime(newTimeNow);
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            serverTimeNow = DateTime.Now;
        }

        // Distances and closest points from the reading to every segment are stored on the
        // segments themselves, and the list is then sorted nearest first.
        for (int i = 0; i < _routeData.MapLines.Count; i++)
        {
            MapLine item = _routeData.MapLines[i];
            Point theReference = new Point();
            Point ypoint1 = new Point();
            Point ypoint2 = new Point();
            Point closestPoint = new Point();
            theReference.X = longitude;
            theReference.Y = latitude;
            ypoint1.X = item.Longitude1;
            ypoint1.Y = item.Latitude1;
            ypoint2.X = item.Longitude2;
            ypoint2.Y = item.Latitude2;
            double distance = mapHelper.GetLatLongDistance(theReference, ypoint1, ypoint2, out closestPoint);
            _routeData.MapLines[i].Distance = distance;
            _routeData.MapLines[i].ClosestPoint = closestPoint;
        }

        _routeData.MapLines = _routeData.MapLines?.OrderBy(i => i.Distance)?.ToList();

        MapLine currentVehicleRoutePoint = new MapLine();

        // Takes the nearest segment whose direction is within 120 degrees of the bus heading, or
        // the nearest segment when none qualifies. Example: a segment at 80 degrees matches a
        // heading of 170 (difference 90) but not one of 250 (difference 170).
        for (int i = 0; i < _routeData.MapLines.Count; i++)
        {
            double lineAngle = Math.Abs(mapHelper.HeadingBetween(_routeData.MapLines[i].Longitude1, _routeData.MapLines[i].Latitude1,
                _routeData.MapLines[i].Longitude2, _routeData.MapLines[i].Latitude2));
            // Normalises the heading in place on _lastBusData, so the stored reading keeps the
            // normalised value.
            _lastBusData.HeadingDegrees = mapHelper.NormalizeAngleDegrees(_lastBusData.HeadingDegrees);

            if (Math.Abs(lineAngle - _lastBusData.HeadingDegrees) < 120)
            {
                currentVehicleRoutePoint = _routeData.MapLines[i];
                break;
            }

            if (i == _routeData.MapLines.Count - 1)
            {
                currentVehicleRoutePoint = _routeData.MapLines[0];
                break;
            }
        }

        // The flag is set when the matched segment is the stop segment, or, further below, when
        // its Sequence lies beyond the stop segment's. In this method a set flag leads to the
        // passed-stop text.
        if (!isVehicleHeadingToStop)
        {
            if (_routeData.PickupRouteDetailID == 0 && _routeData.DropOffrouteDetailID == currentVehicleRoutePoint.RouteDetailID ||
                _routeData.DropOffrouteDetailID == 0 && _routeData.PickupRouteDetailID == currentVehicleRoutePoint.RouteDetailID)
            {
                isVehicleHeadingToStop = true;
            }
        }

        if (!isVehicleHeadingToStop)
        {
            if (currentVehicleRoutePoint.Sequence > _stopLocationLine?.Sequence)
            {
                isVehicleHeadingToStop = true;
            }
        }

        _routeData.MapLines = _routeData.MapLines?.OrderBy(i => i.Sequence)?.ToList();

        double distance2 = mapHelper.DistanceBetweenPoints(
            currentVehicleRoutePoint.ClosestPoint?.Y ?? 0,
            currentVehicleRoutePoint.ClosestPoint?.X ?? 0,
            _lastBusData.Latitude,
            _lastBusData.Longitude
        );

        // From Sequence 2 on, a reading farther than _proximityRouteSegment from the segment's
        // closest point counts as off route; on Sequence 1 or lower the fixed limit of 2 applies.
        // Example: with a proximity of 50, a reading 80 away on Sequence 3 is off route, while one
        // 1.5 away on Sequence 1 is not.
        if (distance2 > _proximityRouteSegment && currentVehicleRoutePoint.Sequence > 1 || distance2 > 2 && currentVehicleRoutePoint.Sequence <= 1)
        {
            if (!isVehicleHeadingToStop)
            {
                if (_UIVehNotRunningMsg)
                {
                    lblFooterText1.Text = string.Empty;

                    if (!string.IsNullOrWhiteSpace(_routeData.OrigBusBeforeOverRide_Route) && _routeData.OrigBusBeforeOverRide_Route != App.CurrentApp.CurrentSelectedVehicleId)
                    {
                        lblFooterText1.Text = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " (Sub for " + _routeData.OrigBusBeforeOverRide_Route + ") is not running scheduled route.";
                    }
                    else
                    {
                        lblFooterText1.Text = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " is not running scheduled route.";
                    }
                }
                else
                {
                    lblFooterText1.Text = string.Empty;
                }

                if (_UISchedArrivalTime)
                {
                    if (!string.IsNullOrEmpty(_routeData.ScheduledBusStopTimeWithRouteShift))
                    {
                        scheduledETA = "Estimated Time of Arrival: " + _routeData?.ScheduledBusStopTimeWithRouteShift + " (per schedule) " + _routeData?.ScheduledBusStopTimeWithRouteShiftReason + ". ";
                    }
                    else
                    {
                        scheduledETA = "Estimated Time of Arrival: " + _routeData?.ScheduledBusStopTime + " (per schedule). ";
                    }
                }

                if (_UIEstOnTimeStatus)
                {
                    scheduledETA += "Your route is scheduled to run on-time.";
                }
            }
        }
        else
        {
            // Clears an off-route message left by an earlier tick once the bus is back on its
            // route.
            if (lblFooterText1.Text.ToLower().Contains("not running scheduled route"))
            {
                lblFooterText1.Text = string.Empty;
            }

            double totalTime = 0;

            if (!isVehicleHeadingToStop)
            {
                // Sums TimeOffset in Sequence order up to and including the stop segment. Reaching
                // the bus's segment resets the sum to the time left on that segment. Example:
                // offsets 30, 40, 50 and 60, with the bus halfway along Sequence 2 and the stop on
                // Sequence 4, give 30, then 0+20, then +50, then +60, which is 130 before
                // partialTime.
                for (int segment = 0; segment < _routeData.MapLines.Count; segment++)
                {
                    totalTime += _routeData.MapLines[segment].TimeOffset;

                    if (_routeData.MapLines[segment] == currentVehicleRoutePoint)
                    {
                        totalTime = 0;
                        timeOffTemp = GetPartialTimeOfSegment(latitude, longitude, currentVehicleRoutePoint, true);
                        totalTime += timeOffTemp;
                    }

                    if (_routeData.MapLines[segment].IsStopSegment)
                    {
                        break;
                    }
                }

                partialTime = 0;

                if (newStopLocation != null && _stopLocationLine != null)
                {
                    // Adds the share of the stop segment's TimeOffset between its first end point
                    // and the stop. In the example above, a stop a quarter of the way along adds
                    // 15, for 145 seconds in total.
                    partialTime = GetPartialTimeOfSegment(newStopLocation.Latitude, newStopLocation.Longitude, _stopLocationLine, false);
                }

                totalTime += partialTime;
                DateTime timeNow = DateTime.Now;

                try
                {
                    // totalTime is in seconds and counts from the device clock, not from serverTimeNow.
                    timeNow = timeNow.AddSeconds(totalTime);
                }
                catch (Exception ex)
                {
                    SentrySdk.CaptureException(ex);
                }

                if (_UISchedArrivalTime)
                {
                    scheduledETA = "Estimated time of arrival: " + mapHelper.FormatTime(timeNow) + ". ";
                }

                // Both times are cut to hour and minute, formatted as hh:mm tt and parsed back,
                // which puts them on today's date so only clock time is compared. A difference
                // within one minute either way counts as on time. Example: scheduled 07:45 and
                // estimated 07:48 give -3, reported as 3 minutes late, and 07:50 against 07:45
                // gives 5 minutes early.
                if (_UIEstOnTimeStatus)
                {
                    var adjustSchedArrivalTime = new DateTime();

                    if (!string.IsNullOrEmpty(_routeData.ScheduledBusStopTimeWithRouteShift))
                    {
                        if (_routeData.DtSchedBusStopTimeWithRouteShift.HasValue)
                        {
                            adjustSchedArrivalTime = mapHelper.GetAdjustedDateTime(_routeData.DtSchedBusStopTimeWithRouteShift.Value,
                                App.user?.ParentRecord?.Preferences?.MSTimeZoneShiftHours ?? "0");
                        }
                    }
                    else
                    {
                        if (_routeData.DtSchedBusStopTime.HasValue)
                        {
                            adjustSchedArrivalTime = mapHelper.GetAdjustedDateTime(_routeData.DtSchedBusStopTime.Value,
                                App.user?.ParentRecord?.Preferences?.MSTimeZoneShiftHours ?? "0");
                        }
                    }

                    DateTime adjustedSchedArrivalTime = new DateTime();
                    var arrYear = adjustedSchedArrivalTime.Year;
                    var arrMonth = adjustedSchedArrivalTime.Month;
                    var arrDay = adjustedSchedArrivalTime.Day;
                    var arrHour = adjustSchedArrivalTime.Hour;
                    var arrMinute = adjustSchedArrivalTime.Minute;
                    var arrSecond = adjustSchedArrivalTime.Second;
                    var arrmillisecond = adjustSchedArrivalTime.Millisecond;
                    int tzShiftHours = 0;

                    if (!string.IsNullOrWhiteSpace(App.user?.ParentRecord?.Preferences?.MSTimeZoneShiftHours))
                    {
                        tzShiftHours = Convert.ToInt32(App.user?.ParentRecord?.Preferences.MSTimeZoneShiftHours);
                    }

                    // The estimate is shifted by MSTimeZoneShiftHours before the comparison;
                    // Convert.ToInt32 throws on a value that is not an integer.
                    if (tzShiftHours != 0)
                    {
                        timeNow = timeNow.AddHours(tzShiftHours);
                    }

                    DateTime schedArrivalTime = new DateTime(arrYear, arrMonth, arrDay, arrHour, arrMinute, arrSecond, arrmillisecond);
                    timeNow = new DateTime(timeNow.Year, timeNow.Month, timeNow.Day, timeNow.Hour, timeNow.Minute, 0);

                    schedArrivalTime = Convert.ToDateTime(schedArrivalTime.ToString("hh:mm tt"));
                    timeNow = Convert.ToDateTime(timeNow.ToString("hh:mm tt"));

                    var dtDifference = schedArrivalTime - timeNow;
                    var totalMilliseconds = dtDifference.TotalMilliseconds;
                    var roundedDtMinutes = Math.Round(totalMilliseconds / 1000.0 / 60.0);

                    if (roundedDtMinutes >= -1 && roundedDtMinutes <= 1)
                    {
                        scheduledETA += "Your bus is running on-time.";
                    }
                    else if (roundedDtMinutes > -1)
                    {
                        roundedDtMinutes = Math.Abs(roundedDtMinutes);
                        scheduledETA += "Your bus is running " + roundedDtMinutes.ToString() + " minutes early.";
                    }
                    else
                    {
                        roundedDtMinutes = Math.Abs(roundedDtMinutes);
                        scheduledETA += "Your bus is running " + roundedDtMinutes.ToString() + " minutes late.";
                    }
                }
            }
            else
            {
                if (_UISchedArrivalTime)
                {
                    scheduledETA = "Estimated Time of Arrival is Unavailable (bus passed stop). ";
                }

                if (_UIEstOnTimeStatus)
                {
                    scheduledETA += "Bus passed your stop. ";
                }
            }
        }
        lblFooterText2.Text = scheduledETA;
    }

    private void ProcessETA_GTV10151271()
    {
        // Must have the 1st 2 elements in array not null
        if (_recentBusData == null || _recentBusData[0] == null || _recentBusData[1] == null)
        {
            return;
        }

        if (_routeData?.MapLines == null || _routeData.MapLines.Count == 0)
        {
            return;
        }

        double timeOffTemp, partialTime = 0;
        string scheduledETA = string.Empty;

        if (_lastBusData == null)
        {
            return;
        }

        // Position and heading come from the newest history reading. The proximity test below
        // measures from _lastBusData, and the server time is also read from _lastBusData.
        BusData useBusData = _lastBusData;

        if (_recentBusData != null)
        {
            if (_recentBusData.Length > 1)
            {
                useBusData = _recentBusData[1];
            }
        }

        double proximitySegment = _proximityRouteSegment;
        double latitude = useBusData.Latitude;
        double longitude = useBusData.Longitude;

        string newTimeNow = _lastBusData.CurrentServerTime;
        DateTime serverTimeNow;

        try
        {
            if (newTimeNow != null)
            {
                serverTimeNow = Convert.ToDateTime(newTimeNow);
            }
            else
            {
                serverTimeNow = DateTime.Now;
            }
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
            serverTimeNow = DateTime.Now;
        }

        // MapLines may still be in distance order from FindClosestRouteLineForBusStop, so a first
        // entry other than Sequence 1 triggers a re-sort.
        if (_routeData.MapLines[0].Sequence != 1)
        {
            _routeData.MapLines = _routeData.MapLines?.OrderBy(i => i.Sequence)?.ToList();
        }

        // Stores each segment's distance to the newest reading, its closest point and its own
        // length. The list is then sorted nearest first.
        for (int i = 0; i < _routeData.MapLines.Count; i++)
        {
            MapLine item = _routeData.MapLines[i];
            Point theReference = new Point();
            Point ypoint1 = new Point();
            Point ypoint2 = new Point();
            Point closestPoint = new Point();

            theReference.X = longitude;
            theReference.Y = latitude;
            ypoint1.X = item.Longitude1;
            ypoint1.Y = item.Latitude1;
            ypoint2.X = item.Longitude2;
            ypoint2.Y = item.Latitude2;

            double distance = mapHelper.GetLatLongDistance(theReference, ypoint1, ypoint2, out closestPoint);
            double routeSegmentLength = mapHelper.DistanceBetweenPoints(item.Latitude1, item.Longitude1, item.Latitude2, item.Longitude2);

            _routeData.MapLines[i].Distance = distance;
            _routeData.MapLines[i].ClosestPoint = closestPoint;
            _routeData.MapLines[i].RouteSegmentLength = routeSegmentLength;
        }

        _routeData.MapLines = _routeData.MapLines?.OrderBy(i => i.Distance)?.ToList();

        MapLine currentVehicleRoutePoint = new MapLine();
        bool useVehReference = false;

        // Finds the bus's current segment: the nearest one whose closest point lies within
        // proximitySegment of the last reading and whose direction is within 120 degrees of the
        // heading. A match widens proximitySegment to that segment's length when the length is
        // larger, which then applies to the older-reading search below. If the final list entry
        // passes the distance test but no heading matched, the nearest segment is taken without
        // setting useVehReference.
        for (int i = 0; i < _routeData.MapLines.Count; i++)
        {
            if (mapHelper.DistanceBetweenPoints(_routeData.MapLines[i].ClosestPoint?.Y ?? 0, _routeData.MapLines[i].ClosestPoint?.X ?? 0,
                _lastBusData.Latitude, _lastBusData.Longitude) <= proximitySegment)
            {
                double lineAngle = Math.Abs(mapHelper.HeadingBetween(_routeData.MapLines[i].Longitude1, _routeData.MapLines[i].Latitude1,
                    _routeData.MapLines[i].Longitude2, _routeData.MapLines[i].Latitude2));

                useBusData.HeadingDegrees = mapHelper.NormalizeAngleDegrees(useBusData.HeadingDegrees);

                if (Math.Abs(lineAngle - useBusData.HeadingDegrees) < 120)
                {
                    currentVehicleRoutePoint = _routeData.MapLines[i];

                    if (_routeData.MapLines[i].RouteSegmentLength > proximitySegment)
                    {
                        proximitySegment = _routeData.MapLines[i].RouteSegmentLength;
                    }

                    useVehReference = true;
                    break;
                }

                if (i == _routeData.MapLines.Count - 1)
                {
                    currentVehicleRoutePoint = _routeData.MapLines[0];
                    break;
                }
            }
        }

        MapLine? closestRouteLineToVehicle = null;

        // Repeats the search for the older reading [0], limited to segments earlier in Sequence
        // than the current one, or both at Sequence 1. A match is taken as movement towards higher
        // Sequence numbers between the two readings.
        if (useVehReference && _recentBusData != null && _recentBusData.Length != 0)
        {
            latitude = _recentBusData[0].Latitude;
            longitude = _recentBusData[0].Longitude;

            for (int i = 0; i < _routeData.MapLines.Count; i++)
            {
                MapLine item = _routeData.MapLines[i];
                Point theReference = new Point();
                Point ypoint1 = new Point();
                Point ypoint2 = new Point();
                Point closestPoint = new Point();

                theReference.X = longitude;
                theReference.Y = latitude;
                ypoint1.X = item.Longitude1;
                ypoint1.Y = item.Latitude1;
                ypoint2.X = item.Longitude2;
                ypoint2.Y = item.Latitude2;

                double distance = mapHelper.GetLatLongDistance(theReference, ypoint1, ypoint2, out closestPoint);

                _routeData.MapLines[i].Distance = distance;
                _routeData.MapLines[i].ClosestPoint = closestPoint;
            }

            _routeData.MapLines = _routeData.MapLines?.OrderBy(i => i.Distance)?.ToList();

            for (int i = 0; i < _routeData.MapLines.Count; i++)
            {
                if ((_routeData.MapLines[i].Sequence < currentVehicleRoutePoint.Sequence) || (currentVehicleRoutePoint.Sequence == 1 && _routeData.MapLines[i].Sequence == 1))
                {
                    if (mapHelper.DistanceBetweenPoints(_routeData.MapLines[i].ClosestPoint?.Y ?? 0, _routeData.MapLines[i].ClosestPoint?.X ?? 0,
                        _recentBusData[0].Latitude, _recentBusData[0].Longitude) <= proximitySegment)
                    {
                        double lineAngle = Math.Abs(mapHelper.HeadingBetween(_routeData.MapLines[i].Longitude1, _routeData.MapLines[i].Latitude1,
                            _routeData.MapLines[i].Longitude2, _routeData.MapLines[i].Latitude2));
                        _recentBusData[0].HeadingDegrees = mapHelper.NormalizeAngleDegrees(_recentBusData[0].HeadingDegrees);

                        if (Math.Abs(lineAngle - _recentBusData[0].HeadingDegrees) < 120)
                        {
                            closestRouteLineToVehicle = _routeData.MapLines[i];
                            break;
                        }

                        if (i == _routeData.MapLines.Count - 1)
                        {
                            closestRouteLineToVehicle = _routeData.MapLines[0];
                            break;
                        }
                    }
                }
            }
        }

        // A match for both readings sets the heading flag. A bus whose current segment lies beyond
        // both the older reading's segment and the stop segment is instead marked as having
        // reached the stop. Example: with the stop on Sequence 12, an older reading on 9 and a
        // newer one on 10 mean heading to the stop, while an older reading on 11 and a newer one
        // on 13 mean the stop was reached.
        if (currentVehicleRoutePoint != null && closestRouteLineToVehicle != null)
        {
            isVehicleHeadingToStop = true;
        }

        if (isVehicleHeadingToStop && closestRouteLineToVehicle != null)
        {
            if (currentVehicleRoutePoint?.Sequence > closestRouteLineToVehicle.Sequence)
            {
                // Note: More Human logic: Don't break until the Vehicle until the Vehicle
                // CURRENTLY has reached the Sequence of the Student's Stop Location
                // otherwise the success may be delayed by a poor GPS position.
                if (currentVehicleRoutePoint?.Sequence > _stopLocationLine?.Sequence)
                {
                    isVehicleHeadingToStop = false;
                    busReachedStop = true;
                }


            }
        }

        _routeData.MapLines = _routeData.MapLines?.OrderBy(i => i.Sequence)?.ToList();

        // With no older-reading match, the bus is reported as not running its scheduled route and
        // the schedule time is shown.
        if (closestRouteLineToVehicle == null)
        {
            if (_UIVehNotRunningMsg)
            {
                lblFooterText1.Text = string.Empty;

                if (!string.IsNullOrWhiteSpace(_routeData.OrigBusBeforeOverRide_Route) &&
                    _routeData.OrigBusBeforeOverRide_Route != App.CurrentApp.CurrentSelectedVehicleId)
                {
                    lblFooterText1.Text = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " (Sub for " + _routeData.OrigBusBeforeOverRide_Route + ") is not running scheduled route.";
                }
                else
                {
                    lblFooterText1.Text = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " is not running scheduled route.";
                }
            }
            else
            {
                lblFooterText1.Text = string.Empty;
            }

            if (_UISchedArrivalTime)
            {
                if (!string.IsNullOrEmpty(_routeData.ScheduledBusStopTimeWithRouteShift))
                {
                    scheduledETA = "Estimated Time of Arrival: " + _routeData?.ScheduledBusStopTimeWithRouteShift + " (per schedule) " + _routeData?.ScheduledBusStopTimeWithRouteShiftReason + ". ";
                }
                else
                {
                    scheduledETA = "Estimated Time of Arrival: " + _routeData?.ScheduledBusStopTime + " (per schedule). ";
                }
            }

            if (_UIEstOnTimeStatus)
            {
                scheduledETA += "Your route is scheduled to run on-time.";
            }
        }
        else
        {
            if (lblFooterText1.Text.ToLower().Contains("not running scheduled route"))
            {
                lblFooterText1.Text = string.Empty;
            }

            double totalTime = 0;

            // Same summing as in ProcessETA: the TimeOffsets from the bus's position to the stop
            // segment, plus the share of the stop segment up to the stop, added in seconds to the
            // device clock.
            if (isVehicleHeadingToStop)
            {
                for (int segment = 0; segment < _routeData.MapLines.Count; segment++)
                {
                    totalTime += _routeData.MapLines[segment].TimeOffset;

                    if (_routeData.MapLines[segment] == currentVehicleRoutePoint)
                    {
                        totalTime = 0;
                        timeOffTemp = GetPartialTimeOfSegment(useBusData.Latitude, useBusData.Longitude, currentVehicleRoutePoint, true);
                        totalTime += timeOffTemp;
                    }

                    if (_routeData.MapLines[segment].IsStopSegment)
                    {
                        break;
                    }
                }

                partialTime = 0;

                if (newStopLocation != null && _stopLocationLine != null)
                {
                    partialTime = GetPartialTimeOfSegment(newStopLocation.Latitude, newStopLocation.Longitude, _stopLocationLine, false);
                }

                totalTime += partialTime;
                DateTime timeNow = DateTime.Now;

                try
                {
                    timeNow = timeNow.AddSeconds(totalTime);
                }
                catch (Exception ex)
                {
                    SentrySdk.CaptureException(ex);
                }

                if (_UISchedArrivalTime)
                {
                    scheduledETA = "Estimated time of arrival: " + mapHelper.FormatTime(timeNow) + ". ";
                }

                // On-time comparison as in ProcessETA, except that a missing time zone shift is
                // passed to GetAdjustedDateTime as an empty string instead of "0".
                if (_UIEstOnTimeStatus)
                {
                    // Note: _routeData is better named recordRoute

                    var adjustSchedArrivalTime = new DateTime();

                    if (!string.IsNullOrEmpty(_routeData.ScheduledBusStopTimeWithRouteShift))
                    {
                        if (_routeData.DtSchedBusStopTimeWithRouteShift.HasValue)
                        {
                            adjustSchedArrivalTime = mapHelper.GetAdjustedDateTime(_routeData.DtSchedBusStopTimeWithRouteShift.Value,
                                App.user?.ParentRecord?.Preferences?.MSTimeZoneShiftHours ?? string.Empty);
                        }
                    }
                    else
                    {
                        if (_routeData.DtSchedBusStopTime.HasValue)
                        {
                            adjustSchedArrivalTime = mapHelper.GetAdjustedDateTime(_routeData.DtSchedBusStopTime.Value,
                                App.user?.ParentRecord?.Preferences?.MSTimeZoneShiftHours ?? string.Empty);
                        }
                    }

                    DateTime adjustedSchedArrivalTime = new DateTime();
                    var arrYear = adjustedSchedArrivalTime.Year;
                    var arrMonth = adjustedSchedArrivalTime.Month;
                    var arrDay = adjustedSchedArrivalTime.Day;
                    var arrHour = adjustSchedArrivalTime.Hour;
                    var arrMinute = adjustSchedArrivalTime.Minute;
                    var arrSecond = adjustSchedArrivalTime.Second;
                    var arrmillisecond = adjustSchedArrivalTime.Millisecond;
                    int tzShiftHours = 0;

                    if (!string.IsNullOrWhiteSpace(App.user?.ParentRecord?.Preferences?.MSTimeZoneShiftHours))
                    {
                        tzShiftHours = Convert.ToInt32(App.user.ParentRecord.Preferences.MSTimeZoneShiftHours);
                    }

                    if (tzShiftHours != 0)
                    {
                        timeNow = timeNow.AddHours(tzShiftHours);
                    }

                    DateTime schedArrivalTime = new DateTime(arrYear, arrMonth, arrDay, arrHour, arrMinute, arrSecond, arrmillisecond);
                    timeNow = new DateTime(timeNow.Year, timeNow.Month, timeNow.Day, timeNow.Hour, timeNow.Minute, 0);

                    schedArrivalTime = Convert.ToDateTime(schedArrivalTime.ToString("hh:mm tt"));
                    timeNow = Convert.ToDateTime(timeNow.ToString("hh:mm tt"));

                    var dtDifference = schedArrivalTime - timeNow;
                    var totalMilliseconds = dtDifference.TotalMilliseconds;
                    var roundedDtMinutes = Math.Round(totalMilliseconds / 1000.0 / 60.0);

                    if (roundedDtMinutes >= -1 && roundedDtMinutes <= 1)
                    {
                        scheduledETA += "Your bus is running on-time.";
                    }
                    else if (roundedDtMinutes > -1)
                    {
                        roundedDtMinutes = Math.Abs(roundedDtMinutes);
                        scheduledETA += "Your bus is running " + roundedDtMinutes.ToString() + " minutes early.";
                    }
                    else
                    {
                        roundedDtMinutes = Math.Abs(roundedDtMinutes);
                        scheduledETA += "Your bus is running " + roundedDtMinutes.ToString() + " minutes late.";
                    }
                }
            }
            else
            {
                // When the bus is not heading to the stop, the passed-stop text appears only once
                // busReachedStop is set. Otherwise the second footer line is emptied.
                if (busReachedStop)
                {
                    if (_UISchedArrivalTime)
                    {
                        scheduledETA = "Estimated Time of Arrival is Unavailable (bus passed stop). ";
                    }

                    if (_UIEstOnTimeStatus)
                    {
                        scheduledETA += "Bus passed your stop. ";
                    }
                }

            }
        }
        lblFooterText2.Text = scheduledETA;
    }

    /// <summary>
    /// Returns the share of a segment's TimeOffset on one side of the point's projection onto the
    /// segment: towards the second end point when isForward, and towards the first otherwise.
    /// Example: a segment 200 long with TimeOffset 40 and the projection 50 from the second end
    /// gives 50 / 200 × 40 = 10 going forward. A point at distance 0 from the segment, or a
    /// zero-length segment, gives 0.
    /// </summary>
    private double GetPartialTimeOfSegment(double latitude, double longitude, MapLine closestRouteLineToVehicle, bool isForward)
    {
        MapLine routeLine = closestRouteLineToVehicle;
        Point origin = new Point();
        Point point1 = new Point();
        Point point2 = new Point();
        Point closestPoint = new Point();

        origin.X = longitude;
        origin.Y = latitude;
        point1.X = routeLine.Longitude1;
        point1.Y = routeLine.Latitude1;
        point2.X = routeLine.Longitude2;
        point2.Y = routeLine.Latitude2;

        var distanceFromSegment = mapHelper.GetLatLongDistance(origin, point1, point2, out closestPoint);

        if (distanceFromSegment > 0)
        {
            double distanceTravelled;

            if (isForward)
            {
                distanceTravelled = mapHelper.DistanceBetweenSPoints(closestPoint, point2);
            }
            else
            {
                distanceTravelled = mapHelper.DistanceBetweenSPoints(closestPoint, point1);
            }

            double distanceTotal = mapHelper.DistanceBetweenSPoints(point1, point2);
            return distanceTotal > 0 ? distanceTravelled / distanceTotal * closestRouteLineToVehicle.TimeOffset : 0;
        }

        return 0;
    }

    /// <summary>
    /// On marker change, we need to recalculate the image, we round to the nearest multiple of 15 degrees then take the image closest to that number
    /// </summary>
    private static double GetRoundUpBearing(double bearing)
    {
        // Remainders up to 7 round down and those above 7 round up. Example: 52 has remainder 7
        // and becomes 45, 53 has remainder 8 and becomes 60, and 359 becomes 360, which
        // GetAnnotationImage maps to bus0.
        if (bearing % 15 <= 7)
        {
            return RoundDown(bearing);
        }
        else
        {
            return RoundUp(bearing);
        }
    }

    /// <summary>
    /// Drops the remainder, so 44 becomes 30.
    /// </summary>
    private static double RoundDown(double bearing)
    {
        return bearing - (bearing % 15);
    }

    /// <summary>
    /// Maps a rounded bearing to the image name for that angle. Convert.ToInt32 rounds to the
    /// nearest integer, so only exact multiples of 15 from 0 to 345 get their own image. The value
    /// 360 and any other value fall back to bus0.
    /// </summary>
    private string GetAnnotationImage(double roundedBearing)
    {
        int bearing = Convert.ToInt32(roundedBearing);
        string annotationImage;

        switch (bearing)
        {
            case 0:
                annotationImage = "bus0";
                break;
            case 15:
                annotationImage = "bus15";
                break;
            case 30:
                annotationImage = "bus30";
                break;
            case 45:
                annotationImage = "bus45";
                break;
            case 60:
                annotationImage = "bus60";
                break;
            case 75:
                annotationImage = "bus75";
                break;
            case 90:
                annotationImage = "bus90";
                break;
            case 105:
                annotationImage = "bus105";
                break;
            case 120:
                annotationImage = "bus120";
                break;
            case 135:
                annotationImage = "bus135";
                break;
            case 150:
                annotationImage = "bus150";
                break;
            case 165:
                annotationImage = "bus165";
                break;
            case 180:
                annotationImage = "bus180";
                break;
            case 195:
                annotationImage = "bus195";
                break;
            case 210:
                annotationImage = "bus210";
                break;
            case 225:
                annotationImage = "bus225";
                break;
            case 240:
                annotationImage = "bus240";
                break;
            case 255:
                annotationImage = "bus255";
                break;
            case 270:
                annotationImage = "bus270";
                break;
            case 285:
                annotationImage = "bus285";
                break;
            case 300:
                annotationImage = "bus300";
                break;
            case 315:
                annotationImage = "bus315";
                break;
            case 330:
                annotationImage = "bus330";
                break;
            case 345:
                annotationImage = "bus345";
                break;
            case 360:
                annotationImage = "bus0";
                break;
            default:
                annotationImage = "bus0";
                break;
        }


        return annotationImage;
    }

    private static double RoundUp(double bearing)
    {
        // Adds the amount missing to reach the next multiple of 15, so 53 becomes 15 - 8 + 53 =
        // 60. A bearing with remainder 0 never arrives here, because GetRoundUpBearing sends it to
        // RoundDown.
        return 15 - (bearing % 15) + bearing;
    }
    #endregion
}
