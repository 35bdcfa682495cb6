/*
 * Code-behind for a BasePage-derived Xamarin.Forms page whose XAML markup is compiled at build
 * time.
 */
using ShockLinkApp.Pages.Base;
using Xamarin.Forms.Xaml;

namespace ShockLinkApp.Pages.FirmwareUpdatePage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FirmwareUpdatePage : BasePage
    {
        public FirmwareUpdatePage()
        {
            // Creates the controls declared in XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
