using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ShockLinkApp.Resources.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [XamlFilePath("Resources\\Styles\\AppStyles.xaml")]
    public partial class AppStyles : ResourceDictionary
    {
        /// <summary>
        /// Code-behind for the compiled XAML resource dictionary holding the app's shared styles.
        /// </summary>
        public AppStyles()
        {
            // Loads the XAML-defined styles; without it the dictionary stays empty.
            InitializeComponent();
        }
    }
}
