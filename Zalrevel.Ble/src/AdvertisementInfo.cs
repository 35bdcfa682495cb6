/*
 * Builds a bindable snapshot of one Android BLE scan result. The constructor copies address, RSSI,
 * name, transmit power, service UUIDs and connectability from the ScanResult, and splits the raw
 * scan record bytes into length-prefixed parts. Manufacturer-specific parts are grouped by company
 * id, and the single resulting blob drives a chain of property setters: ManufacturerData derives
 * ManufacturerId, which derives Manufacturer, and DeviceTypeId derives DeviceType. The
 * constructor's order matters because the parser and the manufacturer lookup read ScanResult,
 * ScanRecordParts and BluetoothAddress, which must already be set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Bluetooth.LE;
using Android.OS;
using Zalrevel.Ble.Abstraction;
using Zalrevel.Ble.Constants;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Models;
using Zalrevel.Ble.Specific;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;
using Build = Android.OS.Build;

namespace Zalrevel.Ble
{
    public class AdvertisementInfo : BindableObject, IAdvertisementInfo
    {
        public ZalrevelDeviceType DeviceType
        {
            get => GetValue(ZalrevelDeviceType.Unknown);
            protected set => SetValue(value);

        }

        public byte DeviceTypeId
        {
            get => GetValue(default(byte));
            protected set
            {
                // DeviceType is recomputed only when SetValue returns true; an id absent from
                // ZalrevelBleDeviceTypeIdMap resolves to Unknown instead of throwing.
                if (SetValue(value))
                    DeviceType = (ZalrevelDeviceType) (ZalrevelConstants.ZalrevelBleDeviceTypeIdMap.ContainsKey(value)
                                      ? ZalrevelConstants.ZalrevelBleDeviceTypeIdMap[value]
                                      : (byte) ZalrevelDeviceType.Unknown);
            }
        }
        public ManufacturerIdConstants Manufacturer
        {
            // -1 is the "no manufacturer" value, matching the ManufacturerId of -1 that the
            // ManufacturerData setter assigns when the data is too short.
            get => GetValue((ManufacturerIdConstants)(-1));
            protected set => SetValue(value);
        }
        public int ManufacturerId
        {
            get => GetValue(default(int));
            protected set
            {
                // The cast to short wraps ids of 0x8000 and above to negative values and keeps -1
                // as -1, so Manufacturer stays -1 when no data was found.
                if(SetValue(value))
                    Manufacturer = (ManufacturerIdConstants)(short)value;
            }
        }
        public byte[] ManufacturerData
        {
            get => GetValue((byte[])null);
            protected set
            {
                if(SetValue(value))
                {
                    // Fewer than two bytes cannot hold a company id; the empty array from
                    // GetManufacturerData lands here.
                    if (value == null || value.Length < 2)
                        ManufacturerId = -1;
                    else
                    {
                        // The id is read with the low byte first: data starting 0x34, 0x12 gives
                        // (0x12 << 8) + 0x34 = 0x1234 = 4660.
                        ManufacturerId = ((value.GetOrDefault(1, default(byte)) & 0xff) << 8) +
                                     (value.GetOrDefault(0, default(byte)) & 0xff);
                    }

                    // This check reads Manufacturer, which the ManufacturerId assignment above
                    // keeps in step, so the two steps must stay in this order; only
                    // Zalrevel_Medical_AS data with a third byte carries a device type id.
                    if (value == null || value.Length < 3 || Manufacturer != ManufacturerIdConstants.Zalrevel_Medical_AS)
                    {
                        DeviceTypeId = (byte)ZalrevelDeviceType.Unknown;
                    }
                    else
                    {
                        DeviceTypeId = value.GetOrDefault(2, default(byte));
                    }
                }
            }
        }
        public string DeviceName
        {
            get => GetValue<string>();
            protected set => SetValue(value);
        }
        public int RawSignalStrengthInDBm
        {
            get => GetValue(default(int));
            protected set => SetValue(value);
        }
        public int TransmitPowerLevelInDBm
        {
            get => GetValue(default(int));
            protected set => SetValue(value);
        }
        public bool IsConnectable
        {
            get => GetValue(default(bool));
            protected set => SetValue(value);
        }
        public string BluetoothAddress
        {
            get => GetValue<string>();
            protected set => SetValue(value);
        }

        public override string ToString()
        {
            // The name suffix is left out when the name is null or blank, giving "<address> by
            // <Manufacturer> (<ManufacturerId>)" with ", Name = <name>" appended only when a name
            // exists.
            var deviceName = string.IsNullOrWhiteSpace(DeviceName) ? "" : $", Name = {DeviceName}";
            return string.Format("{0} by {1} ({2}){3}", BluetoothAddress, Manufacturer, ManufacturerId, deviceName);
        }

       /// <summary>
       /// Filled once by the constructor from the scan record's service UUIDs; stays empty when the
       /// record lists none.
       /// </summary>
       public readonly List<Guid> ServicesGuids = new List<Guid>();
        public AdvertisementInfo(ScanResult scanResult)
        {
            // Set before GetManufacturerData runs, because that method logs this address.
            BluetoothAddress = scanResult.Device?.Address;
            // Must be assigned before ParseScanRecord, which reads the ScanResult property, not
            // the parameter.
            ScanResult = scanResult;
            ScanRecordParts = ParseScanRecord();
            // Relies on ScanRecordParts having been parsed on the line above.
            ManufacturerData = GetManufacturerData();
            RawSignalStrengthInDBm = scanResult.Rssi;
            DeviceName = scanResult.ScanRecord?.DeviceName;
            // A missing scan record gives a transmit power of 0.
            TransmitPowerLevelInDBm = scanResult.ScanRecord?.TxPowerLevel ?? 0;
            if (ScanResult?.ScanRecord?.ServiceUuids != null)
            {
                foreach (var uuid in ScanResult?.ScanRecord?.ServiceUuids)
                {
                    ServicesGuids.Add(uuid.Uuid.ToGuid());
                }
            }

            // ScanResult.IsConnectable exists only from API level 26; on older versions
            // IsConnectable keeps its default of false.
            if ((int)Build.VERSION.SdkInt >= 26)
                IsConnectable = scanResult.IsConnectable;

        }
        
        public ScanResult ScanResult { get; }
        
        private ScanRecordPart[] ParseScanRecord()
        {
            var scanRecordBytes = ScanResult?.ScanRecord?.GetBytes();
            if (scanRecordBytes == null)
            {
                Logger.Warn("ScanRecord == null", LoggingFlags.Advertisement);
                return Array.Empty<ScanRecordPart>();
            }
            
            if (!scanRecordBytes.Any())
            {
                Logger.Warn("ScanRecord == empty", LoggingFlags.Advertisement);
                return Array.Empty<ScanRecordPart>();
            }
            
            var offset = 0;
            var scanRecordParts = new List<ScanRecordPart>();
            // Each advertising structure starts with a length byte counting the type and data
            // bytes after it, so a part spans length + 1 bytes. For 02 01 06 03 FF 34 12 00 the
            // loop yields 02 01 06 and 03 FF 34 12, then stops at the zero length.
            while (offset <= scanRecordBytes.Length - 1)
            {
                var length = scanRecordBytes[offset];
                if (length == 0)
                    break;
                // Take returns only the bytes that remain, so a length running past the end gives
                // a shorter part instead of an exception.
                scanRecordParts.Add(new ScanRecordPart(scanRecordBytes.Skip(offset).Take(length + 1).ToArray()));
                offset += length + 1;
            }

            return scanRecordParts.ToArray();
        }

        private ScanRecordPart[] ScanRecordParts { get; }
        
        public byte[] GetAppearanceData()
        {
            // Only the first Appearance part is used; when there is none the result is an empty
            // array.
            var part = ScanRecordParts.FirstOrDefault(part => part.Type == AdvertisementRecordType.Appearance);
            return part?.Payload ?? Array.Empty<byte>();
        }

        public byte[] GetManufacturerData()
        {

            // Parts of one company are already merged here, so the count below is of distinct
            // company ids.
            var manufacturerDataParts = GetManufacturerDataParts(ScanRecordParts);
            if (!manufacturerDataParts.Any())
            {
                Logger.Trace("No manufacturer data found in advertisement from device '" + BluetoothAddress + "', skipping", LoggingFlags.Advertisement);
                return Array.Empty<byte>();
            }
            else if (manufacturerDataParts.Count > 1)
            {
                // Data from two or more companies is neither merged nor chosen between; the result
                // is empty, so ManufacturerId becomes -1 and DeviceType Unknown.
                var ids = manufacturerDataParts.Keys.Select(id => $"{id} ({(short) id})");
                Logger.Warn("Multiple manufacturer data found in that advertisement : " + string.Join(", ", ids), LoggingFlags.Advertisement);
                return Array.Empty<byte>();
            }
            else
            {
                var (id, data) = manufacturerDataParts.First();
                var result = new List<byte>();
                // The id is written in front of the data so the ManufacturerData setter can read
                // it back from bytes 0 and 1.
                result.AddRange(((short) id).ToByteArray());
                result.AddRange(data);
                return result.ToArray();
            }
        }
        
        public ManufacturerIdConstants GetManufacturerId(byte[] manufacturerIdBytes)
        {
            // Same two-byte decoding as the ManufacturerData setter, then cast to short, so ids
            // above 0x7FFF become negative enum values.
            return (ManufacturerIdConstants)(short) (((manufacturerIdBytes.GetOrDefault(1, default(byte)) & 0xff) << 8) +
                   (manufacturerIdBytes.GetOrDefault(0, default(byte)) & 0xff));
        }
        
        public Dictionary<ManufacturerIdConstants, byte[]> GetManufacturerDataParts(ScanRecordPart[] parts)
        {
            var manufacturerParts = parts
                .Where(part => part.Type == AdvertisementRecordType.ManufacturerSpecificData)
                .ToArray();
            
            var data = new Dictionary<ManufacturerIdConstants, List<byte>>();
            foreach (var part in manufacturerParts)
            {
                var manufacturerIdBytes = part.GetManufacturerIdBytes();
                var manufacturerId = GetManufacturerId(manufacturerIdBytes);
                // Several parts with one company id are concatenated, in scan record order, into
                // one entry.
                if (data.ContainsKey(manufacturerId))
                    data[manufacturerId].AddRange(part.GetManufacturerData());
                else
                    data.Add(manufacturerId, part.GetManufacturerData().ToList());
            }

            var result = new Dictionary<ManufacturerIdConstants, byte[]>();
            foreach (var (id, bytes) in data)
            {
                result.Add(id, bytes.ToArray());
            }

            return result;
        }
    }
}
