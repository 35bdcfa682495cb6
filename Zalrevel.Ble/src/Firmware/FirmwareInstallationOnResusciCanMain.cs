/*
 * Updates the main application of a device matched by the ResusciAnneMk2 flag through the
 * CAN-library level of DFU. RunAsync connects only when the device it finds is disconnected, then
 * authenticates it, requests DFU mode for CanModuleNodeId.MainApplication and pauses. After that
 * it stages the package, builds a DfuInstallation and routes that installation's error, progress
 * and state events into the base class. The transfer is started and the installation's own Task
 * property is awaited, and afterwards scanning is restarted on success or failure.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Helpers;
using Zalrevel.Ble.Maintenance;
using Zalrevel.Ble.ServiceDefinitions;
using Zalrevel.Dfu.Enums;
using Zalrevel.Dfu.EventArgs;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Firmware
{
    public class FirmwareInstallationOnResusciCanMain : FirmwareInstallation
    {
        public FirmwareInstallationOnResusciCanMain(string deviceId) : base(deviceId)
        {
        }
        
        public FirmwareInstallationOnResusciCanMain(string deviceId, FirmwarePackage firmwarePackage) : base(deviceId, firmwarePackage)
        {
        }
        
        public FirmwareInstallationOnResusciCanMain(string deviceId, FirmwareModule firmwareModule) : base(deviceId, firmwareModule.UpdatePackage)
        {
        }

        protected override FirmwarePackage GetDefaultFirmwarePackage() //used to determine the firmware package to upgrade to
        {
            // Newest known CanMain-type package compatible with ResusciAnneMk2, or null when the
            // known list has no match.
            return FirmwarePackages.KnownFirmwarePackages.OfType<ZalrevelFirmwarePackage>()
                .Where(p => p.CompatibleDeviceTypes.HasFlag(ZalrevelDeviceType.ResusciAnneMk2))
                .Where(p => p.FirmwarePackageType == FirmwarePackageType.CanMain)
                .OrderByDescending(p => p.Version)
                .FirstOrDefault();
        }

        public override async Task RunAsync()
        {
            var scanner = Scanner.Instance;
            var device = await scanner.WaitForDeviceToAppearAsync(DeviceId, 10000);
            // Connecting is skipped when the scanner hands back a device that is already
            // connected.
            if (device.IsDisconnected)
            {
                await device.ConnectAsync();
            }

            // Set before authentication and the DFU-mode request, and set a second time inside the
            // try just before Start.
            device.IgnoreNextUnexpectedDisconnection = true;
            await device.AuthenticateIfNeededAsync();
            // The DFU-mode request comes only after authentication, and the pause below follows it
            // before the transfer opens a new connection.
            await device.EnterDfuModeAsync(CanModuleNodeId.MainApplication, FirmwareLevel.CanLibrary, true);
            await Task.Delay(1000); //to avoid the 'ConnectionIsAlreadyInProgress' error
            
            FirmwarePackageFileInfo = await AppFirmwarePackage.StageAsync("package.zip");

            DfuInstallation = GetDfuInstallation(FirmwarePackageFileInfo.FullName);
            DfuInstallation.ErrorOccured += DfuInstallationOnErrorOccured;
            DfuInstallation.ProgressChanged += DfuInstallationOnProgressChanged;
            DfuInstallation.StateChanged += DfuInstallationOnStateChanged;
            
            State = MaintenanceOperationState.Running;
            this.Info(DfuInstallation.ToDebugString(), LoggingFlags.FirmwareInstallation);
            try
            {
                // Set once more after the DFU-mode switch, immediately before the transfer starts.
                device.IgnoreNextUnexpectedDisconnection = true;
                DfuInstallation.Start();
                // Awaits this installation's Task property rather than DfuInstallation.Task
                // directly.
                await Task;
            }
            catch (Exception ex)
            { 
                // Logged and then rethrown unchanged, and the finally block still restarts
                // scanning.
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
            OnDfuProgress(e.Progress);
        }

        /// <summary>
        /// async void to fit the event signature, so the raiser cannot await the base handler.
        /// </summary>
        public async void DfuInstallationOnStateChanged(object sender, DfuState e)
        {
            await OnDfuInstallationStateChanged(e);
        }
    }
}
