/*
 * Runs the firmware update screen for the device held in App.SelectedShockLinkDevice, which every
 * method reads and the reconnect step replaces. The Update command asks the device for its next
 * module to update and runs that installation. The installation's state events switch the bound
 * image, colour, report text and visibility flags between the success and failure layouts. Try
 * Again and Continue both reconnect by the id saved when the update began, and Continue then opens
 * the control page. The navigation hooks subscribe and unsubscribe the disconnect handler, and a
 * back navigation aborts or disconnects before returning to the connection page.
 */
using System;
using Prism.Navigation;
using Xamarin.Forms;
using System.Windows.Input;
using System.Threading.Tasks;
using System.ComponentModel;
using ShockLinkApp.Pages.Base;
using Zalrevel.Helpers.Logging;
using Microsoft.AppCenter.Crashes;
using Zalrevel.Ble.Firmware;
using Zalrevel.Ble;
using Zalrevel.Ble.Maintenance;
using Xamarin.Essentials;
using Zalrevel.Dfu;

namespace ShockLinkApp.Pages.FirmwareUpdatePage
{
    public class FirmwareUpdatePageViewModel : BaseViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Device id saved when an update starts; it is set only in FirmwareUpdate, and
        /// ReconnectToBootedDevice scans for it afterwards.
        /// </summary>
        private string _shocklinkBootedId;
        private string _firmwareUpdateStateImage;
        private ICommand _updateCommand;
        private ICommand _skipCommand;
        private ICommand _continueCommand;
        private ICommand _tryAgainCommand;
        private Color _updateTextColor;
        private bool _isContinueVisible;
        private bool _isSkipVisible;
        private bool _isUpdateVisible;
        private bool _isTryAgainVisible;
        private string _firmwareInstallationReport;
        /// <summary>
        /// Set to true just before this view model disconnects the device itself, on skip or back
        /// navigation, and never reset here. Once set, OnDeviceDisconnected and the outer error
        /// path of FirmwareUpdate return without alerting for the rest of this instance's life.
        /// </summary>
        private bool _onDisconnectTriggered;
        /// <summary>
        /// Null before an update, after success and after failure, so the disconnect and state
        /// handlers can tell whether an update is under way.
        /// </summary>
        private FirmwareInstallation _firmwareInstallation;

        public string FirmwareUpdateStateImage
        {
            get => _firmwareUpdateStateImage;
            internal set => SetProperty(ref _firmwareUpdateStateImage, value);
        }

        public Color UpdateTextColor
        {
            get => _updateTextColor;
            internal set => SetProperty(ref _updateTextColor, value);
        }

        public bool IsTryAgainVisible
        {
            get => _isTryAgainVisible;
            internal set => SetProperty(ref _isTryAgainVisible, value);
        }

        public bool IsContinueVisible
        {
            get => _isContinueVisible;
            internal set => SetProperty(ref _isContinueVisible, value);
        }

        public bool IsSkipVisible
        {
            get => _isSkipVisible;
            internal set => SetProperty(ref _isSkipVisible, value);
        }

        public bool IsUpdateVisible
        {
            get => _isUpdateVisible;
            internal set => SetProperty(ref _isUpdateVisible, value);
        }

        public string FirmwareInstallationReport
        {
            get => _firmwareInstallationReport;
            internal set => SetProperty(ref _firmwareInstallationReport, value);
        }

        public ICommand UpdateCommand
        {
            get => _updateCommand;
            internal set => SetProperty(ref _updateCommand, value);
        }

        public ICommand TryAgainCommand
        {
            get => _tryAgainCommand;
            internal set => SetProperty(ref _tryAgainCommand, value);
        }

        public ICommand SkipCommand
        {
            get => _skipCommand;
            internal set => SetProperty(ref _skipCommand, value);
        }

        public ICommand ContinueCommand
        {
            get => _continueCommand;
            internal set => SetProperty(ref _continueCommand, value);
        }

