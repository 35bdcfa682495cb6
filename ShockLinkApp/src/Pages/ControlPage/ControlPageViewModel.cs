/*
 * Turns clicks on the control page into BLE characteristic writes to App.SelectedShockLinkDevice
 * (ECG rhythm, scenario, CPR artifact and pad override), and feeds the device notifications
 * subscribed in OnNavigatedTo back into bindable properties. Each kind of write has its own busy
 * flag that turns away a second click while a write is running. The rhythm flag is released by the
 * device's rhythm notification, not by the write returning. An awaited rhythm can be queued, so
 * that a shock delivered during VF or VT switches the device to it. A one-second timer drives the
 * elapsed-time display, and resetting it also returns the rhythm, artifact and scenario to idle.
 * Errors are logged, tracked and shown in an alert, and the more serious ones clear the device and
 * go back to the connection page.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Zalrevel.Ble;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.ServiceDefinitions;
using Zalrevel.Ble.ServiceDefinitions.ShockLink;
using Zalrevel.Helpers.Logging;
using Microsoft.AppCenter.Crashes;
using Prism.Navigation;
using Prism.Services;
using ShockLinkApp.Converters;
using ShockLinkApp.Pages.Base;
using ShockLinkApp.Pages.MenuPage;
using ShockLinkApp.Views.CustomControls;
using Xamarin.Essentials;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace ShockLinkApp.Pages.ControlPage
{
    public class ControlPageViewModel : BaseViewModel
    {
        private ShockLinkEcgRhythms _defaultRhythm;
        /// <summary>
        /// A single rhythm object is reused for every rhythm write. Its Rythms value tracks the
        /// last rhythm written or reported by the device, and OnRhythmClick compares against it to
        /// skip repeated writes.
        /// </summary>
        private readonly ShockLinkEcgRhythm _selectedShockLinkEcgRhythm;
        private ShockLinkImageButton _padsOverrideButton;
        public ShockLinkImageButton CurrentArtifactButton { get; set; }
        public ShockLinkImageButton CurrentPadsButton { get; set; }
        public ShockLinkImageButton CurrentRhythmButton { get; set; }
        public ShockLinkImageButton CurrentAwaitedRhythmButton { get; set; }
        public ShockLinkImageButton CurrentScenarioButton { get; set; }
        /// <summary>
        /// Pad override state read from the device on each visit to the page. ResetPads uses it to
        /// decide which override to write back.
        /// </summary>
        private PadStatus OriginalPadsStatus { get; set; }
        private bool _enableDefaultRhythm;
        private bool _enabledDefaultCprArtifact;
        private bool _enabledScenario1;

        private bool _enabledScenario2;

        public bool EnabledScenario1
        {
            get => _enabledScenario1;
            internal set => SetProperty(ref _enabledScenario1, value);
        }
        public bool EnabledScenario2
        {
            get => _enabledScenario2;
            internal set => SetProperty(ref _enabledScenario2, value);
        }
        private bool _disconnectedPadsEnabled;
        private bool _connectedPadsDisabled;
        /// <summary>
        /// Busy flags for the CPR artifact, scenario and pad override writes. Each is set before
        /// its write and cleared when the write ends or fails. While a flag is set, a click on that
        /// kind of button only shows an alert.
        /// </summary>
        private bool _isWritingCPR;
        private bool _isWritingScenario;
        private bool _isWritingOverridePads;
        private string _elapsedTime;
        private int _shockDelivered;
        /// <summary>
        /// Seconds counter shown by the timer. It is only changed on the main thread, by
        /// OnSecondElapsed and OnTimerClicked.
        /// </summary>
        private int _timeElapsed;
        /// <summary>
        /// Fires once per second on a thread-pool thread. It is started in OnNavigatedTo and
        /// OnTimerClicked, not in the constructor.
        /// </summary>
        private readonly System.Timers.Timer _timer;
        private int _linkStatusSignal;
        private ICommand _onTopBarMenuClick;
        private ICommand _onRhythmClickCommand;
        private ShockLinkEcgRhythms? _currentRhythm;
        private double _energyDelivered;
        private double _batteryVoltageLevel;
        private double _internalVoltageLevel;
        private ICommand _onAwaitedRhythmSet;
        private ShockLinkEcgRhythms _currentAwaitedRhythm;
        private ICommand _onTopBarBatteryClick;
        private BatteryLevel _batteryLevel;
        private ICommand _onTimerClick;
        private ScenarioEnum _currentScenario;
        private ICommand _onScenarioClickCommand;
        private ICommand _artifactsClickCommand;
        private ICommand _overridePadsClickCommand;

        public bool DisconnectedPadsEnabled
        {
            get => _disconnectedPadsEnabled;
            internal set => SetProperty(ref _disconnectedPadsEnabled, value);
        }

        public bool ConnectedPadsDisabled
        {
            get => _connectedPadsDisabled;
            internal set => SetProperty(ref _connectedPadsDisabled, value);
        }

        public bool EnableDefaultCprArtifact
        {
            get => _enabledDefaultCprArtifact;
            internal set => SetProperty(ref _enabledDefaultCprArtifact, value);
        }

        private PadStatus _padStatus;
        private bool _isBatteryIconClicked;
        private bool _isMenuButtonClicked;
        private bool _onDisconnectTriggered;
        private bool _isSubscribed;

        public PadStatus PadsStatus
        {
            get => _padStatus;
            internal set => SetProperty(ref _padStatus, value);
        }

        public ShockLinkImageButton PadsOverrideButton
        {
            get => _padsOverrideButton;
            internal set => SetProperty(ref _padsOverrideButton, value);
        }
        public ShockLinkImageButton DefaultRhythmButton { get; set; }
        public ShockLinkEcgRhythms CurrentAwaitedRhythm
        {
            get => _currentAwaitedRhythm;
            internal set => SetProperty(ref _currentAwaitedRhythm, value);
        }
        public ShockLinkEcgRhythms? CurrentRhythm
        {
            get => _currentRhythm;
            internal set => SetProperty(ref _currentRhythm, value);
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
        public double EnergyDelivered
        {
            get => _energyDelivered;
            internal set => SetProperty(ref _energyDelivered, value);
        }
        public bool EnableDefaultRhythm
        {
            get => _enableDefaultRhythm;
            internal set => SetProperty(ref _enableDefaultRhythm, value);
        }
        public int LinkStatusSignal
        {
            get => _linkStatusSignal;
            internal set => SetProperty(ref _linkStatusSignal, value);
        }
        public int ShockDelivered
        {
            get => _shockDelivered;
            internal set => SetProperty(ref _shockDelivered, value);
        }
        public string ElapsedTime
        {
            get => _elapsedTime;
            set => SetProperty(ref _elapsedTime, value);
        }
        public ScenarioEnum CurrentScenario
        {
            get => _currentScenario;
            internal set => SetProperty(ref _currentScenario, value);
        }
        public ShockLinkEcgRhythms DefaultRhythm
        {
            get => _defaultRhythm;
            internal set => SetProperty(ref _defaultRhythm, value);
        }
        public ICommand OnTopBarMenuClick
        {
            get => _onTopBarMenuClick;
            internal set => SetProperty(ref _onTopBarMenuClick, value);
        }
        public ICommand OnTopBarBatteryClick
        {
            get => _onTopBarBatteryClick;
            internal set => SetProperty(ref _onTopBarBatteryClick, value);
        }

        public ICommand OnRhythmClickCommand
        {
            get => _onRhythmClickCommand;
            internal set => SetProperty(ref _onRhythmClickCommand, value);
        }
        public ICommand OnAwaitedRhythmSet
        {
            get => _onAwaitedRhythmSet;
            internal set => SetProperty(ref _onAwaitedRhythmSet, value);
        }
        public ICommand OverridePadsClickCommand
        {
            get => _overridePadsClickCommand;
            internal set => SetProperty(ref _overridePadsClickCommand, value);
        }
        public ICommand ArtifactsClickCommand
        {
            get => _artifactsClickCommand;
            internal set => SetProperty(ref _artifactsClickCommand, value);
        }
        public ICommand OnScenarioClickCommand
        {
            get => _onScenarioClickCommand;
            internal set => SetProperty(ref _onScenarioClickCommand, value);
        }
        public ICommand OnTimerClick
        {
            get => _onTimerClick;
            internal set => SetProperty(ref _onTimerClick, value);
        }
        /// <summary>
        /// The page shows its summary statistics while this is false.
        /// </summary>
        public bool FinishedScenario { get; }
        public bool RecommendedSignalOfPAVT { get; }
        public string FormattedNonMonochromaticSignalDescription { get; }
        public string FormattedImportantRecommendation { get; }
        /// <summary>
        /// Rhythm write lock, starting open. OnRhythmClick closes it, and OnRhythmChanged or one of
        /// OnRhythmClick's early exits opens it again.
        /// </summary>
        private bool _isWritingDone = true;
        /// <summary>
        /// The key strings come from nameof, so they are "ShockDelivered" and "EnergyDelivered",
        /// the names of the properties they go with.
        /// </summary>
        public static readonly string NavigationParameterTotalShocks = nameof(ShockDelivered);
        public static readonly string NavigationParameterLastShockValue = nameof(EnergyDelivered);
        public static double PadsThresholdValue = 30;

        public ControlPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            // here the commands are referring to the viewmodel
            OnRhythmClickCommand ??= new Command(OnRhythmClick);
            // The page binds to these commands. Each handler receives the button that was clicked
            // as its parameter, except OnMenuClick, which takes none.
            OnAwaitedRhythmSet ??= new Command(OnWaitedSet);
            OnTopBarBatteryClick ??= new Command(OnBatteryClick);
            OnTimerClick ??= new Command(OnTimerClicked);
            OverridePadsClickCommand ??= new Command(OnOverridePadsClick);
            OnScenarioClickCommand ??= new Command(OnScenarioClick);
            OnTopBarMenuClick ??= new Command(OnMenuClick);
            _selectedShockLinkEcgRhythm = new ShockLinkEcgRhythm();
            ArtifactsClickCommand ??= new Command(OnArtifactsClick);
            // The interval is in milliseconds, so the timer ticks once per second.
            _timer = new System.Timers.Timer
            {
                Interval = 1000
            };
            _timer.Elapsed += OnSecondElapsed;
        }

        /// <summary>
        /// Handles Config notifications. Voltages arrive in thousandths and are divided by 1000.0,
        /// so a value of 3700 becomes 3.7, which the battery alert shows in volts. Version and
        /// Unknown are ignored. Any other ConfigEnum value throws.
        /// </summary>
        private void OnConfigChange(ShockLinkConfig config)
        {
            switch (config.ConfigEnum)
            {
                case ConfigEnum.BatVoltage:
                case ConfigEnum.BatteryVoltage:
                    BatteryVoltageLevel = config.Value / 1000.0;
                    // The battery level enum is derived from the already-scaled voltage, so the
                    // converter works in volts and not in raw units.
                    BatteryLevel = (BatteryLevel)BatteryVoltageToBatteryEnumConverter.Convert(BatteryVoltageLevel);
                    break;
                case ConfigEnum.LinkStatusSignal:
                    LinkStatusSignal = config.Value;
                    break;
                case ConfigEnum.VoltageLevel:
                    InternalVoltageLevel = config.Value / 1000.0;
                    break;
                case ConfigEnum.Version:
                case ConfigEnum.Unknown:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Toggles the CPR artifact on the device. The button is flipped before the write so the
        /// page responds at once. On success the lock is released here, and OnCprArtifactChange
        /// also releases it when the device reports the value.
        /// </summary>
        private async void OnArtifactsClick(object obj)
        {
            if (_isWritingCPR)
            {
                OnErrorAlertUserGoBack("The CPR Artifact is still being written, please retry", false);
                return;
            }
            _isWritingCPR = true;
            CurrentArtifactButton = (ShockLinkImageButton)obj;
            try
            {
                if (!CurrentArtifactButton.Selected)
                {
                    CurrentArtifactButton.Selected = true;
                    await ShockLinkServiceDefinition.CprArtifact
                        .WriteAsync(App.SelectedShockLinkDevice, true, true);
                    _isWritingCPR = false;
                }
                else
                {
                    CurrentArtifactButton.Selected = false;
                    await ShockLinkServiceDefinition.CprArtifact
                        .WriteAsync(App.SelectedShockLinkDevice, false, true);
                    _isWritingCPR = false;
                }
            }
            catch (Exception e)
            {
                _isWritingCPR = false;
                // After a failed write the button is shown as off, whichever direction was being
                // written.
                CurrentArtifactButton.Selected = false;
                Crashes.TrackError(e);
                Logger.Error(e);
            }
        }

        private async void OnScenarioClick(object obj)
        {
            if (_isWritingScenario)
            {
                OnErrorAlertUserGoBack("A scenario is Still being Written, please wait and try again", false);
                return;
            }
            _isWritingScenario = true;

            // Only one scenario button is kept selected. Another selected one is cleared before the
            // clicked one becomes current; clicking the selected button itself turns it off below.
            if (CurrentScenarioButton != null && CurrentScenarioButton != obj
                && CurrentScenarioButton.Selected)
            {
                CurrentScenarioButton.Selected = false;
                CurrentScenarioButton = null;
            }
            // Clicking the button that is already selected sends ScenarioEnum.None, which turns
            // the scenario off. Clicking any other button sends that button's ScenarioId.
            CurrentScenarioButton = (ShockLinkImageButton)obj;
            if (CurrentScenarioButton == null) return;
            if (!CurrentScenarioButton.Selected)
                try
                {
                    CurrentScenarioButton.Selected = true;
                    await ShockLinkServiceDefinition.Scenario
                        .WriteAsync(App.SelectedShockLinkDevice, CurrentScenarioButton.ScenarioId, true);
                    _isWritingScenario = false;
                }
                catch (Exception e)
                {
                    _isWritingScenario = false;
                    Logger.Error(e);
                    Crashes.TrackError(e);
                    OnErrorAlertUserGoBack("There was a problem writing the scenario, please try again", false);
                }
            else
                try
                {
                    CurrentScenarioButton.Selected = false;
                    await ShockLinkServiceDefinition.Scenario
                        .WriteAsync(App.SelectedShockLinkDevice, ScenarioEnum.None, true);
                    _isWritingScenario = false;
                }
                catch (Exception e)
                {
                    _isWritingScenario = false;
                    Logger.Error(e);
                    Crashes.TrackError(e);
                    OnErrorAlertUserGoBack("There was a problem writing the scenario, please try again", false);
                }
        }
        /// <summary>
        /// The four pad helpers below each set a different Status on the shared PadsStatus object
        /// and write that whole object. They are async void, so callers carry on without waiting.
        /// The busy flag is set before the first await, so it is already up when the caller
        /// continues.
        /// </summary>
        private async void DisableConnectedPads(PadStatus padsStatus)
        {
            _isWritingOverridePads = true;
            try
            {
                padsStatus.Status = OverridePadsEnum.DisableConnectedPads;
                await ShockLinkServiceDefinition.PadsOverride
                    .WriteAsync(App.SelectedShockLinkDevice, padsStatus, true);
                _isWritingOverridePads = false;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Crashes.TrackError(e);
                OnErrorAlertUserGoBack("There was an issue overriding the Pads, please try again.", false);
                _isWritingOverridePads = false;
            }
        }
        private async void EnableConnectedPads(PadStatus padsStatus)
        {
            _isWritingOverridePads = true;
            try
            {
                padsStatus.Status = OverridePadsEnum.EnableConnectedPads;
                await ShockLinkServiceDefinition.PadsOverride
                    .WriteAsync(App.SelectedShockLinkDevice, padsStatus, true);
                _isWritingOverridePads = false;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Crashes.TrackError(e);
                OnErrorAlertUserGoBack("There was an issue overriding the Pads, please try again.", false);
                _isWritingOverridePads = false;
            }
        }
        private async void EnableDisconnectedPads(PadStatus padsStatus)
        {
            _isWritingOverridePads = true;
            try
            {
                padsStatus.Status = OverridePadsEnum.RemovePadsTest;
                await ShockLinkServiceDefinition.PadsOverride.WriteAsync(
                    App.SelectedShockLinkDevice,
                    padsStatus,
                    true);
                _isWritingOverridePads = false;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Crashes.TrackError(e);
                OnErrorAlertUserGoBack("There was an issue overriding the Pads, please try again.", false);
                _isWritingOverridePads = false;
            }
        }
        private async void DisableDisconnectedPads(PadStatus padsStatus)
        {
            _isWritingOverridePads = true;
            try
            {
                padsStatus.Status = OverridePadsEnum.DefaultOperatingConditions;
                await ShockLinkServiceDefinition.PadsOverride
                    .WriteAsync(App.SelectedShockLinkDevice, padsStatus, true);
                _isWritingOverridePads = false;
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Crashes.TrackError(e);
                OnErrorAlertUserGoBack("There was an issue overriding the Pads, please try again.", false);
                _isWritingOverridePads = false;
            }
        }
        /// <summary>
        /// The buttons map to overrides as follows. An EnabledPads button toggles between
        /// RemovePadsTest (on) and DefaultOperatingConditions (off). Any other button toggles
        /// between DisableConnectedPads (on) and EnableConnectedPads (off).
        /// </summary>
        private async void OnOverridePadsClick(object obj)
        {
            try
            {
                if (_isWritingOverridePads)
                {
                    OnErrorAlertUserGoBack("Overriding Pads Still not completed, please wait and try again", false);
                    return;
                }
                var button = (ShockLinkImageButton)obj;
                // The previous button is only cleared when it is of the other pad type. The
                // comparison is on EnabledPads, not on button identity.
                if (CurrentPadsButton != null
                    && button.EnabledPads != CurrentPadsButton.EnabledPads
                    && CurrentPadsButton.Selected) CurrentPadsButton.Selected = false;
                CurrentPadsButton = button;
                if (CurrentPadsButton == null) return;
                try
                {
                    if (CurrentPadsButton.EnabledPads)
                    {
                        if (CurrentPadsButton.Selected)
                        {
                            CurrentPadsButton.Selected = false;
                            DisableDisconnectedPads(PadsStatus);
                        }
                        else if (!CurrentPadsButton.Selected)
                        {
                            CurrentPadsButton.Selected = true;
                            EnableDisconnectedPads(PadsStatus);
                        }
                    }
                    else
                    {
                        if (CurrentPadsButton.Selected)
                        {
                            CurrentPadsButton.Selected = false;
                            EnableConnectedPads(PadsStatus);
                        }
                        else if (!CurrentPadsButton.Selected)
                        {
                            CurrentPadsButton.Selected = true;
                            DisableConnectedPads(PadsStatus);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    Crashes.TrackError(e);
                    OnErrorAlertUserGoBack("There was a problem overriding the pads, please try again. If this keep occuring, please reconnect", false);
                }
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                Logger.Error(e);
                OnErrorAlertUserGoBack("There was an error Overriding the Pads, please Try again", false);
                await NavigationService.GoBackAsync();
            }
        }
        /// <summary>
        /// Writes the override that matches the state read on entry, OriginalPadsStatus, and sets
        /// the current pad button's selection to match it. For example, an original RemovePadsTest
        /// writes RemovePadsTest again and marks the button selected. An unknown status throws into
        /// the catch, which sends the user back to the connection page.
        /// </summary>
        private void ResetPads()
        {
            try
            {
                if (CurrentPadsButton == null) return;
                switch (OriginalPadsStatus.Status)
                {
                    case OverridePadsEnum.DefaultOperatingConditions:
                        DisableDisconnectedPads(PadsStatus);
                        CurrentPadsButton.Selected = false;
                        break;
                    case OverridePadsEnum.EnableConnectedPads:
                        EnableConnectedPads(PadsStatus);
                        CurrentPadsButton.Selected = true;
                        break;
                    case OverridePadsEnum.DisableConnectedPads:
                        DisableConnectedPads(PadsStatus);
                        CurrentPadsButton.Selected = false;
                        break;
                    case OverridePadsEnum.RemovePadsTest:
                        EnableDisconnectedPads(PadsStatus);
                        CurrentPadsButton.Selected = true;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Crashes.TrackError(e);
                OnErrorAlertUserGoBack("There was an issue with resetting pads, please reconnect", true);
            }
        }

        /// <summary>
        /// The reset writes are awaited, so the catch sees their failures. The button is cleared
        /// before the write result is known.
        /// </summary>
        private async void ResetScenarios()
        {
            try
            {
                if (CurrentScenarioButton == null)
                    return;
                CurrentScenarioButton.Selected = false;
                await ShockLinkServiceDefinition.Scenario.WriteAsync(
                    App.SelectedShockLinkDevice,
                    ScenarioEnum.None,
                    true);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Crashes.TrackError(e);
                OnErrorAlertUserGoBack("There was an issue with resetting scenarios, please reconnect", true);
            }
        }
        /// <summary>
        /// Works like ResetScenarios. The button is cleared before the write, and the write is
        /// awaited so that a failure reaches the catch and sends the user back to the connection
        /// page.
        /// </summary>
        private async void ResetArtifacts()
        {
            try
            {
                if (CurrentArtifactButton == null)
                    return;
                CurrentArtifactButton.Selected = false;
                await ShockLinkServiceDefinition.CprArtifact.WriteAsync(
                    App.SelectedShockLinkDevice,
                    false,
                    true);
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Crashes.TrackError(e);
                OnErrorAlertUserGoBack("There was an issue with resetting artifacts, please reconnect", true);
            }
        }

        /// <summary>
        /// Restarts the session clock at 00:00 and puts the device back to idle. The rhythm is
        /// written as Rythm_Idle only when it is not idle already. Then the artifact and scenario
        /// are reset. The timer is stopped first and started again at the end.
        /// </summary>
        private async void OnTimerClicked(object obj)
        {
            // Each click flips EnableDefaultRhythm, so consecutive clicks alternate its value.
            EnableDefaultRhythm = !EnableDefaultRhythm;
            _timer.Stop();
            _timeElapsed = 0;
            FormatTimer(0);
            if (_selectedShockLinkEcgRhythm.Rythms != ShockLinkEcgRhythms.Rythm_Idle)
            {
                _selectedShockLinkEcgRhythm.Rythms = ShockLinkEcgRhythms.Rythm_Idle;
                WriteRhythmToDevice(_selectedShockLinkEcgRhythm);
            }
            try
            {

                ResetArtifacts();
                // The reset methods run up to their first await, so the artifact write has already
                // started here. This delay puts 100 ms between the start of the artifact write and
                // the start of the scenario write.
                await Task.Delay(100);
                ResetScenarios();
            }
            catch (TimeoutException e)
            {
                OnErrorAlertUserGoBack("There was a problem resetting the Session. Please Try Reconnecting", true);
                Crashes.TrackError(e);
                Logger.Error(e);
            }
            _timer.Start();
        }
        /// <summary>
        /// The flag stops repeated taps from stacking battery alerts. It is cleared when the alert
        /// is closed or when it fails.
        /// </summary>
        private async void OnBatteryClick(object obj)
        {
            if (_isBatteryIconClicked)
                return;
            try
            {
                _isBatteryIconClicked = true;
                // The status line calls the converter again on the current voltage, so it matches
                // BatteryLevel as last set by OnConfigChange.
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Battery", $"Battery Voltage: {BatteryVoltageLevel}V\nBattery Status:{BatteryVoltageToBatteryEnumConverter.Convert(BatteryVoltageLevel)} \nInternal Voltage: {InternalVoltageLevel}V", "Close");
                _isBatteryIconClicked = false;
            }
            catch (Exception e)
            {
                _isBatteryIconClicked = false;
                OnErrorAlertUserGoBack("There was a problem reading battery Status. Please Try Again", false);
                Crashes.TrackError(e);
                Logger.Error(e);
            }
        }
        /// <summary>
        /// Opens the menu page with the shock count and both voltages as navigation parameters. The
        /// flag blocks double navigation until NavigateAsync returns.
        /// </summary>
        private async void OnMenuClick()
        {
            if (_isMenuButtonClicked)
                return;
            _isMenuButtonClicked = true;
            try
            {
                NavigationParameters navigationParams = new NavigationParameters
                {
                    { MenuPageViewModel.NavigationParameterNumberOfShocks, ShockDelivered },
                    { MenuPageViewModel.NavigationParameterBatteryVoltageLevel, BatteryVoltageLevel },
                    { MenuPageViewModel.NavigationParameterInternalVoltageLevel, InternalVoltageLevel }
                };
                await NavigationService.NavigateAsync(nameof(MenuPage), navigationParams);
                _isMenuButtonClicked = false;
            }
            catch (Exception e)
            {
                _isMenuButtonClicked = false;
                OnErrorAlertUserGoBack("There was a problem Navigating to menu page. Please Try Again", false);
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Marks a rhythm button as the one to switch to after the next shock. The rhythm that is
        /// currently selected cannot be awaited. Clicking the button that is already awaited does
        /// nothing here; OnRhythmClick clears the mark.
        /// </summary>
        private void OnWaitedSet(object obj)
        {
            var button = (ShockLinkImageButton)obj;
            if (button.Selected)
                return;
            if (CurrentAwaitedRhythmButton != null)
            {
                if (!CurrentAwaitedRhythmButton.Id.Equals(button.Id))
                {
                    CurrentAwaitedRhythmButton.Awaited = false;
                    CurrentAwaitedRhythmButton = button;
                    CurrentAwaitedRhythmButton.Awaited = true;
                    CurrentAwaitedRhythm = button.Rhythm;
                }
            }
            else
            {
                CurrentAwaitedRhythmButton = button;
                CurrentAwaitedRhythmButton.Awaited = true;
                CurrentAwaitedRhythm = button.Rhythm;
            }
        }
        /// <summary>
        /// Selects a rhythm and writes it to the device. Once a write is sent, the lock stays
        /// closed until OnRhythmChanged runs on the device's notification. The early exits release
        /// the lock themselves.
        /// </summary>
        private async void OnRhythmClick(object obj)
        {
            if (App.SelectedShockLinkDevice.IsConnected)
            {
                if (_isWritingDone)
                {
                    _isWritingDone = false;
                    var clickedButton = (ShockLinkImageButton)obj;
                    // a rhythm can be selected as awaited Rhythm,
                    // so the clicked button is an awaited button
                    if (clickedButton.Awaited)
                    {
                        // Clicking an awaited button clears the await mark instead of selecting
                        // its rhythm, and nothing is written.
                        CurrentAwaitedRhythmButton.Awaited = false;
                        CurrentAwaitedRhythmButton = null;
                        _isWritingDone = true;
                        return;
                    }


                    // check if the current button is null to thermines if it's the first rhythm clicked from ControlPage
                    if (CurrentRhythmButton == null)
                    {
                        CurrentRhythmButton = clickedButton;
                        CurrentRhythmButton.Selected = true;
                    }
                    else
                    {
                        CurrentRhythmButton.Selected = false;
                        CurrentRhythmButton = clickedButton;
                        CurrentRhythmButton.Selected = true;
                    }

                    // if the selected rhythm is the same as the current one, don't do anything
                    // this handles a use case where the same rhythm is selected repetedly 
                    // which would sent a lot of rhythm writing request to the device
                    if (CurrentRhythmButton.Rhythm == _selectedShockLinkEcgRhythm.Rythms)
                    {
                        _isWritingDone = true;
                        return;
                    }

                    // A running scenario is switched off before a manual rhythm is written. If
                    // that write fails, the rhythm is not written and the lock is released.
                    if (CurrentScenario != ScenarioEnum.None)
                    {
                        if (CurrentScenarioButton != null)
                        {
                            CurrentScenarioButton.Selected = false;
                        }
                        try
                        {
                            await ShockLinkServiceDefinition.Scenario
                                .WriteAsync(App.SelectedShockLinkDevice, ScenarioEnum.None, true);
                        }
                        catch (Exception e)
                        {
                            _isWritingDone = true;
                            Logger.Error(e);
                            Crashes.TrackError(e);
                            OnErrorAlertUserGoBack("There was a problem writing the scenario, please try again", false);
                            return;
                        }
                    }

                    // Selects the appropriate rhythm
                    _selectedShockLinkEcgRhythm.Rythms = clickedButton.Rhythm;

                    WriteRhythmToDevice(_selectedShockLinkEcgRhythm);
                }
                else
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnErrorAlertUserGoBack("A Rhythm Is still being written to the ShockLink\n Please Wait a second and try again.", false);
                    });
                    // This branch also reopens the lock, so the next click goes through even if no
                    // rhythm notification has arrived.
                    _isWritingDone = true;
                }
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnErrorAlertUserGoBack("ShockLink device is not connected.\nPlease ensure that the ShockLink is on and reconnect.", true);
                });
            }
        }

        /// <summary>
        /// Shows an error alert. When shouldGoBack is true, it then clears the selected device and
        /// navigates up to the connection page. Callers do not wait for the alert, because this
        /// method is async void.
        /// </summary>
        private async void OnErrorAlertUserGoBack(string message, bool shouldGoBack)
        {
            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Error", message, "OK");
            if (!shouldGoBack)
                return;
            App.SelectedShockLinkDevice = null;
            await NavigationService.NavigateAsync("../ConnectionPage/");
        }
        private async void WriteRhythmToDevice(ShockLinkEcgRhythm selectedRhythm)
        {
            try
            {
                // CurrentRhythm is updated before the write, so the page shows the new rhythm even
                // if the write later fails. In that case the user is sent back to the connection
                // page.
                CurrentRhythm = selectedRhythm.Rythms;
                await ShockLinkServiceDefinition.EcgRhythm
                    .WriteAsync(App.SelectedShockLinkDevice, selectedRhythm, true);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                Logger.Error(e);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnErrorAlertUserGoBack("There was an Error Writing Rhythm To Device, please reconnect", true);
                });
            }
        }
        /// <summary>
        /// Each visit re-reads the current rhythm and the stored pad override and adds the
        /// disconnect handler, which OnNavigatedFrom removes. Subscriptions are set up only once
        /// per view model instance.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                // With no device, or a device of another type, nothing is read or subscribed and
                // the timer is not started.
                if (App.SelectedShockLinkDevice == null || App.SelectedShockLinkDevice.DeviceType != ZalrevelDeviceType.ShockLink)
                {
                    base.OnNavigatedTo(parameters);
                    return;
                }
                var readRhythm = await ShockLinkServiceDefinition.EcgRhythm
                    .ReadAsync(App.SelectedShockLinkDevice, false);
                CurrentRhythm = readRhythm.Rythms;
                EnableDefaultCprArtifact = false;
                // get the pad override state stored in the Shocklink
                OriginalPadsStatus = await ShockLinkServiceDefinition.PadsOverride
                    .ReadAsync(App.SelectedShockLinkDevice, false);
                // A fresh PadStatus is used for the pad writes on each visit. The override value
                // read from the device is kept separately in OriginalPadsStatus.
                PadsStatus = new PadStatus();
                App.SelectedShockLinkDevice.UnexpectedDisconnection += OnDeviceDisconnected;
                if (_isSubscribed)
                    return;
                await ShockLinkServiceDefinition.ShockDelivered
                    .SubscribeAsync(App.SelectedShockLinkDevice, OnShockDelivered);
                await ShockLinkServiceDefinition.EcgRhythm
                    .SubscribeAsync(App.SelectedShockLinkDevice, OnRhythmChanged);
                await ShockLinkServiceDefinition.Scenario
                    .SubscribeAsync(App.SelectedShockLinkDevice, OnScenarioChanged);
                await ShockLinkServiceDefinition.PadLinkStatus
                    .SubscribeAsync(App.SelectedShockLinkDevice, OnLinkStatusChange);
                await ShockLinkServiceDefinition.Config
                    .SubscribeAsync(App.SelectedShockLinkDevice, OnConfigChange);
                await ShockLinkServiceDefinition.CprArtifact
                    .SubscribeAsync(App.SelectedShockLinkDevice, OnCprArtifactChange);
                await ShockLinkServiceDefinition.PadsOverride
                    .SubscribeAsync(App.SelectedShockLinkDevice, OnOverridePadsChange);
                _isSubscribed = true;
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
                Logger.Error(e);
            }
            _timer.Start();
            base.OnNavigatedTo(parameters);
        }

        /// <summary>
        /// Takes the notified pad status as PadsStatus. Later pad writes then set Status on that
        /// object.
        /// </summary>
        private void OnOverridePadsChange(PadStatus status)
        {
            if (PadsStatus != status)
            {
                PadsStatus = status;
            }
        }
        private void OnCprArtifactChange(bool newValue)
        {
            if (CurrentArtifactButton != null)
            {
                CurrentArtifactButton.Selected = newValue;
            }
            // The device reporting its value ends the artifact write, so the lock is released
            // whichever value it reports, as OnRhythmChanged does for the rhythm lock.
            _isWritingCPR = false;
        }

        /// <summary>
        /// Guards against repeated disconnection events producing stacked alerts. The flag is
        /// cleared once the alert call has been posted on the main thread, not when the alert is
        /// dismissed. The handler is removed here, since the page is left with the device cleared
        /// and OnNavigatedFrom then has no device to remove it from.
        /// </summary>
        private void OnDeviceDisconnected(object sender, EventArgs args)
        {
            if (_onDisconnectTriggered)
                return;
            _onDisconnectTriggered = true;
            ((Zalrevel.Ble.Device)sender).UnexpectedDisconnection -= OnDeviceDisconnected;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                OnErrorAlertUserGoBack("Connection to the ShockLink device has been lost, please check if ShockLink device is powered on and reconnect.", true);
                _onDisconnectTriggered = false;
            });
        }

        /// <summary>
        /// The disconnect handler is removed on every navigation away, and OnNavigatedTo adds it
        /// again on each visit.
        /// </summary>
        public override async void OnNavigatedFrom(INavigationParameters parameters)
        {

            if (App.SelectedShockLinkDevice != null) App.SelectedShockLinkDevice.UnexpectedDisconnection -= OnDeviceDisconnected;
            base.OnNavigatedFrom(parameters);
            // Only back navigation leaves the session: it disconnects the device and goes to the
            // connection page. Forward navigation, for example to the menu page, keeps the
            // connection.
            if (parameters.GetNavigationMode() != NavigationMode.Back) return;
            try
            {
                await App.SelectedShockLinkDevice.DisconnectAsync();
                await NavigationService.NavigateAsync("../ConnectionPage");
            }
            catch (Exception e)
            {
                Logger.Error(e);
                Crashes.TrackError(e);
                OnErrorAlertUserGoBack("There was a problem with device connection.", false);
            }
        }
        /// <summary>
        /// Keeps CurrentScenario in step with the device. When the device reports None, the
        /// scenario button and both scenario flags are cleared. OnRhythmClick reads CurrentScenario
        /// to decide whether to switch a scenario off first.
        /// </summary>
        private void OnScenarioChanged(ScenarioEnum newValue)
        {
            if (newValue != CurrentScenario)
            {
                CurrentScenario = newValue;
            }
            if (CurrentScenarioButton == null)
                return;
            if (CurrentScenario != ScenarioEnum.None)
                return;
            CurrentScenarioButton.Selected = false;
            EnabledScenario1 = false;
            EnabledScenario2 = false;
        }
        /// <summary>
        /// The byte from the notification is widened to int for LinkStatusSignal.
        /// </summary>
        private void OnLinkStatusChange(byte newValue)
        {
            if (LinkStatusSignal != newValue)
            {
                LinkStatusSignal = newValue;
            }
        }
        /// <summary>
        /// Updates both the shown rhythm and the shared rhythm object, so the repeat check in
        /// OnRhythmClick compares against what the device reports. The write lock is reopened on
        /// every notification, whether or not the rhythm changed.
        /// </summary>
        private void OnRhythmChanged(ShockLinkEcgRhythm newValue)
        {
            if (newValue.Rythms != CurrentRhythm)
            {
                CurrentRhythm = newValue.Rythms;
                _selectedShockLinkEcgRhythm.Rythms = newValue.Rythms;
            }
            _isWritingDone = true;
        }
        /// <summary>
        /// The notified value is stored as EnergyDelivered and the shock count goes up by one. For
        /// example, with VF current and NSR awaited, a shock writes NSR, shows NSR, resets the
        /// awaited rhythm to Rythm_Idle and clears the await mark. With no awaited button, a rhythm
        /// that cannot be shocked, or an awaited rhythm equal to the current one, nothing more
        /// happens.
        /// </summary>
        private void OnShockDelivered(ushort newValue)
        {
            EnergyDelivered = newValue;
            ShockDelivered++;
            if (CurrentAwaitedRhythmButton == null)
                return;
            if (!IsRhythmShockable(CurrentRhythm)) return;
            if (CurrentAwaitedRhythm == CurrentRhythm) return;
            // the current rhythm was shockable, so after the shock
            // the device switches to the awaited rhythm
            _selectedShockLinkEcgRhythm.Rythms = CurrentAwaitedRhythm;
            WriteRhythmToDevice(_selectedShockLinkEcgRhythm);
            CurrentRhythm = CurrentAwaitedRhythm;
            CurrentAwaitedRhythm = ShockLinkEcgRhythms.Rythm_Idle;
            CurrentAwaitedRhythmButton.Awaited = false;
            CurrentAwaitedRhythmButton = null;
        }
        /// <summary>
        /// Timer events arrive off the UI thread, so the update is posted to the main thread. The
        /// post-increment shows the current count and then advances it. After a reset, the first
        /// tick shows 00:00 and the second shows 00:01.
        /// </summary>
        private void OnSecondElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                FormatTimer(_timeElapsed++);
            });
        }
        /// <summary>
        /// Only the minutes and seconds components are shown, so 3725 s (1 h 2 min 5 s) is
        /// displayed as 02:05.
        /// </summary>
        private void FormatTimer(int seconds)
        {
            TimeSpan timespan = TimeSpan.FromSeconds(seconds);
            ElapsedTime = string.Format(
                "{0:D2}:{1:D2}",
                timespan.Minutes,
                timespan.Seconds);
        }
        /// <summary>
        /// Only Rythm_VF and Rythm_VT count as shockable. Null, the exercise VT and VF variants and
        /// every other value return false.
        /// </summary>
        private bool IsRhythmShockable(ShockLinkEcgRhythms? rhythm)
        {
            if (rhythm != null)
                switch (rhythm)
                {
                    case ShockLinkEcgRhythms.Rythm_VF:
                        return true;
                    case ShockLinkEcgRhythms.Rythm_Asystol:
                        return false;
                    case ShockLinkEcgRhythms.Rythm_Normal:
                        return false;
                    case ShockLinkEcgRhythms.Rythm_VT:
                        return true;
                    case ShockLinkEcgRhythms.Rythm_Extra_Beat:
                        return false;
                    case ShockLinkEcgRhythms.Rythm_NSR:
                        return false;
                    case ShockLinkEcgRhythms.Rythm_Menu:
                        return false;
                    case ShockLinkEcgRhythms.Rythm_Idle:
                        return false;
                    case ShockLinkEcgRhythms.Rythm_Excercise:
                        return false;
                    case ShockLinkEcgRhythms.Rythm_Excercise_VT:
                        return false;
                    case ShockLinkEcgRhythms.Rythm_Excercise_VF:
                        return false;
                    case ShockLinkEcgRhythms.Rythm_Stop_Motion:
                        return false;
                    default:
                        return false;
                }
            return false;
        }
    }
}
