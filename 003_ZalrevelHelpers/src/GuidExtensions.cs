using System;
using System.Globalization;
using System.Linq;

namespace Zalrevel.Helpers
{
    public static class GuidExtensions
    {
        public static Guid GetPlusOne(this Guid input)
        {
            var v1 = input.ToString().Split(':').Select(p => int.Parse(p, NumberStyles.HexNumber)).ToList();
            v1[v1.Count - 1] = v1[v1.Count - 1] + 1;
            var v2 = string.Join(":", v1.Select(p => p.ToString("X2")));
            return new Guid(v2);
        }

        public static Guid GetMinusOne(this Guid input)
        {
            var v1 = input.ToString().Split(':').Select(p => int.Parse(p, NumberStyles.HexNumber)).ToList();
            v1[v1.Count - 1] = v1[v1.Count - 1] - 1;
            var v2 = string.Join(":", v1.Select(p => p.ToString("X2")));
            return new Guid(v2);
        }
    }
}
