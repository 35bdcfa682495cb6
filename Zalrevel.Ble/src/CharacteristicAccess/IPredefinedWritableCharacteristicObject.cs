/*
 * Implemented by types that serialize themselves into characteristic bytes.
 */
namespace Zalrevel.Ble.CharacteristicAccess
{
    public interface IPredefinedWritableCharacteristicObject
    {
        byte[] ToByteArray();
    }
}
