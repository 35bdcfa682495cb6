/*
 * Models one BLE device: bindable properties fed from advertisements and from characteristic
 * reads, plus async operations that connect, explore services, authenticate, and read or write
 * audio, battery, firmware, guideline, name and DFU characteristics. Many reads and writes first
 * check CanReadAsync or CanWriteAsync on a service definition, then store the result in a property
 * whose setter logs it and derives dependent values, such as BatteryLevelEnum from
 * BatteryLevelPercent or FirmwareModules from FirmwareVersion and CanModuleDefinitions.
 * Connection, disconnection, exploration and DFU control writes each keep a TaskCompletionSource,
 * so a second caller awaits the pending attempt instead of starting another. Platform work goes
 * through NativeConnectAsync, NativeDisconnectAsync and NativeExploreServicesAsync, whose
 * callbacks complete those sources and call OnDisconnected. Service lookups call
 * ExploreServicesAsync first, so the Services list is filled lazily on first use.
 */
#pragma warning disable 4014

using Android.Bluetooth;
using Zalrevel.Ble.Abstraction;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Constants;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Firmware;
using Zalrevel.Ble.Helpers;
using Zalrevel.Ble.ServiceDefinitions;
using Zalrevel.Ble.ServiceDefinitions.ModuleInformation;
using Zalrevel.Ble.Specific;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application = Android.App.Application;
using DfuControl = Zalrevel.Ble.ServiceDefinitions.DfuControl;

namespace Zalrevel.Ble
{
    public partial class Device : BindableObject, IDevice
    {
        /// <summary>
        /// Returned by Name when both AdvertisedName and CachedName are null, empty or whitespace;
        /// being static, one value applies to every device.
        /// </summary>
        public static string DefaultEmptyNamePlaceholder { get; set; } = "No name";

        #region Advertisement Infos

        // backfield

        private TaskCompletionSource<AdvertisementInfo> _advertisementInfoTcs;

        // props

        public AdvertisementInfo AdvertisementInfo
        {
            get => GetValue<AdvertisementInfo>();
            // Besides storing the advertisement, the setter copies its name and RSSI into their
            // own properties, stamps LastSeen in UTC, then raises AdvertisementInfoReceived, which
            // is what completes a wait armed by WaitForNewAdvertisementInfoAsync.
            internal set
            {
                // Nothing below runs, the event included, when SetValue returns false.
                if (!SetValue(value)) return;
                AdvertisedName = value.DeviceName;
                // Goes through SignalStrengthDbm's setter, which also adds the reading to the RSSI
                // history and recomputes the percentage.
                SignalStrengthDbm = value.RawSignalStrengthInDBm;
                LastSeen = DateTime.UtcNow;
                AdvertisementInfoReceived?.Invoke(this, value);
                this.Trace("AdvertisementInfoReceived", LoggingFlags.Advertisement);
            }
        }

        // events

        public event EventHandler<AdvertisementInfo> AdvertisementInfoReceived;
        /// <summary>
        /// Returns a task for the next advertisement received after a wait is armed. Callers
        /// arriving while a wait is pending share the same source, so one advertisement releases
        /// all of them.
        /// </summary>
        public Task<AdvertisementInfo> WaitForNewAdvertisementInfoAsync(int timeoutInMs = Timeout.Infinite)
        {
            // Completes the shared source and unsubscribes itself, so each armed wait consumes
            // exactly one advertisement.
            void OnAdvertisementInfoReceived(object sender, AdvertisementInfo e)
            {
                _advertisementInfoTcs.TrySetResult(e);
                AdvertisementInfoReceived -= OnAdvertisementInfoReceived;
            }

            // A new source and handler are created only when none exists or the previous task is
            // done; re-arming a pending wait would attach a second handler to the same source.
            if (_advertisementInfoTcs == null || _advertisementInfoTcs.Task.IsDone())
            {
                _advertisementInfoTcs = new TaskCompletionSource<AdvertisementInfo>();
                AdvertisementInfoReceived += OnAdvertisementInfoReceived;
            }

            // Zero counts as a timeout value and is passed to WithTimeoutInMs; only negative
            // values, such as the default Timeout.Infinite (-1), return the raw task.
            if (timeoutInMs >= 0) return _advertisementInfoTcs.Task.WithTimeoutInMs(timeoutInMs);
            else return _advertisementInfoTcs.Task;
        }

        #endregion

        #region Audio

        /// <summary>
        /// GetValue(-1d) makes -1 the value until a read or write stores one; the log line is
        /// written only when SetValue returns true.
        /// </summary>
        public double AudioVolume { get => GetValue(-1d); internal set { if (SetValue(value)) this.Info($"AudioVolume : {value}", LoggingFlags.Audio); } } // between 0 & 1, -1 if invalid or unknown

        /// <summary>
        /// Converts the device's percent to a fraction, e.g. AudioVolumePercent 75 gives 0.75. When
        /// the characteristic is not readable the property is reset to -1 rather than keeping its
        /// previous value.
        /// </summary>
        public async Task<double> ReadAudioVolumeAsync()
        {
            var canRead = await FeedbackServiceDefinition.LocalAlertsAudioVolume.CanReadAsync(this);
            if (canRead) AudioVolume = (await FeedbackServiceDefinition.LocalAlertsAudioVolume.ReadAsync(this)).AudioVolumePercent / 100.0;
            else AudioVolume = -1;
            return AudioVolume;
        }

        /// <summary>
        /// Takes a fraction and sends a whole percent: 0.456 becomes Math.Round(45.6) = 46. An
        /// unwritable characteristic returns without changing anything.
        /// </summary>
        public async Task SetAudioVolumeAsync(double audioVolume, bool silentUpdate = false)
        {
            var canWrite = await FeedbackServiceDefinition.LocalAlertsAudioVolume.CanWriteAsync(this);
            if (!canWrite) return;
            var wasSet = await FeedbackServiceDefinition.LocalAlertsAudioVolume.WriteAsync(this,
                new ServiceDefinitions.Feedback.LocalAlertsAudioVolume
                {
                    SilentUpdate = silentUpdate,
                    AudioVolumePercent = (byte)Math.Round(audioVolume * 100.0),
                });
            // Stores the caller's fraction, not the rounded percent, and only after a successful
            // write.
            if (wasSet) AudioVolume = audioVolume;
        }

        /// <summary>
        /// Reads the current volume, raises it to full for one second, then restores the old value
        /// with SilentUpdate set. Returns early when the read yields -1, meaning the volume
        /// characteristic is unreadable.
        /// </summary>
        public async Task BeepAsync()
        {
            double oldValue = await ReadAudioVolumeAsync();
            if (AudioVolume < 0) return;

            await SetAudioVolumeAsync(1);
            await Task.Delay(1000);
            await SetAudioVolumeAsync(oldValue, true);
        }

        /// <summary>
        /// Writes the Sound value through the PlaySound definition; does nothing when the
        /// characteristic is not writable.
        /// </summary>
        public async Task PlaySoundAsync(Sound sound)
        {
            var canWrite = await FeedbackServiceDefinition.PlaySound.CanWriteAsync(this);
            if (!canWrite) return;
            await FeedbackServiceDefinition.PlaySound.WriteAsync(this, sound);
        }

        /// <summary>
        /// This integer overload still checks writability through the definition, but writes
        /// sound.ToByteArray() straight to the resolved characteristic instead of using the
        /// definition's WriteAsync.
        /// </summary>
        public async Task PlaySoundAsync(int sound)
        {
            var canWrite = await FeedbackServiceDefinition.PlaySound.CanWriteAsync(this);
            if (!canWrite) return;
            var (service, characteristic) = await GetCharacteristicOrDefault(FeedbackServiceDefinition.PlaySound);
            // Either part missing returns silently; GetCharacteristicOrDefault has already logged
            // which one.
            if (service == null || characteristic == null) return;
            var wasWritten = await characteristic.WriteValueAsync(sound.ToByteArray());
            if (!wasWritten) this.Warn("Failed to write Sound bytes", LoggingFlags.Audio);
        }

        #endregion

        #region Authentication

