/*
 * Drives the device's Android BluetoothGatt connection. NativeConnectAsync, NativeDisconnectAsync
 * and NativeExploreServicesAsync each start a platform call and return a task held in a
 * TaskCompletionSource that the GATT callback methods complete later. OnConnectionStateChange
 * completes or fails the connection and disconnection sources and, on Disconnected, closes the
 * GATT and hands over to OnDisconnected. OnServicesDiscovered merges the discovered services into
 * the shared Services list.
 */
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Zalrevel.Ble.Constants;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Specific;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Application = Android.App.Application;

namespace Zalrevel.Ble
{
    public partial class Device
    {
        /// <summary>
        /// Taken from the advertisement's scan result when the device is created.
        /// </summary>
        public BluetoothDevice BluetoothDevice { get; private set; }
        /// <summary>
        /// Replaced by each native connection and set to null once closed after a disconnection.
        /// </summary>
        public BluetoothGatt BluetoothGatt { get; private set; }
        /// <summary>
        /// Native GATT profile state, logged with its previous value when it changes.
        /// </summary>
        public ProfileState ProfileState { get => GetValue(ProfileState.Disconnected); set { var oldValue = ProfileState; if (SetValue(value)) this.Info($"ProfileState {oldValue} => {value}", LoggingFlags.Connection); } }

        /// <summary>
        /// Takes the BluetoothDevice from the advertisement's scan result and seeds CachedName from
        /// its name, which may be null.
        /// </summary>
        public Device(AdvertisementInfo advertisementInfo) : this(advertisementInfo, isNative: true)
        {
            BluetoothDevice = AdvertisementInfo.ScanResult.Device;
            CachedName = BluetoothDevice?.Name;
        }

        /// <summary>
        /// The reading arrives through OnReadRemoteRssi; with no GATT nothing is requested.
        /// </summary>
        internal void TriggerRssiUpdate() => BluetoothGatt?.ReadRemoteRssi();

        #region Connection

        /// <summary>
        /// One per Device, so each device's pending native connection is its own.
        /// </summary>
        private TaskCompletionSource<bool> NativeConnectionTcs { get; set; }
        /// <summary>
        /// Callers arriving while a connection is pending share its task. Before connecting, a GATT
        /// the system still reports as connected is reopened with a dummy callback and closed, and
        /// a fresh advertisement is awaited for up to PreConnectionPingTimeout, a TimeoutException
        /// being ignored. The result waits up to 60000 ms for OnConnectionStateChange.
        /// </summary>
        protected async Task<bool> NativeConnectAsync()
        {
            if (NativeConnectionTcs == null || NativeConnectionTcs.Task.IsDone())
            {
                NativeConnectionTcs = new TaskCompletionSource<bool>();

                ProfileState = Scanner.Instance.BluetoothManager.GetConnectionState(BluetoothDevice, ProfileType.Gatt);

                //if the BluetoothGatt is stuck into connecting but hasn't been closed properly, we don't want to reconnect on it
                if (ProfileState == ProfileState.Connected)
                {
                    this.Warn("Oh oh, BluetoothGatt hasn't been closed properly, fixing now");

                    var oldGatt = BluetoothDevice.ConnectGatt(Application.Context, Configuration.Instance.UseAutoConnect, DummyBluetoothGattCallbackImplementation.Instance, BluetoothTransports.Le);
                    oldGatt?.Disconnect();
                    oldGatt?.Close();
                }

                try { await WaitForNewAdvertisementInfoAsync(Configuration.Instance.PreConnectionPingTimeout); }
                catch (TimeoutException) { }
                BluetoothGatt = BluetoothDevice.ConnectGatt(Application.Context, Configuration.Instance.UseAutoConnect, BluetoothGattCallbackImplementation.Instance, BluetoothTransports.Le);
            }

            return await NativeConnectionTcs.Task.WithTimeoutInMs(60000);
        }

        private TaskCompletionSource<bool> NativeDisconnectionTcs { get; set; }
        /// <summary>
        /// One per Device like the connection source.
        /// </summary>
        protected async Task<bool> NativeDisconnectAsync()
        {
            if (NativeDisconnectionTcs == null || NativeDisconnectionTcs.Task.IsDone())
            {
                NativeDisconnectionTcs = new TaskCompletionSource<bool>();

                // Services are cleared before the disconnect request, so the next connection
                // explores afresh.
                await ClearServicesAsync();

                //Calling Close() when already connected will generate a console error, so we call Disconnect() and then Close() within its BluetoothGattCallback
                BluetoothGatt?.Disconnect();
            }

            // Waits up to 30000 ms for OnConnectionStateChange to report Disconnected or a
            // failure.
            return await NativeDisconnectionTcs.Task.WithTimeoutInMs(30000);
        }
        #endregion

