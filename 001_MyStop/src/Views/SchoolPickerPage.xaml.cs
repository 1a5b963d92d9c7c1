/*
 * Lets the user pick a school district from the shared App.Clients list, showing either all
 * districts or the closest ones, narrowed by a debounced search box. On appearing, it polls
 * briefly for whether the closest-districts command can run and runs it, or else loads all
 * districts. Choosing an item and pressing OK stores that district's service settings, wipes the
 * saved login and replaces the main page with the login page. A hidden test button fetches every
 * district and writes a PASS or FAIL entry for each service URL to a log file named for the
 * platform.
 */
namespace MyStop.Views;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using MyStop.Models;
using MyStop.Resources.dic;
using MyStop.Interfaces;
using MyStop.Helpers;
using CommunityToolkit.Maui.Core.Platform;
using System.Linq;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using MyStop.Services;
using CommunityToolkit.Mvvm.Messaging;
using Sentry;
using System.Net;
using CommunityToolkit.Mvvm.Messaging.Messages;

public partial class SchoolPickerPage : ContentPage, IRecipient<CheckLocationMessage>
{
	/// <summary>
	/// Set by the selection handler and read by the OK handler; while null, OK clears the district
	/// settings instead.
	/// </summary>
	private Client selectedClient;
	/// <summary>
	/// Holds the pending typing delay; each keystroke cancels and replaces it, so only a full pause
	/// applies a filter.
	/// </summary>
	private CancellationTokenSource tokenSource;
	/// <summary>
	/// Milliseconds without typing before the search text is applied.
	/// </summary>
	private const int StoppedTypingTimeThreshold = 1000;
	/// <summary>
	/// Trimmed search text shorter than this shows the whole list unfiltered.
	/// </summary>
	private const int MinimumLengthThreshold = 3;
	private const bool ShouldDismissKeyboardAutomatically = true;
	/// <summary>
	/// Reset on every appearing, and set only when the polling loop found the closest command
	/// runnable.
	/// </summary>
	bool androidLocationPermissionFound;

	public SchoolPickerPage()
	{
		InitializeComponent();

		btnTestAllDistrictURL.IsVisible = false;
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();

		SetPageControlsAsync();
	}

	private async Task<bool> SetPageControlsAsync()
	{
		androidLocationPermissionFound = false;
		// OnDisappearing removes this handler, so it is registered again on each later appearing.
		if (!WeakReferenceMessenger.Default.IsRegistered<MessagingHelper.DoneGettingDistricts>(string.Empty))
		{
			// When the districts have loaded, the all button is re-enabled and the current search
			// text is applied again to the new list.
			WeakReferenceMessenger.Default.Register<MessagingHelper.DoneGettingDistricts>(string.Empty, (r, m) =>
			{
				btnAllSchool.IsEnabled = true;
				UpdateClientFilter(searchBar.Text);
				UpdateSchoolButton();
			});
		}


		// The closest command is checked up to four times (5 down to 1), with 500 ms after each
		// failed check, so the fallback comes after about 2 seconds at most.
		int attempts = 5;
		while (attempts > 1)
		{
			attempts--;
			if (!(App.CurrentApp.clientViewModel.GetClosestCommand.CanExecute(null)))
			{
				await Task.Delay(500);//wait a bit to get current location if android has permissions granted
			}
			else
			{
				attempts = 0;
				androidLocationPermissionFound = true;
			}
		}

		// Checked once more in case the command became runnable during the last delay.
		if (androidLocationPermissionFound || App.CurrentApp.clientViewModel.GetClosestCommand.CanExecute(null))
		{
			App.CurrentApp.clientViewModel.GetClosestCommand.Execute(null);
		}
		else
		{
			// Passing btnAllSchool as the sender selects the all-districts branch of that handler.
			BtnAllSchool_Clicked(btnAllSchool, new EventArgs());
		}

		cvDistrict.ItemsSource = App.Clients;

		UpdateSchoolButton();

		return true;
	}

	protected override void OnHandlerChanged()
	{
		base.OnHandlerChanged();
	}

