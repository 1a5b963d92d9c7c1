using CommunityToolkit.Mvvm.Messaging.Messages;

namespace MyStop.Helpers
{
    /// <summary>
    /// Messages sent through WeakReferenceMessenger between the app and its pages.
    /// </summary>
    public static class MessagingHelper
    {
        public class AppResumed(string value) : ValueChangedMessage<string>(value);

        public class DisplayLoginLockedMessage(string value) : ValueChangedMessage<string>(value);

        public class DoneGettingDistricts(string value) : ValueChangedMessage<string>(value);

        public class ErrorSaving(string value) : ValueChangedMessage<string>(value);
    }
}
