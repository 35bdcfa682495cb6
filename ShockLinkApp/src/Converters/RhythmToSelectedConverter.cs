using Zalrevel.Ble.ServiceDefinitions;
using ShockLinkApp.Views.CustomControls;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ShockLinkApp.Converters
{
    /// <summary>
    /// This is a converter that is used to set the selected property of a rhythm image button
    /// </summary>
    public class RhythmToSelectedConverter : IValueConverter
    {
        /// <summary>
        /// Sets the button's Selected flag as a side effect and also returns it. The button must be
        /// passed as the ConverterParameter.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is ShockLinkEcgRhythms rhythm))
            {
                return Binding.DoNothing;
            }

            if (!(parameter is ShockLinkImageButton button))
            {
                return Binding.DoNothing;
            }

            button.Selected = button.Rhythm == rhythm;
            return button.Selected;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
