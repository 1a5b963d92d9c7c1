/*
 * Record of one student scan with its time, position, vehicle and route. StudentNameSort builds
 * the display and sort key from the name, vehicle and route fields.
 */
namespace MyStop.Models
{
    public class Scan
    {
        public Student Student { get; set; }
        public DateTime ScanTime { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Location { get; set; } = string.Empty;
        public int StudentId { get; set; }
        public string RPVehicleId { get; set; } = string.Empty;
        //------------new fields
        public string RPRoute { get; set; } = string.Empty;
        public string StudentName { get; set; } = string.Empty;
        public string ScanTimeString { get; set; } = string.Empty;
        public string VehicleLbl { get; set; } = string.Empty;
        public string RouteLbl { get; set; } = string.Empty;

        //----------------------------------------
        //DO NOT DELETE BELOW!
        //-----------------------------------------
        public string StudentNameSort
        {
            get
            {
                // A null or empty name gives "?", so those scans share one key.
                if (StudentName == null || StudentName == string.Empty)
                {
                    return "?";
                }

                // Joins the parts with an HTML line break and no separators; for example, name
                // "S", VehicleLbl "Bus ", RPVehicleId "12", RouteLbl " Rt ", RPRoute "A" gives
                // "S<br/>Bus 12 Rt A".
                return $"{StudentName}<br/>{VehicleLbl}{RPVehicleId}{RouteLbl}{RPRoute}";

            }
        }
        //-----------------------------------------
        //DO NOT DELETE ABOVE!
        //-----------------------------------------
    }
}
