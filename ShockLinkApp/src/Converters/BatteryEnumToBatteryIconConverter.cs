/*
 * Chooses a battery icon image for a BatteryLevel in a one-way binding. A value that is not a
 * BatteryLevel returns Binding.DoNothing and leaves the image as it is, and ConvertBack throws.
 */
using Zalrevel.Ble.Constants.Enums;
using System;
using System.Globalization;
using Xamarin.Forms;
using ShockLinkApp.Extensions;

namespace ShockLinkApp.Converters
{
    public class BatteryEnumToBatteryIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is BatteryLevel level))
            {
                return Binding.DoNothing;
            }

            // The extension object only carries the chosen resource name; its ProvideValue is
            // never called here.
            var iconSourceImageResource = new ImageResourceExtension();

            // Five named levels share three icons: NONE, FULL and unlisted values get the full
            // icon, GOOD gets the half icon, and REPLACE and OKAY get the empty one.
            switch (level)
            {
                case BatteryLevel.NONE:
                    iconSourceImageResource.Source = "ic_battery_full.png";
                    break;
                case BatteryLevel.FULL:
                    iconSourceImageResource.Source = "ic_battery_full.png";
                    break;
                case BatteryLevel.GOOD:
                    iconSourceImageResource.Source = "ic_battery_half.png";
                    break;
                case BatteryLevel.REPLACE:
                case BatteryLevel.OKAY:
                    iconSourceImageResource.Source = "ic_battery_empty.png";
                    break;
                default:
                    iconSourceImageResource.Source = "ic_battery_full.png";
                    break;
            }
            
            return ImageSource.FromResource(iconSourceImageResource.Source);
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
