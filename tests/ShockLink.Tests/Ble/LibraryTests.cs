/*
 * Exercises the Zalrevel BLE library end to end against simulated peripherals. It covers filtered
 * scanning, connection states, service exploration, typed reads, writes and notifications, battery
 * and audio, authentication, serial number, rename, firmware modules, DFU mode and configuration
 * persistence. Each test builds a peripheral with New and Add from Peripherals and brings it in
 * through Scanner.Instance with AppearAsync or ConnectAsync. It then asserts both on the library's
 * Device and on the simulated characteristic values. Each test uses addresses of its own, and
 * tests that change Configuration.Instance set it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using Xunit;
using Zalrevel.Ble;
using Zalrevel.Ble.Constants;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.ServiceDefinitions;
using Zalrevel.Ble.ServiceDefinitions.ShockLink;
using static ShockLink.Tests.Ble.Peripherals;

namespace ShockLink.Tests.Ble
{
    /// <summary>
    /// The tests share Scanner.Instance, Configuration.Instance and the simulated radio, so the
    /// collection keeps them from running in parallel with the other classes in it.
    /// </summary>
    [Collection("Serial")]
    public class LibraryTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Reset runs before every test and starts it
        /// from an empty radio and a stopped, Zalrevel-filtered scanner.
        /// </summary>
        public LibraryTests() => Reset();

        [Fact]
        public async Task ZalrevelFilteredScanFindsThePeripheralAndIgnoresAnotherMakers()
        {
            var shockLink = New("5A:4C:00:00:01:01");
            // Advertises the ShockLink device type byte but under manufacturer id 0x0059 instead
            // of Zalrevel_Medical_AS, so only the manufacturer id separates it from the peripheral
            // above.
            var other = new SimulatedPeripheral("5A:4C:00:00:01:02", "Other");
            other.ManufacturerData[0x0059] = new[] { (byte)ZalrevelDeviceType.ShockLink };
            other.EnterRange();
            var otherAdvertisements = 0;
            // Completed on the second advertisement from the other peripheral, which shows the
            // scanner has received it more than once before its absence is asserted.
            var otherSeenTwice = new TaskCompletionSource<bool>();
            void OnAdvertisement(object sender, AdvertisementInfo info)
            {
                if (info.BluetoothAddress == other.Address && ++otherAdvertisements == 2) otherSeenTwice.TrySetResult(true);
            }
            Scanner.Instance.AdvertisementInfoReceived += OnAdvertisement;

            var device = await shockLink.AppearAsync();
            await otherSeenTwice.Task.WaitAsync(Timeout);
            // Unsubscribed so the handler does not stay attached to the scanner singleton that
            // later tests use.
            Scanner.Instance.AdvertisementInfoReceived -= OnAdvertisement;

            Assert.Equal(ZalrevelDeviceType.ShockLink, device.DeviceType);
            Assert.Equal(ManufacturerIdConstants.Zalrevel_Medical_AS, device.Manufacturer);
            Assert.Equal(shockLink.Name, device.Name);
            // The scanner received its advertisements but holds no device for it, because the
            // filter rejected it.
            Assert.Null(Scanner.Instance.GetDeviceOrDefault(other.Address));
        }

        [Fact]
        public async Task ConnectAndDisconnectRaiseStatesAndADroppedLinkIsUnexpected()
        {
            var peripheral = New("5A:4C:00:00:02:01");
            var device = await peripheral.AppearAsync();
            var states = new List<ConnectionState>();
            var unexpected = new TaskCompletionSource<bool>();
            // The list keeps every state change in the order raised, for the sequence assert
            // below.
            device.ConnectionStateChanged += (sender, state) => states.Add(state);
            device.UnexpectedDisconnection += (sender, e) => unexpected.TrySetResult(true);

            Assert.True(await device.ConnectAsync().WaitAsync(Timeout));
            Assert.True(device.IsConnected);
            Assert.True(await device.DisconnectAsync().WaitAsync(Timeout));
            // One connect and one requested disconnect give these four states, once each and in
            // this order; the requested disconnect must not raise UnexpectedDisconnection.
            Assert.Equal(new[] { ConnectionState.Connecting, ConnectionState.Connected, ConnectionState.Disconnecting, ConnectionState.Disconnected }, states);
            Assert.False(unexpected.Task.IsCompleted);

            Assert.True(await device.ConnectAsync().WaitAsync(Timeout));
            // Breaks the link from the peripheral side, which the device must report through
            // UnexpectedDisconnection and end up disconnected.
            peripheral.DropLink();
            await unexpected.Task.WaitAsync(Timeout);
            Assert.True(device.IsDisconnected);
        }

        [Fact]
        public async Task AConnectToAPeripheralThatLeftRangeFailsAndTheNextConnectsGoThroughEachOnItsOwnLink()
        {
            var gone = New("5A:4C:00:00:02:02");
            var goneDevice = await gone.AppearAsync();
            var present = New("5A:4C:00:00:02:03");
            var device = await present.AppearAsync();
            var other = New("5A:4C:00:00:02:04");
            var otherDevice = await other.AppearAsync();
            // Leaves range after the scanner already made a device for it, so ConnectAsync is
            // attempted on a peripheral that no longer answers.
            gone.LeaveRange();
            var original = Configuration.Instance.PreConnectionPingTimeout;
            // A shorter pre-connection ping timeout for the connect to the peripheral that left
            // range, put back in finally.
            Configuration.Instance.PreConnectionPingTimeout = 500;
            try
            {
                Assert.False(await goneDevice.ConnectAsync().WaitAsync(Timeout));
                // Two devices connecting, then disconnecting, at once.
                Assert.Equal(new[] { true, true }, await Task.WhenAll(device.ConnectAsync(), otherDevice.ConnectAsync()).WaitAsync(Timeout));
                // Checked on the simulated side: each of the two concurrent connects reached its
                // own peripheral.
                Assert.True(present.IsConnected && other.IsConnected);
                Assert.Equal(new[] { true, true }, await Task.WhenAll(device.DisconnectAsync(), otherDevice.DisconnectAsync()).WaitAsync(Timeout));
                Assert.False(present.IsConnected || other.IsConnected);
            }
            finally
            {
                Configuration.Instance.PreConnectionPingTimeout = original;
            }
        }

        [Fact]
        public async Task ExploringServicesNamesTheKnownServicesAndCharacteristics()
        {
            var peripheral = New("5A:4C:00:00:03:01");
            // Battery level with read only; the rhythm below takes the default ReadWriteNotify
            // properties, which the final assert expects.
            peripheral.Add(BatteryServiceDefinition.Id, BatteryServiceDefinition.BatteryLevel, GattProperty.Read, new byte[] { 50 });
            peripheral.Add(ShockLinkServiceDefinition.Id, ShockLinkServiceDefinition.EcgRhythm);
            var device = await peripheral.ConnectAsync();

            // Clears any cached services first and explores characteristics as well, so the
            // lookups below find both levels.
            await device.ExploreServicesAsync(clearBeforeExploring: true, exploreCharacteristicsToo: true);

            var names = (await device.GetServicesAsync()).Select(service => service.Name).ToList();
            // The names come from the library's service definitions; the peripheral only carries
            // UUIDs.
            Assert.Contains("Battery Service", names);
            Assert.Contains("ShockLink Service", names);
            // No authentication service was added, so the lookup reports it absent.
            Assert.False(await device.HasServiceAsync(AuthenticationServiceDefinition.Id));
            var service = await device.GetServiceOrDefaultAsync(ShockLinkServiceDefinition.Id);
            var rhythm = await service.GetCharacteristicOrDefaultAsync(ShockLinkServiceDefinition.EcgRhythm.CharacteristicId);
            Assert.Equal("ECG Rhythm", rhythm.Name);
            Assert.True(rhythm.IsRead && rhythm.IsWrite && rhythm.IsNotify);
        }

        [Fact]
        public async Task ServiceDefinitionsReadWriteAndNotifyTypedValues()
        {
            var peripheral = New("5A:4C:00:00:04:01");
            // The rhythm starts as Vfa and the config as three zero bytes; both keep the default
            // ReadWriteNotify properties.
            var rhythm = peripheral.Add(ShockLinkServiceDefinition.Id, ShockLinkServiceDefinition.EcgRhythm, value: new[] { (byte)ShockLinkEcgRhythms.Vfa });
            var config = peripheral.Add(ShockLinkServiceDefinition.Id, ShockLinkServiceDefinition.Config, value: new byte[3]);
            // Write-without-response only, used below to check such writes after the link is lost.
            peripheral.Add(FeedbackServiceDefinition.Id, FeedbackServiceDefinition.PlaySound, GattProperty.WriteNoResponse);
            var device = await peripheral.ConnectAsync();

            Assert.Equal(ShockLinkEcgRhythms.Vfa, (await ShockLinkServiceDefinition.EcgRhythm.ReadAsync(device)).Rythms);
            Assert.True(await ShockLinkServiceDefinition.EcgRhythm.WriteAsync(device, new ShockLinkEcgRhythm { Rythms = ShockLinkEcgRhythms.Asystole }));
            // The typed write reaches the peripheral as the enum's single byte.
            Assert.Equal(new[] { (byte)ShockLinkEcgRhythms.Asystole }, rhythm.Value);

            var notified = new TaskCompletionSource<ShockLinkConfig>();
            void OnConfig(ShockLinkConfig value) => notified.TrySetResult(value);
            await ShockLinkServiceDefinition.Config.SubscribeAsync(device, OnConfig);
            // The first byte selects the config entry and the next two carry the value low byte
            // first: 0x74 + 0x0E × 256 = 116 + 3584 = 3700, as asserted below.
            config.Notify(new byte[] { (byte)ConfigEnum.BatteryVoltage, 0x74, 0x0E });
            var received = await notified.Task.WaitAsync(Timeout);
            Assert.Equal(ConfigEnum.BatteryVoltage, received.ConfigEnum);
            Assert.Equal(3700, received.Value);
            await ShockLinkServiceDefinition.Config.UnsubscribeAsync(device, OnConfig);
            // Removing the only handler also removes the subscription on the peripheral.
            Assert.False(config.HasSubscribers);

            // A characteristic the device lacks: nothing is written, and reading it throws.
            Assert.False(await ShockLinkServiceDefinition.Scenario.WriteAsync(device, ScenarioEnum.Scenario1));
            await Assert.ThrowsAsync<InvalidOperationException>(() => ShockLinkServiceDefinition.Scenario.ReadAsync(device));

            // A write the device refuses reports failure; once the link is lost, so do writes with and without response, and a read throws.
            rhythm.OnWrite = bytes => false;
            Assert.False(await ShockLinkServiceDefinition.EcgRhythm.WriteAsync(device, new ShockLinkEcgRhythm { Rythms = ShockLinkEcgRhythms.Vfa }));
            // Both characteristic objects are fetched while still connected, so they can be used
            // after the drop below.
            var rhythmCharacteristic = await (await device.GetServiceOrDefaultAsync(ShockLinkServiceDefinition.Id)).GetCharacteristicOrDefaultAsync(rhythm.Uuid);
            var soundCharacteristic = await (await device.GetServiceOrDefaultAsync(FeedbackServiceDefinition.Id)).GetCharacteristicOrDefaultAsync(FeedbackServiceDefinition.PlaySound.CharacteristicId);
            peripheral.DropLink();
            Assert.False(await rhythmCharacteristic.WriteValueAsync(new[] { (byte)ShockLinkEcgRhythms.Vfa }));
            Assert.False(await soundCharacteristic.WriteValueAsync(new[] { (byte)Sound.Beep }));
            await Assert.ThrowsAnyAsync<Exception>(() => rhythmCharacteristic.ReadValueAsync());
        }

        [Fact]
        public async Task BatteryLevelMapsToItsBandAndIsUnknownWithoutTheService()
        {
            var peripheral = New("5A:4C:00:00:05:01");
            peripheral.Add(BatteryServiceDefinition.Id, BatteryServiceDefinition.BatteryLevel, GattProperty.Read, new byte[] { 60 });
            var device = await peripheral.ConnectAsync();
            // A level byte of 60 reads as 0.6, compared to three decimals.
            Assert.Equal(0.6, await device.ReadBatteryLevelAsync(), 3);
            Assert.Equal(BatteryLevel.Good, device.BatteryLevelEnum);

            var withoutBattery = await New("5A:4C:00:00:05:02").ConnectAsync();
            // Without a battery service the level reads as -1 and the band stays Unknown.
            Assert.Equal(-1, await withoutBattery.ReadBatteryLevelAsync());
            Assert.Equal(BatteryLevel.Unknown, withoutBattery.BatteryLevelEnum);
        }

        [Fact]
        public async Task AudioVolumeBeepAndPlaySound()
        {
            var peripheral = New("5A:4C:00:00:06:01");
            // Two volume bytes; 40 in the first byte reads as 0.4 below.
            var volume = peripheral.Add(FeedbackServiceDefinition.Id, FeedbackServiceDefinition.LocalAlertsAudioVolume, value: new byte[] { 40, 0 });
            var sound = peripheral.Add(FeedbackServiceDefinition.Id, FeedbackServiceDefinition.PlaySound, GattProperty.Write);
            var volumeWrites = new List<byte[]>();
            // Records every volume write in order while still accepting it.
            volume.OnWrite = bytes => { volumeWrites.Add(bytes); return true; };
            var device = await peripheral.ConnectAsync();

            Assert.Equal(0.4, await device.ReadAudioVolumeAsync(), 3);
            await device.BeepAsync();
            // BeepAsync makes exactly two volume writes: 100 first, then the earlier 40 back with
            // the second byte set to 1.
            Assert.Equal(new[] { new byte[] { 100, 0 }, new byte[] { 40, 1 } }, volumeWrites);
            await device.SetAudioVolumeAsync(0.75);
            // 0.75 is written as 75 in the first byte and 0 in the second, and AudioVolume keeps
            // the new value.
            Assert.Equal(new byte[] { 75, 0 }, volume.Value);
            Assert.Equal(0.75, device.AudioVolume);
            await device.PlaySoundAsync(Sound.Beep);
            Assert.Equal(new[] { (byte)Sound.Beep }, sound.Value);
        }

        [Fact]
        public async Task AuthenticationWritesTheKeyWhenTheServiceIsThereAndIsSkippedOtherwise()
        {
            var peripheral = New("5A:4C:00:00:07:01");
            // Status starts NotAuthenticated; the key write below flips it to Success, so reading
            // the status after the write reports authenticated.
            var status = peripheral.Add(AuthenticationServiceDefinition.Id, AuthenticationServiceDefinition.AuthenticationStatus, GattProperty.Read, new[] { (byte)AuthenticationStatus.NotAuthenticated });
            var key = peripheral.Add(AuthenticationServiceDefinition.Id, AuthenticationServiceDefinition.Authenticate, GattProperty.Write);
            key.OnWrite = bytes => { status.Value = new[] { (byte)AuthenticationStatus.Success }; return true; };
            var device = await peripheral.ConnectAsync();

            await device.AuthenticateIfNeededAsync();
            Assert.True(device.IsAuthenticated);
            // The bytes written are exactly the library's authentication key constant.
            Assert.Equal(ZalrevelConstants.AuthenticationKey, key.Value);

            var withoutAuthentication = await New("5A:4C:00:00:07:02").ConnectAsync();
            await withoutAuthentication.AuthenticateIfNeededAsync();
            // Without an authentication service, AuthenticateIfNeededAsync writes nothing and the
            // device stays unauthenticated.
            Assert.False(withoutAuthentication.IsAuthenticated);

            // Authenticating during the connection, with a device that drops the link on the key: the connect fails.
            var dropping = New("5A:4C:00:00:07:03");
            dropping.Add(AuthenticationServiceDefinition.Id, AuthenticationServiceDefinition.AuthenticationStatus, GattProperty.Read, new[] { (byte)AuthenticationStatus.NotAuthenticated });
            // The key write drops the link, so authentication during the connect cannot complete.
            dropping.Add(AuthenticationServiceDefinition.Id, AuthenticationServiceDefinition.Authenticate, GattProperty.Write).OnWrite = bytes => { dropping.DropLink(); return true; };
            // Makes ConnectAsync authenticate as part of connecting; set back to WhenNeeded in
            // finally so the change does not carry into later tests.
            Configuration.Instance.AuthenticationBehavior = AuthenticationBehavior.DuringConnection;
            try
            {
                Assert.False(await (await dropping.AppearAsync()).ConnectAsync().WaitAsync(Timeout));
            }
            finally
            {
                Configuration.Instance.AuthenticationBehavior = AuthenticationBehavior.WhenNeeded;
            }
        }

        [Fact]
        public async Task SerialNumberIsRead()
        {
            var peripheral = New("5A:4C:00:00:08:01");
            // The serial number is stored as UTF-8 bytes and read back as the same string.
            peripheral.Add(DeviceInformationServiceDefinition.Id, DeviceInformationServiceDefinition.SerialNumber, GattProperty.Read, Utf8("SL-0042"));
            var device = await peripheral.ConnectAsync();
            Assert.Equal("SL-0042", await device.ReadSerialNumberAsync());
        }

        [Fact]
        public async Task RenameWritesTheDeviceName()
        {
            var peripheral = New("5A:4C:00:00:09:01");
            // The device name characteristic starts with the peripheral's own name and accepts
            // writes.
            var name = peripheral.Add(DeviceServiceDefinition.Id, DeviceServiceDefinition.DeviceName, GattProperty.Read | GattProperty.Write, Utf8(peripheral.Name));
            var device = await peripheral.ConnectAsync();
            await device.RenameAsync("Trainer 2");
            Assert.Equal(Utf8("Trainer 2"), name.Value);
            // The rename changes both the bytes on the peripheral and the Device's cached Name.
            Assert.Equal("Trainer 2", device.Name);
        }

        [Fact]
        public async Task FirmwareVersionAndCanModulesBecomeFirmwareModules()
        {
            var peripheral = New("5A:4C:00:00:0A:01", ZalrevelDeviceType.ResusciAnneMk2);
            peripheral.Add(DeviceInformationServiceDefinition.Id, DeviceInformationServiceDefinition.FirmwareRevision, GattProperty.Read, Utf8("1.2.3.4"));
            peripheral.Add(ModuleInformationServiceDefinition.Id, ModuleInformationServiceDefinition.ModuleDescription, GattProperty.Read, new byte[] { 3, 1, 2, 1, 2, 0, 0, 0, 1, 5, 0, 0 });
            var device = await peripheral.ConnectAsync();

            var modules = await device.ReadFirmwareModulesAsync();

            // The main module built from FirmwareRevision comes first, then one module per CAN
            // entry.
            Assert.Equal(new[] { FirmwareModuleType.Main, FirmwareModuleType.CanModule }, modules.Select(module => module.FirmwareModuleType));
            Assert.Equal(new Version(1, 2, 3, 4), modules[0].Version);
            Assert.Equal((CanModuleNodeId)3, modules[1].CanModuleNodeId);
            Assert.Equal(new Version(2, 0, 0, 0), modules[1].Version);
            Assert.Equal(new Version(1, 5, 0, 0), modules[1].LibVersion);
            Assert.Equal(FirmwareUpdateState.NoUpdateNeeded, device.FirmwareUpdateState);
        }

        [Fact]
        public async Task DfuModeIsReadEnteredAndExitedThroughTheControlResponse()
        {
            var peripheral = New("5A:4C:00:00:0B:01", ZalrevelDeviceType.ResusciAnneMk2);
            peripheral.Add(LegacyDfuServiceDefinition.Id, LegacyDfuServiceDefinition.LegacyDfuVersion, GattProperty.Read, new byte[] { 1, 0 });
            // Every DfuControl write is recorded and answered with Success on ControlResponse.
            var controlWrites = peripheral.AddDfuControl();
            var device = await peripheral.ConnectAsync();
            Assert.False(await device.ReadIsInDfuModeAsync());

            var cleaned = new TaskCompletionSource<bool>();
            // The device leaves the scanner after it enters DFU mode; the test waits for that
            // before connecting again.
            Scanner.Instance.DeviceDisappeared += (sender, gone) => { if (gone == device) cleaned.TrySetResult(true); };
            Assert.True(await device.EnterDfuModeAsync(CanModuleNodeId.MainApplication, FirmwareLevel.CanLibrary, true));
            // Exactly one control request was written; the CAN main installation test builds the
            // same request from the enum values.
            Assert.Equal(new byte[] { 1, 0, 1, 1 }, controlWrites.Single());
            await cleaned.Task.WaitAsync(Timeout);

            device = await peripheral.ConnectAsync();
            // A request the device leaves unanswered times out, and the next one is answered.
            var control = peripheral.Characteristic(DfuSupplementalServiceDefinition.DfuControl.CharacteristicId);
            var answer = control.OnWrite;
            // One-shot handler: accepts the next write without notifying ControlResponse, then
            // restores the answering handler, so only the first exit request goes unanswered.
            control.OnWrite = bytes => { control.OnWrite = answer; return true; };
            // The unanswered request ends in TimeoutException, and the retry right after succeeds.
            await Assert.ThrowsAsync<TimeoutException>(() => device.ExitDfuModeAsync());
            Assert.True(await device.ExitDfuModeAsync().WaitAsync(Timeout));
            // The exit request is the single byte 0.
            Assert.Equal(new byte[] { 0 }, controlWrites.Last());
        }

        [Fact]
        public void ConfigurationIsAutoSavedAndLoaded()
        {
            var original = Configuration.Instance;
            try
            {
                // Replaces the instance with a fresh configuration; the original is restored in
                // finally.
                Configuration.Load(new Configuration());
                Configuration.StartAutoSave();
                Configuration.Instance.MaxSimultaneousConnections = 3;
                // Autosave stops before the next change, so only the value 3 is persisted.
                Configuration.StopAutoSave();
                Configuration.Instance.MaxSimultaneousConnections = 4;

                // Load without an argument reads the persisted configuration back, so the unsaved
                // 4 is lost.
                Configuration.Load();
                Assert.Equal(3, Configuration.Instance.MaxSimultaneousConnections);
            }
            finally
            {
                Configuration.Load(original);
            }
        }
    }
}
