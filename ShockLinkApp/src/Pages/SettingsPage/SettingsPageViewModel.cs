using System;
using System.Windows.Input;
using ShockLinkApp.Pages.Base;
using Zalrevel.Ble.ServiceDefinitions;
using Prism.Navigation;
using Zalrevel.Ble.ServiceDefinitions.ShockLink;
using Zalrevel.Helpers;
using Xamarin.Forms;
using Zalrevel.Ble.Constants.Enums;
using ShockLinkApp.Converters;
using Zalrevel.Helpers.Logging;
using Xamarin.Essentials;
using ShockLinkApp.Pages.ControlPage;
using Microsoft.AppCenter.Crashes;

namespace ShockLinkApp.Pages.SettingsPage
{
    internal class SettingsPageViewModel : BaseViewModel
    {
        #region Fields
        private double _sliderValue;
        private ICommand _saveButtonCommand;
        private ICommand _menuButtonClick;
        private BatteryLevel _batteryLevel;
        private double _batteryVoltageLevel;
        private double _internalVoltageLevel;
        private bool _onDisconnectTriggered;

        // Fields
        public static readonly string NavigationParameterBatteryVoltageLevel = "BatteryVoltageLevel";
        public static readonly string NavigationParameterInternalVoltageLevel = "InternalVoltageLevel";
        #endregion

        /// <summary>
        ///     Gets or sets the value of the slider.
        /// </summary>
        /// <value>
        ///     The value of the slider.
        /// </value>
        public double SliderValue
        {
            get => _sliderValue;
            internal set => SetProperty(ref _sliderValue, value);
        }

        /// <summary>
        ///     Gets the click event for the Close Button click.
        /// </summary>
        public ICommand MenuButtonClick
        {
            get => _menuButtonClick;
            internal set => SetProperty(ref _menuButtonClick, value);
        }
        /// <summary>
        ///     Gets the click event for the Save Button click.
        /// </summary>
        public ICommand SaveButtonCommand
        {
            get => _saveButtonCommand;
            internal set => SetProperty(ref _saveButtonCommand, value);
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

        /// <summary>
        ///     Initializes a new instance of the <see cref="SettingsPageViewModel" /> class.
        /// </summary>
        /// <param name="navigationService">The navigation service.</param>
        /// <param name="pageDialogService">The page dialog service.</param>
        public SettingsPageViewModel(INavigationService navigationService, Prism.Services.IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {

            if (SaveButtonCommand == null)
            {
                SaveButtonCommand = new Command(OnSaveClicked);
            }
            if (MenuButtonClick == null)
            {
                MenuButtonClick = new Command(OnCloseButtonClick);
            }
        }

        /// <summary>
        /// Invoked when the currently connected shocklink device doesn't disconnect on purpose
        /// </summary>
        /// <param name="sender">The invocator of the event</param>
        /// <param name="e">The event's payload diagnostics data</param>
        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            // A single drop can raise this event more than once; the flag keeps the alert and
            // navigation back from being shown twice. It is never cleared in this class.
            if (_onDisconnectTriggered)
            {
                return;
            }
            _onDisconnectTriggered = true;

            // The disconnection event can arrive off the UI thread, and the alert and navigation
            // must run on the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // errorAlertAndGoBack
                OnErrorAlertUserGoBack("Connection to the ShockLink device has been lost, please check if ShockLink device is powered on and reconnect.", true);
            });
        }
        /// <summary>
        /// Async void, so failures never reach the caller; the catch below is the only place they
        /// are handled.
        /// </summary>
        private async void OnErrorAlertUserGoBack(string message, bool shouldGoBack)
        {
            try
            {
                await Application.Current.MainPage.DisplayAlert("Error", message, "OK");

                if (!shouldGoBack)
                {
                    return;
                }

                // The relative path replaces this page with the connection page instead of
                // stacking on top of it.
                await NavigationService.NavigateAsync("../ConnectionPage");

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                Crashes.TrackError(ex);
                // Last resort when the alert or navigation fails; the error has already been
                // logged and reported before the user sees this.
                await Application.Current.MainPage.DisplayAlert("Error", "There was an Error navigating back, please restart the app", "OK");
            }
        }
        /// <summary>
        /// Invoked when close button click happen.
        /// This method navigates back to the previous page.
        /// </summary>
        private async void OnCloseButtonClick()
        {
            // Going back to a page that needs a live connection is pointless once the link has
            // dropped, so the user is sent to reconnect instead.
            if (App.SelectedShockLinkDevice.IsConnected)
            {
                await NavigationService.GoBackAsync();
            }
            else
            {
                OnErrorAlertUserGoBack("Connection to the ShockLink device has been lost, please check if ShockLink device is powered on and reconnect.", true);
            }

        }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            // Unsubscribes so a later disconnection does not raise an alert from a page that is no
            // longer shown. The device is already null when the link was lost.
            if (App.SelectedShockLinkDevice != null)
            {
                App.SelectedShockLinkDevice.UnexpectedDisconnection -= OnDeviceDisconnected;
            }

            base.OnNavigatedFrom(parameters);
        }

        /// <summary>
        /// Invoked when Save Button is clicked.
        /// </summary>
        private async void OnSaveClicked(object obj)
        {
            var configSetting = new ShockLinkConfig
            {
                ConfigEnum = ConfigEnum.DeliveryPadsThreshold,
                Value = (SliderValue * 100).ToByte(),
            };

            // The shared threshold is updated and navigation starts only once the device has
            // confirmed the new value; a failed write keeps the user here.
            try
            {
                await ShockLinkServiceDefinition.Config.WriteAsync(App.SelectedShockLinkDevice, configSetting, true);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Crashes.TrackError(e);
                OnErrorAlertUserGoBack("There was an issue saving the pads threshold, please try again.", false);
                return;
            }
            // The control page reads this shared value, and this page reads it on entry, so it
            // must be set here to stay in step with what was written.
            ControlPageViewModel.PadsThresholdValue = configSetting.Value;
            NavigationService.GoBackAsync();
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // Whether or not the check fails, the code below still runs, and it uses the selected
            // device.
            if (App.SelectedShockLinkDevice is null || App.SelectedShockLinkDevice.DeviceType != ZalrevelDeviceType.ShockLink)
            {
                OnErrorAlertUserGoBack("There was an error with the ShockLink Device, please reconnect", true);
            }

            // Paired with the removal in OnNavigatedFrom, so each visit adds exactly one handler.
            App.SelectedShockLinkDevice.UnexpectedDisconnection += OnDeviceDisconnected;

            // Inverse of the save scaling: a stored threshold of 45 shows as a slider value of
            // 0.45, so the slider works in hundredths of the stored byte value.
            SliderValue = ControlPageViewModel.PadsThresholdValue / 100.0;

            // Both voltages must be present; otherwise the previous values are kept and the
            // battery level is derived from them.
            if (parameters != null && parameters[NavigationParameterBatteryVoltageLevel] != null && parameters[NavigationParameterInternalVoltageLevel] != null)
            {
                BatteryVoltageLevel = (double)parameters[NavigationParameterBatteryVoltageLevel];
                InternalVoltageLevel = (double)parameters[NavigationParameterInternalVoltageLevel];
            }

            // Runs even when no voltage was passed, so the level follows whatever voltage is
            // currently held.
            BatteryLevel = (BatteryLevel)BatteryVoltageToBatteryEnumConverter.Convert(BatteryVoltageLevel);
        }
    }
}
