/*
 * Lists the devices found by the shared scanner, grouped by whether each one is connected, and
 * lets the user connect to one and continue. Scanning and the DeviceAppeared/DeviceDisappeared
 * handlers start in OnNavigatedTo and are detached in OnNavigatedFrom. Each scanner event, tap or
 * refresh rebuilds DeviceList from Scanner.Instance.GetDevices() through OnCollectionChanged. A
 * tap runs OnDeviceTapped, which connects and passes the device to OnDeviceConnected; that method
 * stores it in App.SelectedShockLinkDevice, reads its firmware, and then either opens the firmware
 * update page or shows the continue button that leads to the control page. The
 * _isConnectionClicked and _isContinueClicked flags drop repeated taps while an operation is
 * running.
 */
using Zalrevel.Helpers.Logging;
using Prism.Navigation;
using ShockLinkApp.Pages.Base;
using Xamarin.Forms;
using System;
using Prism.Services;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ShockLinkApp.ViewUtils;
using Zalrevel.Ble;
using Device = Zalrevel.Ble.Device;
using SystemTask = System.Threading.Tasks.Task;
using Microsoft.AppCenter.Crashes;
using Zalrevel.Ble.Constants.Enums;

namespace ShockLinkApp.Pages.ConnectionPage
{
    public class ConnectionPageViewModel : BaseViewModel
    {
        private GroupedListOfItems<bool, Device> _deviceList;
        private bool _isContinueButtonVisible;
        private bool _animateIndicator;

        /// <summary>
        /// Set while a tap is being handled. Every exit from OnDeviceTapped clears it, and
        /// OnNavigatedTo and ExecuteRefreshCommand clear it as well.
        /// </summary>
        private bool _isConnectionClicked;
        private bool _isContinueClicked;
        private bool _isRefreshing;

        public GroupedListOfItems<bool, Device> DeviceList
        {
            get => _deviceList;
            internal set => SetProperty(ref _deviceList, value);
        }
        /// <summary>
        /// Holds the same INavigationService instance as the inherited NavigationService; the two
        /// navigate methods use this one.
        /// </summary>
        private INavigationService _NavigationService { get; }
        /// <summary>
        /// Shows a modal alert through the current main page. Only after the user dismisses it, and
        /// only when shouldGoBack is true, does it disconnect the selected device (if connected)
        /// and navigate back. Callers do not await it, so they go on, for example clearing their
        /// flags, while the alert is still open.
        /// </summary>
        private async void OnErrorAlertUserGoBack(string message, bool shouldGoBack)
        {
            await Application.Current.MainPage.DisplayAlert("Error", message, "OK");               

            if (!shouldGoBack)
                return;
            
            if (App.SelectedShockLinkDevice != null && App.SelectedShockLinkDevice.IsConnected)
                await App.SelectedShockLinkDevice.DisconnectAsync();

            await NavigationService.GoBackAsync();
        }
        public ConnectionPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {           
            _NavigationService = navigationService;

            // Both properties are still null at this point, so the ?? always creates new commands.
            // Command<Frame> receives the tapped frame, and its BindingContext is the device.
            ConnectDeviceCommand = ConnectDeviceCommand ?? new Command<Frame>(OnDeviceTapped);
            ContinueButtonClickCommand = ContinueButtonClickCommand ?? new Command(OnContinueButtonClick);
            RefreshCommand = new Command(ExecuteRefreshCommand);


            // Devices are keyed by IsConnected: a true key is titled "Connected" and a false key
            // "Available". Items compare equal by Id. The last lambda gives the true group 0 and
            // the false group 1.
            DeviceList = new GroupedListOfItems<bool, Device>(  
                ((group) => group.Key ? "Connected" : "Available"),
                ((device) => device.IsConnected),
                ((key1, key2) => Equals(key1, key2)),
                ((device1, device2) => device1.Id == device2.Id),
                ((group1, _) => group1.Key ? 0 : 1)
                );

            ConnectionStatus = $"Searching for devices ...";

            DeviceList.Clear();
            IsContinueButtonVisible = false;
            _isConnectionClicked = false;
            _isContinueClicked = false;

            // A device left selected from an earlier visit is cleaned in the scanner and the
            // selection is cleared, so the page starts with nothing chosen.
            if (App.SelectedShockLinkDevice != null)
            {
                Scanner.Instance.Clean(App.SelectedShockLinkDevice.Id);
            }
            App.SelectedShockLinkDevice = null;

            // Fills the list with the devices the scanner already knows, sorted by
            // SignalStrengthDbm in ascending order, so a device at -80 dBm comes before one at -40
            // dBm.
            DeviceList.Update(Scanner.Instance.GetDevices().ToList().OrderBy(device => device.SignalStrengthDbm).ToList());
        }

