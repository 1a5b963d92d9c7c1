// Stand-in for the district directory and each district's MyStop service, answering what the app
// sends (see the README): districts, logins and sessions, buses, scans, notification settings,
// accounts, messages and push registrations, from data.json and what the app sends.
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;

namespace MyStopService;

public static class ServiceHost
{
    const string LockedText = "Your user account is locked. Please contact your school district.";
    const string LockedPhrase = "The user account is locked";

    public static WebApplication Create(string[] args, string? dataFile = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var store = Store.Load(dataFile ?? builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
        if (builder.Configuration["session-seconds"] is { } seconds)
        {
            store.SessionMinutes = double.Parse(seconds) / 60;
        }
        builder.Services.AddSingleton(store);
        var app = builder.Build();
        MapDirectory(app, store);
        MapDistricts(app, store, new Buses(store));
        return app;
    }

    /// <summary>The address the service listens on; district services are found under it.</summary>
    static string BaseUrl(HttpContext context) =>
        context.RequestServices.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');

    static object Client(HttpContext context, District d, double? distance = null) => new
    {
        d.RecordID,
        d.Account,
        d.Serial,
        Street = "",
        d.City,
        d.State,
        PostalCode = "",
        Country = "US",
        ServiceUrl = $"{BaseUrl(context)}/{d.Path}/",
        AppType = 1,
        d.Latitude,
        d.Longitude,
        Distance = distance,
    };

    static void MapDirectory(WebApplication app, Store store)
    {
        IResult Closest(HttpContext context, JsonElement body, bool includeInternal)
        {
            var here = (lat: body.Number("Latitude"), lon: body.Number("Longitude"));
            var range = body.Number("Distance");
            var clients = store.Districts.Where(d => includeInternal || !d.Internal)
                .Select(d => (d, meters: Meters(here.lat, here.lon, d.Latitude, d.Longitude)))
                .Where(x => x.meters <= range)
                .OrderBy(x => x.meters)
                .Select(x => Client(context, x.d, x.meters));
            return Results.Json(new { Clients = clients });
        }

        IResult All(HttpContext context, bool includeInternal) =>
            Results.Json(new { Clients = store.Districts.Where(d => includeInternal || !d.Internal).Select(d => Client(context, d)) });

        app.MapPost("/api/ClientList/getclosest", (HttpContext c, JsonElement body) => Closest(c, body, false));
        app.MapPost("/api/ClientList/getclosestinternal", (HttpContext c, JsonElement body) => Closest(c, body, true));
        app.MapGet("/api/ClientList/getall", (HttpContext c) => All(c, false));
        app.MapGet("/api/ClientList/getallinternal", (HttpContext c) => All(c, true));
        app.MapGet("/api/ClientListAdmin/getclientbyserialnumber/{serial}", (HttpContext c, string serial) =>
            store.Districts.FirstOrDefault(d => d.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase)) is { } d
                ? Results.Json(Client(c, d))
                : Results.NotFound());
    }

