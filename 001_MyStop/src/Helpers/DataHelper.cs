/*
 * Sends login, scan, vehicle, notification and account requests through MyStopHttpClient.Current
 * and copies the replies into static state on App.user, App.CurrentApp and AppSettings.
 * InitMyStopData and SilentLoginToMystop post a LoginRequest and store the returned ParentRecord
 * and session id. They pass the record to Student.ManageStudents and PushNotification, then let
 * FilterScanListSync rebuild the flat and grouped scan lists; GetLatestScans ends the same way on
 * success. Versioning.IsNewerThan(Versioning.V10151271) picks the Encrypted endpoints and, through
 * GetPassword, whether passwords pass through Encrypt. Most methods report exceptions to Sentry
 * and turn them into App.user.ErrorMessage or a built HttpResponseMessage instead of rethrowing.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using MyStop.Models;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Net;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Devices.Sensors;
using MyStop.Interfaces;
using MyStop.Resources.dic;
using MyStop.Services;
using Sentry;
using Preferences = Microsoft.Maui.Storage.Preferences;

namespace MyStop.Helpers
{
    /// <summary>
    /// Implements IDataHelper without any fields of its own. Every effect lands in static state:
    /// App.user, App.CurrentApp, AppSettings and the SessionId of MyStopHttpClient.Current. Calls
    /// made from different places therefore share and overwrite one another's results.
    /// PopulateServiceVersion and RegisterForNotification resolve IDataHelper through ServiceHelper
    /// rather than using this instance.
    /// </summary>
    public class DataHelper : IDataHelper
    {
        /// <summary>
        /// Posts the login. When the reply parses to a ParentRecord with Error false, it becomes
        /// the user's record, the user is marked logged in and the scans are rebuilt. Nothing is
        /// returned; callers read App.user.IsLoggedIn and App.user.ErrorMessage. A successful
        /// status carrying a null record, or one with Error true, changes nothing on App.user, so
        /// IsLoggedIn and ErrorMessage keep their earlier values.
        /// </summary>
        public async Task InitMyStopData(string userName, string password)
        {

            // Device details go into the request: DeviceName is the model and version joined by
            // one space, DeviceType is the platform's text form, and SchoolGUID is the configured
            // serial.
            MyDeviceInfo myDeviceInfo = new();
            // GetPassword uses the same version test as the endpoint choice below, so an encoded
            // password is only sent to loginuserEncrypted and a plain one only to loginuser.
            LoginRequest loginRequest = new()
            {
                UserName = userName,
                Password = GetPassword(password),
                DeviceId = myDeviceInfo.Id,
                DeviceName = myDeviceInfo.Model + " " + myDeviceInfo.Version,
                DeviceType = myDeviceInfo.Platform.ToString(),
                SchoolGUID = AppSettings.Serial
            };

            try
            {
                // Both branches repeat the same success handling. They differ in the endpoint, in
                // the text used when a 503 reply has no reason phrase, and in the error branch:
                // this one needs only App.user, while the older one also needs App.CurrentApp.
                if (Versioning.IsNewerThan(Versioning.V10151271))
                {
                    var response = await MyStopHttpClient.Current.PostJsonAsync("api/admin/loginuserEncrypted", loginRequest);

                    if (response.IsSuccessStatusCode)
                    {
                        // GetClientData turns the body into a ParentRecord; the block below runs
                        // only for a non-null record whose Error flag is false.
                        var userdata = await MyStopHttpClient.Current.GetClientData<ParentRecord>(response);

                        if (userdata != null && !userdata.Error)
                        {
                            // The session id is stored on the shared client before the App.user
                            // check, so it is kept even when there is no user or app object to
                            // fill.
                            MyStopHttpClient.Current.SessionId = userdata.SessionID;
                            if (App.user != null && App.CurrentApp != null)
                            {
                                App.user.ParentRecord = userdata;

                                // A student already chosen in the app wins over the server's
                                // choice. App.user.ParentRecord now refers to userdata, so the
                                // assignments in this block change the same record.
                                if (App.CurrentApp.CurrentSelectedStudent == null)
                                {
                                    App.user.ParentRecord.SelectedStudentID = userdata.SelectedStudentID;
                                }
                                else
                                {
                                    App.user.ParentRecord.SelectedStudentID = App.CurrentApp.CurrentSelectedStudent.RecordId;
                                    userdata.SelectedStudentID = App.CurrentApp.CurrentSelectedStudent.RecordId;
                                }

                                App.user.ErrorMessage = string.Empty;
                                App.user.ParentRecord.Preferences = userdata.Preferences;
                                // ServiceVersion becomes an empty string when the reply carries no
                                // Preferences.
                                AppSettings.ServiceVersion = userdata.Preferences != null ? userdata.Preferences.ServiceVersion : string.Empty;
                                App.user.IsLoggedIn = true;
                                App.user.userid = AppSettings.LoginID;
                                // Only the date part is kept, so LastRefreshDate is midnight of
                                // today's local date.
                                App.CurrentApp.LastRefreshDate = DateTime.Now.Date;
                                App.user.ParentRecord.Students = userdata.Students;

                                // ManageStudents and the push subscription both receive userdata,
                                // which App.user.ParentRecord now holds. The scan lists are
                                // rebuilt only after both have run, reading App.user.ParentRecord.
                                Student.ManageStudents(userdata, App.user);

                                var pushNotification = new PushNotification();
                                pushNotification.ManagePushNotificationSubscription(userdata, App.user);

                                await FilterScanListSync(App.user.ParentRecord, App.user);
                            }
                        }
                    }
                    else
                    {
                        if (App.user != null)
                        {
                            // A 503 reply shows its reason phrase. Any other failure shows the raw
                            // response body, read with .Result, which blocks this async method
                            // until the body arrives.
                            if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                            {
                                // The generic text covers a 503 reply whose reason phrase is null.
                                App.user.ErrorMessage = response?.ReasonPhrase != null ? response.ReasonPhrase : "Something went wrong! Please try again later.";
                            }
                            else
                            {
                                App.user.ErrorMessage = response.Content.ReadAsStringAsync().Result;
                            }

                            // Any failed reply marks the user as logged out, whatever message was
                            // chosen above.
                            App.user.IsLoggedIn = false;
                        }
                    }
                }
                else
                {
                    // Older services take the password as typed, since GetPassword returns it
                    // unchanged for them.
                    var response = await MyStopHttpClient.Current.PostJsonAsync("api/admin/loginuser", loginRequest);

                    if (response.IsSuccessStatusCode)
                    {
                        var userdata = await MyStopHttpClient.Current.GetClientData<ParentRecord>(response);

                        if (userdata != null && !userdata.Error)
                        {
                            MyStopHttpClient.Current.SessionId = userdata.SessionID;
                            if (App.user != null && App.CurrentApp != null)
                            {
                                App.user.ParentRecord = userdata;

                                if (App.CurrentApp.CurrentSelectedStudent == null)
                                {
                                    App.user.ParentRecord.SelectedStudentID = userdata.SelectedStudentID;
                                }
                                else
                                {
                                    App.user.ParentRecord.SelectedStudentID = App.CurrentApp.CurrentSelectedStudent.RecordId;
                                    userdata.SelectedStudentID = App.CurrentApp.CurrentSelectedStudent.RecordId;
                                }

                                App.user.ErrorMessage = string.Empty;
                                App.user.ParentRecord.Preferences = userdata.Preferences;
                                AppSettings.ServiceVersion = userdata.Preferences != null ? userdata.Preferences.ServiceVersion : string.Empty;
                                App.user.IsLoggedIn = true;
                                App.user.userid = AppSettings.LoginID;
                                App.CurrentApp.LastRefreshDate = DateTime.Now.Date;
                                App.user.ParentRecord.Students = userdata.Students;

                                Student.ManageStudents(userdata, App.user);

                                var pushNotification = new PushNotification();
                                pushNotification.ManagePushNotificationSubscription(userdata, App.user);

                                await FilterScanListSync(App.user.ParentRecord, App.user);
                            }
                        }
                    }
                    else
                    {
                        if (App.user != null && App.CurrentApp != null)
                        {
                            if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                            {
                                // Here a 503 reply without a reason phrase leaves an empty
                                // message, rather than the generic text used by the encrypted
                                // branch.
                                App.user.ErrorMessage = response?.ReasonPhrase != null ? response.ReasonPhrase : string.Empty;
                            }
                            else
                            {
                                App.user.ErrorMessage = response.Content.ReadAsStringAsync().Result;
                            }

                            App.user.IsLoggedIn = false;
                        }
                    }
                }
            }
            catch (TaskCanceledException exe)
            {
                // TaskCanceledException is caught before Exception so that a request timeout,
                // which HttpClient reports with this exception, gets its own message. Both catch
                // paths report to Sentry and log the user out when there is a user object.
                SentrySdk.CaptureException(exe);

                if (App.user != null)
                {
                    App.user.ErrorMessage = "Service might be busy or unavailable and is taking too long to process the request. Please try again at a later time.";
                    App.user.IsLoggedIn = false;
                }
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);

                if (App.user != null)
                {
                    // Any other exception shows its own message to the user.
                    App.user.ErrorMessage = ex.Message;
                    App.user.IsLoggedIn = false;
                }
            }
        }

        /// <summary>
        /// Encodes the password with Encrypt for services newer than V10151271 and returns it
        /// unchanged otherwise. Login and data requests that carry a password go through here, so
        /// the encoding matches the endpoint chosen with the same test. ChangePassword calls
        /// Encrypt directly instead.
        /// </summary>
        private string GetPassword(string password)
        {
            if (Versioning.IsNewerThan(Versioning.V10151271))
            {
                return Encrypt(password);
            }
            return password;
        }

        /// <summary>
        /// Rebuilds App.user.Scans and App.user.ScansGrouped from the StudentScans held in
        /// parentRec. Callers pass App.user.ParentRecord and App.user. The grouping reads
        /// user.Scans right after App.user.Scans is set, so user must be App.user or the groups
        /// would come from a different list. Exceptions are reported and swallowed.
        /// </summary>
        public async Task FilterScanListSync(ParentRecord parentRec, User user)
        {
            // With no user or app object there is nothing to fill, so the method returns with the
            // lists untouched.
            if (App.user == null || App.CurrentApp == null)
                return;
            try
            {
                var scanList = new ObservableCollection<Scan>();
                scanList.Clear();
                // The map helper is awaited once per scan inside the loops below, one call at a
                // time, so many scans mean as many sequential lookups.
                var mapHelper = ServiceHelper.GetService<IMapHelper>();

                // A null Preferences or a null MSStudentTracking compares unequal to "0", so
                // tracking counts as on.
                if (parentRec.Preferences?.MSStudentTracking == "0")
                {
                    // MSStudentTracking is 0 when tracking students on the bus is turned off, so no scans are shown
                    if (App.user != null && App.CurrentApp != null)
                    {
                        App.user.Scans = scanList;
                        App.user.ScansGrouped = new ObservableCollection<Grouping<string, Scan>>();
                    }
                }
                else if (App.CurrentApp != null && App.CurrentApp.CurrentSelectedStudent != null && parentRec.Students != null)
                {
                    // Scans are collected only while a student is selected, yet they come from
                    // every student in parentRec, not only the selected one. With no selected
                    // student or no student list, the last branch empties both lists.
                    foreach (var record in parentRec.Students)
                    {
                        if (record.StudentScans != null)
                        {
                            foreach (var scList in record.StudentScans)
                            {
                                if (scList.Scans != null)
                                {
                                    foreach (var item in scList.Scans)
                                    {
                                        // Entries without a ScanTime are skipped, so they never
                                        // appear in either list.
                                        if (item.ScanTime != null && item.ScanTime.HasValue)
                                        {
                                            // The reported coordinates are kept on the Scan and
                                            // are also passed to the map helper, whose result
                                            // fills Location.
                                            Location locationReported = new(item.Latitude, item.Longitude);

                                            // ScanTimeString uses a 12-hour clock with the
                                            // culture's AM/PM designator, so 14:05 shows as 02:05
                                            // PM under English settings. The default labels suit
                                            // showing both route and vehicle; the preference pass
                                            // below may blank one of them.
                                            var scan = new Scan()
                                            {
                                                Latitude = item.Latitude,
                                                Location = await mapHelper.GetCurrentLocationAsync(locationReported),
                                                Longitude = item.Longitude,
                                                RPRoute = item.Route,
                                                RPVehicleId = item.RPVehicleID,
                                                ScanTime = item.ScanTime.Value,
                                                StudentId = scList.StudentID,
                                                StudentName = scList.Name,
                                                ScanTimeString = item.ScanTime.Value.ToString("hh:mm tt"),
                                                RouteLbl = ", Route: ",
                                                VehicleLbl = "Vehicle: "
                                            };

                                            scanList.Add(scan);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // MSStuScanFieldDisplay 0 = show both route and vehicle, 1 = show route only, 2 = show vehicle only
                    if (!string.IsNullOrEmpty(parentRec.Preferences?.MSStuScanFieldDisplay))
                    {
                        // For "1" the vehicle text and label are cleared, and the route label
                        // drops its leading comma. For "2" the route text and label are cleared.
                        // "0" or any other value leaves the defaults, and an empty or null setting
                        // skips the loop.
                        foreach (var scan in scanList)
                        {
                            if (parentRec.Preferences?.MSStuScanFieldDisplay == "1")
                            {
                                scan.RPVehicleId = string.Empty;
                                scan.VehicleLbl = string.Empty;
                                scan.RouteLbl = "Route: ";
                            }

                            if (parentRec.Preferences?.MSStuScanFieldDisplay == "2")
                            {
                                scan.RPRoute = string.Empty;
                                scan.RouteLbl = string.Empty;
                            }
                        }
                    }

                    if (App.user != null)
                    {
                        // Scans are sorted newest first before grouping, and grouping keeps the
                        // order in which keys first appear. Each group's scans therefore stay
                        // newest first, and groups are ordered by each student's latest scan. For
                        // example, A at 8:10, B at 8:05 and A at 7:50 give group A (8:10, 7:50),
                        // then group B.
                        App.user.Scans = scanList;
                        var orderedList = from scan in user.Scans.OrderByDescending(scan => scan.ScanTime)
                                          group scan by scan.StudentNameSort into scanGroup
                                          select new Grouping<string, Scan>(scanGroup.Key, scanGroup);
                        App.user.ScansGrouped = new ObservableCollection<Grouping<string, Scan>>(orderedList);
                        // parentRec is stored back as the user's record. Callers pass
                        // App.user.ParentRecord itself, so this is normally the same object.
                        App.user.ParentRecord = parentRec;
                        App.user.ParentRecord.Preferences = parentRec.Preferences;
                    }
                }
                else
                {
                    if (App.user != null)
                    {
                        App.user.Scans = scanList;
                        App.user.ScansGrouped = new ObservableCollection<Grouping<string, Scan>>();
                    }
                }
            }
            catch (Exception exe)
            {
                // Failures, such as one from the map helper, are reported and not rethrown. If one
                // occurs inside the loops, the lists keep whatever they held before this call.
                SentrySdk.CaptureException(exe);
            }
        }

        /// <summary>
        /// Fetches messaging settings only when there is internet access. The status code is not
        /// checked: any non-blank body is deserialised. An empty body, a null result, a parse error
        /// or no internet all give a new MessagingInfo, so the caller never receives null.
        /// </summary>
        public async Task<MessagingInfo> GetDistrictMessagingInfo()
        {
            if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            {
                try
                {
                    HttpResponseMessage response = await MyStopHttpClient.Current.GetAsync("api/admin/GetDistrictOpcInfo");
                    var result = await response.Content.ReadAsStringAsync();

                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        return JsonConvert.DeserializeObject<MessagingInfo>(result) ?? new MessagingInfo();
                    }
                }
                catch (Exception e)
                {
                    SentrySdk.CaptureException(e);
                }
            }

            return new MessagingInfo();
        }

        /// <summary>
        /// Posts the message record and turns the reply into an OpcResult whatever the status code.
        /// A blank body gives an error result saying the service could not be reached, and an
        /// exception gives one carrying the exception's message. A null deserialisation gives a new
        /// OpcResult, so null is never returned.
        /// </summary>
        public async Task<OpcResult> SendMessage(ElinkOpcLogRecord record)
        {
            try
            {
                HttpResponseMessage response = await MyStopHttpClient.Current.PostJsonAsync("api/opc/sendmessage", record);
                var result = await response.Content.ReadAsStringAsync();

                if (!string.IsNullOrWhiteSpace(result))
                {
                    return JsonConvert.DeserializeObject<OpcResult>(result) ?? new OpcResult();
                }
                else
                {
                    return new OpcResult()
                    {
                        Error = true,
                        ClientSideErrorTitle = "Internal Server Error",
                        ClientSideErrorMessage = "Could not connect to service"
                    };
                }
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);

                return new OpcResult()
                {
                    Error = true,
                    ClientSideErrorTitle = "Internal Server Error",
                    ClientSideErrorMessage = e.Message
                };
            }
        }

        /// <summary>
        /// Builds a VehicleDataRequest for the selected vehicle and returns the service's unread
        /// response for the caller to parse. Without App.user, App.CurrentApp or a ParentRecord it
        /// sends nothing and returns a new HttpResponseMessage, whose default status is 200 OK with
        /// no content. There is no try block, so request failures and exceptions from
        /// IsRouteRefreshReqd reach the caller.
        /// </summary>
        public async Task<HttpResponseMessage> RefreshVehicleData()
        {
            var needRouteData = false;
            if (App.user != null && App.CurrentApp != null && App.user.ParentRecord != null)
            {
                if (App.CurrentApp.CurrentSelectedStudent != null)
                {
                    // Without a selected student, NeedRouteData stays false. IsRouteRefreshReqd
                    // can also save route shift settings and set App.CurrentApp.IsRouteReloaded as
                    // side effects.
                    needRouteData = IsRouteRefreshReqd(App.CurrentApp.CurrentSelectedStudent.RecordId);
                }

                var myDeviceinfo = new MyDeviceInfo();
                string deviceID = myDeviceinfo.Id;

                bool needReAuthentication = false;

                // The needReAuthentication preference is a one-shot flag: it is cleared as it is
                // read, so only the first request after it was set asks for authentication.
                // RefreshVehicleData, GetLatestScans and GetLatestSetupData share the flag, and
                // whichever runs first consumes it.
                if (Preferences.Default.ContainsKey("needReAuthentication") && Preferences.Default.Get<bool>("needReAuthentication", false))
                {
                    Preferences.Default.Set("needReAuthentication", false);
                    needReAuthentication = true;
                }

                VehicleDataRequest requestData = new();

                // For services newer than V19, the request is filled only when the selected
                // student is found in ParentRecord.Students. Otherwise the empty
                // VehicleDataRequest created above is still posted.
                if (Versioning.IsNewerThan(Versioning.V19))
                {
                    if (App.user.ParentRecord != null && App.user.ParentRecord.Students != null && App.CurrentApp.CurrentSelectedStudent != null)
                    {
                        var student = App.user.ParentRecord.Students.FirstOrDefault(i => i.RecordID == App.CurrentApp.CurrentSelectedStudent.RecordId);

                        if (student != null)
                        {
                            // The route's OrigBusBeforeOverRide_Route is taken first, and only
                            // when route.Route is set. The bus data's
                            // OrigBusBeforeOverRide_Vehicle replaces it when present, and if the
                            // result is still blank, RPVehicleId is used. For example, route "12"
                            // with no override values and RPVehicleId "45" gives RouteNumber "12"
                            // and CurrentVehicleNumber "45".
                            var route = student.MatchedRoute;
                            var route_no = string.Empty;
                            var vehicle_no = string.Empty;
                            if (route != null && !string.IsNullOrWhiteSpace(route.Route))
                            {
                                route_no = route.Route;
                                if (!string.IsNullOrWhiteSpace(route.OrigBusBeforeOverRide_Route))
                                {
                                    vehicle_no = route.OrigBusBeforeOverRide_Route;
                                }
                            }
                            if (student.MatchedBusData != null)
                            {
                                if (!string.IsNullOrWhiteSpace(student.MatchedBusData.OrigBusBeforeOverRide_Vehicle))
                                {
                                    vehicle_no = student.MatchedBusData.OrigBusBeforeOverRide_Vehicle;
                                }
                                if (string.IsNullOrWhiteSpace(vehicle_no))
                                {
                                    vehicle_no = student.MatchedBusData.RPVehicleId;
                                }
                            }

                            // VehicleId comes from the app's current vehicle selection and is sent
                            // separately from the derived CurrentVehicleNumber. RequestTime is the
                            // device's local clock.
                            requestData = new()
                            {
                                VehicleId = App.CurrentApp.CurrentSelectedVehicleId,
                                RequestTime = DateTime.Now,
                                UserName = AppSettings.LoginID,
                                UserGuid = AppSettings.LoginGuid,
                                Password = GetPassword(AppSettings.Password),
                                NeedAuthentication = needReAuthentication,
                                SchoolGuid = AppSettings.Serial,
                                DeviceId = deviceID,
                                NeedRouteData = needRouteData,
                                CurrentVehicleNumber = vehicle_no,
                                RouteNumber = route_no
                            };
                        }
                    }
                }
                else
                {
                    // Services up to V19 get the same request without route and vehicle numbers,
                    // built whether or not a student is selected.
                    requestData = new()
                    {
                        VehicleId = App.CurrentApp.CurrentSelectedVehicleId,
                        RequestTime = DateTime.Now,
                        UserName = AppSettings.LoginID,
                        UserGuid = AppSettings.LoginGuid,
                        Password = GetPassword(AppSettings.Password),
                        NeedAuthentication = needReAuthentication,
                        SchoolGuid = AppSettings.Serial,
                        DeviceId = deviceID,
                        NeedRouteData = needRouteData
                    };
                }

                HttpResponseMessage response;

                // The endpoint follows the V10151271 test independently of the V19 test above.
                // GetPassword used the same V10151271 test, so the encoded password goes only to
                // vehicledataEncrypted.
                if (Versioning.IsNewerThan(Versioning.V10151271))
                {
                    response = await MyStopHttpClient.Current.PostJsonAsync("api/student/vehicledataEncrypted", requestData);
                }
                else
                {
                    response = await MyStopHttpClient.Current.PostJsonAsync("api/student/vehicledata", requestData);
                }

                return response;
            }
            return new HttpResponseMessage();
        }

        /// <summary>
        /// Asks for the current scans of every student on the user's record, merges them into
        /// App.user.ParentRecord and rebuilds the scan lists through FilterScanListSync. On the
        /// encrypted path, success returns a new response with status 200 OK and no content, while
        /// a failed status returns the service's own response. Exceptions become built responses:
        /// connect failure 404, other WebException 400, timeout 408, anything else 417.
        /// </summary>
        public async Task<HttpResponseMessage> GetLatestScans()
        {
            HttpResponseMessage response;

            try
            {
                if (App.user != null)
                {
                    // With no user record or no student list, the request goes out with an empty
                    // student list.
                    List<StudentRecord> stuList = new();

                    if (App.user.ParentRecord != null && App.user.ParentRecord.Students != null)
                    {
                        stuList = App.user.ParentRecord.Students;
                    }

                    ScanDataRequest getScanDataRequest = new();

                    List<StudentRecord> stuListTemp = new();

                    // stuListTemp holds the same StudentRecord objects as
                    // App.user.ParentRecord.Students. Their scans are therefore emptied on the
                    // stored records before the request is sent, and they stay empty if the
                    // request fails.
                    foreach (var student1 in stuList)
                    {
                        if (student1.StudentScans != null)
                        {
                            //Clearing all scan data from the student to prevent any chance of having multiple days of scans data in the main list
                            student1.StudentScans.Clear();
                        }
                        stuListTemp.Add(student1);
                    }

                    var studentReportList = new List<StudentRecord>();

                    // The request carries lightweight copies holding only the id, first and last
                    // name and an empty scan list, so the stored records themselves are not
                    // serialised.
                    for (int i = 0; i < stuListTemp.Count; i++)
                    {
                        var student = new StudentRecord()
                        {
                            RecordID = stuListTemp[i].RecordID,
                            FirstName = stuListTemp[i].FirstName,
                            LastName = stuListTemp[i].LastName,
                            StudentScans = new List<StudentScanData>()
                        };

                        studentReportList.Add(student);
                    }

                    bool needReAuthentication = false;

                    if (Preferences.Default.ContainsKey("needReAuthentication") && Preferences.Default.Get<bool>("needReAuthentication", false))
                    {
                        Preferences.Default.Set("needReAuthentication", false);
                        needReAuthentication = true;
                    }

                    var myDeviceinfo = new MyDeviceInfo();
                    string deviceID = myDeviceinfo.Id;

                    // The account is identified by UserGuid rather than a user name, with the
                    // password encoded to match the endpoint chosen below.
                    getScanDataRequest.StuRecordList = studentReportList;
                    getScanDataRequest.UserGuid = AppSettings.LoginGuid;
                    getScanDataRequest.Password = GetPassword(AppSettings.Password);
                    getScanDataRequest.NeedAuthentication = needReAuthentication;
                    getScanDataRequest.SchoolGuid = AppSettings.Serial;
                    getScanDataRequest.DeviceId = deviceID;
                    // response starts as a default 200 OK message. It is what the encrypted path
                    // returns after a successful merge or an error reply.
                    response = new HttpResponseMessage();
                    if (!CheckIfHostReachable())
                    {
                        response.StatusCode = HttpStatusCode.ServiceUnavailable;
                        response.ReasonPhrase = "The service is not available";
                        return response;
                    }
                    if (Versioning.IsNewerThan(Versioning.V10151271))
                    {
                        var response1 = await MyStopHttpClient.Current.PostJsonAsync("api/student/studentscansEncrypted",
                            getScanDataRequest);
                        if (response1.IsSuccessStatusCode)
                        {
                            var userdata = await MyStopHttpClient.Current.GetClientData<ParentRecord>(response1);
                            if (userdata != null && !userdata.Error)
                            {
                                // With no stored record yet, the reply itself becomes the record
                                // before the students are merged into it.
                                if (App.user.ParentRecord == null)
                                    App.user.ParentRecord = userdata;

                                // When students existed locally, those records are kept and only
                                // StudentScans is copied from reply students with the same
                                // RecordID. Reply students without a local match are ignored, and
                                // local ones without a reply match keep empty scans. With no local
                                // students, the reply's list is taken whole. Preferences are
                                // always replaced.
                                if (stuListTemp.Count != 0)
                                {
                                    App.user.ParentRecord.Students = stuListTemp;
                                    if (userdata.Students != null)
                                    {
                                        foreach (var parentRecStudent in userdata.Students)
                                        {
                                            var matchingUi = App.user.ParentRecord.Students
                                                .FirstOrDefault(i => i.RecordID == parentRecStudent.RecordID);
                                            if (matchingUi != null)
                                                matchingUi.StudentScans = parentRecStudent.StudentScans;
                                        }
                                    }
                                }
                                else
                                {
                                    App.user.ParentRecord.Students = userdata.Students;
                                }

                                App.user.ParentRecord.Preferences = userdata.Preferences;

                                await FilterScanListSync(App.user.ParentRecord, App.user);
                            }
                            else
                            {
                                // A reply with Error set, or one that does not parse, puts the
                                // service's error message (when there is a record) in ReasonPhrase
                                // and copies the reply's status code.
                                if (userdata != null)
                                {
                                    response.ReasonPhrase = userdata.ErrorMessage;
                                }
                                response.StatusCode = response1.StatusCode;
                            }
                        }
                        else
                        {
                            // A failed status returns the service's response unchanged, so the
                            // caller reads the error from it directly.
                            return response1;
                        }
                    }
                    else
                    {
                        // Older services are handled in a continuation. Unwrap makes the outer
                        // await also wait for the async lambda, so its updates to response and
                        // App.user finish before response is returned. A faulted post is observed
                        // in the continuation rather than rethrown, so it does not reach the catch
                        // blocks below; only a WebException with ConnectFailure changes the
                        // response, to 404.
                        await MyStopHttpClient.Current
                            .PostJsonAsync("api/student/studentscans", getScanDataRequest)
                            .ContinueWith(async (pt) =>
                            {
                                if (pt.IsFaulted)
                                {
                                    foreach (var e in
                                        pt.Exception.Flatten().InnerExceptions)
                                    {
                                        if (e is WebException webException && webException.Status ==
                                            WebExceptionStatus.ConnectFailure)
                                        {
                                            response.StatusCode = HttpStatusCode.NotFound;
                                            response.ReasonPhrase = "Not Found";
                                        }
                                    }
                                }

                                if (pt.Status == TaskStatus.RanToCompletion)
                                {
                                    // The body is parsed as data first, then replaced by the
                                    // parsed error when the status is not a success.
                                    var clientdata = await MyStopHttpClient.Current.GetClientData<ParentRecord>(pt.Result);
                                    if (!pt.Result.IsSuccessStatusCode)
                                    {
                                        clientdata = MyStopHttpClient.Current.GetClientError<ParentRecord>(pt.Result);
                                    }

                                    if (!clientdata.Error)
                                    {
                                        // Unlike the encrypted path, this path replaces the
                                        // student list and Preferences wholesale with the reply's.
                                        if (App.user.ParentRecord == null)
                                            App.user.ParentRecord = clientdata;

                                        App.user.ParentRecord.Students = clientdata.Students;
                                        App.user.ParentRecord.Preferences = clientdata.Preferences;

                                        await FilterScanListSync(App.user.ParentRecord, App.user);
                                    }
                                    else
                                    {
                                        response.ReasonPhrase = clientdata.ErrorMessage;
                                        response.StatusCode = pt.Result.StatusCode;
                                    }

                                    // A completed post returns the service's response object
                                    // itself, so its own status and reason phrase reach the
                                    // caller.
                                    response = pt.Result;
                                }
                            }).Unwrap();
                    }

                    return response;
                }

                // Without App.user nothing is sent, and a default 200 OK response is returned.
                return new HttpResponseMessage();
            }
            catch (WebException exe)
            {
                // Connection failures map to 404 Not Found and other web errors to 400, so callers
                // can tell an unreachable host from a rejected request by status alone.
                SentrySdk.CaptureException(exe);

                var errorResponse = new HttpResponseMessage();
                if (exe.Status == WebExceptionStatus.ConnectFailure)
                {
                    errorResponse.StatusCode = HttpStatusCode.NotFound;
                    errorResponse.ReasonPhrase = "Not Found";
                }
                else
                {
                    errorResponse.StatusCode = HttpStatusCode.BadRequest;
                }

                return errorResponse;
            }
            catch (TaskCanceledException exe)
            {
                // A timed-out request becomes 408 with a message asking the user to try later.
                SentrySdk.CaptureException(exe);

                return new HttpResponseMessage()
                {
                    ReasonPhrase =
                        "Service might be busy or unavailable and is taking too long to process the request. Please try again at a later time.",
                    StatusCode = HttpStatusCode.RequestTimeout
                };
            }
            catch (Exception exe)
            {
                SentrySdk.CaptureException(exe);

                // Any other exception becomes 417 Expectation Failed with a fixed message; the
                // exception text itself goes only to Sentry.
                return new HttpResponseMessage() { ReasonPhrase = "Unable to get the student scans.", StatusCode = HttpStatusCode.ExpectationFailed };
            }
        }

        /// <summary>
        /// Posts with no body and the vehicle id appended to the query string as given, so the id
        /// must already be fit to place in a URL. A returned response keeps its status, whatever it
        /// is. Only exceptions are mapped, the same way as in GetLatestScans.
        /// </summary>
        public async Task<HttpResponseMessage> GetRecentBusData(string rpVehicleId)
        {
            var response = new HttpResponseMessage();
            try
            {
                response = await MyStopHttpClient.Current.PostJsonAsync("api/student/recentvehicledata?rpVehicleId=" + rpVehicleId, null);

                return response;
            }
            catch (WebException exe)
            {
                SentrySdk.CaptureException(exe);

                if (exe.Status == WebExceptionStatus.ConnectFailure)
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                    response.ReasonPhrase = "Not Found";
                }
                else
                {
                    response.StatusCode = HttpStatusCode.BadRequest;
                }

                return response;
            }
            catch (TaskCanceledException exe)
            {
                SentrySdk.CaptureException(exe);

                response.ReasonPhrase = "Service might be busy or unavailable and is taking too long to process the request. Please try again at a later time.";
                response.StatusCode = HttpStatusCode.RequestTimeout;
                return response;
            }
            catch (Exception exe)
            {
                SentrySdk.CaptureException(exe);

                return new HttpResponseMessage() { ReasonPhrase = "Unable to get the recent bus data.", StatusCode = HttpStatusCode.ExpectationFailed };
            }
        }

        /// <summary>
        /// Reads the service version into AppSettings.ServiceVersion. If the request fails and
        /// there is internet access, it looks up the client by AppSettings.Serial through
        /// MyStopHttpClient.Azure. When the lookup gives a different ServiceUrl, it switches ApiUrl
        /// and runs again. Recursion stops once the version is read, the lookup fails or the lookup
        /// returns the URL already in use. All errors are reported and swallowed.
        /// </summary>
        public async Task PopulateServiceVersion()
        {
            try
            {
                if (!string.IsNullOrEmpty(AppSettings.ApiUrl))
                {
                    // Reachability is asked of whatever IDataHelper the service container returns,
                    // not of this instance.
                    var dataHelper = ServiceHelper.GetService<IDataHelper>();
                    if (dataHelper.CheckIfHostReachable())
                    {
                        var response = new HttpResponseMessage();
                        response = await MyStopHttpClient.Current.GetAsync("api/admin/version");

                        if (response != null && response.IsSuccessStatusCode)
                        {
                            // The body is a JSON string, so deserialising removes its quotes; a
                            // body of null yields an empty ServiceVersion. .Result blocks while
                            // the body is read.
                            AppSettings.ServiceVersion = JsonConvert.DeserializeObject<string>(response.Content.ReadAsStringAsync().Result ?? string.Empty) ?? string.Empty;
                            return;
                        }
                        else
                        {
                            if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
                            {
                                string url = $"ClientListAdmin/getclientbyserialnumber/{AppSettings.Serial}";

                                // This lookup blocks with .Result instead of awaiting, and goes
                                // through the separate MyStopHttpClient.Azure client rather than
                                // MyStopHttpClient.Current.
                                HttpResponseMessage response1 = MyStopHttpClient.Azure.GetAsync(url).Result;
                                if (response1.IsSuccessStatusCode)
                                {
                                    Client client = JsonConvert.DeserializeObject<Client>(response1.Content.ReadAsStringAsync().Result);
                                    if (client != null)
                                    {
                                        AppSettings.IsSchoolDistrictFound = true;

                                        // Only a changed URL triggers the retry, so the same
                                        // address is not requested over and over.
                                        if (AppSettings.ApiUrl != client.ServiceUrl)
                                        {
                                            AppSettings.ApiUrl = client.ServiceUrl;
                                            await PopulateServiceVersion();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exe)
            {
                SentrySdk.CaptureException(exe);
            }
        }

        /// <summary>
        /// Posts the notification list and returns the service's response on success. Every other
        /// status is collapsed into a 404 with a fixed message, so callers do not see the real
        /// code. Timeouts become 408, and other exceptions become the same 404.
        /// </summary>
        public async Task<HttpResponseMessage> SaveNotificationSettings(List<NotificationData> notificationList)
        {
            var resp = new HttpResponseMessage();

            try
            {
                HttpResponseMessage response = await MyStopHttpClient.Current.PostJsonAsync("api/notification/subscribe", notificationList);

                if (response.IsSuccessStatusCode)
                {
                    return response;
                }
                else
                {
                    resp.StatusCode = HttpStatusCode.NotFound;
                    resp.ReasonPhrase = "Unable to save the notification settings.";
                    return resp;
                }
            }
            catch (TaskCanceledException exe)
            {
                SentrySdk.CaptureException(exe);

                resp.StatusCode = HttpStatusCode.RequestTimeout;
                resp.ReasonPhrase =
                    "Service might be busy or unavailable and is taking too long to process the request. Please try again at a later time.";

                return resp;
            }
            catch (Exception exe)
            {
                SentrySdk.CaptureException(exe);

                resp.StatusCode = HttpStatusCode.NotFound;
                resp.ReasonPhrase = "Unable to save the notification settings.";

                return resp;
            }
        }

        /// <summary>
        /// Silent login to MyStop service.
        /// </summary>
        /// <param name="userName">User Name.</param>
        /// <param name="password">Password.</param>
        /// <returns>Task.</returns>
        public async Task SilentLoginToMystop(string userName, string password)
        {
            // Replaces App.user with a fresh User before anything else, so earlier login state is
            // gone even if this attempt fails. It also marks the geolocator view model as having a
            // client and sets App.CurrentApp.CurrentClient from saved settings. These lines run
            // outside any try block, so App.CurrentApp must not be null.
            App.user = new User();

            MyDeviceInfo myDeviceInfo = new();
            LoginRequest loginRequest = new()
            {
                UserName = userName,
                Password = GetPassword(password),
                DeviceId = myDeviceInfo.Id,
                DeviceName = myDeviceInfo.Model + " " + myDeviceInfo.Version,
                DeviceType = myDeviceInfo.Platform.ToString(),
                SchoolGUID = AppSettings.Serial
            };

            App.CurrentApp.geolocatorViewModel.IsClientSelected = true;

            // use the last known location when one has been saved
            double tempLatitude = 37d;
            double tempLongitude = -22d;

            try
            {
                if (!string.IsNullOrEmpty(AppSettings.LastKnownLatitude) && !string.IsNullOrEmpty(AppSettings.LastKnownLongitude))
                {
                    tempLatitude = Convert.ToDouble(AppSettings.LastKnownLatitude);
                    tempLongitude = Convert.ToDouble(AppSettings.LastKnownLongitude);
                }
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }

            // The Client pairs the saved district and service address with the location chosen
            // above.
            Client client = new()
            {
                Account = AppSettings.SchoolDistrict,
                ServiceUrl = AppSettings.ApiUrl,
                Latitude = tempLatitude,
                Longitude = tempLongitude
            };

            App.CurrentApp.CurrentClient = client;

            try
            {
                var response = new HttpResponseMessage();
                // The reachability check ends the attempt before any request, leaving the user
                // logged out with a connection message.
                if (!CheckIfHostReachable())
                {
                    App.user.IsLoggedIn = false;
                    App.user.ErrorMessage = "Unable to connect to the service.";
                    return;
                }

                if (Versioning.IsNewerThan(Versioning.V10151271))
                {
                    var response1 = await MyStopHttpClient.Current
                        .PostJsonAsync("api/admin/loginuserEncrypted", loginRequest);
                    if (response1.IsSuccessStatusCode)
                    {
                        var userdata = await MyStopHttpClient.Current.GetClientData<ParentRecord>(response1);

                        // The reply is used without a null or Error check. A null record throws at
                        // the SessionId line after IsLoggedIn was set true, and the general catch
                        // below then sets it false with its own message.
                        App.user.IsLoggedIn = true;
                        App.user.userid = AppSettings.LoginID;
                        MyStopHttpClient.Current.SessionId = userdata.SessionID;
                        App.user.ParentRecord = userdata;

                        if (App.CurrentApp.CurrentSelectedStudent == null)
                        {
                            App.user.ParentRecord.SelectedStudentID = userdata.SelectedStudentID;
                        }
                        else
                        {
                            App.user.ParentRecord.SelectedStudentID = App.CurrentApp.CurrentSelectedStudent.RecordId;
                            userdata.SelectedStudentID = App.CurrentApp.CurrentSelectedStudent.RecordId;
                        }

                        App.user.ParentRecord.Preferences = userdata.Preferences;
                        AppSettings.ServiceVersion = userdata.Preferences != null ? userdata.Preferences.ServiceVersion : string.Empty;
                        App.user.ParentRecord.Students = userdata.Students;

                        Student.ManageStudents(userdata, App.user);

                        var pushNotification = new PushNotification();
                        pushNotification.ManagePushNotificationSubscription(userdata, App.user);

                        // FilterScanListSync swallows its own failures, so LastRefreshDate and the
                        // cleared message below are set even when rebuilding the scans fails.
                        await FilterScanListSync(App.user.ParentRecord, App.user);

                        App.CurrentApp.LastRefreshDate = DateTime.Now.Date;

                        App.user.ErrorMessage = string.Empty;
                    }
                    else
                    {
                        // A 503 reply shows its reason phrase or nothing; other failures show the
                        // response body, read with .Result.
                        if (response1.StatusCode == HttpStatusCode.ServiceUnavailable)
                        {
                            App.user.ErrorMessage = response1?.ReasonPhrase != null
                                ? response1.ReasonPhrase
                                : string.Empty;
                        }
                        else
                        {
                            App.user.ErrorMessage = response1.Content.ReadAsStringAsync().Result;
                        }

                        App.user.IsLoggedIn = false;
                    }
                }
                else
                {
                    // The older endpoint is called with .Result, blocking until the reply arrives.
                    // A failed reply uses only its reason phrase, not the body, as the message.
                    response = MyStopHttpClient.Current.PostJsonAsync("api/admin/loginuser", loginRequest).Result;

                    if (!response.IsSuccessStatusCode)
                    {
                        App.user.IsLoggedIn = false;
                        App.user.ErrorMessage = response.ReasonPhrase != null
                            ? response.ReasonPhrase
                            : string.Empty;
                        return;
                    }

                    var userdata = await MyStopHttpClient.Current.GetClientData<ParentRecord>(response);

                    App.user.IsLoggedIn = true;
                    App.user.userid = AppSettings.LoginID;
                    MyStopHttpClient.Current.SessionId = userdata.SessionID;
                    App.user.ParentRecord = userdata;

                    if (App.CurrentApp.CurrentSelectedStudent == null)
                    {
                        App.user.ParentRecord.SelectedStudentID = userdata.SelectedStudentID;
                    }
                    else
                    {
                        App.user.ParentRecord.SelectedStudentID = App.CurrentApp.CurrentSelectedStudent.RecordId;
                        userdata.SelectedStudentID = App.CurrentApp.CurrentSelectedStudent.RecordId;
                    }

                    App.user.ParentRecord.Preferences = userdata.Preferences;
                    AppSettings.ServiceVersion = userdata.Preferences != null ? userdata.Preferences.ServiceVersion : string.Empty;
                    App.user.ParentRecord.Students = userdata.Students;

                    Student.ManageStudents(userdata, App.user);

                    var pushNotification = new PushNotification();
                    pushNotification.ManagePushNotificationSubscription(userdata, App.user);

                    await FilterScanListSync(App.user.ParentRecord, App.user);

                    App.CurrentApp.LastRefreshDate = DateTime.Now.Date;

                    App.user.ErrorMessage = string.Empty;
                }
            }
            catch (WebException exe)
            {
                // Only connect failures are handled in detail; any other WebException is reported
                // and leaves the fresh User as it was created.
                SentrySdk.CaptureException(exe);

                var response = new HttpResponseMessage();
                var status = Connectivity.Current.NetworkAccess;
                if (exe.Status == WebExceptionStatus.ConnectFailure)
                {
                    // With internet access, the district is looked up again by serial. Without
                    // internet, or when the lookup fails, the user stays logged out with a
                    // connection message.
                    if (status == NetworkAccess.Internet)
                    {
                        string url = $"ClientListAdmin/getclientbyserialnumber/{AppSettings.Serial}";

                        HttpResponseMessage response1 = MyStopHttpClient.Azure.GetAsync(url).Result;

                        if (!response1.IsSuccessStatusCode)
                        {
                            App.user.IsLoggedIn = false;
                            App.user.ErrorMessage = "Unable to connect with the service.";
                        }
                        else
                        {
                            Client newClientResult = JsonConvert.DeserializeObject<Client>(response1.Content.ReadAsStringAsync().Result);
                            if (newClientResult != null)
                            {
                                AppSettings.IsSchoolDistrictFound = true;

                                // An unchanged ServiceUrl means the configured address itself did
                                // not answer, so the attempt ends. A new address is stored and the
                                // login runs again against it.
                                if (AppSettings.ApiUrl == newClientResult.ServiceUrl)
                                {
                                    App.user.IsLoggedIn = false;
                                    App.user.ErrorMessage = "Unable to connect with the service.";
                                }
                                else
                                {
                                    AppSettings.ApiUrl = newClientResult.ServiceUrl;
                                    // The retry uses the saved LoginID and Password, not this
                                    // call's arguments, and starts by replacing App.user once
                                    // more.
                                    await SilentLoginToMystop(AppSettings.LoginID, AppSettings.Password);
                                }
                            }
                            else
                            {
                                // A successful lookup that yields no client clears
                                // IsSchoolDistrictFound.
                                AppSettings.IsSchoolDistrictFound = false;
                                App.user.IsLoggedIn = false;
                                App.user.ErrorMessage = "Unable to connect with the service.";
                            }
                        }
                    }
                    else
                    {
                        App.user.IsLoggedIn = false;
                        App.user.ErrorMessage = "Unable to connect with the service.";
                    }
                }
            }
            catch (TaskCanceledException exe)
            {
                // Timeouts and any other exception end with the user logged out and a message set;
                // neither is rethrown.
                SentrySdk.CaptureException(exe);

                App.user.ErrorMessage =
                    "Service might be busy or unavailable and is taking too long to process the request. Please try again at a later time.";

                App.user.IsLoggedIn = false;
            }
            catch (Exception exe)
            {
                SentrySdk.CaptureException(exe);

                App.user.ErrorMessage = "Unable to login. Please try again.";

                App.user.IsLoggedIn = false;
            }
        }

        /// <summary>
        /// Task to auto login to service.
        /// </summary>
        /// <param name="userName">User Name.</param>
        /// <param name="password">Password.</param>
        /// <returns>Task.</returns>
        public async Task<bool> CanAutoLoginAsync(string userName, string password)
        {
            var canLogin = false;
            var msg = string.Empty;
            // App.user is replaced before the attempts, so a failed auto-login leaves a fresh User
            // whose ErrorMessage is set at the end.
            App.user = new User();
            ParentRecord userdata = new();

            MyDeviceInfo myDeviceInfo = new();
            LoginRequest loginRequest = new()
            {
                UserName = userName,
                Password = GetPassword(password),
                DeviceId = myDeviceInfo.Id,
                DeviceName = myDeviceInfo.Model + " " + myDeviceInfo.Version,
                DeviceType = myDeviceInfo.Platform.ToString(),
                SchoolGUID = AppSettings.Serial
            };

            for (var i = 0; i <= 1; i++)
            {
                try
                {
                    // canLogin is false whenever this check runs, because a success breaks out of
                    // the loop.
                    if (!canLogin)
                    {
                        // The endpoint and the password encoding in loginRequest follow the same
                        // V10151271 test.
                        var api = Versioning.IsNewerThan(Versioning.V10151271)
                            ? "api/admin/loginuserEncrypted"
                            : "api/admin/loginuser";
                        var response = await MyStopHttpClient.Current.PostJsonAsync(api, loginRequest);

                        // A non-success reply stores its body as the message and retries. A null
                        // response passes this test and counts as a login with no data loaded.
                        if (response != null && !response.IsSuccessStatusCode)
                        {
                            msg = response.Content.ReadAsStringAsync().Result;
                            canLogin = false;
                            continue;
                        }

                        msg = string.Empty;
                        canLogin = true;

                        if (response != null)
                        {
                            userdata = await MyStopHttpClient.Current.GetClientData<ParentRecord>(response);
                            MyStopHttpClient.Current.SessionId = userdata.SessionID;

                            App.user.ErrorMessage = string.Empty;
                            App.user.ParentRecord = userdata;
                            App.user.ParentRecord.Preferences = userdata.Preferences;
                            AppSettings.ServiceVersion = userdata.Preferences != null ? userdata.Preferences.ServiceVersion : string.Empty;
                            App.user.IsLoggedIn = true;
                            App.user.userid = AppSettings.LoginID;
                            App.user.ParentRecord.Students = userdata.Students;
                            // A student chosen in the app is kept only if the reply still lists
                            // it. Otherwise the record keeps the server's SelectedStudentID, since
                            // App.user.ParentRecord is userdata.
                            if (App.CurrentApp != null && App.CurrentApp.CurrentSelectedStudent != null &&
                                userdata.Students != null)
                            {
                                if (userdata.Students.Any(st =>
                                        st.RecordID == App.CurrentApp.CurrentSelectedStudent.RecordId))
                                {
                                    App.user.ParentRecord.SelectedStudentID = App.CurrentApp.CurrentSelectedStudent
                                        .RecordId;
                                    userdata.SelectedStudentID = App.CurrentApp.CurrentSelectedStudent.RecordId;
                                }
                            }
                            else
                            {
                                App.user.ParentRecord.SelectedStudentID = userdata.SelectedStudentID;
                            }

                            Student.ManageStudents(userdata, App.user);

                            var pushNotification = new PushNotification();
                            pushNotification.ManagePushNotificationSubscription(userdata, App.user);
                        }

                        if (App.CurrentApp != null)
                        {
                            App.CurrentApp.LastRefreshDate = DateTime.Now.Date;
                        }

                        break;
                    }
                }
                catch (Exception exe)
                {
                    SentrySdk.CaptureException(exe);

                    if (exe != null)
                    {
                        // An exception whose inner exception is a WebException shows the
                        // NoNetworkConnection resource text; other exceptions show their own
                        // message. Both fall through to the next attempt.
                        if (exe.InnerException != null && exe.InnerException is WebException)
                        {
                            msg = AppResources.NoNetworkConnection;
                            canLogin = false;
                            continue;
                        }

                        msg = exe.Message;
                        canLogin = false;
                    }
                }
            }

            // Only the message from the last attempt survives, and a success clears it.
            App.user.ErrorMessage = msg;

            return canLogin;
        }

        /// <summary>
        /// Fetches notification settings and stores Preferences and NotificationList on
        /// App.user.ParentRecord, adding ElinkUserEmail for services newer than V20160841. It then
        /// refreshes the push subscription. The encrypted path returns a built response; the older
        /// path returns the service's own response. Exceptions map to 404, 400, 408 or 417 as in
        /// GetLatestScans.
        /// </summary>
        public async Task<HttpResponseMessage> GetLatestSetupData()
        {
            try
            {
                var myDeviceinfo = new MyDeviceInfo();
                string deviceID = myDeviceinfo.Id;

                bool needReAuthentication = false;

                // The static Preferences calls read the same default store as Preferences.Default
                // elsewhere in this class, so this consumes the shared one-shot
                // needReAuthentication flag.
                if (Microsoft.Maui.Storage.Preferences.ContainsKey("needReAuthentication") && Microsoft.Maui.Storage.Preferences.Get("needReAuthentication", false))
                {
                    Microsoft.Maui.Storage.Preferences.Set("needReAuthentication", false);
                    needReAuthentication = true;
                }

                NotificationRequest requestData = new()
                {
                    DeviceId = deviceID,
                    UserGuid = AppSettings.LoginGuid,
                    Password = GetPassword(AppSettings.Password),
                    NeedAuthentication = needReAuthentication,
                    SchoolGuid = AppSettings.Serial
                };

                var response = new HttpResponseMessage();
                if (!CheckIfHostReachable())
                {
                    response.StatusCode = HttpStatusCode.ServiceUnavailable;
                    response.ReasonPhrase = "The service is not available";
                    return response;
                }
                if (Versioning.IsNewerThan(Versioning.V10151271))
                {
                    var response1 = await MyStopHttpClient.Current.PostJsonAsync("api/notification/notificationdataEncrypted", requestData);
                    if (response1.IsSuccessStatusCode)
                    {
                        // Without App.user, a success leaves the response at its default 200 OK
                        // and stores nothing. The reply is used without a null check, so a null
                        // record throws on the Preferences line and ends in the general catch with
                        // 417.
                        if (App.user != null)
                        {
                            var userdata = await MyStopHttpClient.Current.GetClientData<ParentRecord>(response1);

                            if (App.user.ParentRecord == null)
                                App.user.ParentRecord = userdata;

                            App.user.ParentRecord.Preferences = userdata.Preferences;
                            App.user.ParentRecord.NotificationList = userdata.NotificationList;
                            if (Versioning.IsNewerThan(Versioning.V20160841))
                            {
                                App.user.ParentRecord.ElinkUserEmail = userdata.ElinkUserEmail;
                            }

                            var pushNotification = new PushNotification();
                            pushNotification.ManagePushNotificationSubscription(App.user.ParentRecord, App.user);

                            response.StatusCode = HttpStatusCode.OK;
                        }
                    }
                    else
                    {
                        // A failed status is parsed as an error record, whose message and status
                        // are copied onto the built response.
                        var userdata = MyStopHttpClient.Current.GetClientError<ParentRecord>(response1);
                        response.ReasonPhrase = userdata.ErrorMessage;
                        response.StatusCode = response1.StatusCode;
                    }
                }
                else
                {
                    // Older services use the same continuation pattern as GetLatestScans. Faults
                    // are observed without rethrowing, only a ConnectFailure WebException sets
                    // 404, and a completed post returns the service's own response.
                    await MyStopHttpClient.Current
                        .PostJsonAsync("api/notification/notificationdata", requestData)
                        .ContinueWith(async (pt) =>
                        {
                            if (pt.IsFaulted)
                            {
                                foreach (var e in pt.Exception.Flatten().InnerExceptions)
                                {
                                    if (e is WebException webException &&
                                        webException.Status == WebExceptionStatus.ConnectFailure)
                                    {
                                        response.StatusCode = HttpStatusCode.NotFound;
                                        response.ReasonPhrase = "Not Found";
                                    }
                                }
                            }

                            if (pt.Status == TaskStatus.RanToCompletion)
                            {
                                var clientdata = await MyStopHttpClient.Current.GetClientData<ParentRecord>(pt.Result);

                                if (!pt.Result.IsSuccessStatusCode)
                                {
                                    clientdata = MyStopHttpClient.Current.GetClientError<ParentRecord>(pt.Result);
                                }

                                if (!clientdata.Error)
                                {
                                    if (App.user != null)
                                    {
                                        if (App.user.ParentRecord == null)
                                            App.user.ParentRecord = clientdata;

                                        App.user.ParentRecord.Preferences = clientdata.Preferences;
                                        App.user.ParentRecord.NotificationList = clientdata.NotificationList;

                                        var pushNotification = new PushNotification();
                                        pushNotification.ManagePushNotificationSubscription(App.user.ParentRecord, App.user);
                                    }
                                }
                                else
                                {
                                    response.ReasonPhrase = clientdata.ErrorMessage;
                                    response.StatusCode = pt.Result.StatusCode;
                                }

                                response = pt.Result;
                            }
                        }).Unwrap();
                }

                return response;
            }
            catch (WebException exe)
            {
                SentrySdk.CaptureException(exe);

                var response = new HttpResponseMessage();
                if (exe.Status == WebExceptionStatus.ConnectFailure)
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                    response.ReasonPhrase = "Not Found";
                }
                else
                {
                    response.StatusCode = HttpStatusCode.BadRequest;
                }

                return response;
            }
            catch (TaskCanceledException exe)
            {
                SentrySdk.CaptureException(exe);

                return new HttpResponseMessage()
                {
                    ReasonPhrase =
                        "Service might be busy or unavailable and is taking too long to process the request. Please try again at a later time.",
                    StatusCode = HttpStatusCode.RequestTimeout
                };
            }
            catch (Exception exe)
            {
                SentrySdk.CaptureException(exe);

                return new HttpResponseMessage() { ReasonPhrase = "Unable to get the settings data.", StatusCode = HttpStatusCode.ExpectationFailed };
            }
        }

        /// <summary>
        /// Is Route Refresh Required.
        /// </summary>
        /// <param name="studentId">Student Id.</param>
        /// <returns>Returns bool.</returns>
        public bool IsRouteRefreshReqd(int studentId)
        {
            int routeBufferMins = 0;
            try
            {
                // A missing or unparsable buffer leaves routeBufferMins at 0, since TryParse
                // writes 0 on failure.
                int.TryParse(App.user?.ParentRecord?.Preferences?.MSRouteMatchBuffer ?? "0", out routeBufferMins);
            }
            catch (Exception exe)
            {
                SentrySdk.CaptureException(exe);

                routeBufferMins = 0;
            }

            var yearNow = DateTime.Now.Year;
            var monthNow = DateTime.Now.Month;
            var dayNow = DateTime.Now.Day;

            // Server time is today's local date with the hour and minute sent by the server, or 0
            // when missing. For example, CurrentServerHour 7 and CurrentServerMinute 40 give 07:40
            // today. start and end begin from this value and only borrow its date.
            var currentServerTime = new DateTime(yearNow, monthNow, dayNow, App.user?.ParentRecord?.Preferences?.CurrentServerHour ?? 0, App.user?.ParentRecord?.Preferences?.CurrentServerMinute ?? 0, 0);
            var start = currentServerTime;
            var end = currentServerTime;

            // routeShift Changes
            var routeShiftMinutes = App.user?.ParentRecord?.Preferences?.MSRouteShiftMinutes ?? "0";

            int routeShiftMinutesInt = 0;
            // "0" and empty skip the conversion. Any other text goes through Convert.ToInt32, so
            // "15" or "-10" is accepted and a non-numeric value throws.
            if (!string.IsNullOrEmpty(routeShiftMinutes) && routeShiftMinutes != "0")
            {
                routeShiftMinutesInt = Convert.ToInt32(routeShiftMinutes);
            }

            var needToReloadData = false;
            var currentDate = DateTime.Now.Date;
            var routeShiftStartDT = currentDate;
            var routeShiftEndDT = currentDate;

            // A missing shift start or end date defaults to today, so with neither set the shift
            // applies only today.
            if (App.user?.ParentRecord?.Preferences?.MSRouteShiftStartDT != null)
            {
                routeShiftStartDT = App.user.ParentRecord.Preferences.MSRouteShiftStartDT.Value.Date;
            }

            if (App.user?.ParentRecord?.Preferences?.MSRouteShiftEndDT != null)
            {
                routeShiftEndDT = App.user.ParentRecord.Preferences.MSRouteShiftEndDT.Value.Date;
            }

            // The shift minutes and the two dates, as culture-formatted strings, are compared with
            // the values saved last time; any difference saves the new values and forces a reload.
            // Because they are saved at once, needToReloadData is true only on the first call
            // after a change.
            if (AppSettings.RouteShiftMinutes != routeShiftMinutesInt ||
                AppSettings.RouteShiftStartDateTime != (routeShiftStartDT.Date.ToString() ?? string.Empty) ||
                AppSettings.RouteShiftEndDateTime != (routeShiftEndDT.Date.ToString() ?? string.Empty))
            {
                // previously saved params got changed and need to reload data
                AppSettings.RouteShiftMinutes = routeShiftMinutesInt;
                AppSettings.RouteShiftStartDateTime = routeShiftStartDT.Date.ToString() ?? string.Empty;
                AppSettings.RouteShiftEndDateTime = routeShiftEndDT.Date.ToString() ?? string.Empty;
                needToReloadData = true;
            }

            // validate current date in route shift date range,
            if (!(DateTime.Now >= routeShiftStartDT && DateTime.Now <= new DateTime(routeShiftEndDT.Year, routeShiftEndDT.Month, routeShiftEndDT.Day, 23, 59, 59)))
            {
                // if not between the shift start and end date, reset route shift minutes to 0
                routeShiftMinutesInt = 0;
            }

            // When the user has no student list, the checks below run against this new, empty
            // StudentRecord. When the list lacks studentId, student is null and the method returns
            // false.
            StudentRecord student = new();

            if (App.user?.ParentRecord != null && App.user.ParentRecord.Students != null)
            {
                student = App.user.ParentRecord.Students.FirstOrDefault(i => i.RecordID == studentId);
            }

            if (student != null)
            {
                // A matched route without MapLines checks every route of the student and returns
                // true as soon as the server time falls inside one route's widened window. The
                // reload flag from the settings comparison plays no part in this branch.
                if (student.MatchedRoute != null && student.MatchedRoute.MapLines == null)
                {
                    if (student.Routes != null && student.Routes.Count > 0)
                    {
                        foreach (var item in student.Routes)
                        {
                            if (item.RouteStartTime.HasValue && item.RouteEndTime.HasValue)
                            {
                                // Each window runs from the route start minus the buffer to the
                                // route end plus the buffer, on today's date.
                                start = new DateTime(start.Year, start.Month, start.Day, item.RouteStartTime.Value.Hour, item.RouteStartTime.Value.Minute, 0);
                                start = start.AddMinutes((-1 * routeBufferMins));

                                end = new DateTime(end.Year, end.Month, end.Day, item.RouteEndTime.Value.Hour, item.RouteEndTime.Value.Minute, 0);
                                end = end.AddMinutes(routeBufferMins);

                                // if there is a shift in route time then add route shift minutes (+ve or -ve) to the start and end time
                                if ((item.Direction == "I" && routeShiftMinutesInt > 0) || (item.Direction == "O" && routeShiftMinutesInt < 0))
                                {
                                    start = start.AddMinutes(routeShiftMinutesInt);
                                    end = end.AddMinutes(routeShiftMinutesInt);
                                }

                                // Both ends of the window count as inside. The first matching
                                // route returns at once, so later routes are not examined.
                                if (currentServerTime >= start && currentServerTime <= end)
                                {
                                    App.CurrentApp.IsRouteReloaded = true;
                                    return true;
                                }
                            }
                        }
                    }
                }
                else if (student.MatchedRoute != null)
                {
                    // A matched route that already has MapLines is shifted whatever its direction.
                    // It asks for a refresh only once the server time is past the widened end, or
                    // when the shift settings just changed. Example: route 15:00 to 15:45, buffer
                    // 5 and no shift give an end of 15:50, so 16:00 returns true and 15:30 returns
                    // false unless the settings changed.
                    if (student.MatchedRoute.RouteEndTime.HasValue && student.MatchedRoute.RouteStartTime.HasValue)
                    {
                        start = new DateTime(start.Year, start.Month, start.Day, student.MatchedRoute.RouteStartTime.Value.Hour, student.MatchedRoute.RouteStartTime.Value.Minute, 0);
                        start = start.AddMinutes((-1 * routeBufferMins));

                        end = new DateTime(end.Year, end.Month, end.Day, student.MatchedRoute.RouteEndTime.Value.Hour, student.MatchedRoute.RouteEndTime.Value.Minute, 0);
                        end = end.AddMinutes(routeBufferMins);

                        start = start.AddMinutes(routeShiftMinutesInt);
                        end = end.AddMinutes(routeShiftMinutesInt);

                        if (currentServerTime > end || needToReloadData)
                        {
                            App.CurrentApp.IsRouteReloaded = true;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Registers regInfo with the service. On a failed status with internet access, it looks up
        /// the client by serial through MyStopHttpClient.Azure and, if the ServiceUrl has changed,
        /// stores it and registers again. Nothing is returned, a success needs no further step, and
        /// errors are reported and swallowed.
        /// </summary>
        public async Task RegisterForNotification(RegistrationInfo regInfo)
        {
            try
            {
                if (!string.IsNullOrEmpty(AppSettings.ApiUrl))
                {
                    var dataHelper = ServiceHelper.GetService<IDataHelper>();
                    if (dataHelper.CheckIfHostReachable())
                    {
                        var response = await MyStopHttpClient.Current.PostJsonAsync("api/admin/register", regInfo);

                        if (!response.IsSuccessStatusCode)
                        {
                            if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
                            {
                                string url = $"ClientListAdmin/getclientbyserialnumber/{AppSettings.Serial}";

                                HttpResponseMessage response1 = MyStopHttpClient.Azure.GetAsync(url).Result;
                                if (response1.IsSuccessStatusCode)
                                {
                                    Client client = JsonConvert.DeserializeObject<Client>(response1.Content.ReadAsStringAsync().Result);
                                    if (client != null)
                                    {
                                        AppSettings.IsSchoolDistrictFound = true;

                                        if (AppSettings.ApiUrl != client.ServiceUrl)
                                        {
                                            AppSettings.ApiUrl = client.ServiceUrl;
                                            // The retry registers against the new ApiUrl. It
                                            // recurses only when the URL changed, so the same
                                            // address is not tried twice in a row.
                                            await RegisterForNotification(regInfo);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exe)
            {
                SentrySdk.CaptureException(exe);
            }
        }

        /// <summary>
        /// Returns true when any character's code is above 255, meaning it does not fit in one
        /// byte. For example, "é" (233) gives false and "€" (8364) gives true. A null input throws.
        /// </summary>
        public bool ContainsUnicodeCharacter(string input)
        {
            return input.Any(c => c > 255);
        }

        /// <summary>
        /// Encodes value one character at a time. Each character's code is XORed with the high byte
        /// of a 16-bit running key and written as two uppercase hex digits, and that byte is fed
        /// back into the key for the next character. The output is twice the input length, and an
        /// empty input gives an empty string. A character above 255, a null value or any exception
        /// yields an empty string; exceptions are reported to Sentry as warnings.
        /// </summary>
        public string Encrypt(string value)
        {
            string results = string.Empty;
            byte bt;
            ushort key = 19937;

            try
            {
                if (!ContainsUnicodeCharacter(value))
                {
                    char[] charArray = value.ToCharArray();

                    foreach (var c in charArray)
                    {
                        // Example for a first character 'A' (65): key >> 8 is 77, and 65 XOR 77 is
                        // 12, written as "0C". Convert.ToByte cannot overflow here because codes
                        // above 255 were rejected above.
                        bt = (byte)(Convert.ToByte(c) ^ (ushort)(key >> 8));
                        // The next key is (byte + key) * 52845 + 22719, reduced to its low 16 bits
                        // by the ushort cast, so the encoding of each character depends on all
                        // characters before it.
                        key = Convert.ToUInt16((ushort)((bt + key) * 52845 + 22719));
                        results += bt.ToString("X2");
                    }
                }

                return results;
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e, scope =>
                {
                    scope.Level = SentryLevel.Warning;
                });

                return string.Empty;
            }
        }

        /// <summary>
        /// Reads a JSON string of ';'-separated fields and passes the first two to
        /// ContactInfoViewModel, ignoring any extra fields. For "x;y;z", the result is built from
        /// "x" and "y". Fewer than two fields, a failed status, an empty ApiUrl or an exception all
        /// give a view model built from two empty strings.
        /// </summary>
        public async Task<ContactInfoViewModel> GetDistrictContactInfo()
        {
            try
            {
                if (!string.IsNullOrEmpty(AppSettings.ApiUrl))
                {
                    HttpResponseMessage response = await MyStopHttpClient.Current.GetAsync("api/admin/getDistrictContactInfo");
                    if (response.IsSuccessStatusCode)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var result = JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync());
                            if (result != null)
                            {
                                string[] tempData = result.Split(';');
                                if (tempData != null && tempData.Length >= 2)
                                {
                                    return new ContactInfoViewModel(tempData[0], tempData[1]);
                                }
                            }

                            return new ContactInfoViewModel(string.Empty, string.Empty);
                        }
                    }
                    else
                    {
                        return new ContactInfoViewModel(string.Empty, string.Empty);
                    }
                }
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            return new ContactInfoViewModel(string.Empty, string.Empty);
        }

        /// <summary>
        /// Returns the JSON string sent by the service. The result is an empty string when ApiUrl
        /// is empty, the status fails, the body is JSON null or an exception occurs.
        /// </summary>
        public async Task<string> GetPasswordRetrievalInfo()
        {
            try
            {
                if (!string.IsNullOrEmpty(AppSettings.ApiUrl))
                {
                    HttpResponseMessage response = await MyStopHttpClient.Current.GetAsync("api/admin/GetPasswordRetrievalInfo");
                    if (response.IsSuccessStatusCode)
                    {
                        var result = JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync()) ?? string.Empty;

                        return result;
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }

            return string.Empty;
        }

        /// <summary>
        /// Sends the new password with the saved login GUID and user name; the password always
        /// passes through Encrypt, whatever the service version. Success returns the service's
        /// response, and a failed status keeps its code with a fixed reason phrase. With an empty
        /// ApiUrl nothing is sent, and the untouched response, 200 OK by default, is returned. A
        /// password containing a character above 255 is sent as an empty string, since Encrypt
        /// returns that.
        /// </summary>
        public async Task<HttpResponseMessage> ChangePassword(string newPassword)
        {
            MyDeviceInfo myDeviceInfo = new();
            ChangePasswordRequest requestData = new()
            {
                DeviceId = myDeviceInfo.Id,
                LoginGUID = AppSettings.LoginGuid,
                UserName = AppSettings.LoginID,
                NewPassword = Encrypt(newPassword)
            };

            var resp = new HttpResponseMessage();

            try
            {
                if (!CheckIfHostReachable())
                {
                    resp.StatusCode = HttpStatusCode.ServiceUnavailable;
                    resp.ReasonPhrase = "The service is not available";
                    return resp;
                }

                if (!string.IsNullOrEmpty(AppSettings.ApiUrl))
                {
                    HttpResponseMessage response = await MyStopHttpClient.Current.PostJsonAsync("api/student/changepassword", requestData);
                    if (response.IsSuccessStatusCode)
                    {
                        return response;
                    }
                    else
                    {
                        resp.StatusCode = response.StatusCode;
                        resp.ReasonPhrase = "Unable to change password";
                    }
                }
            }
            catch (WebException exe)
            {
                SentrySdk.CaptureException(exe);

                var response = new HttpResponseMessage();
                if (exe.Status == WebExceptionStatus.ConnectFailure)
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                    response.ReasonPhrase = "Not Found";
                }
                else
                {
                    response.StatusCode = HttpStatusCode.BadRequest;
                }

                return response;
            }
            catch (TaskCanceledException exe)
            {
                SentrySdk.CaptureException(exe);

                return new HttpResponseMessage()
                {
                    ReasonPhrase =
                        "Service might be busy or unavailable and is taking too long to process the request. Please try again at a later time.",
                    StatusCode = HttpStatusCode.RequestTimeout
                };
            }
            catch (Exception exe)
            {
                SentrySdk.CaptureException(exe);

                resp.StatusCode = HttpStatusCode.NotFound;
                resp.ReasonPhrase = "Unable to change password.";

                return resp;
            }

            return resp;
        }

        /// <summary>
        /// Sends the email for the given userGuid rather than the saved login GUID. Statuses and
        /// exceptions map as in ChangePassword. An empty ApiUrl likewise returns a default 200 OK
        /// response without sending anything.
        /// </summary>
        public async Task<HttpResponseMessage> UpdateEmail(string email, string userGuid)
        {
            var resp = new HttpResponseMessage();
            UpdateEmailRequest requestData = new()
            {
                Email = email,
                LoginGUID = userGuid
            };

            try
            {
                if (!string.IsNullOrEmpty(AppSettings.ApiUrl))
                {
                    if (!CheckIfHostReachable())
                    {
                        resp.StatusCode = HttpStatusCode.ServiceUnavailable;
                        resp.ReasonPhrase = "The service is not available";
                        return resp;
                    }
                    HttpResponseMessage response = await MyStopHttpClient.Current.PostJsonAsync("api/student/updateemail", requestData);
                    if (response.IsSuccessStatusCode)
                    {
                        return response;
                    }
                    else
                    {
                        resp.StatusCode = response.StatusCode;
                        resp.ReasonPhrase = "Unable to save email";
                    }
                }
            }
            catch (WebException exe)
            {
                SentrySdk.CaptureException(exe);

                var response = new HttpResponseMessage();
                if (exe.Status == WebExceptionStatus.ConnectFailure)
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                    response.ReasonPhrase = "Not Found";
                }
                else
                {
                    response.StatusCode = HttpStatusCode.BadRequest;
                }

                return response;
            }
            catch (TaskCanceledException exe)
            {
                SentrySdk.CaptureException(exe);

                return new HttpResponseMessage()
                {
                    ReasonPhrase =
                        "Service might be busy or unavailable and is taking too long to process the request. Please try again at a later time.",
                    StatusCode = HttpStatusCode.RequestTimeout
                };
            }
            catch (Exception exe)
            {
                SentrySdk.CaptureException(exe);

                resp.StatusCode = HttpStatusCode.NotFound;
                resp.ReasonPhrase = "Unable to save email";

                return resp;
            }

            return resp;
        }

        /// <summary>
        /// Posts the user name and email for a forgotten password. A failed reply returns the
        /// service's own response with its status kept and ReasonPhrase replaced. A general
        /// exception gives 404 with no reason phrase, and an empty ApiUrl returns a default 200 OK
        /// response.
        /// </summary>
        public async Task<HttpResponseMessage> VerifyForgotPasswordInfo(string userName, string email)
        {
            MyDeviceInfo myDeviceInfo = new();
            ForgotPasswordRequest requestData = new()
            {
                DeviceId = myDeviceInfo.Id,
                UserName = userName,
                Email = email
            };

            HttpResponseMessage res = new();
            try
            {
                if (!string.IsNullOrEmpty(AppSettings.ApiUrl))
                {
                    res = await MyStopHttpClient.Current.PostJsonAsync("api/admin/forgotpassword", requestData);

                    if (res.IsSuccessStatusCode)
                    {
                        return res;
                    }
                    else
                    {
                        res.ReasonPhrase = "Unable to verify information.";
                    }
                }
            }
            catch (WebException exe)
            {
                SentrySdk.CaptureException(exe);

                var response = new HttpResponseMessage();
                if (exe.Status == WebExceptionStatus.ConnectFailure)
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                    response.ReasonPhrase = "Not Found";
                }
                else
                {
                    response.StatusCode = HttpStatusCode.BadRequest;
                }

                return response;
            }
            catch (TaskCanceledException exe)
            {
                SentrySdk.CaptureException(exe);

                return new HttpResponseMessage()
                {
                    ReasonPhrase =
                        "Service might be busy or unavailable and is taking too long to process the request. Please try again at a later time.",
                    StatusCode = HttpStatusCode.RequestTimeout
                };
            }
            catch (Exception exe)
            {
                SentrySdk.CaptureException(exe);

                res.StatusCode = HttpStatusCode.NotFound;

                return res;
            }

            return res;
        }

        /// <summary>
        /// Asks the service to send the user name registered for email. Success returns its
        /// response, and a failure keeps the status with a fixed reason phrase. A general exception
        /// gives 404 with no reason phrase, and an empty ApiUrl returns a default 200 OK response.
        /// </summary>
        public async Task<HttpResponseMessage> RetrieveUserName(string email)
        {
            MyDeviceInfo myDeviceInfo = new();
            var requestData = new ForgotUsernameRequest
            {
                DeviceId = myDeviceInfo.Id,
                Email = email
            };

            HttpResponseMessage resp = new HttpResponseMessage();

            try
            {
                if (!string.IsNullOrEmpty(AppSettings.ApiUrl))
                {
                    HttpResponseMessage response = await MyStopHttpClient.Current.PostJsonAsync("api/admin/forgotusername", requestData);

                    if (response.IsSuccessStatusCode)
                    {
                        return response;
                    }
                    else
                    {
                        resp.StatusCode = response.StatusCode;
                        resp.ReasonPhrase = "Unable to retrieve user name";
                    }
                }
            }
            catch (WebException exe)
            {
                SentrySdk.CaptureException(exe);

                var response = new HttpResponseMessage();
                if (exe.Status == WebExceptionStatus.ConnectFailure)
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                    response.ReasonPhrase = "Not Found";
                }
                else
                {
                    response.StatusCode = HttpStatusCode.BadRequest;
                }

                return response;
            }
            catch (TaskCanceledException exe)
            {
                SentrySdk.CaptureException(exe);

                return new HttpResponseMessage()
                {
                    ReasonPhrase =
                        "Service might be busy or unavailable and is taking too long to process the request. Please try again at a later time.",
                    StatusCode = HttpStatusCode.RequestTimeout
                };
            }
            catch (Exception exe)
            {
                SentrySdk.CaptureException(exe);

                resp.StatusCode = HttpStatusCode.NotFound;

                return resp;
            }

            return resp;
        }

        /// <summary>
        /// Answers true without probing the network. GetLatestScans, GetLatestSetupData,
        /// SilentLoginToMystop, ChangePassword and UpdateEmail use this result to decide whether to
        /// send. PopulateServiceVersion and RegisterForNotification reach it through IDataHelper.
        /// </summary>
        public bool CheckIfHostReachable()
        {
            return true;
        }
    }
}