	async void BtnOK_Clicked(object sender, EventArgs e)
	{
		// Without internet, nothing is saved and the page stays open.
		var isInternet = await MyStop.Helpers.Utilities.CheckInternet();

		if (!isInternet)
			return;

		App.CurrentApp.geolocatorViewModel.IsClientSelected = true;
		App.CurrentApp.CurrentClient = this.selectedClient;

		AppSettings.ServiceVersion = string.Empty;

		if (this.selectedClient != null)
		{
			AppSettings.DistrictRecordId = this.selectedClient.RecordID;
			AppSettings.ApiUrl = this.selectedClient.ServiceUrl;
			AppSettings.Serial = this.selectedClient.Serial;
			// Missing coordinates become 0 through GetValueOrDefault and are stored as text.
			AppSettings.LastKnownLatitude = this.selectedClient.Latitude.GetValueOrDefault().ToString();
			AppSettings.LastKnownLongitude = this.selectedClient.Longitude.GetValueOrDefault().ToString();
			AppSettings.SchoolDistrict = this.selectedClient.Account;
		}
		else
		{
			AppSettings.DistrictRecordId = 0;
			AppSettings.ApiUrl = string.Empty;
			AppSettings.Serial = string.Empty;
            AppSettings.LastKnownLatitude = string.Empty;
            AppSettings.LastKnownLongitude = string.Empty;
            AppSettings.SchoolDistrict = string.Empty;
		}

		// Marked as found even when no district was selected and the values above were cleared.
		AppSettings.IsSchoolDistrictFound = true;
		AppSettings.LoginGuid = string.Empty;
		AppSettings.LoginID = string.Empty;
		AppSettings.Password = string.Empty;
		// Login state and the cached district list are emptied before the login page replaces the
		// whole main page.
		App.user = new User();
		App.Clients?.Clear();

		MyStop.App.Current.MainPage = new LoginPage();
    }

