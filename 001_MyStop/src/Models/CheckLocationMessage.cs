using CommunityToolkit.Mvvm.Messaging.Messages;

namespace MyStop.Models
{
    /// <summary>
    /// Messenger payload asking the district picker to read the location again.
    /// </summary>
    public class CheckLocationMessage : ValueChangedMessage<bool>
    {
        public CheckLocationMessage(bool value)
       : base(value)
        {

        }
    }
}
