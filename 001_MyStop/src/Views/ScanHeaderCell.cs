/*
 * Group header cell that shows the group's Key in bold gray text. On each binding-context change
 * it sets the row height from the key's length, the platform and the MSStuScanFieldDisplay
 * preference.
 */
using System;
using Xamarin.Forms;
using System.ComponentModel;

namespace MyStop.views
{
    public class ScanHeaderCell : ViewCell
    {
        public ScanHeaderCell()
        {
            RelativeLayout mainLayout = new RelativeLayout();
            var title = new Label()
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.Gray
            };

            title.SetBinding(Label.TextProperty, "Key");

            this.BindingContextChanged += (sender, e) =>
            {
                // Height grows with the character count, not with measured text: a 12-character
                // key on Android gives 12 + 50 = 62 when the preference is not "3", and 12 + 32 =
                // 44 when it is.
                int t = 0;
                if (!String.IsNullOrEmpty(title.Text))
                {
                    t = title.Text.Length;
                }

                // Only iOS and Android get a height here; on other platforms Height is left
                // unchanged.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    if (App.user.ParentRecord.Preferences.MSStuScanFieldDisplay != "3")
                    {
                        this.Height = t + 20;
                    }
                    else
                    {
                        this.Height = t + 10;
                    }
                }
                if (Device.RuntimePlatform == Device.Android)
                {
                    if (App.user.ParentRecord.Preferences.MSStuScanFieldDisplay != "3")
                    {
                        this.Height = t + 50;
                    }
                    else
                    {
                        this.Height = t + 32;
                    }
                }
            };
            // The title starts at x = 0 with no y constraint and takes the parent's full width.
            mainLayout.Children.Add(title, Constraint.RelativeToParent((parent) => { return 0; }),
                        null, Constraint.RelativeToParent((parent) => { return parent.Width; }));

            View = mainLayout;
        }

        /// <summary>
        /// Makes every Width change of the view call ForceLayout on the given layout, so
        /// size-dependent constraints are evaluated again; the handler is never removed.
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
