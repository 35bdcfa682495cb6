/*
 * Implemented by types that fill themselves from a characteristic's bytes.
 */
namespace Zalrevel.Ble.CharacteristicAccess
{
    public interface IPredefinedReadableCharacteristicObject
    {
        void FromByteArray(byte[] byteArray);
    }
}
