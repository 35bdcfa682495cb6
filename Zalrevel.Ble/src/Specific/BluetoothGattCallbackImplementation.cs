/*
 * Android reports the GATT events of every connection to a callback object, and this one routes
 * each event into the library's model. It looks up the Device that the Scanner holds for
 * gatt.Device. For characteristic and descriptor events it goes on to the Service and then the
 * Characteristic that match the native objects. If any lookup comes back null, the event is
 * dropped. Callbacks that carry a status hand it to the device's OnBluetoothError before
 * forwarding the event.
 */
using Android.Bluetooth;
using Android.Bluetooth.LE;

namespace Zalrevel.Ble.Specific
{
    /// <summary>
    /// Shared by every connection: each callback goes to the Device of the gatt's address, and to
    /// its Characteristic when it is about one. A failing status is reported as a Bluetooth error.
    /// </summary>
    public class BluetoothGattCallbackImplementation : BluetoothGattCallback
    {
        public static BluetoothGattCallbackImplementation Instance { get; } = new BluetoothGattCallbackImplementation();

        /// <summary>
        /// A private constructor keeps Instance the only object of this class.
        /// </summary>
        private BluetoothGattCallbackImplementation()
        {
        }

        /// <summary>
        /// Callbacks without a status, such as OnCharacteristicChanged, use the default Success.
        /// </summary>
        private static Device GetDevice(BluetoothGatt gatt, GattStatus status = GattStatus.Success)
        {
            var device = Scanner.Instance.GetDeviceOrDefault(gatt.Device);
            // The status is reported before the caller forwards the event itself.
            device?.OnBluetoothError(status.ToBluetoothStatus());
            return device;
        }

        /// <summary>
        /// The characteristic's own Service is used to find the library Service, then the
        /// Characteristic within it.
        /// </summary>
        private static Characteristic GetCharacteristic(BluetoothGatt gatt, BluetoothGattCharacteristic native, GattStatus status = GattStatus.Success)
            => GetDevice(gatt, status)?.GetServiceOrDefault(native.Service)?.GetCharacteristicOrDefault(native);

        /// <summary>
        /// This skips GetDevice, so the status goes to the Device together with the new state
        /// instead of through OnBluetoothError.
        /// </summary>
        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
            => Scanner.Instance.GetDeviceOrDefault(gatt.Device)?.OnConnectionStateChange(newState, status);

        public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
            => GetDevice(gatt, status)?.OnServicesDiscovered();

        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
            => GetCharacteristic(gatt, characteristic, status)?.OnCharacteristicRead(characteristic, status);

        public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
            => GetCharacteristic(gatt, characteristic, status)?.OnCharacteristicWrite(characteristic, status);

        /// <summary>
        /// A notification has no status, so Success is passed to OnBluetoothError.
        /// </summary>
        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
            => GetCharacteristic(gatt, characteristic)?.OnCharacteristicChanged(characteristic);

        /// <summary>
        /// A descriptor event is resolved through descriptor.Characteristic, so it lands on the
        /// Characteristic that owns the descriptor.
        /// </summary>
        public override void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
            => GetCharacteristic(gatt, descriptor.Characteristic, status)?.OnDescriptorRead(descriptor);

        public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
            => GetCharacteristic(gatt, descriptor.Characteristic, status)?.OnDescriptorWrite(descriptor);

        /// <summary>
        /// The RSSI is forwarded even after a failing status has been reported.
        /// </summary>
        public override void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status)
            => GetDevice(gatt, status)?.OnReadRemoteRssi(rssi);

        public override void OnReliableWriteCompleted(BluetoothGatt gatt, GattStatus status)
            => GetDevice(gatt, status)?.OnReliableWriteCompleted();

        public override void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
            => GetDevice(gatt, status)?.OnMtuChanged(mtu);

        /// <summary>
        /// Android types both PHY values as ScanSettingsPhy here.
        /// </summary>
        public override void OnPhyUpdate(BluetoothGatt gatt, ScanSettingsPhy txPhy, ScanSettingsPhy rxPhy, GattStatus status)
            => GetDevice(gatt, status)?.OnPhyUpdate(txPhy, rxPhy);

        public override void OnPhyRead(BluetoothGatt gatt, ScanSettingsPhy txPhy, ScanSettingsPhy rxPhy, GattStatus status)
            => GetDevice(gatt, status)?.OnPhyRead(txPhy, rxPhy);
    }
}
