/*
 * Menu page built on BasePage, with its layout compiled from XAML.
 */
using ShockLinkApp.Pages.Base;
using ShockLinkApp.Views.CustomControls;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ShockLinkApp.Pages.MenuPage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : BasePage
    {
        public MenuPage()
        {
            // Builds the XAML-declared controls, so they exist before any code touches them.
            InitializeComponent();
        }
    }
}
