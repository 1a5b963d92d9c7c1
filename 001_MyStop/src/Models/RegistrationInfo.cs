/*
 * Device registration payload: hub, ids, device type, school GUID and tags.
 */
using System.Collections.Generic;

namespace MyStop.Models
{
    public class RegistrationInfo
    {
        public string NotificationHub { get; set; } = string.Empty;
        public string RegistrationId { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceType { get; set; } = string.Empty;
        public string SchoolGUID { get; set; } = string.Empty;

        //new
        public List<string> Tags { get; set; }
    }
}
