using MyStop.Interfaces;
using MyStop.Models;
using Location = Microsoft.Maui.Devices.Sensors.Location;

namespace MyStop.Helpers
{
    /// <summary>
    /// Map geometry for the bus and its route. Points carry longitude in X and latitude in Y;
    /// distances are in kilometres, headings in degrees clockwise from north.
    /// </summary>
    public class MapHelper : IMapHelper
    {
        const double EarthRadiusKm = 6367;

        public double DegtoRad(double val) => val * Math.PI / 180;

        public double RadtoDeg(double val) => val * 180 / Math.PI;

        public double DistanceBetweenPoints(double lat1, double lon1, double lat2, double lon2)
        {
            var dLat = DegtoRad(lat2 - lat1);
            var dLon = DegtoRad(lon2 - lon1);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                    Math.Cos(DegtoRad(lat1)) * Math.Cos(DegtoRad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return EarthRadiusKm * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        public double DistanceBetweenSPoints(Point pt1, Point pt2) => DistanceBetweenPoints(pt1.Y, pt1.X, pt2.Y, pt2.X);

        public string FormatSeconds(double sec) => TimeSpan.FromSeconds(sec).ToString(@"hh\:mm\:ss");

        public string FormatTime(DateTime timeArrive) => timeArrive.ToString("h:mm tt");

        /// <summary>
        /// Moves the time by the district's shift in hours; a missing or non-numeric shift leaves
        /// it as it is.
        /// </summary>
        public DateTime GetAdjustedDateTime(DateTime dateTime, string shiftHours) =>
            int.TryParse(shiftHours, out var hours) ? dateTime.AddHours(hours) : dateTime;

        public Task<string> GetCurrentLocationAsync(Location p) => GetCurrentLocationAsync(p, CancellationToken.None);

        /// <summary>
        /// The street at the position, or an empty string when none is known.
        /// </summary>
        public async Task<string> GetCurrentLocationAsync(Location p, CancellationToken token)
        {
            try
            {
                var placemarks = await Geocoding.Default.GetPlacemarksAsync(p.Latitude, p.Longitude).WaitAsync(token);
                return placemarks?.FirstOrDefault()?.Thoroughfare ?? string.Empty;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Sentry.SentrySdk.CaptureException(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Projects pt onto the segment p1-p2 (longitude scaled by the latitude so the projection
        /// is square on the ground).
        /// </summary>
        public double GetLatLongDistance(Point pt, Point p1, Point p2, out Point closest)
        {
            var scale = Math.Cos(DegtoRad(pt.Y));
            var dx = (p2.X - p1.X) * scale;
            var dy = p2.Y - p1.Y;
            var lengthSquared = dx * dx + dy * dy;
            var t = lengthSquared == 0 ? 0 : ((pt.X - p1.X) * scale * dx + (pt.Y - p1.Y) * dy) / lengthSquared;
            t = Math.Clamp(t, 0, 1);
            closest = new Point(p1.X + t * (p2.X - p1.X), p1.Y + t * (p2.Y - p1.Y));
            return DistanceBetweenSPoints(pt, closest);
        }

        public double HeadingBetween(double lon1, double lat1, double lon2, double lat2)
        {
            var dLon = DegtoRad(lon2 - lon1);
            var y = Math.Sin(dLon) * Math.Cos(DegtoRad(lat2));
            var x = Math.Cos(DegtoRad(lat1)) * Math.Sin(DegtoRad(lat2)) -
                    Math.Sin(DegtoRad(lat1)) * Math.Cos(DegtoRad(lat2)) * Math.Cos(dLon);
            return NormalizeAngleDegrees(RadtoDeg(Math.Atan2(y, x)));
        }

        public double NormalizeAngleDegrees(double angle) => (angle % 360 + 360) % 360;

        /// <summary>
        /// Returns the lines ordered by the MapLine property named by key.
        /// </summary>
        public List<MapLine> QuickSort(List<MapLine> arr, string key)
        {
            var property = typeof(MapLine).GetProperty(key)!;
            return arr.OrderBy(line => property.GetValue(line)).ToList();
        }
    }
}
