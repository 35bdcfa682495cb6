/*
 * Keeps a process-wide registry of firmware packages: Add appends a package only when the list
 * holds no equal one, and KnownFirmwarePackages is a read-only view over the same list, so it
 * shows every later addition.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Zalrevel.Ble.Firmware;

namespace Zalrevel.Ble
{
    public static class FirmwarePackages
    {
        private static readonly List<FirmwarePackage> EditableFirmwarePackages = new List<FirmwarePackage>();
        public static readonly ReadOnlyCollection<FirmwarePackage> KnownFirmwarePackages = new ReadOnlyCollection<FirmwarePackage>(EditableFirmwarePackages);
        
        public static void Add(FirmwarePackage package)
        {
            if (!EditableFirmwarePackages.Contains(package))
                EditableFirmwarePackages.Add(package);
        }
        
        public static void Add(IEnumerable<FirmwarePackage> packages)
        {
            foreach (var pkg in packages)
                Add(pkg);
        }
    }
}
