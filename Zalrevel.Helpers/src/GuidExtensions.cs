using System;

namespace Zalrevel.Helpers
{
    public static class GuidExtensions
    {
        public static Guid GetPlusOne(this Guid input)
        {
            var v1 = input.ToByteArray();
            v1[v1.Length - 1] = (byte) (v1[v1.Length - 1] + 1);
            return new Guid(v1);
        }

        public static Guid GetMinusOne(this Guid input)
        {
            var v1 = input.ToByteArray();
            v1[v1.Length - 1] = (byte) (v1[v1.Length - 1] - 1);
            return new Guid(v1);
        }
    }
}
