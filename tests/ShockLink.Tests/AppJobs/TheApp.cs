using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Android.App;
using Android.Bluetooth;
using ShockLinkApp.Android;
using ShockLinkApp.Pages.Base;
using ShockLinkApp.Pages.ConnectionPage;
using ShockLinkApp.Pages.ControlPage;
using ShockLinkApp.Pages.HomePage;
using ShockLinkApp.Views.CustomControls;
using ShockLinkDevice;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using Zalrevel.Ble;
using Zalrevel.Ble.ServiceDefinitions;
using Device = Zalrevel.Ble.Device;

namespace ShockLink.Tests.AppJobs
{
    /// <summary>
    /// Starts the app as the phone does (SplashActivity, MainActivity, App) with a simulated ShockLink in range,
    /// and acts on its pages as the user would.
    /// </summary>
    internal static class TheApp
    {
        private static int _launches;

        public static SimulatedShockLink Simulated { get; private set; }

        public static string Address => Simulated.Address;

        public static Page CurrentPage => (FormsAppCompatActivity.LoadedApplication?.MainPage as NavigationPage)?.CurrentPage;

        /// <summary>A fresh install launched with the ShockLink in range; alertAnswers answer the first alerts.</summary>
        public static async Task<HomePageViewModel> LaunchAsync(Version firmware = null, params bool[] alertAnswers)
        {
            foreach (var device in Scanner.Instance.GetDevices())
            {
                if (device.IsConnected) await device.DisconnectAsync().WaitAsync(Ble.Peripherals.Timeout);
                Scanner.Instance.Clean(device);
            }
            await Scanner.Instance.StopScanningForDevicesAsync();
            SimulatedRadio.Reset();
            AndroidSystem.Reset();
            Forms.Alerts.Clear();
            Forms.AlertAnswers.Clear();
            Array.ForEach(alertAnswers, Forms.AlertAnswers.Enqueue);
            ShockLinkApp.App.SelectedShockLinkDevice = null;
            Platform.Permissions.RequestLocationPermissionAction = Platform.Permissions.DefaultRequestLocationPermissionAsync;
            Platform.Permissions.RequestStorageWritePermissionAction = Platform.Permissions.DefaultRequestStorageWritePermissionAsync;
            // A new address each launch (and its DFU target the next one), so nothing left from an earlier launch can answer.
            Simulated = new SimulatedShockLink($"5A:4C:00:00:30:{2 * ++_launches:X2}", "ShockLink", firmware ?? new Version(1, 10, 0, 25));
            Simulated.EnterRange();

            var previous = FormsAppCompatActivity.LoadedApplication;
            GC.KeepAlive(typeof(SplashActivity));
            AndroidSystem.Launch();
            await Until(() => FormsAppCompatActivity.LoadedApplication != previous);
            return await At<HomePage, HomePageViewModel>();
        }

        /// <summary>Waits for the page, checks it was made with its view model, and returns the view model.</summary>
        public static async Task<TViewModel> At<TPage, TViewModel>(int seconds = 10) where TPage : Page
        {
            await Until(() => CurrentPage is TPage, seconds, typeof(TPage).Name);
            return Assert.IsAssignableFrom<TViewModel>(CurrentPage.BindingContext);
        }

        public static async Task Until(Func<bool> condition, int seconds = 10, [CallerArgumentExpression(nameof(condition))] string what = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!OnMain(condition))
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
                await Task.Delay(25);
            }
        }

        public static T OnMain<T>(Func<T> function)
        {
            var result = default(T);
            AndroidSystem.RunOnMainThread(() => result = function());
            return result;
        }

        public static void Do(Action action) => AndroidSystem.RunOnMainThread(action);

        public static void Tap(ICommand command, object parameter = null) => Do(() => command.Execute(parameter));

        /// <summary>The phone's back button, which Prism turns into going back from the page on top.</summary>
        public static void Back() => Do(() => ((Prism.Navigation.INavigationService)typeof(BaseViewModel)
            .GetProperty("NavigationService", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(CurrentPage.BindingContext)).GoBackAsync());

        /// <summary>The control page's button of that rhythm or scenario, or of that name or text.</summary>
        public static ShockLinkImageButton Button(object what) => OnMain(() => Tree(CurrentPage).OfType<ShockLinkImageButton>().First(button =>
            what is ShockLinkEcgRhythms rhythm ? button.Rhythm == rhythm : what is ScenarioEnum scenario ? button.ScenarioId == scenario : button.StyleId == (string)what || Equals(button.Text, what)));

        public static void Click(object button) => Do(() => ((IButtonController)Button(button)).SendClicked());

        /// <summary>Taps the page's timer control as a finger would.</summary>
        public static void TapTimer() => Do(() =>
        {
            var frame = Tree(CurrentPage).OfType<TimerViewControl>().Single().FindByName<Frame>("TimerFrameButton");
            frame.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(frame);
        });

        public static bool Shows(string text) => OnMain(() => Tree(CurrentPage).OfType<Label>().Any(label => label.Text == text));

        private static IEnumerable<Element> Tree(Element element) => ((IElementController)element).LogicalChildren.SelectMany(Tree).Prepend(element);

        public static bool HasAlert(string title, string message = "") => Forms.Alerts.Any(alert => alert.Title == title && alert.Message.Contains(message));

        /// <summary>The ShockLink in the Connected or Available group of the list.</summary>
        public static Device Listed(ConnectionPageViewModel connection, bool connected = false) =>
            connection.DeviceList.FirstOrDefault(group => group.Key == connected)?.FirstOrDefault(device => device.Id == Address);

        public static async Task<ConnectionPageViewModel> ToConnectionAsync(Version firmware = null)
        {
            var home = await LaunchAsync(firmware);
            await Until(() => home.PermissionStatus == Xamarin.Essentials.PermissionStatus.Granted);
            Tap(home.OpenConnectionPageCommand);
            var connection = await At<ConnectionPage, ConnectionPageViewModel>();
            await Until(() => Listed(connection) != null);
            return connection;
        }

        public static async Task<ConnectionPageViewModel> ConnectAsync(Version firmware = null)
        {
            var connection = await ToConnectionAsync(firmware);
            TapListed(connection);
            return connection;
        }

        /// <summary>Taps the ShockLink's item in the list (the command gets the item's frame).</summary>
        public static void TapListed(ConnectionPageViewModel connection) => Do(() => connection.ConnectDeviceCommand.Execute(new Frame { BindingContext = Listed(connection) }));

        /// <summary>Connects, continues, and waits for the control page to have read and subscribed.</summary>
        public static async Task<ControlPageViewModel> ToControlAsync() => await ContinueAsync(await ConnectAsync());

        public static async Task<ControlPageViewModel> ContinueAsync(ConnectionPageViewModel connection)
        {
            await Until(() => connection.IsContinueButtonVisible && Listed(connection, connected: true) != null);
            Tap(connection.ContinueButtonClickCommand);
            var control = await At<ControlPage, ControlPageViewModel>();
            var lastSubscribed = Simulated.Peripheral.Characteristic(ShockLinkServiceDefinition.PadsOverride.CharacteristicId);
            await Until(() => control.CurrentRhythm != null && lastSubscribed.HasSubscribers);
            return control;
        }
    }
}
