/*
 * Drives the whole app through TheApp. Each test launches a fresh install with a simulated
 * ShockLink in range, walks the pages by tapping commands and buttons on the main thread, and
 * waits with Until for pages, view models and the simulated device to reach the expected state.
 * Checks are made on both sides: on the view models' properties and on SimulatedShockLink, while
 * Forms.Alerts and AndroidSystem record alerts, toasts and opened settings. Alert answers are
 * queued before the action that raises the alert. The Serial collection keeps these tests from
 * running in parallel, because TheApp, the simulated radio and AndroidSystem are static and are
 * reset on every launch.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Android.App;
using Android.Views;
using ShockLinkApp.Helpers;
using ShockLinkApp.Pages.AboutPage;
using ShockLinkApp.Pages.Base;
using ShockLinkApp.Pages.ConnectionPage;
using ShockLinkApp.Pages.ControlPage;
using ShockLinkApp.Pages.FirmwareUpdatePage;
using ShockLinkApp.Pages.MenuPage;
using ShockLinkApp.Pages.SettingsPage;
using ShockLinkApp.Views.CustomControls;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.ServiceDefinitions;
using static ShockLink.Tests.AppJobs.TheApp;

namespace ShockLink.Tests.AppJobs
{
    [Collection("Serial")]
    public class AppJobTests
    {
        [Fact]
        public async Task TheLocationPermissionPromptRefusedShowsTheInfoTextAndAllowedGrantsIt()
        {
            // The single false answer refuses the "Permission Needed" prompt. With the status
            // Denied, the home page shows its info text and hides both the menu area and the
            // battery area of the top bar.
            var home = await LaunchAsync(alertAnswers: false);
            await Until(() => home.IsInfoTextVisible);
            Assert.True(HasAlert("Permission Needed"));
            Assert.Equal(PermissionStatus.Denied, home.PermissionStatus);
            var topBar = OnMain(() => CurrentPage.FindByName<TopBar>("TopBar"));
            Assert.False(OnMain(() => topBar.FindByName<StackLayout>("MenuButtonArea").IsVisible || topBar.FindByName<StackLayout>("BatteryButtonArea").IsVisible));

            // Back from the phone's settings, the page asks again and the user allows.
            Do(() => { CurrentPage.SendDisappearing(); CurrentPage.SendAppearing(); });
            await Until(() => home.PermissionStatus == PermissionStatus.Granted && !home.IsInfoTextVisible);

            // Refused again, then allowed in the phone's settings: back on the page, the hint goes.
            home = await LaunchAsync(alertAnswers: false);
            await Until(() => home.IsInfoTextVisible);
            // The permission is granted outside the app, so only the page's own check when it
            // appears again can hide the hint.
            await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            Do(() => { CurrentPage.SendDisappearing(); CurrentPage.SendAppearing(); });
            await Until(() => !home.IsInfoTextVisible);
        }

        [Fact]
        public async Task LocationOffPromptsToOpenTheSettingsFromTheBroadcastAndFromHome()
        {
            // The permission is refused first, so the home page is showing its info text when
            // location is switched off.
            var home = await LaunchAsync(alertAnswers: false);
            await Until(() => home.IsInfoTextVisible);

            // The provider change is broadcast to GpsLocationReceiver, whose prompt's Enable opens the settings.
            AndroidSystem.LocationEnabled = false;
            // The first settings action comes from the broadcast's prompt alone. The second
            // follows the page appearing again, so a count of two means each path prompted once.
            await Until(() => AndroidSystem.OpenedSettings.Count == 1);
            Do(() => { CurrentPage.SendDisappearing(); CurrentPage.SendAppearing(); });
            await Until(() => AndroidSystem.OpenedSettings.Count == 2);
            // The match on the title is exact, including its leading space.
            Assert.Equal(2, Forms.Alerts.Count(alert => alert.Title == " Enable Locations?"));
            // Every opened action must be the location source settings.
            Assert.All(AndroidSystem.OpenedSettings, action => Assert.Equal(Android.Provider.Settings.ActionLocationSourceSettings, action));
        }

        [Fact]
        public async Task TheShockLinkIsListedAsAvailableWithItsSignalAndARefreshRegroupsTheList()
        {
            // ToConnectionAsync returns once the ShockLink is listed. Changing the RSSI afterwards
            // checks that the listed item's signal follows the device.
            var connection = await ToConnectionAsync();
            Simulated.Peripheral.Rssi = -47;
            await Until(() => Listed(connection).SignalStrengthDbm == -47);
            // A group's ToString is its title, and a single "Available" group means nothing is
            // listed as connected.
            Assert.Equal("Available", connection.DeviceList.Single().ToString());

            // Connected outside the list, it stays under Available until a refresh.
            Assert.True(await Listed(connection).ConnectAsync().WaitAsync(Ble.Peripherals.Timeout));
            // The connection was made through the item's own ConnectAsync, not through the page's
            // command, so the list is not regrouped and nothing appears under the true key.
            Assert.Null(OnMain(() => Listed(connection, connected: true)));
            Tap(connection.RefreshCommand);
            // The refresh must both move the device under Connected and end the refreshing state.
            await Until(() => Listed(connection, connected: true) != null && !connection.IsRefreshing);
        }

        [Fact]
        public async Task ConnectingShowsItAsConnectedAndContinueOpensTheControlPage()
        {
            // ToControlAsync returns only after the page has read the rhythm and subscribed. A
            // freshly launched simulated device reports normal sinus.
            var control = await ToControlAsync();
            Assert.Equal(ShockLinkEcgRhythms.NormalSinus, control.CurrentRhythm);
        }

        [Fact]
        public async Task OnTheControlPageTheChoicesReachTheShockLinkItsReadingsShowAndTheTimerRestarts()
        {
            var control = await ToControlAsync();
            // Every wait here needs both the simulated device and the view model to change. This
            // shows the write reached the device and that the page's state followed it.
            Click(ShockLinkEcgRhythms.Vtach);
            await Until(() => Simulated.Rhythm == ShockLinkEcgRhythms.Vtach && control.CurrentRhythm == ShockLinkEcgRhythms.Vtach);
            Click(ScenarioEnum.Scenario1);
            await Until(() => Simulated.Scenario == ScenarioEnum.Scenario1 && control.CurrentScenario == ScenarioEnum.Scenario1);
            // A tap on the running scenario stops it, and another starts it again.
            foreach (var scenario in new[] { ScenarioEnum.None, ScenarioEnum.Scenario1 })
            {
                // The pause keeps each tap apart from the change made by the previous one, as
                // TapTwice also does.
                await Task.Delay(300);
                Click(ScenarioEnum.Scenario1);
                await Until(() => Simulated.Scenario == scenario && control.CurrentScenario == scenario);
            }
            // Each choice reaches the device, and a second tap, once the device has echoed the first, takes it back.
            async Task TapTwice(string button, Func<bool> on, Func<bool> off)
            {
                // These buttons are looked up by StyleId or text, which TheApp.Button uses when
                // its argument is neither a rhythm nor a scenario.
                Click(button);
                await Until(on);
                await Task.Delay(300);
                Click(button);
                await Until(off);
                await Task.Delay(300);
            }
            await TapTwice("ARTIFACTS", () => Simulated.CprArtifact, () => !Simulated.CprArtifact);
            // The two pads buttons write different pairs of override values: RemovePadsTest and
            // DefaultOperatingConditions for one, DisableConnectedPads and EnableConnectedPads for
            // the other.
            await TapTwice("DISCONNECTED PADS ENABLED", () => Simulated.PadsOverride == OverridePadsEnum.RemovePadsTest, () => Simulated.PadsOverride == OverridePadsEnum.DefaultOperatingConditions);
            await TapTwice("CONNECTED PADS DISABLED", () => Simulated.PadsOverride == OverridePadsEnum.DisableConnectedPads, () => Simulated.PadsOverride == OverridePadsEnum.EnableConnectedPads);
            // None of these taps may have raised an alert titled "Error".
            Assert.False(HasAlert("Error"));

            // Readings are sent in millivolts and shown in volts: 3700 becomes 3.7 and 5200
            // becomes 5.2. The pad link status byte 2 is notified straight on its characteristic
            // and must appear as the label "LINK STATUS: 2".
            Simulated.SendBatteryVoltage(3700);
            Simulated.SendInternalVoltage(5200);
            Simulated.Peripheral.Characteristic(ShockLinkServiceDefinition.PadLinkStatus.CharacteristicId).Notify(new byte[] { 2 });
            // BatteryLevel only has to differ from NONE, so the band for 3.7 volts is not pinned
            // here.
            await Until(() => control.BatteryVoltageLevel == 3.7 && control.InternalVoltageLevel == 5.2 && control.BatteryLevel != BatteryLevel.NONE && Shows("LINK STATUS: 2"));

            // The timer control restarts the session: the clock, an idle rhythm and no scenario.
            TapTimer();
            // A single timer tap resets the page's clock and also writes to the device: an idle
            // rhythm and no scenario.
            await Until(() => control.ElapsedTime == "00:00" && Simulated.Rhythm == ShockLinkEcgRhythms.Rythm_Idle && Simulated.Scenario == ScenarioEnum.None);
        }

        [Fact]
        public async Task AShockIsCountedWithItsEnergyAndSwitchesAShockableRhythmToTheAwaitedOne()
        {
            var control = await ToControlAsync();
            // A shockable rhythm is set first. NormalSinus is then made the awaited rhythm through
            // the page's command, with its button as the parameter.
            Click(ShockLinkEcgRhythms.Vfa);
            await Until(() => Simulated.Rhythm == ShockLinkEcgRhythms.Vfa);
            Tap(control.OnAwaitedRhythmSet, Button(ShockLinkEcgRhythms.NormalSinus));

            // One shock of 150 is counted once, with energy 150, and the awaited rhythm is then
            // written to the device.
            Simulated.DeliverShock(150);
            await Until(() => control.ShockDelivered == 1 && control.EnergyDelivered == 150);
            await Until(() => Simulated.Rhythm == ShockLinkEcgRhythms.NormalSinus && control.CurrentRhythm == ShockLinkEcgRhythms.NormalSinus);

            // The awaited rhythm is used once: a later shock on a shockable rhythm only counts.
            await Task.Delay(300);
            // The second shock reports its own 200, not a running total of 350, so EnergyDelivered
            // holds the last shock's value and the count rises to 2.
            Click(ShockLinkEcgRhythms.Vfa);
            await Until(() => Simulated.Rhythm == ShockLinkEcgRhythms.Vfa && control.CurrentRhythm == ShockLinkEcgRhythms.Vfa);
            Simulated.DeliverShock(200);
            await Until(() => control.ShockDelivered == 2 && control.EnergyDelivered == 200);
            Assert.False(Button(ShockLinkEcgRhythms.NormalSinus).Awaited);
            // OnMain reads the property on the main thread, as Until does for its conditions.
            Assert.Equal(ShockLinkEcgRhythms.Vfa, OnMain(() => control.CurrentRhythm));
        }

        [Fact]
        public async Task AnUnexpectedDisconnectionAlertsGoesBackToTheListAndAReconnectionWorksAgain()
        {
            await ToControlAsync();
            // DropLink ends the link from the device's side, so the app meets a loss it did not
            // ask for. It must alert and return to the list.
            Simulated.DropLink();
            var connection = await At<ConnectionPage, ConnectionPageViewModel>();
            Assert.True(HasAlert("Error", "Connection to the ShockLink device has been lost"));

            // The wait lasts until the device is listed again. ContinueAsync then waits for it to
            // appear under Connected before continuing.
            await Until(() => Listed(connection) != null);
            TapListed(connection);
            var control = await ContinueAsync(connection);
            Simulated.DeliverShock(150);
            Simulated.SendBatteryVoltage(3800);
            await Until(() => control.ShockDelivered == 1 && control.BatteryVoltageLevel == 3.8);

            // After a visit to the menu, a lost link is still reported, once.
            var pads = control.PadsStatus;
            // The pads status before the menu visit is kept so that the wait below can tell the
            // control page picked up the device's state again on its return.
            Tap(control.OnTopBarMenuClick);
            Tap((await At<MenuPage, MenuPageViewModel>()).MenuButtonClick);
            await Until(() => CurrentPage is ControlPage && control.PadsStatus != pads);
            Simulated.DropLink();
            await At<ConnectionPage, ConnectionPageViewModel>();
            // Exactly two "Error" alerts in all: one per drop, and no more after the menu visit.
            Assert.Equal(2, Forms.Alerts.Count(alert => alert.Title == "Error"));
        }

        [Fact]
        public async Task TheMenuShowsTheBatteryOpensAboutAndSettingsClosesAndDisconnectsAfterConfirmation()
        {
            var control = await ToControlAsync();
            // The 3900 sent here must show as "Battery Voltage: 3.9V" in the menu's battery alert.
            Simulated.SendBatteryVoltage(3900);
            await Until(() => control.BatteryVoltageLevel == 3.9);
            Tap(control.OnTopBarMenuClick);
            var menu = await At<MenuPage, MenuPageViewModel>();
            Tap(menu.OnTopBarBatteryClick);
            await Until(() => HasAlert("Battery", "Battery Voltage: 3.9V"));

            Tap(menu.AboutButtonCommand);
            Tap((await At<AboutPage, AboutPageViewModel>()).MenuButtonClick);
            await At<MenuPage, MenuPageViewModel>();
            Tap(menu.SettingsButtonCommand);
            // The settings page's view model type is internal to the app, so its command is read
            // by reflection through the Command helper.
            Tap(Command(await At<SettingsPage, BaseViewModel>(), "MenuButtonClick"));
            await At<MenuPage, MenuPageViewModel>();
            Tap(menu.MenuButtonClick);
            Tap((await At<ControlPage, ControlPageViewModel>()).OnTopBarMenuClick);
            menu = await At<MenuPage, MenuPageViewModel>();

            // The false answer refuses the first confirmation, so the device stays connected. The
            // second tap has no answer queued and goes on to disconnect.
            Forms.AlertAnswers.Enqueue(false);
            Tap(menu.DisconnectButtonCommand);
            await Until(() => Forms.Alerts.Count(alert => alert.Title == "Disconnect Your ShockLink") == 1);
            Assert.True(Simulated.Peripheral.IsConnected);
            Tap(menu.DisconnectButtonCommand);
            await At<ConnectionPage, ConnectionPageViewModel>();
            await Until(() => !Simulated.Peripheral.IsConnected);
        }

        [Fact]
        public async Task AboutShowsTheDeviceFactsAndRenamesIt()
        {
            Tap((await ToControlAsync()).OnTopBarMenuClick);
            Tap((await At<MenuPage, MenuPageViewModel>()).AboutButtonCommand);
            var about = await At<AboutPage, AboutPageViewModel>();
            // The firmware version is read from the device, and the default launch firmware is
            // 1.10.0.25. The serial number shown is the simulated device's address.
            await Until(() => about.FirmwareVersion == "1.10.0.25");
            Assert.Equal(("ShockLink", Address, ZalrevelDeviceType.ShockLink, "1.0(1)"), (about.DeviceName, about.SerialNumber, about.ShockLinkType, about.AppVersion));

            // The new name is passed as the command's parameter, in the place of the text the user
            // types.
            Tap(about.EditNameClickCommand, "Trainer 2");
            await Until(() => Simulated.Name == "Trainer 2");

            // A lost link leads to the list; the back button from there reaches the menu, which with no ShockLink goes on to the list.
            Simulated.DropLink();
            await At<ConnectionPage, ConnectionPageViewModel>();
            // Back goes through Prism's navigation service from the list page. The wait needs both
            // the menu and the control page to be gone from the stack, since the menu with no
            // ShockLink forwards to the list.
            Back();
            await Until(() => CurrentPage is ConnectionPage && !CurrentPage.Navigation.NavigationStack.Any(page => page is MenuPage || page is ControlPage));
        }

        [Fact]
        public async Task SettingsSavesThePadsThresholdToTheShockLink()
        {
            var control = await ToControlAsync();
            Simulated.SendBatteryVoltage(3900);
            await Until(() => control.BatteryVoltageLevel == 3.9);
            Tap(control.OnTopBarMenuClick);
            Tap((await At<MenuPage, MenuPageViewModel>()).SettingsButtonCommand);
            var settings = await At<SettingsPage, BaseViewModel>();
            // The runtime type name checks that the settings page got its own view model, which
            // the test cannot name at compile time.
            Assert.Equal("SettingsPageViewModel", settings.GetType().Name);
            // The battery voltage the menu passes on shows at once.
            Assert.Equal(3.9, settings.GetType().GetProperty(nameof(control.BatteryVoltageLevel)).GetValue(settings));

            // An upper value of 0.45 on the slider is saved to the device as 45, a scale of 100.
            Do(() => CurrentPage.FindByName<RangeSlider>("PadsThresholdSlider").UpperValue = 0.45);
            Tap(Command(settings, "SaveButtonCommand"));
            await Until(() => Simulated.PadsThreshold == 45);

            // A lost link on the settings page leads to the list, which searches again.
            Tap((await At<MenuPage, MenuPageViewModel>()).SettingsButtonCommand);
            await At<SettingsPage, BaseViewModel>();
            Simulated.DropLink();
            // AnimateIndicator being true shows that the list page is searching again after the
            // loss.
            await Until(() => CurrentPage.BindingContext is ConnectionPageViewModel { AnimateIndicator: true });
        }

        [Fact]
        public async Task TheFirmwarePageSkipsThenUpdatesAnOlderShockLinkAfterTryingAgainWhenItsTargetWasLost()
        {
            await ConnectAsync(new Version(1, 9, 0, 0));
            var firmware = await At<FirmwareUpdatePage, FirmwareUpdatePageViewModel>();
            // Skipping disconnects and goes back to the list; connecting again comes back here.
            Tap(firmware.SkipCommand);
            var connection = await At<ConnectionPage, ConnectionPageViewModel>();
            await Until(() => !Simulated.Peripheral.IsConnected && Listed(connection) != null);
            TapListed(connection);
            firmware = await At<FirmwareUpdatePage, FirmwareUpdatePageViewModel>();
            Tap(firmware.UpdateCommand);
            var installation = firmware.FirmwareInstallation;
            // As soon as the upload reports progress above zero, the DFU target leaves range, so
            // the upload loses its link and the page offers Try again. The 40-second waits allow
            // for the update's own timing.
            installation.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(installation.Progress) && installation.Progress > 0) Simulated.DfuTarget.LeaveRange();
            };
            await Until(() => firmware.IsTryAgainVisible, 40);

            // The device leaves its bootloader and comes back with its old firmware.
            Simulated.EnterRange();
            // Try again returns to the update offer instead of starting the upload. The second
            // Update then runs to the end.
            Tap(firmware.TryAgainCommand);
            await Until(() => firmware.IsUpdateVisible);
            Tap(firmware.UpdateCommand);
            await Until(() => firmware.IsContinueVisible, 40);

            Tap(firmware.ContinueCommand);
            await At<ControlPage, ControlPageViewModel>();
            // Continue leads to the control page, and the simulated device now reports the new
            // version.
            Assert.Equal(new Version(1, 10, 0, 25), Simulated.FirmwareVersion);
        }

        [Fact]
        public async Task AScreenMessageIsShownAsAToast()
        {
            // A plain launch is enough. The message is shown through the IScreenMessage service
            // from DependencyService, and AndroidSystem records each toast's text.
            await LaunchAsync();
            Do(() => DependencyService.Get<IScreenMessage>().ShowMessage("Pads threshold saved"));
            Assert.Equal(new[] { "Pads threshold saved" }, AndroidSystem.Toasts);
        }

        [Fact]
        public async Task ALongPressOnARhythmButtonMarksItAwaited()
        {
            var control = await ToControlAsync();
            var vt = Button(ShockLinkEcgRhythms.Vtach);
            Do(() =>
            {
                // The long-press effect is attached by its name to the rhythm button with a new
                // native container, and a long click on that container must mark Vtach as awaited
                // on both the page and the button.
                var container = new ViewGroup(Android.App.Application.Context);
                PlatformEffect.AttachTo(vt, "ShockLinkApp.CustomControls.Effects.LongPressEffect", container);
                container.PerformLongClick();
            });
            await Until(() => control.CurrentAwaitedRhythm == ShockLinkEcgRhythms.Vtach && vt.Awaited);
        }

        // A command of a view model whose type the app keeps internal.
        private static ICommand Command(object viewModel, string name) => (ICommand)viewModel.GetType().GetProperty(name).GetValue(viewModel);
    }
}
