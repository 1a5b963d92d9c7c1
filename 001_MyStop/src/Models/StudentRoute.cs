/*
 * Plain data holder for a student's assignment to one route. Its ids, times, coordinates and
 * durations are nullable, so a value the server did not send stays null and can be told apart from
 * 0. Its text fields start as empty strings rather than null. The bus stop block at the end adds a
 * stop name, time and position, plus the pickup and drop-off detail ids that RouteData also
 * carries.
 */
namespace MyStop.Models
{
    public class StudentRoute

    {


        public string OrigBusBeforeOverRide_Route { get; set; } = string.Empty;
        public int? StudentID { get; set; }       
        public int? TRexID { get; set; }
        public int? Satorder { get; set; }
        public DateTime? AnchorTime { get; set; }
        public DateTime? PickupTime { get; set; }
        public DateTime? DropoffTime { get; set; }
        public int? RouteID { get; set; }
        /// <summary>
        /// The nullable int fields here and below hold whole numbers and stay null when unset.
        /// </summary>
        public int? RouteTime { get; set; }
        public string Days { get; set; } = string.Empty;
        public double? PickupLatitude { get; set; }
        public double? PickupLongitude { get; set; }
        public double? DropoffLatitude { get; set; }
        public double? DropoffLongitude { get; set; }
        public int? OriginToStartTime { get; set; }
        public int? EndToDestinationTime { get; set; }
        public string Direction { get; set; } = string.Empty;
        public DateTime? RouteStartTime { get; set; }
        public DateTime? RouteEndTime { get; set; }

        public string Status { get; set; } = string.Empty;
        public string VisibleRouteID { get; set; } = string.Empty;
        public string Bus { get; set; } = string.Empty;
        public string School { get; set; } = string.Empty;
        public string PickupStop { get; set; } = string.Empty;
        public string DropoffStop { get; set; } = string.Empty;
        public string RouteDescription { get; set; } = string.Empty;
        public string IsAShuttle { get; set; } = string.Empty;

        //-------------BusStop fields
        public string BusStop { get; set; } = string.Empty;
        public DateTime? BusStopTime { get; set; }
        /// <summary>
        /// Unlike the other coordinates, the stop position is not nullable, so an unset stop reads
        /// as 0, 0.
        /// </summary>
        public double BusStopLongitude { get; set; }
        public double BusStopLatitude { get; set; }
        public int? PickupRouteDetailID { get; set; }
        public int? DropOffrouteDetailID { get; set; }
    }
}
