/*
 * Holds the app's data models: routes, scans, students, district preferences and the logged-in
 * User. PushNotification and Student also have sync methods that take a ParentRecord and rebuild
 * App.user's notification and student collections from it. Notification on/off settings are stored
 * through AppSettings, keyed by each type's display name. Preference flags are strings compared
 * against "1". Timer runs a callback repeatedly on the thread pool until it is cancelled or
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MyStop.Helpers;
using Newtonsoft.Json;
using Xamarin.Forms;
namespace MyStop.models
{
    public class RouteInfo
    {
        public string DelimitedMapInfo { get; set; }
        public List<MapLine> MapLines { get; set; }
        public string RouteId { get; set; }
        public double StopLongitude { get; set; }
        public double StopLatitude { get; set; }
    }
    /// <summary>
    /// Holds one student's scan history, keyed by StudentID and GPS tag.
    /// </summary>
    public class StudentScanData
    {
        public int StudentID { get; set; }
        public string GPSTagID { get; set; }
        public string Name { get; set; }
        public List<StudentScan> Scans { get; set; }
    }
    public class StudentScan
    {
        public DateTime ScanTime { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string PlannedVisibleRouteID { get; set; }
        public string RPVehicleID { get; set; }
        public string ClosestStreet { get; set; }
        public string Route { get; set; }
    }
    /// <summary>
    /// Settings are held as strings; flag fields such as MSEnabled are compared against "1" in
    /// ManagePushNotificationSubscription.
    /// </summary>
    public class Preferences
    {
        public string MSNotRunningMsg { get; set; }
        public string MSBusLocation { get; set; }
        public string MSShowMap { get; set; }
        public string MSSchedArrTime { get; set; }
        public string MSEstOnTimeStatus { get; set; }
        public string MSContactPhoneNum { get; set; }
        public string MSStudentTracking { get; set; }
        public string MSStuScanFieldDisplay { get; set; }
        public string MSRptOffPathConfig { get; set; }
        public string MSRouteMatchBuffer { get; set; }
        public string MSRouteShiftHours { get; set; }
        public string MSRouteShiftMinutes { get; set; }
        public string MSRouteShiftStart { get; set; }
        public string MSRoutesEnabled { get; set; }
        /// <summary>
        /// Falls back to DateTime.Now when MSRouteShiftStart is empty, null or unparseable, so a
        /// DateTime is always returned; MSRouteShiftEndDT below does the same.
        /// </summary>
        public DateTime MSRouteShiftStartDT { get { DateTime dt; return (MSRouteShiftStart != string.Empty && DateTime.TryParse(MSRouteShiftStart, out dt)) ? dt : DateTime.Now; } }
        public string MSRouteShiftEnd { get; set; }
        public DateTime MSRouteShiftEndDT { get { DateTime dt; return (MSRouteShiftEnd != string.Empty && DateTime.TryParse(MSRouteShiftEnd, out dt)) ? dt : DateTime.Now; } }
        public string MSEnabled { get; set; }
        public string MSBusLeaveLate { get; set; }
        public string MSStudentTrackingScans { get; set; }
        public string MSEnablePushNotifications { get; set; }
        public string ServiceVersion { get; set; }
        public string MSSchoolRegId { get; set; }
        public string MSTimeZoneShiftHours { get; set; }
        public string MSDistContactNumber { get; set; }
        public string MSDistEmail { get; set; }
        public string MSIsPasswordRetrievalEnabled { get; set; }
        public int CurrentServerHour { get; set; }
        public int CurrentServerMinute { get; set; }
        public string ElinkMinimumPswdLength { get; set; }
        public string ElinkMinimumPswdSpecial { get; set; }
    }
    public class PushNotification
    {
        /// <summary>
        /// Codes are stored as ints in NotificationTypeCode; 1 and 3 are the only values
        /// GetNotificationName names.
        /// </summary>
        public enum NotificationType
        {
            StudentScan = 1,
            BusDelayed = 3
        }
        private bool _Value;
        public int NotificationTypeCode { get; set; }

        /// <summary>
        /// Setting Value stores it through AppSettings under this type's display name; reading
        /// returns only the cached field.
        /// </summary>
        public bool Value
        {
            set
            {
                _Value = value;
                AppSettings.SetNotificationSetting(GetNotificationName(NotificationTypeCode), value);
            }
            get { return _Value; }
        }
        private string _description;

        /// <summary>
        /// The getter always derives the text from NotificationTypeCode, so an assigned Description
        /// is not what gets returned.
        /// </summary>
        public string Description
        {
            get
            {
                return GetNotificationName(NotificationTypeCode);
            }
            set { _description = value; }
        }

        public PushNotification()
        {
        }

        /// <summary>
        /// Passes value as the default to GetNotificationSetting. Assigning _Value directly means
        /// construction does not write to AppSettings.
        /// </summary>
        public PushNotification(NotificationType notificationType, bool value)
        {
            _Value = AppSettings.GetNotificationSetting(GetNotificationName((int)notificationType), value);
            NotificationTypeCode = (int)notificationType;
        }

        public PushNotification(NotificationType notificationType)
        {
            _Value = AppSettings.GetNotificationSetting(GetNotificationName((int)notificationType), false);
            NotificationTypeCode = (int)notificationType;
        }

        /// <summary>
        /// The returned name is also the AppSettings key for the type's setting; unknown codes,
        /// including 0, return string.Empty.
        /// </summary>
        public string GetNotificationName(int notificationTypeCode)
        {
            switch (notificationTypeCode)
            {
                case (int)NotificationType.StudentScan:
                    return "Student Scan";
                case (int)NotificationType.BusDelayed:
                    return "Delayed Bus";
            }
            return string.Empty;
        }

        /// <summary>
        /// Syncs App.user.Notifications with parentRec's preferences. When MSEnabled and
        /// MSEnablePushNotifications are both "1", a missing Delayed Bus entry is added if
        /// MSBusLeaveLate is "1" and removed otherwise. A missing Student Scan entry is added only
        /// when MSStudentTracking and MSStudentTrackingScans are both "1", and removed otherwise.
        /// If either gate flag is not "1", the whole list is cleared. Entries that already exist
        /// are kept, not recreated.
        /// </summary>
        public void ManagePushNotificationSubscription(ParentRecord parentRec, User user)
        {
            Preferences prefs = parentRec.Preferences;
            // ServiceVersion is copied before the flag check, so it is stored even when
            // notifications are off.
            AppSettings.ServiceVersion = parentRec.Preferences.ServiceVersion;
            if (prefs.MSEnabled == "1" && prefs.MSEnablePushNotifications == "1")
            {

                var leaveLateNoti = App.user.Notifications.FirstOrDefault(i => i.NotificationTypeCode == (int)NotificationType.BusDelayed);
                var studentScanNoti = App.user.Notifications.FirstOrDefault(i => i.NotificationTypeCode == (int)NotificationType.StudentScan);
                if (prefs.MSBusLeaveLate == "1")
                {
                    if (leaveLateNoti == null)
                    {
                        if (parentRec != null && parentRec.NotificationList != null)
                        {
                            var busLoc = parentRec.NotificationList.FirstOrDefault(j => j.NotificationTypeCode == (int)PushNotification.NotificationType.BusDelayed);
                            if (busLoc != null)
                            {
                                // If the record's NotificationList contains this type, the stored
                                // setting is switched on if it was off; without a listing, the
                                // stored value stands. For example, code 3 listed with false
                                // stored becomes true, so the entry created below starts with
                                // Value true.
                                if (!AppSettings.GetNotificationSetting(GetNotificationName((int)PushNotification.NotificationType.BusDelayed), false))
                                {
                                    AppSettings.SetNotificationSetting(GetNotificationName((int)PushNotification.NotificationType.BusDelayed), true);
                                }
                            }
                        }
                        // The new entry's Value comes from the setting as it was just updated.
                        var push = new PushNotification(PushNotification.NotificationType.BusDelayed, AppSettings.GetNotificationSetting(GetNotificationName((int)PushNotification.NotificationType.BusDelayed), false));
                        App.user.Notifications.Add(push);
                    }
                }
                else
                {
                    if (leaveLateNoti != null)
                    {
                        App.user.Notifications.Remove(leaveLateNoti);
                    }
                }

                if (prefs.MSStudentTracking == "1")
                {
                    // Scan notifications need both tracking flags; if either is not "1", the
                    // existing entry is removed.
                    if (prefs.MSStudentTrackingScans == "1")
                    {
                        if (studentScanNoti == null)
                        {
                            if (parentRec != null && parentRec.NotificationList != null)
                            {
                                var stScan = parentRec.NotificationList.FirstOrDefault(j => j.NotificationTypeCode == (int)PushNotification.NotificationType.StudentScan);
                                if (stScan != null)
                                {
                                    if (!AppSettings.GetNotificationSetting(GetNotificationName((int)PushNotification.NotificationType.StudentScan), false))
                                    {
                                        AppSettings.SetNotificationSetting(GetNotificationName((int)PushNotification.NotificationType.StudentScan), true);
                                    }
                                }
                            }
                            var push = new PushNotification(PushNotification.NotificationType.StudentScan, AppSettings.GetNotificationSetting(GetNotificationName((int)PushNotification.NotificationType.StudentScan), false));
                            App.user.Notifications.Add(push);
                        }
                    }
                    else
                    {
                        if (studentScanNoti != null)
                        {
                            App.user.Notifications.Remove(studentScanNoti);
                        }
                    }
                }
                else
                {
                    if (studentScanNoti != null)
                    {
                        App.user.Notifications.Remove(studentScanNoti);
                    }
                }
            }
            else
            {
                // Only the in-memory list is cleared; the stored AppSettings values are left as
                // they were.
                App.user.Notifications.Clear();
            }
        }
    }
    /// <summary>
    /// Registration details for a notification hub: hub and registration IDs, device identity and
    /// type, school GUID and subscription tags.
    /// </summary>
    public class RegistrationInfo
    {
        public string NotificationHub { get; set; }
        public string RegistrationId { get; set; }

        public string DeviceId { get; set; }
        public string DeviceType { get; set; }
        public string SchoolGUID { get; set; }
        public List<string> Tags { get; set; }

    }
    /// <summary>
    /// The first group of properties is filled by deserialization. The second group holds fields
    /// for the local store, and StudentNameSort combines them.
    /// </summary>
    public class Scan
    {
        //used for deserialization
        public Student Student { get; set; }
        public DateTime ScanTime { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Location { get; set; }
        public string RPVehicleId { get; set; }
        public string RPRoute { get; set; }

        //used for local store
        public int StudentId { get; set; }
        public string StudentName { get; set; }
        public string ScanTimeString { get; set; }
        public string VehicleLbl { get; set; }
        public string RouteLbl { get; set; }
        /// <summary>
        /// Returns "?" when there is no name. Otherwise, for StudentName "Ann", VehicleLbl "Bus ",
        /// RPVehicleId "12", RouteLbl " Route " and RPRoute "7", iOS gets "Ann", a line break, then
        /// "Bus 12 Route 7"; other platforms get an extra leading line break.
        /// </summary>
        public string StudentNameSort
        {
            get
            {
                if (string.IsNullOrEmpty(StudentName))
                {
                    return "?";
                }
                else if (Device.RuntimePlatform=="iOS")
                {
                    return StudentName + Environment.NewLine + VehicleLbl + RPVehicleId + RouteLbl + RPRoute;
                }
                else
                {
                    return Environment.NewLine + StudentName + Environment.NewLine + VehicleLbl + RPVehicleId + RouteLbl + RPRoute;
                }
            }
        }
    }
    public class Student
    {
        public int RecordId { get; set; }
        public string StudentId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool IsWatching { get; set; }
        public string VehicleId { get; set; }
        /// <summary>
        /// Joins first and last name with a space; a null part becomes empty, so "Ann" and null
        /// give "Ann ".
        /// </summary>
        public string FullName { get { return string.Format("{0} {1}", FirstName, LastName); } }
        public Student()
        {
            this.IsWatching = true;
        }

        /// <summary>
        /// Clears user.Students, then appends one new Student per parentRec.Students record to
        /// App.user.Students. Each VehicleId comes from MatchedBusData, or is "" when there is
        /// none.
        /// </summary>
        public void ManageStudents(ParentRecord parentRec, User user)
        {
            user.Students.Clear();

            foreach (var item in parentRec.Students)
            {
                var thisStudent = new Student();
                thisStudent.FirstName = item.FirstName;
                thisStudent.LastName = item.LastName;
                thisStudent.RecordId = item.RecordID;
                thisStudent.StudentId = item.VisibleID;
                if (item.MatchedBusData != null)
                {
                    thisStudent.VehicleId = item.MatchedBusData.RPVehicleId;
                }
                else
                {
                    thisStudent.VehicleId = "";
                }
                // Runs on every iteration: any current SelectedStudent has its RecordId
                // overwritten with SelectedStudentID before the match check below.
                if (App.user.SelectedStudent != null)
                {
                    App.user.SelectedStudent.RecordId = parentRec.SelectedStudentID;
                }
                // The record whose RecordID equals SelectedStudentID becomes the selected student
                // in both App.user and App.current, and its vehicle ID, or "", becomes the
                // selected vehicle. If no record matches, the previous selection object is kept.
                if (parentRec.SelectedStudentID == item.RecordID)
                {
                    App.user.SelectedStudent = thisStudent;
                    App.current.CurrentSelectedStudent = thisStudent;
                    if (item.MatchedBusData != null)
                    {
                        App.user.SelectedVehicleId = item.MatchedBusData.RPVehicleId;
                    }
                    else
                    {
                        App.user.SelectedVehicleId = "";
                    }
                    App.current.CurrentSelectedVehicleId = App.user.SelectedVehicleId;
                }
                App.user.Students.Add(thisStudent);
            }
        }
    }
    /// <summary>
    /// Its token stops the callback loop, and Dispose cancels that token.
    /// </summary>
    public sealed class Timer : System.Threading.CancellationTokenSource
    {
        /// <summary>
        /// Gets whether this timer has been disposed.
        /// </summary>
        public bool IsDisposed
        {
            get;
            private set;
        }
        /// <summary>
        /// Creates the timer.
        /// </summary>
        /// <param name="callback">A callback to run.</param>
        /// <param name="state">State to pass to the callback.</param>
        /// <param name="dueTime">The amount of time to delay before the callback is invoked, in milliseconds.</param>
        /// <param name="period">The time interval between invocations of the callback, in milliseconds.</param>
        public Timer(Action<object> callback, object state, int dueTime, int period)
        {
            // The first callback runs after dueTime ms. Cancelling before then cancels the delay
            // task, and OnlyOnRanToCompletion skips the continuation, so the callback never runs.
            Task.Delay(dueTime, Token).ContinueWith(async (t, s) =>
            {
                var tuple = (Tuple<Action<object>, object>)s;
                // Each pass awaits the callback on the thread pool and then waits period ms. With
                // period 1000 and a 200 ms callback, calls start about 1200 ms apart. Cancellation
                // is seen only here, after the current wait ends, and an exception from the
                // callback ends the loop.
                while (!IsCancellationRequested)
                {
                    await Task.Run(() => tuple.Item1(tuple.Item2));
                    await Task.Delay(period);
                }
            }, Tuple.Create(callback, state), CancellationToken.None,
               TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }
        /// <summary>
        /// Frees resources owned by the timer.
        /// </summary>
        /// <param name="disposing">Whether the timer is being disposed.</param>
        protected override void Dispose(bool disposing)
        {
            IsDisposed = true;
            if (disposing)
                Cancel();
            base.Dispose(disposing);
        }
    }
    /// <summary>
    /// Holds the user's login state, session ID, selected student and vehicle, parent record, error
    /// message, and observable collections of notifications, students and scans.
    /// </summary>
    public class User
    {
        public bool IsLoggedIn { get; set; }
        public string SessionId { get; set; }
        public string userid { get; set; }
        public Student SelectedStudent { get; set; }

        public ObservableCollection<PushNotification> Notifications { get; set; }
        public ObservableCollection<Student> Students { get; set; }
        public ObservableCollection<Scan> Scans { get; set; }
        public ObservableCollection<Grouping<string, Scan>> ScansGrouped { get; set; }
        public string SelectedVehicleId { get; set; }
        public ParentRecord ParentRecord { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Notifications, Students and Scans start empty so callers can add to them at once;
        /// ScansGrouped stays null until it is assigned.
        /// </summary>
        public User()
        {
            this.Notifications = new ObservableCollection<PushNotification>();
            this.Students = new ObservableCollection<Student>();
            this.Scans = new ObservableCollection<Scan>();
        }


        /// <summary>
        /// Matches on RecordId and returns null when no student matches.
        /// </summary>
        public Student StudentById(int Id) => Students.FirstOrDefault(s => s.RecordId.Equals(Id));

        /// <summary>
        /// Matches on StudentId, which ManageStudents fills from VisibleID, using ordinal Equals;
        /// returns null when no student matches.
        /// </summary>
        public Student StudentById(string Id) => Students.FirstOrDefault(s => s.StudentId.Equals(Id));
    }
}
