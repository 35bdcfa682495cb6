/*
 * Turns a Xamarin.Essentials PermissionStatus into a bool that is true only for Granted. Any other
 * status, and any value that is not a PermissionStatus including null, gives false rather than
 * Binding.DoNothing. ConvertBack returns its input unchanged, so a two-way binding writes back the
 * bool, not a status.
 */
using System;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ShockLinkApp.Converters
{
    public class PermissionsToBoolean : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is PermissionStatus status))
            {
                return false;
            }

            switch (status)
            {
                case PermissionStatus.Unknown:
                case PermissionStatus.Denied:
                case PermissionStatus.Disabled:
                case PermissionStatus.Restricted:
                    return false;
                case PermissionStatus.Granted:
                    return true;
                default:
                    return false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
