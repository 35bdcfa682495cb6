/*
 * An empty Xamarin.Forms content page that serves as the shared base type for pages.
 */
using Xamarin.Forms;

namespace ShockLinkApp.Pages.Base
{
    public class BasePage : ContentPage
    {
        public BasePage()
        {

        }
    }
}
