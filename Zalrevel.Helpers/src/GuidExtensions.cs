/*
 * Produces a neighbouring Guid by changing only the last byte of its ToByteArray form.
 */
using System;

namespace Zalrevel.Helpers
{
    public static class GuidExtensions
    {
        public static Guid GetPlusOne(this Guid input)
        {
            var bytes = input.ToByteArray();
            // There is no carry: a last byte of 255 wraps to 0 and the other bytes stay the same.
            bytes[bytes.Length - 1] = (byte) (bytes[bytes.Length - 1] + 1);
            return new Guid(bytes);
        }

        public static Guid GetMinusOne(this Guid input)
        {
            var bytes = input.ToByteArray();
            // Likewise, 0 wraps to 255.
            bytes[bytes.Length - 1] = (byte) (bytes[bytes.Length - 1] - 1);
            return new Guid(bytes);
        }
    }
}
