/*
 * Drives a Phone against an in-memory Service through the Scans tab and checks the screen text:
 * today's scans grouped under each student, the district preference that picks the group heading,
 * and an empty list for a district without student tracking.
 */
namespace MyStop.Tests;

/// <summary>The Scans tab: the students' scans on and off the bus.</summary>
public class ScansTests
{
    /// <summary>
    /// Writes the scan field preference of district NVS-1001 straight into the Service's store, run
    /// as an Action between phone steps so the next Scans visit reads it.
    /// </summary>
    static void Display(Service service, string fields) =>
        service.Store.Districts.Single(d => d.Serial == "NVS-1001").Preferences["MSStuScanFieldDisplay"] = fields;

    [Fact]
    public async Task TodaysScansAreGroupedUnderEachStudent()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([.. LoginTests.LogInAsJane, "tab Scans"]);

        var scans = screen.After("tab Scans");
        Assert.Contains("list lstScans: 2 groups", scans);
        Assert.Matches(@"# Ben Doe / Vehicle: 207, Route: 7\n    - \d\d:\d\d [AP]M / Lake Road\n    - \d\d:\d\d [AP]M / School Lane\n  # Ava Doe / Vehicle: 112, Route: 12\n    - \d\d:\d\d [AP]M / Cedar Avenue", scans);
        Assert.Contains("label: Scans are shown for today only", scans);
    }

    [Fact]
    public async Task TheDistrictChoosesWhetherRouteOrVehicleIsShown()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([
            .. LoginTests.LogInAsJane,
            (Action)(() => Display(service, "1")),
            "tab Scans",
            "tab Map",
            (Action)(() => Display(service, "2")),
            "tab Scans"]);

        // With preference 1 the heading shows the route and with 2 the vehicle; going to Map and
        // back makes the Scans tab render again with the new value.
        Assert.Contains("# Ben Doe / Route: 7\n", screen.After("tab Scans"));
        Assert.Contains("# Ben Doe / Vehicle: 207\n", screen.After("tab Scans", 2));
    }

    [Fact]
    public async Task ADistrictWithoutStudentTrackingShowsNoScans()
    {
        await using var service = new Service();
        // A scan is added to a Red River student, so an empty list can only come from the
        // district's setting and not from missing data.
        service.Store.Districts.Single(d => d.Serial == "RRV-2002").Students[0].Scans.Add(new MyStopService.Scan { MinutesBeforeStart = 1, Route = "3", Vehicle = "303" });
        var screen = new Phone(service).Run("tap btnAllSchool", "select Red River", "tap btnOK", "type entUsername dberg", "type entPassword river2020", "tap btnLogin", "tab Scans");

        Assert.Contains("list lstScans: 0 groups", screen.After("tab Scans"));
    }
}