    static void MapDistricts(WebApplication app, Store store, Buses buses)
    {
        var api = app.MapGroup("/{district}/api").AddEndpointFilter(async (context, next) =>
        {
            var path = (string)context.HttpContext.GetRouteValue("district")!;
            var district = store.Districts.FirstOrDefault(d => d.Path == path);
            if (district == null)
            {
                return new Refusal(404, "Not Found");
            }
            context.HttpContext.Items[typeof(District)] = district;
            return await next(context);
        });

        District D(HttpContext c) => (District)c.Items[typeof(District)]!;

        Session? SessionOf(HttpContext c)
        {
            lock (store)
            {
                return c.Request.Headers["X-SID"].ToString() is { Length: > 0 } id && store.Sessions.TryGetValue(id, out var session) &&
                       session.District == D(c) && session.Expires > DateTime.Now
                    ? session
                    : null;
            }
        }

        // Calls that act for a parent need the session given at login; the caller's password is
        // checked again when the app asks for it (after a resume).
        IResult? Refuse(HttpContext c, JsonElement body, bool encrypted, out Session session)
        {
            session = SessionOf(c)!;
            if (session == null)
            {
                return new Refusal(401, "Session expired");
            }
            if (body.ValueKind == JsonValueKind.Object && body.Flag("NeedAuthentication") &&
                (body.Text("UserGuid") != session.Parent.LoginGUID || !PasswordMatches(session.Parent, body.Text("Password"), encrypted)))
            {
                return new Refusal(401, "Unable to authenticate the user credentials");
            }
            return session.Parent.Locked ? new Refusal(403, LockedPhrase) : null;
        }

        object Preferences(District d)
        {
            var now = DateTime.Now;
            var preferences = d.Preferences.ToDictionary(p => p.Key, p => (object)p.Value);
            preferences["ServiceVersion"] = store.ServiceVersion;
            preferences["CurrentServerHour"] = now.Hour;
            preferences["CurrentServerMinute"] = now.Minute;
            return preferences;
        }

        object ParentRecord(District d, Parent p, string? sessionId = null, Student? focus = null, IEnumerable<object>? students = null)
        {
            var now = DateTime.Now;
            var route = focus == null ? null : buses.RouteOf(d, focus);
            return new
            {
                SessionID = sessionId,
                FamilyID = "",
                ParentUserID = d.Parents.IndexOf(p) + 1,
                p.LoginGUID,
                ElinkUserEmail = p.Email,
                Students = students ?? StudentsOf(d, p).Select(s => buses.StudentRecord(d, s, now)),
                NotificationList = p.Notifications.Select(code => new { DeviceId = "", NotificationTypeCode = code, IsNotificationEnabled = true }),
                StuBusData = route == null ? null : buses.BusData(d, route, now),
                StuRouteData = route == null ? null : buses.RouteData(d, focus!, route),
                p.SelectedStudentID,
                Preferences = Preferences(d),
                d.ProximityBusSegment,
            };
        }

        IResult Login(HttpContext c, JsonElement body, bool encrypted)
        {
            var d = D(c);
            var parent = d.Parents.FirstOrDefault(p => p.UserName.Equals(body.Text("UserName"), StringComparison.OrdinalIgnoreCase));
            var school = body.Text("SchoolGUID");
            if (parent == null || !PasswordMatches(parent, body.Text("Password"), encrypted) ||
                (!string.IsNullOrEmpty(school) && school != d.Serial))
            {
                return new Refusal(401, "Unauthorized", "The username or password is not valid.");
            }
            if (parent.Locked)
            {
                return new Refusal(403, LockedPhrase, LockedText);
            }
            var session = new Session(Guid.NewGuid().ToString("N"), d, parent, DateTime.Now.AddMinutes(store.SessionMinutes));
            lock (store)
            {
                store.Sessions[session.Id] = session;
                parent.Devices.Add(body.Text("DeviceId"));
            }
            return Results.Json(ParentRecord(d, parent, session.Id, StudentsOf(d, parent).FirstOrDefault(s => s.RecordID == parent.SelectedStudentID)));
        }

        IResult VehicleData(HttpContext c, JsonElement body, bool encrypted)
        {
            if (Refuse(c, body, encrypted, out var session) is { } refused)
            {
                return refused;
            }
            // The app names the student's route, or else its bus; without either it is the selected student.
            var d = D(c);
            var students = StudentsOf(d, session.Parent).ToList();
            var route = body.Text("RouteNumber");
            var vehicle = body.Text("VehicleId");
            var focus = students.FirstOrDefault(s => !string.IsNullOrEmpty(route) && s.Route == route)
                        ?? students.FirstOrDefault(s => !string.IsNullOrEmpty(vehicle) && buses.RouteOf(d, s)?.Vehicle == vehicle)
                        ?? students.FirstOrDefault(s => s.RecordID == session.Parent.SelectedStudentID);
            return Results.Json(ParentRecord(d, session.Parent, focus: focus));
        }

        IResult Scans(HttpContext c, JsonElement body, bool encrypted)
        {
            if (Refuse(c, body, encrypted, out var session) is { } refused)
            {
                return refused;
            }
            var d = D(c);
            var asked = body.GetProperty("StuRecordList").EnumerateArray().Select(s => s.Integer("RecordID")).ToHashSet();
            var now = DateTime.Now;
            var students = StudentsOf(d, session.Parent).Where(s => asked.Contains(s.RecordID))
                .Select(s => buses.StudentRecord(d, s, now, [buses.StudentScans(s)]));
            return Results.Json(new { Students = students, Preferences = Preferences(d) });
        }

        IResult NotificationData(HttpContext c, JsonElement body, bool encrypted)
        {
            if (Refuse(c, body, encrypted, out var session) is { } refused)
            {
                return refused;
            }
            var p = session.Parent;
            return Results.Json(new
            {
                Preferences = Preferences(D(c)),
                NotificationList = p.Notifications.Select(code => new { DeviceId = body.Text("DeviceId"), NotificationTypeCode = code, IsNotificationEnabled = true }),
                ElinkUserEmail = p.Email,
            });
        }

        api.MapGet("/admin/version", () => Results.Json(store.ServiceVersion));
        api.MapGet("/admin/getDistrictContactInfo", (HttpContext c) => Results.Json($"{D(c).ContactPhone};{D(c).ContactEmail}"));
        api.MapGet("/admin/GetPasswordRetrievalInfo", (HttpContext c) => Results.Json(D(c).PasswordRetrieval));
        api.MapPost("/admin/loginuserEncrypted", (HttpContext c, JsonElement body) => Login(c, body, true));
        api.MapPost("/admin/loginuser", (HttpContext c, JsonElement body) => Login(c, body, false));
        api.MapPost("/student/vehicledataEncrypted", (HttpContext c, JsonElement body) => VehicleData(c, body, true));
        api.MapPost("/student/vehicledata", (HttpContext c, JsonElement body) => VehicleData(c, body, false));
        api.MapPost("/student/studentscansEncrypted", (HttpContext c, JsonElement body) => Scans(c, body, true));
        api.MapPost("/student/studentscans", (HttpContext c, JsonElement body) => Scans(c, body, false));
        api.MapPost("/notification/notificationdataEncrypted", (HttpContext c, JsonElement body) => NotificationData(c, body, true));
        api.MapPost("/notification/notificationdata", (HttpContext c, JsonElement body) => NotificationData(c, body, false));

        api.MapPost("/student/recentvehicledata", (HttpContext c, string? rpVehicleId) =>
        {
            if (Refuse(c, default, true, out _) is { } refused)
            {
                return refused;
            }
            var vehicle = D(c).Vehicles.FirstOrDefault(v => v.RPVehicleId == rpVehicleId);
            return Results.Json(new { BusData = vehicle == null ? [] : buses.RecentFixes(D(c), vehicle, DateTime.Now) });
        });

        api.MapPost("/notification/subscribe", (HttpContext c, JsonElement body) =>
        {
            if (Refuse(c, default, true, out var session) is { } refused)
            {
                return refused;
            }
            lock (store)
            {
                foreach (var setting in body.EnumerateArray())
                {
                    var code = setting.Integer("NotificationTypeCode");
                    session.Parent.Notifications.Remove(code);
                    if (setting.Flag("IsNotificationEnabled"))
                    {
                        session.Parent.Notifications.Add(code);
                    }
                }
            }
            return Results.Ok();
        });

        api.MapGet("/admin/GetDistrictOpcInfo", (HttpContext c) => Results.Json(D(c).Opc));

        api.MapPost("/opc/sendmessage", (HttpContext c, JsonElement body) =>
        {
            var d = D(c);
            var subject = d.Opc.Subjects.FirstOrDefault(s => s.SubjectName == body.Text("MessageSubject"));
            (string, string)? error =
                !d.Opc.OpcEnabled ? ("Messaging unavailable", "This school district does not accept messages.")
                : SessionOf(c) == null && !d.Opc.AllowAnonymous ? ("Not signed in", "Please log in again to send a message.")
                : new[] { "RequestorName", "RequestorEmail", "RequestorStudents", "RequestorPhone", "MessageBody" }.Any(f => string.IsNullOrWhiteSpace(body.Text(f))) || subject == null
                    ? ("Message incomplete", "Please fill out every field and choose a subject.")
                : !subject.Active ? ("Subject unavailable", $"\"{subject.SubjectName}\" is not accepting messages at this time.")
                : null;
            if (error is var (title, message))
            {
                return Results.Json(new { Error = true, ClientSideErrorTitle = title, ClientSideErrorMessage = message });
            }
            lock (store)
            {
                store.Messages.Add(new Kept(DateTime.Now, d.Serial, subject!.SubjectName, body.Clone()));
            }
            return Results.Json(new { Error = false, ClientSideErrorTitle = "", ClientSideErrorMessage = "" });
        });

        api.MapPost("/student/changepassword", (HttpContext c, JsonElement body) =>
        {
            if (SessionOf(c) is not { } session)
            {
                return new Refusal(401, "Session expired");
            }
            var p = session.Parent;
            if (p.Locked)
            {
                return Results.Text("-2");
            }
            if (body.Text("LoginGUID") != p.LoginGUID || !p.UserName.Equals(body.Text("UserName"), StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrEmpty(body.Text("NewPassword")))
            {
                return Results.Text("0");
            }
            p.EncodedPassword = body.Text("NewPassword");
            return Results.Text("1");
        });

        api.MapPost("/student/updateemail", (HttpContext c, JsonElement body) =>
        {
            if (SessionOf(c) is not { } session)
            {
                return new Refusal(401, "Session expired");
            }
            if (body.Text("LoginGUID") != session.Parent.LoginGUID || string.IsNullOrWhiteSpace(body.Text("Email")))
            {
                return Results.Text("0");
            }
            session.Parent.Email = body.Text("Email");
            return Results.Text("1");
        });

        // Forgotten login details go only to the parent's email, and only for a phone the parent
        // has used before.
        IResult Forgotten(HttpContext c, JsonElement body, Func<Parent, bool> matches, string what)
        {
            var d = D(c);
            var parent = d.Parents.FirstOrDefault(matches);
            if (parent == null)
            {
                return Results.Text("0");
            }
            if (parent.Locked)
            {
                return Results.Text("-2");
            }
            if (!parent.Devices.Contains(body.Text("DeviceId")))
            {
                return Results.Text("-3");
            }
            lock (store)
            {
                store.Mail.Add(new Kept(DateTime.Now, d.Serial, $"{what} to {parent.Email}", body.Clone()));
            }
            return Results.Text("1");
        }

        api.MapPost("/admin/forgotpassword", (HttpContext c, JsonElement body) => Forgotten(c, body,
            p => p.UserName.Equals(body.Text("UserName"), StringComparison.OrdinalIgnoreCase) && p.Email.Equals(body.Text("Email"), StringComparison.OrdinalIgnoreCase),
            "password"));
        api.MapPost("/admin/forgotusername", (HttpContext c, JsonElement body) => Forgotten(c, body,
            p => p.Email.Equals(body.Text("Email"), StringComparison.OrdinalIgnoreCase), "username"));

        api.MapPost("/admin/register", (HttpContext c, JsonElement body) =>
        {
            lock (store)
            {
                store.Registrations.Add(new Kept(DateTime.Now, D(c).Serial, body.Text("RegistrationId"), body.Clone()));
            }
            return Results.Ok();
        });
    }

    static IEnumerable<Student> StudentsOf(District d, Parent p) => d.Students.Where(s => p.Students.Contains(s.RecordID));

    static bool PasswordMatches(Parent parent, string sent, bool encrypted) =>
        sent.Length > 0 && (encrypted ? sent : Store.Encode(sent)) == parent.EncodedPassword;

    static double Meters(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = (lat2 - lat1) * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 6371000 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    static string Text(this JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    static double Number(this JsonElement body, string name) =>
        body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    static int Integer(this JsonElement body, string name) => (int)body.Number(name);

    static bool Flag(this JsonElement body, string name) => body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>A refusal with the reason phrase the app reads, and the text it shows.</summary>
    sealed class Refusal(int status, string phrase, string? body = null) : IResult
    {
        public async Task ExecuteAsync(HttpContext context)
        {
            context.Response.StatusCode = status;
            context.Features.Get<IHttpResponseFeature>()!.ReasonPhrase = phrase;
            if (body != null)
            {
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync(body);
            }
        }
    }
}
