/*
 * Holds the Bluetooth SIG base UUID suffix and the standard Client Characteristic Configuration
 * Descriptor UUID (0x2902), which is written to enable notifications.
 */
namespace Zalrevel.Ble.Constants
{
    public static class BluetoothSigConstants
    {
        public const string StandardGuidExtension = "-0000-1000-8000-00805f9b34fb";
        
        // ReSharper disable once InconsistentNaming
        public const string NotificationDescriptorId = "00002902-0000-1000-8000-00805f9b34fb"; //https://developer.android.com/reference/android/bluetooth/BluetoothGattDescriptor
    }
}
