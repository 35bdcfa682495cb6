using System;
using Android.Bluetooth;
using Zalrevel.Ble.Constants.Enums;

namespace Zalrevel.Ble.Specific
{
    public static class AndroidExtensions
    {
        public static Guid ToGuid(this Java.Util.UUID uuid) => Guid.Parse(uuid.ToString());

        /// <summary>
        /// BluetoothStatus carries the GATT status codes, so the value passes through.
        /// </summary>
        public static BluetoothStatus ToBluetoothStatus(this GattStatus status) => (BluetoothStatus)(int)status;
    }
}
