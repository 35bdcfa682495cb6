using Xamarin.Forms.Xaml;
using ShockLinkApp.Pages.Base;
using ShockLinkApp.ViewModels.ControlPage;

namespace ShockLinkApp.Pages.ControlPage
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlPage : BasePage
    {
    }
}
