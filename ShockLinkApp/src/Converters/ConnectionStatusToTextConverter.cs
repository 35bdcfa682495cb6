/*
 * Produces status text for a connection state, either "Connecting" or "Connected". All other
 * states, and values that are not a ConnectionState, return Binding.DoNothing. The label then
 * keeps its previous text rather than being cleared, so after a disconnect it still shows the last
 * status converted.
 */
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.ServiceDefinitions;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ShockLinkApp.Converters
{
    public class ConnectionStatusToTextConverter : IValueConverter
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
                    return "Connecting";
                case ConnectionState.CONNECTED:
                    return "Connected";
                case ConnectionState.DISCONNECTING:
                    return Binding.DoNothing;
                default:
                    return Binding.DoNothing;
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
