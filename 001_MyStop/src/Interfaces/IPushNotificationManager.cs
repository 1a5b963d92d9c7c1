/*
 * Declares one call that registers for notifications under a caller-supplied tag.
 */
namespace MyStop.Interfaces
{
    public interface IPushNotificationManager
    {
        void RegisterForNotifications(string tag);
    }
}
