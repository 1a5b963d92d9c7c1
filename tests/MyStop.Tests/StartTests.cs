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
}
