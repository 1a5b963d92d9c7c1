/*
 * Scan history for one student: its id, tag id, name and a list of StudentScan records, each with
 * a time, position, route and vehicle.
 */
using System.Collections.Generic;

namespace MyStop.Models
{
    public class StudentScanData
    {
        public int StudentID { get; set; }
        public string GPSTagID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public List<StudentScan> Scans { get; set; }
    }

    public class StudentScan
    {
        /// <summary>
        /// Nullable, so a scan without a time keeps null rather than a default date.
        /// </summary>
        public DateTime? ScanTime { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string PlannedVisibleRouteID { get; set; } = string.Empty;
        public string RPVehicleID { get; set; } = string.Empty;
        public string ClosestStreet { get; set; } = string.Empty;
        //----------------------new field
        public string Route { get; set; } = string.Empty;
    }
}