        /// <summary>
        /// OnConnectionStateChanged resets this to false on every state other than Connected.
        /// </summary>
        public bool IsAuthenticated { get => GetValue<bool>(); internal set { if (SetValue(value)) this.Info($"IsAuthenticated : {value}", LoggingFlags.Authentication); } }
        /// <summary>
        /// Authentication counts as needed exactly when the device exposes the authentication
        /// service; asking triggers service exploration through HasServiceAsync.
        /// </summary>
        private Task<bool> NeedsAuthenticationAsync() { return HasServiceAsync(AuthenticationServiceDefinition.Id); }

        /// <summary>
        /// Checks for the service, reads the status (a cached value allowed), and only if not
        /// authenticated writes the key and re-reads the status with forceRead. A failure is only
        /// logged; the method neither throws nor returns a result.
        /// </summary>
        public async Task AuthenticateIfNeededAsync()
        {
            var needsAuthentication = await NeedsAuthenticationAsync();
            if (!needsAuthentication)
            {
                this.Trace("No authentication needed, no authentication service found", LoggingFlags.Authentication);
                return;
            }
            else
            {
                var isAuthenticated = await ReadIsAuthenticatedAsync();
                if (isAuthenticated)
                {
                    this.Trace("Already authenticated", LoggingFlags.Authentication);
                    return;
                }
                else
                {
                    await WriteAuthenticationBytesAsync();
                    // forceRead skips the IsAuthenticated shortcut and passes false to
                    // ReadValueAsync, so the status comes from a fresh read instead of the value
                    // read just before the key was written.
                    isAuthenticated = await ReadIsAuthenticatedAsync(true);
                    if (isAuthenticated) this.Info("Authentication successful", LoggingFlags.Authentication);
                    else this.Warn("Authentication failed", LoggingFlags.Authentication);
                }
            }
        }

        /// <summary>
        /// Writes ZalrevelConstants.AuthenticationKey to the Authenticate characteristic; a missing
        /// service or characteristic returns silently and a failed write is only logged.
        /// </summary>
        private async Task WriteAuthenticationBytesAsync()
        {
            var (service, characteristic) = await GetCharacteristicOrDefault(AuthenticationServiceDefinition.Authenticate);
            if (service == null || characteristic == null) return;
            var wasWritten = await characteristic.WriteValueAsync(ZalrevelConstants.AuthenticationKey);
            if (!wasWritten) this.Warn("Failed to write Authentication bytes", LoggingFlags.Authentication);
        }

        /// <summary>
        /// Without forceRead, a true IsAuthenticated returns at once and the characteristic read
        /// may reuse the last value read. The parsed status also updates IsAuthenticated, so any
        /// status other than Success sets it to false.
        /// </summary>
        private async Task<bool> ReadIsAuthenticatedAsync(bool forceRead = false)
        {
            if (IsAuthenticated && !forceRead) return true;

            var (service, characteristic) = await GetCharacteristicOrDefault(AuthenticationServiceDefinition.AuthenticationStatus);
            // A missing status characteristic reports false but leaves IsAuthenticated as it was.
            if (service == null || characteristic == null) return false;

            var bytes = await characteristic.ReadValueAsync(!forceRead);
            var value = bytes.ToEnum<AuthenticationStatus>();
            this.Trace($"Authentication status = {value}", LoggingFlags.Authentication);

            IsAuthenticated = value == AuthenticationStatus.Success;
            return value == AuthenticationStatus.Success;
        }

        #endregion

        #region Battery Level

        // props

        /// <summary>
        /// Between 0.0 & 1.0
        /// </summary>
        public double BatteryLevelPercent { get => GetValue<double>(); private set { if (SetValue(value)) { this.Info($"BatteryLevelPercent : {value:P}", LoggingFlags.BatteryLevel); if (value <= 0) BatteryLevelEnum = BatteryLevel.Unknown; else if (value >= Configuration.Instance.BatteryLevelFullGoodThreshold) BatteryLevelEnum = BatteryLevel.Full; else if (value >= Configuration.Instance.BatteryLevelGoodBadThreshold) BatteryLevelEnum = BatteryLevel.Good; else if (value >= Configuration.Instance.BatteryLevelBadEmptyThreshold) BatteryLevelEnum = BatteryLevel.Bad; else BatteryLevelEnum = BatteryLevel.Empty; } } }
        /// <summary>
        /// Set only by BatteryLevelPercent's setter: values at or below 0, including the -1 stored
        /// for an unreadable characteristic, give Unknown; higher values give Full, Good, Bad or
        /// Empty by descending Configuration thresholds.
        /// </summary>
        public BatteryLevel BatteryLevelEnum { get => GetValue<BatteryLevel>(BatteryLevel.Unknown); private set { if (SetValue(value)) this.Info($"BatteryLevelEnum : {value}", LoggingFlags.BatteryLevel); } }

        // methods

        public async Task<double> ReadBatteryLevelAsync()
        {
            // A readable level is a percent divided by 100, e.g. 42 gives 0.42; an unreadable one
            // stores -1, which maps BatteryLevelEnum to Unknown.
            var canRead = await BatteryServiceDefinition.BatteryLevel.CanReadAsync(this);
            if (canRead) BatteryLevelPercent = (await BatteryServiceDefinition.BatteryLevel.ReadAsync(this)) / 100.0;
            else BatteryLevelPercent = -1;
            return BatteryLevelPercent;
        }

        #endregion

        #region Connection State

        /// <summary>
        /// The setter captures the old value before storing so the log shows the transition; only a
        /// successful SetValue raises the derived notifications and events.
        /// </summary>
        public ConnectionState ConnectionState
        {
            get => GetValue(ConnectionState.Disconnected);
            internal set
            {
                var oldValue = ConnectionState;
                if (!SetValue(value)) return;
                this.Info($"ConnectionState {oldValue} => {value}", LoggingFlags.Connection);
                OnConnectionStateChanged(value);
            }
        }

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler UnexpectedDisconnection;
        public event EventHandler<ConnectionState> ConnectionStateChanged;

        /// <summary>
        /// The four Is* properties are computed from ConnectionState and have no setters, so their
        /// change notifications are raised here. Then come ConnectionStateChanged, Connected or
        /// Disconnected as applicable, and finally the Scanner notification.
        /// </summary>
        private void OnConnectionStateChanged(ConnectionState connectionState)
        {
            RaisePropertyChanged(nameof(IsConnected));
            RaisePropertyChanged(nameof(IsDisconnected));
            RaisePropertyChanged(nameof(IsConnecting));
            RaisePropertyChanged(nameof(IsDisconnecting));

            ConnectionStateChanged?.Invoke(this, connectionState);

            if (connectionState == ConnectionState.Connected)
            {
                this.Info("Connected", LoggingFlags.Connection);
                Connected?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Connecting and Disconnecting clear authentication too. ConnectAsync
                // authenticates while still Connecting and sets Connected only afterwards, so the
                // flag it earns survives.
                IsAuthenticated = false;
            }

            if (connectionState == ConnectionState.Disconnected)
            {
                this.Info("Disconnected", LoggingFlags.Connection);
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
            // Reached on every state change, after the device's own events.
            Scanner.Instance.OnDeviceConnectionStateChanged(this, connectionState);
        }

        public bool IsConnected => ConnectionState == ConnectionState.Connected;
        public bool IsDisconnected => ConnectionState == ConnectionState.Disconnected;
        public bool IsConnecting => ConnectionState == ConnectionState.Connecting;
        public bool IsDisconnecting => ConnectionState == ConnectionState.Disconnecting;

        /// <summary>
        /// Returns at once when already in the requested state; otherwise waits on the property
        /// through WaitForPropertyToBeOfValue with the given timeout.
        /// </summary>
        public async Task WaitForConnectionState(ConnectionState state, int timeout = Timeout.Infinite)
        {
            if (ConnectionState == state) return;
            await WaitForPropertyToBeOfValue(nameof(ConnectionState), state, timeout, LoggingFlags.Connection);
        }

        /// <summary>
        /// Shared by concurrent ConnectAsync calls: while it is pending, later callers await the
        /// first attempt's result.
        /// </summary>
        internal TaskCompletionSource<bool> ConnectionTcs { get; set; }
        /// <summary>
        /// Sets Connecting, marks the device busy, runs the native connection, optionally explores
        /// services with their characteristics and authenticates as Configuration asks, then sets
        /// Connected. Any failure, including a false native result, sets Disconnected and asks the
        /// Scanner to clean the device.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            // Already connected returns true without touching the busy list or the source.
            if (ConnectionState == ConnectionState.Connected) return true;

            if (ConnectionTcs != null && !ConnectionTcs.Task.IsDone())
            {
                return await ConnectionTcs.Task;
            }
            ConnectionTcs = new TaskCompletionSource<bool>();

            ConnectionState = ConnectionState.Connecting;
            var success = false;
            try
            {
                AddIsBusy(LoggingFlags.Connection);
                success = await NativeConnectAsync();
                // A false result is turned into an exception so the one catch block handles both
                // kinds of failure.
                if (!success) throw new Exception("Failed connection");

                if (Configuration.Instance.ServicesExplorationBehavior == ServicesExplorationBehavior.DuringConnection) await ExploreServicesAsync(clearBeforeExploring: true, exploreCharacteristicsToo: true);
                if (Configuration.Instance.AuthenticationBehavior == AuthenticationBehavior.DuringConnection) await AuthenticateIfNeededAsync();
                // Set last, so Connected and its events fire only after exploration and
                // authentication.
                ConnectionState = ConnectionState.Connected;
            }
            catch (Exception exc)
            {
                success = false;
                this.Error(exc, LoggingFlags.Connection);
                ConnectionState = ConnectionState.Disconnected;
                Scanner.Instance.Clean(this);
            }
            finally
            {
                RemoveIsBusy(LoggingFlags.Connection);
            }

            // Completed after the busy key is removed, giving callers that awaited the pending
            // source the same result.
            ConnectionTcs.TrySetResult(success);
            return success;
        }

