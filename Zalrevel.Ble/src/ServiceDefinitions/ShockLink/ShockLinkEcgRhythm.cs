/*
 * Converts the EcgRhythm characteristic's one byte to and from ShockLinkEcgRhythms.
 */
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Helpers;

namespace Zalrevel.Ble.ServiceDefinitions.ShockLink
{
    /// <summary>
    /// EcgRhythm value: one byte, the rhythm.
    /// </summary>
    public class ShockLinkEcgRhythm : IPredefinedReadableCharacteristicObject, IPredefinedWritableCharacteristicObject
    {
        public ShockLinkEcgRhythms Rythms { get; set; }

        /// <summary>
        /// The byte is cast straight to the enum, so values outside the defined ones are kept as
        /// plain numbers.
        /// </summary>
        public void FromByteArray(byte[] byteArray) => Rythms = (ShockLinkEcgRhythms)byteArray.ToByte();

        /// <summary>
        /// The enum is int-based, but every defined value is 19 or less, so it fits in one byte.
        /// </summary>
        public byte[] ToByteArray() => new[] { (byte)Rythms };
    }
}
