/*
 * Binding converter that takes a PadStatus value and a ShockLinkImageButton as its parameter. When
 * either type does not match, it returns Binding.DoNothing. When both match, it returns null and
 * does not touch the button.
 */
using Zalrevel.Ble.ServiceDefinitions.ShockLink;
using ShockLinkApp.Views.CustomControls;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ShockLinkApp.Converters
{
    public class PadsStatusToSelectedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is PadStatus))
            {
                return Binding.DoNothing;
            }
            if (!(parameter is ShockLinkImageButton))
            {
                return Binding.DoNothing;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        
    }
}
