/*
 * Returns a colour for a Zalrevel.Ble.Device: White by default, or the fixed hex colour #D4E9F2
 * while IsConnected is true. Any other value returns Binding.DoNothing, and ConvertBack throws
 * NotSupportedException.
 */
using Zalrevel.Ble;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ShockLinkApp.Converters
{
    public class StatusToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is Zalrevel.Ble.Device device))
            {
                return Binding.DoNothing;
            }

            var color = Color.White;
            if (device.IsConnected)
            {
                color = Color.FromHex("#D4E9F2");
            }
            return color;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
