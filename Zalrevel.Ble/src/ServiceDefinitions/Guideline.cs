using System;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Helpers;

namespace Zalrevel.Ble.ServiceDefinitions
{
    /// <summary>
    /// Values of the guidelines service.
    /// </summary>
    public static class Guideline
    {
        /// <summary>
        /// The active guideline: number, organisation, year (two little-endian bytes) and whether
        /// the user made it.
        /// </summary>
        public class GuidelinesDescription : IPredefinedReadableCharacteristicObject, IPredefinedWritableCharacteristicObject
        {
            public byte Number { get; set; }

            public GuidelinesOrganisation Organization { get; set; }

            public int Year { get; set; }

            public bool IsUserDefined { get; set; }

            public void FromByteArray(byte[] byteArray)
            {
                Number = byteArray.ToByte(0);
                Organization = (GuidelinesOrganisation)byteArray.ToByte(1);
                Year = byteArray.ToUInt16(2);
                IsUserDefined = byteArray.ToBoolean(4);
            }

            public byte[] ToByteArray() => new[] { Number, (byte)Organization, (byte)Year, (byte)(Year >> 8), (byte)(IsUserDefined ? 1 : 0) };
        }

        /// <summary>
        /// Minimum and maximum ventilation volume in millilitres, two little-endian bytes each.
        /// </summary>
        public class VentilationVolumeGuideline : IPredefinedWritableCharacteristicObject
        {
            public ushort MinVentilationVolumeInMl { get; set; }

            public ushort MaxVentilationVolumeInMl { get; set; }

            public byte[] ToByteArray() => new[] { (byte)MinVentilationVolumeInMl, (byte)(MinVentilationVolumeInMl >> 8), (byte)MaxVentilationVolumeInMl, (byte)(MaxVentilationVolumeInMl >> 8) };
        }

        /// <summary>
        /// Lower and upper ventilation rate per minute, one byte each.
        /// </summary>
        public class VentilationRateGuideline : IPredefinedWritableCharacteristicObject
        {
            public byte LowerLimit { get; set; }

            public byte UpperLimit { get; set; }

            public byte[] ToByteArray() => new[] { LowerLimit, UpperLimit };
        }

        /// <summary>
        /// A guideline setting whose fields this library does not interpret: its bytes are written
        /// as they are.
        /// </summary>
        public abstract class RawGuideline : IPredefinedWritableCharacteristicObject
        {
            public byte[] Bytes { get; set; } = Array.Empty<byte>();

            public byte[] ToByteArray() => Bytes;
        }

        public class CompressionCountGuideline : RawGuideline
        {
        }

        public class CompressionInactivityGuideline : RawGuideline
        {
        }

        public class CompressionDepthGuideline : RawGuideline
        {
        }

        public class PreVentilationGuideline : RawGuideline
        {
        }
    }

    public static class Ventilation
    {
        public class VentilationCountGuideline : Guideline.RawGuideline
        {
        }
    }
}
