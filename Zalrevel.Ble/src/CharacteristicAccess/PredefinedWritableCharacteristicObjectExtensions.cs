/*
 * Wraps ToByteArray in the Try pattern. Any exception is logged and becomes false with a null
 * array, so callers need no try/catch.
 */
using System;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.CharacteristicAccess
{
    public static class PredefinedWritableCharacteristicObjectExtensions
    {
        public static bool TryConvertToByteArray<T>(T input, out byte[] byteArray) where T : IPredefinedWritableCharacteristicObject
        {
            try
            {
                // When T is a reference type, a null input throws here, and the catch turns that
                // into false.
                byteArray = input.ToByteArray();
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e);

                byteArray = null;

                return false;
            }
        }
    }
}
