using System;
using System.Collections.Generic;
using System.Linq;
using MyStop.Helpers;

namespace MyStop.models {
    public class StudentRoute {
        public string OrigBusBeforeOverRide_Route { get; set; }
        public string Days { get; set; }
        public int? StudentID { get; set; }
        public string Direction { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Nullable fields here mirror server values that may be absent.
        /// </summary>
        public int? TRexID { get; set; }
        public int? Satorder { get; set; }
        public string VisibleRouteID { get; set; }
        public string Bus { get; set; }
        public DateTime? AnchorTime { get; set; }
        public string School { get; set; }
        public string PickupStop { get; set; }
        public string DropoffStop { get; set; }
        public DateTime? PickupTime { get; set; }
        public DateTime? DropoffTime { get; set; }
        public string RouteDescription { get; set; }
        public string IsAShuttle { get; set; }
        public int? RouteID { get; set; }

        /// <summary>
        /// The total time, in seconds, to get to the bus stop on the students route.
        /// </summary>
        /// <value>The origin to start time.</value>
        public int? RouteTime { get; set; }
        public double? PickupLatitude { get; set; }
        public double? PickupLongitude { get; set; }
        public double? DropoffLatitude { get; set; }
        public double? DropoffLongitude { get; set; }

        /// <summary>
        /// The Origin To Start Time is the time, in seconds, to get to the bus stop.
        /// </summary>
        /// <value>The origin to start time.</value>
        public int? OriginToStartTime { get; set; }
        public int? EndToDestinationTime { get; set; }
        public DateTime? RouteStartTime { get; set; }
        public DateTime? RouteEndTime { get; set; }

        /// <summary>
        /// Not communicated. Used to store the subscriptions bus stop value.
        /// </summary>
        /// <value>The bus stop.</value>
        public string BusStop { get; set; }   // Added by mobile app
        /// <summary>
        /// Not communicated. Used to store the subscriptions bus stop time.
        /// </summary>
        /// <value>The bus stop.</value>
        public DateTime BusStopTime { get; set; }   // Added by mobile app
        /// <summary>
        /// Not communicated. Used to store the subscriptions bus stop longitude to be used to navigate from where the parent is currently located to the location of the bus stop.
        /// </summary>
        /// <value>The bus stop longitude.</value>
        public double BusStopLongitude { get; set; }  // Added by mobile app
        /// <summary>
        /// Not communicated. Used to store the subscriptions bus stop latitude to be used to navigate from where the parent is currently located to the location of the bus stop.
        /// </summary>
        /// <value>The bus stop latitude.</value>
        public double BusStopLatitude { get; set; }  // Added by mobile app

        /// <summary>
        /// These are nullable here and non-nullable in RouteData, where a missing value becomes 0.
        /// </summary>
        public int? PickupRouteDetailID { get; set; }
        public int? DropOffrouteDetailID { get; set; }
    }

    public class StudentAddress {
        public int RecordID { get; set; }
        public int StudentID { get; set; }
        public string AddressType { get; set; }
        public string HouseNumber { get; set; }
        public string Street { get; set; }
        public string ApartmentBox { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        /// <summary>
        /// Integer-encoded coordinates; the scale is not set here, so do not treat them as degrees.
        /// </summary>
        public int? X { get; set; } // longitude represented as an int
        public int? Y { get; set; } // latitude represented as an int
        public string ManualLocation { get; set; }
        public int? AddressChecksum { get; set; }
        /// <summary>
        /// Display position, kept separate from X/Y.
        /// </summary>
        public int? DisplayX { get; set; } // display longitude represented as an int
        public int? DisplayY { get; set; } // display latitude represented as an int
        public int? ClonedFromID { get; set; }
        public int? ChangeRequestAddressID { get; set; }
    }
}
