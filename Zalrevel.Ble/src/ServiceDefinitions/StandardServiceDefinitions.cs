using System;
using Zalrevel.Ble.Attributes;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Constants;

namespace Zalrevel.Ble.ServiceDefinitions
{
    /// <summary>
    /// Battery level in percent, one byte.
    /// </summary>
    [ServiceDefinition]
    public static class BatteryServiceDefinition
    {
        public const string Name = "Battery Service";
        public static readonly Guid Id = Guid.Parse("0000180f" + BluetoothSigConstants.StandardGuidExtension);

        public static readonly CharacteristicAccessService<byte> BatteryLevel = new("00002a19" + BluetoothSigConstants.StandardGuidExtension, "Battery Level");
    }

    /// <summary>
    /// Both values are UTF-8 strings; the firmware revision reads as a version such as 1.10.0.25.
    /// </summary>
    [ServiceDefinition]
    public static class DeviceInformationServiceDefinition
    {
        public const string Name = "Device Information";
        public static readonly Guid Id = Guid.Parse("0000180a" + BluetoothSigConstants.StandardGuidExtension);

        public static readonly CharacteristicAccessService<string> SerialNumber = new("00002a25" + BluetoothSigConstants.StandardGuidExtension, "Serial Number String");
        public static readonly CharacteristicAccessService<Version> FirmwareRevision = new("00002a26" + BluetoothSigConstants.StandardGuidExtension, "Firmware Revision String");
    }

    /// <summary>
    /// Generic Access: the device name, UTF-8, written to rename the device.
    /// </summary>
    [ServiceDefinition]
    public static class DeviceServiceDefinition
    {
        public const string Name = "Generic Access";
        public static readonly Guid Id = Guid.Parse("00001800" + BluetoothSigConstants.StandardGuidExtension);

        public static readonly CharacteristicAccessService<string> DeviceName = new("00002a00" + BluetoothSigConstants.StandardGuidExtension, "Device Name");
    }

    /// <summary>
    /// Nordic legacy DFU service. A device outside DFU mode answers version 1.0; the packet
    /// characteristic is only there in the bootloader.
    /// </summary>
    [ServiceDefinition]
    public static class LegacyDfuServiceDefinition
    {
        public const string Name = "Legacy DFU Service";
        public static readonly Guid Id = Guid.Parse("00001530-1212-efde-1523-785feabcd123");

        public static readonly CharacteristicAccessService<byte[]> LegacyDfuPacket = new("00001532-1212-efde-1523-785feabcd123", "Legacy DFU Packet");
        public static readonly CharacteristicAccessService<byte[]> LegacyDfuVersion = new("00001534-1212-efde-1523-785feabcd123", "Legacy DFU Version");
    }

    /// <summary>
    /// Nordic secure DFU service, advertised by a device waiting for firmware.
    /// </summary>
    [ServiceDefinition]
    public static class SecureDfuServiceDefinition
    {
        public const string Name = "Secure DFU Service";
        public static readonly Guid Id = Guid.Parse("0000fe59" + BluetoothSigConstants.StandardGuidExtension);
    }
}
