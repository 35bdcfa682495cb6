/*
 * Backs a XAML-compiled resource dictionary whose entries are filled from markup at construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ShockLinkApp.Resources.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppStyles : ResourceDictionary
    {
        public AppStyles()
        {
            // Without this call the dictionary stays empty.
            InitializeComponent();
        }
    }
}