        /// <summary>
        /// Non-null only while DisconnectAsync runs; OnDisconnected uses that to tell a requested
        /// disconnection from an unexpected one.
        /// </summary>
        internal TaskCompletionSource<bool> DisconnectionTcs { get; set; }

        /// <summary>
        /// Handles a dropped link in one of three ways: a pending DisconnectAsync has its source
        /// completed; a set IgnoreNextUnexpectedDisconnection only logs; otherwise the drop is
        /// reported as a Bluetooth error, raised as UnexpectedDisconnection, passed to the Scanner,
        /// and the services are cleared natively.
        /// </summary>
        internal void OnDisconnected(BluetoothStatus status = BluetoothStatus.PeripheralDisconnected)
        {
            ConnectionState = ConnectionState.Disconnected;

            if (DisconnectionTcs != null) DisconnectionTcs.TrySetResult(true);
            else if (IgnoreNextUnexpectedDisconnection)
            {
                this.Info("Expected Unexpected disconnection", LoggingFlags.Connection);
            }
            else
            {
                this.Warn("Unexpected disconnection !", LoggingFlags.Connection);
                OnBluetoothError(status);
                UnexpectedDisconnection?.Invoke(this, EventArgs.Empty);
                Scanner.Instance.OnUnexpectedDisconnection(this);
                NativeOnUnexpectedDisconnection();
            }

            // The ignore flag covers a single disconnection and is cleared whichever case ran.
            IgnoreNextUnexpectedDisconnection = false;
        }

        internal bool IgnoreNextUnexpectedDisconnection { get; set; }

        /// <summary>
        /// Starts a native disconnect and waits up to 10000 ms for OnDisconnected to complete
        /// DisconnectionTcs. Concurrent callers await the pending source; an error is logged,
        /// forces Disconnected and returns false.
        /// </summary>
        public async Task<bool> DisconnectAsync()
        {
            try
            {
                // Returning from inside the try still runs the finally block; RemoveIsBusy ignores
                // a key that is not present.
                if (ConnectionState == ConnectionState.Disconnected) return true;

                if (DisconnectionTcs != null && !DisconnectionTcs.Task.IsDone())
                {
                    return await DisconnectionTcs.Task;
                }

                AddIsBusy(LoggingFlags.Disconnection);
                // Created before the native call, so a disconnection callback arriving during
                // NativeDisconnectAsync finds it and is classed as requested.
                DisconnectionTcs = new TaskCompletionSource<bool>();

                ConnectionState = ConnectionState.Disconnecting;
                await NativeDisconnectAsync();

                // Only completion matters here: the source's value is not used and true is
                // returned once it completes.
                await DisconnectionTcs.Task.WithTimeoutInMs(10000);
                return true;
            }
            catch (Exception exc)
            {
                this.Error(exc, LoggingFlags.Connection);
                ConnectionState = ConnectionState.Disconnected;
                return false;
            }
            finally
            {
                // Cleared on every exit, so later link drops are classed as unexpected again.
                DisconnectionTcs = null;
                RemoveIsBusy(LoggingFlags.Disconnection);
            }
        }

        #endregion

        #region Is Busy

        /// <summary>
        /// Each key is held at most once, and one RemoveIsBusy clears it however many AddIsBusy
        /// calls used it.
        /// </summary>
        internal readonly List<string> RunningTasks = new List<string>();

        /// <summary>
        /// Raises IsBusy even when the key was already present, as RemoveIsBusy does when it was
        /// absent.
        /// </summary>
        internal void AddIsBusy(string key)
        {
            if (!RunningTasks.Contains(key)) RunningTasks.Add(key);
            RaisePropertyChanged(nameof(IsBusy));
        }

        internal void RemoveIsBusy(string key)
        {
            if (RunningTasks.Contains(key)) RunningTasks.Remove(key);
            RaisePropertyChanged(nameof(IsBusy));
        }

        /// <summary>
        /// True while at least one key is held.
        /// </summary>
        public bool IsBusy => RunningTasks.Any();

        #endregion

        /// <summary>
        /// Copies identity fields from the first advertisement. AdvertisementInfo is assigned last
        /// so its setter fills AdvertisedName, signal strength and LastSeen.
        /// </summary>
        internal Device(AdvertisementInfo advertisementInfo, bool isNative = true)
        {
            Id = advertisementInfo.BluetoothAddress;
            Manufacturer = advertisementInfo.Manufacturer;
            DeviceType = advertisementInfo.DeviceType;
            AdvertisementInfo = advertisementInfo;
        }

        /// <summary>
        /// Taken from the advertisement's Bluetooth address and fixed for the object's lifetime.
        /// </summary>
        public string Id { get; }

        public ZalrevelDeviceType DeviceType { get; }

        public ManufacturerIdConstants Manufacturer { get; }
        
        /// <summary>
        /// Refreshed in UTC each time a new AdvertisementInfo is stored.
        /// </summary>
        public DateTime LastSeen { get => GetValue<DateTime>(); internal set => SetValue(value); }

        public override string ToString() { return $"{DeviceType} {Name} ({Id})"; }

        /// <summary>
        /// Recent raw RSSI readings; SignalStrengthDbm's setter enqueues each one and converts
        /// their average into SignalStrengthPercent.
        /// </summary>
        private readonly ConcurrentQueue<int> _rssiHistory = new ConcurrentQueue<int>();

        #region Bluetooth Error

        public event EventHandler<BluetoothStatus> BluetoothError;

        /// <summary>
        /// Success returns silently and ConnectionTimeout returns after a warning, so neither
        /// reaches the Scanner or BluetoothError. InsufficientAuthentication falls through to the
        /// PeripheralDisconnected message, and any other status is forwarded without a log line.
        /// </summary>
        internal void OnBluetoothError(BluetoothStatus status)
        {
            switch (status)
            {
                case BluetoothStatus.Success: return;
                case BluetoothStatus.ConnectionTimeout: this.Warn($"Connection timed out {status} (Code: {(int)status})", LoggingFlags.Connection); return;
                case BluetoothStatus.InsufficientAuthentication:
                case BluetoothStatus.PeripheralDisconnected: this.Warn($"Disconnected itself {status} (Code: {(int)status})", LoggingFlags.Connection); break;
                case BluetoothStatus.NotConnected: this.Warn($"Bluetooth Adapter Disconnected {status} (Code: {(int)status})", LoggingFlags.Connection); break;
                default: break;
            }

            Scanner.Instance.OnBluetoothError(status, this);
            BluetoothError?.Invoke(this, status);
        }

