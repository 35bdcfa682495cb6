/*
 * Reads typed values out of a byte array at a caller-chosen offset, for booleans, integers,
 * floating-point numbers, chars, strings, Version, enums and class types. Every type has four
 * entry points: strict or "OrDefault", and an overload taking position by ref or by value. The ref
 * overloads do the work, and the by-value ones call them with their own copy, so the caller's
 * offset is left as it was. Strict reads go through ExecuteConversionToType and let exceptions
 * escape. OrDefault reads go through ExecuteConversionToTypeOrDefault, which returns the supplied
 * default on out-of-range input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Zalrevel.Helpers
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Reads one byte at position and advances position by 1. BitConverter.ToBoolean yields
        /// true for any nonzero byte. A null array or an out-of-range position throws from
        /// BitConverter, and in that case position is not moved.
        /// </summary>
        public static bool ToBoolean(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToBoolean,
            size: 1
        );

        /// <summary>
        /// The by-value overload passes its own parameter by ref, so the caller's variable is never
        /// advanced. It is meant for one-off reads at a fixed offset.
        /// </summary>
        public static bool ToBoolean(this byte[] array, int position = 0) => ToBoolean(
            array: array,
            position: ref position
        );

        /// <summary>
        /// With a null array, or fewer than 1 byte left at position, this returns defaultValue and
        /// leaves position unchanged.
        /// </summary>
        public static bool ToBooleanOrDefault(this byte[] array, ref int position, bool defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToBoolean,
            size: 1,
            defaultValue: defaultValue
        );

        public static bool ToBooleanOrDefault(this byte[] array, int position = 0, bool defaultValue = default) => ToBooleanOrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        /// <summary>
        /// Indexes the array directly instead of using BitConverter. An out-of-range position
        /// therefore throws IndexOutOfRangeException here.
        /// </summary>
        public static byte ToByte(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: (bytes, i) => bytes[i],
            size: 1
        );

        public static byte ToByte(this byte[] array, int position = 0) => ToByte(
            array: array,
            position: ref position
        );

        public static byte ToByteOrDefault(this byte[] array, ref int position, byte defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: (bytes, i) => bytes[i],
            size: 1,
            defaultValue: defaultValue
        );

        public static byte ToByteOrDefault(this byte[] array, int position = 0, byte defaultValue = default) => ToByteOrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        /// <summary>
        /// The byte is cast to sbyte bit for bit, so 0x80 reads as -128 and 0xFF as -1 under the
        /// default unchecked arithmetic.
        /// </summary>
        public static sbyte ToSByte(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: (bytes, i) => (sbyte) bytes[i],
            size: 1
        );
        
        public static sbyte ToSByte(this byte[] array, int position = 0) => ToSByte(
            array: array,
            position: ref position
        );
        
        public static sbyte ToSByteOrDefault(this byte[] array, ref int position, sbyte defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: (bytes, i) => (sbyte) bytes[i],
            size: 1,
            defaultValue: defaultValue
        );
        
        public static sbyte ToSByteOrDefault(this byte[] array, int position = 0, sbyte defaultValue = default) => ToSByteOrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        /// <summary>
        /// BitConverter reads in the platform's byte order (BitConverter.IsLittleEndian). On a
        /// little-endian machine, bytes {0x34, 0x12} give 0x1234, and position advances by 2.
        /// </summary>
        public static short ToInt16(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToInt16,
            size: 2
        );
        
        public static short ToInt16(this byte[] array, int position = 0) => ToInt16(
            array: array,
            position: ref position
        );
        
        public static short ToInt16OrDefault(this byte[] array, ref int position, short defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToInt16,
            size: 2,
            defaultValue: defaultValue
        );
        
        public static short ToInt16OrDefault(this byte[] array, int position = 0, short defaultValue = default) => ToInt16OrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        public static ushort ToUInt16(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToUInt16,
            size: 2
        );
        
        public static ushort ToUInt16(this byte[] array, int position = 0) => ToUInt16(
            array: array,
            position: ref position
        );
        
        public static ushort ToUInt16OrDefault(this byte[] array, ref int position, ushort defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToUInt16,
            size: 2,
            defaultValue: defaultValue
        );
        
        public static ushort ToUInt16OrDefault(this byte[] array, int position = 0, ushort defaultValue = default) => ToUInt16OrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        /// <summary>
        /// On a little-endian machine, bytes {1, 0, 0, 0} at position 0 give 1, and position
        /// becomes 4. Multi-byte reads assume the data was written in the same byte order as the
        /// running platform.
        /// </summary>
        public static int ToInt32(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToInt32,
            size: 4
        );
        
        public static int ToInt32(this byte[] array, int position = 0) => ToInt32(
            array: array,
            position: ref position
        );
        
        /// <summary>
        /// The size check needs position + 4 &lt;= array.Length. For a 6-byte array, position 2
        /// reads bytes 2 to 5, while position 3 returns defaultValue without calling BitConverter.
        /// </summary>
        public static int ToInt32OrDefault(this byte[] array, ref int position, int defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToInt32,
            size: 4,
            defaultValue: defaultValue
        );
        
        public static int ToInt32OrDefault(this byte[] array, int position = 0, int defaultValue = default) => ToInt32OrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        public static uint ToUInt32(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToUInt32,
            size: 4
        );
        
        public static uint ToUInt32(this byte[] array, int position = 0) => ToUInt32(
            array: array,
            position: ref position
        );
        
        public static uint ToUInt32OrDefault(this byte[] array, ref int position, uint defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToUInt32,
            size: 4,
            defaultValue: defaultValue
        );
        
        public static uint ToUInt32OrDefault(this byte[] array, int position = 0, uint defaultValue = default) => ToUInt32OrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        /// <summary>
        /// Reads 8 bytes in platform byte order and advances position by 8.
        /// </summary>
        public static long ToInt64(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToInt64,
            size: 8
        );
        
        public static long ToInt64(this byte[] array, int position = 0) => ToInt64(
            array: array,
            position: ref position
        );
        
        public static long ToInt64OrDefault(this byte[] array, ref int position, long defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToInt64,
            size: 8,
            defaultValue: defaultValue
        );
        
        public static long ToInt64OrDefault(this byte[] array, int position = 0, long defaultValue = default) => ToInt64OrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        public static ulong ToUInt64(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToUInt64,
            size: 8
        );
        
        public static ulong ToUInt64(this byte[] array, int position = 0) => ToUInt64(
            array: array,
            position: ref position
        );
        
        public static ulong ToUInt64OrDefault(this byte[] array, ref int position, ulong defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToUInt64,
            size: 8,
            defaultValue: defaultValue
        );
        
        public static ulong ToUInt64OrDefault(this byte[] array, int position = 0, ulong defaultValue = default) => ToUInt64OrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        /// <summary>
        /// Reinterprets 8 bytes as an IEEE 754 double in platform byte order. Position advances by
        /// 8.
        /// </summary>
        public static double ToDouble(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToDouble,
            size: 8
        );
        
        public static double ToDouble(this byte[] array, int position = 0) => ToDouble(
            array: array,
            position: ref position
        );
        
        public static double ToDoubleOrDefault(this byte[] array, ref int position, double defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToDouble,
            size: 8,
            defaultValue: defaultValue
        );
        
        public static double ToDoubleOrDefault(this byte[] array, int position = 0, double defaultValue = default) => ToDoubleOrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        /// <summary>
        /// Reinterprets 4 bytes as an IEEE 754 single in platform byte order. Position advances by
        /// 4.
        /// </summary>
        public static float ToSingle(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToSingle,
            size: 4
        );
        
        public static float ToSingle(this byte[] array, int position = 0) => ToSingle(
            array: array,
            position: ref position
        );
        
        public static float ToSingleOrDefault(this byte[] array, ref int position, float defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToSingle,
            size: 4,
            defaultValue: defaultValue
        );
        
        public static float ToSingleOrDefault(this byte[] array, int position = 0, float defaultValue = default) => ToSingleOrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        /// <summary>
        /// Reads two bytes as one UTF-16 code unit in platform byte order. Position advances by 2.
        /// </summary>
        public static char ToChar(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToChar,
            size: 2
        );

        public static char ToChar(this byte[] array, int position = 0) => ToChar(
            array: array,
            position: ref position
        );

        public static char ToCharOrDefault(this byte[] array, ref int position, char defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: BitConverter.ToChar,
            size: 2,
            defaultValue: defaultValue
        );
        
        public static char ToCharOrDefault(this byte[] array, int position = 0, char defaultValue = default) => ToCharOrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        /// <summary>
        /// Decodes numberOfBytesToRead bytes as UTF-8, or every byte from position to the end when
        /// no count is given, and advances position by that byte count. If anything throws, such as
        /// a null array or a count running past the end, the method returns defaultValue and
        /// position stays where it was.
        /// </summary>
        public static string ToUtf8String(this byte[] array, ref int position, int? numberOfBytesToRead = null, string defaultValue = "")
        {
            try
            {
                // This runs inside the try, so a null array fails here with NullReferenceException
                // and still ends in defaultValue. Example: a 10-byte array at position 4 gives a
                // count of 6.
                numberOfBytesToRead ??= array.Length - position;
                var value = Encoding.UTF8.GetString(array, position, (int)numberOfBytesToRead);

                // Position moves by the byte count, not by the decoded character count. A two-byte
                // UTF-8 character therefore still advances position by 2.
                position += numberOfBytesToRead.Value;
                return value;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static string ToUtf8String(this byte[] array, int position = 0, int? numberOfBytesToRead = null, string defaultValue = "") => ToUtf8String(
            array: array,
            position: ref position,
            numberOfBytesToRead: numberOfBytesToRead,
            defaultValue: defaultValue
        );

        /// <summary>
        /// Works like ToUtf8String, but Encoding.ASCII turns each byte above 127 into '?'. The
        /// advance is still one position per byte.
        /// </summary>
        public static string ToAsciiString(this byte[] array, ref int position, int? numberOfBytesToRead = null, string defaultValue = "")
        {
            try
            {
                numberOfBytesToRead ??= array.Length - position;
                var value = Encoding.ASCII.GetString(array, position, (int)numberOfBytesToRead);

                position += numberOfBytesToRead.Value;
                return value;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static string ToAsciiString(this byte[] array, int position = 0, int? numberOfBytesToRead = null, string defaultValue = "") => ToAsciiString(
            array: array,
            position: ref position,
            numberOfBytesToRead: numberOfBytesToRead,
            defaultValue: defaultValue
        );

        /// <summary>
        /// The parser reads from position to the end of the buffer, and position moves to the end.
        /// </summary>
        public static Version ToVersion(this byte[] array, ref int position) => ExecuteConversionToType(
            array: array,
            position: ref position,
            bitConverterFunction: (bytes, i) => Version.Parse(Encoding.UTF8.GetString(bytes, i, bytes.Length - i)),
            size: array.Length - position
        );

        /// <summary>
        /// Parses the remainder of the buffer from the given offset, leaving the caller's offset as
        /// it was.
        /// </summary>
        public static Version ToVersion(this byte[] array, int position = 0) => ToVersion(
            array: array,
            position: ref position
        );

        /// <summary>
        /// Size is at least 2, so when fewer than 2 bytes remain the size check returns
        /// defaultValue before parsing. A null array also ends in defaultValue, because the helper
        /// checks for null first. A text that Version.Parse rejects throws an exception type the
        /// helper does not catch, so it reaches the caller.
        /// </summary>
        public static Version ToVersionOrDefault(this byte[] array, ref int position, Version defaultValue = default) => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: (bytes, i) => Version.Parse(Encoding.UTF8.GetString(bytes, i, bytes.Length - i)),
            size: Math.Max(array?.Length - position ?? 0, 2),
            defaultValue: defaultValue
        );
        
        public static Version ToVersionOrDefault(this byte[] array, int position = 0, Version defaultValue = default) => ToVersionOrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        /// <summary>
        /// Reads one byte through ToByte, which advances position by 1, then maps it to T through
        /// GetEnum.
        /// </summary>
        public static T ToEnum<T>(this byte[] array, ref int position) where T : Enum => GetEnum<T>(
            byteValue: array.ToByte(position: ref position)
        );

        public static T ToEnum<T>(this byte[] array, int position = 0) where T : Enum => GetEnum<T>(
            byteValue: array.ToByte(position: ref position)
        );

        /// <summary>
        /// Goes straight through the OrDefault helper rather than ToByte. A null array or a
        /// position past the end gives defaultValue and leaves position unchanged.
        /// </summary>
        public static T ToEnumOrDefault<T>(this byte[] array, ref int position, T defaultValue = default) where T : Enum => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: (bytes, i) => GetEnum<T>(bytes[i]),
            size: 1,
            defaultValue: defaultValue
        );

        public static T ToEnumOrDefault<T>(this byte[] array, int position = 0, T defaultValue = default) where T : Enum => ToEnumOrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        /// <summary>
        /// Reads one byte, advancing position by 1, and hands it to Convert.ChangeType. For T =
        /// string, byte 42 gives "42".
        /// </summary>
        public static T ToObject<T>(this byte[] array, ref int position) where T : class => GetObject<T>(
            byteValue: array.ToByte(position: ref position)
        );
        public static T ToObject<T>(this byte[] array, int position = 0) where T : class => GetObject<T>(
            byteValue: array.ToByte(position: ref position)
        );
        
        /// <summary>
        /// Only range errors and a null array turn into defaultValue here. A failure inside
        /// Convert.ChangeType is not among the caught exception types.
        /// </summary>
        public static T ToObjectOrDefault<T>(this byte[] array, ref int position, T defaultValue = null) where T : class => ExecuteConversionToTypeOrDefault(
            array: array,
            position: ref position,
            bitConverterFunction: (bytes, i) => GetObject<T>(bytes[i]),
            size: 1,
            defaultValue: defaultValue
        );

        public static T ToObjectOrDefault<T>(this byte[] array, int position = 0, T defaultValue = null) where T : class => ToObjectOrDefault(
            array: array,
            position: ref position,
            defaultValue: defaultValue
        );

        /// <summary>
        /// Prints every byte in decimal, separated by commas: {1, 255} gives "[1,255]", and an
        /// empty array gives "[]".
        /// </summary>
        public static string ToDebugString(this byte[] array) => array != null
            ? $"[{string.Join(",", array)}]"
            : "[null]";

        #region Private helpers
        /// <summary>
        /// The conversion runs before position moves. If bitConverterFunction throws, position
        /// keeps its old value and the exception passes to the caller unchanged.
        /// </summary>
        private static T ExecuteConversionToType<T>(
            this byte[] array,
            ref int position,
            Func<byte[], int, T> bitConverterFunction,
            int size = -1
        )
        {
            var value = bitConverterFunction.Invoke(array, position);
            // The advance is the declared size, not a count reported by the converter. A converter
            // that reads more or fewer bytes than size would leave position out of step with the
            // data.
            position += size;
            return value;
        }
        
        /// <summary>
        /// Returns defaultValue instead of throwing for a null array, too few bytes, or an index or
        /// argument range error from the converter. Exceptions of any other type still propagate.
        /// On every default path, position is left unchanged.
        /// </summary>
        private static T ExecuteConversionToTypeOrDefault<T>(
            this byte[] array,
            ref int position,
            Func<byte[], int, T> bitConverterFunction,
            int size = -1,
            T defaultValue = default)
        {
            try
            {
                if (array == null)
                    return defaultValue;

                // A size of zero or less skips the length check and leaves the bounds test to the
                // converter. Example: a 3-byte array at position 2 with size 2 fails because 3 <
                // 4.
                if (size > 0 && array.Length < position + size)
                    return defaultValue;

                var value = bitConverterFunction.Invoke(array, position);
                position += size;
                return value;
            }
            catch (ArgumentOutOfRangeException)
            {
                // BitConverter reports a bad start index this way, for example a negative position
                // that got past the length check.
                return defaultValue;
            }
            catch (IndexOutOfRangeException)
            {
                // Direct indexing such as bytes[i] fails this way. The catch covers the byte,
                // sbyte, enum and object converters.
                return defaultValue;
            }
        }

        /// <summary>
        /// The as T cast yields null when ChangeType returns an object that is not a T.
        /// </summary>
        private static T GetObject<T>(byte byteValue) where T : class => Convert.ChangeType(
            value: byteValue,
            conversionType: typeof(T),
            provider: CultureInfo.InvariantCulture
        ) as T;

        /// <summary>
        /// Treats the byte as a set of flags. Every member whose bits are all present in the byte
        /// is collected by name, and the names are parsed back into T, which ORs their values.
        /// Example with members A=1, B=2, C=4 and byte 3: A and B match and the result is A|B (3).
        /// </summary>
        private static T GetEnum<T>(byte byteValue) where T : Enum
        {
            var values = new List<string>();

            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (Enum member in Enum.GetValues(enumType: typeof(T)))
            {
                // Each value is converted to Int64, so T may have any underlying type; a member
                // above 255 or below 0 never matches a byte.
                var enumValue = Convert.ToInt64(member);
                // A member with value 0 always passes this test, because 0 & b == 0. For a
                // non-flags enum with members 1, 2 and 3, byte 2 matches only the member 2, while
                // byte 3 matches all three and their OR is 3.
                if ((enumValue & byteValue) == enumValue)
                    values.Add(Enum.GetName(typeof(T), member));
            }

            // If no member matches, the result is the value 0, even when T declares no zero member.
            // Bits with no declared member are dropped instead of being kept in the result.
            return values.Count == 0 ? default : (T) Enum.Parse(
                enumType: typeof(T),
                value: string.Join(" ,", values)
            );
        }
        #endregion
    }
}
