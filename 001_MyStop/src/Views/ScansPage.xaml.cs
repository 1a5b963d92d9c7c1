/*
 * Each time the page appears with a signed-in user, it fetches the latest scans while a busy
 * indicator shows, then lists the user's grouped scans.
 */
using MyStop.Helpers;
using MyStop.Interfaces;

namespace MyStop.Views;

public partial class ScansPage : ContentPage
{
	public ScansPage()
	{
		InitializeComponent();
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		
		if (App.user == null) return;
		
		await RefreshData();
	}

	private async Task RefreshData()
	{
		var dataHelper = ServiceHelper.GetService<IDataHelper>();

		BusyIndicator.Show("", false);

		await dataHelper.GetLatestScans();
		
		BusyIndicator.Hide();
		
		// App.user is checked again because it may have become null during the awaited fetch.
		if (App.user != null)
			lstScans.ItemsSource = App.user.ScansGrouped;
	}
}
