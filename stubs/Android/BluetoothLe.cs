// Stand-in for Mono.Android (Android.Bluetooth.LE): the LE scanner, scan settings and results with raw scan records.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Runtime;

namespace Android.Bluetooth.LE
{
    public enum ScanMode
    {
        Opportunistic = -1,
        LowPower = 0,
        Balanced = 1,
        LowLatency = 2
    }

    public enum ScanCallbackType
    {
        AllMatches = 1,
        FirstMatch = 2,
        MatchLost = 4
    }

    public enum ScanFailure
    {
        AlreadyStarted = 1,
        ApplicationRegistrationFailed = 2,
        InternalError = 3,
        FeatureUnsupported = 4,
        OutOfHardwareResources = 5,
        ScanningTooFrequently = 6
    }

    public enum ScanSettingsPhy
    {
        Le1m = 1,
        LeCoded = 3,
        AllSupported = 255
    }

    public class ScanFilter : Java.Lang.Object
    {
    }

    public class ScanSettings : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            // The simulated radio reports at one rate whatever the mode.
            public Builder SetScanMode(ScanMode scanMode) => this;

            public ScanSettings Build() => new ScanSettings();
        }
    }

    public abstract class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
        {
        }

        public virtual void OnBatchScanResults(IList<ScanResult> results)
        {
        }

        public virtual void OnScanFailed([GeneratedEnum] ScanFailure errorCode)
        {
        }
    }

    /// <summary>Reports every simulated peripheral in range, again and again, while a scan runs.</summary>
    public sealed class BluetoothLeScanner : Java.Lang.Object
    {
        internal BluetoothLeScanner()
        {
        }

        public void StartScan(ScanCallback callback) => SimulatedRadio.StartScan(callback);

        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback) => SimulatedRadio.StartScan(callback);

        public void StopScan(ScanCallback callback) => SimulatedRadio.StopScan(callback);
    }

    public class ScanResult : Java.Lang.Object
    {
        internal ScanResult(BluetoothDevice device, ScanRecord scanRecord, int rssi, bool isConnectable)
        {
            Device = device;
            ScanRecord = scanRecord;
            Rssi = rssi;
            IsConnectable = isConnectable;
        }

        public BluetoothDevice Device { get; }

        public ScanRecord ScanRecord { get; }

        public int Rssi { get; }

        public bool IsConnectable { get; }
    }

    public class ScanRecord : Java.Lang.Object
    {
        private readonly byte[] _bytes;
        private readonly IDictionary<int, byte[]> _manufacturerData;

        internal ScanRecord(string deviceName, IList<Guid> serviceUuids, IDictionary<int, byte[]> manufacturerData)
        {
            DeviceName = deviceName;
            _manufacturerData = manufacturerData;
            if (serviceUuids.Any())
            {
                ServiceUuids = serviceUuids.Select(uuid => new ParcelUuid(Java.Util.UUID.FromGuid(uuid))).ToList();
            }

            // Advertising AD structures: [length, type, payload...].
            var bytes = new List<byte>();
            void Add(byte type, IEnumerable<byte> payload)
            {
                var data = payload.ToArray();
                bytes.Add((byte)(data.Length + 1));
                bytes.Add(type);
                bytes.AddRange(data);
            }

            Add(0x01, new byte[] { 0x06 });
            var shortUuids = serviceUuids.Where(IsSigUuid).ToList();
            if (shortUuids.Any())
            {
                Add(0x03, shortUuids.SelectMany(uuid => BigEndian(uuid).Skip(2).Take(2).Reverse()));
            }

            var longUuids = serviceUuids.Where(uuid => !IsSigUuid(uuid)).ToList();
            if (longUuids.Any())
            {
                Add(0x07, longUuids.SelectMany(uuid => BigEndian(uuid).Reverse()));
            }

            if (!string.IsNullOrEmpty(deviceName))
            {
                Add(0x09, System.Text.Encoding.UTF8.GetBytes(deviceName));
            }

            foreach (var entry in manufacturerData)
            {
                Add(0xFF, new[] { (byte)entry.Key, (byte)(entry.Key >> 8) }.Concat(entry.Value ?? new byte[0]));
            }

            _bytes = bytes.ToArray();
        }

        public string DeviceName { get; }

        public IList<ParcelUuid> ServiceUuids { get; }

        // No TX power level field is advertised.
        public int TxPowerLevel => int.MinValue;

        public byte[] GetBytes() => _bytes;

        public byte[] GetManufacturerSpecificData(int manufacturerId)
            => _manufacturerData.TryGetValue(manufacturerId, out var data) ? data : null;

        private static byte[] BigEndian(Guid uuid)
        {
            var hex = uuid.ToString("N");
            return Enumerable.Range(0, 16).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        // 0000xxxx-0000-1000-8000-00805f9b34fb: a 16-bit Bluetooth SIG UUID.
        private static bool IsSigUuid(Guid uuid)
        {
            var text = uuid.ToString("D");
            return text.StartsWith("0000") && text.EndsWith("-0000-1000-8000-00805f9b34fb");
        }
    }
}
