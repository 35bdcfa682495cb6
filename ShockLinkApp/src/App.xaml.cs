/*
 * Sets up a Prism Xamarin.Forms application. On start it installs exception listeners, starts App
 * Center analytics and crash reporting, and enables configuration auto-save with an idle timeout.
 * It also raises logging detail for scanning, firmware and DFU categories and routes DFU messages
 * into the shared logger. RegisterTypes pairs each page with its view model for Prism navigation,
 * and OnInitialized then loads the XAML resources and opens HomePage inside a NavigationPage.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Zalrevel.Ble;
using Zalrevel.Helpers;
using Zalrevel.Ble.Firmware;
using Zalrevel.Ble.Firmware.Others;
using Zalrevel.Dfu;
using Zalrevel.Dfu.EventArgs;
using Zalrevel.Dfu.Enums;
using Zalrevel.Helpers.Logging;
using Zalrevel.Helpers.Logging.Listeners;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Prism;
using Prism.Ioc;
using Prism.Unity;
using ShockLinkApp.Pages.HomePage;
using ShockLinkApp.Pages.ConnectionPage;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using Prism.Navigation;
using ShockLinkApp.Pages.ControlPage;
using ShockLinkApp.Pages.AboutPage;
using ShockLinkApp.Pages.SettingsPage;
using ShockLinkApp.Pages.MenuPage;
using ShockLinkApp.Pages.FirmwareUpdatePage;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;

namespace ShockLinkApp
{
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Shared string key, public and static so any page can refer to the same value; it is not
        /// readonly, so code can reassign it.
        /// </summary>
        public static string NAVIGATION_PARAMETER_DEVICE = "ShockLinkDevice";
        
        /// <summary>
        /// Process-wide device slot that starts as null, so any reader must handle the unset case.
        /// </summary>
        public static Zalrevel.Ble.Device SelectedShockLinkDevice = null;
        
        /// <summary>
        /// The platform initializer goes straight to Prism; the null default means no
        /// platform-specific registrations.
        /// </summary>
        public App(IPlatformInitializer platformInitializer = null) : base(platformInitializer) { }
        
        protected override void OnStart()
        {
            #region initialize logging and crash-listeners
            
            // The exception listeners start first, so failures in the rest of OnStart are already
            // observed.
            CurrentDomainUnhandledExceptionListener.StartListening();
            CurrentDomainFirstChanceExceptionListener.StartListening();
            TaskSchedulerUnobservedTaskExceptionListener.StartListening();
            VersionTracking.Track();
            
            #endregion
        
            #region initialize App-Center (analytics and crashes)

            // One semicolon-separated string carries a secret for each platform; both Analytics
            // and Crashes are started together.
            AppCenter.Start(
                "ios={ios-app-secret};" +
                "android={android-app-secret}",
                typeof (Analytics), typeof (Crashes));

            #endregion
            
            #region Facility

            Configuration.StartAutoSave();
            // After 2000 ms without activity the configuration counts as idle.
            Configuration.Instance.IdleTimeoutInMilliseconds = 2000;

            #endregion
            
            #region Logging flags and DFU and upgrade setup

            // Defaults are applied first, and the named categories below are then raised to full
            // detail.
            Flags.SetFlags(LoggingFlags.Defaults); //core
            Flags.SetFlag("Scanning", LogLevel.Full);

            Flags.SetFlag("FirmwarePackages", LogLevel.Full); //firmware-upgrade
            Flags.SetFlag("FirmwareInstallation", LogLevel.Full);
            Flags.SetFlag("FirmwareInformationReading", LogLevel.Full);
            
            Flags.SetFlag("NordicDfu", LogLevel.Full); //nordic-dfu
            Flags.SetFlag("CharacteristicAccess", LogLevel.Full);
            
            // Nothing shown unsubscribes this handler, so it stays attached for the app's
            // lifetime.
            Events.DfuMessageReceived += EventsOnDfuMessageReceived;
            
            FirmwarePackages.Add(Packages.All);

            #endregion
        }
        
        /// <summary>
        /// Folds the DFU library's log levels into the three levels the shared Logger offers.
        /// </summary>
        private void EventsOnDfuMessageReceived(
            object sender,
            DfuMessageReceivedEventArgs e)
        {
            switch (e.LogLevel)
            {
                // Verbose, Debug, Info and Application messages all go out at Info level.
                case DfuLogLevel.Verbose:
                case DfuLogLevel.Debug:
                case DfuLogLevel.Info:
                case DfuLogLevel.Application:
                {
                    Logger.Info(e.Message);
                    break;
                }

                case DfuLogLevel.Warning:
                {
                    Logger.Warn(e.Message);
                    break;
                }

                case DfuLogLevel.Error:
                {
                    Logger.Error(e.Message);
                    break;
                }

                // An unrecognised level throws instead of being silently dropped.
                default:
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        
        
        protected override void OnSleep()
        {
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // NavigationPage is registered without a view model so the "NavigationPage/HomePage"
            // URI can use it as the wrapper.
            containerRegistry.RegisterForNavigation<NavigationPage>();
            containerRegistry.RegisterForNavigation<HomePage, HomePageViewModel>();
            
            containerRegistry.RegisterForNavigation<ConnectionPage, ConnectionPageViewModel>();
            containerRegistry.RegisterForNavigation<ControlPage, ControlPageViewModel>();
            
            containerRegistry.RegisterForNavigation<AboutPage, AboutPageViewModel>();
            containerRegistry.RegisterForNavigation<SettingsPage, SettingsPageViewModel>();

            containerRegistry.RegisterForNavigation<MenuPage, MenuPageViewModel>();

            containerRegistry.RegisterForNavigation<FirmwareUpdatePage, FirmwareUpdatePageViewModel>();
        }


        /// <summary>
        /// This method is async void, so nothing can catch its exceptions after the await; that is
        /// why navigation is wrapped in try/catch.
        /// </summary>
        protected override async void OnInitialized()
        {
            #region loading??
            
            // The listener's Warning override is empty, so Xamarin.Forms internal warnings are
            // discarded.
            Xamarin.Forms.Internals.Log.Listeners.Add(new FormsLoggingListener());

            InitializeComponent();

            // Writes every embedded resource name to debug output.
            foreach (var resourceName in typeof (App).GetTypeInfo().Assembly.GetManifestResourceNames())
                Debug.WriteLine("found resource: " + resourceName);

            #endregion
            
            #region navigation

            try
            {
                var result = await NavigationService.NavigateAsync("NavigationPage/HomePage");
                // Prism reports navigation failure through the result rather than by throwing, so
                // the exception is rethrown into the catch below.
                if (!result.Success)
                    throw result.Exception;
            }
            catch (Exception ex)
            {
                // A navigation failure is only written to the console, so the app can be left
                // without a start page.
                Console.WriteLine(ex);
            }

            #endregion
        }

        protected override void OnResume()
        {
        }
    }

    /// <summary>
    /// Overrides only Warning, and with an empty body, so installing it suppresses Forms warnings.
    /// </summary>
    internal class FormsLoggingListener : Xamarin.Forms.Internals.LogListener
    {
        public override void Warning(string category, string message)
        {
        }
    }
}
