/*
 * Data shapes for drawing a route on a map. RouteData carries a bounding box, a stop position,
 * schedule times with their route-shift variants, and a list of MapLine segments. A MapLine joins
 * point 1 to point 2 and adds per-segment measures such as distance, sequence and stop flags.
 * RouteInfo pairs a route id and a delimited text with its own segment list and stop position.
 * Every list property stays null until it is assigned.
 */
using Microsoft.Maui.Graphics;
using System.Collections.Generic;

namespace MyStop.Models
{
    public class RouteData

    {
        public string Route { get; set; } = string.Empty;
        /// <summary>
        /// The min and max longitude and latitude values form a bounding box for the route; all are
        /// 0 until set.
        /// </summary>
        public double MinLongitude { get; set; }
        public double MaxLongitude { get; set; }
        public double MinLatitude { get; set; }
        public double MaxLatitude { get; set; }
        public int RouteRecordId { get; set; }
        public string ImageUrl { get; set; } = string.Empty;
        public string ScheduledBusStopTime { get; set; } = string.Empty;
        public double ImageWidth { get; set; }
        public double ImageHeight { get; set; }
        /// <summary>
        /// Null until assigned, so callers must check it before iterating.
        /// </summary>
        public List<MapLine> MapLines { get; set; }
        public double StopLongitude { get; set; }
        public double StopLatitude { get; set; }
        //new values for route shift
        public DateTime? DtSchedBusStopTime { get; set; }
        public string ScheduledBusStopTimeWithRouteShift { get; set; } = string.Empty;
        public DateTime? DtSchedBusStopTimeWithRouteShift { get; set; }
        public string ScheduledBusStopTimeWithRouteShiftReason { get; set; } = string.Empty;
        public int TimeShiftHours { get; set; }
        public int PickupRouteDetailID { get; set; }
        public int DropOffrouteDetailID { get; set; }
        public DateTime? RouteStartTime { get; set; }
        public DateTime? RouteEndTime { get; set; }
        public DateTime? AnchorTime { get; set; }
        public string DebugInfo { get; set; } = string.Empty;

        public string OrigBusBeforeOverRide_Route { get; set; } = string.Empty;
        public string CurrentRpVehicleId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Line on a map representing a segment of a route with start/end coordinates.
    /// Use this to render segments of a route.
    /// </summary>
    public class MapLine

    {
        /// <summary>
        /// The two numbered coordinate pairs are the segment's endpoints; the values are not
        /// ordered or checked here.
        /// </summary>
        public double Longitude1 { get; set; }
        public double Latitude1 { get; set; }
        public double Longitude2 { get; set; }
        public double Latitude2 { get; set; }

        //---------------------new fields
        public bool IsBusStop { get; set; }
        public string CalculatedType { get; set; } = string.Empty;
        public double TimeOffset { get; set; }
        public int RouteDetailID { get; set; }
        public double DistanceToStop { get; set; }
        public bool IsStopSegment { get; set; }
        public double Distance { get; set; }
        /// <summary>
        /// Nullable MAUI Point, left null until the point is assigned.
        /// </summary>
        public Point? ClosestPoint { get; set; }
        public int Sequence { get; set; }
        public double RouteSegmentLength { get; set; }
    }

    public class RouteInfo
    {
        /// <summary>
        /// Holds raw delimited text next to a separate MapLines list; nothing in this class
        /// converts one into the other.
        /// </summary>
        public string DelimitedMapInfo { get; set; } = string.Empty;
        public string RouteId { get; set; } = string.Empty;
        public List<MapLine> MapLines { get; set; }
        public double StopLongitude { get; set; }
        public double StopLatitude { get; set; }
    }
}