        private void ClearDeviceList()
        {
            // Removes from the last index down, so each removal leaves the indices still to be
            // visited unchanged. Counting upward would skip each item that shifts into a removed
            // slot.
            for (int i = DeviceList.Count - 1; i >= 0; i--)
            {
                DeviceList.RemoveAt(i);
            }
        }

        /// <summary>
        /// Resets the selection and both click flags each time the page is shown, then starts
        /// scanning, which attaches the scanner handlers. OnNavigatedFrom detaches those handlers,
        /// and the two calls must stay paired or a further set of handlers is added on each visit.
        /// </summary>
        public override void OnNavigatedTo(INavigationParameters parameters)
        {                    
            if (App.SelectedShockLinkDevice != null)
            {
                Scanner.Instance.Clean(App.SelectedShockLinkDevice.Id);
            }
            ClearDeviceList();
            OnCollectionChanged();

            App.SelectedShockLinkDevice = null;
            IsContinueButtonVisible = false;


            _isConnectionClicked = false;
            _isContinueClicked = false;

            OnCollectionChanged();
            StartScanning();
            
            DeviceList.Update(Scanner.Instance.GetDevices().ToList().OrderBy(device => device.SignalStrengthDbm).ToList()); 
            //should update automatically after OnCollectionChanged(), I don't know why it isn't, but this fixes it, probably has something to do with the grouped list update.
            OnCollectionChanged();
        }

        /// <summary>
        /// Detaches the handlers added by StartScanning before it touches the list, so no later
        /// scanner event refreshes it. The OnCollectionChanged call right after Clear refills
        /// DeviceList from the scanner.
        /// </summary>
        public override async void OnNavigatedFrom(INavigationParameters parameters)
        {
            Scanner.Instance.DeviceAppeared -= Instance_DeviceAppeared;
            Scanner.Instance.DeviceDisappeared -= Instance_DeviceDisappeared;
            DeviceList.Clear();
            OnCollectionChanged();
            _isContinueClicked = false;

            //If we are going to control page, do not disconnect
            if (parameters.GetNavigationMode() != NavigationMode.Back)                
                return;
            
            if (App.SelectedShockLinkDevice != null)
                await App.SelectedShockLinkDevice.DisconnectAsync();            
        }

        private void OnContinueButtonClick()
        {
            // NavigateToControlPage is async void and is not awaited; it resets the flag once the
            // navigation is done, so a second tap during its delay is ignored.
            if (_isContinueClicked)
            {
                return;
            }
            _isContinueClicked = true;

            NavigateToControlPage();
        }
               

        public ICommand ContinueButtonClickCommand { get; internal set; }        
        public Command<Frame> ConnectDeviceCommand { get; }
        public ICommand RefreshCommand { get; }
        
        private void StartScanning()
        {                                                                            
            // showDfuTarg false passes only devices of the listed types, not DFU targets; only
            // ShockLink is listed.
            Scanner.Instance.SetZalrevelAdvertisementFilter(new[] { ZalrevelDeviceType.ShockLink }, showDfuTarg: false);

            // The scan task is not awaited, and the handlers are attached right after the scan
            // starts. Devices seen before that point are picked up by the GetDevices update that
            // follows in OnNavigatedTo.
            Scanner.Instance.StartScanningForDevicesAsync();
            Scanner.Instance.DeviceAppeared += Instance_DeviceAppeared;
            Scanner.Instance.DeviceDisappeared += Instance_DeviceDisappeared;            
            AnimateIndicator = true;            
        }

