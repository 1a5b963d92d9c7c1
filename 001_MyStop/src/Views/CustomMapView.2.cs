/*
 * Declares a map view whose state is held in bindable properties. SelectedPin and BusDataProp bind
 * two-way, while InfoTextLine1, InfoTextLine2 and HeaderRow bind one-way-to-source, so values set
 * on the view flow out to the bound source.
 */
using MyStop.models;
using Xamarin.Forms;

namespace MyStop.views
{
    public class CustomMapView : View
    {
        public CustomMapView()
        {

        }

        /// <summary>
        /// The default is a single CustomPin created here and shared by every view that never sets
        /// the property; with two-way binding, changes flow both to and from the source.
        /// </summary>
        public static readonly BindableProperty SelectedPinProperty =
            BindableProperty.Create("SelectedPin", typeof(CustomPin), typeof(CustomMapView),
                new CustomPin() { Label = "test123"}, BindingMode.TwoWay);


        public CustomPin SelectedPin
        {
            get { return (CustomPin)GetValue(SelectedPinProperty); }
            set { SetValue(SelectedPinProperty, value); }
        }

        // Bus

        public static readonly BindableProperty BusDataProperty =
            BindableProperty.Create("BusDataProp", typeof(BusData), typeof(CustomMapView), 
                new BusData(), BindingMode.TwoWay);
        /// <summary>
        /// Registered under the name "BusDataProp" to match this property. Like SelectedPin it
        /// binds two-way and shares one default BusData instance.
        /// </summary>
        public BusData BusDataProp
        {
            get { return (BusData)GetValue(BusDataProperty); }
            set { SetValue(BusDataProperty, value); }
        }



        /// <summary>
        /// Each of the three string properties defaults to empty and binds one-way-to-source, so
        /// values assigned on the view reach the source but changes in the source never reach the
        /// view.
        /// </summary>
        public static readonly BindableProperty SelectedInfoTextLine1Prop = BindableProperty.Create("InfoTextLine1",typeof(string), typeof(CustomMapView), string.Empty, BindingMode.OneWayToSource);

        public string InfoTextLine1
        {
            get { return (string)GetValue(SelectedInfoTextLine1Prop); }
            set { SetValue(SelectedInfoTextLine1Prop, value); }
        }

        public static readonly BindableProperty SelectedInfoTextLine2Prop = BindableProperty.Create("InfoTextLine2", typeof(string), typeof(CustomMapView), string.Empty, BindingMode.OneWayToSource);

        public string InfoTextLine2
        {
            get { return (string)GetValue(SelectedInfoTextLine2Prop); }
            set { SetValue(SelectedInfoTextLine2Prop, value); }
        }

        public static readonly BindableProperty HeaderRowProperty = BindableProperty.Create("HeaderRow", typeof(string), typeof(CustomMapView), string.Empty, BindingMode.OneWayToSource);

        public string HeaderRow
        {
            get { return (string)GetValue(HeaderRowProperty); }
            set { SetValue(HeaderRowProperty, value); }
        }

    }
}
