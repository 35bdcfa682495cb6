using System.IO;
using System.Threading.Tasks;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Maintenance;
using Zalrevel.Dfu;
using Zalrevel.Dfu.Enums;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Firmware
{
    /// <summary>
    /// Base of the installations: the package to install (the newest known one unless given),
    /// the staged file, and the DFU transfer whose events drive State, Progress and Task.
    /// </summary>
    public abstract class FirmwareInstallation : MaintenanceOperation
    {
        protected FirmwareInstallation(string deviceId) : base(deviceId)
        {
        }

        protected FirmwareInstallation(string deviceId, FirmwarePackage firmwarePackage) : base(deviceId)
        {
            AppFirmwarePackage = firmwarePackage;
        }

        protected abstract FirmwarePackage GetDefaultFirmwarePackage();

        /// <summary>
        /// Falls back to the default package when none was given.
        /// </summary>
        public FirmwarePackage AppFirmwarePackage
        {
            get => GetValue<FirmwarePackage>(GetDefaultFirmwarePackage());
            set => SetValue(value);
        }

        public FileInfo FirmwarePackageFileInfo
        {
            get => GetValue<FileInfo>();
            protected set { if (SetValue(value)) this.Info($"FirmwarePackageFileInfo = {value}", LoggingFlags.FirmwarePackages); }
        }

        public DfuInstallation DfuInstallation
        {
            get => GetValue<DfuInstallation>();
            protected set => SetValue(value);
        }

        protected DfuInstallation GetDfuInstallation(string filePath) => GetDfuInstallation(DeviceId, filePath);

        protected DfuInstallation GetDfuInstallation(string deviceId, string filePath) => new DfuInstallation(deviceId, filePath);

        protected void OnDfuError(string message, int error)
        {
            OnError($"{message} (DFU error {error})", BluetoothStatus.InternalError);
        }

        /// <summary>
        /// Percent from the DFU, 0 to 100.
        /// </summary>
        protected void OnDfuProgress(int percent)
        {
            Progress = percent / 100.0;
        }

        protected Task OnDfuInstallationStateChanged(DfuState state)
        {
            this.Info($"{state} ({(int)state})", LoggingFlags.FirmwareInstallation);
            if (state == DfuState.Completed) OnSuccess();
            else if (state == DfuState.Aborted) OnError("Aborted", BluetoothStatus.OperationCancelled);
            return Task.CompletedTask;
        }
    }
}