        /// <summary>
        /// Every path ends in a list refresh. When the device that disappeared is the selected one,
        /// it is also cleaned in the scanner, but App.SelectedShockLinkDevice itself stays set.
        /// </summary>
        private void Instance_DeviceDisappeared(object sender, Device e)
        {
            if (e == null || App.SelectedShockLinkDevice == null)
            {
                OnCollectionChanged();
                return;
            }
                
            if (e.Id.Equals(App.SelectedShockLinkDevice.Id))
            {
                Scanner.Instance.Clean(App.SelectedShockLinkDevice.Id);
            }            
            OnCollectionChanged();
        }

        private void Instance_DeviceAppeared(object sender, Device e)
        {
            OnCollectionChanged();
        }

        public bool AnimateIndicator
        {
            get => _animateIndicator;
            internal set => SetProperty(ref _animateIndicator, value);
        }
        /// <summary>
        /// A plain auto property with no change notification; it is set only once, in the
        /// constructor.
        /// </summary>
        public String ConnectionStatus { get; internal set; }
        public bool IsContinueButtonVisible
        {
            get => _isContinueButtonVisible;
            internal set => SetProperty(ref _isContinueButtonVisible, value);
        }

        /// <summary>
        /// Handles a tap on a device frame whose BindingContext must be a Device. Tapping the
        /// selected device only shows the continue button, and only if that device is still
        /// connected. Tapping a different device first disconnects the selected one, and stops with
        /// an alert if that fails. After a successful ConnectAsync the device goes to
        /// OnDeviceConnected, which is not awaited, so this flag is cleared while the firmware read
        /// may still be running.
        /// </summary>
        private async void OnDeviceTapped(Frame frame)
        {
            if (_isConnectionClicked)//Multi click prevent
                return;
            _isConnectionClicked = true;
            try
            {
                var tappedDevice = (Device)frame.BindingContext;
                   
                if (App.SelectedShockLinkDevice != null)
                {
                    if (App.SelectedShockLinkDevice.Id.Equals(tappedDevice.Id)) //If this is the already connected device that was clicked
                    {
                        if (App.SelectedShockLinkDevice.IsConnected)//If it is already connected, just show continue button
                        { 
                            IsContinueButtonVisible = true;
                        }
                        _isConnectionClicked = false;
                        return;
                    }
                    else
                    {
                        try
                        {
                            await App.SelectedShockLinkDevice.DisconnectAsync();
                            _isConnectionClicked = false;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                            Crashes.TrackError(ex);
                            OnErrorAlertUserGoBack("There was an issue disconnecting from the previous device", false);
                            _isConnectionClicked = false;
                            return;
                        }
                    }
                }
                                        
                await tappedDevice.ConnectAsync();
                OnDeviceConnected(tappedDevice);
                _isConnectionClicked = false;
            }
            catch (Exception err)
            {
                Crashes.TrackError(err);
                Logger.Error(err);
                OnErrorAlertUserGoBack("There was a problem connecting to that device", false);
                _isConnectionClicked = false;
            }
            _isConnectionClicked = false;
        }

