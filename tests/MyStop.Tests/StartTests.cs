/*
 * Checks the app's start on a Phone: the loading page comes before the district picker, and an
 * offline phone ends on the network error text without reaching the picker.
 */
namespace MyStop.Tests;

public class StartTests
{
    [Fact]
    public async Task FirstStartOpensOnLoadingPageThenPicksTheDistrict()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run().Text;

        Assert.Contains("== LoadingPage", screen);
        Assert.Contains("== SchoolPickerPage", screen);
        Assert.True(screen.IndexOf("== LoadingPage") < screen.IndexOf("== SchoolPickerPage"));
    }

    [Fact]
    public async Task WithoutANetworkTheStartEndsOnTheNetworkError()
    {
        await using var service = new Service();
        // The phone has no network; the retry message must show at start and the final error after
        // the wait 13 step.
        var screen = new Phone(service, offline: true).Run("wait 13");

        Assert.Contains("label pageLabel: Network Not Found... Checking again in few seconds..", screen.AtStart);
        Assert.Contains("label pageLabel: Network Error!  Your phone is not connected to WiFi or Cellular data.", screen.After("wait 13"));
        Assert.DoesNotContain("== SchoolPickerPage", screen.Text);
    }
}
