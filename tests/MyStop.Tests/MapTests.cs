/*
 * Follows the student's bus on the Map tab after login, checking pins, route lines, the footer
 * text and whether the bus pin moves between refreshes. Each test starts its own service, whose
 * routes start relative to its own start time, so the bus is moving whenever the test runs.
 */
using System.Text.RegularExpressions;

namespace MyStop.Tests;

/// <summary>The Map tab: following the student's bus.</summary>
public class MapTests
{
    /// <summary>
    /// Cuts the bus pin's line down to its coordinates, or gives an empty string when no pin is
    /// printed, so two screens can be compared for movement.
    /// </summary>
    static string BusPin(string screen) => Regex.Match(screen, @"pin Bus \(bus\d+\) at [\d.,-]+").Value;

    [Fact]
    public async Task MapShowsTheRouteStopAndBusAndFollowsTheBus()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([.. LoginTests.LogInAsJane, "wait 11"]);

        var first = screen.After("tap btnLogin");
        var later = screen.After("wait 11");
        Assert.Contains("picker pickerStudent [Select Student]: Ava Doe\n  items: Ava Doe | Ben Doe", first);
        Assert.Contains("pin Ava Doe (student) at 44.9844,-93.2627", first);
        Assert.Contains("line #32FF32: 18 segments from 44.9600,-93.2950", first);
        Assert.Contains("line #EE82EE: 3 segments", first);
        Assert.Contains("line #87CEFA: 3 segments", first);
        Assert.Contains("label lblFooterText1: Bus 112 is at", first);
        Assert.NotEqual("", BusPin(first));
        // The pin seen after wait 11 must differ from the one at login, showing that the bus
        // moved.
        Assert.NotEqual(BusPin(first), BusPin(later));
        Assert.Contains("label lblFooterText1: Bus 112 is at Cedar Avenue.", later);
        // The estimated time may be any clock time, but the delay must be 2 to 4 minutes.
        Assert.Matches(@"label lblFooterText2: Estimated time of arrival: \d+:\d\d [AP]M\. Your bus is running [2-4] minutes late\.", later);
    }

    [Fact]
    public async Task PickingTheOtherStudentShowsThatStudentsRouteAndBus()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([.. LoginTests.LogInAsJane, "pick pickerStudent Ben Doe"]);

        var ben = screen.After("pick pickerStudent Ben Doe");
        Assert.Contains("pin Ben Doe (student) at 44.9884,-93.2569", ben);
        Assert.Contains("line #32FF32: 4 segments from 44.9924,-93.2570", ben);
        // Ben's bus 207 is not running, so the footer falls back to the schedule and reports
        // on-time.
        Assert.Contains("label lblFooterText1: Bus 207 is not active.", ben);
        Assert.Matches(@"label lblFooterText2: Estimated Time of Arrival: \d+:\d\d [AP]M \(per schedule\)\. Your route is scheduled to run on-time\.", ben);
    }

    [Fact]
    public async Task AStudentWithoutARouteHasNoActiveRoute()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([.. LoginTests.ChooseNorthValley, "type entUsername clee", "type entPassword maple#77", "tap btnLogin"]);

        Assert.Contains("label lblFooterText1: No active routes found", screen.After("tap btnLogin"));
    }

    [Fact]
    public async Task ASessionTheServiceRefusesIsLoggedInAgainSilently()
    {
        // Sessions last 5 seconds here, so within the 15-second wait the service refuses the first
        // session. Sessions ending at 2 means exactly one new login, made with no alert or login
        // page.
        await using var service = new Service("--session-seconds", "5");
        var screen = new Phone(service).Run([.. LoginTests.LogInAsJane, "wait 15"]);

        var later = screen.After("wait 15");
        Assert.DoesNotContain("[alert]", later);
        Assert.DoesNotContain("== LoginPage", later);
        Assert.Contains("label lblFooterText1: Bus 112 is at", later);
        Assert.Equal(2, service.Store.Sessions.Count);
    }

    [Fact]
    public async Task AnAccountLockedWhileFollowingTheBusIsLoggedOut()
    {
        await using var service = new Service();
        // Locking jdoe after login makes the next refresh within wait 11 log the app out.
        var screen = new Phone(service).Run([
            .. LoginTests.LogInAsJane,
            (Action)(() => service.Store.Districts.SelectMany(d => d.Parents).Single(p => p.UserName == "jdoe").Locked = true),
            "wait 11"]);

        var later = screen.After("wait 11");
        Assert.Contains("[alert] My Stop: Your user account is locked. Please contact your school district.", later);
        Assert.Contains("== LoginPage", later);
    }
}
