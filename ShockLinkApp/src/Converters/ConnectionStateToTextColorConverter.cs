/*
 * Colours connection-state text in a binding: blue while connecting and green once connected.
 * Disconnected, disconnecting and unlisted states, and values that are not a ConnectionState,
 * return Binding.DoNothing. The target then keeps the colour it already had, such as one set in
 * XAML or by an earlier conversion. ConvertBack throws, so the binding must be one-way.
 */
using Zalrevel.Ble.Constants.Enums;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ShockLinkApp.Converters
{
    public class ConnectionStateToTextColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ConnectionState state))
            {
                return Binding.DoNothing;
            }
            switch (state)
            {
                case ConnectionState.DISCONNECTED:
                    return Binding.DoNothing;
                case ConnectionState.CONNECTING:
                    return Color.Blue;
                case ConnectionState.CONNECTED:
                    return Color.Green;
                case ConnectionState.DISCONNECTING:
                    return Binding.DoNothing;
                default:
                    return Binding.DoNothing;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
