using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Helpers;

namespace Zalrevel.Ble.ServiceDefinitions.ShockLink
{
    /// <summary>
    /// What a Config value is about. Voltages are in millivolts, the pads threshold in percent;
    /// writing Boot (value 0x5555) restarts the device into its bootloader.
    /// </summary>
    public enum ConfigEnum : byte
    {
        Unknown = 0,
        Version = 1,
        BatVoltage = 2,
        BatteryVoltage = 3,
        VoltageLevel = 4,
        LinkStatusSignal = 5,
        DeliveryPadsThreshold = 6,
        Boot = 7,
    }

    /// <summary>
    /// Config value: the ConfigEnum byte, then the value as two little-endian bytes. The device
    /// notifies one of these per reading.
    /// </summary>
    public class ShockLinkConfig : IPredefinedReadableCharacteristicObject, IPredefinedWritableCharacteristicObject
    {
        public ConfigEnum ConfigEnum { get; set; }

        public ushort Value { get; set; }

        public void FromByteArray(byte[] byteArray)
        {
            ConfigEnum = (ConfigEnum)byteArray.ToByte(0);
            Value = byteArray.ToUInt16(1);
        }

        public byte[] ToByteArray() => new[] { (byte)ConfigEnum, (byte)Value, (byte)(Value >> 8) };
    }
}
