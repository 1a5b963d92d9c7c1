/*
 * Property bags with no logic and no initial values: every string and list stays null until the
 * caller sets it, and each bool and DateTime keeps its type default.
 */
using System;
using System.Collections.Generic;

namespace MyStop.Models
{
    /// <summary>
    /// Bodies DataHelper posts to the MyStop service; the property names are the JSON the service
    /// reads.
    /// </summary>
    public class VehicleDataRequest
    {
        public string VehicleId { get; set; }
        /// <summary>
        /// Left unset this is DateTime.MinValue, which is what gets sent.
        /// </summary>
        public DateTime RequestTime { get; set; }
        public string UserName { get; set; }
        public string UserGuid { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// False unless set, as are the other flags here.
        /// </summary>
        public bool NeedAuthentication { get; set; }
        public string SchoolGuid { get; set; }
        public string DeviceId { get; set; }
        public bool NeedRouteData { get; set; }
        public string CurrentVehicleNumber { get; set; }
        public string RouteNumber { get; set; }
    }

    public class ScanDataRequest
    {
        /// <summary>
        /// Null unless set; nothing here creates an empty list, unlike StudentRecord's own
        /// collections.
        /// </summary>
        public List<StudentRecord> StuRecordList { get; set; }
        public string UserGuid { get; set; }
        public string Password { get; set; }
        public bool NeedAuthentication { get; set; }
        public string SchoolGuid { get; set; }
        public string DeviceId { get; set; }
    }

    public class NotificationRequest
    {
        public string DeviceId { get; set; }
        public string UserGuid { get; set; }
        public string Password { get; set; }
        public bool NeedAuthentication { get; set; }
        public string SchoolGuid { get; set; }
    }

    public class ChangePasswordRequest
    {
        public string DeviceId { get; set; }
        /// <summary>
        /// This request and UpdateEmailRequest name the login LoginGUID while the others use
        /// UserGuid; since the names are the keys the service reads, neither spelling can be
        /// changed on its own.
        /// </summary>
        public string LoginGUID { get; set; }
        public string UserName { get; set; }
        public string NewPassword { get; set; }
    }

    public class UpdateEmailRequest
    {
        public string Email { get; set; }
        public string LoginGUID { get; set; }
    }

    public class ForgotPasswordRequest
    {
        public string DeviceId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
    }

    public class ForgotUsernameRequest
    {
        public string DeviceId { get; set; }
        public string Email { get; set; }
    }
}
