/*
 * Reads enum metadata through reflection: lists an enum's values, counts its names, reads
 * DescriptionAttribute text, builds one value combining every member, and checks whether a
 * sequence contains a value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Zalrevel.Helpers
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Plain sequence membership via Contains, with no bitwise test.
        /// </summary>
        public static bool HasFlag<T>(this IEnumerable<T> enumHaystack, T enumNeedle) where T : Enum
        {
            return enumHaystack.Contains(enumNeedle);
        }

        /// <summary>
        /// Rebuilds each value by parsing its own name, skipping any value whose name comes back
        /// null or empty.
        /// </summary>
        public static IEnumerable<T> AllAsArray<T>()
        {
            var ret = new List<T>();
            foreach (var e in Enum.GetValues(typeof(T)))
            {
                var name = Enum.GetName(typeof(T), e);
                if (string.IsNullOrEmpty(name)==false)
                {
                    ret.Add((T) Enum.Parse(typeof(T), name));
                }
            }

            return ret;
        }

        /// <summary>
        /// Falls back to ToString when no member matches that text (for example a combined flags
        /// value or an undefined number) or when the member has no DescriptionAttribute; only the
        /// first attribute is used.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var type = value.GetType();
            var memberInfos = type.GetMember(value.ToString());
            if (memberInfos.Length <= 0) return value.ToString();
            var attrs = memberInfos[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attrs.Any() ? ((DescriptionAttribute) attrs.ElementAt(0)).Description : value.ToString();
        }

        /// <summary>
        /// Counts declared names, so aliases sharing one value each count.
        /// </summary>
        public static int Count(this Type enumType)
        {
            // Ensure T is an enumerated type
            if (!enumType.IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }

            return Enum.GetNames(enumType).Length;
        }

        /// <summary>
        /// Enum.Parse ORs comma-separated names together and trims the spaces around each one, so
        /// A=1, B=2, C=4 gives 7.
        /// </summary>
        public static T AllAsFlag<T>()
        {
            var ret = new List<string>();
            foreach (var e in Enum.GetValues(typeof(T)))
            {
                ret.Add(Enum.GetName(typeof(T), e));
            }

            return (T) Enum.Parse(typeof(T), string.Join(" ,", ret));
        }
    }
}
