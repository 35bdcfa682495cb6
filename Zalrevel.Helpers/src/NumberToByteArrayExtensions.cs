using System;

namespace Zalrevel.Helpers
{
    /// <summary>
    /// Host byte order (BitConverter), as the ByteArrayExtensions read it back.
    /// </summary>
    public static class NumberToByteArrayExtensions
    {
        public static byte[] ToByteArray(this short value) => BitConverter.GetBytes(value);

        public static byte[] ToByteArray(this int value) => BitConverter.GetBytes(value);
    }
}
