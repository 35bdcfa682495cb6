/*
 * Updates a device whose package list matches the LittleAnneMk1 flag with a single DFU transfer.
 * RunAsync finds and connects the device, checks whether it already reports DFU mode, and
 * authenticates it only when it does not. It then stages the package to a local file, builds a
 * DfuInstallation from that file and wires its error, progress and state events to handlers that
 * forward into the base class. The transfer is started and awaited, and scanning is restarted
 * whether it succeeds or fails.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Helpers;
using Zalrevel.Ble.Maintenance;
using Zalrevel.Dfu.Enums;
using Zalrevel.Dfu.EventArgs;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Firmware
{
    public class FirmwareInstallationOnLittle : FirmwareInstallation
    {
        public FirmwareInstallationOnLittle(string deviceId) : base(deviceId)
        {
        }
        
        public FirmwareInstallationOnLittle(string deviceId, FirmwarePackage firmwarePackage) : base(deviceId, firmwarePackage)
        {
        }

        public FirmwareInstallationOnLittle(string deviceId, FirmwareModule firmwareModule) : base(deviceId, firmwareModule.UpdatePackage)
        {
        }

        protected override FirmwarePackage GetDefaultFirmwarePackage()
        {
            // Picks the newest known Main package whose compatible-device flags include
            // LittleAnneMk1, and returns null when none match; HasFlag also accepts packages
            // marked compatible with several device types.
            return FirmwarePackages.KnownFirmwarePackages.OfType<ZalrevelFirmwarePackage>()
                .Where(p => p.CompatibleDeviceTypes.HasFlag(ZalrevelDeviceType.LittleAnneMk1))
                .Where(p => p.FirmwarePackageType == FirmwarePackageType.Main)
                .OrderByDescending(p => p.Version)
                .FirstOrDefault();
        }

        public override async Task RunAsync()
        {
            var scanner = Scanner.Instance;
            // The device must be seen by the scanner within the 10000 timeout before any
            // connection is attempted.
            var device = await scanner.WaitForDeviceToAppearAsync(DeviceId, 10000);
            await device.ConnectAsync();
            await device.ReadIsInDfuModeAsync();
            
            if (device.IsInDfuMode) //just in case the device is already in DFU mode
            {
                await device.DisconnectAsync(); //we cannot just connect to the service as the device might have been in DFU mode for more than 10sec
            }
            else
            {
                await device.AuthenticateIfNeededAsync();
            }
            
            // Set on both branches above, after the DFU-mode check and before staging and starting
            // the transfer.
            device.IgnoreNextUnexpectedDisconnection = true;
            // Staging must finish first because GetDfuInstallation receives the staged file's full
            // path.
            FirmwarePackageFileInfo = await AppFirmwarePackage.StageAsync("package.zip");

            DfuInstallation = GetDfuInstallation(FirmwarePackageFileInfo.FullName);
            // Handlers are attached before Start so that events raised as soon as the transfer
            // begins reach them.
            DfuInstallation.ErrorOccured += DfuInstallationOnErrorOccured;
            DfuInstallation.ProgressChanged += DfuInstallationOnProgressChanged;
            DfuInstallation.StateChanged += DfuInstallationOnStateChanged;
            
            State = MaintenanceOperationState.Running;
            this.Info(DfuInstallation.ToDebugString(), LoggingFlags.FirmwareInstallation);
            try
            {
                DfuInstallation.Start();
                await DfuInstallation.Task;
            }
            catch (Exception ex)
            { 
                // The exception is logged and rethrown with a bare throw, so callers still see the
                // original stack trace and the finally block still runs.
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
        /// async void is needed to fit the event signature, so the event raiser does not wait for
        /// the base handler to complete.
        /// </summary>
        public async void DfuInstallationOnStateChanged(object sender, DfuState e)
        {
            await OnDfuInstallationStateChanged(e);
        }
    }
}
