/*
 * Plain data object for one vehicle's reported position, heading, ETA and route. Its string
 * properties start as empty strings, while LogTime stays null until it is set.
 */
namespace MyStop.Models
{
    public class BusData

    {
        public string RPVehicleId { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public string ClosestStreet { get; set; } = string.Empty;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Heading { get; set; } = string.Empty;
        /// <summary>
        /// Holds a numeric heading beside the text Heading, so the two can be set independently.
        /// </summary>
        public double HeadingDegrees { get; set; }
        public string ETA { get; set; } = string.Empty;
        public string Route { get; set; } = string.Empty;
        public DateTime? LogTime { get; set; }
        public string CurrentServerTime { get; set; } = string.Empty;
        public string OrigBusBeforeOverRide_Vehicle { get; set; } = string.Empty;
    }

}
