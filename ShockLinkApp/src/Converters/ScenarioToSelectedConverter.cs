/*
 * Compares the ScenarioId of the ShockLinkImageButton passed as parameter with the bound
 * ScenarioEnum. Besides returning the result, it sets button.Selected directly, so each evaluation
 * changes the button. Wrong value or parameter types return Binding.DoNothing and leave the button
 * alone.
 */
using Zalrevel.Ble.ServiceDefinitions;
using ShockLinkApp.Views.CustomControls;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ShockLinkApp.Converters
{
    public class ScenarioToSelectedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ScenarioEnum scenario))
            {
                return Binding.DoNothing;
            }

            if (!(parameter is ShockLinkImageButton button))
            {
                return Binding.DoNothing;
            }

            button.Selected = button.ScenarioId == scenario;
            return button.Selected;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
