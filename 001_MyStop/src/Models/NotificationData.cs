/*
 * A device's on/off setting for one notification type, with codes matching the enum values.
 */
namespace MyStop.Models {
    public class NotificationData {
        public enum NotificationType {
            StudentScan = 1,
            BusDelayed = 3
        }

        public string DeviceId { get; set; }
        public int NotificationTypeCode { get; set; } // 1 = student scan, 3 = bus is delayed
        public bool IsNotificationEnabled { get; set; }
    }
}
