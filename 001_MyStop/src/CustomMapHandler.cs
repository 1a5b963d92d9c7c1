using Microsoft.Maui.Maps.Handlers;
#if ANDROID
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Maps;
using Microsoft.Maui.Platform;
using MyStop.Views;
#endif

namespace MyStop
{
    /// <summary>
    /// Draws every Map. On Android it adds each pin as a marker with the pin's own image and hands
    /// info window taps back to the pin through CustomInfoWindowClickListener.
    /// </summary>
    public partial class CustomMapHandler : MapHandler
    {
#if ANDROID
        public static readonly IPropertyMapper<IMap, IMapHandler> CustomMapper =
            new PropertyMapper<IMap, IMapHandler>(Mapper) { [nameof(IMap.Pins)] = MapPins };

        public CustomMapHandler() : base(CustomMapper, CommandMapper)
        {
        }

        public List<(IMapPin Pin, Marker Marker)> Markers { get; } = new();

        GoogleMap? googleMap;

        protected override void ConnectHandler(MapView platformView)
        {
            base.ConnectHandler(platformView);
            platformView.GetMapAsync(new MapReady(this));
        }

        static new void MapPins(IMapHandler handler, IMap map)
        {
            if (handler is CustomMapHandler custom && custom.googleMap != null)
            {
                custom.AddPins(map.Pins);
            }
        }

        void AddPins(IEnumerable<IMapPin> pins)
        {
            foreach (var (_, marker) in Markers)
            {
                marker.Remove();
            }
            Markers.Clear();

            foreach (var pin in pins)
            {
                var options = new MarkerOptions()
                    .SetTitle(pin.Label)
                    .SetSnippet(pin.Address)
                    .SetPosition(new LatLng(pin.Location.Latitude, pin.Location.Longitude));
                if (pin is CustomMapPin { ImageSource: FileImageSource file })
                {
                    var id = MauiContext!.Context!.GetDrawableId(file.File);
                    if (id != 0)
                    {
                        options.SetIcon(BitmapDescriptorFactory.FromResource(id));
                    }
                }
                var marker = googleMap!.AddMarker(options);
                if (marker != null)
                {
                    Markers.Add((pin, marker));
                }
            }
        }

        sealed class MapReady(CustomMapHandler handler) : Java.Lang.Object, IOnMapReadyCallback
        {
            public void OnMapReady(GoogleMap map)
            {
                handler.googleMap = map;
                map.SetOnInfoWindowClickListener(new CustomInfoWindowClickListener(handler));
                handler.AddPins(handler.VirtualView.Pins);
            }
        }
#endif
    }
}
