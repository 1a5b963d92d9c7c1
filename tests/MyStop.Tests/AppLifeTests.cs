/*
 * Drives the app through sleep, resume, links and login, each test on a fresh service. Each check
 * reads the printed output that follows a given use of a command, or what the service kept in its
 * Store. Action steps change the service's data partway through a run, and the harness runs each
 * one only after the commands before it have finished.
 */
namespace MyStop.Tests;

/// <summary>What the app does around its pages: sleep and resume, app links, push registration.</summary>
public class AppLifeTests
{
    [Fact]
    public async Task SleepStopsTheMapRefreshAndResumeStartsItAgainWithTheStudentPicker()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([.. LoginTests.LogInAsJane, "sleep", "wait 22", "resume", "wait 22", "pick pickerStudent Ben Doe"]);

        // The first wait 22 falls between sleep and resume, so no refresh may print there. The
        // second follows resume, where the refresh and the bus position must show again.
        Assert.DoesNotContain("Refreshing data", screen.After("wait 22", 1));
        Assert.Contains("[busy] Refreshing data...", screen.After("wait 22", 2));
        Assert.Contains("label lblFooterText1: Bus 112 is at Cedar Avenue.", screen.After("wait 22", 2));
        // Picking Ben after resume must still switch the footer to his bus.
        Assert.Contains("label lblFooterText1: Bus 207 is not active.", screen.After("pick pickerStudent Ben Doe"));
    }

    [Fact]
    public async Task ResumeChecksTheLoginAgain()
    {
        await using var service = new Service();
        // Changing the encoded password while the phone sleeps leaves the password the phone saved
        // at login stale, so the check on resume must fail and send the user back to LoginPage.
        var screen = new Phone(service).Run([
            .. LoginTests.LogInAsJane,
            "sleep",
            (Action)(() => service.Store.Districts.SelectMany(d => d.Parents).Single(p => p.UserName == "jdoe").EncodedPassword = MyStopService.Store.Encode("changed#1")),
            "resume",
            "wait 22"]);

        Assert.Contains("[alert] My Stop: Unable to authenticate the user credentials", screen.After("wait 22"));
        Assert.Contains("== LoginPage", screen.After("wait 22"));
    }

    [Fact]
    public async Task AnAppLinkStartsTheAppAgainAndOtherLinksAreIgnored()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([.. LoginTests.LogInAsJane, "link https://example.com/mystop/", "link ixrolia.garbero://mystop/open"]);

        // The https link must show no page at all, while the custom-scheme link must pass through
        // LoadingPage before MapPage.
        Assert.DoesNotContain("==", screen.After("link https://example.com/mystop/"));
        var link = screen.After("link ixrolia.garbero://mystop/open");
        Assert.Contains("== LoadingPage", link);
        Assert.True(link.IndexOf("== LoadingPage") < link.IndexOf("== MapPage"));
    }

    [Fact]
    public async Task LoginRegistersThePhoneForPushes()
    {
        await using var service = new Service();
        var phone = new Phone(service);
        phone.Run(LoginTests.LogInAsJane);

        var registration = Assert.Single(service.Store.Registrations);
        var deviceId = File.ReadAllText(Path.Combine(phone.Folder, "device-id"));
        Assert.Equal("NVS-1001", registration.District);
        // The fourth tag is the login GUID that LoginTests expects under LoginGuidKey, and the
        // last is the id the app wrote into its device folder.
        Assert.Equal(["NVS-1001", "ixrolia", "android", "5f0c2a8e-0d1b-4f7e-9a51-2b6c7d8e9f01", deviceId],
            registration.Body.GetProperty("Tags").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal("Android", registration.Body.GetProperty("DeviceType").GetString());
        Assert.Equal(deviceId, registration.Body.GetProperty("DeviceId").GetString());
    }
}
