/*
 * Lets the user pick a backend before logging in. Each button handler writes the chosen base URL
 * into App.current.AzureBaseUrl and then modally pushes a SchoolPage built from the same login
 * manager and user passed to this page.
 */
using Xamarin.Forms;
using MyStop.models;

namespace MyStop.views
{
    public class EnvironmentPage : ContentPage
    {
        public EnvironmentPage(ILoginManager ilm, User user)
        {
			var topPadding = 0.0;
			if (Device.RuntimePlatform == Device.iOS)
			{
				topPadding = 20;
			}
			Padding = new Thickness(10, topPadding, 10, 5);

            Label label = new Label { Text = "Please select an environment you want to connect to", HorizontalTextAlignment = TextAlignment.Center };
            Button buttonQA = new Button { Text = "QA" };
            Button buttonDemo = new Button { Text = "Demo" };
            Button buttonDev = new Button { Text = "Development" };

            buttonQA.Clicked += (sender, e) => {
                // The URL is stored before the push, so it is already in place when SchoolPage is
                // constructed.
                App.current.AzureBaseUrl = "https://qa.directory-service.example/api/";
                this.Navigation.PushModalAsync(new SchoolPage(ilm, user));
            };
            buttonDemo.Clicked += (sender, e) => {
                App.current.AzureBaseUrl = "https://demo.directory-service.example/api/";
                this.Navigation.PushModalAsync(new SchoolPage(ilm, user));
            };
            buttonDev.Clicked += (sender, e) => {
                App.current.AzureBaseUrl = "https://dev.directory-service.example/api/";
                // Only the Development choice also sets AppSettings.InternalMode, as the string
                // "true", not a bool.
                AppSettings.InternalMode = "true";
                this.Navigation.PushModalAsync(new SchoolPage(ilm, user));
            };

            StackLayout sl = new StackLayout { Orientation = StackOrientation.Vertical, Spacing = 30 };
            sl.Children.Add(label);
            sl.Children.Add(buttonDev);
            Content = sl;
        }
    }
}