	void BtnCancel_Clicked(object sender, EventArgs e)
	{
		App.Clients?.Clear();
        if (!string.IsNullOrEmpty(AppSettings.SchoolDistrict))
        {
            Navigation.PopModalAsync();
        }
        else {
            Navigation.PopModalAsync();
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Restores the all button's caption and drops the districts-loaded handler, so it no
        // longer updates this page's controls.
        btnAllSchool.Text = AppResources.AllSchools;
        WeakReferenceMessenger.Default.Unregister<MessagingHelper.DoneGettingDistricts>(string.Empty);
    }

    async void BtnTestAllDistrictURL_Clicked(object sender, EventArgs e)
	{
		var busyIndicator= ServiceHelper.GetService<IHud>();
        busyIndicator?.Show("Checking service url connections for all the districts...");
        await GetAllClients();
		busyIndicator?.Dismiss();
	}

	void UpdateSchoolButton()
	{
		// Each button follows whether its view-model command can run right now.
		btnAllSchool.IsEnabled = App.CurrentApp.clientViewModel.GetAllCommand.CanExecute(null);
		btnGetClosestSchool.IsEnabled = App.CurrentApp.clientViewModel.GetClosestCommand.CanExecute(null);
	}

	void BtnAllSchool_Clicked(object sender, EventArgs e)
	{
		// Both buttons are disabled first, and UpdateSchoolButton re-enables them afterwards; only
		// the branch matching the sender runs, and only if its command can run.
		btnAllSchool.IsEnabled = false;
		btnGetClosestSchool.IsEnabled = false;
		if (sender == btnAllSchool && App.CurrentApp.clientViewModel.GetAllCommand.CanExecute(null))
		{
			lblSelectSchool.Text = AppResources.AllSchools;
			App.CurrentApp.clientViewModel.GetAllCommand.Execute(null);
		}

		if (sender == btnGetClosestSchool && App.CurrentApp.clientViewModel.GetClosestCommand.CanExecute(null))
		{
			lblSelectSchool.Text = AppResources.ClosestSchools;
			App.CurrentApp.clientViewModel.GetClosestCommand.Execute(null);
		}

		UpdateSchoolButton();
	}

	/// <summary>
	/// Fetches the full district list, sorts it by account, then tests each service URL; an error
	/// response leaves the list empty, and an exception is sent to Sentry.
	/// </summary>
	static async Task GetAllClients()
	{
		List<Client> sortedList = new List<Client>();
		try
		{
			string endpoint = $"ClientList/getall";
			BusyIndicator.Show("", blockHUD: false);
			var response = await MyStopHttpClient.Azure.GetAsync(endpoint);
			BusyIndicator.Hide();

			if (response.IsSuccessStatusCode)
			{
				var resultObj = await MyStopHttpClient.Azure.GetClientData<ClientsResponse>(response);
				if (!resultObj.Error)
				{
					IEnumerable<Client> clients = resultObj.Clients;
					if (clients != null && clients.Any())
					{
						sortedList.AddRange(clients.OrderBy((Client i) => i.Account));
					}
				}
			}

			await CheckServiceUrlConnections(sortedList);
		}
		catch (Exception ex)
		{
			SentrySdk.CaptureException(ex);
			BusyIndicator.Hide();
		}
	}

	/// <summary>
	/// Each district is tested in its own try block, so a failing URL is logged as FAIL and the
	/// loop goes on; districts with a blank URL get no entry.
	/// </summary>
	private static async Task CheckServiceUrlConnections(List<Client> sortedList)
	{
		foreach (var client in sortedList)
		{
			try
			{
				string verResult = string.Empty;

				if (!string.IsNullOrWhiteSpace(client.ServiceUrl))
				{
					MyStopHttpClient newAccountClient = new MyStopHttpClient(client.ServiceUrl);

					BusyIndicator.Show("", blockHUD: false);
					HttpResponseMessage versionResult = await newAccountClient.GetAsync($"api/admin/version");
					BusyIndicator.Hide();
					verResult = JsonConvert.DeserializeObject<string>(await versionResult.Content.ReadAsStringAsync());

					// A district passes only when the status succeeds and the body deserializes to
					// a non-blank string.
					if (versionResult.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(verResult))
					{
						var logResult = "ACCOUNT: " + client.Account + Environment.NewLine;
						logResult += "RESULT: PASS" + Environment.NewLine;
						logResult += "URL: " + client.ServiceUrl + Environment.NewLine;
						logResult += "Hosted Client: " + IsClientHosted(client.ServiceUrl) + Environment.NewLine;
						logResult += "************************************************************************" + Environment.NewLine;

						if (DeviceInfo.Platform == DevicePlatform.Android)
						{
							var saveFile = ServiceHelper.GetService<ISaveFileManager>();
							saveFile.SaveText(@"MyStopSvcUrlLog_Android.rtf", logResult);
						}
						else
						{
							var saveFile = ServiceHelper.GetService<ISaveFileManager>();
							saveFile.SaveText(@"MyStopSvcUrlLog_iOS.rtf", logResult);
						}
					}
					else
					{
						var logResult = "ACCOUNT: " + client.Account + Environment.NewLine;
						logResult += "RESULT: FAIL" + Environment.NewLine;
						logResult += "URL: " + client.ServiceUrl + Environment.NewLine;
						logResult += "Hosted Client: " + IsClientHosted(client.ServiceUrl) + Environment.NewLine;

						// A blank version body is reported as a missing endpoint even when the
						// status code also failed.
						if (string.IsNullOrWhiteSpace(verResult))
						{
							logResult += "REASON: " + "No end point to get service version found" + Environment.NewLine;
						}
						else
						{
							logResult += "REASON: " + versionResult.ReasonPhrase + Environment.NewLine;
						}

						logResult += "************************************************************************" + Environment.NewLine;

						if (DeviceInfo.Platform == DevicePlatform.Android)
						{
							var saveFile = ServiceHelper.GetService<ISaveFileManager>();
							saveFile.SaveText(@"MyStopSvcUrlLog_Android.rtf", logResult);
						}
						else
						{
							var saveFile = ServiceHelper.GetService<ISaveFileManager>();
							saveFile.SaveText(@"MyStopSvcUrlLog_iOS.rtf", logResult);
						}
					}
				}
			}
			catch (Exception ex)
			{
				SentrySdk.CaptureException(ex);
				BusyIndicator.Hide();

				// Connection exceptions report their inner message, or an empty string if there is
				// none; every other exception keeps the generic reason.
				var errorReason = "Unable to connect";
				if (ex is WebException || ex is HttpRequestException)
				{
					errorReason = ex.InnerException?.Message ?? string.Empty;
				}

				var logResult = "ACCOUNT: " + client.Account + Environment.NewLine;
				logResult += "RESULT: FAIL" + Environment.NewLine;
				logResult += "URL: " + client.ServiceUrl + Environment.NewLine;
				logResult += "Hosted Client: " + IsClientHosted(client.ServiceUrl) + Environment.NewLine;
				logResult += "REASON: " + errorReason + Environment.NewLine;
				logResult += "************************************************************************" + Environment.NewLine;

				if (DeviceInfo.Platform == DevicePlatform.Android)
				{
					var saveFile = ServiceHelper.GetService<ISaveFileManager>();
					saveFile.SaveText(@"MyStopSvcUrlLog_Android.rtf", logResult);
				}
				else
				{
					var saveFile = ServiceHelper.GetService<ISaveFileManager>();
					saveFile.SaveText(@"MyStopSvcUrlLog_iOS.rtf", logResult);
				}
			}
		}
	}

	/// <summary>
	/// Returns YES when the URL contains a fixed host name and NO otherwise; the match is
	/// case-sensitive.
	/// </summary>
	static string IsClientHosted(string serviceUrl)
    {
		if (serviceUrl.Contains("vtweb.renvanor.com"))
			return "YES";
		else
			return "NO";
    }

	async void DistrictCollectionView_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// A null selection is ignored, so OK keeps the previous choice.
		if (cvDistrict.SelectedItem != null)
		{
			selectedClient = (Client)cvDistrict.SelectedItem;
			btnOK.IsEnabled = true;

			await searchBar.HideKeyboardAsync(CancellationToken.None);
		}
	}

