// Stand-in for the MyStop services: the data file and what changes while the service runs.
using System.Text.Json;

namespace MyStopService;

public class Fix
{
    public double Seconds { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}

public class Vehicle
{
    public string RPVehicleId { get; set; } = "";
    public string Route { get; set; } = "";
    public List<Fix> Fixes { get; set; } = [];
}

public class MapLine
{
    public int RouteDetailID { get; set; }
    public int Sequence { get; set; }
    public double Latitude1 { get; set; }
    public double Longitude1 { get; set; }
    public double Latitude2 { get; set; }
    public double Longitude2 { get; set; }
    public double TimeOffset { get; set; }
    public string CalculatedType { get; set; } = "";
}

public class Route
{
    [System.Text.Json.Serialization.JsonPropertyName("Route")]
    public string Name { get; set; } = "";
    public string Direction { get; set; } = "I";
    public double StartOffsetMinutes { get; set; }
    public string Vehicle { get; set; } = "";
    public List<MapLine> MapLines { get; set; } = [];
}

public class Scan
{
    public double MinutesBeforeStart { get; set; }
    public string Route { get; set; } = "";
    public string Vehicle { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}

public class Student
{
    public int RecordID { get; set; }
    public string VisibleID { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string? Route { get; set; }
    public int StopRouteDetailID { get; set; }
    public double StopLatitude { get; set; }
    public double StopLongitude { get; set; }
    public List<Scan> Scans { get; set; } = [];
}

public class Parent
{
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string Email { get; set; } = "";
    public string LoginGUID { get; set; } = "";
    public bool Locked { get; set; }
    public int SelectedStudentID { get; set; }
    public List<int> Students { get; set; } = [];
    /// <summary>Notification types the parent is subscribed to.</summary>
    public List<int> Notifications { get; set; } = [];
    /// <summary>Devices the parent has used; only these may be sent forgotten login details.</summary>
    public HashSet<string> Devices { get; set; } = [];
    /// <summary>The password as the app encodes it; the plain one from the file is encoded at load.</summary>
    public string EncodedPassword { get; set; } = "";
}

public class Subject
{
    public int RecordId { get; set; }
    public string SubjectName { get; set; } = "";
    public bool Active { get; set; }
}

public class Opc
{
    public bool OpcEnabled { get; set; }
    public bool AllowAnonymous { get; set; }
    public List<Subject> Subjects { get; set; } = [];
}

public class District
{
    public int RecordID { get; set; }
    public string Account { get; set; } = "";
    public string State { get; set; } = "";
    public string City { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Path { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public bool Internal { get; set; }
    public string ContactPhone { get; set; } = "";
    public string ContactEmail { get; set; } = "";
    public string PasswordRetrieval { get; set; } = "0";
    public double ProximityBusSegment { get; set; }
    public Dictionary<string, string> Preferences { get; set; } = [];
    public Opc Opc { get; set; } = new();
    public List<Route> Routes { get; set; } = [];
    public List<Vehicle> Vehicles { get; set; } = [];
    public List<Student> Students { get; set; } = [];
    public List<Parent> Parents { get; set; } = [];
}

public record Session(string Id, District District, Parent Parent, DateTime Expires);

public record Kept(DateTime At, string District, string What, JsonElement Body);

public class Store
{
    public string ServiceVersion { get; set; } = "";
    public double SessionMinutes { get; set; } = 60;
    public List<District> Districts { get; set; } = [];

    /// <summary>Routes start relative to this moment, so a run at any hour finds buses moving.</summary>
    public DateTime Started { get; } = DateTime.Now;

    public Dictionary<string, Session> Sessions { get; } = [];
    /// <summary>Messages sent to districts, push registrations and login details mailed out.</summary>
    public List<Kept> Messages { get; } = [];
    public List<Kept> Registrations { get; } = [];
    public List<Kept> Mail { get; } = [];

    public static Store Load(string path)
    {
        var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        foreach (var parent in store.Districts.SelectMany(d => d.Parents))
        {
            parent.EncodedPassword = Encode(parent.Password);
        }
        return store;
    }

    /// <summary>The app's password encoding (DataHelper.Encrypt); passwords are compared in this form.</summary>
    public static string Encode(string value)
    {
        if (value.Any(c => c > 255))
        {
            return "";
        }
        var result = new System.Text.StringBuilder();
        ushort key = 19937;
        foreach (var c in value)
        {
            var bt = (byte)(c ^ (key >> 8));
            key = unchecked((ushort)((bt + key) * 52845 + 22719));
            result.Append(bt.ToString("X2"));
        }
        return result.ToString();
    }

    public DateTime RouteStart(Route route) =>
        new DateTime(Started.Year, Started.Month, Started.Day, Started.Hour, Started.Minute, 0).AddMinutes(route.StartOffsetMinutes);
}
