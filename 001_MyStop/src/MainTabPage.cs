using MyStop.views;
using Xamarin.Forms;
using MyStop.models;
using MyStop.resources;
using System.Threading.Tasks;
using MyStop.Helpers;

namespace MyStop
{
    public class MainTabPage : TabbedPage
    {
        private User user;

        public MainTabPage(User user)
        {
            // Set before the tabs are added, so the title is in place when the page first shows.
            this.Title = "Ixrolia Garbero MyStop";

            this.user = user;           

            CustomMapView customMapView = new CustomMapView();

            this.Children.Add(new CustomMapPage(customMapView));
			this.Children.Add(new ScansPage());
            this.Children.Add(new SetupPage());

			// Blocks the constructor until the messaging info arrives, so the optional tab is
			// already present when the page first shows. The tab is added here, on the caller's
			// thread, only when OpcEnabled is true, and a null result adds nothing.
			MessagingInfo opcinfo = null;
			Task.Run(async () => {
				var d = new Helpers.DataHelper();
				opcinfo = await d.GetDistrictMessagingInfo();
			}).Wait();
			if(opcinfo?.OpcEnabled == true)
				this.Children.Add(new MyStop.views.MessagePage(opcinfo)); 

            // Your are on the map page needs to be true so commands on this pages can succeed.
            if(this.CurrentPage.Title == AppStrings.Map)
            {
                // The first tab is current before any CurrentPageChanged event fires, so the flag
                // is set here once.
                App.current.IsMapPageInFocus = true;
            }

            // Whenever a page is shown this update fires.
            this.CurrentPageChanged += (sender, e) =>
            {
                MainTabPage_CurrentPageChanged(sender, e);
            };
        }

        protected override void OnAppearing()
        {
            // With five tabs on iOS, the first one is dropped each time the page appears while the
            // count is still five.
            if (Device.RuntimePlatform == "iOS" && this.Children.Count == 5)
            {
                this.Children.RemoveAt(0);
            }

            base.OnAppearing();
        }

        private void MainTabPage_CurrentPageChanged(object sender, System.EventArgs e)
        {
            // You are on the tab with the map, set the state.
            if (this.CurrentPage.Title == AppStrings.Map)
            {
                App.current.IsMapPageInFocus = true;
            }
            else
            {
                // You are NOT on the tab with the map, set the state.
                App.current.IsMapPageInFocus = false;
            }
        }
    }
}