        /// <summary>
        /// Shows the message and, only when shouldGoBack is true, disconnects a still-connected
        /// device and goes up to the connection page. It is async void, so callers carry on without
        /// waiting for the alert to close.
        /// </summary>
        private async void OnErrorAlertUserGoBack(string message, bool shouldGoBack)
        {
            await Application.Current.MainPage.DisplayAlert("Error", message, "OK");
            if (shouldGoBack == false)
            {
                return;
            }

            if (App.SelectedShockLinkDevice != null && App.SelectedShockLinkDevice.IsConnected)
            {
                await App.SelectedShockLinkDevice.DisconnectAsync();
            }
           await NavigationService.NavigateAsync("../ConnectionPage");
        }

        public FirmwareUpdatePageViewModel(
            INavigationService navigationService,
            Prism.Services.IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            // Starts from the default layout: Update and Skip shown, Continue and Try Again
            // hidden.
            ResetUi();

            // The properties are null on a new instance, so each ??= assigns its command here.
            UpdateCommand ??= new Command(StartFirmwareUpdate);
            ContinueCommand ??= new Command(NavigateToControlPage);
            SkipCommand ??= new Command(SkipUpdate);
            TryAgainCommand ??= new Command(TryAgain);
        }

        private async void SkipUpdate()
        {
            // The accept button "Skip" yields true; choosing "Update" yields false and starts the
            // update instead.
            var skipUpdate = await Application.Current.MainPage.DisplayAlert(
                "You can not use the app with your current firmware", "Are you sure you want to skip the update?", "Skip",
                "Update");

            if (!skipUpdate)
            {
                StartFirmwareUpdate();
                return;
            }

            try
            {
                // The null-conditional lets this run when no update was started; a running
                // installation is aborted before the disconnect.
                FirmwareInstallation?.DfuInstallation.Abort();
                await App.SelectedShockLinkDevice.DisconnectAsync();
                // Marks the disconnect as self-caused so later failures of the update return
                // without an alert.
                _onDisconnectTriggered = true;
                await NavigationService.NavigateAsync("../ConnectionPage");
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                Logger.Error(e);
                OnErrorAlertUserGoBack(
                    "Connection to the ShockLink device has been lost, please check if ShockLink device is powered on and reconnect.",
                    true);
            }
        }
        
