/*
 * Backs the menu screen shown while a ShockLink device is selected. Battery voltage, internal
 * voltage, shock count and last shock value arrive as navigation parameters in OnNavigatedTo, and
 * the battery voltage is turned into a BatteryLevel for display. The constructor builds commands
 * that open the About or Settings page, show a battery alert, go back, or disconnect.
 * OnNavigatedTo subscribes to the device's UnexpectedDisconnection event, and OnNavigatedFrom or a
 * confirmed disconnect unsubscribes it. Bool flags make repeated taps do nothing while an action
 * is still running, and navigation in or out clears most of them.
 */
using System;
using System.Windows.Input;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using Prism.Navigation;
using Prism.Services;
using ShockLinkApp.Converters;
using ShockLinkApp.Pages.AboutPage;
using ShockLinkApp.Pages.Base;
using ShockLinkApp.Pages.ControlPage;
using ShockLinkApp.Pages.SettingsPage;
using Application = Xamarin.Forms.Application;

namespace ShockLinkApp.Pages.MenuPage
{
    public class MenuPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Keys read from incoming parameters in OnNavigatedTo.
        /// </summary>
        public static readonly string NavigationParameterNumberOfShocks = "TotalShocks";
        public static readonly string NavigationParameterBatteryVoltageLevel = "BatteryVoltageLevel";
        public static readonly string NavigationParameterInternalVoltageLevel = "InternalVoltageLevel";
        /// <summary>
        /// Passed to the About page under this key, not one of AboutPageViewModel's own.
        /// </summary>
        public static readonly string NavigationParameterLastShockValue = "_lastShockValue";
        /// <summary>
        /// Set when the matching page is opened, and each clears the other. Close, OnNavigatedTo
        /// and OnNavigatedFrom reset them, so a second tap is ignored until the menu shows again.
        /// </summary>
        private bool _isAboutClicked;
        private bool _isSettingsClicked;

        private double _batteryVoltageLevel;
        public double BatteryVoltageLevel
        {
            get => _batteryVoltageLevel;
            internal set => SetProperty(ref _batteryVoltageLevel, value);
        }
        
        private double _internalVoltageLevel;
        public double InternalVoltageLevel
        {
            get => _internalVoltageLevel;
            internal set => SetProperty(ref _internalVoltageLevel, value);
        }

        /// <summary>
        /// Filled from navigation parameters or OnShockDelivered, sent on to the About page and to
        /// the next page when leaving.
        /// </summary>
        private ushort _lastShockValue;
        private int _totalShocks;
        public int TotalShocks
        {
            get => _totalShocks;
            internal set => SetProperty(ref _totalShocks, value);
        }

        private ICommand _menuButtonClick;
        public ICommand MenuButtonClick
        {
            get => _menuButtonClick;
            internal set => SetProperty(ref _menuButtonClick, value);
        }

        private ICommand _aboutButtonCommand;
        public ICommand AboutButtonCommand
        {
            get => _aboutButtonCommand;
            internal set => SetProperty(ref _aboutButtonCommand, value);
        }

        private ICommand _settingsButtonCommand;
        public ICommand SettingsButtonCommand
        {
            get => _settingsButtonCommand;
            internal set => SetProperty(ref _settingsButtonCommand, value);
        }

        private ICommand _disconnectButtonCommand;
        public ICommand DisconnectButtonCommand 
        { 
            get => _disconnectButtonCommand;
            internal set => SetProperty(ref _disconnectButtonCommand, value);
        }

        private ICommand _onTopBarBatteryClick;
        public ICommand OnTopBarBatteryClick
        {
            get => _onTopBarBatteryClick;
            internal set => SetProperty(ref _onTopBarBatteryClick, value);
        }
        
        /// <summary>
        /// Derived from BatteryVoltageLevel only inside OnNavigatedTo. Setting the voltage
        /// elsewhere does not update it.
        /// </summary>
        private Zalrevel.Ble.Constants.Enums.BatteryLevel _batteryLevel;

        public Zalrevel.Ble.Constants.Enums.BatteryLevel BatteryLevel
        {
            get => _batteryLevel;
            internal set => SetProperty(ref _batteryLevel, value);
        }

        /// <summary>
        /// Once set by the first disconnection event, later events are ignored.
        /// </summary>
        private bool _onDisconnectTriggered;
        private bool _isDisconnectClicked;
        private bool _isCloseButtonClicked;
        private bool _isBatteryIconClicked;
        