        #region Services & Characteristics Exploration

        private TaskCompletionSource ServicesExplorationTcs { get; set; }
        /// <summary>
        /// Starts discovery only when none is pending and waits up to 60000 ms for
        /// OnServicesDiscovered to complete the source.
        /// </summary>
        protected Task NativeExploreServicesAsync()
        {
            if (ServicesExplorationTcs == null || ServicesExplorationTcs.Task.IsDone())
            {
                ServicesExplorationTcs = new TaskCompletionSource();
                BluetoothGatt.DiscoverServices(); //When a BluetoothGatt.discoverServices() call finishes (asynchronously), it triggers onServicesDiscovered() on BluetoothGattCallback (in the service)
            }
            return ServicesExplorationTcs.Task.WithTimeoutInMs(60000);
        }

        /// <summary>
        /// Updates Services from the GATT list, matching existing entries by UUID and InstanceId so
        /// two services with the same UUID stay distinct, and wrapping new ones in Service objects
        /// before completing the exploration source.
        /// </summary>
        internal void OnServicesDiscovered()
        {
            var services = BluetoothGatt.Services;
            Services.UpdateFrom(services, AreRepresentingTheSameObject, nativeService =>
            {
                var service = new Service(this, nativeService);
                service.Trace("Discovered", LoggingFlags.ServiceAndCharacteristicsExploration);
                return service;
            });
            bool AreRepresentingTheSameObject(BluetoothGattService native, Service shared) => native != null
                                                                                             && shared.BluetoothGattService.Uuid.Equals(native.Uuid)
                                                                                             && shared.BluetoothGattService.InstanceId == native.InstanceId;
            ServicesExplorationTcs?.TrySetCompleted();
        }
        #endregion

        #region Callbacks from native

        /// <summary>
        /// A non-success status fails both pending sources; success completes the connection or
        /// disconnection source that matches the new state. Any Disconnected state then closes and
        /// drops the GATT before OnDisconnected, so the next connection creates a new one.
        /// </summary>
        internal void OnConnectionStateChange(ProfileState newState, GattStatus gattStatus)
        {
            ProfileState = newState;

            if (gattStatus != GattStatus.Success)
            {
                NativeConnectionTcs?.TrySetException(new Exception($"{gattStatus} ({(int)gattStatus})"));
                NativeDisconnectionTcs?.TrySetException(new Exception($"{gattStatus} ({(int)gattStatus})"));
            }
            else
            {
                if (ProfileState == ProfileState.Connected) NativeConnectionTcs?.TrySetResult(true);
                if (ProfileState == ProfileState.Disconnected) NativeDisconnectionTcs?.TrySetResult(true);
            }

            if (ProfileState == ProfileState.Disconnected)
            {
                BluetoothGatt?.Close();
                BluetoothGatt = null;
                OnDisconnected(gattStatus.ToBluetoothStatus());
            }
        }

        /// <summary>
        /// Feeds the reading requested by TriggerRssiUpdate into the signal strength history.
        /// </summary>
        internal void OnReadRemoteRssi(in int rssi)
        {
            SignalStrengthDbm = rssi;
        }

        internal void OnReliableWriteCompleted()
        {

        }
        internal void OnPhyUpdate(ScanSettingsPhy txPhy, ScanSettingsPhy rxPhy)
        {

        }

        internal void OnPhyRead(ScanSettingsPhy txPhy, ScanSettingsPhy rxPhy)
        {

        }

        internal void OnMtuChanged(in int mtu)
        {

        }
        private void NativeOnUnexpectedDisconnection()
        {
            // The lost link's services are cleared, so the next connection explores and listens
            // again, as after a requested disconnection.
            ClearServicesAsync().FireAndForgetSafeAsync();
        }

        #endregion

        /// <summary>
        /// Finds the shared service wrapping a native one with the same UUID and InstanceId, or
        /// null for null input; more than one match throws.
        /// </summary>
        public Service GetServiceOrDefault(BluetoothGattService native) => Services.SingleOrDefault(shared => native != null && shared.BluetoothGattService.Uuid.Equals(native.Uuid) && shared.BluetoothGattService.InstanceId == native.InstanceId);
    }
}
