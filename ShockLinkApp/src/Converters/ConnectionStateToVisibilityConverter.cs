/*
 * Turns a ConnectionState into a bool for visibility bindings, which is true only while connecting
 * or connected. Every other state gives false. A value that is not a ConnectionState gives
 * Binding.DoNothing instead and leaves visibility as it was.
 */
using Zalrevel.Ble.Constants.Enums;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ShockLinkApp.Converters
{
    public class ConnectionStateToVisibilityConverter : IValueConverter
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
                    return false;
                case ConnectionState.CONNECTING:
                    return true;
                case ConnectionState.CONNECTED:
                    return true;
                case ConnectionState.DISCONNECTING:
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Throws, so this converter works only in one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
