/*
 * Static helper, not an IValueConverter, that AboutPageViewModel calls to turn a battery voltage
 * into a BatteryLevel.
 */
using Zalrevel.Ble.Constants.Enums;
using System;
using Xamarin.Forms;

namespace ShockLinkApp.Converters
{
    public class BatteryVoltageToBatteryEnumConverter
    {
        public static object Convert(object value)
        {
            if (!(value is Double voltage))
            {
                return Binding.DoNothing;
            }
            if (voltage <= 0.0)
            {
                return BatteryLevel.NONE;
            }
            if (voltage >= 1.4)
            {
                return BatteryLevel.FULL;
            }
            // The checks run in order, so a voltage from 1.2 up to just below 1.3 falls through to
            // OKAY; for example, 1.25 gives OKAY and 1.1 gives REPLACE.
            if (voltage >= 1.3 && voltage < 1.4)
            {
                return BatteryLevel.GOOD;
            }
            if (voltage < 1.2)
            {
                return BatteryLevel.REPLACE;
            }

            return BatteryLevel.OKAY;
        }
    }
}
