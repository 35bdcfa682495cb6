/*
 * Checks the Zalrevel.Helpers extension methods: positional byte-array readers, flag-enum and
 * object conversion from bytes, double-to-byte rounding, enum descriptions, Guid stepping and the
 * Try helpers. The two nested flag enums differ in underlying type, byte versus int, so enum
 * decoding is checked for both.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Xunit;
using Zalrevel.Helpers;

namespace ShockLink.Tests.Helpers
{
    public class ConversionTests
    {
        [Flags]
        public enum Color : byte
        {
            [Description("Nothing")] None = 0,
            Red = 1,
            Green = 2,
            Blue = 4
        }

        [Flags]
        public enum Mode
        {
            Slow = 1,
            Loud = 2,
            /// <summary>
            /// 256 does not fit in one byte, so here it only comes back as a supplied default.
            /// </summary>
            Wide = 256
        }

        [Fact]
        public void ByteArrayReadsMoveTheRefPositionAndDefaultsLeaveIt()
        {
            // Bytes 1,0 read as 1 (low byte first), moving position to 2; bytes 2,0,0,0 read as 2,
            // moving it to 6; only one byte then remains, so the UInt32 read returns its default
            // and position stays 6.
            var bytes = new byte[] { 1, 0, 2, 0, 0, 0, 0x41 };
            var position = 0;

            Assert.Equal(1, bytes.ToInt16(ref position));
            Assert.Equal(2, bytes.ToInt32(ref position));
            Assert.Equal(6, position);
            Assert.Equal(7u, bytes.ToUInt32OrDefault(ref position, 7u));
            Assert.Equal(6, position);
            Assert.Equal("A", bytes.ToAsciiString(ref position));
            Assert.Equal(7, position);
            Assert.Equal(9, bytes.ToByteOrDefault(ref position, 9));
            Assert.Equal(7, position);

            Assert.Equal(2, bytes.ToInt16(2));
            // Seven bytes are too few for an Int64, so the default 0 comes back.
            Assert.Equal(0, bytes.ToInt64OrDefault());
            Assert.Equal("[1,0]", new byte[] { 1, 0 }.ToDebugString());
            Assert.Equal(Color.Red | Color.Blue, new byte[] { 5 }.ToEnum<Color>());
            Assert.Equal(Mode.Slow | Mode.Loud, new byte[] { 3 }.ToEnum<Mode>());
            Assert.Equal(default(Mode), new byte[] { 0 }.ToEnumOrDefault<Mode>());
            Assert.Equal(default(Mode), new byte[0].ToEnumOrDefault<Mode>());
            Assert.Equal(Mode.Wide, new byte[0].ToEnumOrDefault(defaultValue: Mode.Wide));
            Assert.Equal("42", new byte[] { 42 }.ToObjectOrDefault<string>());
            Assert.Null(new byte[0].ToObjectOrDefault<string>());
            Assert.Equal("none", new byte[0].ToObjectOrDefault(defaultValue: "none"));
        }

        [Fact]
        public async Task EnumNumericAndObjectHelpersFollowTheirRules()
        {
            Assert.Equal(0, (-3.0).ToByte());
            Assert.Equal(255, 300.ToByte());
            // 2.5 rounds to 2 and 3.5 to 4: halves go to the even value.
            Assert.Equal(2, 2.5.ToByte());
            Assert.Equal(4, 3.5.ToByte());

            Assert.True(new[] { Color.Red, Color.Green }.HasFlag(Color.Red));
            // Matching is per element: a combined Red|Green element does not count as Red.
            Assert.False(new[] { Color.Red | Color.Green }.HasFlag(Color.Red));
            Assert.Equal("Nothing", Color.None.GetDescription());
            Assert.Equal("Red", Color.Red.GetDescription());

            var id = Guid.Parse("00000000-0000-0000-0000-c0ffee000001");
            Assert.Equal(Guid.Parse("00000000-0000-0000-0000-c0ffee000002"), id.GetPlusOne());
            Assert.Equal(Guid.Parse("00000000-0000-0000-0000-c0ffee000000"), id.GetMinusOne());

            Exception failure = null;
            // A delegate returning false is turned into an exception whose message is checked
            // below.
            this.Try(() => false, e => failure = e);
            Assert.Equal("Operation failed", failure.Message);
            await this.TryAsync(() => Task.FromException<bool>(new InvalidOperationException()), e => failure = e);
            Assert.IsType<InvalidOperationException>(failure);
        }
    }
}
