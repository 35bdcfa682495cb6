/*
 * Backs the about screen for the selected ShockLink device. OnNavigatedTo subscribes to the
 * device's unexpected-disconnection event and copies name, id, type and firmware version from
 * App.SelectedShockLinkDevice. It also reads voltages and shock data from navigation parameters
 * and derives BatteryLevel. OnNavigatedFrom and the close command unsubscribe, and OnNavigatedFrom
 * hands the shock data back to the menu page. A lost connection, a wrong device type and a failed
 * rename all end in OnErrorAlertUserGoBack, which awaits the alert before optionally returning to
 * ConnectionPage.
 */
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Helpers.Logging;
using Microsoft.AppCenter.Crashes;
using Prism.Navigation;
using Prism.Services;
using ShockLinkApp.Pages.Base;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ShockLinkApp.Pages.AboutPage
{
    public class AboutPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Parameter keys read in OnNavigatedTo. The values must arrive boxed as int, double and
        /// double, because the casts there unbox and throw on any other numeric type.
        /// </summary>
        public static readonly string NavigationParameterNumberOfShocks = "TotalShocks";
        public static readonly string NavigationParameterBatteryVoltageLevel = "BatteryVoltageLevel";
        public static readonly string NavigationParameterInternalVoltageLevel = "InternalVoltageLevel";

        private string _deviceName;
        private string _firmwareVersion;
        private string _appVersion;
        private string _serialNumber;
        private int _totalShocks;
        private ZalrevelDeviceType _shockLinkType;
        private ICommand _editNameClickCommand;
        private ICommand _menuButtonClick;

        private Color _textColor;

        private BatteryLevel _batteryLevel;
        private double _batteryVoltageLevel;
        private double _internalVoltageLevel;

        /// <summary>
        /// Latches on the first lost-connection event so that later events show no second alert;
        /// nothing in this class clears it.
        /// </summary>
        private bool _onDisconnectTriggered;
        private ushort _lastShockValue;

        public Color TextColor
        {
            get => _textColor;
            internal set => SetProperty(ref _textColor, value);
        }

        public string DeviceName
        {
            get => _deviceName;
            internal set => SetProperty(ref _deviceName, value);
        }

        public string FirmwareVersion
        {
            get => _firmwareVersion;
            internal set => SetProperty(ref _firmwareVersion, value);
        }

        public string AppVersion
        {
            get => _appVersion;
            internal set => SetProperty(ref _appVersion, value);
        }

        public string SerialNumber
        {
            get => _serialNumber;
            internal set => SetProperty(ref _serialNumber, value);
        }

        public int TotalShocks
        {
            get => _totalShocks;
            internal set => SetProperty(ref _totalShocks, value);
        }

        public ZalrevelDeviceType ShockLinkType
        {
            get => _shockLinkType;
            internal set => SetProperty(ref _shockLinkType, value);
        }

        public ICommand EditNameClickCommand
        {
            get => _editNameClickCommand;
            internal set => SetProperty(ref _editNameClickCommand, value);
        }

        public ICommand MenuButtonClick
        {
            get => _menuButtonClick;
            internal set => SetProperty(ref _menuButtonClick, value);
        }

        public BatteryLevel BatteryLevel
        {
            get => _batteryLevel;
            internal set => SetProperty(ref _batteryLevel, value);
        }

        public double BatteryVoltageLevel
        {
            get => _batteryVoltageLevel;
            internal set => SetProperty(ref _batteryVoltageLevel, value);
        }

        public double InternalVoltageLevel
        {
            get => _internalVoltageLevel;
            internal set => SetProperty(ref _internalVoltageLevel, value);
        }

        public AboutPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            // The fields are still null here, so both commands are always created.
            EditNameClickCommand ??= new Command(OnEditNameClick);
            MenuButtonClick ??= new Command(OnCloseButtonClick);
        }

        /// <summary>
        /// DisplayAlert and navigation touch the UI, and this handler cannot tell which thread
        /// raised the event. The alert is therefore posted to the main thread, and it always asks
        /// to go back.
        /// </summary>
        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            if (_onDisconnectTriggered)
            {
                return;
            }
            _onDisconnectTriggered = true;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                OnErrorAlertUserGoBack("Connection to the ShockLink device has been lost, please check if ShockLink device is powered on and reconnect.", true);
            });
        }

        /// <summary>
        /// Waits for the user to dismiss the alert before navigating, and stops there when
        /// shouldGoBack is false. The "../" prefix has Prism remove this page while navigating to
        /// ConnectionPage. If that throws, the error is logged, sent to App Center Crashes, and a
        /// restart prompt is shown.
        /// </summary>
        private async Task OnErrorAlertUserGoBack(string message, bool shouldGoBack)
        {
            await Application.Current.MainPage.DisplayAlert("Error", message, "OK");
            if (!shouldGoBack)
            {
                return;
            }

            try
            {
                await NavigationService.NavigateAsync("../ConnectionPage");
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Crashes.TrackError(e);
                await Application.Current.MainPage.DisplayAlert("Error", "There was an Error navigating back, please restart the app", "OK");
            }
        }

        /// <summary>
        /// Unsubscribes before going back so that no disconnection alert is raised for a page that
        /// is closing.
        /// </summary>
        private async void OnCloseButtonClick()
        {
            App.SelectedShockLinkDevice.UnexpectedDisconnection -= OnDeviceDisconnected;
            await NavigationService.GoBackAsync();
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            // Subscribe to the unexpected disconnection event
            if (App.SelectedShockLinkDevice != null)
            {
                App.SelectedShockLinkDevice.UnexpectedDisconnection += OnDeviceDisconnected;
            }
            // A null device also lands here, because null?.DeviceType is null and differs from
            // ShockLink. After the alert, the method keeps going and fills only what it can.
            if (App.SelectedShockLinkDevice?.DeviceType != ZalrevelDeviceType.ShockLink)
            {
                await OnErrorAlertUserGoBack("There was an error with the ShockLink Device, please reconnect", true);
            }

            if (App.SelectedShockLinkDevice != null)
            {
                DeviceName = App.SelectedShockLinkDevice.Name;
                SerialNumber = App.SelectedShockLinkDevice.Id;
                ShockLinkType = App.SelectedShockLinkDevice.DeviceType;
                // Assumes FirmwareModules has at least one entry, and reports only the first one's
                // version.
                FirmwareVersion = App.SelectedShockLinkDevice.FirmwareModules[0].Version.ToString();
            }

            // Both voltages are read only if both keys are set. A null parameters object makes the
            // null-conditional index null and skips the block.
            if (parameters?[NavigationParameterBatteryVoltageLevel] != null && parameters[NavigationParameterInternalVoltageLevel] != null)
            {
                BatteryVoltageLevel = (double) parameters[NavigationParameterBatteryVoltageLevel];
                InternalVoltageLevel = (double) parameters[NavigationParameterInternalVoltageLevel];
            }
            // Runs even when no voltages were passed, using the previous value, which is 0.0 on a
            // first visit and maps to NONE. For example, 1.35 gives GOOD, 1.25 gives OKAY and 1.1
            // gives REPLACE.
            BatteryLevel = (BatteryLevel) Converters.BatteryVoltageToBatteryEnumConverter.Convert(BatteryVoltageLevel);


            if (parameters?[NavigationParameterNumberOfShocks] != null)
            {
                TotalShocks = (int) parameters[NavigationParameterNumberOfShocks];
            }

            // Kept only to be passed back to the menu page in OnNavigatedFrom.
            if (parameters?[MenuPage.MenuPageViewModel.NavigationParameterLastShockValue] != null)
            {
                _lastShockValue = (ushort) parameters[MenuPage.MenuPageViewModel.NavigationParameterLastShockValue];
            }

            // Gives text such as 2.1.0(57): the version, then the build number in brackets.
            AppVersion = VersionTracking.CurrentVersion + "(" + VersionTracking.CurrentBuild + ")";

            TextColor = Color.Black;
            base.OnNavigatedTo(parameters);
        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            // Without a device, OnNavigatedTo or the lost link has already alerted and gone to the
            // connection page (as the menu page does when shown), so leaving shows no second alert.
            if (App.SelectedShockLinkDevice == null)
            {
                return;
            }
            // Returns the shock count and last shock value received in OnNavigatedTo under the
            // menu page's keys, so that page can restore them.
            parameters.Add(MenuPage.MenuPageViewModel.NavigationParameterNumberOfShocks, _totalShocks);
            parameters.Add(MenuPage.MenuPageViewModel.NavigationParameterLastShockValue, _lastShockValue);
            if (App.SelectedShockLinkDevice != null)
            {
                App.SelectedShockLinkDevice.UnexpectedDisconnection -= OnDeviceDisconnected;
            }
            base.OnNavigatedFrom(parameters);
        }

        /// <summary>
        /// The string cast is inside the try, so a non-string command parameter ends in the same
        /// alert as a failed rename. That alert keeps the user on this page.
        /// </summary>
        private async void OnEditNameClick(object newName)
        {
            try
            {
                await App.SelectedShockLinkDevice.RenameAsync((string) newName);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                Logger.Error(e);
                await OnErrorAlertUserGoBack("There was an issue with changing the name, please retry", false);
            }
        }
    }
}
