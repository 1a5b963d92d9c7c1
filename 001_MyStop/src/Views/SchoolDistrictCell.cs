/*
 * Cell showing the item's AccountDisplay text in a medium font, word-wrapped, with 10 units of
 * padding above and below.
 */
using Xamarin.Forms;

namespace MyStop.views
{
    public class SchoolDistrictCell : ViewCell
    {
        public SchoolDistrictCell()
        {
            var accountDisplay = new Label
            {
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.WordWrap,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };
            accountDisplay.SetBinding(Label.TextProperty, "AccountDisplay");

            var mainGrid = new StackLayout() { Orientation = StackOrientation.Vertical, Padding = new Thickness(0, 10, 0, 10) };
            mainGrid.Children.Add(accountDisplay);
            View = mainGrid;
        }
    }
}
