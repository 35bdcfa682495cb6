/*
 * Declares the Guidelines Service: its name, its service Guid, and one CharacteristicAccessService
 * per characteristic, each built from a UUID string and a display name. The type argument of each
 * field decides the wire format. Byte and bool fields carry a single value. Guideline classes lay
 * out their own bytes, and RawGuideline types send whatever Bytes holds.
 */
using System;
using Zalrevel.Ble.Attributes;
using Zalrevel.Ble.CharacteristicAccess;

namespace Zalrevel.Ble.ServiceDefinitions
{
    /// <summary>
    /// CPR guidelines: Available is the number of guidelines, Enumeration selects the one
    /// Description shows (1-based), Activation makes a guideline number active. The settings
    /// apply to the active user-defined guideline once it is activated again.
    /// </summary>
    [ServiceDefinition]
    public static class GuidelinesServiceDefinition
    {
        public const string Name = "Guidelines Service";
        public static readonly Guid Id = Guid.Parse("5a4c0300-7c1d-4e8b-9c3a-2f60d1b3a5e4");

        /// <summary>
        /// GuidelinesDescription takes five bytes. For example, guideline 2, organisation byte 1,
        /// year 2021 (0x07E5) and user-defined gives 02 01 E5 07 01.
        /// </summary>
        public static readonly CharacteristicAccessService<Guideline.GuidelinesDescription> Description = new("5a4c0301-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Guidelines Description");
        /// <summary>
        /// For example, if Available reads 3, the valid Enumeration and Activation numbers are 1, 2
        /// and 3.
        /// </summary>
        public static readonly CharacteristicAccessService<byte> Available = new("5a4c0302-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Guidelines Available");
        public static readonly CharacteristicAccessService<byte> Enumeration = new("5a4c0303-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Guidelines Enumeration");
        public static readonly CharacteristicAccessService<byte> Activation = new("5a4c0304-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Guidelines Activation");
        /// <summary>
        /// A RawGuideline type, so the Bytes set by the caller are written unchanged; they default
        /// to an empty array.
        /// </summary>
        public static readonly CharacteristicAccessService<Guideline.CompressionCountGuideline> CompressionCount = new("5a4c0305-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Compression Count");
        /// <summary>
        /// Its type is declared under Ventilation, not Guideline, but it is a RawGuideline like the
        /// others.
        /// </summary>
        public static readonly CharacteristicAccessService<Ventilation.VentilationCountGuideline> VentilationCount = new("5a4c0306-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Ventilation Count");
        public static readonly CharacteristicAccessService<bool> CompressionHandPosition = new("5a4c0307-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Compression Hand Position");
        public static readonly CharacteristicAccessService<Guideline.CompressionInactivityGuideline> CompressionInactivity = new("5a4c0308-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Compression Inactivity");
        /// <summary>
        /// Also a raw guideline: this library gives its bytes no layout.
        /// </summary>
        public static readonly CharacteristicAccessService<Guideline.CompressionDepthGuideline> CompressionDepth = new("5a4c0309-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Compression Depth");
        /// <summary>
        /// Four bytes, each limit little-endian. For example, 300 ml and 600 ml give 2C 01 58 02.
        /// </summary>
        public static readonly CharacteristicAccessService<Guideline.VentilationVolumeGuideline> VentilationVolume = new("5a4c030a-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Ventilation Volume");
        /// <summary>
        /// Raw bytes, written as given.
        /// </summary>
        public static readonly CharacteristicAccessService<Guideline.PreVentilationGuideline> PreVentilationGuideline = new("5a4c030b-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Pre-Ventilation");
        /// <summary>
        /// Two bytes, lower limit then upper. For example, 10 and 12 per minute give 0A 0C.
        /// </summary>
        public static readonly CharacteristicAccessService<Guideline.VentilationRateGuideline> VentilationRate = new("5a4c030c-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Ventilation Rate");
    }
}
