/*
 * Updates the main firmware of a device matched by the ResusciAnneMk2 flag with one DFU transfer.
 * RunAsync finds, connects and authenticates the device, then stages the package and builds a
 * DfuInstallation whose events go to handlers that forward to the base class. It starts the
 * transfer, awaits the installation's Task property and restarts scanning afterwards, whether the
 * transfer succeeded or failed.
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
    public class FirmwareInstallationOnResusciMain : FirmwareInstallation
    {
        public FirmwareInstallationOnResusciMain(string deviceId) : base(deviceId)
        {
        }
        
        public FirmwareInstallationOnResusciMain(string deviceId, FirmwarePackage firmwarePackage) : base(deviceId, firmwarePackage)
        {
        }
        
        public FirmwareInstallationOnResusciMain(string deviceId, FirmwareModule firmwareModule) : base(deviceId, firmwareModule.UpdatePackage)
        {
        }

        protected override FirmwarePackage GetDefaultFirmwarePackage()
        {
            // Newest known Main package compatible with ResusciAnneMk2, or null when nothing
            // matches.
            return FirmwarePackages.KnownFirmwarePackages.OfType<ZalrevelFirmwarePackage>()
                .Where(p => p.CompatibleDeviceTypes.HasFlag(ZalrevelDeviceType.ResusciAnneMk2))
                .Where(p => p.FirmwarePackageType == FirmwarePackageType.Main)
                .OrderByDescending(p => p.Version)
                .FirstOrDefault();
        }

        public override async Task RunAsync()
        {
            var scanner = Scanner.Instance;
            // The device must be found within the 10000 timeout passed to the scanner.
            var device = await scanner.WaitForDeviceToAppearAsync(DeviceId, 10000);
            await device.ConnectAsync();
            await device.AuthenticateIfNeededAsync();
            
            // Staging must complete first because GetDfuInstallation takes the staged file's full
            // path.
            FirmwarePackageFileInfo = await AppFirmwarePackage.StageAsync("package.zip");
            DfuInstallation = GetDfuInstallation(FirmwarePackageFileInfo.FullName);
            DfuInstallation.ErrorOccured += DfuInstallationOnErrorOccured;
            DfuInstallation.ProgressChanged += DfuInstallationOnProgressChanged;
            DfuInstallation.StateChanged += DfuInstallationOnStateChanged;

            // Running is set only after the installation is built and its handlers are attached.
            State = MaintenanceOperationState.Running;
            this.Info(DfuInstallation.ToDebugString(), LoggingFlags.FirmwareInstallation);
            try
            {
                // Set inside the try, immediately before Start.
                device.IgnoreNextUnexpectedDisconnection = true;
                
                DfuInstallation.Start();
                // Awaits this object's Task property rather than DfuInstallation.Task.
                await Task;
            }
            catch (Exception ex)
            {                    
                // Logged and rethrown unchanged, and the finally block still restarts scanning.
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
        /// async void matches the event signature, so the raiser does not await the base handler.
        /// </summary>
        public async void DfuInstallationOnStateChanged(object sender, DfuState e)
        {
            await OnDfuInstallationStateChanged(e);
        }
    }
}