	void UpdateClientFilter(string filterText)
	{
		string localText = filterText == null ? "" : filterText.Trim().ToLower();

		// Marshalled to the main thread because the typing debounce calls this from a background
		// continuation.
		MainThread.BeginInvokeOnMainThread(() =>
		{
			if (App.Clients != null)
			{
				if (localText.Length >= MinimumLengthThreshold)
				{
					// For example, "ab" shows all districts, while "abc" keeps those whose display
					// name contains abc in any case.
					cvDistrict.ItemsSource = FilterClient(App.Clients, localText);
				}
				else
				{
					cvDistrict.ItemsSource = App.Clients;
				}
			}
		});
	}

	/// <summary>
	/// Builds a new collection each time and keeps the source order; no matches give an empty list.
	/// </summary>
	private static ObservableCollection<Client> FilterClient(ObservableCollection<Client> src, string filterText)
	{
		ObservableCollection<Client> clients = new ObservableCollection<Client>();
		foreach (var c in src)
		{
			if (c.AccountDisplay.Contains(filterText, StringComparison.CurrentCultureIgnoreCase))
			{
				clients.Add(c);
			}
		}

		return clients;
	}

	void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
	{
		if (tokenSource != null)
		{
			tokenSource.Cancel();
			tokenSource.Dispose();
		}

		tokenSource = new CancellationTokenSource();
		// Captured now so the delayed check uses the text from this keystroke.
		var stringTyped = searchBar.Text;

		Task.Delay(StoppedTypingTimeThreshold, tokenSource.Token)
			.ContinueWith(task =>
			{
				// A canceled delay (a newer keystroke came in) or short text resets the full list;
				// the newer keystroke's own delay then applies its filter.
				if (task.Status == TaskStatus.Canceled || stringTyped.Length < MinimumLengthThreshold)
					UpdateClientFilter(string.Empty);
				else
				{
					MainThread.BeginInvokeOnMainThread(() =>
					{
						searchBar.HideKeyboardAsync(CancellationToken.None);
					});

					UpdateClientFilter(stringTyped);
				}
			});
	}

	/// <summary>
	/// Refreshes the device location when the geolocator view model exists, then checks again which
	/// buttons can run.
	/// </summary>
	public async void Receive(CheckLocationMessage message)
	{
		if (App.CurrentApp?.geolocatorViewModel != null)
		{
			await App.CurrentApp.geolocatorViewModel.GetCurrentLocation();
		}
		UpdateSchoolButton();
	}
}
