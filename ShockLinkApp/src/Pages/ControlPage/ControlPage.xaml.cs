/*
 * Builds the control page and, on iOS, pads its top bar by the safe-area insets. Each time the
 * binding context changes, it hands the page's artifact button to the view model.
 */
using ShockLinkApp.Helpers;
using ShockLinkApp.Pages.Base;
using ShockLinkApp.Pages.ControlPage;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ShockLinkApp.Pages.ControlPage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlPage : BasePage
    {
        public ControlPage()
        {
            InitializeComponent();

            if (Device.RuntimePlatform == Device.iOS)
            {
                TopBar.Margin = new Thickness(0,StyleHelper.SafeAreaUpperInset,0,StyleHelper.SafeAreaBottomInset);
            }
        }

        /// <summary>
        /// The binding context must be a ControlPageViewModel; a context of any other type makes
        /// the cast throw.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Give ArtifactButton to ControlPageViewModel.
            ((ControlPageViewModel) BindingContext).CurrentArtifactButton = ArtifactButton;
        }
    }
}