        private bool _isCollectionChanging;
        /// <summary>
        /// Rebuilds DeviceList from the scanner's current devices, sorted by signal strength. The
        /// flag makes a call that re-enters while Update is running return at once instead of
        /// starting a second Update.
        /// </summary>
        private void OnCollectionChanged()
        {
            if (_isCollectionChanging)
                return;
            _isCollectionChanging = true;
            
            DeviceList.Update(Scanner.Instance.GetDevices().ToList().OrderBy(device=>device.SignalStrengthDbm).ToList());
            
            _isCollectionChanging = false;
        }
        /// <summary>
        /// Records the connected device as the app-wide selection. It then attaches a handler that,
        /// on an unexpected disconnection, hides the continue button, refreshes the list and clears
        /// the selection. A new handler is attached on every call, to whichever device is passed
        /// in.
        /// </summary>
        private async void OnDeviceConnected(Device device)
        {                        
            App.SelectedShockLinkDevice = device;

            //invoked when device disconnected unexpectidly, reset app
            App.SelectedShockLinkDevice.UnexpectedDisconnection += (sender, args) =>
            {
                IsContinueButtonVisible = false;

                OnCollectionChanged();

                App.SelectedShockLinkDevice = null;
            };

            //Reading firmware version
            try
            {
                if (App.SelectedShockLinkDevice != null &&
                    App.SelectedShockLinkDevice.IsConnected)
                {
                    await App.SelectedShockLinkDevice.ReadFirmwareModulesAsync();
                    _isConnectionClicked = false;
                }
            }
            catch (Exception exception)
            {                
                Crashes.TrackError(exception);
                Logger.Error(exception);

                // Only an exception whose type is exactly ArgumentException takes this branch. A
                // derived type such as ArgumentNullException fails the GetType comparison and gets
                // the general message below. On either path the device is disconnected and the
                // selection is cleared.
                if (exception.GetType() == typeof(ArgumentException))
                {
                    OnErrorAlertUserGoBack("There is an issue with reading the firmware version, if this is happening after an update, please restart your mobile device", false);

                    if (App.SelectedShockLinkDevice != null &&
                        App.SelectedShockLinkDevice.IsConnected)
                    {
                        await App.SelectedShockLinkDevice.DisconnectAsync();
                    }

                    App.SelectedShockLinkDevice = null;
                    _isConnectionClicked = false;
                    return;
                }

                OnErrorAlertUserGoBack("There was an error reading the firmware information", false);
                // Disconnected before the selection is cleared, as above, so no unselected device
                // stays connected.
                if (App.SelectedShockLinkDevice != null &&
                    App.SelectedShockLinkDevice.IsConnected)
                {
                    await App.SelectedShockLinkDevice.DisconnectAsync();
                }
                App.SelectedShockLinkDevice = null;
                _isConnectionClicked = false;
                return;
            }
                                                
            //Navigate to firmware update page if needed
            if (App.SelectedShockLinkDevice != null &&
                    App.SelectedShockLinkDevice.IsConnected)
            {
                if (App.SelectedShockLinkDevice.FirmwareUpdateState == FirmwareUpdateState.UpdateAvailable)
                {
                    NavigateToFirmwareUpdatePage();
                }

                else
                {
                    if (App.SelectedShockLinkDevice != null && App.SelectedShockLinkDevice.IsConnected)
                    {
                        IsContinueButtonVisible = true;
                    }
                    OnCollectionChanged();
                }
            }
            return;
        }
        /// <summary>
        /// Waits 500 ms and refreshes the list before navigating to the control page. The click
        /// flags are reset only on success. On failure, the alert's go-back path disconnects the
        /// device and returns to the previous page, and OnNavigatedFrom then clears
        /// _isContinueClicked.
        /// </summary>
        private async void NavigateToControlPage()
        {
            try
            {
                await Task.Delay(500);
                OnCollectionChanged(); //Update a last time if possible
                NavigationParameters par = new NavigationParameters();
                var result = await _NavigationService.NavigateAsync("ControlPage", par);
                if (!result.Success)
                    throw result.Exception;
                _isConnectionClicked = false;
                _isContinueClicked = false;
            }
            catch (Exception err)
            {
                Crashes.TrackError(err);
                Logger.Error(err);
                OnErrorAlertUserGoBack("There was an Error navigating to Control Page, please Restart the application", true);
            }
        }
        /// <summary>
        /// Unlike NavigateToControlPage, this runs at once with no delay and leaves both click
        /// flags unchanged.
        /// </summary>
        private async void NavigateToFirmwareUpdatePage()
        {
            try
            {
                NavigationParameters par = new NavigationParameters();
                // The relative "../" path replaces this page instead of pushing on top of it. A
                // failed navigation reports through the result, so it is rethrown to the catch.
                var result = await _NavigationService.NavigateAsync("../FirmwareUpdatePage", par);
                if (!result.Success)
                    throw result.Exception;
            }
            catch (Exception err)
            {
                Crashes.TrackError(err);
                Logger.Error(err);
                OnErrorAlertUserGoBack("There was an Error navigating to the Firmware Update Page, please Restart the application", true);
            }
        }

        /// <summary>
        /// Ignores a refresh while one is already running, clears the tap flag so device taps are
        /// accepted again, and refreshes the list. IsRefreshing is set and cleared within the same
        /// synchronous call, so the bound refresh indicator is off again when the method returns.
        /// </summary>
        private void ExecuteRefreshCommand()
        {
            if (IsRefreshing)
            {
                return;
            }
            IsRefreshing = true;

            _isConnectionClicked = false;
            OnCollectionChanged();

            IsRefreshing = false;
        }
        public bool IsRefreshing
        {
            get => _isRefreshing;
            internal set => SetProperty(ref _isRefreshing, value);
        }

    }
}
