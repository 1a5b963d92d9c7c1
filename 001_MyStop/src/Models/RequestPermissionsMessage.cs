/*
 * Messenger message from CommunityToolkit.Mvvm that carries a single bool value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace MyStop.Models
{
    public class RequestPermissionsMessage : ValueChangedMessage<bool>
    {
        public RequestPermissionsMessage(bool value)
       : base(value)
        {

        }
    }
}