        #endregion

        #region Connected Device - Firmware stuffs

        /// <summary>
        /// Orders modules by FirmwareModuleType and returns the first one that has a
        /// FirmwareInstallation, or null when none has.
        /// </summary>
        public FirmwareModule GetNextModuleToUpdate() => FirmwareModules
                                                            .OrderBy(m => m.FirmwareModuleType)
                                                            .FirstOrDefault(m => m.FirmwareInstallation != null);
        /// <summary>
        /// Rejects installations built for another device Id, marks the state Updating, runs the
        /// installation and rethrows any failure after logging it. Whatever the outcome, it waits 2
        /// s and then asks the Scanner to clean this Id.
        /// </summary>
        public async Task RunFirmwareInstallationAsync(FirmwareInstallation firmwareInstallation)
        {
            if (firmwareInstallation.DeviceId != Id)
                throw new ArgumentException("firmwareInstallation.DeviceId != Id | This firmware installation is not for this device");
            FirmwareUpdateState = FirmwareUpdateState.Updating;

            try
            {
                await firmwareInstallation.RunAsync();
            }
            catch (Exception exc)
            {
                this.Error(exc);
                throw;
            }
            finally
            {
                await Task.Delay(2000);
                Scanner.Instance.Clean(Id);
            }
        }

        /// <summary>
        /// Defaults to NoUpdateNeeded; the FirmwareModules setter switches it between
        /// UpdateAvailable and NoUpdateNeeded, and RunFirmwareInstallationAsync sets Updating.
        /// </summary>
        public FirmwareUpdateState FirmwareUpdateState
        {
            get => GetValue(FirmwareUpdateState.NoUpdateNeeded);
            protected set { if (SetValue(value)) this.Info($"FirmwareUpdateState : {value}", LoggingFlags.FirmwareInformationReading); }
        }

        /// <summary>
        /// Each new value rebuilds FirmwareModules, because the Main module is built from it.
        /// </summary>
        public Version FirmwareVersion
        {
            get => GetValue<Version>();
            protected set
            {
                if (!SetValue(value)) return;

                this.Info($"FirmwareVersion : {value}", LoggingFlags.FirmwareInformationReading);
                UpdateFirmwareModules();
            }
        }

        /// <summary>
        /// Leaves FirmwareVersion unchanged when the revision characteristic is unreadable and
        /// returns whatever value is held.
        /// </summary>
        public async Task<Version> ReadFirmwareVersionAsync()
        {
            var canRead = await DeviceInformationServiceDefinition.FirmwareRevision.CanReadAsync(this);
            if (canRead) FirmwareVersion = await DeviceInformationServiceDefinition.FirmwareRevision.ReadAsync(this);
            return FirmwareVersion;
        }

        /// <summary>
        /// The getter supplies a new empty collection as GetValue's default, which
        /// UpdateFirmwareModules iterates before any definitions are read.
        /// </summary>
        public ReadOnlyCollection<CanModuleDefinition> CanModuleDefinitions
        {
            get => GetValue(new ReadOnlyCollection<CanModuleDefinition>(new List<CanModuleDefinition>()));
            protected set
            {
                // Setting it rebuilds FirmwareModules so the CAN modules appear next to Main.
                if (!SetValue(value)) return;

                this.Info($"CanModuleDefinitions found : {value.Count}", LoggingFlags.FirmwareInformationReading);
                UpdateFirmwareModules();
            }
        }

        /// <summary>
        /// Reads the module description from each Module Information service instance found with
        /// that Id, allowing a previously read value to be reused. Instances without the
        /// characteristic are logged and skipped, and bytes that TryParseFromBytes rejects are
        /// dropped without a log line.
        /// </summary>
        public async Task<ReadOnlyCollection<CanModuleDefinition>> ReadCanModuleDefinitionsAsync()
        {
            var output = new List<CanModuleDefinition>();
            var services = await GetServicesAsync(ModuleInformationServiceDefinition.Id);
            foreach (var service in services)
            {
                var characteristic = await service.GetCharacteristicOrDefaultAsync(ModuleInformationServiceDefinition.ModuleDescription.CharacteristicId);
                if (characteristic == null) this.Warn($"{service} has been found but {ModuleInformationServiceDefinition.ModuleDescription} wasn't found", LoggingFlags.FirmwareInformationReading);
                else
                {
                    var bytes = await characteristic.ReadValueAsync(useLastValueIfPreviouslyRead: true);
                    if (CanModuleDefinition.TryParseFromBytes(bytes, out var definition))
                        output.Add(definition);
                }
            }

            // Assigned even when empty, which replaces any earlier list.
            CanModuleDefinitions = new ReadOnlyCollection<CanModuleDefinition>(output);
            return CanModuleDefinitions;
        }

        public ReadOnlyCollection<FirmwareModule> FirmwareModules
        {
            get => GetValue<ReadOnlyCollection<FirmwareModule>>();
            protected set
            {
                if (!SetValue(value)) return;
                // Recomputed on every new list: UpdateAvailable if any module reports
                // IsUpdateAvailable, otherwise NoUpdateNeeded.
                FirmwareUpdateState = FirmwareModules.Any(f => f.IsUpdateAvailable) ? FirmwareUpdateState.UpdateAvailable : FirmwareUpdateState.NoUpdateNeeded;
            }
        }

        /// <summary>
        /// Builds one Main module from FirmwareVersion, then one module per CAN definition: entries
        /// with IsCanModule get the full CAN identity, the others become a CanMain module holding
        /// only their application version. Called by both the FirmwareVersion and
        /// CanModuleDefinitions setters, so it can run twice during ReadFirmwareModulesAsync.
        /// </summary>
        private void UpdateFirmwareModules()
        {
            var output = new List<FirmwareModule>();

            var main = new FirmwareModule(Id, DeviceType, FirmwareModuleType.Main, FirmwareVersion);
            output.Add(main);

            foreach (var canModuleDef in CanModuleDefinitions)
            {
                if (canModuleDef.IsCanModule)
                {
                    var module = new FirmwareModule(Id,
                        DeviceType,
                        canModuleDef.ApplicationVersion,
                        canModuleDef.CanLibVersion,
                        canModuleDef.ModuleApplicationId,
                        canModuleDef.ModuleNodeId,
                        canModuleDef.ModuleBoardType,
                        canModuleDef.ModuleCanLibId);
                    output.Add(module);
                }
                else
                {
                    var module = new FirmwareModule(Id, DeviceType, FirmwareModuleType.CanMain, canModuleDef.ApplicationVersion);
                    output.Add(module);
                }
            }

            FirmwareModules = new ReadOnlyCollection<FirmwareModule>(output);
        }


        /// <summary>
        /// Reads the version before the CAN definitions; each read rebuilds the modules, so the
        /// final list reflects both. Logs every module and returns the list.
        /// </summary>
        public async Task<ReadOnlyCollection<FirmwareModule>> ReadFirmwareModulesAsync()
        {
            await ReadFirmwareVersionAsync();
            await ReadCanModuleDefinitionsAsync();

            foreach (var fm in FirmwareModules)
            {
                this.Info(fm.ToString(), LoggingFlags.FirmwareInformationReading);
            }

            return FirmwareModules;
        }

        #endregion

        #region Guidelines

