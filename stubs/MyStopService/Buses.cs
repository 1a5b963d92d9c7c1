// Stand-in for the MyStop services: routes, buses and students as the app reads them, worked out
// from the data file for the current time.
namespace MyStopService;

public class Buses(Store store)
{
    public Route? RouteOf(District district, Student student) =>
        district.Routes.FirstOrDefault(r => r.Name == student.Route);

    public Vehicle? VehicleOf(District district, Route route) =>
        district.Vehicles.FirstOrDefault(v => v.RPVehicleId == route.Vehicle);

    /// <summary>Where the bus is now: between the two fixes around this moment, parked before the first and after the last.</summary>
    public object BusData(District district, Route route, DateTime now)
    {
        var vehicle = VehicleOf(district, route)!;
        var seconds = (now - store.RouteStart(route)).TotalSeconds;
        var fixes = vehicle.Fixes;
        var active = seconds >= fixes[0].Seconds && seconds <= fixes[^1].Seconds;
        var next = fixes.FindIndex(f => f.Seconds > seconds);
        Fix from, to;
        double share;
        if (next <= 0)
        {
            (from, to, share) = next == 0 ? (fixes[0], fixes[1], 0) : (fixes[^2], fixes[^1], 1);
        }
        else
        {
            (from, to) = (fixes[next - 1], fixes[next]);
            share = (seconds - from.Seconds) / (to.Seconds - from.Seconds);
        }
        return Position(vehicle, from.Latitude + (to.Latitude - from.Latitude) * share,
            from.Longitude + (to.Longitude - from.Longitude) * share, Heading(from, to), now, active);
    }

    /// <summary>The last two fixes the bus sent before now, older first.</summary>
    public IEnumerable<object> RecentFixes(District district, Vehicle vehicle, DateTime now)
    {
        var route = district.Routes.First(r => r.Name == vehicle.Route);
        var start = store.RouteStart(route);
        var fixes = vehicle.Fixes;
        var sent = fixes.Select((f, i) => (f, i)).Where(x => start.AddSeconds(x.f.Seconds) <= now).TakeLast(2);
        return sent.Select(x => Position(vehicle, x.f.Latitude, x.f.Longitude,
            Heading(fixes[Math.Max(0, x.i - 1)], fixes[Math.Max(1, x.i)]), start.AddSeconds(x.f.Seconds), x.i < fixes.Count - 1));
    }

    static object Position(Vehicle vehicle, double latitude, double longitude, double heading, DateTime at, bool active) => new
    {
        RPVehicleId = vehicle.RPVehicleId,
        IsActive = active,
        ClosestStreet = "",
        Latitude = latitude,
        Longitude = longitude,
        Heading = heading.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
        HeadingDegrees = heading,
        Route = vehicle.Route,
        LogTime = at,
        CurrentServerTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
        OrigBusBeforeOverRide_Vehicle = "",
    };

    static double Heading(Fix from, Fix to)
    {
        var lat1 = from.Latitude * Math.PI / 180;
        var lat2 = to.Latitude * Math.PI / 180;
        var dLon = (to.Longitude - from.Longitude) * Math.PI / 180;
        var angle = Math.Atan2(Math.Sin(dLon) * Math.Cos(lat2), Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon));
        return (angle * 180 / Math.PI + 360) % 360;
    }

    /// <summary>The route as the app draws it, with the stop and its scheduled time.</summary>
    public object RouteData(District district, Student student, Route route)
    {
        var start = store.RouteStart(route);
        var stopTime = start.AddSeconds(SecondsToStop(route, student));
        return new
        {
            Route = route.Name,
            StopLatitude = student.StopLatitude,
            StopLongitude = student.StopLongitude,
            PickupRouteDetailID = route.Direction == "I" ? student.StopRouteDetailID : 0,
            DropOffrouteDetailID = route.Direction == "O" ? student.StopRouteDetailID : 0,
            MapLines = route.MapLines,
            ScheduledBusStopTime = stopTime.ToString("h:mm tt"),
            DtSchedBusStopTime = stopTime,
            ScheduledBusStopTimeWithRouteShift = "",
            ScheduledBusStopTimeWithRouteShiftReason = "",
            RouteStartTime = start,
            RouteEndTime = start.AddSeconds(route.MapLines.Sum(l => l.TimeOffset)),
            OrigBusBeforeOverRide_Route = "",
            CurrentRpVehicleId = route.Vehicle,
        };
    }

    /// <summary>Scheduled seconds from the route's start until the bus is level with the stop.</summary>
    static double SecondsToStop(Route route, Student student)
    {
        var seconds = 0.0;
        foreach (var line in route.MapLines.OrderBy(l => l.Sequence))
        {
            if (line.RouteDetailID == student.StopRouteDetailID)
            {
                var dx = line.Longitude2 - line.Longitude1;
                var dy = line.Latitude2 - line.Latitude1;
                var share = ((student.StopLongitude - line.Longitude1) * dx + (student.StopLatitude - line.Latitude1) * dy) / (dx * dx + dy * dy);
                return seconds + Math.Clamp(share, 0, 1) * line.TimeOffset;
            }
            seconds += line.TimeOffset;
        }
        return seconds;
    }

    /// <summary>A student as the login and vehicle data replies carry them.</summary>
    public object StudentRecord(District district, Student student, DateTime now, IEnumerable<object>? scans = null)
    {
        var route = RouteOf(district, student);
        var start = route == null ? (DateTime?)null : store.RouteStart(route);
        return new
        {
            student.RecordID,
            student.VisibleID,
            student.LastName,
            student.FirstName,
            Routes = route == null ? [] : new[]
            {
                new
                {
                    StudentID = student.RecordID,
                    route.Direction,
                    VisibleRouteID = route.Name,
                    Bus = route.Vehicle,
                    RouteStartTime = start,
                    RouteEndTime = start!.Value.AddSeconds(route.MapLines.Sum(l => l.TimeOffset)),
                    BusStopLatitude = student.StopLatitude,
                    BusStopLongitude = student.StopLongitude,
                    PickupRouteDetailID = route.Direction == "I" ? student.StopRouteDetailID : (int?)null,
                    DropOffrouteDetailID = route.Direction == "O" ? student.StopRouteDetailID : (int?)null,
                },
            },
            MatchedRoute = route == null ? null : RouteData(district, student, route),
            MatchedBusData = route == null ? null : BusData(district, route, now),
            Addresses = Array.Empty<object>(),
            StudentScans = scans ?? [],
        };
    }

    /// <summary>Today's scans of a student, grouped as the app reads them.</summary>
    public object StudentScans(Student student)
    {
        var scans = student.Scans
            .Select(s => new
            {
                ScanTime = store.Started.AddMinutes(-s.MinutesBeforeStart),
                s.Latitude,
                s.Longitude,
                PlannedVisibleRouteID = s.Route,
                RPVehicleID = s.Vehicle,
                ClosestStreet = "",
                s.Route,
            })
            .Where(s => s.ScanTime.Date == DateTime.Today)
            .ToList();
        return new { StudentID = student.RecordID, GPSTagID = "", Name = student.FirstName + " " + student.LastName, Scans = scans };
    }
}
