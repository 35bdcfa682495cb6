using System;
using System.Reflection;
using System.Collections.Generic;

using Zalrevel.Ble.Constants.Enums;

namespace Zalrevel.Ble.Firmware.Others
{
    public static class Packages
    {
        /// <summary>
        /// Holds a single Main package for ShockLink devices, read from this assembly.
        /// </summary>
        public static List<ZalrevelFirmwarePackage> Latest { get; } = new List<ZalrevelFirmwarePackage>() { new ZalrevelFirmwarePackage(typeof(Packages).Assembly, "fw_shocklink_ble_1.10.0.25.zip", new HashSet<ZalrevelDeviceType> { ZalrevelDeviceType.ShockLink }, FirmwarePackageType.Main, new Version(1, 10, 0, 25) ) };

        /// <summary>
        /// Built once from Latest's contents at type initialization; adding to Latest afterwards
        /// does not change All, and the reverse holds too.
        /// </summary>
        public static List<ZalrevelFirmwarePackage> All { get; } = new List<ZalrevelFirmwarePackage>(Latest);
    }
}