        /// <summary>
        /// Pattern shared by every Change* method below: read the active description; if it is not
        /// user defined, move to a user-defined one of the organisation through
        /// ActivateCustomGuideline; write the settings only when the result is user defined and of
        /// that organisation, then write its number to Activation so the device applies them.
        /// Otherwise nothing is written.
        /// </summary>
        public async Task ChangeCprCycle(GuidelinesOrganisation guidelinesOrganisation,
                                         Guideline.CompressionCountGuideline compressionCountGuideline,
                                         Ventilation.VentilationCountGuideline ventilationCountGuideline)
        {
            var guidelinesDescription = await GuidelinesServiceDefinition.Description.ReadAsync(this);
            if (!guidelinesDescription.IsUserDefined)
            {
                guidelinesDescription = await ActivateCustomGuideline(guidelinesOrganisation, guidelinesDescription);
            }

            if (guidelinesDescription.IsUserDefined && guidelinesDescription.Organization == guidelinesOrganisation)
            {
                await GuidelinesServiceDefinition.CompressionCount.WriteAsync(this, compressionCountGuideline);
                await GuidelinesServiceDefinition.VentilationCount.WriteAsync(this, ventilationCountGuideline);
                await GuidelinesServiceDefinition.Activation.WriteAsync(this, Convert.ToByte(guidelinesDescription.Number));
            }
        }

        /// <summary>
        /// Same pattern as ChangeCprCycle, writing only the hand position flag.
        /// </summary>
        public async Task ChangeHandPositionFeedback(GuidelinesOrganisation guidelinesOrganisation,
                                                    bool enabled)
        {
            var guidelinesDescription = await GuidelinesServiceDefinition.Description.ReadAsync(this);
            if (!guidelinesDescription.IsUserDefined)
            {
                guidelinesDescription = await ActivateCustomGuideline(guidelinesOrganisation, guidelinesDescription);
            }

            if (guidelinesDescription.IsUserDefined && guidelinesDescription.Organization == guidelinesOrganisation)
            {
                await GuidelinesServiceDefinition.CompressionHandPosition.WriteAsync(this, enabled);
                await GuidelinesServiceDefinition.Activation.WriteAsync(this, Convert.ToByte(guidelinesDescription.Number));
            }
        }

        /// <summary>
        /// Same pattern as ChangeCprCycle, writing the compression inactivity guideline.
        /// </summary>
        public async Task ChangeFlowFractionTargets(GuidelinesOrganisation guidelinesOrganisation,
                                                        Guideline.CompressionInactivityGuideline compressionInactivityGuideline)
        {
            var guidelinesDescription = await GuidelinesServiceDefinition.Description.ReadAsync(this);
            if (!guidelinesDescription.IsUserDefined)
            {
                guidelinesDescription = await ActivateCustomGuideline(guidelinesOrganisation, guidelinesDescription);
            }

            if (guidelinesDescription.IsUserDefined && guidelinesDescription.Organization == guidelinesOrganisation)
            {
                await GuidelinesServiceDefinition.CompressionInactivity.WriteAsync(this, compressionInactivityGuideline);
                await GuidelinesServiceDefinition.Activation.WriteAsync(this, Convert.ToByte(guidelinesDescription.Number));
            }
        }

        /// <summary>
        /// Same pattern as ChangeCprCycle, writing the compression depth guideline.
        /// </summary>
        public async Task ChangeCompressionDepthGuideline(GuidelinesOrganisation guidelinesOrganisation,
                                                    Guideline.CompressionDepthGuideline compressionDepthGuideline)
        {
            var guidelinesDescription = await GuidelinesServiceDefinition.Description.ReadAsync(this);
            if (!guidelinesDescription.IsUserDefined)
            {
                guidelinesDescription = await ActivateCustomGuideline(guidelinesOrganisation, guidelinesDescription);
            }

            if (guidelinesDescription.IsUserDefined && guidelinesDescription.Organization == guidelinesOrganisation)
            {
                await GuidelinesServiceDefinition.CompressionDepth.WriteAsync(this, compressionDepthGuideline);
                await GuidelinesServiceDefinition.Activation.WriteAsync(this, Convert.ToByte(guidelinesDescription.Number));
            }
        }

        /// <summary>
        /// Same pattern as ChangeCprCycle, writing the ventilation volume guideline.
        /// </summary>
        public async Task ChangeVentilationVolumeGuideline(GuidelinesOrganisation guidelinesOrganisation,
                                                    Guideline.VentilationVolumeGuideline ventilationVolumeGuideline)
        {
            var guidelinesDescription = await GuidelinesServiceDefinition.Description.ReadAsync(this);
            if (!guidelinesDescription.IsUserDefined)
            {
                guidelinesDescription = await ActivateCustomGuideline(guidelinesOrganisation, guidelinesDescription);
            }

            if (guidelinesDescription.IsUserDefined && guidelinesDescription.Organization == guidelinesOrganisation)
            {
                await GuidelinesServiceDefinition.VentilationVolume.WriteAsync(this, ventilationVolumeGuideline);
                await GuidelinesServiceDefinition.Activation.WriteAsync(this, Convert.ToByte(guidelinesDescription.Number));
            }
        }

        /// <summary>
        /// Same pattern as ChangeCprCycle, writing the pre-ventilation guideline.
        /// </summary>
        public async Task ChangePreVentilationGuideline(GuidelinesOrganisation guidelinesOrganisation,
                                                    Guideline.PreVentilationGuideline preVentilationGuideline)
        {
            var guidelinesDescription = await GuidelinesServiceDefinition.Description.ReadAsync(this);
            if (!guidelinesDescription.IsUserDefined)
            {
                guidelinesDescription = await ActivateCustomGuideline(guidelinesOrganisation, guidelinesDescription);
            }

            if (guidelinesDescription.IsUserDefined && guidelinesDescription.Organization == guidelinesOrganisation)
            {
                await GuidelinesServiceDefinition.PreVentilationGuideline.WriteAsync(this, preVentilationGuideline);
                await GuidelinesServiceDefinition.Activation.WriteAsync(this, Convert.ToByte(guidelinesDescription.Number));
            }
        }

        /// <summary>
        /// A description with Year 2020 or later just activates an AHA guideline. For older ones,
        /// the listed device types first get a user-defined AHA guideline with a ventilation rate
        /// chosen by protocol; every device type then ends in EnumerateAndActivateGuideline for
        /// AHA.
        /// </summary>
        public async Task<Guideline.GuidelinesDescription> ActivateAha2020Guideline(CprProtocolEnum cprProtocol)
        {
            var guidelines = await GuidelinesServiceDefinition.Description.ReadAsync(this);
            if (guidelines.Year >= 2020)
            {
                return await EnumerateAndActivateGuideline(GuidelinesOrganisation.Aha, guidelines);
            }
            else 
            {
                // Matched with Contains, i.e. exact equality with DeviceType, not by flag.
                var deviceTypesWithoutAfterCompression = new HashSet<ZalrevelDeviceType>()
                {
                    ZalrevelDeviceType.ResusciBabyMk1,
                    ZalrevelDeviceType.ResusciBabyMk2,

                    ZalrevelDeviceType.ResusciJunior,
                    ZalrevelDeviceType.ResusciJuniorQcprPlugin,
                    ZalrevelDeviceType.SimulatorJunior,
                };
                if (deviceTypesWithoutAfterCompression.Contains(DeviceType))
                {
                    if (!guidelines.IsUserDefined
                        || guidelines.Organization != GuidelinesOrganisation.Aha)
                    {
                        guidelines = await ActivateCustomGuideline(GuidelinesOrganisation.Aha, guidelines);
                    }

                    // Only VentilationsOnly (20 to 30) and HighPerformanceCpr (6 to 30) set
                    // limits; every other protocol writes a VentilationRateGuideline with its
                    // default limits.
                    var ventilationRate = new Guideline.VentilationRateGuideline();
                    switch (cprProtocol)
                    {
                        case CprProtocolEnum.VentilationsOnly:
                            ventilationRate.LowerLimit = 20;
                            ventilationRate.UpperLimit = 30;
                            break;
                        case CprProtocolEnum.HighPerformanceCpr:
                            ventilationRate.LowerLimit = 6;
                            ventilationRate.UpperLimit = 30;
                            break;
                        case CprProtocolEnum.SingleRescuerCpr:
                        case CprProtocolEnum.TwoRescuerCpr:
                        case CprProtocolEnum.CompressionsOnly:
                        case CprProtocolEnum.ForeignObjectTraining:
                        case CprProtocolEnum.Automatic:
                        default:
                            break;
                    }
                    await GuidelinesServiceDefinition.VentilationRate.WriteAsync(this, ventilationRate);
                    await GuidelinesServiceDefinition.Activation.WriteAsync(this, Convert.ToByte(guidelines.Number));
                }

                // Passing the description on means an already active AHA guideline is activated as
                // it is, without enumerating.
                return await EnumerateAndActivateGuideline(GuidelinesOrganisation.Aha, guidelines);
            }
        }

