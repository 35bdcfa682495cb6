/*
 * Caches the binding context when it is a HomePageViewModel, and asks that view model to prompt
 * for permissions whenever the page appears.
 */
using Xamarin.Forms.Xaml;

namespace ShockLinkApp.Pages.HomePage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage
    {
        private HomePageViewModel _viewModel;
        public HomePage()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext is HomePageViewModel context) _viewModel = context;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Does nothing if no HomePageViewModel has been bound yet.
            _viewModel?.PromptForPermissions();
        }
    }
}
