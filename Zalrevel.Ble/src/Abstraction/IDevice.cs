/*
 * Contract for one remote device. It covers identity and last-seen time, the latest advertisement,
 * connection state with events and waits, authentication, sound, battery, firmware and CAN-module
 * inventory, DFU control, naming and GATT service lookup. Several values appear twice, as a
 * property and as a Read...Async method of the same type, such as AudioVolume and
 * ReadAudioVolumeAsync. Connection state is available as an enum with its change event and as four
 * boolean shortcuts. INotifyPropertyChanged lets bindings follow the properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Constants;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Firmware;
using Zalrevel.Ble.Maintenance;
using Zalrevel.Ble.ServiceDefinitions;
using Zalrevel.Ble.ServiceDefinitions.DfuControl;
using Zalrevel.Ble.ServiceDefinitions.ModuleInformation;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Abstraction
{
    public interface IDevice : ILoggableObject, INotifyPropertyChanged
    {
        #region async operations

        bool IsBusy { get; }

        #endregion

        #region logic

        string Id { get; }

        ZalrevelDeviceType DeviceType { get; }

        ManufacturerIdConstants Manufacturer { get; }

        DateTime LastSeen { get; }

        #endregion

        #region bluetooth

        // ReSharper disable StaticMemberInGenericType
        event EventHandler<BluetoothStatus> BluetoothError;
        // ReSharper restore StaticMemberInGenericType

        #endregion

        #region advertisement data

        AdvertisementInfo AdvertisementInfo { get; }
        
        event EventHandler<AdvertisementInfo> AdvertisementInfoReceived;

        /// <summary>
        /// The default timeout is 3000 ms, a unit given by the parameter name.
        /// </summary>
        Task<AdvertisementInfo> WaitForNewAdvertisementInfoAsync(int timeoutInMs = 3000);
        #endregion

        #region sound stuff

        double AudioVolume { get; }

        Task<double> ReadAudioVolumeAsync();

        Task SetAudioVolumeAsync(double audioVolume, bool silentUpdate = false);

        Task BeepAsync();

        /// <summary>
        /// The int overload lets a caller pass a sound number without a Sound value.
        /// </summary>
        Task PlaySoundAsync(Sound sound);
        
        Task PlaySoundAsync(int sound);

        #endregion

        #region authentication stuff

        bool IsAuthenticated { get; }

        Task AuthenticateIfNeededAsync();

        #endregion;

        #region battery level

        double BatteryLevelPercent { get; }

        BatteryLevel BatteryLevelEnum { get; }

        Task<double> ReadBatteryLevelAsync();

        #endregion

        #region connection handling

        ConnectionState ConnectionState { get; }

        event EventHandler Connected;

        event EventHandler Disconnected;

        /// <summary>
        /// UnexpectedDisconnection is a separate event from Disconnected, so listeners can tell the
        /// two cases apart.
        /// </summary>
        event EventHandler UnexpectedDisconnection;
        
        event EventHandler<ConnectionState> ConnectionStateChanged;

        bool IsConnected { get; }

        bool IsDisconnected { get; }

        bool IsConnecting { get; }

        bool IsDisconnecting { get; }

        /// <summary>
        /// The default of -1 equals the value of Timeout.Infinite; the parameter name gives no
        /// unit.
        /// </summary>
        Task WaitForConnectionState(ConnectionState state, int timeout = -1);

        /// <summary>
        /// Connect and disconnect report success as a bool, alongside the Connected, Disconnected
        /// and ConnectionStateChanged events.
        /// </summary>
        Task<bool> ConnectAsync();

        Task<bool> DisconnectAsync();

        #endregion

        #region firmware module

        /// <summary>
        /// RunFirmwareInstallationAsync takes the FirmwareInstallation that
        /// IFirmwareModule.GetFirmwareInstallation builds.
        /// </summary>
        FirmwareModule GetNextModuleToUpdate();

        Task RunFirmwareInstallationAsync(FirmwareInstallation firmwareInstallation);

        #endregion

        #region firmware version

        FirmwareUpdateState FirmwareUpdateState { get; }

        Version FirmwareVersion { get; }

        Task<Version> ReadFirmwareVersionAsync();

        #endregion

        #region can modules

        /// <summary>
        /// Both inventories are ReadOnlyCollection, so callers cannot add or remove entries through
        /// these references.
        /// </summary>
        ReadOnlyCollection<CanModuleDefinition> CanModuleDefinitions { get; }

        Task<ReadOnlyCollection<CanModuleDefinition>> ReadCanModuleDefinitionsAsync();

        ReadOnlyCollection<FirmwareModule> FirmwareModules { get; }

        Task<ReadOnlyCollection<FirmwareModule>> ReadFirmwareModulesAsync();

        #endregion

        #region serial number

        /// <summary>
        /// The advertised, current and cached names sit beside the serial number; RenameAsync is
        /// the only member here that takes a new name.
        /// </summary>
        string AdvertisedName { get; }

        string Name { get; }

        string CachedName { get; }

        string SerialNumber { get; }

        Task<string> ReadSerialNumberAsync();

        Task RenameAsync(string newName);

        #endregion

        #region maintenance

        bool IsMaintenanceRequired { get; }

        MaintenanceOperation GetRequiredMaintenanceOperation();

        #endregion

        #region dfu mode

        bool IsInDfuMode { get; }

        Task<bool> ReadIsInDfuModeAsync();

        /// <summary>
        /// Entering DFU mode targets a CAN node and firmware level, and states up front whether to
        /// leave DFU mode after the update. ExitDfuModeAsync leaves it explicitly.
        /// </summary>
        Task<bool> EnterDfuModeAsync(CanModuleNodeId canModuleNodeId, FirmwareLevel firmwareLevel, bool shouldExitDfuModeAfterUpdate);

        Task<bool> ExitDfuModeAsync();

        Task<bool> WriteDfuControlObjectAsync(DfuControlObject dfuObject);

        /// <summary>
        /// Both writers take a DfuControlObject; one returns a bool and the other a
        /// DfuControlResult.
        /// </summary>
        Task<DfuControlResult> WriteDfuControlObjectWithResultAsync(DfuControlObject dfuObject);

        #endregion

        #region services

        Task ClearServicesAsync();

        /// <summary>
        /// Both flags default to false, so characteristics are explored only on request. Clearing
        /// can also be done on its own through ClearServicesAsync.
        /// </summary>
        Task ExploreServicesAsync(bool clearBeforeExploring = false, bool exploreCharacteristicsToo = false);

        Task<bool> HasServiceAsync(Guid id);

        /// <summary>
        /// Lookups come in predicate and Guid forms; GetServicesAsync's predicate defaults to null.
        /// </summary>
        Task<Service> GetServiceOrDefaultAsync(Func<Service, bool> filter);

        Task<Service> GetServiceOrDefaultAsync(Guid id);

        Task<IEnumerable<Service>> GetServicesAsync(Func<Service, bool> filter = null);

        Task<IEnumerable<Service>> GetServicesAsync(Guid id);

        #endregion

        #region readonly props

        /// <summary>
        /// Signal strength is given three ways: raw dBm, a percentage and a SignalStrength band.
        /// </summary>
        int SignalStrengthDbm { get; }

        double SignalStrengthPercent { get; }

        SignalStrength SignalStrengthEnum { get; }

        #endregion
    }
}