        /// <summary>
        /// Device types carrying all the checked flags get a user-defined AHA guideline with a 350
        /// to 500 ml ventilation volume written and activated; every device type then goes through
        /// EnumerateAndActivateGuideline for AHA.
        /// </summary>
        public async Task<Guideline.GuidelinesDescription> ActivateResuscitationAcademyGuidelinesInDeviceAsync()
        {
            var guidelines = await GuidelinesServiceDefinition.Description.ReadAsync(this);
            if (DeviceType.HasFlag(ZalrevelDeviceType.ResusciAnneSimulator)
                && DeviceType.HasFlag(ZalrevelDeviceType.ResusciAnneSimulator)
                && DeviceType.HasFlag(ZalrevelDeviceType.ResusciAnneAdvancedSkillTrainer))
            {
                if (!guidelines.IsUserDefined 
                    || guidelines.Organization != GuidelinesOrganisation.Aha)
                {
                    guidelines = await ActivateCustomGuideline(GuidelinesOrganisation.Aha, guidelines);
                }

                await GuidelinesServiceDefinition.VentilationVolume.WriteAsync(this, new Guideline.VentilationVolumeGuideline()
                {
                    MaxVentilationVolumeInMl = 500,
                    MinVentilationVolumeInMl = 350,
                });
                await GuidelinesServiceDefinition.Activation.WriteAsync(this, Convert.ToByte(guidelines.Number));
            }
            return await EnumerateAndActivateGuideline(GuidelinesOrganisation.Aha, guidelines);
        }

        /// <summary>
        /// Aims for an active user-defined guideline of the organisation. An active one of another
        /// organisation is first replaced by enumeration. If the organisation still differs, or the
        /// match is already user defined, the fresh description is returned unchanged. Otherwise
        /// the description is written back as a new user-defined entry numbered one above the
        /// available count and activated: with 5 available, it becomes number 6.
        /// </summary>
        public async Task<Guideline.GuidelinesDescription> ActivateCustomGuideline(GuidelinesOrganisation guidelineOrganisation,
                                                                           Guideline.GuidelinesDescription description = null)
        {
            description = description ?? await GuidelinesServiceDefinition.Description.ReadAsync(this);

            if (description.Organization != guidelineOrganisation)
            {
                description = await EnumerateAndActivateGuideline(guidelineOrganisation, description);
            }

            if (description.Organization != guidelineOrganisation || description.IsUserDefined)
            {
                return await GuidelinesServiceDefinition.Description.ReadAsync(this);
            }

            var numOfGuidelines = await GuidelinesServiceDefinition.Available.ReadAsync(this);
            description.Number = (byte)(numOfGuidelines + 1);
            description.IsUserDefined = true;
            await GuidelinesServiceDefinition.Description.WriteAsync(this, description);
            await GuidelinesServiceDefinition.Activation.WriteAsync(this, Convert.ToByte(description.Number));

            return await GuidelinesServiceDefinition.Description.ReadAsync(this);
        }

        /// <summary>
        /// Returns null without writing when the device reports no guidelines. Otherwise the result
        /// is always re-read from the device after the loop, whether or not a match was activated.
        /// </summary>
        public async Task<Guideline.GuidelinesDescription> EnumerateAndActivateGuideline(GuidelinesOrganisation guidelinesOrganisation,
                                                                                 Guideline.GuidelinesDescription description = null)
        {
            var numberOfAvailableGuidelines = await GuidelinesServiceDefinition.Available.ReadAsync(this);
            if (numberOfAvailableGuidelines == 0)
            {
                this.Trace("There are no Guidelines to Enumerate");
                return null;
            }

            description = description ?? await GuidelinesServiceDefinition.Description.ReadAsync(this);

            // A description of the organisation is activated as it is. Otherwise indices 1 to the
            // available count are enumerated, each description read, and the first one of the
            // organisation activated.
            for (var index = 1; index <= numberOfAvailableGuidelines && description.Organization != guidelinesOrganisation; index++)
            {
                // Each index is written as a byte before Description is read again, so the loop
                // reads descriptions at indices 1 to the available count in turn until one
                // matches.
                await GuidelinesServiceDefinition.Enumeration.WriteAsync(this, Convert.ToByte(index));
                description = await GuidelinesServiceDefinition.Description.ReadAsync(this);
            }
            // When no description matched, nothing is activated and the currently active
            // description is returned.
            if (description.Organization == guidelinesOrganisation)
            {
                await GuidelinesServiceDefinition.Activation.WriteAsync(this, Convert.ToByte(description.Number));
            }

            return await GuidelinesServiceDefinition.Description.ReadAsync(this);
        }

        #endregion

        #region Name

