/*
 * Declares a view with no drawing or behaviour of its own that holds map-related state as bindable
 * properties: the selected pin, the bus data, two lines of info text and a header row. The pin and
 * bus data are one-way, so they only flow from a bound source into the view. The three strings are
 * two-way, so values written on the view flow back to their bound source.
 */
using MyStop.Models;

namespace MyStop.Views
{
    public class CustomMapView : View 
    {
        public CustomMapView()
        {

        }
        /// <summary>
        /// This default CustomPin is created once, when the type initializes, so every
        /// CustomMapView whose SelectedPin has not been set returns that same object.
        /// </summary>
        public static readonly BindableProperty SelectedPinProperty =
            BindableProperty.Create(
                nameof(SelectedPin),
                typeof(CustomPin),
                typeof(CustomMapView),
                new CustomPin
                {
                    Label = "Test Pin"
                }, BindingMode.OneWay);

        public CustomPin SelectedPin
        {
            get => (CustomPin)GetValue(SelectedPinProperty);
            set => SetValue(SelectedPinProperty, value);
        }

        /// <summary>
        /// As with SelectedPin, one BusData instance serves as the shared default for every view
        /// that has not set this property.
        /// </summary>
        public static readonly BindableProperty BusDataProperty =
            BindableProperty.Create(
                nameof(BusDataProp),
                typeof (BusData),
                typeof (CustomMapView),
                defaultValue: new BusData(),
                BindingMode.OneWay);

        public BusData BusDataProp
        {
            get => (BusData)GetValue(BusDataProperty);
            set => SetValue(BusDataProperty, value);
        }


        /// <summary>
        /// Bindings find this property by the name InfoTextLine1 given through nameof, not by this
        /// field's name. An empty string is the default, so readers get an empty string rather than
        /// null until a value is set.
        /// </summary>
        public static readonly BindableProperty SelectedInfoTextLine1Prop =
        BindableProperty.Create(
                nameof(InfoTextLine1),
                typeof (string),
                typeof(CustomMapView),
                defaultValue: string.Empty,
                BindingMode.TwoWay);

        public string InfoTextLine1
        {
            get => (string)GetValue(SelectedInfoTextLine1Prop);
            set => SetValue(SelectedInfoTextLine1Prop, value);
        }

        public static readonly BindableProperty SelectedInfoTextLine2Prop =
        BindableProperty.Create(
                nameof(InfoTextLine2),
                typeof (string),
                typeof(CustomMapView),
                defaultValue: string.Empty,
                BindingMode.TwoWay);

        public string InfoTextLine2
        {
            get => (string)GetValue(SelectedInfoTextLine2Prop);
            set => SetValue(SelectedInfoTextLine2Prop, value);
        }
        /// <summary>
        /// HeaderRow is two-way like the info lines, so a value set on the view updates a bound
        /// source.
        /// </summary>
        public static readonly BindableProperty HeaderRowProperty =
        BindableProperty.Create(
                nameof(HeaderRow),
                typeof (string),
                typeof(CustomMapView),
                defaultValue: string.Empty,
                BindingMode.TwoWay);

        public string HeaderRow
        {
            get => (string)GetValue(HeaderRowProperty);
            set => SetValue(HeaderRowProperty, value);
        }

    }
}
