/*
 * Puts a ShockLink device into its bootloader and then runs a DFU install on it. RunAsync connects
 * to the device and writes a boot config value over BLE. It then waits for a second device whose
 * advertised name contains "DfuTarg"; that device's id, not the original one, goes to the DFU
 * installation. DFU error, progress and state events are passed on to the inherited
 * FirmwareInstallation handlers. The scanner's advertisement filter, event handler and scanning
 * are put back in finally blocks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalrevel.Ble.Helpers;
using Zalrevel.Helpers;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Maintenance;
using Zalrevel.Ble.ServiceDefinitions;
using Zalrevel.Ble.ServiceDefinitions.ShockLink;
using Zalrevel.Dfu;
using Zalrevel.Dfu.EventArgs;
using Zalrevel.Dfu.Enums;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Firmware
{
	public class FirmwareInstallationOnShocklink : FirmwareInstallation
	{
		public FirmwareInstallationOnShocklink(string deviceId) : base(deviceId) { }

		public FirmwareInstallationOnShocklink(string deviceId, FirmwarePackage firmwarePackage) : base(deviceId, firmwarePackage) { }

		/// <summary>
		/// Passes the module's UpdatePackage, which is null when the module reports no available
		/// update.
		/// </summary>
		public FirmwareInstallationOnShocklink(string deviceId, FirmwareModule firmwareModule) : base(deviceId, firmwareModule.UpdatePackage)
		{
		}

		/// <summary>
		/// Picks the newest Main package that lists ShockLink as compatible, or null when none is
		/// known.
		/// </summary>
		protected override FirmwarePackage GetDefaultFirmwarePackage()
		{
			return FirmwarePackages.KnownFirmwarePackages
				.OfType<ZalrevelFirmwarePackage>()
				// CompatibleDeviceTypes is a HashSet: this HasFlag is Zalrevel.Helpers' membership
				// check on a collection, not an enum flag test.
				.Where(p => p.CompatibleDeviceTypes.HasFlag(ZalrevelDeviceType.ShockLink) && p.FirmwarePackageType == FirmwarePackageType.Main)
				.OrderByDescending(p => p.Version)
				.FirstOrDefault();
		}

		public override async Task RunAsync()
		{
			var device = await Scanner.Instance.WaitForDeviceToAppearAsync(DeviceId, 10000);
			await device.ConnectAsync();

			var deviceAppearedTcs = new TaskCompletionSource<Device>();

			// Completes the wait on the first matching advertisement and then unsubscribes itself;
			// TrySetResult keeps a repeated match from throwing.
			void SearchForDfuTargetDevice(object sender, Device e)
			{
				if (!e.Name.Contains("DfuTarg"))
					return;

				deviceAppearedTcs?.TrySetResult(e);
				Scanner.Instance.DeviceAppeared -= SearchForDfuTargetDevice;
			}

			// Subscribed before the boot write below, so a bootloader advertisement that arrives
			// right after the write is not missed.
			Scanner.Instance.DeviceAppeared += SearchForDfuTargetDevice;

			var oldDevice = device;
			var oldFilter = Scanner.Instance.AdvertisementFilter;
			Scanner.Instance.SetZalrevelAdvertisementFilter(true);

			ShockLinkConfig config = new ShockLinkConfig { ConfigEnum = ConfigEnum.Boot, Value = 0x5555 };

			device.IgnoreNextUnexpectedDisconnection = true;
#pragma warning disable 4014
			// The write is started without being awaited; RunAsync instead waits for the
			// bootloader device to advertise.
			ShockLinkServiceDefinition.Config.WriteAsync(device , config, true).FireAndForgetSafeAsync();
#pragma warning restore 4014

			try
			{
				// If no bootloader device appears within 10000 ms or the wait fails, the error is
				// logged and rethrown, so no package is staged and no DFU is started.
				device = await deviceAppearedTcs.Task.WithTimeoutInMs(10000);
				Scanner.Instance.Clean(oldDevice);
			}
			catch (Exception e)
			{
				this.Error(e);
				throw;
			}
			finally
			{
				Scanner.Instance.AdvertisementFilter = oldFilter;
				// The handler goes also when no bootloader device showed up in time.
				Scanner.Instance.DeviceAppeared -= SearchForDfuTargetDevice;
			}

			FirmwarePackageFileInfo = await AppFirmwarePackage.StageAsync();
			DfuInstallation = this.GetDfuInstallation(device.Id, FirmwarePackageFileInfo.FullName);

			DfuInstallation.ErrorOccured += DfuInstallationOnErrorOccured;
			DfuInstallation.ProgressChanged += DfuInstallationOnProgressChanged;
			DfuInstallation.StateChanged += DfuInstallationOnStateChanged;

			State = MaintenanceOperationState.Running;

			this.Info(DfuInstallation.ToDebugString(), LoggingFlags.FirmwareInstallation);

			try
			{
				device.IgnoreNextUnexpectedDisconnection = true;
				DfuInstallation.Start();
				// Awaits the inherited Task instead of returning as soon as Start has been called.
				await Task;
			}
			catch (Exception e)
			{
				this.Error(e);
				throw;
			}
			finally
			{
				// Scanning is stopped and restarted whether the DFU succeeds or throws.
				await Scanner.Instance.StopScanningForDevicesAsync();
				await Scanner.Instance.StartScanningForDevicesAsync();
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

		public async void DfuInstallationOnStateChanged(object sender, DfuState e)
		{
			await OnDfuInstallationStateChanged(e);
		}
	}
}
