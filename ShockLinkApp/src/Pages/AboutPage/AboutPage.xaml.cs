/*
 * A page whose content comes entirely from its XAML markup; it adds no behavior beyond BasePage.
 */
using System.Runtime.CompilerServices;
using ShockLinkApp.Pages.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ShockLinkApp.Pages.AboutPage {
    
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : BasePage {
        public AboutPage () {
            // Builds the page's XAML-declared content; named elements stay null until this call
            // runs.
            InitializeComponent();
        }
    }

}
