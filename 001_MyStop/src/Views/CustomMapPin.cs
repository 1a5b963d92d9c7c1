using Microsoft.Maui.Controls.Maps;

namespace MyStop.Views
{
    /// <summary>
    /// A map pin drawn with its own image.
    /// </summary>
    public class CustomMapPin : Pin
    {
        public ImageSource ImageSource { get; set; }
    }
}
