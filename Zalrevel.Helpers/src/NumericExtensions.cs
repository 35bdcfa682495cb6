/*
 * Clamps numbers to the byte range 0 to 255 before converting them.
 */
using System;

namespace Zalrevel.Helpers
{
    public static class NumericExtensions
    {
        public static byte ToByte(this double input)
        {
            if (input < byte.MinValue) return byte.MinValue;
            if (input > byte.MaxValue) return byte.MaxValue;

            // Math.Round rounds halves to even here, so 2.5 gives 2 and 3.5 gives 4.
            return (byte)Math.Round(input);
        }

        public static byte ToByte(this int input)
        {
            if (input < byte.MinValue) return byte.MinValue;
            if (input > byte.MaxValue) return byte.MaxValue;

            // An int is already whole, so rounding leaves it unchanged.
            return (byte)Math.Round((double)input);
        }
    }
}