        public MenuPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService,
            pageDialogService)
        {
            // The properties start null, so each ??= creates its command here.
            MenuButtonClick ??= new Command(OnCloseButtonClick);
            DisconnectButtonCommand ??= new Command(OnDisconnectButtonClick);
            OnTopBarBatteryClick ??= new Command(OnBatteryClick);
            AboutButtonCommand ??= new Command(OnAboutButtonClick);
            SettingsButtonCommand ??= new Command(OnSettingsButtonClick);
        }

        /// <summary>
        /// The alert is posted to the main thread because it touches UI.
        /// </summary>
        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            //Occasionally this fires twice, so we want to put the code in so it doesn't call twice.
            if (_onDisconnectTriggered)
            {
                return;
            }
            _onDisconnectTriggered = true;
            Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
            {
                OnErrorAlertUserGoBack("Connection to the ShockLink device has been lost, please check if ShockLink device is powered on and reconnect.", true);
            });
        }

        /// <summary>
        /// Callers do not await this. The alert waits for the user to dismiss it before any
        /// navigation starts.
        /// </summary>
        private async void OnErrorAlertUserGoBack(string message, bool shouldGoBack)
        {
            await Application.Current.MainPage.DisplayAlert(
                "Error", message, "OK");
            
            if (shouldGoBack)
            {
                try
                {
                    // Relative Prism URI: goes up two levels, then to ConnectionPage.
                    await NavigationService.NavigateAsync("../../ConnectionPage");
                }
                catch (Exception err)
                {
                    // A failed navigation is tracked, logged, and reported with a second alert.
                    Crashes.TrackError(err);
                    Zalrevel.Helpers.Logging.Logger.Error(err);
                    await Application.Current.MainPage.DisplayAlert(
                        "Error", "There was an Error navigating back, please restart the app", "OK");
                }
            }
        }
        private async void OnDisconnectButtonClick()
        {
            if (_isDisconnectClicked)
            {
                return;
            }
            // Set before the confirmation dialog so taps while it is open do nothing. Choosing NOT
            // NOW clears it.
            _isDisconnectClicked = true;

            
            var disconnectWanted = await Application.Current.MainPage.DisplayAlert(
                "Disconnect Your ShockLink", "Are you sure you want to Disconnect your ShockLink?", "DISCONNECT", "NOT NOW");

            if (!disconnectWanted)
            {
                _isDisconnectClicked = false;
                return;
            }

            try
            {
                // Detached before disconnecting so the lost-connection handler cannot react to
                // this requested disconnect.
                App.SelectedShockLinkDevice.UnexpectedDisconnection -= OnDeviceDisconnected;
                await App.SelectedShockLinkDevice.ClearServicesAsync();
                await App.SelectedShockLinkDevice.DisconnectAsync();
                // Uses the device Id, so it must run before the device is cleared on the next
                // line.
                Zalrevel.Ble.Scanner.Instance.Clean(App.SelectedShockLinkDevice.Id);
                App.SelectedShockLinkDevice = null;

                // Absolute URI, so the navigation stack is replaced by ConnectionPage.
                await NavigationService.NavigateAsync("ShockLink:///ConnectionPage/");
                _isDisconnectClicked = false;
            }
            catch (Exception e)
            {
                // Even on failure, the device is dropped and the app returns to ConnectionPage.
                _isDisconnectClicked = false;
                Zalrevel.Helpers.Logging.Logger.Error(e);
                Crashes.TrackError(e);
                App.SelectedShockLinkDevice = null;
                await NavigationService.NavigateAsync("ShockLink:///ConnectionPage/");
            }
        }
        private async void OnCloseButtonClick(object obj)
        {
            if (_isCloseButtonClicked)
            {
                return;
            }
            _isCloseButtonClicked = true;
            
            // Clearing these lets About or Settings be opened again after returning.
            _isAboutClicked = false;
            _isSettingsClicked = false;
            try
            {
                await NavigationService.GoBackAsync();
            }
            catch (Exception e) {
                Zalrevel.Helpers.Logging.Logger.Error(e);
                Crashes.TrackError(e);
                OnErrorAlertUserGoBack("There was an issue navigating back, please try again.", false);
            }
            
            // Reached on success and after a handled failure, because the catch does not rethrow.
            _isCloseButtonClicked = false;
        }
        
        private void OnAboutButtonClick(object obj)
        {
            if (_isAboutClicked) { return; }
            _isAboutClicked = true;
            _isSettingsClicked = false;

            // The navigation task is not awaited, so the catch covers only building the parameters
            // and starting the call.
            try
            {
                NavigationParameters navigationParameters = new NavigationParameters();
                navigationParameters.Add(AboutPageViewModel.NavigationParameterNumberOfShocks, TotalShocks);
                navigationParameters.Add(AboutPageViewModel.NavigationParameterBatteryVoltageLevel, BatteryVoltageLevel);
                navigationParameters.Add(AboutPageViewModel.NavigationParameterInternalVoltageLevel, InternalVoltageLevel);
                navigationParameters.Add(NavigationParameterLastShockValue, _lastShockValue);
                NavigationService.NavigateAsync("AboutPage", navigationParameters);
            } catch (Exception err) 
            {
                Console.WriteLine(err);
            }
        }

        private void OnSettingsButtonClick(object obj)
        {
            if (_isSettingsClicked) { return; }
            _isSettingsClicked = true;
            _isAboutClicked = false;
            
            try
            {
                // Only the two voltages are sent. The shock values go only to the About page.
                NavigationParameters navigationParameters = new NavigationParameters();
                navigationParameters.Add(SettingsPageViewModel.NavigationParameterBatteryVoltageLevel, BatteryVoltageLevel);
                navigationParameters.Add(SettingsPageViewModel.NavigationParameterInternalVoltageLevel, InternalVoltageLevel);
                NavigationService.NavigateAsync("SettingsPage", navigationParameters);
            } catch (Exception err) 
            {
                Console.WriteLine(err);
            }
        }

        void OnShockDelivered(ushort newValue)
        {
            // Stores the value for the About page and for OnNavigatedFrom.
            _lastShockValue = newValue;
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            // Call Base Method because base has some logic that needs to happen
            base.OnNavigatedTo(parameters);
            try
            {
                // The device-type test leaves a null device to the null branch below, which goes
                // back to the connection page.
                if (App.SelectedShockLinkDevice != null && App.SelectedShockLinkDevice.DeviceType != Zalrevel.Ble.Constants.Enums.ZalrevelDeviceType.ShockLink)
                {
                    // A selected device of another type ends the method here. Nothing is
                    // subscribed and no parameters are read.
                    Console.WriteLine("SL is NULL (TYPE NOT SL)");
                    return;
                }
                if (App.SelectedShockLinkDevice == null)
                {
                    Console.WriteLine("SL is NULL");
                    await NavigationService.NavigateAsync("../../ConnectionPage");
                    return;
                }
                
                Console.WriteLine("SL is apparently NOT NULL");
                
                // Only need to report the UnexpectedDisconnection on the last VC in the navigation stack
                App.SelectedShockLinkDevice.UnexpectedDisconnection += OnDeviceDisconnected;


                // Both voltages must be present. The casts unbox directly, so a value boxed as
                // another type, such as an int 3, throws InvalidCastException, which the catch
                // below logs. If parameters is null, the ?. yields null and the second index is
                // never reached.
                if (parameters?[NavigationParameterBatteryVoltageLevel] != null && parameters[NavigationParameterInternalVoltageLevel] != null)
                {
                    BatteryVoltageLevel = (double)parameters[NavigationParameterBatteryVoltageLevel];
                    InternalVoltageLevel = (double)parameters[NavigationParameterInternalVoltageLevel];
                }

                if (parameters?[NavigationParameterNumberOfShocks] != null)
                {
                    TotalShocks = (int)parameters[NavigationParameterNumberOfShocks];
                }
                
                if (parameters?[NavigationParameterLastShockValue] != null)
                {
                    // The value must be boxed as a ushort for this cast to succeed.
                    _lastShockValue = (ushort)parameters[NavigationParameterLastShockValue];
                }

                // Conversion Code
                BatteryLevel = (Zalrevel.Ble.Constants.Enums.BatteryLevel)BatteryVoltageToBatteryEnumConverter.Convert(BatteryVoltageLevel);
                
                // Do bool flips Here
                _isAboutClicked = false;
                // Resets the re-entry guards so menu actions work again on return.
                _isSettingsClicked = false;
                _isBatteryIconClicked = false;
            }
            catch (Exception exceptionOnNavigation)
            {
                // Errors are only tracked and logged. The user sees no alert and the page stays.
                Crashes.TrackError(exceptionOnNavigation);
                Zalrevel.Helpers.Logging.Logger.Error(exceptionOnNavigation);
            }
        }
        
        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            // Hands the counts to the next page under ControlPageViewModel's keys.
            parameters.Add(ControlPageViewModel.NavigationParameterTotalShocks, _totalShocks);
            parameters.Add(ControlPageViewModel.NavigationParameterLastShockValue, _lastShockValue);
            
            // After a confirmed disconnect the device is already null and its handler already
            // removed, so this is skipped.
            if (App.SelectedShockLinkDevice != null)
            {
                App.SelectedShockLinkDevice.UnexpectedDisconnection -= OnDeviceDisconnected;
            }
            
            // Do bool flips Here
            _isAboutClicked = false;
            _isSettingsClicked = false;
            _isBatteryIconClicked = false;
            // Base runs last, after this page's parameters are added.
            base.OnNavigatedFrom(parameters);
        }

        private async void OnBatteryClick(object obj)
        {
            // A tap while the battery alert is open is ignored.
            if (_isBatteryIconClicked) {
                return;
            }

            try
            {
                _isBatteryIconClicked = true;
                // Shows the raw voltages plus the converter's result for the battery voltage.
                await Application.Current.MainPage.DisplayAlert(
                    "Battery",
                    $"Battery Voltage: {BatteryVoltageLevel}V\n" +
                    $"Battery Status:{BatteryVoltageToBatteryEnumConverter.Convert(BatteryVoltageLevel)} \n" +
                    $"Internal Voltage: {InternalVoltageLevel}V",
                    "Close");
                // Cleared only after the user closes the alert.
                _isBatteryIconClicked = false;
            }
            catch (Exception e)
            {
                _isBatteryIconClicked = false;
                // Reports the problem without navigating away.
                OnErrorAlertUserGoBack("There was a problem reading battery Status. Please Try Again", false);
                Crashes.TrackError(e);
                Zalrevel.Helpers.Logging.Logger.Error(e);
            }
        }
    }
}
