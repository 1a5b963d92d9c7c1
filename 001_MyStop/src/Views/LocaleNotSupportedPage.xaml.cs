/*
 * Builds in code a page showing the login logo above a bold message that only the English (USA)
 * and English (Canada) cultures are supported.
 */
namespace MyStop.views
{
    public class LocaleNotSupportedPage : ContentPage
    {
        public LocaleNotSupportedPage()
        {

            var image = new Image
            {
                Source = ImageSource.FromFile("LoginLogo.png"),
                Aspect = Aspect.AspectFit,
                HeightRequest = 250,
                WidthRequest = 300,
                HorizontalOptions = LayoutOptions.Center
            };

            var label = new Label
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Text = "MyStop application currently supports English(USA) and English(Canada) cultures only.",
                FontAttributes = FontAttributes.Bold,
                FontSize = 20,
                Margin = 20
            };

            var sl = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    image,
                    label
                }
            };

            // The stack is the whole page content; the label's CenterAndExpand lets it take the
            // vertical space left under the 250-high image.
            this.Content = sl;
        }
	}
}
