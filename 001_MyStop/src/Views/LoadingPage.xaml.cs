/*
 * Checks for internet access when the page appears, retrying while its label reports the wait. If
 * access is found, the app's main page is replaced by the page that Utilities.GetLandingPage
 * returns. If not, the label shows an error message and the activity indicator stops.
 */
using MyStop.Helpers;

namespace MyStop.Views;

public partial class LoadingPage : ContentPage
{
	public LoadingPage()
	{
		InitializeComponent();
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
        var connected = await CheckInternet();
        if (connected)
        {
            if (Application.Current != null)
                Application.Current.MainPage = await Utilities.GetLandingPage().ConfigureAwait(true);
        }
		else
        {
            pageLabel.Text = "Network Error!  Your phone is not connected to WiFi or Cellular data. Please check your mobile settings and restart the app.";
            pageLabel.HorizontalTextAlignment = TextAlignment.Center;
            pageLabel.Margin = new(20, 0, 20, 20);
            pageLabel.FontSize = 20;
            loadingActivity.IsRunning = false;
            loadingActivity.IsRunning = false;
		}
	}

	async Task<bool> CheckInternet()
	{
		var connected = false;
        int attempts = 3; //check network 3 times before declaring no internet
		while (!connected && attempts > 0) {
            if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet)
            {
                connected = true;
            }
			else
            {
                pageLabel.Text = "Network Not Found... Checking again in few seconds..";
				// Resuming on the captured context keeps later label updates on the UI thread. The
				// delay also runs after the third failed check, so having no network costs about
				// 12 seconds before the method returns false.
				await Task.Delay(4000).ConfigureAwait(true);
			}
		attempts -- ;

		}
		return connected;
	}
}
