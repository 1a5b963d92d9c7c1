/*
 * Lets the user choose a school district from the shared App.Clients list, switching between the
 * closest districts and all districts through clientViewModel commands. OnAppearing subscribes to
 * "DoneGettingDistricts" to re-enable the toggle button, resets the page to closest mode and runs
 * GetClosestCommand; OnDisappearing removes the subscription. Tapping a row enables Ok. Ok copies
 * the chosen client's server URL, serial, coordinates and account into App.current and
 * AppSettings, clears stored credentials and pushes a new LoginPage. GetAllClients and
 * CheckServiceUrlConnections fetch every client, probe each one's version endpoint and append PASS
 * or FAIL records to a per-platform log file through ISaveFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using XLabs;
using XLabs.Ioc;
using MyStop.models;
using MyStop;
using MyStop.resources;
using MyStop.services;
using MyStop.WebServices;
using Newtonsoft.Json;
using Plugin.Connectivity;

namespace MyStop.views
{
    public class SchoolPicker : ContentPage
    {
        /// <summary>
        /// Captured from the constructing thread's synchronization context;
        /// FromCurrentSynchronizationContext throws InvalidOperationException when the thread has
        /// none.
        /// </summary>
        private readonly TaskScheduler scheduler;
        /** MEMBERS **/
        private string PositionStatus = string.Empty;
        private string PositionLatitude = string.Empty;
        private string PositionLongitude = string.Empty;

        private Label label;
        private Button button;
        /// <summary>
        /// Set only by ItemTapped. Ok starts disabled and is enabled in that same handler, so a tap
        /// has always set this before Ok can be pressed.
        /// </summary>
        private Client selectedClient;
        private LoginPage loginPage;
        private ILoginManager _ilm;
        private DataTemplate schoolDistCellDataTemplate = new DataTemplate(typeof(SchoolDistrictCell));

		/** CTOR **/
        public SchoolPicker(LoginPage loginPage,ILoginManager ilm)
        {
            scheduler = TaskScheduler.FromCurrentSynchronizationContext();
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    Padding = new Thickness(10, 20, 10, 5);
                    break;
                default:
                    Padding = new Thickness(10, 0, 10, 5);
                    break;
            }
            this.loginPage = loginPage;
            this._ilm = ilm;
			// The initial texts come through the properties below, which fall back to the resource
			// strings when App.current holds an empty value.
			label = new Label
			{
				Text = SchoolPickerLabelText,
				TextColor = Color.FromHex("#969696"),
				FontSize = 18
			};

			button = new Button
			{
				Text = SchoolPickerButtonText,
				HorizontalOptions = LayoutOptions.FillAndExpand,
			};
            button.Clicked += button_Clicked;

			var okButton = new Button
			{
				Text = "Ok",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				IsEnabled = false
			};
            // Ok stores the chosen district and empties LoginGuid, LoginID and Password, because
            // saved credentials belong to whichever district was chosen before. The coordinates
            // use GetValueOrDefault, so a null Latitude is stored as "0".
            okButton.Clicked += (sender, e) =>
            {
                loginPage.SelectedClient = selectedClient;
                App.current.geolocatorViewModel.IsClientSelected = true;
                App.current.CurrentClient = selectedClient;
                App.current.CurrentClient.ServiceUrl = selectedClient.ServiceUrl;
                AppSettings.ServiceVersion = "";
                AppSettings.DistrictRecordId = selectedClient.RecordID;
                AppSettings.ApiUrl = selectedClient.ServiceUrl;
                AppSettings.Serial = selectedClient.Serial;
                AppSettings.LastKnownLatitude = selectedClient.Latitude.GetValueOrDefault().ToString();
                AppSettings.LastKnownLongitude = selectedClient.Longitude.GetValueOrDefault().ToString();
                AppSettings.SchoolDistrict = selectedClient.Account;
                AppSettings.IsSchoolDistrictFound = true;
                AppSettings.LoginGuid = "";
                AppSettings.LoginID = "";
                AppSettings.Password = "";
                loginPage.IsFirstReqSrchSchool = false;
                // The current label and button texts are saved back to App.current, and the shared
                // client list is cleared before the new LoginPage is pushed.
                SchoolPickerLabelText = label.Text;
                SchoolPickerButtonText = button.Text;
                App.user.ErrorMessage = "";
                App.Clients.Clear();
                this.Navigation.PushModalAsync(new LoginPage(_ilm,""));

            };

			var cancelButton = new Button
			{
				Text = "Cancel",
				HorizontalOptions = LayoutOptions.FillAndExpand
			};

			// Cancel clears App.Clients as well, so the list is empty the next time the picker
			// opens.
			cancelButton.Clicked += (sender, e) =>
			{
				App.Clients.Clear();
				this.Navigation.PopModalAsync();
			};


			var listView = new ListView();
			// App.Clients is the same collection the clientViewModel commands fill, so the list
			// updates as those commands add districts.
			listView.ItemsSource = App.Clients;
			listView.ItemTemplate = schoolDistCellDataTemplate;
			listView.HasUnevenRows = true;

			// Only a non-null tapped item replaces the selection and enables Ok.
			listView.ItemTapped += (sender, args) =>
			{
				var thisClient = (Client)args.Item;
				if (thisClient != null)
				{
					selectedClient = thisClient;
					okButton.IsEnabled = true;
				}
			};

			var sl = new StackLayout
			{
				Padding = new Thickness(10),
				Spacing = 10,
				Children = { label, listView,
					new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Padding=new Thickness(0,5), Children = {button, okButton, cancelButton },Orientation=StackOrientation.Horizontal }
				}
			};

			Content = sl;
        }
		/// <summary>
		/// When the request fails, the response reports Error, or it returns no clients, sortedList
		/// stays empty and the connection check loops zero times. Otherwise the clients are checked
		/// in ascending Account order.
		/// </summary>
		private async Task GetAllClients()
        {
            var sortedList = new List<Client>();
            try
            {
                var requestString = "ClientList/getall";
                var resp = await MyStopHttpClient.Azure.GetAsync(requestString);

                if (resp.IsSuccessStatusCode)
                {
                    var response = MyStopHttpClient.Azure.GetClientData<ClientsResponse>(resp);
                    if (!response.Error)
                    {
                        if (response.Clients != null && response.Clients.Count() != 0)
                        {
                            sortedList = response.Clients.OrderBy(i => i.Account).ToList();
                        }
                    }
                }
                await CheckServiceUrlConnections(sortedList);
            }
            catch (Exception ex)
            {
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Each client is probed inside its own try, so one failure writes a FAIL record and the
        /// loop moves on. saveFile is declared outside the loop and null-checked in the catch,
        /// which covers an exception thrown before the first assignment.
        /// </summary>
        private async Task CheckServiceUrlConnections(List<Client> sortedList)
        {
            ISaveFile saveFile = null;
            foreach (Client client in sortedList)
            {
                try
                {
                    saveFile = DependencyService.Get<ISaveFile>();
                    var reasonPhrase = "";
                    // A client with a blank ServiceUrl is skipped and writes no record.
                    if (!string.IsNullOrWhiteSpace(client.ServiceUrl))
                    {
                        var myStopHttpClient = new MyStopHttpClient(client.ServiceUrl);
                        var versionResult = await myStopHttpClient.GetAsync("api/admin/version");
                        // The version body is expected to be a JSON string, and its value is kept
                        // as reasonPhrase so the failure record can tell an empty reply from an
                        // error reply.
                        var content = JsonConvert.DeserializeObject<string>(await versionResult.Content.ReadAsStringAsync());
                        reasonPhrase = content;
                        // PASS requires both a success status and non-blank version text; continue
                        // skips the FAIL record below.
                        if (versionResult.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(content))
                        {
                            var dataLine = "ACCOUNT: " + client.Account + Environment.NewLine;
                            dataLine += "RESULT: PASS" + Environment.NewLine;
                            dataLine += "URL: " + client.ServiceUrl + Environment.NewLine;
                            dataLine += "Hosted Client: " + IsClientHosted(client.ServiceUrl) + Environment.NewLine;
                            dataLine += "************************************************************************" + Environment.NewLine;
                            if (Device.RuntimePlatform == Device.Android)
                                saveFile.SaveText("MyStopSvcUrlLog_Android.rtf", dataLine);
                            else
                                saveFile.SaveText("MyStopSvcUrlLog_iOS.rtf", dataLine);
                            continue;
                        }
                        var dataLine1 = "ACCOUNT: " + client.Account + Environment.NewLine;
                        dataLine1 += "RESULT: FAIL" + Environment.NewLine;
                        dataLine1 += "URL: " + client.ServiceUrl + Environment.NewLine;
                        dataLine1 += "Hosted Client: " + IsClientHosted(client.ServiceUrl) + Environment.NewLine;
                        // A blank body gives the fixed "no end point" reason, and otherwise the
                        // HTTP reason phrase is used rather than the body. For example, a 500
                        // reply whose body is a JSON string logs REASON: Internal Server Error.
                        if (string.IsNullOrWhiteSpace(reasonPhrase))
                            dataLine1 += "REASON: No end point to get service version found" + Environment.NewLine;
                        else
                            dataLine1 += "REASON: " + versionResult.ReasonPhrase + Environment.NewLine;
                        dataLine1 += "************************************************************************" + Environment.NewLine;
                        if (Device.RuntimePlatform == Device.Android)
                            saveFile.SaveText("MyStopSvcUrlLog_Android.rtf", dataLine1);
                        else
                            saveFile.SaveText("MyStopSvcUrlLog_iOS.rtf", dataLine1);

                    }
                }
                catch (Exception ex)
                {

                    Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                    var reasonPhrase = "Unable to connect";
                    // Network exceptions log their inner exception's message, or an empty reason
                    // when there is none. Every other exception, including a JSON parse failure,
                    // logs "Unable to connect".
                    if (ex is System.Net.WebException || ex is System.Net.Http.HttpRequestException)
                    {
                        reasonPhrase = ex.InnerException?.Message ?? string.Empty;
                    }
                    var dataLine1 = "ACCOUNT: " + client.Account + Environment.NewLine;
                    dataLine1 += "RESULT: FAIL" + Environment.NewLine;
                    dataLine1 += "URL: " + client.ServiceUrl + Environment.NewLine;
                    dataLine1 += "Hosted Client: " + IsClientHosted(client.ServiceUrl) + Environment.NewLine;
                    dataLine1 += "REASON: " + reasonPhrase + Environment.NewLine;
                    dataLine1 += "************************************************************************" + Environment.NewLine;
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        if (saveFile != null)
                            saveFile.SaveText("MyStopSvcUrlLog_Android.rtf", dataLine1);
                    }
                    else
                    {
                        if (saveFile != null)
                            saveFile.SaveText("MyStopSvcUrlLog_iOS.rtf", dataLine1);
                    }
                }
            }
        }
        /// <summary>
        /// Contains is an ordinal, case-sensitive substring match, so only an exact lowercase
        /// occurrence of the marker in the URL yields "YES".
        /// </summary>
        private string IsClientHosted(string serviceUrl)
        {
            if (serviceUrl.Contains("hosted.service.example"))
                return "YES";
            else
                return "NO";
        }
        protected override void OnAppearing()
        {
            // The subscription is limited to messages sent by App.current.clientViewModel. It
            // re-enables the toggle button that button_Clicked disables, and OnDisappearing
            // removes it so repeated appearances do not stack handlers.
            MessagingCenter.Subscribe<ClientViewModel>(App.current.clientViewModel, "DoneGettingDistricts", (sender) =>
            {
                button.IsEnabled = true;
            });
            // Each appearance empties the list and forces closest mode, whatever texts were stored
            // before, and then loads the closest districts.
            Device.BeginInvokeOnMainThread(() =>
            {
                App.Clients.Clear();
                App.current.SchoolPickerLblText = MyStop.resources.AppStrings.ClosestSchools;
                App.current.SchoolPickerBtnText = MyStop.resources.AppStrings.AllSchools;
                label.Text = App.current.SchoolPickerLblText;
                button.Text = App.current.SchoolPickerBtnText;
                App.current.clientViewModel.GetClosestCommand.Execute(null);
                base.OnAppearing();
            });

            
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<ClientViewModel>(App.current.clientViewModel, "DoneGettingDistricts");
        }
        /// <summary>
        /// Backed by App.current so the text outlives this page instance. The getter writes the
        /// default into App.current whenever the stored value is null or empty.
        /// </summary>
        public string SchoolPickerButtonText
        {
            get
            {
                if (string.IsNullOrEmpty(App.current.SchoolPickerBtnText))
                    App.current.SchoolPickerBtnText = MyStop.resources.AppStrings.AllSchools;
                return App.current.SchoolPickerBtnText;
            }
            set
            {
                App.current.SchoolPickerBtnText = value;
            }
        }
        public string SchoolPickerLabelText
        {
            get
            {
                if (string.IsNullOrEmpty(App.current.SchoolPickerLblText))
                    App.current.SchoolPickerLblText = MyStop.resources.AppStrings.ClosestSchools;
                return App.current.SchoolPickerLblText;
            }
            set
            {
                App.current.SchoolPickerLblText = value;
            }
        }

        /// <summary>
        /// The button text names the mode it switches to, and the label names the mode currently
        /// shown. For example, tapping while the button reads AllSchools sets the label to
        /// AllSchools and the button to ClosestSchools, then runs GetAllCommand. The button stays
        /// disabled until "DoneGettingDistricts" arrives, and stays disabled if its text matches
        /// neither resource string.
        /// </summary>
        void button_Clicked(object sender, EventArgs e)
        {
            button.IsEnabled = false;
            if (button.Text.Equals(MyStop.resources.AppStrings.AllSchools, StringComparison.CurrentCultureIgnoreCase))
            {
                label.Text = MyStop.resources.AppStrings.AllSchools;
                button.Text = MyStop.resources.AppStrings.ClosestSchools;
                SchoolPickerLabelText = label.Text;
                SchoolPickerButtonText = button.Text;
                App.current.clientViewModel.GetAllCommand.Execute(null);

            }
            else if (button.Text.Equals(MyStop.resources.AppStrings.ClosestSchools, StringComparison.CurrentCultureIgnoreCase))
            {
                label.Text = MyStop.resources.AppStrings.ClosestSchools;
                button.Text = MyStop.resources.AppStrings.AllSchools;
                SchoolPickerLabelText = label.Text;
                SchoolPickerButtonText = button.Text;
                App.current.clientViewModel.GetClosestCommand.Execute(null);
            }
        }
    }

}