        /// <summary>
        /// Handles the device's UnexpectedDisconnection event. The UI work is posted to the main
        /// thread because it shows an alert and navigates.
        /// </summary>
        private void OnDeviceDisconnected(object? sender, EventArgs args)
        {
            try
            {
                if (_onDisconnectTriggered)
                {
                    return;
                }
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // With no installation under way, before an update, after success or after
                    // failure, a disconnect raises no alert here.
                    if (FirmwareInstallation == null)
                    {
                        return;
                    }
                    // A disconnect once progress is above 0.9 is also passed over without an
                    // alert.
                    if (FirmwareInstallation.Progress > 0.9)
                    {
                        return;
                    }

                    OnErrorAlertUserGoBack(
                        "Connection to the ShockLink device has been lost, please check if ShockLink device is powered on and reconnect.",
                        true);
                });
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Crashes.TrackError(e);
            }
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            var device = App.SelectedShockLinkDevice;
            // A missing device or one of another device type sends the user back to the connection
            // page.
            if (device == null || device.DeviceType != Zalrevel.Ble.Constants.Enums.ZalrevelDeviceType.ShockLink)
            {
                OnErrorAlertUserGoBack("There was an error with the ShockLink device, please reconnect",
                    true);
            }

            if (App.SelectedShockLinkDevice != null)
            {
                // Subscribed on each visit and removed in OnNavigatedFrom, so each visit holds
                // only one handler.
                App.SelectedShockLinkDevice.UnexpectedDisconnection += OnDeviceDisconnected;
            }

            // Every visit restores the default layout, whatever the previous visit left on screen.
            ResetUi();
            base.OnNavigatedTo(parameters);
        }

        /// <summary>
        /// Update and Skip are hidden while the update runs. FirmwareUpdate is async void and
        /// catches its own errors, so failures inside it are reported by its handlers rather than
        /// by this catch.
        /// </summary>
        private void StartFirmwareUpdate()
        {
            ResetUi();
            try
            {
                IsUpdateVisible = false;
                IsSkipVisible = false;
                FirmwareUpdate();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                FirmwareUpgradeFailed();
            }
        }

        public FirmwareInstallation FirmwareInstallation
        {
            get => _firmwareInstallation;
            internal set => SetProperty(ref _firmwareInstallation, value);
        }

        /// <summary>
        /// Saves the device id for a later reconnect, gets the next module and its installation,
        /// subscribes to its state changes, then awaits the run. The inner catch shows the
        /// installation's own error message and keeps the page. The outer catch covers errors while
        /// getting the module or subscribing; it shows the failure layout unless the disconnect was
        /// self-caused.
        /// </summary>
        private async void FirmwareUpdate()
        {
            _shocklinkBootedId = App.SelectedShockLinkDevice.Id;

            try
            {
                var firmwareModuleToUpdate = App.SelectedShockLinkDevice.GetNextModuleToUpdate();

                FirmwareInstallation = firmwareModuleToUpdate?.FirmwareInstallation;

                FirmwareInstallation.StateChanged += FirmwareInstallationOnStateChanged;
                try
                {
                    await App.SelectedShockLinkDevice.RunFirmwareInstallationAsync(FirmwareInstallation);
                }
                catch (Exception e)
                {
                    OnErrorAlertUserGoBack(e.Message, false);
                }
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                Logger.Error(e);
                if (_onDisconnectTriggered)
                {
                    return;
                }
                OnErrorAlertUserGoBack("There was an issue updating the firmware, try again.",
                    false);

                FirmwareUpgradeFailed();
            }
        }

        /// <summary>
        /// Succeeded clears the installation before showing the success layout. A disconnect that
        /// follows, for example while the device restarts, then finds FirmwareInstallation null and
        /// raises no alert.
        /// </summary>
        private void FirmwareInstallationOnStateChanged(object? sender, MaintenanceOperationState e)
        {
            // Events that arrive after the installation was cleared by failure or back navigation
            // are ignored.
            if (FirmwareInstallation == null)
            {
                return;
            }

            switch (e)
            {
                case MaintenanceOperationState.Succeeded:
                    FirmwareInstallation = null;
                    FirmwareUpgradeSuccessful();
                    break;
                case MaintenanceOperationState.Failed:
                    FirmwareUpgradeFailed();
                    break;
                case MaintenanceOperationState.Unknown:
                case MaintenanceOperationState.Running:
                    break;
                default:
                    // Only the four listed states are expected; any other value throws.
                    throw new ArgumentOutOfRangeException(nameof(e), e, null);
            }
        }

        public override async void OnNavigatedFrom(INavigationParameters parameters)
        {
            // The filter and the disconnect handler are turned off on every navigation away,
            // whatever the mode.
            Scanner.Instance.SetZalrevelAdvertisementFilter(false);
            if (App.SelectedShockLinkDevice != null)
            {
                App.SelectedShockLinkDevice.UnexpectedDisconnection -= OnDeviceDisconnected;
            }
            // Forward navigation, such as to the control page, stops here with the device still
            // connected.
            if (parameters.GetNavigationMode() != NavigationMode.Back)
            {
                return;
            }

            // Set before the abort or disconnect so that the update error path returns without
            // alerting.
            _onDisconnectTriggered = true;

            if (FirmwareInstallation != null)
            {
                // A running installation is aborted rather than disconnected; one that has stopped
                // is followed by a plain disconnect.
                if (FirmwareInstallation.IsRunning)
                {
                    FirmwareInstallation.DfuInstallation.Abort();
                }
                else
                {
                    await App.SelectedShockLinkDevice.DisconnectAsync();
                }
            }
            // With no installation, before an update or after a failed one, the device is
            // disconnected all the same.
            else if (App.SelectedShockLinkDevice != null && App.SelectedShockLinkDevice.IsConnected)
            {
                await App.SelectedShockLinkDevice.DisconnectAsync();
            }

            // Cleared so that late StateChanged events are ignored.
            FirmwareInstallation = null;
            base.OnNavigatedFrom(parameters);

            // The base hook runs first, then the screen returns to the connection page.
            await NavigationService.NavigateAsync("../ConnectionPage");
        }

        private void ResetUi()
        {
            IsContinueVisible = false;
            IsSkipVisible = true;
            IsUpdateVisible = true;
            IsTryAgainVisible = false;
        }

        /// <summary>
        /// Success layout: only Continue is shown.
        /// </summary>
        private void FirmwareUpgradeSuccessful()
        {
            FirmwareUpdateStateImage = "firmware_screen_update_finished.png";
            UpdateTextColor = Color.FromRgb(0, 0, 0);
            FirmwareInstallationReport = "Update Finished";
            IsContinueVisible = true;
            IsSkipVisible = false;
            IsUpdateVisible = false;
            IsTryAgainVisible = false;
        }

        private void FirmwareUpgradeFailed()
        {
            // Clearing the installation makes the disconnect and state handlers ignore later
            // events; only Try Again is left visible.
            FirmwareInstallation = null;
            FirmwareUpdateStateImage = "firmware_screen_update_failed.png";
            UpdateTextColor = Color.FromRgb(196, 84, 2);
            FirmwareInstallationReport = "Update Failed, Try Again?";
            IsTryAgainVisible = true;
            IsContinueVisible = false;
            IsSkipVisible = false;
            IsUpdateVisible = false;
        }

        /// <summary>
        /// Waits for the saved id to reappear in a scan, replaces App.SelectedShockLinkDevice with
        /// the scanned instance, connects and reads its firmware modules. It returns true only if
        /// all four steps succeed. The type test matches ArgumentException exactly, not its
        /// subclasses; an ArgumentNullException, for example, takes the generic branch. Both
        /// branches alert and navigate back.
        /// </summary>
        private async Task<bool> ReconnectToBootedDevice()
        {
            try
            {
                await Scanner.Instance.WaitForDeviceToAppearAsync(_shocklinkBootedId);
                App.SelectedShockLinkDevice = Scanner.Instance.GetDeviceOrDefault(_shocklinkBootedId);
                await App.SelectedShockLinkDevice.ConnectAsync();
                await App.SelectedShockLinkDevice.ReadFirmwareModulesAsync();
                return true;
            }
            catch (Exception e)
            {
                if (e.GetType() == typeof(ArgumentException))
                {
                    OnErrorAlertUserGoBack("There is an issue with reading the firmware version, please restart your mobile device in order to use your ShockLink", true);
                    if (App.SelectedShockLinkDevice.IsConnected)
                    {
                        await App.SelectedShockLinkDevice.DisconnectAsync();
                    }

                    // Clears the selected device after the disconnect, so the next screen starts
                    // without one.
                    App.SelectedShockLinkDevice = null;
                    return false;
                }
                Crashes.TrackError(e);
                Logger.Error(e);
                OnErrorAlertUserGoBack("There was an Error communicating with the device, please try Reconnecting.",
                    true);
                return false;
            }
        }
        
        /// <summary>
        /// The reconnect result is not checked, so the Update and Skip layout returns even after a
        /// failed reconnect, whose alert has already started navigating back.
        /// </summary>
        private async void TryAgain()
        {
            FirmwareInstallationReport = "";
            await ReconnectToBootedDevice();
            ResetUi();
        }

        /// <summary>
        /// Opens the control page only when the reconnect succeeds and the device is connected
        /// under the id saved at update start. It passes an empty parameter set.
        /// </summary>
        private async void NavigateToControlPage()
        {
            try
            {
                if (!await ReconnectToBootedDevice())
                {
                    return;
                }

                if (App.SelectedShockLinkDevice.Id.Equals(_shocklinkBootedId) &&
                    App.SelectedShockLinkDevice.IsConnected)
                {
                    var navigationParameters = new NavigationParameters();
                    await NavigationService.NavigateAsync("../ControlPage", navigationParameters);
                }
            }
            catch (Exception e)
            {
                // Any error from the reconnect or navigation is logged, tracked and sends the user
                // back to the connection page.
                Logger.Error(e);
                Crashes.TrackError(e);
                OnErrorAlertUserGoBack("There was a problem navigation to the next page. Please reconnect to the device.",
                    true);
            }
        }
    }
}
