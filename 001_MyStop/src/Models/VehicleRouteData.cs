using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace MyStop.models {
    /// <summary>
    /// Bus data values
    /// <param name="RPVehicleId">RPVehicleId</param>
    /// <param name="IsActive">IsActive</param>
    /// <param name="ClosestStreet">ClosestStreet</param>
    /// <param name="Latitude">Latitude</param>
    /// <param name="Longitude">Longitude</param>
    /// <param name="Heading">Heading</param>
    /// <param name="HeadingDegrees">HeadingDegrees</param>
    /// <param name="ETA">ETA</param>
    /// <param name="Route">Route</param>
    /// <param name="LogTime">LogTime</param>
    /// <param name="CurrentServerTime">CurrentServerTime</param>
    /// 
    /// </summary>
    public class BusData {
        /// <summary>
        /// Latitude and Longitude are plain doubles, so a missing position reads as 0.
        /// </summary>
        public string RPVehicleId { get; set; }
        public bool IsActive { get; set; }
        public string ClosestStreet { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Heading { get; set; }
        public double HeadingDegrees { get; set; }
        public string ETA { get; set; }
        public string Route { get; set; }
        public DateTime LogTime { get; set; }
        /// <summary>
        /// Kept as a string from the server, unlike LogTime, which is a DateTime.
        /// </summary>
        public string CurrentServerTime { get; set; }
        public string OrigBusBeforeOverRide_Vehicle { get; set; }
    }

    /// <summary>
    /// Used in Bus Vehicle List request
    /// </summary>
    public class BusDatas : BaseResponse {
        /// <summary>
        /// Gets or sets the bus data.
        /// </summary>
        /// <value>The bus data.</value>
        public List<BusData> BusData { get; set; }
    }

    /// <summary>
    /// The Min/Max values give the route's bounding box.
    /// </summary>
    public class RouteData {
        public double MinLongitude { get; set; }
        public double MaxLongitude { get; set; }
        public double MinLatitude { get; set; }
        public double MaxLatitude { get; set; }
        public string Route { get; set; }
        public int RouteRecordId { get; set; }
        public string ImageUrl { get; set; }
        public double ImageWidth { get; set; }
        public double ImageHeight { get; set; }
        /// <summary>
        /// Null unless supplied; no list is created here.
        /// </summary>
        public List<MapLine> MapLines { get; set; }

        /// <summary>
        /// This represents the XY coordinate the user should stand at to be picked up
        /// </summary>
        /// <value>The stop longitude.</value>
        public double StopLongitude { get; set; } // longitude
        /// <summary>
        /// This represents the XY coordinate the user should stand at to be picked up
        /// </summary>
        /// <value>The stop latitude.</value>
        public double StopLatitude { get; set; } // latitude
        public string ScheduledBusStopTime { get; set; } // Added by mobile app
        public string ScheduledBusStopTimeWithRouteShift { get; set; } // Added by mobile app
        public string ScheduledBusStopTimeWithRouteShiftReason { get; set; } // Added by mobile app
        public DateTime DtSchedBusStopTime { get; set; } // Added by mobile app
        public DateTime DtSchedBusStopTimeWithRouteShift { get; set; } // Added by mobile app
        /// <summary>
        /// A whole-hour shift, presumably the one applied in the WithRouteShift times.
        /// </summary>
        public int TimeShiftHours { get; set; } // Added by mobile app
        public string DebugInfo { get; set; } // Added by mobile app

        public int PickupRouteDetailID { get; set; }
        public int DropOffrouteDetailID { get; set; }
        public DateTime? RouteStartTime { get; set; }
        public DateTime? RouteEndTime { get; set; }
        public DateTime? AnchorTime { get; set; }
        public string OrigBusBeforeOverRide_Route { get; set; }
        public string CurrentRpVehicleId { get; set; }
    }

    /// <summary>
    /// A single segment from point 1 to point 2. Sequence gives the order along the route.
    /// </summary>
    public class MapLine {
        public double Longitude1 { get; set; }
        public double Latitude1 { get; set; }
        public double Longitude2 { get; set; }
        public double Latitude2 { get; set; }
        public bool IsBusStop { get; set; }
        public string CalculatedType { get; set; }
        public double TimeOffset { get; set; }
        public int RouteDetailID { get; set; }
        public double DistanceToStop { get; set; }
        public bool IsStopSegment { get; set; }
        public double Distance { get; set; }
        /// <summary>
        /// Xamarin.Forms Point, not a geographic type.
        /// </summary>
        public Point ClosestPoint { get; set; }
        public int Sequence { get; set; }
        public double RouteSegmentLength { get; set; }
    }
}
