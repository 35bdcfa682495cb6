/*
 * Formats an int signal strength with a dBm suffix, so -67 becomes "-67dBm". Null and non-int
 * values give the bool false instead of a string.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ShockLinkApp.Converters
{
    public class SignalStrengthStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return false;

            if (!(value is int intValue))
                return false;

            return intValue.ToString()+"dBm";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
