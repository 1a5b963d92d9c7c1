/*
 * Maps a bool to one of two configured objects: true gives TrueObject and false gives FalseObject.
 * ConvertBack returns true only when the value equals TrueObject.
 */
using System;

namespace MyStop.Behaviors
{
    public class InverseBooleanConverter<T> : IValueConverter
    {
        public T FalseObject { get; set; }
        public T TrueObject { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (bool)value ? TrueObject : FalseObject;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var v = (T)value;
            return v.Equals(TrueObject);
        }
    }
}
