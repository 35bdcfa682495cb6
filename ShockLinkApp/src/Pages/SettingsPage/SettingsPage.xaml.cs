/*
 * Builds the settings page from its XAML, then adjusts the pads threshold slider's thumbs and
 * value label.
 */
using ShockLinkApp.Pages.Base;
using Xamarin.Forms.Xaml;

namespace ShockLinkApp.Pages.SettingsPage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : BasePage
    {
        public SettingsPage()
        {
            InitializeComponent();
            PadsThresholdSlider.LowerThumbView = null;
            // P0 shows a fraction as a whole percent, so 0.25 reads as 25 percent.
            PadsThresholdSlider.ValueLabelStringFormat = "{0:P0}";
        }
    }
}