        /// <summary>
        /// Defaults to empty; every change also notifies Name, which depends on it. Empty values
        /// are stored but not logged.
        /// </summary>
        public string AdvertisedName
        {
            get => GetValue<string>(string.Empty);
            protected set
            {
                if (!SetValue(value)) return;
                if (!string.IsNullOrEmpty(value)) this.Info($"AdvertisedName : {value}", LoggingFlags.Name);
                RaisePropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// Falls back in order from advertised name to cached name to DefaultEmptyNamePlaceholder;
        /// whitespace-only names count as missing.
        /// </summary>
        public string Name => !string.IsNullOrWhiteSpace(AdvertisedName) ? AdvertisedName : 
                                !string.IsNullOrWhiteSpace(CachedName)   ? CachedName   :
                                                                        DefaultEmptyNamePlaceholder;

        /// <summary>
        /// Seeded from BluetoothDevice.Name in the public constructor and set by RenameAsync;
        /// notifies Name like AdvertisedName does.
        /// </summary>
        public string CachedName
        {
            get => GetValue(string.Empty);
            protected set
            {
                if (!SetValue(value)) return;
                if (!string.IsNullOrEmpty(value)) this.Info($"CachedName : {value}", LoggingFlags.Name);
                RaisePropertyChanged(nameof(Name));
            }
        }

        #endregion

        #region Serial Number

        /// <summary>
        /// Empty string until ReadSerialNumberAsync reads a value.
        /// </summary>
        public string SerialNumber { get => GetValue(""); internal set { if (SetValue(value)) this.Info($"SerialNumber : {value}", LoggingFlags.SerialNumber); } }

        /// <summary>
        /// Keeps the previous value when the characteristic is unreadable.
        /// </summary>
        public async Task<string> ReadSerialNumberAsync()
        {
            var canRead = await DeviceInformationServiceDefinition.SerialNumber.CanReadAsync(this);
            if (canRead) SerialNumber = await DeviceInformationServiceDefinition.SerialNumber.ReadAsync(this);
            return SerialNumber;
        }

        #endregion

        #region Rename

        /// <summary>
        /// Only after a successful write are CachedName and AdvertisedName both set locally, so
        /// Name changes without waiting for an advertisement. A later advertisement sets
        /// AdvertisedName again to whatever the device broadcasts.
        /// </summary>
        public async Task RenameAsync(string newName)
        {
            var canWrite = await DeviceServiceDefinition.DeviceName.CanWriteAsync(this);
            if (!canWrite) return;
            var wasDeviceNameWritten = await DeviceServiceDefinition.DeviceName.WriteAsync(this, newName);
            if (!wasDeviceNameWritten) return;
            CachedName = newName;
            AdvertisedName = newName;
        }

        #endregion

        #region Maintenance

        /// <summary>
        /// True once ReadIsInDfuModeAsync has stored a feeder.
        /// </summary>
        public bool IsMaintenanceRequired => MaintenanceOperationFeeder != null;

        /// <summary>
        /// Holds a factory rather than an operation, so each GetRequiredMaintenanceOperation call
        /// builds a new operation for this Id.
        /// </summary>
        private Func<Maintenance.MaintenanceOperation> MaintenanceOperationFeeder
        {
            get => GetValue<Func<Maintenance.MaintenanceOperation>>();
            set 
            { 
                if (SetValue(value)) 
                { 
                    RaisePropertyChanged(nameof(IsMaintenanceRequired));
                    this.Info($"IsMaintenanceNeeded : {value}", LoggingFlags.Maintenance);
                } 
            }
        }

        /// <summary>
        /// Precondition: IsMaintenanceRequired is true; with no feeder stored the delegate call
        /// throws NullReferenceException.
        /// </summary>
        public Maintenance.MaintenanceOperation GetRequiredMaintenanceOperation()
        {
            return MaintenanceOperationFeeder();
        }

        public bool IsInDfuMode
        {
            get => GetValue(false);
            set
            {
                if (SetValue(value)) 
                    this.Info($"IsInDfuMode : {value}", LoggingFlags.Maintenance);
            }
        }

        /// <summary>
        /// Three checks in order. A readable legacy DFU version of exactly the two bytes 1 and 0
        /// means normal mode and returns false at once; any other value is only logged. A present
        /// legacy DFU packet characteristic means DFU mode, with a maintenance operation chosen by
        /// DeviceType. Otherwise a device with three or fewer services is taken as being in DFU
        /// mode with an empty operation.
        /// </summary>
        public async Task<bool> ReadIsInDfuModeAsync()
        {
            if (await LegacyDfuServiceDefinition.LegacyDfuVersion.HasCharacteristicAsync(this)
                && await LegacyDfuServiceDefinition.LegacyDfuVersion.CanReadAsync(this))
            {
                var result = await LegacyDfuServiceDefinition.LegacyDfuVersion.ReadAsync(this);
                if (result.Length == 2 && result[0] == 1 && result[1] == 0)
                {
                    IsInDfuMode = false;
                    return false;
                }
                else
                {
                    this.Warn($"Potentially in DFU mode : {LegacyDfuServiceDefinition.LegacyDfuVersion}={result.ToDebugString()}", LoggingFlags.Maintenance);
                }
            }

            if (await LegacyDfuServiceDefinition.LegacyDfuPacket.HasCharacteristicAsync(this))
            {
                this.Warn($"In DFU mode : {LegacyDfuServiceDefinition.LegacyDfuPacket} is present, device will disconnect itself soon", LoggingFlags.Maintenance);
                // Baby and Junior types get a firmware reinstallation, ResusciAnneMk2 gets the
                // exit-DFU operation, and any other type an empty operation.
                switch (DeviceType)
                {
                    case ZalrevelDeviceType.ResusciBabyMk1:
                    case ZalrevelDeviceType.ResusciBabyMk2:
                    case ZalrevelDeviceType.ResusciJunior:
                    case ZalrevelDeviceType.ResusciJuniorQcprPlugin:
                    case ZalrevelDeviceType.SimulatorJunior:
                        this.Warn("In DFU mode : REQUIRES LITTLE FIRMWARE RE-INSTALLATION", LoggingFlags.Maintenance);
                        MaintenanceOperationFeeder = () => new FirmwareInstallationOnLittle(Id);
                        break;
                    case ZalrevelDeviceType.ResusciAnneMk2:
                        this.Warn("In DFU mode : REQUIRES TO SEND EXIT DFU BYTES", LoggingFlags.Maintenance);
                        MaintenanceOperationFeeder = () => new Maintenance.ExitDfuMaintenanceOperation(Id);
                        break;
                    default:
                        MaintenanceOperationFeeder = () => new Maintenance.EmptyMaintenanceOperation(Id);
                        break;
                }
                IsInDfuMode = true;
                return true;
            }

            // A null filter returns every explored service: 3 services counts as DFU mode, 4 does
            // not.
            var serviceCount = (await GetServicesAsync(null)).Count();
            if (serviceCount <= 3)
            {
                this.Trace($"In DFU mode : {serviceCount} services are present", LoggingFlags.Maintenance);
                IsInDfuMode = true;
                MaintenanceOperationFeeder = () => new Maintenance.EmptyMaintenanceOperation(Id);
                return true;
            }

            IsInDfuMode = false;
            return false;
        }

        /// <summary>
        /// Writes a control object requesting entry for one CAN node and firmware level, waits for
        /// the device's response, then asks the Scanner to clean this Id whatever the result.
        /// Returns true only on Success.
        /// </summary>
        public async Task<bool> EnterDfuModeAsync(CanModuleNodeId canModuleNodeId,
                                                  FirmwareLevel firmwareLevel,
                                                  bool shouldExitDfuModeAfterUpdate = true)
        {
            this.Info($"Entering DFU mode for {canModuleNodeId} ({(byte)canModuleNodeId}), {firmwareLevel} ({(byte)firmwareLevel}), shouldExitDfuModeAfterUpdate={shouldExitDfuModeAfterUpdate} ", LoggingFlags.Maintenance);
            var response = await WriteDfuControlObjectWithResultAsync(new DfuControl.DfuControlObject(true, canModuleNodeId, firmwareLevel, shouldExitDfuModeAfterUpdate));
            Scanner.Instance.Clean(Id);
            return response == DfuControlResult.Success;
        }

        /// <summary>
        /// Same flow as EnterDfuModeAsync, using the exit form of the control object.
        /// </summary>
        public async Task<bool> ExitDfuModeAsync()
        {
            this.Info("Exiting DFU mode", LoggingFlags.Maintenance);
            var response = await WriteDfuControlObjectWithResultAsync(new DfuControl.DfuControlObject(false));
            Scanner.Instance.Clean(Id);
            return response == DfuControlResult.Success;
        }

        private TaskCompletionSource<DfuControlResult> DfuControlWriteTcs { get; set; }

        /// <summary>
        /// Plain write with no response awaited; false when the characteristic is not writable or
        /// the write fails.
        /// </summary>
        public async Task<bool> WriteDfuControlObjectAsync(DfuControl.DfuControlObject dfuObject)
        {
            var canWrite = await DfuSupplementalServiceDefinition.DfuControl.CanWriteAsync(this);
            if (!canWrite) return false;

            this.Info($"Writing {dfuObject}", LoggingFlags.Maintenance);
            var wasWritten = await DfuSupplementalServiceDefinition.DfuControl.WriteAsync(this, dfuObject);
            if (!wasWritten)
            {
                this.Warn("Failed to write bytes", LoggingFlags.FirmwareInstallation);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Subscribes to the control response, writes the object, and waits up to 10000 ms for
        /// either a response or a disconnection, the latter yielding OperationFailed.
        /// TargetNotSupported is returned when the write does not happen. A call made while another
        /// is pending awaits that call's result instead of writing.
        /// </summary>
        public async Task<DfuControlResult> WriteDfuControlObjectWithResultAsync(DfuControl.DfuControlObject dfuObject)
        {
            var output =  DfuControlResult.TargetNotSupported;
            if (DfuControlWriteTcs == null)
            {
                DfuControlWriteTcs = new TaskCompletionSource<DfuControlResult>();
                try
                {
                    // Subscribed before writing so a response sent right after the write is not
                    // missed.
                    await DfuSupplementalServiceDefinition.ControlResponse.SubscribeAsync(this, OnControlResponse);

                    var wasWritten = await WriteDfuControlObjectAsync(dfuObject);
                    if (wasWritten)
                    {
                        // Hooked only after a successful write, so a drop before any answer ends
                        // the request instead of waiting for the timeout.
                        Disconnected += OnDisconnected;
                        output = await DfuControlWriteTcs.Task.WithTimeoutInMs(10000);
                    }
                }
                finally
                {
                    // Also after a timeout, so the next request starts afresh and a concurrent
                    // caller is not left waiting.
                    Disconnected -= OnDisconnected;
                    this.Info($"Response = {output}", LoggingFlags.Maintenance);
                    await DfuSupplementalServiceDefinition.ControlResponse.UnsubscribeAsync(this, OnControlResponse);
                    // Completes the source with the final output for callers waiting in the else
                    // branch, then clears it so the next request creates a new one.
                    DfuControlWriteTcs.TrySetResult(output);
                    DfuControlWriteTcs = null;
                }
            }
            else
            {
                output = await DfuControlWriteTcs.Task;
            }

            return output;
        }

        /// <summary>
        /// Any value notified on the control response completes the pending request; with none
        /// pending it is ignored.
        /// </summary>
        private void OnControlResponse(DfuControlResult newValue)
        {
            DfuControlWriteTcs?.TrySetResult(newValue);
        }

        /// <summary>
        /// Removes itself, so only the first disconnection is handled; a request that ends
        /// otherwise removes it too.
        /// </summary>
        private void OnDisconnected(object sender, EventArgs e)
        {
            // OperationFailed is the result when the link drops before an answer arrives.
            DfuControlWriteTcs?.TrySetResult(DfuControlResult.OperationFailed);
            Disconnected -= OnDisconnected;
        }

        #endregion

        #region Characteristics

        /// <summary>
        /// Resolves a characteristic definition to its service and characteristic, exploring
        /// services if needed. Returns (null, null) when either is missing: a missing service is
        /// only traced, while a missing characteristic is warned about along with the list of
        /// characteristics the service does have.
        /// </summary>
        internal async Task<(Service Service, Characteristic Characteristic)> GetCharacteristicOrDefault(CharacteristicAccessService characteristicAccessService)
        {
            var service = await GetServiceOrDefaultAsync(characteristicAccessService.ServiceId);
            if (service == null)
            {
                this.Trace($"No {characteristicAccessService.ServiceName} ({characteristicAccessService.ServiceId}) found", LoggingFlags.ServiceAndCharacteristicsExploration);
                return (null, null);
            }

            var characteristic = await service.GetCharacteristicOrDefaultAsync(characteristicAccessService.CharacteristicId);
            if (characteristic == null)
            {
                this.Warn($"A {characteristicAccessService.ServiceName} service has been found but {characteristicAccessService} wasn't found", LoggingFlags.ServiceAndCharacteristicsExploration);

                var characteristics = await service.GetCharacteristicsAsync();
                this.Info($"Characteristics found : {string.Join("; ", characteristics.Select(c => c.ToString()))}", LoggingFlags.Audio);

                return (null, null);
            }

            return (service, characteristic);
        }

        #endregion

        #region Services & Characteristics

        /// <summary>
        /// Clears each service's characteristics, then empties the list under a lock. An empty list
        /// makes the next ExploreServicesAsync run a native exploration.
        /// </summary>
        public virtual async Task ClearServicesAsync()
        {
            this.Trace($"Clearing services", LoggingFlags.ServiceAndCharacteristicsExploration);

            foreach (var service in Services)
            {
                await service.ClearCharacteristicsAsync();
            }

            lock (Services) Services.Clear();
        }

        /// <summary>
        /// Filled by OnServicesDiscovered and read by every lookup below; an empty list means not
        /// yet explored.
        /// </summary>
        protected readonly List<Service> Services = new List<Service>();
        /// <summary>
        /// Lets one exploration or clearing step run at a time inside ExploreServicesAsync.
        /// </summary>
        private readonly SemaphoreSlim _exploreServiceSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Explores natively only when the list is empty, so repeated calls cost little;
        /// clearBeforeExploring forces a fresh exploration. Characteristic exploration runs after
        /// the semaphore is released.
        /// </summary>
        public async Task ExploreServicesAsync(bool clearBeforeExploring = false, bool exploreCharacteristicsToo = false)
        {
            // The busy key is added before waiting on the semaphore, so a queued exploration
            // already shows as busy.
            AddIsBusy("Exploring Services");

            await _exploreServiceSemaphore.WaitAsync();
            try
            {
                // Clearing happens inside the semaphore, so it never runs during another
                // exploration.
                if (Services.Any() & clearBeforeExploring) await ClearServicesAsync();
                if (!Services.Any())
                {
                    this.Info($"Exploring services", LoggingFlags.ServiceAndCharacteristicsExploration);
                    await NativeExploreServicesAsync();
                    this.Trace($"Explored services, found {Services.Count}", LoggingFlags.ServiceAndCharacteristicsExploration);
                }
            }
            finally
            {
                _exploreServiceSemaphore.Release();
                RemoveIsBusy("Exploring Services");
            }

            if (exploreCharacteristicsToo)
            {
                foreach (var service in Services)
                {
                    await service.ExploreCharacteristicsAsync(false);
                }
            }
        }

        /// <summary>
        /// Explores if needed, then looks for a service with the Id; exploration errors are logged
        /// and reported as false.
        /// </summary>
        public async Task<bool> HasServiceAsync(Guid id)
        {
            try
            {
                await ExploreServicesAsync();
                return Services.Any(service => service.Id == id);
            }
            catch (Exception exc)
            {
                this.Error(exc, LoggingFlags.ServiceAndCharacteristicsExploration);
                return false;
            }
        }

        /// <summary>
        /// SingleOrDefault throws when more than one service matches; that exception is caught like
        /// any other, logged, and null is returned.
        /// </summary>
        public async Task<Service> GetServiceOrDefaultAsync(Func<Service, bool> filter)
        {
            try
            {
                await ExploreServicesAsync();
                return Services.SingleOrDefault(filter);
            }
            catch (Exception exc)
            {
                this.Error(exc, LoggingFlags.ServiceAndCharacteristicsExploration);
                return null;
            }
        }

        public Task<Service> GetServiceOrDefaultAsync(Guid id) => GetServiceOrDefaultAsync(service => service.Id == id);

        /// <summary>
        /// Without a filter a copied list is returned; with one, a deferred Where over the live
        /// Services list, which sees later changes. Errors are logged and rethrown, unlike the
        /// other lookups.
        /// </summary>
        public async Task<IEnumerable<Service>> GetServicesAsync(Func<Service, bool> filter = null)
        {
            try
            {
                await ExploreServicesAsync();
                return filter != null ? Services.Where(filter) : Services.ToList();
            }
            catch (Exception exc)
            {
                this.Error(exc, LoggingFlags.ServiceAndCharacteristicsExploration);
                throw;
            }
        }

        /// <summary>
        /// Returns every instance with the Id, whereas GetServiceOrDefaultAsync(Guid) returns null
        /// when there are several.
        /// </summary>
        public Task<IEnumerable<Service>> GetServicesAsync(Guid id) => GetServicesAsync(service => service.Id == id);

        #endregion

        #region Signal Strenght

        /// <summary>
        /// Unlike the other setters it does not stop when SetValue returns false, so repeated equal
        /// readings still enter the history and count in the average that RssiHelper converts to
        /// SignalStrengthPercent.
        /// </summary>
        public int SignalStrengthDbm { get => GetValue(0); private set { SetValue(value); _rssiHistory.Enqueue(value, 10); SignalStrengthPercent = RssiHelper.RssiToSignalStrengthConverter(_rssiHistory.Average()); RaisePropertyChanged(nameof(SignalStrengthPercent)); } }  // the lower, the stronger

        /// <summary>
        /// Maps the percent to Perfect, Good or Bad against two Configuration thresholds, checked
        /// from the highest down.
        /// </summary>
        public double SignalStrengthPercent { get => GetValue(0.0); private set { if (SetValue(value)) { this.Trace($"SignalStrengthPercent : {value:P}", LoggingFlags.SignalStrength); if (value >= Configuration.Instance.SignalStrengthPerfectGoodThreshold) SignalStrengthEnum = SignalStrength.Perfect; else if (value >= Configuration.Instance.SignalStrengthGoodBadThreshold) SignalStrengthEnum = SignalStrength.Good; else SignalStrengthEnum = SignalStrength.Bad; } } }

        /// <summary>
        /// Perfect until the first percentage is computed.
        /// </summary>
        public SignalStrength SignalStrengthEnum { get => GetValue(SignalStrength.Perfect); private set => SetValue(value); }

        #endregion
    }
}
