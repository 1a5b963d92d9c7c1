using Microsoft.Maui.Maps.Handlers;

namespace MyStop
{
    /// <summary>
    /// Draws every Map. On Android it adds each pin as a marker with the pin's own image and hands
    /// info window taps back to the pin through CustomInfoWindowClickListener.
    /// </summary>
    public partial class CustomMapHandler : MapHandler
    {
    }
}
