/*
 * District settings that arrive as strings, plus two computed route-shift times. Flags are text,
 * and PushNotification treats a feature as on only when its flag is exactly "1". Any other value,
 * including the empty default, counts as off. The two DT properties parse the shift start and end
 * text and fall back to the current time, so they never return null even though they are declared
 * nullable.
 */
namespace MyStop.Models
{
    public class Preferences

    {
        /// <summary>
        /// Each setting defaults to an empty string rather than null, so string comparisons against
        /// "1" are safe even before the server fills it in.
        /// </summary>
        public string MSNotRunningMsg { get; set; } = string.Empty;
        public string MSBusLocation { get; set; } = string.Empty;
        public string MSShowMap { get; set; } = string.Empty;
        public string MSSchedArrTime { get; set; } = string.Empty;
        public string MSEstOnTimeStatus { get; set; } = string.Empty;
        public string MSContactPhoneNum { get; set; } = string.Empty;
        public string MSStudentTracking { get; set; } = string.Empty;
        public string MSStuScanFieldDisplay { get; set; } = string.Empty;
        public string MSRptOffPathConfig { get; set; } = string.Empty;
        public string MSRouteMatchBuffer { get; set; } = string.Empty;
        public string MSRouteShiftHours { get; set; } = string.Empty;
        public string MSRouteShiftMinutes { get; set; } = string.Empty;
        public string MSRouteShiftStart { get; set; } = string.Empty;
        public string MSRoutesEnabled { get; set; } = string.Empty;
        public string MSRouteShiftEnd { get; set; } = string.Empty;
        public string MSEnabled { get; set; } = string.Empty;
        public string MSBusLeaveLate { get; set; } = string.Empty;
        public string MSStudentTrackingScans { get; set; } = string.Empty;
        public string MSEnablePushNotifications { get; set; } = string.Empty;
        public string ServiceVersion { get; set; } = string.Empty;
        public string MSSchoolRegId { get; set; } = string.Empty;
        public string MSTimeZoneShiftHours { get; set; } = string.Empty;
        public string MSDistContactNumber { get; set; } = string.Empty;
        public string MSDistEmail { get; set; } = string.Empty;
        public string MSIsPasswordRetrievalEnabled { get; set; } = string.Empty;
        public string ElinkMinimumPswdLength { get; set; } = string.Empty;
        public string ElinkMinimumPswdSpecial { get; set; } = string.Empty;
       
       
        // Return a valid DateTime object; use DateTime.Now as the default
        public DateTime? MSRouteShiftStartDT
        {
            get
            {
                // A null value passes the empty-string check, but TryParse then fails, so it still
                // falls back. A time-only value such as "07:30" parses to today's date at 07:30.
                if (MSRouteShiftStart != string.Empty && DateTime.TryParse(MSRouteShiftStart, out DateTime parsedDate))
                {
                    return parsedDate;
                }
                // Because the fallback is DateTime.Now, a missing or unparseable value gives a
                // different result on every read.
                return DateTime.Now;
            }
        }

        // Return a valid DateTime object; use DateTime.Now as the default
        public DateTime? MSRouteShiftEndDT
        {
            get
            {
                if (MSRouteShiftEnd != string.Empty && DateTime.TryParse(MSRouteShiftEnd, out DateTime parsedDate))
                {
                    return parsedDate;
                }
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Plain ints that default to 0 until they are set. Nothing in this class derives them from
        /// the string fields.
        /// </summary>
        public int CurrentServerHour { get; set; }
        public int CurrentServerMinute { get; set; }
    }
}
