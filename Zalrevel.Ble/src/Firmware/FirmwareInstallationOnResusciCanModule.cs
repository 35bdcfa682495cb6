/*
 * Updates a CAN module of a device in two DFU stages: first its CAN library, then its application.
 * The node, application and library IDs given at construction decide which packages are the
 * defaults and which node is put into DFU mode. RunAsync stages both packages and builds a
 * DfuInstallation for each before either starts, and both share one set of event handlers. The
 * library transfer runs first; the device is then found, connected and authenticated again for the
 * application transfer. Reported progress is the mean of both transfers, and the overridden Task
 * finishes only when both do.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Helpers;
using Zalrevel.Ble.Maintenance;
using Zalrevel.Ble.ServiceDefinitions;
using Zalrevel.Dfu;
using Zalrevel.Dfu.Enums;
using Zalrevel.Dfu.EventArgs;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Firmware
{
    public class FirmwareInstallationOnResusciCanModule : FirmwareInstallation
    {
        /// <summary>
        /// Falls back to the newest matching library package, and because the fallback argument is
        /// evaluated on every read, it follows the current CanModuleCanLibId.
        /// </summary>
        public FirmwarePackage LibFirmwarePackage
        {
            get { return GetValue<FirmwarePackage>(GetDefaultLibFirmwarePackage()); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Location of the staged library package; a change is logged, but assigning the same value
        /// again is not.
        /// </summary>
        public FileInfo FirmwarePackageFileInfoForCanLib
        {
            get { return GetValue<FileInfo>(); }
            protected set
            {
                var hasChanged = SetValue(value);
                if (hasChanged)
                {
                    this.Info($"FirmwarePackageFileInfoForCanLib = {value}", LoggingFlags.FirmwarePackages);   
                }
            }
        }

        /// <summary>
        /// Library counterpart to DfuInstallation, assigned in RunAsync before either transfer
        /// starts.
        /// </summary>
        public DfuInstallation DfuInstallationForCanLib
        {
            get { return GetValue<DfuInstallation>(); }
            protected set { SetValue(value); }
        }

        /// <summary>
        /// Node that EnterDfuModeAsync targets in both stages and that ToString prints.
        /// </summary>
        public CanModuleNodeId CanModuleNodeId
        {
            get { return GetValue<CanModuleNodeId>(); }
            protected set
            {
                var hasChanged = SetValue(value);
                if (hasChanged)
                {
                    this.Info($"{nameof(CanModuleNodeId)} = {value}", LoggingFlags.FirmwareInstallation);   
                }
            }
        }

        /// <summary>
        /// Filters the default application package; like the other ID setters, it logs only when
        /// SetValue reports a change.
        /// </summary>
        public CanModuleApplicationId CanModuleApplicationId
        {
            get { return GetValue<CanModuleApplicationId>(); }
            protected set
            {
                var hasChanged = SetValue(value);
                if (hasChanged)
                {
                    this.Info($"{nameof(CanModuleApplicationId)} = {value}", LoggingFlags.FirmwareInstallation);   
                }
            }
        }

        /// <summary>
        /// Filters the default library package in GetDefaultLibFirmwarePackage.
        /// </summary>
        public CanModuleCanLibId CanModuleCanLibId
        {
            get { return GetValue<CanModuleCanLibId>(); }
            protected set
            {
                var hasChanged = SetValue(value);
                if (hasChanged)
                {
                    this.Info($"{nameof(CanModuleCanLibId)} = {value}", LoggingFlags.FirmwareInstallation);   
                }
            }
        }

        /// <summary>
        /// WhenAll completes only after both transfers complete and faults if either faults, so
        /// both installations must already be assigned, which RunAsync does before starting either
        /// one.
        /// </summary>
        public override Task Task => Task.WhenAll(DfuInstallationForCanLib.Task, DfuInstallation.Task);

        protected override FirmwarePackage GetDefaultFirmwarePackage()
        {
            // Newest CanModuleApp package for ResusciAnneMk2 whose application ID equals
            // CanModuleApplicationId, or null when none match.
            return FirmwarePackages.KnownFirmwarePackages.OfType<ZalrevelFirmwarePackage>()
                .Where(p => p.CompatibleDeviceTypes.HasFlag(ZalrevelDeviceType.ResusciAnneMk2))
                .Where(p => p.FirmwarePackageType == FirmwarePackageType.CanModuleApp && p.CanModuleApplicationId == CanModuleApplicationId)
                .OrderByDescending(p => p.Version)
                .FirstOrDefault();
        }

        protected FirmwarePackage GetDefaultLibFirmwarePackage()
        {
            // Same selection for CanModuleLib packages, matched on CanModuleCanLibId instead.
            return FirmwarePackages.KnownFirmwarePackages.OfType<ZalrevelFirmwarePackage>()
                .Where(p => p.CompatibleDeviceTypes.HasFlag(ZalrevelDeviceType.ResusciAnneMk2))
                .Where(p => p.FirmwarePackageType == FirmwarePackageType.CanModuleLib && p.CanModuleCanLibId == CanModuleCanLibId)
                .OrderByDescending(p => p.Version)
                .FirstOrDefault();
        }

        public FirmwareInstallationOnResusciCanModule(string deviceId, CanModuleNodeId canModuleNodeId, CanModuleApplicationId canModuleApplicationId,
            CanModuleCanLibId canModuleCanLibId) : base(deviceId)
        {
            // The IDs are set only after the base constructor has returned.
            CanModuleNodeId = canModuleNodeId;
            CanModuleApplicationId = canModuleApplicationId;
            CanModuleCanLibId = canModuleCanLibId;
        }

        public FirmwareInstallationOnResusciCanModule(string deviceId, CanModuleNodeId canModuleNodeId, CanModuleApplicationId canModuleApplicationId,
            CanModuleCanLibId canModuleCanLibId, FirmwarePackage libFirmwarePackage, FirmwarePackage appFirmwarePackage) : base(deviceId, appFirmwarePackage)
        {
            CanModuleNodeId = canModuleNodeId;
            CanModuleApplicationId = canModuleApplicationId;
            CanModuleCanLibId = canModuleCanLibId;
            // The library package is stored after the IDs have been set.
            LibFirmwarePackage = libFirmwarePackage;
        }
        
        /// <summary>
        /// Takes the node, application and library IDs plus both update packages from the
        /// FirmwareModule.
        /// </summary>
        public FirmwareInstallationOnResusciCanModule(string deviceId, FirmwareModule firmwareModule) : 
            this(deviceId, firmwareModule.CanModuleNodeId, firmwareModule.CanModuleApplicationId, firmwareModule.CanModuleCanLibId, firmwareModule.LibUpdatePackage, firmwareModule.UpdatePackage)
        {
        }

        public override async Task RunAsync()
        {
            var scanner = Scanner.Instance;
            var device = await scanner.WaitForDeviceToAppearAsync(DeviceId, 10000);
            await device.ConnectAsync();
            // DFU mode can be requested only once authenticated.
            await device.AuthenticateIfNeededAsync();

            // The two packages are staged under different names, app.zip and lib.zip, so their
            // local files stay distinct.
            FirmwarePackageFileInfo = await AppFirmwarePackage.StageAsync("app.zip");
            DfuInstallation = GetDfuInstallation(FirmwarePackageFileInfo.FullName);
            DfuInstallation.ErrorOccured += DfuInstallationOnErrorOccured;
            DfuInstallation.ProgressChanged += DfuInstallationOnProgressChanged;
            DfuInstallation.StateChanged += DfuInstallationOnStateChanged;

            FirmwarePackageFileInfoForCanLib = await LibFirmwarePackage.StageAsync("lib.zip");
            DfuInstallationForCanLib = GetDfuInstallation(FirmwarePackageFileInfoForCanLib.FullName);
            // Both installations share these handlers, so events from either stage reach the same
            // progress and state logic.
            DfuInstallationForCanLib.ErrorOccured += DfuInstallationOnErrorOccured;
            DfuInstallationForCanLib.ProgressChanged += DfuInstallationOnProgressChanged;
            DfuInstallationForCanLib.StateChanged += DfuInstallationOnStateChanged;

            // Running is set once for the whole two-stage run.
            State = MaintenanceOperationState.Running;

            // Set before the first DFU-mode request; the second stage sets it again before its own
            // request.
            device.IgnoreNextUnexpectedDisconnection = true;
            
            //1st step: update the lib firmware
            await device.EnterDfuModeAsync(CanModuleNodeId, FirmwareLevel.CanLibrary);
            await Task.Delay(2000); //needed to avoid the 'ConnectionIsAlreadyInProgress' error
            
            this.Info(DfuInstallationForCanLib.ToDebugString(), LoggingFlags.FirmwareInstallation);
            try
            {
                // The library transfer must complete before the application stage begins; if it
                // fails, the exception is rethrown and the application stage never runs.
                DfuInstallationForCanLib.Start();
                await DfuInstallationForCanLib.Task;
            }
            catch (Exception ex)
            {
                this.Error(ex, "NoFlag");
                throw;
            }
            finally
            {
                await scanner.StopScanningForDevicesAsync(); //restart the scanning process in order to emulate the cache being cleared
                await scanner.StartScanningForDevicesAsync();
            }
            //2nd step: enter in DFU mode and update the application firmware
            device = await scanner.WaitForDeviceToAppearAsync(DeviceId); //We need to wait for the device to reconnect
            await device.ConnectAsync();
            await device.AuthenticateIfNeededAsync();
            
            device.IgnoreNextUnexpectedDisconnection = true;
            await device.EnterDfuModeAsync(CanModuleNodeId, FirmwareLevel.CanModuleApplication);
            await Task.Delay(2000); //needed to avoid the 'ConnectionIsAlreadyInProgress' error
            
            this.Info(DfuInstallation.ToDebugString(), LoggingFlags.FirmwareInstallation);
            try
            {
                // Starting the application transfer only now keeps the two transfers strictly
                // sequential.
                DfuInstallation.Start();
                await DfuInstallation.Task;
            }
            catch (Exception ex)
            {
                this.Error(ex, "NoFlag");
                throw;
            }
            finally
            {
                await scanner.StopScanningForDevicesAsync(); //restart the scanning process in order to emulate the cache being cleared
                await scanner.StartScanningForDevicesAsync();
            }
        }

        public void DfuInstallationOnErrorOccured(object sender, DfuErrorEventArgs e)
        {
            OnDfuError(e.Message, e.Error);
        }

        public void DfuInstallationOnProgressChanged(object sender, DfuProgressChangedEventArgs e)
        {
            // Ignores the event's value and averages the two installations' Progress, so a library
            // at 100 and an application at 40 give 70. Both installations are assigned before
            // either starts, so neither is null when this runs.
            Progress = (DfuInstallationForCanLib.Progress + DfuInstallation.Progress) / 2;
        }

        public async void DfuInstallationOnStateChanged(object sender, DfuState e)
        {
            // Logs the state as its name followed by its numeric value in parentheses.
            this.Info($"{e} ({(int)e})", LoggingFlags.FirmwareInstallation);

            // Only Aborted is acted on, by reporting it through OnError with OperationCancelled;
            // every other state is only logged.
            if (e == DfuState.Aborted) //unfortunately this is not propagated down the stack
            {
                OnError("Aborted", BluetoothStatus.OperationCancelled);
                return;                
            }
        }

        public override string ToString()
        {
            // Produces the device ID followed by the node's name and, in parentheses, its numeric
            // value.
            return $"Installation on {DeviceId}, {CanModuleNodeId} ({(int) CanModuleNodeId})";
        }
    }
}
