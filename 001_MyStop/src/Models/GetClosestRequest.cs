/*
 * Body posted to the closest-districts endpoint: app type, position and search distance.
 */
namespace MyStop.Models
{
    public class GetClosestRequest
    {
        public int AppType { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Distance { get; set; }
    }
}
