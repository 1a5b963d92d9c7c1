// Stand-in for Microsoft.Maui.Controls.Maps (not served here). It draws nothing: the Map keeps its
// pins, its map elements and the region it was moved to, so the phone stand-in can print them.
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Maps.Handlers;
using Map = Microsoft.Maui.Controls.Maps.Map;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui/maps", "Microsoft.Maui.Controls.Maps")]

namespace Microsoft.Maui.Maps
{
    public readonly struct Distance
    {
        Distance(double meters) => Meters = meters;

        public double Meters { get; }

        public static Distance FromMeters(double meters) => new(meters);
    }

    public sealed class MapSpan
    {
        MapSpan(Location center, Distance radius)
        {
            Center = center;
            Radius = radius;
        }

        public Location Center { get; }

        public Distance Radius { get; }

        public static MapSpan FromCenterAndRadius(Location center, Distance radius) => new(center, radius);
    }
}

namespace Microsoft.Maui.Maps.Handlers
{
    /// <summary>The handler type maps are registered with; there is no platform map to create.</summary>
    public class MapHandler : ViewHandler<Map, object>
    {
        public static readonly IPropertyMapper<Map, MapHandler> Mapper = new PropertyMapper<Map, MapHandler>(ViewMapper);

        public MapHandler() : base(Mapper)
        {
        }

        protected override object CreatePlatformView() => new();
    }
}

namespace Microsoft.Maui.Controls.Maps
{
    public class Map : View
    {
        public static readonly BindableProperty VisibleRegionProperty =
            BindableProperty.Create(nameof(VisibleRegion), typeof(MapSpan), typeof(Map));

        public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();

        public IList<MapElement> MapElements { get; } = new ObservableCollection<MapElement>();

        public MapSpan? VisibleRegion
        {
            get => (MapSpan?)GetValue(VisibleRegionProperty);
            private set => SetValue(VisibleRegionProperty, value);
        }

        /// <summary>
        /// Sets VisibleRegion at once; in MAUI the call goes to the handler, and VisibleRegion
        /// changes only when the platform map reports the region it moved to.
        /// </summary>
        public void MoveToRegion(MapSpan mapSpan) => VisibleRegion = mapSpan;
    }

    public class Pin : Element
    {
        public string Label { get; set; } = string.Empty;

        public string Address { get; set; } = string.Empty;

        public Location Location { get; set; }

        public event EventHandler<EventArgs>? InfoWindowClicked;

        /// <summary>
        /// Raises the event with plain EventArgs and returns whether any handler is attached; MAUI
        /// passes PinClickedEventArgs and returns its HideInfoWindow.
        /// </summary>
        public bool SendInfoWindowClick()
        {
            InfoWindowClicked?.Invoke(this, EventArgs.Empty);
            return InfoWindowClicked != null;
        }
    }

    public class MapElement : Element
    {
        public Color StrokeColor { get; set; } = Colors.Black;

        public float StrokeWidth { get; set; } = 5;
    }

    public class Polyline : MapElement
    {
        public IList<Location> Geopath { get; } = new List<Location>();
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiMaps(this MauiAppBuilder builder) =>
            builder.ConfigureMauiHandlers(handlers => handlers.AddHandler<Map, MapHandler>());
    }
}
