using Android.Bluetooth;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Specific
{
    /// <summary>
    /// For a GATT opened only to be disconnected and closed: it only logs.
    /// </summary>
    public class DummyBluetoothGattCallbackImplementation : BluetoothGattCallback, ILoggableObject
    {
        public static DummyBluetoothGattCallbackImplementation Instance { get; } = new DummyBluetoothGattCallbackImplementation();

        private DummyBluetoothGattCallbackImplementation()
        {
        }

        public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
            => this.Info($"{gatt?.Device?.Address} : {newState} ({status})", LoggingFlags.BluetoothNative);
    }
}
