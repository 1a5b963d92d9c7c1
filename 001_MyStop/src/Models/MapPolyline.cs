namespace MyStop.Models
{
    /// <summary>
    /// One route segment to draw; colorCode is the segment's CalculatedType.
    /// </summary>
    public class MapPolyline
    {
        public string colorCode { get; set; } = string.Empty;
        public double latitude1 { get; set; }
        public double longitude1 { get; set; }
        public double latitude2 { get; set; }
        public double longitude2 { get; set; }
    }
}
