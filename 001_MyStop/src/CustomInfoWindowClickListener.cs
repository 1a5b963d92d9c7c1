/*
 * Passes Google Maps info window taps on Android to the matching map pin, found by marker Id in
 * the handler's Markers pairs.
 */
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Java.Lang;
using Object = Java.Lang.Object;

namespace MyStop;

internal class CustomInfoWindowClickListener : Object, GoogleMap.IOnInfoWindowClickListener
{
    private readonly CustomMapHandler _mapHandler;

    public CustomInfoWindowClickListener(CustomMapHandler mapHandler)
    {
        _mapHandler = mapHandler;
    }

    public void OnInfoWindowClick(Marker marker)
    {
        _mapHandler.Markers.FirstOrDefault(x => x.Item2.Id == marker.Id).Item1?.SendInfoWindowClick();
    }
}
