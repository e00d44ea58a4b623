/*
 * A one-way WPF binding converter that shows a bool as its negation.
 */
using System;
using System.Windows.Data;

namespace Meridian.BindingConverters
{
    public class InvertBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unboxing cast needs a boxed bool; null or any other type throws.
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
