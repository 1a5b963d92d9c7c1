/*
 * Declares map geometry and formatting helpers: degree and radian conversion, distances between
 * coordinates or points, headings, angle normalisation, time and seconds formatting, and sorting
 * map lines by a key. It also turns a Location into text asynchronously, with an optional
 * cancellation token.
 */
namespace MyStop.Interfaces
{
    using MyStop.Models;
    using Microsoft.Maui.Graphics;
    using System.Collections.Generic;
    using Location = Microsoft.Maui.Devices.Sensors.Location;
    public interface IMapHelper
    {
        double DegtoRad(double val);
        double DistanceBetweenPoints(double lat1, double lon1, double lat2, double lon2);
        double DistanceBetweenSPoints(Point pt1, Point pt2);
        string FormatSeconds(double sec);
        string FormatTime(System.DateTime timeArrive);
        DateTime GetAdjustedDateTime(DateTime dateTime, string shiftHours);
        Task<string> GetCurrentLocationAsync(Location p);
        Task<string> GetCurrentLocationAsync(Location p, CancellationToken token);
        /// <summary>
        /// Returns a distance and also hands back the closest point through the out parameter.
        /// </summary>
        double GetLatLongDistance(Point pt, Point p1, Point p2, out Point closest);
        double HeadingBetween(double lon1, double lat1, double lon2, double lat2);
        double NormalizeAngleDegrees(double angle);
        List<MapLine> QuickSort(List<MapLine> arr, string key);
        double RadtoDeg(double val);
    }
}
