/*
 * Contract for one firmware module on a device, identified by device id and type, module type and
 * CAN identifiers. It reports installed application and library versions, the packages compatible
 * with each and the highest of each available, plus update flags and packages.
 * GetFirmwareInstallation builds what IDevice.RunFirmwareInstallationAsync consumes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Firmware;
using Zalrevel.Ble.ServiceDefinitions;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Abstraction
{
    public interface IFirmwareModule : ILoggableObject, INotifyPropertyChanged
    {
        string DeviceId { get; }

        ZalrevelDeviceType DeviceType { get; }

        FirmwareModuleType FirmwareModuleType { get; }

        Version Version { get; }

        Version LibVersion { get; }

        List<ZalrevelFirmwarePackage> CompatiblePackages { get; }

        List<ZalrevelFirmwarePackage> LibCompatiblePackages { get; }

        ZalrevelFirmwarePackage HighestPackageAvailable { get; }

        ZalrevelFirmwarePackage HighestLibPackageAvailable { get; }

        /// <summary>
        /// Both packages are optional, and returnNullIfUpToDate is true by default, so a null
        /// result has to be expected.
        /// </summary>
        FirmwareInstallation GetFirmwareInstallation(FirmwarePackage appFirmwarePackage = null, FirmwarePackage libFirmwarePackage = null, bool returnNullIfUpToDate = true);

        #region can module

        CanModuleApplicationId CanModuleApplicationId { get; }

        CanModuleNodeId CanModuleNodeId { get; }

        CanModuleBoardType CanModuleBoardType { get; }

        CanModuleCanLibId CanModuleCanLibId { get; }

        #endregion

        #region update

        bool IsAppUpdateAvailable { get; }

        bool IsLibUpdateAvailable { get; }

        bool IsUpdateAvailable { get; }

        ZalrevelFirmwarePackage UpdatePackage { get; }

        ZalrevelFirmwarePackage LibUpdatePackage { get; }

        #endregion
    }
}
