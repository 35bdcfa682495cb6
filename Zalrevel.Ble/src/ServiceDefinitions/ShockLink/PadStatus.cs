/*
 * Converts the PadsOverride characteristic's one byte to and from OverridePadsEnum.
 */
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Helpers;

namespace Zalrevel.Ble.ServiceDefinitions.ShockLink
{
    /// <summary>
    /// PadsOverride value: one byte, the override in force.
    /// </summary>
    public class PadStatus : IPredefinedReadableCharacteristicObject, IPredefinedWritableCharacteristicObject
    {
        public OverridePadsEnum Status { get; set; }

        /// <summary>
        /// No range check: a byte of 5 reads as an undefined OverridePadsEnum with value 5.
        /// </summary>
        public void FromByteArray(byte[] byteArray) => Status = (OverridePadsEnum)byteArray.ToByte();

        /// <summary>
        /// Writing after reading gives back the same single byte.
        /// </summary>
        public byte[] ToByteArray() => new[] { (byte)Status };
    }
}
