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
        LowLatency = 2
    }

    public enum ScanCallbackType
    {
        AllMatches = 1
    }

    public enum ScanFailure
    {
        AlreadyStarted = 1,
        ApplicationRegistrationFailed = 2,
        FeatureUnsupported = 4
    }

    public enum ScanSettingsPhy
    {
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

        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback) => SimulatedRadio.StartScan(callback);

        public void StopScan(ScanCallback callback) => SimulatedRadio.StopScan(callback);
    }

    public class ScanResult : Java.Lang.Object
    {
        internal ScanResult(BluetoothDevice device, ScanRecord scanRecord, int rssi)
        {
            Device = device;
            ScanRecord = scanRecord;
            Rssi = rssi;
        }

        public BluetoothDevice Device { get; }

        public ScanRecord ScanRecord { get; }

        public int Rssi { get; }

        // Every simulated peripheral takes connections.
        public bool IsConnectable => true;
    }

    public class ScanRecord : Java.Lang.Object
    {
        private readonly byte[] _bytes;

        internal ScanRecord(string deviceName, IList<Guid> serviceUuids, IDictionary<int, byte[]> manufacturerData)
        {
            DeviceName = deviceName;
            if (serviceUuids.Any())
            {
                ServiceUuids = serviceUuids.Select(uuid => new ParcelUuid(Java.Util.UUID.FromGuid(uuid))).ToList();
            }

            // AD structures [length, type, payload...]: the flags, then each manufacturer's data after its little-endian company id.
            _bytes = new byte[] { 0x02, 0x01, 0x06 }
                .Concat(manufacturerData.SelectMany(entry => new[] { (byte)(entry.Value.Length + 3), (byte)0xFF, (byte)entry.Key, (byte)(entry.Key >> 8) }.Concat(entry.Value)))
                .ToArray();
        }

        public string DeviceName { get; }

        public IList<ParcelUuid> ServiceUuids { get; }

        // No TX power level field is advertised.
        public int TxPowerLevel => int.MinValue;

        public byte[] GetBytes() => _bytes;
    }
}
