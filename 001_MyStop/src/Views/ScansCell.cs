/*
 * Row cell showing the scan time above the scan location, both bound from the item and placed in a
 * RelativeLayout. Each label's height is derived from its text length, and on iOS the row height
 * is set from both lengths.
 */
using System;
using Xamarin.Forms;
using System.ComponentModel;

namespace MyStop.views
{
    public class ScansCell : ViewCell
    {
        public ScansCell()
        {
            RelativeLayout mainLayout = new RelativeLayout();

            var scanTime = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };

            var scanLoc = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };

            // The handler reads the labels' current text, which comes from the bindings set below
            // once a binding context is applied.
            this.BindingContextChanged += (sender, e) =>
            {
                int l = 0;
                int t = 0;
                if (!String.IsNullOrEmpty(scanTime.Text))
                {
                    t = scanTime.Text.Length;
                }
                if (!String.IsNullOrEmpty(scanLoc.Text))
                {
                    l = scanLoc.Text.Length;
                }
               // Only iOS sets Height: a 19-character time and a 25-character location give 25 +
               // 19 + 30 = 74.
               if (Device.RuntimePlatform == Device.iOS)
                {
                        this.Height = l + t + 30;
                }
            };

            scanTime.SetBinding(Label.TextProperty, "ScanTimeString");
            scanLoc.SetBinding(Label.TextProperty, "Location");

            // The time sits at y = 5 and the location at y = 27; each height is the character
            // count plus 15 or 20, or 0 when the text is empty, so a 19-character time gets height
            // 34.
            mainLayout.Children.Add(scanTime, Constraint.RelativeToParent((parent) => { return 0; }),
                        Constraint.RelativeToParent((parent) => { return 5; }), Constraint.RelativeToParent((parent) => { return parent.Width; }), Constraint.RelativeToParent((parent) => { return string.IsNullOrEmpty(scanTime.Text) ? 0 : scanTime.Text.Length + 15; }));

            mainLayout.Children.Add(scanLoc, Constraint.RelativeToParent((parent) => { return 0; }),
                        Constraint.RelativeToParent((parent) => { return 27; }),  Constraint.RelativeToParent((parent) => { return parent.Width; }), Constraint.RelativeToParent((parent) => { return string.IsNullOrEmpty(scanLoc.Text) ? 0 : scanLoc.Text.Length + 20; }));

            View = mainLayout;
        }

        /// <summary>
        /// Same width hook as in ScanHeaderCell: each Width change of the view calls ForceLayout on
        /// the layout.
        /// </summary>
        public static void UpdateConstraintsBasedOnWidth(RelativeLayout layout, View view)
        {
            view.PropertyChanged += (object sender, PropertyChangedEventArgs e) =>
            {
                if (e.PropertyName == nameof(View.Width))
                {
                    layout.ForceLayout();
                }
            };
        }

    }
}
