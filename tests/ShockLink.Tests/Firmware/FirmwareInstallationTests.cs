/*
 * Runs firmware installations and DFU-mode maintenance operations against simulated devices. A
 * ShockLink is updated through its separate DFU target. The Little, Resusci main, CAN main and CAN
 * module installations send the package to a peripheral from NewDfuDevice, which queues each file
 * it validates. AssertReceived compares those files byte for byte with the installation's package
 * file. The DfuControl writes recorded by AddDfuControl show which DFU mode requests were made and
 * in what order.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using ShockLink.Tests.Ble;
using ShockLinkDevice;
using Xunit;
using Zalrevel.Ble;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Firmware;
using Zalrevel.Ble.Maintenance;
using Zalrevel.Ble.ServiceDefinitions;
using static ShockLink.Tests.Firmware.FirmwareDevices;

namespace ShockLink.Tests.Firmware
{
    /// <summary>
    /// Shares the scanner, radio and firmware packages with the other test class, so they run one
    /// at a time.
    /// </summary>
    [Collection("Serial")]
    public class FirmwareInstallationTests
    {
        /// <summary>
        /// FirmwareDevices.Reset also grants storage permission and adds the firmware packages
        /// before each test.
        /// </summary>
        public FirmwareInstallationTests() => Reset();

        private static void AssertReceived(ConcurrentQueue<byte[]> received, FirmwareInstallation installation, int count = 1)
        {
            // Polls up to 5000 ms until exactly count files have arrived, then requires every one
            // to equal the package file byte for byte.
            Assert.True(SpinWait.SpinUntil(() => received.Count == count, 5000));
            Assert.All(received, file => Assert.Equal(File.ReadAllBytes(installation.FirmwarePackageFileInfo.FullName), file));
        }

        [Fact]
        public async Task AnOlderShockLinkIsUpdatedThroughItsDfuTargetAndThenHasNoUpdate()
        {
            var shockLink = new SimulatedShockLink("5A:4C:00:00:20:01", "ShockLink 20", new Version(1, 9, 0, 0));
            var device = await shockLink.Peripheral.ConnectAsync();
            await device.ReadFirmwareModulesAsync();
            var module = device.GetNextModuleToUpdate();
            Assert.Equal(FirmwareModuleType.Main, module.FirmwareModuleType);
            Assert.Equal(FirmwareUpdateState.UpdateAvailable, device.FirmwareUpdateState);
            // A ShockLink's main module is installed through the ShockLink-specific installation
            // type.
            var installation = Assert.IsType<FirmwareInstallationOnShocklink>(module.FirmwareInstallation);

            await device.RunFirmwareInstallationAsync(installation).WaitAsync(LongTimeout);

            Assert.Equal(MaintenanceOperationState.Succeeded, installation.State);
            // The package went to the DFU target's address, not to the ShockLink peripheral
            // itself.
            Assert.Equal(shockLink.DfuTarget.Address, installation.DfuInstallation.DeviceAddress);
            // Connects again and rereads the modules to see the version after installation.
            var updated = await shockLink.Peripheral.ConnectAsync();
            await updated.ReadFirmwareModulesAsync();
            Assert.Equal(new Version(1, 10, 0, 25), updated.FirmwareVersion);
            Assert.Equal(FirmwareUpdateState.NoUpdateNeeded, updated.FirmwareUpdateState);
            Assert.Null(updated.GetNextModuleToUpdate());
        }

        [Fact]
        public async Task AShockLinkWhoseDfuTargetIsLostEndsFailed()
        {
            var shockLink = new SimulatedShockLink("5A:4C:00:00:21:01", "ShockLink 21", new Version(1, 0));
            var device = await shockLink.Peripheral.ConnectAsync();
            await device.ReadFirmwareModulesAsync();
            var installation = device.GetNextModuleToUpdate().FirmwareInstallation;
            installation.PropertyChanged += (sender, e) =>
            {
                // Takes the DFU target out of range at the first progress above zero, so the
                // transfer breaks midway.
                if (e.PropertyName == nameof(installation.Progress) && installation.Progress > 0) shockLink.DfuTarget.LeaveRange();
            };

            await Assert.ThrowsAnyAsync<Exception>(() => device.RunFirmwareInstallationAsync(installation).WaitAsync(LongTimeout));
            Assert.Equal(MaintenanceOperationState.Failed, installation.State);
            // The simulated ShockLink keeps its old version after the failed installation.
            Assert.Equal(new Version(1, 0), shockLink.FirmwareVersion);
        }

        [Fact]
        public async Task TheLittleInstallationSendsThePackageToTheDevice()
        {
            var peripheral = NewDfuDevice("5A:4C:00:00:22:01", ZalrevelDeviceType.LittleAnneMk1, out var received);
            var device = await peripheral.ConnectAsync();
            // Built from the device id and the package and run on its own, not through the Device.
            var installation = new FirmwareInstallationOnLittle(device.Id, Package);

            await installation.RunAsync().WaitAsync(LongTimeout);

            Assert.Equal(MaintenanceOperationState.Succeeded, installation.State);
            AssertReceived(received, installation);
        }

        [Fact]
        public async Task TheResusciMainInstallationSendsThePackageToTheDevice()
        {
            var peripheral = NewDfuDevice("5A:4C:00:00:23:01", ZalrevelDeviceType.ResusciAnneMk2, out var received);
            var device = await peripheral.ConnectAsync();
            var installation = new FirmwareInstallationOnResusciMain(device.Id, Package);

            await installation.RunAsync().WaitAsync(LongTimeout);

            Assert.Equal(MaintenanceOperationState.Succeeded, installation.State);
            AssertReceived(received, installation);
        }

        [Fact]
        public async Task TheCanMainInstallationEntersDfuModeThenSendsThePackage()
        {
            var peripheral = NewDfuDevice("5A:4C:00:00:24:01", ZalrevelDeviceType.ResusciAnneMk2, out var received);
            var controlWrites = peripheral.AddDfuControl();
            var device = await peripheral.ConnectAsync();
            var installation = new FirmwareInstallationOnResusciCanMain(device.Id, Package);

            await installation.RunAsync().WaitAsync(LongTimeout);

            Assert.Equal(MaintenanceOperationState.Succeeded, installation.State);
            // Exactly one request, entering DFU mode for the main application at CAN library
            // level, precedes the transfer.
            Assert.Equal(new byte[] { 1, (byte)CanModuleNodeId.MainApplication, (byte)FirmwareLevel.CanLibrary, 1 }, controlWrites.Single());
            AssertReceived(received, installation);
        }

        [Fact]
        public async Task TheCanModuleInstallationSendsTheLibThenTheAppEachInDfuMode()
        {
            var peripheral = NewDfuDevice("5A:4C:00:00:25:01", ZalrevelDeviceType.ResusciAnneMk2, out var received);
            var controlWrites = peripheral.AddDfuControl();
            // The device takes DFU control requests only once authenticated.
            var status = peripheral.Add(AuthenticationServiceDefinition.Id, AuthenticationServiceDefinition.AuthenticationStatus, GattProperty.Read, new[] { (byte)AuthenticationStatus.NotAuthenticated });
            peripheral.Add(AuthenticationServiceDefinition.Id, AuthenticationServiceDefinition.Authenticate, GattProperty.Write).OnWrite = bytes => { status.Value = new[] { (byte)AuthenticationStatus.Success }; return true; };
            var control = peripheral.Characteristic(DfuSupplementalServiceDefinition.DfuControl.CharacteristicId);
            var accept = control.OnWrite;
            // Before authentication the request is refused without calling accept, so it is
            // neither recorded nor answered.
            control.OnWrite = bytes => status.Value[0] == (byte)AuthenticationStatus.Success && accept(bytes);
            var device = await peripheral.ConnectAsync();
            var node = (CanModuleNodeId)3;
            // The same package serves for both the CAN library and the application.
            var installation = new FirmwareInstallationOnResusciCanModule(device.Id, node, CanModuleApplicationId.Unknown, CanModuleCanLibId.Unknown, Package, Package);

            await installation.RunAsync().WaitAsync(LongTimeout);
            await installation.Task;

            // Only the two accepted requests are recorded, library first and application second,
            // both for node 3, which holds only if the installation authenticated first.
            Assert.Equal(new[] { new byte[] { 1, 3, (byte)FirmwareLevel.CanLibrary, 1 }, new byte[] { 1, 3, (byte)FirmwareLevel.CanModuleApplication, 1 } }, controlWrites);
            Assert.Equal(1, installation.Progress);
            // One file per level, two in all.
            AssertReceived(received, installation, 2);
        }

        [Fact]
        public async Task DfuModeMaintenanceOperationsExitDfuModeOrSucceedAtOnce()
        {
            var resusci = Peripherals.New("5A:4C:00:00:26:01", ZalrevelDeviceType.ResusciAnneMk2);
            // With this legacy DFU packet characteristic the device reads as being in DFU mode
            // below.
            resusci.Add(LegacyDfuServiceDefinition.Id, LegacyDfuServiceDefinition.LegacyDfuPacket, GattProperty.Write);
            var controlWrites = resusci.AddDfuControl();
            var device = await resusci.ConnectAsync();
            Assert.True(await device.ReadIsInDfuModeAsync());
            // A device in DFU mode requires the exit operation, which writes the exit request 0.
            var exit = Assert.IsType<ExitDfuMaintenanceOperation>(device.GetRequiredMaintenanceOperation());
            await exit.RunAsync().WaitAsync(Peripherals.Timeout);
            Assert.Equal(MaintenanceOperationState.Succeeded, exit.State);
            Assert.Equal(new byte[] { 0 }, controlWrites.Single());

            // A device with three services or fewer is in DFU mode with nothing to do.
            var bare = await Peripherals.New("5A:4C:00:00:26:02").ConnectAsync();
            Assert.True(await bare.ReadIsInDfuModeAsync());
            // Nothing is to be done, so the required operation is empty and succeeds when run.
            var empty = Assert.IsType<EmptyMaintenanceOperation>(bare.GetRequiredMaintenanceOperation());
            await empty.RunAsync();
            Assert.Equal(MaintenanceOperationState.Succeeded, empty.State);
        }
    }
}
