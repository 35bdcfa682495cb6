// Stand-in for Xamarin.Forms.Platform.Android (FormsAppCompatActivity): loads the app on the headless platform.
using Activity = Android.App.Activity;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        /// <summary>Stand-in only: the application given to LoadApplication.</summary>
        public static Application LoadedApplication { get; private set; }

        /// <summary>
        /// Every page of the app counts as shown by the platform (so alerts are delivered); the app
        /// is started and each main page it sets appears.
        /// </summary>
        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            LoadedApplication = application;
            application.DescendantAdded += (sender, e) => Enable(e.Element as Page);
            application.PropertyChanging += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    application.MainPage?.SendDisappearing();
            };
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Show(application.MainPage);
            };
            application.SendStart();
            Show(application.MainPage);
        }

        private static void Show(Page mainPage)
        {
            if (mainPage == null)
                return;
            Enable(mainPage);
            foreach (var page in mainPage.Navigation.NavigationStack)
                Enable(page);
            mainPage.SendAppearing();
        }

        private static void Enable(Page page)
        {
            if (page != null)
                page.IsPlatformEnabled = true;
        }
    }
}
