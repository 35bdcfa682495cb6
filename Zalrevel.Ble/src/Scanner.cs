/*
 * Keeps the app's single registry of Bluetooth LE devices on Android and turns platform scan
 * results, adapter state and connection changes into events. Scan results become AdvertisementInfo
 * objects, pass the optional AdvertisementFilter, and are added to or update entries in the
 * Devices collection. That collection's change notifications raise DeviceAppeared and
 * DeviceDisappeared. A one-second timer thread removes idle devices, refreshes connected ones and
 * re-reads adapter values, so the Devices collection is locked wherever it is read or changed.
 * Starting a scan first asks for location permission, then enables the adapter, then starts the
 * platform scan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.OS;
using Android.Runtime;
using Zalrevel.Ble.Abstraction;
using Zalrevel.Ble.Constants;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Models;
using Zalrevel.Ble.ServiceDefinitions;
using Zalrevel.Ble.Specific;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;
using Application = Android.App.Application;

namespace Zalrevel.Ble

{
    public sealed class Scanner : BindableObject, IScanner, ILoggableObject
    {
        #region fields

        private static Scanner _instance;

        /// <summary>
        /// Created on first read through the public parameterless constructor, which chains to the
        /// private one, so both constructor bodies run.
        /// </summary>
        public static Scanner Instance => _instance ??= new Scanner();

        /// <summary>
        /// Every device enters or leaves through this collection, and its CollectionChanged handler
        /// raises the appear and disappear events. Callers lock on the collection itself because
        /// the ticker thread changes it too.
        /// </summary>
        internal ObservableCollection<Device> Devices { get; } = new ObservableCollection<Device>();

        public BluetoothManager BluetoothManager { get; internal set; }
        public BluetoothAdapter BluetoothAdapter { get; internal set; }

        /// <summary>
        /// Elapsed fires every 1000 ms on a thread-pool thread, not the caller's thread, which is
        /// why the device methods lock.
        /// </summary>
        private Timer RefreshTicker { get; } = new(1000);

        #endregion

        #region construction

        /// <summary>
        /// Runs before the public constructor's body. The ticker starts here, before the adapter is
        /// assigned, but its first tick only comes a second later.
        /// </summary>
        private Scanner(bool isInternal = true)
        {
            Known.ReadServiceDefinitionsInAssembly(typeof(Scanner).Assembly);

            RefreshTicker.Elapsed += OnRefreshTickerTick;
            RefreshTicker.Start();

            Devices.CollectionChanged += DevicesOnCollectionChanged;
        }

        /// <summary>
        ///     Default Scanner constructor
        /// </summary>
        public Scanner() : this(true)
        {
            // If the system service is missing or is not a BluetoothManager, the adapter falls
            // back to the platform default adapter.
            BluetoothManager = Application.Context.GetSystemService(Android.Content.Context.BluetoothService) as BluetoothManager;
            BluetoothAdapter = BluetoothManager?.Adapter ?? BluetoothAdapter.DefaultAdapter;

            // Handlers run in the order they were added, so on each tick device housekeeping runs
            // first and the adapter values are read second.
            RefreshTicker.Elapsed += NativeOnRefreshTickerTick;

            // Gives the adapter properties real values at once instead of their defaults until the
            // first tick.
            ReadAdapterValues();
        }

        /// <summary>
        /// Maps collection changes to events: added items raise DeviceAppeared and removed items
        /// raise DeviceDisappeared. A replace carries both lists, so it would raise both.
        /// </summary>
        private void DevicesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var item in e.NewItems)
                {
                    if (item is Device device)
                    {
                        OnDeviceAppeared(device);
                    }
                }
            }

            if (e.OldItems != null)
            {
                foreach (var item in e.OldItems)
                {
                    if (item is Device device)
                    {
                        OnDeviceDisappeared(device);
                    }
                }
            }
        }

        #endregion

        #region running state

        public bool IsRunning
        {
            get => GetValue(false);
            private set
            {
                // Acts only when the stored value really changes. Stopping raises Stopped first,
                // then drops every device that is not connected.
                if (SetValue(value))
                {
                    if (value)
                    {
                        OnScannerStarted();
                        return;
                    }

                    OnScannerStopped();
                    RemoveAllDisconnectedDevices();
                }
            }
        }

        public Task StartScanningForDevicesAsync()
        {
            // A second start returns an already completed task and does not start the platform
            // scan again.
            if (IsRunning)
            {
                this.Warn("Already Running", LoggingFlags.Scanning);
                return Task.FromResult(true);
            }

            this.Trace("Starting", LoggingFlags.Scanning);
            return NativeStartScanningForDevicesAsync();
        }

        public event EventHandler Started;

        private void OnScannerStarted()
        {
            this.Info("Started", LoggingFlags.Scanning);
            Started?.Invoke(this, EventArgs.Empty);
        }

        public Task StopScanningForDevicesAsync()
        {
            if (!IsRunning)
            {
                this.Warn("Already Stopped", LoggingFlags.Scanning);
                return Task.FromResult(true);
            }

            this.Trace("Stopping", LoggingFlags.Scanning);
            return NativeStopScanningForDevicesAsync();
        }

        public event EventHandler Stopped;

        private void OnScannerStopped()
        {
            this.Info("Stopped", LoggingFlags.Scanning);
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region devices

        /// <summary>
        /// An async void method, so callers cannot await it. A connected device is disconnected
        /// before it is removed, and the removal raises DeviceDisappeared.
        /// </summary>
        public async void Clean(Device device)
        {
            if (device == null)
            {
                this.Info("Nothing to clean : device == null", LoggingFlags.Scanning);
                return;
            }

            device.Info("Cleaning", LoggingFlags.Scanning);
            if (device.IsConnected)
            {
                await device.DisconnectAsync();
            }

            // The lock can be entered again on the same thread. When the ticker calls this while
            // holding the lock, a disconnected device is removed at once. A connected one is
            // removed after the await, on whatever thread resumes.
            lock (Devices)
            {
                Devices.Remove(device);
            }
        }

        public void Clean(string deviceId)
            => Clean(GetDeviceOrDefault(deviceId));

        /// <summary>
        /// The device with the highest SignalStrengthPercent wins; returns null when there are no
        /// devices.
        /// </summary>
        public Device GetClosestDeviceOrDefault()
            => GetDevices().OrderByDescending(device => device.SignalStrengthPercent).FirstOrDefault();

        public Device GetDeviceOrDefault(string id)
            => GetDeviceOrDefault(device => device.Id == id);

        public Device GetDeviceOrDefault(Func<Device, bool> filter)
        {
            // Locked, as the ticker thread removes idle devices.
            lock (Devices) return Devices.FirstOrDefault(filter);
        }

        /// <summary>
        /// With a filter, the result is a lazy query over the live collection. Without one, it is a
        /// list copied under the lock.
        /// </summary>
        public IEnumerable<Device> GetDevices(Func<Device, bool> filter = null)
        {
            if (filter != null)
            {
                return Devices.Where(filter);
            }

            lock (Devices) return Devices.ToList();
        }

        #endregion

        #region connection events

        public event EventHandler<Device> DeviceConnected;
        public event EventHandler<Device> DeviceDisconnected;
        public event EventHandler<Device> UnexpectedDisconnection;
        public event EventHandler<ConnectionState> DeviceConnectionStateChanged;

        /// <summary>
        /// The device is the sender. Every state raises the general event; only Disconnected and
        /// Connected also raise their own event after it.
        /// </summary>
        internal void OnDeviceConnectionStateChanged(Device device, ConnectionState connectionState)
        {
            DeviceConnectionStateChanged?.Invoke(device, connectionState);
            if (connectionState == ConnectionState.Disconnected)
            {
                DeviceDisconnected?.Invoke(device, device);
            }
            else if (connectionState == ConnectionState.Connected)
            {
                DeviceConnected?.Invoke(device, device);
            }
        }

        internal void OnUnexpectedDisconnection(Device device)
            => UnexpectedDisconnection?.Invoke(device, device);

        public event EventHandler<BluetoothStatus> BluetoothError;

        /// <summary>
        /// Success is ignored. Other statuses are logged against the device when one is given,
        /// otherwise through the global Logger, and the event's sender may be null.
        /// </summary>
        internal void OnBluetoothError(BluetoothStatus status, Device device = null)
        {
            if (status == BluetoothStatus.Success)
            {
                return;
            }

            if (device != null)
            {
                device.Error($"A Bluetooth error occured : {status} (Code: {(int)status})", LoggingFlags.Connection);
            }
            else
            {
                Logger.Error($"A Bluetooth error occured : {status} (Code: {(int)status})", LoggingFlags.Connection);
            }

            BluetoothError?.Invoke(device, status);
        }

        #endregion

        #region appearance events

        public event EventHandler<Device> DeviceAppeared;
        public event EventHandler<Device> DeviceDisappeared;

        private void OnDeviceAppeared(Device device)
        {
            device.Info(device.ConnectionState != ConnectionState.Disconnected ? $"Appeared ({device.ConnectionState})" : "Appeared", LoggingFlags.Scanning);
            DeviceAppeared?.Invoke(device, device);
        }

        private void OnDeviceDisappeared(Device device)
        {
            device.Info("Disappeared", LoggingFlags.Scanning);
            DeviceDisappeared?.Invoke(device, device);
        }

        /// <summary>
        /// Returns at once if the device is already known. Otherwise it completes with the first
        /// appearing device whose Id matches, and the handler detaches itself when it matches.
        /// </summary>
        public Task<Device> WaitForDeviceToAppearAsync(string deviceId, int timeout = -1)
        {
            var existing = GetDeviceOrDefault(deviceId);
            if (existing != null)
            {
                return Task.FromResult(existing);
            }

            this.Trace($"Waiting for {deviceId} to appear, timeout = {timeout}", LoggingFlags.Scanning);
            var tcs = new TaskCompletionSource<Device>();

            void OnAppeared(object sender, Device device)
            {
                if (device.Id == deviceId)
                {
                    DeviceAppeared -= OnAppeared;
                    tcs.TrySetResult(device);
                }
            }

            DeviceAppeared += OnAppeared;
            // A timeout of -1 means wait with no limit. Any other value is in milliseconds; a wait
            // that times out removes the handler too.
            var task = timeout == -1 ? tcs.Task : tcs.Task.WithTimeoutInMs(timeout);
            // The continuation runs whether the task succeeds or times out, so the handler is
            // always removed. For example, timeout 5000 ends the wait after five seconds if no
            // match appears.
            task.ContinueWith(_ => DeviceAppeared -= OnAppeared);
            return task;
        }

        /// <summary>
        /// Same flow as the Id overload, but any device for which the predicate returns true
        /// completes the wait.
        /// </summary>
        public Task<Device> WaitForDeviceToAppearAsync(Func<Device, bool> filter, int timeout = -1)
        {
            var existing = GetDeviceOrDefault(filter);
            if (existing != null)
            {
                return Task.FromResult(existing);
            }

            this.Trace($"Waiting for Device to appear, timeout = {timeout} (Custom filter)", LoggingFlags.Scanning);
            var tcs = new TaskCompletionSource<Device>();

            void OnAppeared(object sender, Device device)
            {
                if (filter(device))
                {
                    DeviceAppeared -= OnAppeared;
                    tcs.TrySetResult(device);
                }
            }

            DeviceAppeared += OnAppeared;
            var task = timeout == -1 ? tcs.Task : tcs.Task.WithTimeoutInMs(timeout);
            task.ContinueWith(_ => DeviceAppeared -= OnAppeared);
            return task;
        }

        #endregion

        #region tickers

        /// <summary>
        /// Idle devices are cleaned before connected ones get a fresh LastSeen, so a connected
        /// device's timestamp is never older than about one tick when it is checked.
        /// </summary>
        private void OnRefreshTickerTick(object sender, ElapsedEventArgs e)
        {
            CleanIdleDevices();
            RefreshConnectedDevices();
        }

        /// <summary>
        ///     Read adapter values every tick : Event to each specific platform
        /// </summary>
        private void NativeOnRefreshTickerTick(object sender, ElapsedEventArgs e)
            => ReadAdapterValues();

        /// <summary>
        /// A device is dropped when it has not been seen for longer than the configured timeout.
        /// With 5000 ms, a device last seen 6 s ago is cleaned and one seen 4 s ago stays. The list
        /// is copied first because Clean changes the collection.
        /// </summary>
        private void CleanIdleDevices()
        {
            lock (Devices)
            {
                var idleDevices = Devices.Where(device => DateTime.UtcNow - device.LastSeen > TimeSpan.FromMilliseconds(Configuration.Instance.IdleTimeoutInMilliseconds)).ToList();
                foreach (var device in idleDevices)
                {
                    Clean(device);
                }
            }
        }

        /// <summary>
        /// Connected and connecting devices stop advertising, so stamping LastSeen here keeps them
        /// from being idle-cleaned while the timeout is longer than the tick interval.
        /// </summary>
        private void RefreshConnectedDevices()
        {
            lock (Devices)
            {
                var connectedDevices = Devices.Where(device => device.IsConnected || device.IsConnecting).ToList();
                foreach (var device in connectedDevices)
                {
                    device.TriggerRssiUpdate();
                    device.LastSeen = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Called when scanning stops; connected devices stay in the registry.
        /// </summary>
        private void RemoveAllDisconnectedDevices()
        {
            lock (Devices)
            {
                var disconnectedDevices = Devices.Where(device => device.IsDisconnected).ToList();
                foreach (var device in disconnectedDevices)
                {
                    Clean(device);
                }
            }
        }

        #endregion

        #region advertisement

        /// <summary>
        /// Raised for every non-null advertisement before AdvertisementFilter is applied, so
        /// subscribers also see advertisements the filter rejects.
        /// </summary>
        public event EventHandler<AdvertisementInfo> AdvertisementInfoReceived;

        /// <summary>
        /// When null, every advertisement is accepted as a device.
        /// </summary>
        public Func<AdvertisementInfo, bool> AdvertisementFilter { get; set; }

        /// <summary>
        /// Limits devices to allowed Zalrevel device types, or also lets through devices in DFU
        /// mode that advertise no manufacturer.
        /// </summary>
        public void SetZalrevelAdvertisementFilter(IEnumerable<ZalrevelDeviceType> allowedDeviceTypes, bool showDfuTarg = false)
        {
            // && binds tighter than ||. A device passes if it is (a Zalrevel device of an allowed
            // type) or (showDfuTarg is set, it has no manufacturer and it advertises a legacy or
            // secure DFU service).
            AdvertisementFilter = advertisementInfo =>
                advertisementInfo.Manufacturer == ManufacturerIdConstants.Zalrevel_Medical_AS && allowedDeviceTypes.HasFlag(advertisementInfo.DeviceType)
                || showDfuTarg
                && advertisementInfo.Manufacturer == ManufacturerIdConstants.None
                && advertisementInfo.ServicesGuids.Any(g => g == LegacyDfuServiceDefinition.Id || g == SecureDfuServiceDefinition.Id);
        }

        public void SetZalrevelAdvertisementFilter(bool showDfuTarg = false)
        {
            // Same as the other overload, but any Zalrevel manufacturer passes without a
            // device-type check.
            AdvertisementFilter = advertisementInfo =>
                advertisementInfo.Manufacturer == ManufacturerIdConstants.Zalrevel_Medical_AS
                || showDfuTarg
                && advertisementInfo.Manufacturer == ManufacturerIdConstants.None
                && advertisementInfo.ServicesGuids.Any(g => g == LegacyDfuServiceDefinition.Id || g == SecureDfuServiceDefinition.Id);
        }

        /// <summary>
        /// Turns one advertisement into a registry entry: raise the raw event, apply the filter,
        /// then create or update the device keyed by its Bluetooth address.
        /// </summary>
        private void OnAdvertisementInfoReceived(AdvertisementInfo advertisementInfo)
        {
            if (advertisementInfo == null)
            {
                return;
            }

            AdvertisementInfoReceived?.Invoke(this, advertisementInfo);

            // A null filter gives null, which is not false, so the advertisement passes.
            if (AdvertisementFilter?.Invoke(advertisementInfo) == false)
            {
                return;
            }

            this.Trace($"{advertisementInfo}", LoggingFlags.Advertisement);

            var device = GetDeviceOrDefault(advertisementInfo.BluetoothAddress);
            if (device == null)
            {
                device = new Device(advertisementInfo);
            }
            else
            {
                // A known device only gets its advertisement replaced, so no appear event is
                // raised for it again.
                device.AdvertisementInfo = advertisementInfo;
            }

            lock (Devices)
            {
                // The check under the lock stops a device from being added twice if another thread
                // added it after the lookup above.
                if (!Devices.Contains(device))
                {
                    Devices.Add(device);
                }
            }
        }

        #endregion

        #region read adapter

        private void ReadAdapterValues()
        {
            // Runs on every tick. Each setter only reacts when its value changes, so steady
            // adapter values produce no logs or side effects.
            BluetoothAdapterState = BluetoothAdapter.State;
            BluetoothAdapterIsDiscovering = BluetoothAdapter.IsDiscovering;
            BluetoothAdapterIsEnabled = BluetoothAdapter.IsEnabled;
            BluetoothAdapterScanMode = BluetoothAdapter.ScanMode;
        }


        public Android.Bluetooth.ScanMode BluetoothAdapterScanMode
        {
            get => GetValue(Android.Bluetooth.ScanMode.None);

            internal set
            {
                if (SetValue(value))
                {
                    this.Info($"Android.Bluetooth.ScanMode = {value}", LoggingFlags.Scanning);
                }
            }
        }

        public bool BluetoothAdapterIsEnabled
        {
            get => GetValue(false);
            internal set
            {
                if (SetValue(value))
                {
                    // Disabling the adapter stops the platform scan and empties the registry,
                    // which raises DeviceDisappeared for every device. IsRunning is left
                    // unchanged.
                    if (!value)
                    {
                        this.Warn($"Android.Bluetooth.IsEnabled = {false}, removing devices if any", LoggingFlags.Scanning);

                        // Android matches a stop to a start by the callback object, so the same
                        // shared callback instance must be passed here.
                        BluetoothAdapter.BluetoothLeScanner?.StopScan(ScanCallbackImplementation.Instance);
                        lock (Devices)
                        {
                            foreach (var device in Devices.ToArray())
                            {
                                // Iterates over an array copy because removing items from the
                                // collection while enumerating it directly would throw.
                                Devices.Remove(device);
                            }
                        }
                    }
                    else if (IsRunning)
                    {
                        this.Warn($"Android.Bluetooth.IsEnabled = {true}, restarting scan", LoggingFlags.Scanning);
                        // The adapter came back while a scan was meant to be running, so the scan
                        // restarts without being awaited.
                        NativeStartScanningForDevicesAsync().FireAndForgetSafeAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once when the adapter already has the wanted state. Otherwise it waits on the
        /// named property through the base class, for up to timeout milliseconds.
        /// </summary>
        public async Task WaitForBluetoothAdapterIsEnabled(bool isEnabled, int timeout = -1)
        {
            if (BluetoothAdapterIsEnabled != isEnabled)
            {
                await WaitForPropertyToBeOfValue(nameof(BluetoothAdapterIsEnabled), isEnabled, timeout, LoggingFlags.Scanning);
            }
        }

        public bool BluetoothAdapterIsDiscovering
        {
            get => GetValue(false);
            internal set
            {
                if (SetValue(value))
                {
                    this.Info($"Android.Bluetooth.IsDiscovering = {value}", LoggingFlags.Scanning);
                }
            }
        }

        public State BluetoothAdapterState
        {
            get => GetValue(State.Off);
            internal set
            {
                if (SetValue(value))
                {
                    this.Warn($"Android.Bluetooth.State = {value}", LoggingFlags.Scanning);
                }
            }
        }

        /// <summary>
        /// Same pattern as the enabled wait, applied to the adapter state.
        /// </summary>
        public async Task WaitForBluetoothAdapterState(State state, int timeout = -1)
        {
            if (BluetoothAdapterState != state)
            {
                await WaitForPropertyToBeOfValue(nameof(BluetoothAdapterState), state, timeout, LoggingFlags.Scanning);
            }
        }


        #endregion


        #region permissions

        public bool IsLocationPermissionGiven
        {
            get => GetValue(false);
            internal set
            {
                if (SetValue(value))
                {
                    this.Info($"{nameof(IsLocationPermissionGiven)} = {value}", LoggingFlags.Scanning);
                }
            }
        }

        /// <summary>
        /// Without a registered platform action, the stored permission value stays as it was and
        /// only the warning can follow.
        /// </summary>
        public async Task RequestLocationPermissionAsync()
        {
            if (Platform.Permissions.RequestLocationPermissionAction != null)
            {
                IsLocationPermissionGiven = await Platform.Permissions.RequestLocationPermissionAction();
            }

            if (!IsLocationPermissionGiven)
            {
                this.Warn($"LocationPermission was not given", LoggingFlags.Scanning);
            }
        }

        public async Task EnableBluetoothAdapterAsync()
        {
            // Refreshes the value first because the cached one can be up to a tick old.
            BluetoothAdapterIsEnabled = BluetoothAdapter.IsEnabled;
            if (!BluetoothAdapterIsEnabled)
            {
                this.Warn("Enabling bluetooth adapter", LoggingFlags.Scanning);
                BluetoothAdapter.Enable();
                // Waits up to 30 seconds for the ticker to see the adapter turn on.
                await WaitForBluetoothAdapterIsEnabled(true, 30000);
            }
        }

        #endregion

        #region scan

        /// <summary>
        /// Permission and adapter enabling must finish before the scan starts, or the platform
        /// gives no results.
        /// </summary>
        private async Task NativeStartScanningForDevicesAsync()
        {
            await RequestLocationPermissionAsync();
            await EnableBluetoothAdapterAsync();

            // Finally scan
            using var scanSettingsBuilder = new ScanSettings.Builder();
            var scanSettings = scanSettingsBuilder
                .SetScanMode(Configuration.Instance.ScanMode)
                ?.Build();

            // Results and failures arrive through the shared callback, which calls OnScanResult
            // and OnScanFailed. IsRunning is set right after this call, and a later failure can
            // set it back to false.
            BluetoothAdapter.BluetoothLeScanner?.StartScan(Configuration.Instance.ScanFilters, scanSettings, ScanCallbackImplementation.Instance);
            IsRunning = true;
        }

        private Task NativeStopScanningForDevicesAsync()
        {
            // Uses the same callback instance that started the scan, then marks the scanner
            // stopped, which removes disconnected devices.
            BluetoothAdapter.BluetoothLeScanner?.StopScan(ScanCallbackImplementation.Instance);
            IsRunning = false;
            return Task.FromResult(0);
        }

        internal void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
            // Null results are ignored; every other result becomes an AdvertisementInfo and takes
            // the normal advertisement path.
            if (result == null)
            {
                return;
            }

            var advertisementInfo = new AdvertisementInfo(result);
            OnAdvertisementInfoReceived(advertisementInfo);
        }

        #endregion

        #region callbacks

        internal void OnScanFailed([GeneratedEnum] ScanFailure errorCode)
        {
            switch (errorCode)
            {
                // The platform says a scan is already active, so the scanner is marked as running
                // instead of failed.
                case ScanFailure.AlreadyStarted:
                    IsRunning = true;
                    this.Info($"Scan already started : {errorCode}", LoggingFlags.Scanning);
                    break;

                case ScanFailure.ApplicationRegistrationFailed:
                    // Every other failure marks the scanner stopped, which also drops disconnected
                    // devices.
                    IsRunning = false;
                    this.Error($"Application registration failed : {errorCode}", LoggingFlags.Scanning);
                    break;

                case ScanFailure.FeatureUnsupported:
                    IsRunning = false;
                    this.Error($"Feature is not supported : {errorCode}", LoggingFlags.Scanning);
                    break;
                default:
                    IsRunning = false;
                    this.Error($"An error occured : {errorCode}", LoggingFlags.Scanning);
                    break;
            }
        }

        #endregion

        #region helpers

        /// <summary>
        ///     Get a device or default
        /// </summary>
        public Device GetDeviceOrDefault(BluetoothDevice nativeObject)
            => GetDeviceOrDefault(device => nativeObject is not null && nativeObject.Address == device.Id);

        #endregion
    }
}
