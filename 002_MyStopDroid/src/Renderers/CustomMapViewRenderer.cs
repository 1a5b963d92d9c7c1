/*
 * Renders a Xamarin.Forms CustomMapView as a native Android MapView that shows the selected
 * student's bus stop, the matched route's map lines, the live bus marker and two info text lines
 * with arrival details. OnElementChanged subscribes to the "onmapchange" and "onvehicledatachange"
 * messages and creates the map. Once GetMapAsync delivers the GoogleMap, HydrateRouteData draws
 * the route, marks the stop segment through FindClosestRouteLineForBusStop and calls
 * HydrateVehicleData. That method passes the bus reading to ShowVehicle, then to ProcessETA or
 * ProcessETA_GTV10151271 depending on a Versioning check. Those methods rank map lines by distance
 * and heading and add up segment time offsets to the stop. State is shared across calls through
 * fields such as _routeData, _stopLocationLine, _lastBusData, the two-slot _recentBusData cache
 * and isVehicleHeadingToStop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.OS;
using Android.Views;
using MyStop.Models;
using MyStop.Droid.Renderers;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;
using Point = Xamarin.Forms.Point;
using MyStop.Views;
using MyStop.Helpers;

namespace MyStop.Droid.Renderers
{
    public class CustomMapViewRenderer : ViewRenderer<CustomMapView, MapView>
    {
        #region Class Fields & Properties
        /// <summary>
        /// Element cast to CustomMapView; null while no element is attached or when the element is
        /// another type, which is why most entry points check it first.
        /// </summary>
        private CustomMapView CustomMapView => Element as CustomMapView;

        /// <summary>
        /// Stays true until the first active bus reading reaches ShowVehicle; only that first
        /// camera move applies defaultZoomLevel when following the bus, and later moves keep the
        /// user's zoom.
        /// </summary>
        private bool _firstRequest = true;
        /// <summary>
        /// Matched route of the selected student. Several methods replace its MapLines list with a
        /// copy sorted by Sequence, Distance or DistanceToStop, so the list order at any moment
        /// depends on which method ran last.
        /// </summary>
        RouteData _routeData;
        /// <summary>
        /// Stop coordinate. It is first taken from the route nearest in start time and then
        /// replaced by the matched route's stop when a matched route exists.
        /// </summary>
        LatLng _stopLocation;
        /// <summary>
        /// FindClosestRouteLineForBusStop looks for this route detail ID; when it is 0 it uses
        /// _dropOffrouteDetailID instead.
        /// </summary>
        int _pickupRouteDetailID;
        int _dropOffrouteDetailID;
        /// <summary>
        /// Cached text for the two info lines and the header. OnElementPropertyChanged writes these
        /// back into the element, so the renderer's values win over values set elsewhere.
        /// </summary>
        string _line1 = "";
        string _line2 = "";
        string _headerRow = "";
        /// <summary>
        /// When false, route polylines are styled but never added to the map.
        /// </summary>
        bool _showRouteLines;

        bool _debug;

        /// <summary>
        /// The map line flagged IsStopSegment. Both ETA methods compare the bus line's Sequence
        /// against this line's Sequence to tell whether the bus has passed the stop.
        /// </summary>
        MapLine _stopLocationLine;
        PolylineOptions _lineDebugClosestSegment;
        PolylineOptions _lineDebugPartialClosestSegment;
        PolylineOptions _lineDebugStopSegment;
        PolylineOptions _lineDebugPartialStopSegment;

        /// <summary>
        /// Last bus reading given to ShowVehicle without the cache flag; the ETA methods read
        /// position, heading and server time from it and return early while it is null.
        /// </summary>
        BusData _lastBusData;
        /// <summary>
        /// Distance threshold from ProximityBusSegment, compared with
        /// MapHelper.DistanceBetweenPoints results to decide whether the bus is running on a route
        /// line.
        /// </summary>
        double _proximityRouteSegment;
        /// <summary>
        /// Display flags read from the parent's preferences in HydrateRouteData; each is true only
        /// for the preference value "1".
        /// </summary>
        bool _UIVehNotRunningMsg;
        bool _UISchedArrivalTime;
        bool _UIEstOnTimeStatus;
        bool _UIBusLocation;
        /// <summary>
        /// Zoom used for stop and bus camera moves. Map_CameraChange overwrites it with the user's
        /// zoom, so it changes during a session.
        /// </summary>
        float defaultZoomLevel = 16;
        /// <summary>
        /// Zoom threshold for Map_CameraChange: a user zoom below it is not kept, and a zoom equal
        /// to it is ignored.
        /// </summary>
        float deviceLocationZoomLevel = 13;

        BusData _busData;

        /// <summary>
        /// Geometry helper for point-to-segment distances, headings, angle normalization and time
        /// formatting.
        /// </summary>
        MapHelper mapHelper = new MapHelper();
        /// <summary>
        /// Route polylines currently on the map; they are removed and the list is cleared before
        /// each redraw or device-location fallback.
        /// </summary>
        List<Polyline> polyList = new List<Polyline>();

        /// <summary>
        /// Pin holding the latest active bus position; it is published through SelectedPin and
        /// written back by OnElementPropertyChanged.
        /// </summary>
        CustomPin _customPin;
        MarkerOptions markerWithIcon;
        /// <summary>
        /// Native markers for the bus and the stop; each is removed and re-added rather than moved
        /// when its position changes.
        /// </summary>
        Marker marker;
        Marker stopMarker;
        float sessionZoomLevel;
        private BusData _BusData;
        private MapView mapView;
        /// <summary>
        /// Null until the map-ready callback supplies the map; every camera, marker and polyline
        /// call checks it first.
        /// </summary>
        GoogleMap _googleMap;

        /// <summary>
        /// True while a GetMapAsync request is pending, so a second SetUpMapIfNeeded call does not
        /// start another request.
        /// </summary>
        private bool _gettingMap;
        /// <summary>
        /// Two-slot bus reading cache: slot 0 holds the older reading and slot 1 the newer one.
        /// ProcessETA_GTV10151271 needs both slots filled.
        /// </summary>
        private BusData[] _recentBusData;

        /// <summary>
        /// Set by ProcessETA_GTV10151271 when the bus line's sequence moves past the stop line;
        /// that method is the only place that assigns it.
        /// </summary>
        bool busReachedStop = false;
        /// <summary>
        /// Reset to false by each message handler and by the map-ready callback. Its meaning
        /// differs between the two ETA methods (see there).
        /// </summary>
        bool isVehicleHeadingToStop = false;

        /// <summary>
        /// Mirrors the IsActive flag of the latest matched bus data; ShowVehicle clears it after it
        /// re-shows the cached reading once.
        /// </summary>
        bool canUseCached;


        #endregion

        #region Constructor
        /// <summary>
        /// The Android context is passed to the base renderer and later used to construct the
        /// native MapView.
        /// </summary>
        public CustomMapViewRenderer(Context context) : base(context)
        {
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Subscribes to the refresh messages, prepares the native MapView through its lifecycle
        /// calls and sets it as the native control. The map itself arrives later through
        /// mapReadyCallback_MapReady.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<CustomMapView> e)
        {
            try
            {
                
                base.OnElementChanged(e);
                
                // A full refresh: clears the heading flag and redraws the route, stop and bus, but
                // only once a parent record is loaded.
                MessagingCenter.Subscribe<CustomMapView>(this, "onmapchange", (sender) =>
                {
                    isVehicleHeadingToStop = false;
                    if (CustomMapView != null && App.user.ParentRecord != null)
                    {
                        
                        HydrateRouteData();
                        
                    }
                });

                // A vehicle-only refresh: keeps the drawn route and stop and only updates the bus
                // marker and text lines.
                MessagingCenter.Subscribe<CustomMapView>(this, "onvehicledatachange", (sender) =>
                {
                    isVehicleHeadingToStop = false;
                    if (CustomMapView != null && App.user.ParentRecord != null)
                    {

                        HydrateVehicleData();

                    }
                });
                
                // Runs before the map exists, so _googleMap is still null here and only the empty
                // marker and polyline cleanup happens; no camera move is made.
                ShowDeviceLocation();

                mapView = new MapView(Context);

                // An empty bundle is passed, so the MapView starts with no saved instance state.
                Bundle mapViewSavedInstanceState = new Bundle();


                if (mapView != null)
                {
                    // MapView needs OnCreate before it can be used; MapsInitializer then prepares
                    // the maps library for the camera and bitmap factories used later.
                    mapView.OnCreate(mapViewSavedInstanceState);

                    MapsInitializer.Initialize(Context);

                    SetUpMapIfNeeded();

                    // The second SetUpMapIfNeeded call after OnResume returns at once when a
                    // request is already pending or the map is already set.
                    mapView.OnResume();

                    SetUpMapIfNeeded();
                    // A MapView that already has a parent cannot be added to another view, so it
                    // is detached before SetNativeControl.
                    var incorrectParent = (ViewGroup)mapView.Parent;

                    if (incorrectParent != null)
                    {
                        incorrectParent.RemoveView(mapView);
                    }

                    SetNativeControl(mapView);
                }
            }
            catch (Exception exception)
            {

            }
        }



        /// <summary>
        /// Starts one asynchronous map request. The guard makes repeated calls harmless, and the
        /// flag is set before GetMapAsync so a call made before the callback also returns early.
        /// </summary>
        private void SetUpMapIfNeeded()
        {
            #region How to use?
            //Android requires to call this method after OnResume(), Otherwise we cant manipulate the map asynchrously with GetMapAsync()
            #endregion
            if (_googleMap != null || _gettingMap)   //Map is already instatiated and is now ready to be used!
            {
                return;
            }

            // The callback object raises MapReady when the map is available;
            // mapReadyCallback_MapReady reads the map from its Map property.
            var mapReady = new GoogleMapOnReady();
            mapReady.MapReady += mapReadyCallback_MapReady;
            _gettingMap = true;
            mapView.GetMapAsync(mapReady);
        }

        /// <summary>
        /// Completes map setup: stores the map, fixes its type and gestures, tracks camera changes
        /// and draws the route for the selected student. If Map comes back null, _googleMap stays
        /// null and a later SetUpMapIfNeeded can request it again.
        /// </summary>
        private void mapReadyCallback_MapReady(object sender, EventArgs e)
        {
            // Cleared first so that SetUpMapIfNeeded can retry if the map turns out to be null.
            _gettingMap = false;

            if ((GoogleMapOnReady)sender != null)
            {
                _googleMap = ((GoogleMapOnReady)sender).Map;
            }

            if (_googleMap != null)
            {
                //Setupmap
                _googleMap.MapType = (GoogleMap.MapTypeNormal);
                // Rotation is disabled so the map stays north-up; the bus icons chosen by
                // InvokeMarkerIcon assume this when they show the heading.
                _googleMap.UiSettings.RotateGesturesEnabled = false;
                _googleMap.UiSettings.MapToolbarEnabled = false;
                // Keeps defaultZoomLevel in step with the user's zoom through Map_CameraChange.
                _googleMap.CameraChange += Map_CameraChange;


                    // Same work as the "onmapchange" handler. Here it runs because that message
                    // may have arrived before the map existed and drawn nothing.
                    isVehicleHeadingToStop = false;
                    if (CustomMapView != null && App.user.ParentRecord != null)
                    {
                        HydrateRouteData();

                    }

            }
        }
        #endregion

        #region Private Methods        
        /// <summary>
        /// Records the user's zoom so later camera moves reuse it. Examples: zoom 17 sets
        /// defaultZoomLevel to 17; zoom 10 (below 13) is replaced by the current defaultZoomLevel,
        /// so the level does not change; zoom exactly 13 or 0 is ignored.
        /// </summary>
        void Map_CameraChange(object sender, GoogleMap.CameraChangeEventArgs e)
        {
            sessionZoomLevel = e.Position.Zoom;
            
            if (sessionZoomLevel != 0 && sessionZoomLevel != deviceLocationZoomLevel)
            {
                if (sessionZoomLevel < deviceLocationZoomLevel)
                {
                    sessionZoomLevel = defaultZoomLevel;
                }

                defaultZoomLevel = sessionZoomLevel;
            }
        }

        /// <summary>
        /// Whenever one of the four bound properties changes on the element, it is overwritten with
        /// the renderer's cached value, so the element always shows what the renderer last
        /// computed.
        /// </summary>
        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                
                base.OnElementPropertyChanged(sender, e);

                // The element can be detached while a change is still being delivered; nothing is
                // written back in that case.
                if (Element == null)
                {
                    return;
                }

                if (e.PropertyName == "InfoTextLine1")
                {
                    Element.InfoTextLine1 = _line1;
                }

                if (e.PropertyName == "InfoTextLine2")
                {
                    Element.InfoTextLine2 = _line2; ;
                }

                if (e.PropertyName == "HeaderRow")
                {
                    Element.HeaderRow = _headerRow;
                }

                if (e.PropertyName == "SelectedPin")
                {
                    Element.SelectedPin = _customPin;
                }
            }
            catch (Exception exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds the whole map for the selected student: it validates the student, clears old
        /// overlays, centers on the stop, loads display flags, draws route lines and the stop
        /// marker, marks the stop segment, seeds the bus cache and finishes with
        /// HydrateVehicleData.
        /// </summary>
        void HydrateRouteData()
        {
            try
            {

                if (CustomMapView == null)
                {
                    return;
                }

                // The header always shows the student's name. Without a selected student the lines
                // show a notice and the camera falls back to the stop or another location.
                if (App.CurrentApp.CurrentSelectedStudent != null)
                {
                    _headerRow = App.CurrentApp.CurrentSelectedStudent.FullName;
                    CustomMapView.HeaderRow = App.CurrentApp.CurrentSelectedStudent.FullName;
                }
                else
                {
                    _headerRow = "No student found";
                    CustomMapView.HeaderRow = "No student found";
                    _line1 = "";
                    _line1 = _headerRow;
                    CustomMapView.InfoTextLine1 = _line1;
                    _line2 = "";
                    CustomMapView.InfoTextLine2 = _line2;
                    ShowDeviceLocation();
                    return;
                }

                // A parent with an empty student list gets a notice instead of a route.
                if (App.user.ParentRecord != null && App.user.ParentRecord.Students.Any() == false)
                {
                    _line1 = "";
                    _line1 = "No students were found for the logged in account.";
                    CustomMapView.InfoTextLine1 = _line1;
                    _line2 = "";
                    CustomMapView.InfoTextLine2 = _line2;
                    ShowDeviceLocation();
                    return;
                }


                //clear previous stop and bus markers
                if (stopMarker != null)
                {
                    // Marker references are not set to null here; new markers are added later in
                    // this method or in ShowVehicle.
                    stopMarker.Remove();
                }

                if (marker != null)
                {
                    marker.Remove();
                }

                //clear previous polylines
                foreach (var poly in polyList)
                {
                    poly.Remove();
                }

                if (polyList != null)
                {
                    polyList.Clear();
                }


                if (App.user.ParentRecord != null)
                {
                    // CurrentSelectedStudent is known to be non-null here because the null case
                    // returned above.
                    var student = App.user.ParentRecord.Students.FirstOrDefault(i => i.RecordID == App.CurrentApp.CurrentSelectedStudent.RecordId);

                    if (student != null)
                    {
                        var retval = student.MatchedRoute;

                        // Today's date combined with the server's current hour and minute, with
                        // seconds set to zero; route start times are compared against this value.
                        var rNow = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, App.user.ParentRecord.Preferences.CurrentServerHour, App.user.ParentRecord.Preferences.CurrentServerMinute, 0); ;

                        var nearestRouteInTime = new StudentRoute();

                        //get nearest route based on switched time
                        if (student.Routes != null && student.Routes.Count > 0)
                        {
                            // Picks the route whose start time is closest to rNow in either
                            // direction. Example: starts 07:00 and 15:00 with rNow 08:30 give
                            // differences of 1.5 h and 6.5 h, so the 07:00 route wins. A missing
                            // start time counts as DateTime.MinValue and sorts last, and ties keep
                            // list order.
                            nearestRouteInTime = student.Routes.Select(q => new { q, diff = Math.Abs(q.RouteStartTime.GetValueOrDefault().Subtract(rNow).Ticks) }).OrderBy(e => e.diff).Select(e => e.q).First();
                        }

                        // With no routes, nearestRouteInTime is a new StudentRoute, so its default
                        // coordinates are used until a matched route replaces them.
                        _stopLocation = new LatLng(nearestRouteInTime.BusStopLatitude, nearestRouteInTime.BusStopLongitude);

                        if (_googleMap != null && _stopLocation != null)
                        {
                            _googleMap.MoveCamera(CameraUpdateFactory.NewLatLngZoom(_stopLocation, defaultZoomLevel));
                        }
                        // Read on every route refresh so that a changed preference takes effect at
                        // the next redraw.
                        _proximityRouteSegment = App.user.ParentRecord.ProximityBusSegment;

                        var preferences = App.user.ParentRecord.Preferences;

                        var val = preferences.MSRoutesEnabled;
                        // Each display flag is switched on by "1" and off by any other value. A
                        // flag set by an earlier student stays set if the new preference is empty.
                        if (!string.IsNullOrEmpty(val))
                        {
                            try
                            {
                                _showRouteLines = val == "1";
                            }
                            catch (Exception e)
                            {
                                _showRouteLines = false;
                            }
                        }

                        val = preferences.MSNotRunningMsg;
                        if (!string.IsNullOrEmpty(val))
                        {
                            try
                            {
                                _UIVehNotRunningMsg = val == "1";
                            }
                            catch (Exception e)
                            {
                                _UIVehNotRunningMsg = false;
                            }
                        }

                        val = preferences.MSBusLocation;
                        if (!string.IsNullOrEmpty(val))
                        {
                            try
                            {
                                _UIBusLocation = val == "1";
                            }
                            catch (Exception e)
                            {
                                _UIBusLocation = false;
                            }
                        }

                        val = preferences.MSShowMap;

                        val = preferences.MSSchedArrTime;
                        if (!string.IsNullOrEmpty(val))
                        {
                            try
                            {
                                _UISchedArrivalTime = val == "1";
                            }
                            catch (Exception e)
                            {
                                _UISchedArrivalTime = false;
                            }
                        }

                        val = preferences.MSEstOnTimeStatus;
                        if (!string.IsNullOrEmpty(val))
                        {
                            try
                            {
                                _UIEstOnTimeStatus = val == "1";
                            }
                            catch (Exception e)
                            {
                                _UIEstOnTimeStatus = false;
                            }
                        }

                        // A matched route with a Route is needed to draw lines; otherwise the else
                        // branch shows "No active routes found".
                        if (retval != null && retval.Route != null)
                        {
                            _routeData = retval;

                            // The matched route's stop replaces the time-based stop location and
                            // is used for the stop marker and the stop segment search.
                            _stopLocation = new LatLng(retval.StopLatitude, retval.StopLongitude);
                            _pickupRouteDetailID = retval.PickupRouteDetailID;
                            _dropOffrouteDetailID = retval.DropOffrouteDetailID;

                            int maplineSeq = 0;
                            // Only the first line is checked. If its Sequence is 0, all lines are
                            // renumbered 1..n in list order (three unnumbered lines become 1, 2,
                            // 3). An empty MapLines list throws here and lands in the catch below.
                            var setSequence = retval.MapLines[0].Sequence == 0;

                            for (int x = 0; x < retval.MapLines.Count; x++)
                            {
                                var maprecord = retval.MapLines[x];

                                if(setSequence)
                                {
                                    maplineSeq = maplineSeq + 1;
                                    maprecord.Sequence = maplineSeq;
                                }
                                

                                //create poly line locations on map
                                PolylineOptions polylineOptions = new PolylineOptions();

                                // InvokeWidth changes the same options object, so the color calls
                                // below build on it.
                                polylineOptions.InvokeWidth(10);

                                // Line color depends on CalculatedType: "S" and "A" get their own
                                // colors and any other value gets the default. Each uses alpha 100
                                // of 255, so the lines are semi-transparent.
                                switch (maprecord.CalculatedType)
                                {
                                    case "S":
                                        polylineOptions = polylineOptions.InvokeColor(Color.Argb(100, 135, 206, 250));
                                        break;
                                    case "A":
                                        polylineOptions = polylineOptions.InvokeColor(Color.Argb(100, 238, 130, 238));
                                        break;
                                    default:
                                        polylineOptions = polylineOptions.InvokeColor(Color.Argb(100, 50, 255, 50));
                                        break;
                                }

                                // Each map line becomes its own two-point polyline from
                                // (Latitude1, Longitude1) to (Latitude2, Longitude2) and is kept
                                // in polyList so the next redraw can remove it.
                                if (_showRouteLines && _googleMap != null && maprecord != null)
                                {
                                    var polyline = _googleMap.AddPolyline(polylineOptions.Add(new LatLng[] { new LatLng(maprecord.Latitude1, maprecord.Longitude1), new LatLng(maprecord.Latitude2, maprecord.Longitude2) }));
                                    polyList.Add(polyline);
                                }



                                // The stop marker is placed once, on the last loop pass, so a
                                // route with no lines gets no stop marker.
                                if (x == retval.MapLines.Count - 1)
                                {
                                    var markerToStop = new MarkerOptions().SetPosition(_stopLocation);

                                    if (_googleMap != null)
                                    {
                                        if (stopMarker == null)
                                        {
                                            stopMarker = _googleMap.AddMarker(markerToStop);
                                        }
                                        else
                                        {
                                            stopMarker.Remove();
                                            stopMarker = _googleMap.AddMarker(markerToStop);
                                        }
                                    }
                                }
                            }

                            _line1 = "";
                            CustomMapView.InfoTextLine1 = "";

                            // Must run after the sequences are set and before HydrateVehicleData,
                            // because the ETA methods rely on _stopLocationLine and the
                            // IsStopSegment flags it sets.
                            FindClosestRouteLineForBusStop();

                            //hydrate recentBusData if exists
                            if (Versioning.IsNewerThan(Versioning.V10151271))
                            {

                                // The cache is rebuilt on each route refresh. It is seeded only
                                // when the app holds exactly two readings, taken in enumeration
                                // order (first into slot 0); any other count leaves it null for
                                // ShowVehicle to start.
                                _recentBusData = null;

                                if (App.CurrentApp.BusData != null && App.CurrentApp.BusData.Count == 2)
                                {

                                    int i = 0;
                                    _recentBusData = new BusData[2];
                                    foreach (BusData busData in App.CurrentApp.BusData)
                                    {
                                        _recentBusData[i] = busData;
                                        i = i + 1;

                                    }
                                }
                            }

                            if (CustomMapView != null)
                            {
                                HydrateVehicleData();
                            }
                        }
                        else
                        {

                            // No matched route: the info lines show a notice, the camera falls
                            // back and the page is told loading is finished.
                            _line1 = "";
                            _line1 = "No active routes found";
                            CustomMapView.InfoTextLine1 = _line1;
                            _line2 = "";
                            CustomMapView.InfoTextLine2 = _line2;
                            ShowDeviceLocation();
                            MessagingCenter.Send(new CustomMapPage(), "mapchangedone");

                        }
                    }
                }

            }
            catch (Exception exception)
            {
                // Any failure during the rebuild still sends "mapchangedone", so the page is not
                // left waiting.
                MessagingCenter.Send(new CustomMapPage(), "mapchangedone");
            }
        }



        void HydrateVehicleData()
        {
            try
            {
                // _routeData is set only by HydrateRouteData, so a vehicle refresh before any
                // route refresh only signals completion.
                if (CustomMapView == null || _routeData == null)
                {
                    //refresh waiting indicator signalling that we are done...
                    MessagingCenter.Send(new CustomMapPage(), "mapchangedone");
                    return;
                }

                var student = new StudentRecord();

                if (App.user.ParentRecord != null)
                {
                    // The student is looked up again so that MatchedBusData is read fresh on every
                    // vehicle message.
                    student = App.user.ParentRecord.Students.FirstOrDefault(i => i.RecordID == App.CurrentApp.CurrentSelectedStudent.RecordId);

                    if (student != null)
                    {
                        var retval = student.MatchedRoute;

                        // A student whose matched route has disappeared since the last route
                        // refresh is not processed further.
                        if (retval == null || retval.Route == null)
                        {
                            MessagingCenter.Send(new CustomMapPage(), "mapchangedone");
                            return;
                        }
                    }
                }

                //at this point busData should be hydrated...
                if (student == null || student.MatchedBusData == null)
                {
                    if (_UIVehNotRunningMsg)
                    {
                        _line1 = "";
                        
                            // A substitute is shown when the original route bus is set and differs
                            // from the selected vehicle. Example: selected "12", original "7"
                            // gives "Bus 12 (Sub for 7) is not active."
                            if (!string.IsNullOrWhiteSpace(_routeData.OrigBusBeforeOverRide_Route) && _routeData.OrigBusBeforeOverRide_Route != App.CurrentApp.CurrentSelectedVehicleId)
                            {
                                _line1 = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " (Sub for " + _routeData.OrigBusBeforeOverRide_Route + ") is not active.";
                            }
                            else
                            {
                                _line1 = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " is not active.";
                            }
                            
                        CustomMapView.InfoTextLine1 = _line1;
                    }
                    else
                    {
                        _line1 = "";
                        CustomMapView.InfoTextLine1 = _line1;
                    }

                    string val1 = "";

                    // The shifted scheduled time is used whenever its string is not exactly "", so
                    // a null shift string also takes this branch.
                    if (_UISchedArrivalTime)
                    {
                        if (_routeData.ScheduledBusStopTimeWithRouteShift != "")
                        {
                            val1 = "Estimated Time of Arrival: " + _routeData.ScheduledBusStopTimeWithRouteShift + " " + _routeData.ScheduledBusStopTimeWithRouteShiftReason + " (per schedule). ";
                        }
                        else
                        {
                            val1 = "Estimated Time of Arrival: " + _routeData.ScheduledBusStopTime + " (per schedule). ";
                        }
                    }

                    if (_UIEstOnTimeStatus)
                    {
                        val1 = val1 + "Your route is scheduled to run on-time.";
                    }

                    _line2 = "";
                    _line2 = val1;
                    CustomMapView.InfoTextLine2 = _line2;
                    //refresh waiting indicator signalling that we are done...
                    MessagingCenter.Send(new CustomMapPage(), "mapchangedone");
                }
                else
                {
                    // Bus data exists: the reading is stored and handed to ShowVehicle.
                    var busData = (student.MatchedBusData);

                    _busData = busData;

                    // canUseCached follows the reading's IsActive flag on the newer path.
                    if(Versioning.IsNewerThan(Versioning.V10151271))
                    {
                        if(_busData.IsActive)
                        {
                            canUseCached = true;
                        }
                        else
                        {
                            canUseCached = false;
                        }
                    }
                    
                        

                    if(Versioning.IsNewerThan(Versioning.V10151271))
                    {
                        // The ETA step runs only when ShowVehicle returns true, which happens for
                        // a non-null, active reading.
                        if (ShowVehicle(!_busData.IsActive && canUseCached, busData))
                        {
                            ProcessETA_GTV10151271();
                        }
                    }
                    else
                    {
                        if (ShowVehicle(false, busData))
                        {
                            ProcessETA();
                        }
                    }

                    MessagingCenter.Send(new CustomMapPage(), "mapchangedone");

                }
            }
            catch (Exception exception)
            {
                MessagingCenter.Send(new CustomMapPage(), "mapchangedone");
            }
        }



        void ProcessETA()
        {
            //determine if the bus is running on route line or if the bus has gone past the stop.
            //Determine the ETA of the closest map line to the stops closest map line.

            double subStopTime = 0;
            double subStopTimeTotal = 0;
            string eta_line = "";

            // _lastBusData is set by ShowVehicle; without it there is nothing to place on the
            // route.
            if (_lastBusData == null)
            {
                return;
            }

            var testLat = _lastBusData.Latitude;
            var testLng = _lastBusData.Longitude;
            var busHeading = _lastBusData.Heading;
            var busCurrentServerTime = _lastBusData.CurrentServerTime;

            // A server time that cannot be converted falls back to the device clock.
            DateTime testDateTime;
            try
            {
                testDateTime = Convert.ToDateTime(busCurrentServerTime);
            }
            catch (Exception e)
            {
                testDateTime = DateTime.Now;
            }


            //foreach map line get closest point to bus location
            for (int x = 0; x < _routeData.MapLines.Count; x++)
            {
                // Stores each line's distance to the bus and the closest point on that line, for
                // sorting and for the off-route check below.
                var busMapLine = _routeData.MapLines[x];

                var busLatLng = new Point();
                var A = new Point();
                var B = new Point();
                var closestPoint = new Point();

                busLatLng.X = testLng;
                busLatLng.Y = testLat;
                A.X = busMapLine.Longitude1;
                A.Y = busMapLine.Latitude1;
                B.X = busMapLine.Longitude2;
                B.Y = busMapLine.Latitude2;

                double distance = mapHelper.GetLatLongDistance(busLatLng, A, B, out closestPoint);

                _routeData.MapLines[x].Distance = distance;
                _routeData.MapLines[x].ClosestPoint = closestPoint;

            }

            // Sorts nearest first, so the heading search below tries lines in order of distance.
            _routeData.MapLines = _routeData.MapLines.OrderBy(i => i.Distance).ToList();

            var closestRouteLineToVehicle = new MapLine();

            //use the closest route line
            for (int x = 0; x < _routeData.MapLines.Count; x++)
            {
                // Takes the nearest line whose bearing is within 120 degrees of the bus heading.
                // Example: line bearing 90 and heading 200 differ by 110 and match; heading 250
                // differs by 160 and is skipped. If no line matches, the nearest line (index 0
                // after the sort) is used.
                double bearing = Math.Abs(mapHelper.HeadingBetween(_routeData.MapLines[x].Longitude1, _routeData.MapLines[x].Latitude1, _routeData.MapLines[x].Longitude2, _routeData.MapLines[x].Latitude2));
                _lastBusData.HeadingDegrees = mapHelper.NormalizeAngleDegrees(_lastBusData.HeadingDegrees);
                if (Math.Abs(bearing - _lastBusData.HeadingDegrees) < 120)
                {
                    closestRouteLineToVehicle = _routeData.MapLines[x];

                    break;
                }
                else
                {
                    if (x == _routeData.MapLines.Count - 1)
                    {
                        //assume we would start our search from the next (first for repeating route) route line
                        closestRouteLineToVehicle = _routeData.MapLines[0];
                        //heading to first
                        double headingBetween = mapHelper.HeadingBetween(_routeData.MapLines[0].Longitude1, _routeData.MapLines[0].Latitude1, _routeData.MapLines[0].Longitude2, _routeData.MapLines[0].Latitude2);

                        break;
                    }
                }

            }

            //determine if bus is heading toward stop
            if(!isVehicleHeadingToStop)
            {
                // The flag is also set when one of the pickup or drop-off IDs is 0 and the other
                // equals the route detail ID of the bus's line.
                if ((_routeData.PickupRouteDetailID == 0 && _routeData.DropOffrouteDetailID == closestRouteLineToVehicle.RouteDetailID) || (_routeData.DropOffrouteDetailID == 0 && _routeData.PickupRouteDetailID == closestRouteLineToVehicle.RouteDetailID))
                {
                    isVehicleHeadingToStop = true;
                }
            }
            

            // In this method a true flag leads to the "bus passed stop" text below, and a false
            // flag leads to the ETA sum.
            if (!isVehicleHeadingToStop)
            {
                // A bus line with a higher sequence than the stop line means the bus is beyond the
                // stop.
                if (closestRouteLineToVehicle.Sequence > _stopLocationLine.Sequence)
                {
                    isVehicleHeadingToStop = true;
                }
            }

            // Restores route order, because the ETA sum walks lines from the first sequence toward
            // the stop segment.
            _routeData.MapLines = _routeData.MapLines.OrderBy(i => i.Sequence).ToList();

            // Distance from the bus to its projection on the chosen line, used to judge whether
            // the bus is on the route.
            double distanceFromBusToStop = mapHelper.DistanceBetweenPoints(closestRouteLineToVehicle.ClosestPoint.Y, closestRouteLineToVehicle.ClosestPoint.X, _lastBusData.Latitude, _lastBusData.Longitude);

            //if vehicle is not running on this segment
            if ((distanceFromBusToStop > _proximityRouteSegment && closestRouteLineToVehicle.Sequence > 1) || (distanceFromBusToStop > 2 && closestRouteLineToVehicle.Sequence <= 1))
            {
                if (!isVehicleHeadingToStop)
                {
                    if (_UIVehNotRunningMsg)
                    {
                        _line1 = "";
                        if (!string.IsNullOrWhiteSpace(_routeData.OrigBusBeforeOverRide_Route) && _routeData.OrigBusBeforeOverRide_Route != App.CurrentApp.CurrentSelectedVehicleId)
                        {
                            _line1 = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " (Sub for " + _routeData.OrigBusBeforeOverRide_Route + ") is not running scheduled route.";
                        }
                        else
                        {
                            _line1 = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " is not running scheduled route.";
                        }
                        CustomMapView.InfoTextLine1 = _line1;
                    }
                    else
                    {
                        _line1 = "";
                        CustomMapView.InfoTextLine1 = _line1;
                    }

                    if (_UISchedArrivalTime)
                    {
                        if (_routeData.ScheduledBusStopTimeWithRouteShift != "")
                        {
                            eta_line = "Estimated Time of Arrival: " + _routeData.ScheduledBusStopTimeWithRouteShift + " (per schedule) " + _routeData.ScheduledBusStopTimeWithRouteShiftReason + ". ";
                        }
                        else
                        {
                            eta_line = "Estimated Time of Arrival: " + _routeData.ScheduledBusStopTime + " (per schedule). ";
                        }
                    }

                    if (_UIEstOnTimeStatus)
                    {
                        eta_line = eta_line + "Your route is scheduled to run on-time.";
                    }
                }
                
            }
            else
            {
                if (_line1.ToLower().Contains("not running scheduled route"))
                {
                    _line1 = "";
                    CustomMapView.InfoTextLine1 = _line1;
                }

                double finalTimeOffSet = 0;
                int i = 0;

                if (!isVehicleHeadingToStop)
                {
                    for (int x = 0; x < _routeData.MapLines.Count; x++)
                    {
                        finalTimeOffSet = finalTimeOffSet + _routeData.MapLines[x].TimeOffset;

                        if (_routeData.MapLines[x] == closestRouteLineToVehicle)
                        {
                            finalTimeOffSet = 0;
                            i = 0;
                            // Remaining share of the bus's line, from the bus's projection to the
                            // line's end point.
                            subStopTime = GetPartialTimeOfSegment(testLat, testLng, closestRouteLineToVehicle, true);
                            finalTimeOffSet = finalTimeOffSet + subStopTime;
                        }


                        //end
                        if (_routeData.MapLines[x].IsStopSegment)
                        {
                            break;
                        }

                        i++;
                    }

                    //at this point finaltimeoffset represents the weighted average of the route segments.  Now we need to find the stop's difference in time.
                    subStopTimeTotal = GetPartialTimeOfSegment(_stopLocation.Latitude, _stopLocation.Longitude, _stopLocationLine, false);
                    // Adds the share of the stop line from its start to the stop projection. In
                    // the example above, 50% of 60 makes the total 168 seconds.
                    finalTimeOffSet = finalTimeOffSet + subStopTimeTotal;


                    // The sum is taken as seconds from now; if AddSeconds throws, the estimate
                    // stays at the current time.
                    DateTime tt = DateTime.Now;
                    try
                    {
                        tt = tt.AddSeconds(finalTimeOffSet);
                    }
                    catch(Exception e)
                    {

                    }

                    

                    if (_UISchedArrivalTime)
                    {
                        eta_line = "Estimated time of arrival: " + mapHelper.FormatTime(tt)+". ";
                    }

                    //compare test date time to schedule date time
                    if (_UIEstOnTimeStatus)
                    {
                        // Early or late is found by comparing the estimate with the scheduled stop
                        // time, using the shifted time when a route shift string is present.
                        DateTime schedBusStopDateTime;

                        if (_routeData.ScheduledBusStopTimeWithRouteShift != "")
                        {
                            schedBusStopDateTime = mapHelper.GetAdjustedDateTime(_routeData.DtSchedBusStopTimeWithRouteShift, App.user.ParentRecord.Preferences.MSTimeZoneShiftHours);
                        }
                        else
                        {
                            schedBusStopDateTime = mapHelper.GetAdjustedDateTime(_routeData.DtSchedBusStopTime, App.user.ParentRecord.Preferences.MSTimeZoneShiftHours);
                        }


                        var dateTimeNow = DateTime.Now;


                        int thisDateTimeNowYear = dateTimeNow.Year;
                        int thisDateTimeNowMonth = dateTimeNow.Month;
                        int thisDateTimeNowDay = dateTimeNow.Day;

                        int dtBusStopHour = schedBusStopDateTime.Hour;
                        int dtBusStopMinute = schedBusStopDateTime.Minute;
                        int dtBusStopSecond = schedBusStopDateTime.Second;
                        int dtBusStopMillisecond = schedBusStopDateTime.Millisecond;


                        int testLocalOffset = 0;

                        // Convert.ToInt32 throws on a non-integer shift string; the exception is
                        // caught in HydrateVehicleData, which still sends "mapchangedone".
                        if (!string.IsNullOrWhiteSpace(App.user.ParentRecord.Preferences.MSTimeZoneShiftHours))
                        {
                            testLocalOffset = Convert.ToInt32(App.user.ParentRecord.Preferences.MSTimeZoneShiftHours);
                        }

                        // The estimate is moved by the same preference hours that
                        // GetAdjustedDateTime received, so both times are compared on the same
                        // basis.
                        if (testLocalOffset != 0)
                        {
                            //go the opposite direction (time would be off otherwise) we are just testing to see if plany is early or late
                            tt = tt.AddHours(testLocalOffset);
                        }

                        // The scheduled time of day is placed on today's date.
                        var dtSchedBusStopTime = new DateTime(thisDateTimeNowYear, thisDateTimeNowMonth, thisDateTimeNowDay, dtBusStopHour, dtBusStopMinute, dtBusStopSecond, dtBusStopMillisecond);

                        // Seconds are dropped so that the comparison is in whole minutes.
                        tt = new DateTime(tt.Year, tt.Month, tt.Day, tt.Hour, tt.Minute, 0);

                        // Formatting to "hh:mm tt" and parsing back keeps only hour and minute,
                        // and both values then carry the current date.
                        dtSchedBusStopTime = Convert.ToDateTime(dtSchedBusStopTime.ToString("hh:mm tt"));
                        tt = Convert.ToDateTime(tt.ToString("hh:mm tt"));


                        // Scheduled minus estimate: a positive value means early and a negative
                        // value means late. Example: scheduled 7:45 with estimate 7:41 gives 4
                        // minutes early; estimate 7:50 gives 5 minutes late.
                        var diff = (dtSchedBusStopTime - tt).TotalMilliseconds;
                        var sec = diff / 1000;
                        var mins = (diff / 1000) / 60;
                        // Math.Round rounds halves to even, so 1.5 becomes 2 and 2.5 becomes 2.
                        // Results from -1 to 1 are reported as on time, and the "> -1" branch
                        // below therefore only sees values above 1.
                        var mins_round = Math.Round((diff / 1000) / 60);

                        //assume 1 minute late is on time
                        if (mins_round >= -1 && mins_round <= 1)
                        {
                            eta_line = eta_line + "Your bus is running on-time.";
                        }
                        else if (mins_round > -1)
                        {
                            mins_round = Math.Abs(mins_round);
                            eta_line = eta_line + "Your bus is running " + mins_round.ToString() + " minutes early.";
                        }
                        else
                        {
                            mins_round = Math.Abs(mins_round);
                            eta_line = eta_line + "Your bus is running " + mins_round.ToString() + " minutes late.";
                        }
                    }


                }
                else
                {
                    // A bus past the stop gives no time estimate, only the passed-stop text for
                    // the enabled flags.
                    if (_UISchedArrivalTime)
                    {
                        eta_line = "Estimated Time of Arrival is Unavailable (bus passed stop). ";
                    }

                    if (_UIEstOnTimeStatus)
                    {
                        eta_line = eta_line + "Bus passed your stop. ";
                    }
                }
            }

            _line2 = "";
            _line2 = eta_line;
            CustomMapView.InfoTextLine2 = _line2;
        }

        void ProcessETA_GTV10151271()
        {
            //determine if the bus is running on route line or if the bus has gone past the stop.
            //Determine the ETA of the closest map line to the stops closest map line.
            //Use 2 bus locations to determine ETA
            
            if(_recentBusData == null || _recentBusData[0] == null || _recentBusData[1] == null)
            {
                // Both cache slots are needed to measure progress; ShowVehicle fills them.
                return;
            }

            double subStopTime = 0;
            double subStopTimeTotal = 0;
            string eta_line = "";

            if (_lastBusData == null)
            {
                return;
            }


            //use current bus location from second to most recent
            BusData busLocation = _lastBusData;

            // The newer cached reading gives the position and heading, while _lastBusData still
            // gives the server time and the point for the proximity check.
            if(_recentBusData != null && _recentBusData.Length > 1)
            {
                busLocation = _recentBusData[1];
            }

            // Starts at the configured proximity and can grow to the length of the matched segment
            // for the older-reading check.
            double proximityRouteSegmentAdjusted = _proximityRouteSegment;

            var testLat = busLocation.Latitude;

            var testLng = busLocation.Longitude;

            var busHeading = busLocation.Heading;

            var busCurrentServerTime = _lastBusData.CurrentServerTime;

            DateTime testDateTime;

            try
            {
                if (busCurrentServerTime != null)
                {
                    testDateTime = Convert.ToDateTime(busCurrentServerTime);
                }
                else
                {
                    testDateTime = DateTime.Now;
                }
                
            }
            catch (Exception e)
            {
                testDateTime = DateTime.Now;
            }


            // Only the first line is checked. If it is not Sequence 1, the list is re-sorted into
            // route order before lengths and distances are measured.
            if(_routeData.MapLines[0].Sequence != 1)
            {
                _routeData.MapLines = _routeData.MapLines.OrderBy(i => i.Sequence).ToList();
            }


            //foreach map line get closest point to bus location

            for (int x = 0; x < _routeData.MapLines.Count; x++)
            {
                var busMapLine = _routeData.MapLines[x];

                var busLatLng = new Point();
                var A = new Point();
                var B = new Point();
                var closestPoint = new Point();

                busLatLng.X = testLng;
                busLatLng.Y = testLat;
                A.X = busMapLine.Longitude1;
                A.Y = busMapLine.Latitude1;
                B.X = busMapLine.Longitude2;
                B.Y = busMapLine.Latitude2;

                double distance = mapHelper.GetLatLongDistance(busLatLng, A, B, out closestPoint);
                
                // Each segment's end-to-end length is stored for widening the proximity threshold
                // below.
                double testDistanceBetweenRouteSegments = mapHelper.DistanceBetweenPoints(busMapLine.Latitude1, busMapLine.Longitude1, busMapLine.Latitude2, busMapLine.Longitude2);

                _routeData.MapLines[x].Distance = distance;
                _routeData.MapLines[x].ClosestPoint = closestPoint;
                _routeData.MapLines[x].RouteSegmentLength = testDistanceBetweenRouteSegments;

            }

            // Nearest lines to the newer reading come first in the search below.
            _routeData.MapLines = _routeData.MapLines.OrderBy(i => i.Distance).ToList();

            var closestRouteLineToVehicle = new MapLine();
            bool foundCloseRouteLineInRange = false;
            //use the closest route line

            for (int x = 0; x < _routeData.MapLines.Count; x++)
            {
                

                // A line counts only when its closest point to the newer reading lies within
                // proximity of _lastBusData's position. If no line passes, the chosen line stays a
                // new MapLine and the older-reading search is skipped.
                if(mapHelper.DistanceBetweenPoints(_routeData.MapLines[x].ClosestPoint.Y, _routeData.MapLines[x].ClosestPoint.X, _lastBusData.Latitude, _lastBusData.Longitude) <= _proximityRouteSegment)
                {
                    double bearing = Math.Abs(mapHelper.HeadingBetween(_routeData.MapLines[x].Longitude1, _routeData.MapLines[x].Latitude1, _routeData.MapLines[x].Longitude2, _routeData.MapLines[x].Latitude2));
                    busLocation.HeadingDegrees = mapHelper.NormalizeAngleDegrees(busLocation.HeadingDegrees);
                    // The same 120-degree heading window as ProcessETA is used, applied to the
                    // newer reading's normalized heading.
                    if (Math.Abs(bearing - busLocation.HeadingDegrees) < 120)
                    {
                        closestRouteLineToVehicle = _routeData.MapLines[x];

                        // Widening example: proximity 0.3 and matched segment length 0.8 give a
                        // threshold of 0.8 for the older reading.
                        if(_routeData.MapLines[x].RouteSegmentLength > proximityRouteSegmentAdjusted)
                        {
                            proximityRouteSegmentAdjusted = _routeData.MapLines[x].RouteSegmentLength;
                        }

                        foundCloseRouteLineInRange = true;

                        break;
                    }
                    else
                    {
                        // The fallback to the nearest line applies only when the last line in
                        // distance order is itself within proximity but has the wrong heading.
                        if (x == _routeData.MapLines.Count - 1)
                        {
                            //no route line within heading range
                            closestRouteLineToVehicle = _routeData.MapLines[0];
                            //heading to first
                            double headingBetween = mapHelper.HeadingBetween(_routeData.MapLines[0].Longitude1, _routeData.MapLines[0].Latitude1, _routeData.MapLines[0].Longitude2, _routeData.MapLines[0].Latitude2);

                            break;
                        }
                    }
                }
                
            }

            MapLine recentProgressRouteLine = null;

            // Runs only after a matching line was found for the newer reading; the older reading
            // in slot 0 is then placed on the route.
            if(foundCloseRouteLineInRange && _recentBusData != null && _recentBusData.Length > 0)
            {
                //handle recentBusData GTV.15127
                testLat = _recentBusData[0].Latitude;

                // From here on, testLat and testLng hold the older reading, and the partial time
                // of the bus's line below is measured from it.
                testLng = _recentBusData[0].Longitude;

                busHeading = _recentBusData[0].Heading;

                for (int x = 0; x < _routeData.MapLines.Count; x++)
                {
                    var busMapLine1 = _routeData.MapLines[x];


                    var busLatLng1 = new Point();
                    var A1 = new Point();
                    var B1 = new Point();
                    var closestPoint1 = new Point();

                    busLatLng1.X = testLng;
                    busLatLng1.Y = testLat;
                    A1.X = busMapLine1.Longitude1;
                    A1.Y = busMapLine1.Latitude1;
                    B1.X = busMapLine1.Longitude2;
                    B1.Y = busMapLine1.Latitude2;

                    double distance = mapHelper.GetLatLongDistance(busLatLng1, A1, B1, out closestPoint1);
                    
                    _routeData.MapLines[x].Distance = distance;
                    _routeData.MapLines[x].ClosestPoint = closestPoint1;

                }

                // Nearest lines to the older reading come first.
                _routeData.MapLines = _routeData.MapLines.OrderBy(i => i.Distance).ToList();

                for (int x = 0; x < _routeData.MapLines.Count; x++)
                {
                    if (_routeData.MapLines[x].Sequence < closestRouteLineToVehicle.Sequence || (closestRouteLineToVehicle.Sequence == 1 && _routeData.MapLines[x].Sequence == 1))
                    {
                        if(mapHelper.DistanceBetweenPoints(_routeData.MapLines[x].ClosestPoint.Y, _routeData.MapLines[x].ClosestPoint.X, _recentBusData[0].Latitude, _recentBusData[0].Longitude) <= proximityRouteSegmentAdjusted)
                        {
                            double bearing = Math.Abs(mapHelper.HeadingBetween(_routeData.MapLines[x].Longitude1, _routeData.MapLines[x].Latitude1, _routeData.MapLines[x].Longitude2, _routeData.MapLines[x].Latitude2));
                            _recentBusData[0].HeadingDegrees = mapHelper.NormalizeAngleDegrees(_recentBusData[0].HeadingDegrees);
                            if (Math.Abs(bearing - _recentBusData[0].HeadingDegrees) < 120)
                            {
                                recentProgressRouteLine = _routeData.MapLines[x];
                                break;
                            }
                            else
                            {
                                if (x == _routeData.MapLines.Count - 1)
                                {
                                    //no route line within heading range
                                    recentProgressRouteLine = _routeData.MapLines[0];
                                    //heading to first
                                    double headingBetween = mapHelper.HeadingBetween(_routeData.MapLines[0].Longitude1, _routeData.MapLines[0].Latitude1, _routeData.MapLines[0].Longitude2, _routeData.MapLines[0].Latitude2);
                                    break;
                                }
                            }
                        }
                    }
                }
            }



            // closestRouteLineToVehicle is never null here because it starts as a new MapLine, so
            // forward progress alone sets the flag.
            if (closestRouteLineToVehicle != null && recentProgressRouteLine != null)
            {
                isVehicleHeadingToStop = true;
            }

            if(isVehicleHeadingToStop)
            {
                if(recentProgressRouteLine != null)
                {
                    // If the newer line is after the older one and also after the stop line, the
                    // bus has passed the stop.
                    if (closestRouteLineToVehicle.Sequence > recentProgressRouteLine.Sequence)
                    {
                        if (closestRouteLineToVehicle.Sequence > _stopLocationLine.Sequence)
                        {
                            isVehicleHeadingToStop = false;
                            busReachedStop = true;
                        }
                    }
                }
                

            }

            
            // Restores route order for the ETA sum.
            _routeData.MapLines = _routeData.MapLines.OrderBy(i => i.Sequence).ToList();

            if (recentProgressRouteLine == null)
            {
                //if vehicle is not running on this segment
                if (_UIVehNotRunningMsg)
                {
                    _line1 = "";
                    if (!string.IsNullOrWhiteSpace(_routeData.OrigBusBeforeOverRide_Route) && _routeData.OrigBusBeforeOverRide_Route != App.CurrentApp.CurrentSelectedVehicleId)
                    {
                        _line1 = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " (Sub for " + _routeData.OrigBusBeforeOverRide_Route + ") is not running scheduled route.";
                    }
                    else
                    {
                        _line1 = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " is not running scheduled route.";
                    }
                    CustomMapView.InfoTextLine1 = _line1;
                }
                else
                {
                    _line1 = "";
                    CustomMapView.InfoTextLine1 = _line1;
                }

                if (_UISchedArrivalTime)
                {
                    if (_routeData.ScheduledBusStopTimeWithRouteShift != "")
                    {
                        eta_line = "Estimated Time of Arrival: " + _routeData.ScheduledBusStopTimeWithRouteShift + " (per schedule) " + _routeData.ScheduledBusStopTimeWithRouteShiftReason + ". ";
                    }
                    else
                    {
                        eta_line = "Estimated Time of Arrival: " + _routeData.ScheduledBusStopTime + " (per schedule). ";
                    }
                }

                if (_UIEstOnTimeStatus)
                {
                    eta_line = eta_line + "Your route is scheduled to run on-time.";
                }
            }
            else
            {
                // Progress was found, so an earlier "not running scheduled route" message is
                // removed.
                if(_line1.ToLower().Contains("not running scheduled route"))
                {
                    _line1 = "";
                    CustomMapView.InfoTextLine1 = _line1;
                }

                double finalTimeOffSet = 0;
                int i = 0;

                // In this method a true flag leads to the ETA sum, which works as in ProcessETA:
                // full offsets up to the bus's line, the remainder of that line, the lines after
                // it, then the stop share.
                if (isVehicleHeadingToStop)
                {
                    for (int x = 0; x < _routeData.MapLines.Count; x++)
                    {
                        finalTimeOffSet = finalTimeOffSet + _routeData.MapLines[x].TimeOffset;

                        if (_routeData.MapLines[x] == closestRouteLineToVehicle)
                        {
                            finalTimeOffSet = 0;
                            i = 0;
                            subStopTime = GetPartialTimeOfSegment(testLat, testLng, closestRouteLineToVehicle, true);
                            finalTimeOffSet = finalTimeOffSet + subStopTime;
                        }


                        //end
                        if (_routeData.MapLines[x].IsStopSegment)
                        {
                            break;
                        }

                        i++;
                    }

                    //at this point finaltimeoffset represents the weighted average of the route segments.  Now we need to find the stop's difference in time.
                    subStopTimeTotal = GetPartialTimeOfSegment(_stopLocation.Latitude, _stopLocation.Longitude, _stopLocationLine, false);
                    finalTimeOffSet = finalTimeOffSet + subStopTimeTotal;


                    // The sum is taken as seconds from now; if AddSeconds throws, the estimate
                    // stays at the current time.
                    DateTime tt = DateTime.Now;
                    try
                    {
                        tt = tt.AddSeconds(finalTimeOffSet);
                    }
                    catch (Exception e)
                    {

                    }



                    if (_UISchedArrivalTime)
                    {
                        eta_line = "Estimated time of arrival: " + mapHelper.FormatTime(tt) + ". ";
                    }

                    //compare test date time to schedule date time
                    if (_UIEstOnTimeStatus)
                    {
                        // The schedule comparison matches ProcessETA: preference-hour shift, whole
                        // minutes, both times on the current date, and ±1 minute counted as on
                        // time.
                        DateTime schedBusStopDateTime;

                        if (_routeData.ScheduledBusStopTimeWithRouteShift != "")
                        {
                            schedBusStopDateTime = mapHelper.GetAdjustedDateTime(_routeData.DtSchedBusStopTimeWithRouteShift, App.user.ParentRecord.Preferences.MSTimeZoneShiftHours);
                        }
                        else
                        {
                            schedBusStopDateTime = mapHelper.GetAdjustedDateTime(_routeData.DtSchedBusStopTime, App.user.ParentRecord.Preferences.MSTimeZoneShiftHours);
                        }


                        var dateTimeNow = DateTime.Now;


                        int thisDateTimeNowYear = dateTimeNow.Year;
                        int thisDateTimeNowMonth = dateTimeNow.Month;
                        int thisDateTimeNowDay = dateTimeNow.Day;

                        int dtBusStopHour = schedBusStopDateTime.Hour;
                        int dtBusStopMinute = schedBusStopDateTime.Minute;
                        int dtBusStopSecond = schedBusStopDateTime.Second;
                        int dtBusStopMillisecond = schedBusStopDateTime.Millisecond;


                        int testLocalOffset = 0;

                        // Convert.ToInt32 throws on a non-integer shift string; the exception is
                        // caught in HydrateVehicleData.
                        if (!string.IsNullOrWhiteSpace(App.user.ParentRecord.Preferences.MSTimeZoneShiftHours))
                        {
                            testLocalOffset = Convert.ToInt32(App.user.ParentRecord.Preferences.MSTimeZoneShiftHours);
                        }

                        if (testLocalOffset != 0)
                        {
                            //go the opposite direction (time would be off otherwise) we are just testing to see if plany is early or late
                            tt = tt.AddHours(testLocalOffset);
                        }

                        var dtSchedBusStopTime = new DateTime(thisDateTimeNowYear, thisDateTimeNowMonth, thisDateTimeNowDay, dtBusStopHour, dtBusStopMinute, dtBusStopSecond, dtBusStopMillisecond);

                        tt = new DateTime(tt.Year, tt.Month, tt.Day, tt.Hour, tt.Minute, 0);

                        // The "hh:mm tt" round trip keeps only hour and minute on the current
                        // date.
                        dtSchedBusStopTime = Convert.ToDateTime(dtSchedBusStopTime.ToString("hh:mm tt"));
                        tt = Convert.ToDateTime(tt.ToString("hh:mm tt"));


                        // Scheduled minus estimate: positive means early, negative means late;
                        // rounding and thresholds are the same as in ProcessETA.
                        var diff = (dtSchedBusStopTime - tt).TotalMilliseconds;
                        var sec = diff / 1000;
                        var mins = (diff / 1000) / 60;
                        var mins_round = Math.Round((diff / 1000) / 60);

                        //assume 1 minute late is on time
                        if (mins_round >= -1 && mins_round <= 1)
                        {
                            eta_line = eta_line + "Your bus is running on-time.";
                        }
                        else if (mins_round > -1)
                        {
                            mins_round = Math.Abs(mins_round);
                            eta_line = eta_line + "Your bus is running " + mins_round.ToString() + " minutes early.";
                        }
                        else
                        {
                            mins_round = Math.Abs(mins_round);
                            eta_line = eta_line + "Your bus is running " + mins_round.ToString() + " minutes late.";
                        }
                    }


                }
                else
                {
                    if(busReachedStop)
                    {
                        if (_UISchedArrivalTime)
                        {
                            eta_line = "Estimated Time of Arrival is Unavailable (bus passed stop). ";
                        }

                        if (_UIEstOnTimeStatus)
                        {
                            eta_line = eta_line + "Bus passed your stop. ";
                        }
                    }
                    
                }
            }

            _line2 = "";
            _line2 = eta_line;
            CustomMapView.InfoTextLine2 = _line2;
        }

        /// <summary>
        /// Returns the share of a line's TimeOffset for the part between a point's projection and
        /// one end: the end point when isForward is true, the start point otherwise. Example: line
        /// of length 400 with TimeOffset 90 and projection 100 from the start gives 300/400*90 =
        /// 67.5 forward and 100/400*90 = 22.5 backward.
        /// </summary>
        double GetPartialTimeOfSegment(double latitude, double longitude, MapLine closestRouteLineToVehicle, bool isForward)
        {
            //determine where on list that the line terminates and follows through to stop's line.  This is the hypotenuse for the last line.
            var busLatLng = new Point();
            var A = new Point();
            var B = new Point();
            var closestPoint = new Point();

            var lastMapLine = closestRouteLineToVehicle;

            busLatLng.X = longitude;
            busLatLng.Y = latitude;
            A.X = lastMapLine.Longitude1;
            A.Y = lastMapLine.Latitude1;
            B.X = lastMapLine.Longitude2;
            B.Y = lastMapLine.Latitude2;

            // The projection onto the line is returned through closestPoint; the distance itself
            // only gates the calculation.
            double distance1 = mapHelper.GetLatLongDistance(busLatLng, A, B, out closestPoint);


            // A computed point-to-line distance that is not positive yields 0 rather than a share.
            if (distance1 > 0)
            {
                //find the percentage of the segment the last line would be (for a route eta perspective)   x/y
                double dist1;


                if (isForward)
                {
                    dist1 = mapHelper.DistanceBetweenSPoints(closestPoint, B);                  
                }
                else
                {
                    dist1 = mapHelper.DistanceBetweenSPoints(closestPoint, A);
                }

                double dist2 = mapHelper.DistanceBetweenSPoints(A, B);
                // A segment whose two ends coincide has no share of its time.
                double percentage = dist2 > 0 ? dist1 / dist2 : 0;

                // TimeOffset is treated in the same unit the callers add up, which they later pass
                // to AddSeconds.
                return (percentage) * closestRouteLineToVehicle.TimeOffset;
            }

            return 0;
        }

        /// <summary>
        /// Keeps the two-reading cache up to date, picks which reading to show, moves the camera,
        /// replaces the bus marker and writes the info lines. It returns true only for a non-null,
        /// active reading, and only then do the callers run an ETA method.
        /// </summary>
        bool ShowVehicle(bool useCached, BusData busData)
        {
            //returns if vehicle is valid

            bool retval = true;

            if (Versioning.IsNewerThan(Versioning.V10151271))
            {
                if (App.CurrentApp.BusData != null)
                {

                    // The two-slot cache is seeded from App.CurrentApp.BusData only when it holds
                    // exactly two entries. Any other count leaves the cache as it was.
                    if (_recentBusData == null || _recentBusData[0] == null || _recentBusData[1] == null)
                    {
                        if (App.CurrentApp.BusData.Count == 2)
                        {
                            int i = 0;
                            _recentBusData = new BusData[2];
                            foreach (BusData busData1 in App.CurrentApp.BusData)
                            {
                                _recentBusData[i] = busData1;
                                i = i + 1;

                            }
                        }
                    }

                }

                // The cached copy carries only log time, position, heading degrees, server time
                // and the substitute vehicle; its other fields keep whatever a new BusData holds.
                BusData newBusData = new BusData();

                newBusData.LogTime = busData.LogTime;
                newBusData.Latitude = busData.Latitude;
                newBusData.Longitude = busData.Longitude;
                newBusData.HeadingDegrees = busData.HeadingDegrees;
                newBusData.CurrentServerTime = busData.CurrentServerTime;

                newBusData.OrigBusBeforeOverRide_Vehicle = busData.OrigBusBeforeOverRide_Vehicle;

                
                    if (_recentBusData != null)
                    {
                        if (_recentBusData[1] != null)
                        {
                            // The cache shifts only for a newer log time at a new position.
                            // Example: slot 1 at P logged 08:00:10, new reading at Q logged
                            // 08:00:20 gives slot 0 = P and slot 1 = Q. A newer reading at the
                            // same P leaves the cache unchanged.
                            if (busData.LogTime > _recentBusData[1].LogTime && (newBusData.Latitude != _recentBusData[1].Latitude || newBusData.Longitude != _recentBusData[1].Longitude))
                            {

                                _recentBusData[0] = _recentBusData[1];
                                _recentBusData[1] = newBusData;

                            }
                        }
                        else
                        {
                            // With slot 1 empty, the new reading fills it only when it is newer
                            // than slot 0 and at a different position.
                            BusData lastBusLoc = _recentBusData[0];

                            if (lastBusLoc != null)
                            {
                                if (newBusData.LogTime > lastBusLoc.LogTime)
                                {
                                    BusData testLocLastSugg = _recentBusData[0];
                                    if (testLocLastSugg != null)
                                    {
                                        if (newBusData.Latitude != testLocLastSugg.Latitude || newBusData.Longitude != testLocLastSugg.Longitude)
                                        {
                                            _recentBusData[1] = newBusData;
                                        }

                                    }
                                }
                            }

                        }
                    }
                    else
                    {
                        // With no cache yet, the reading starts slot 0 and waits for a second
                        // reading in slot 1.
                        _recentBusData = new BusData[2];
                        _recentBusData[0] = newBusData;
                    }

            }

            

            // A cached re-show uses the previous _lastBusData once and then clears canUseCached;
            // otherwise the new reading becomes _lastBusData for the ETA methods.
            if (useCached)
            {
                busData = _lastBusData;
                canUseCached = false;
                //assume that recentBusData already hydrated
            }
            else
            {
                _lastBusData = busData;
            }

            if (busData == null)
            {
                return false;
            }

            var testLat = busData.Latitude;
            var testLng = busData.Longitude;

            LatLng testLatLng = new LatLng(testLat, testLng);

            if (_googleMap != null && testLatLng != null)
            {
                // Camera rules. For an active bus with bus location enabled, the first reading
                // zooms to the bus and later readings pan without changing zoom. With bus location
                // disabled, or for an inactive bus, the camera goes to the stop at
                // defaultZoomLevel.
                if (busData.IsActive)
                {
                    //move camera
                    if (_firstRequest)
                    {
                        _firstRequest = false;
                        if(_UIBusLocation)
                        {
                            _googleMap.MoveCamera(CameraUpdateFactory.NewLatLngZoom(testLatLng, defaultZoomLevel));
                        }
                        else
                        {
                            if (_stopLocation != null)
                            {
                                _googleMap.MoveCamera(CameraUpdateFactory.NewLatLngZoom(_stopLocation, defaultZoomLevel));
                            }
                        }


                    }
                    else
                    {
                        if(_UIBusLocation)
                        {
                            _googleMap.MoveCamera(CameraUpdateFactory.NewLatLng(testLatLng));
                        }
                        else
                        {
                            if (_stopLocation != null)
                            {
                                _googleMap.MoveCamera(CameraUpdateFactory.NewLatLngZoom(_stopLocation, defaultZoomLevel));
                            }
                        }

                    }
                }
                else
                {
                    if (_stopLocation != null)
                    {
                        _googleMap.MoveCamera(CameraUpdateFactory.NewLatLngZoom(_stopLocation, defaultZoomLevel));
                    }
                }
            }


            var busHeading = busData.HeadingDegrees;
            // The heading is snapped to a multiple of 15 to pick one of the rotated bus icons.
            var bearing = GetRoundUpBearing(busHeading);

            if (busData.IsActive)
            {
                //set new bus location
                _customPin = new CustomPin();

                if (_googleMap != null && testLatLng != null)
                {
                    _customPin.Latitude = testLatLng.Latitude;
                    _customPin.Longitude = testLatLng.Longitude;

                    // The bus marker is drawn only when bus location display is enabled; an
                    // existing marker is removed and a new one added at the new position.
                    if (_UIBusLocation)
                    {
                        if (marker == null)
                        {
                            markerWithIcon = new Android.Gms.Maps.Model.MarkerOptions();

                            //dynamically generate image
                            markerWithIcon.SetPosition(new LatLng(_customPin.Latitude, _customPin.Longitude));

                            //rotate image
                            markerWithIcon = InvokeMarkerIcon(bearing, markerWithIcon);

                            //place marker
                            marker = _googleMap.AddMarker(markerWithIcon);
                            // A centered anchor keeps the rotated icon on the bus position.
                            marker.SetAnchor(0.5f, 0.5f); // set anchor at the center of image
                        }
                        else
                        {
                            //clear previous marker
                            marker.Remove();

                            //dynamically generate image
                            markerWithIcon = new Android.Gms.Maps.Model.MarkerOptions();
                            markerWithIcon.SetPosition(new LatLng(_customPin.Latitude, _customPin.Longitude));

                            //rotate image
                            markerWithIcon = InvokeMarkerIcon(bearing, markerWithIcon);

                            //replace markers
                            marker = _googleMap.AddMarker(markerWithIcon);
                            marker.SetAnchor(0.5f, 0.5f); // set anchor at the center of image
                        }
                    }
                }

            

                if (_UIBusLocation)
                {
                    _line1 = "";
                    if (string.IsNullOrEmpty(busData.ClosestStreet))
                    {
                        if (!string.IsNullOrWhiteSpace(busData.OrigBusBeforeOverRide_Vehicle))
                        {
                            _line1 = "Bus "+ App.CurrentApp.CurrentSelectedVehicleId + " (Sub for "+busData.OrigBusBeforeOverRide_Vehicle+") is at [calculating...]. ";
                        }
                        else
                        {
                            _line1 = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " is at [calculating...]. ";
                        }

                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(busData.OrigBusBeforeOverRide_Vehicle))
                        {
                            _line1 = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " (Sub for " + busData.OrigBusBeforeOverRide_Vehicle + ") is at " + busData.ClosestStreet + ". ";
                        }
                        else
                        {
                            _line1 = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " is at " + busData.ClosestStreet + ". ";
                        }

                    }
                }


                string newVal = "";

                if (_UISchedArrivalTime)
                {
                    if (_routeData.ScheduledBusStopTimeWithRouteShift != "")
                    {
                        newVal = "Estimated Time of Arrival: " + _routeData.ScheduledBusStopTimeWithRouteShift + " " + _routeData.ScheduledBusStopTimeWithRouteShiftReason + ". ";
                    }
                    else
                    {
                        newVal = "Estimated Time of Arrival: " + _routeData.ScheduledBusStopTime + ". ";
                    }
                }


                _line2 = "";
                _line2 = newVal;
                CustomMapView.InfoTextLine1 = _line1;
                CustomMapView.InfoTextLine2 = _line2;

                // Publishing the pin raises SelectedPin on the element, and
                // OnElementPropertyChanged writes _customPin back.
                CustomMapView.SelectedPin = _customPin;

            }
            else
            {
                // The marker is removed and set to null, so the next active reading adds a new
                // marker instead of removing a stale one.
                if(_googleMap != null && testLatLng != null && marker != null)
                {
                    //clear out marker for if vehicle never logged in or becomes not active.
                    marker.Remove();
                    marker = null;
                }
                

                if (_UIVehNotRunningMsg)
                {
                    _line1 = "";
                    if (!string.IsNullOrWhiteSpace(_routeData.OrigBusBeforeOverRide_Route) && _routeData.OrigBusBeforeOverRide_Route != App.CurrentApp.CurrentSelectedVehicleId)
                    {
                        _line1 = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " (Sub for " + _routeData.OrigBusBeforeOverRide_Route + ") is not active.";

                    }
                    else
                    {
                        _line1 = "Bus " + App.CurrentApp.CurrentSelectedVehicleId + " is not active.";
                    }

                    CustomMapView.InfoTextLine1 = _line1;
                }
                else
                {
                    _line1 = "";
                    CustomMapView.InfoTextLine1 = _line1;
                }

                string newVal = "";

                if (_UISchedArrivalTime)
                {
                    if (_routeData.ScheduledBusStopTimeWithRouteShift != "")
                    {
                        newVal = "Estimated Time of Arrival: " + _routeData.ScheduledBusStopTimeWithRouteShift + " " + _routeData.ScheduledBusStopTimeWithRouteShiftReason + " (per schedule). ";
                    }
                    else
                    {
                        newVal = "Estimated Time of Arrival: " + _routeData.ScheduledBusStopTime + " (per schedule). ";
                    }
                }

                if (_UIEstOnTimeStatus)
                {
                    newVal = newVal + "Your route is scheduled to run on-time.";
                }

                _line2 = "";
                _line2 = newVal;
                CustomMapView.InfoTextLine2 = _line2;
                // An inactive bus returns false, so no ETA method runs for this reading.
                retval = false;
            }

            return retval;
        }

        /// <summary>
        /// Picks the bus icon whose drawable matches the snapped bearing in 15-degree steps. 360
        /// and any bearing that is not a listed multiple, including negative ones, fall back to the
        /// 0 icon. Convert.ToInt32 rounds fractional values to the nearest integer first.
        /// </summary>
        MarkerOptions InvokeMarkerIcon(double bearing, MarkerOptions markerWithIcon)
        {
            switch (Convert.ToInt32(bearing))
            {
                case 0:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s0));
                    break;
                case 15:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s15));
                    break;
                case 30:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s30));
                    break;
                case 45:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s45));
                    break;
                case 60:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s60));
                    break;
                case 75:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s75));
                    break;
                case 90:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s90));
                    break;
                case 105:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s105));
                    break;
                case 120:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s120));
                    break;
                case 135:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s135));
                    break;
                case 150:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s150));
                    break;
                case 165:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s165));
                    break;
                case 180:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s180));
                    break;
                case 195:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s195));
                    break;
                case 210:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s210));
                    break;
                case 225:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s225));
                    break;
                case 240:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s240));
                    break;
                case 255:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s255));
                    break;
                case 270:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s270));
                    break;
                case 285:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s285));
                    break;
                case 300:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s300));
                    break;
                case 315:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s315));
                    break;
                case 330:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s330));
                    break;
                case 345:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s345));
                    break;
                case 360:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s0));
                    break;
                default:
                    markerWithIcon.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.s0));
                    break;
            }

            return markerWithIcon;
        }

        /// <summary>
        /// Snaps a heading to a multiple of 15: a remainder of 7 or less rounds down and anything
        /// above rounds up. Examples: 52 gives 45, 53 gives 60, 52.5 (remainder 7.5) gives 60, and
        /// 353 gives 360, which shows the 0 icon.
        /// </summary>
        private double GetRoundUpBearing(double bearing)
        {
            //lookup smaller bearing to round up
            if (bearing % 15 <= 7)
            {
                return RoundDown(bearing);
            }
            else
            {
                return RoundUp(bearing);
            }
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so -20 gives -20 - (-5) = -15, which
        /// InvokeMarkerIcon maps to the default icon.
        /// </summary>
        private double RoundDown(double bearing)
        {
            return bearing - bearing % 15;
        }

        /// <summary>
        /// Adds the distance to the next multiple of 15. Example: 53 gives 15 - 8 + 53 = 60.
        /// </summary>
        private double RoundUp(double bearing)
        {
            return 15 - bearing % 15 + bearing;
        }

        /// <summary>
        /// Computes the point reached from origin after travelling arcLength along the given
        /// bearing on a sphere of radius r. arcLength must use the same unit as r, and the bearing
        /// is in degrees.
        /// </summary>
        private LatLng CalculateCoord(LatLng origin, double bearing, double arcLength)
        {
            //距離判定
            int r = 6367;

            double lat1 = mapHelper.DegtoRad(origin.Latitude);
            double lng1 = mapHelper.DegtoRad(origin.Longitude);
            // Converts the travelled distance into an angle on the sphere in radians.
            double rArc = arcLength / r;

            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(rArc) + Math.Cos(lat1) * Math.Sin(rArc) * Math.Cos(mapHelper.DegtoRad(bearing)));
            // The new longitude is not wrapped into a fixed range, so a result can fall outside
            // -180..180 degrees.
            double lng2 = lng1 + Math.Atan2(Math.Sin(mapHelper.DegtoRad(bearing)) * Math.Sin(rArc) * Math.Cos(lat1),
                                     Math.Cos(rArc) - Math.Sin(lat1) * Math.Sin(lat2));

            return new LatLng(mapHelper.RadtoDeg(lat2), mapHelper.RadtoDeg(lng2));
        }


        /// <summary>
        /// Marks the stop segment and records it in _stopLocationLine. The segment is chosen by
        /// RouteDetailID, the pickup ID unless it is 0, and not by distance. If several lines
        /// match, the last one in sequence order wins. If none matches, the first line in sequence
        /// order is used. Finally the lines are sorted by distance to the stop.
        /// </summary>
        private void FindClosestRouteLineForBusStop()
        {
            double testLat = _stopLocation.Latitude;
            double testLng = _stopLocation.Longitude;

            int i = 0;

            // Sorting by sequence first makes "last match wins" and the index 0 fallback refer to
            // route order.
            _routeData.MapLines = _routeData.MapLines.OrderBy(line => line.Sequence).ToList();

            for (int x = 0; x < _routeData.MapLines.Count; x++)
            {
                var busMapLine = _routeData.MapLines[x];

                var busLatLng = new Point();
                var A = new Point();
                var B = new Point();
                var closestPoint = new Point();
                int busRouteDetailIDToStop = 0;

                busLatLng.X = testLng;
                busLatLng.Y = testLat;
                A.X = busMapLine.Longitude1;
                A.Y = busMapLine.Latitude1;
                B.X = busMapLine.Longitude2;
                B.Y = busMapLine.Latitude2;


                double distance = mapHelper.GetLatLongDistance(busLatLng, A, B, out closestPoint);

                // Each line's distance to the stop is stored only to set the final sort order;
                // IsStopSegment is cleared on every line so that exactly one line ends up flagged.
                _routeData.MapLines[x].DistanceToStop = distance;
                _routeData.MapLines[x].IsStopSegment = false;

                //identify which map segment has the shortest distance, this is likely to the closest bus stop location.
                if (_pickupRouteDetailID == 0)
                {
                    busRouteDetailIDToStop = _dropOffrouteDetailID;
                }
                else
                {
                    busRouteDetailIDToStop = _pickupRouteDetailID;
                }

                if (_routeData.MapLines[x].RouteDetailID == busRouteDetailIDToStop)
                {
                    i = x;
                }

            }

            // i is still 0 when no line has the target ID, so the first line in route order
            // becomes the stop segment.
            _routeData.MapLines[i].IsStopSegment = true;

            _stopLocationLine = _routeData.MapLines[i];

            // Leaves MapLines sorted nearest to the stop first; the ETA methods sort again before
            // using them.
            _routeData.MapLines = _routeData.MapLines.OrderBy(line => line.DistanceToStop).ToList();
        }



        /// <summary>
        /// Clears all route overlays and centers the camera on the stop. A stop with either
        /// coordinate equal to 0, or no stop at all, falls back to GetAlternateLocation.
        /// </summary>
        void ShowDeviceLocation()
        {
            //clear previous stop and bus markers
            if (stopMarker != null)
            {
                // The same cleanup as HydrateRouteData, so a fallback view never shows a stale
                // route or bus.
                stopMarker.Remove();
            }

            if (marker != null)
            {
                marker.Remove();
            }

            //clear previous polylines
            foreach (var poly in polyList)
            {
                poly.Remove();
            }

            if (polyList != null)
            {
                polyList.Clear();
            }

            if (_stopLocation != null)
            {
                if (_stopLocation.Latitude != 0 && _stopLocation.Longitude != 0)
                {
                    if (_googleMap != null)
                    {
                        _googleMap.MoveCamera(CameraUpdateFactory.NewLatLngZoom(_stopLocation, defaultZoomLevel));
                    }
                }
                else
                {
                    GetAlternateLocation();
                }
            }
            else
            {
                GetAlternateLocation();
            }
        }

        /// <summary>
        /// Chooses a fallback camera position. It uses the client's coordinates when both are set;
        /// otherwise the last known position from AppSettings, then the geolocator's position if it
        /// has one. If none of these apply, the fixed starting values are kept. The camera moves
        /// only once the map exists.
        /// </summary>
        private void GetAlternateLocation()
        {
            double testLat = 37;
            double testLng = -22;

            if (App.CurrentApp != null && App.CurrentApp.CurrentClient != null && App.CurrentApp.CurrentClient.Latitude != null && App.CurrentApp.CurrentClient.Longitude != null)
            {
                if (App.CurrentApp.CurrentClient.Latitude != null)
                {
                    if (App.CurrentApp.CurrentClient.Longitude != null)
                    {
                        if (App.CurrentApp.CurrentClient.Latitude != null)
                        {
                            if (App.CurrentApp.CurrentClient.Longitude != null)
                            {
                                testLat = App.CurrentApp.CurrentClient.Latitude.GetValueOrDefault();

                                testLng = App.CurrentApp.CurrentClient.Longitude.GetValueOrDefault();
                            }
                        }
                    }
                }

            }
            else
            {
                //last position check
                if (!string.IsNullOrEmpty(AppSettings.LastKnownLatitude) && !string.IsNullOrEmpty(AppSettings.LastKnownLongitude))
                {
                    testLat = Convert.ToDouble(AppSettings.LastKnownLatitude);
                    testLng = Convert.ToDouble(AppSettings.LastKnownLongitude);
                }
                else if (App.CurrentApp != null)
                {
                    //geo check
                    if (App.CurrentApp.geolocatorViewModel != null)
                    {
                        var pos = App.CurrentApp.geolocatorViewModel;
                        if (pos != null)
                        {
                            if (pos.HasPosition)
                            {
                                testLat = pos.Latitude;
                                testLng = pos.Longitude;
                            }
                        }
                    }
                }
            }


            // The camera uses defaultZoomLevel, so a zoom the user chose earlier also applies
            // here.
            var testLatLng = new LatLng(testLat, testLng);

            if (_googleMap != null && testLatLng != null)
            {
                _googleMap.MoveCamera(CameraUpdateFactory.NewLatLngZoom(testLatLng, defaultZoomLevel));
            }
        }
        #endregion
    }
}
