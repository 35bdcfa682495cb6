// Stand-in for the ShockLink device: a simulated peripheral on the stand-in radio with the GATT of the library's service definitions.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.Bluetooth;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Constants;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.ServiceDefinitions;
using Zalrevel.Ble.ServiceDefinitions.ShockLink;

namespace ShockLinkDevice
{
    /// <summary>
    /// Keeps its state: writes to the rhythm, scenario, CPR artifact and pads override are stored and notified back a moment after the write.
    /// Readings come as Config notifications. The Boot config reboots it as the DFU target "DfuTarg" (its address + 1);
    /// a completed DFU brings it back under its own address with the version found in the package's .dat file.
    /// </summary>
    public class SimulatedShockLink
    {
        private const GattProperty ReadWriteNotify = GattProperty.Read | GattProperty.Write | GattProperty.Notify;

        public SimulatedShockLink(string address, string name, Version firmwareVersion)
        {
            FirmwareVersion = firmwareVersion;
            Peripheral = new SimulatedPeripheral(address, name);
            Peripheral.ManufacturerData[(int)ManufacturerIdConstants.Zalrevel_Medical_AS] = new[] { (byte)ZalrevelDeviceType.ShockLink };

            Add(DeviceInformationServiceDefinition.Id, DeviceInformationServiceDefinition.FirmwareRevision, GattProperty.Read).OnRead = () => Encoding.UTF8.GetBytes(FirmwareVersion.ToString());
            Add(DeviceInformationServiceDefinition.Id, DeviceInformationServiceDefinition.SerialNumber, GattProperty.Read, Encoding.UTF8.GetBytes("SL" + address.Replace(":", "")));
            Add(DeviceServiceDefinition.Id, DeviceServiceDefinition.DeviceName, GattProperty.Read | GattProperty.Write, Encoding.UTF8.GetBytes(name)).OnWrite = bytes =>
            {
                Peripheral.Name = Encoding.UTF8.GetString(bytes);
                return true;
            };
            Add(BatteryServiceDefinition.Id, BatteryServiceDefinition.BatteryLevel, GattProperty.Read, new byte[] { 100 });

            AddEchoed(ShockLinkServiceDefinition.EcgRhythm, (byte)ShockLinkEcgRhythms.NormalSinus);
            AddEchoed(ShockLinkServiceDefinition.Scenario, (byte)ScenarioEnum.None);
            AddEchoed(ShockLinkServiceDefinition.CprArtifact, 0);
            AddEchoed(ShockLinkServiceDefinition.PadsOverride, (byte)OverridePadsEnum.DefaultOperatingConditions);
            Add(ShockLinkServiceDefinition.Id, ShockLinkServiceDefinition.ShockDelivered, GattProperty.Read | GattProperty.Notify, new byte[2]);
            Add(ShockLinkServiceDefinition.Id, ShockLinkServiceDefinition.PadLinkStatus, GattProperty.Read | GattProperty.Notify, new byte[1]);
            Add(ShockLinkServiceDefinition.Id, ShockLinkServiceDefinition.Config, ReadWriteNotify, new byte[3]).OnWrite = OnConfigWritten;

            DfuTarget = new SimulatedPeripheral(address.Substring(0, address.Length - 2) + ((Convert.ToByte(address.Substring(address.Length - 2), 16) + 1) & 0xFF).ToString("X2"), "DfuTarg");
            DfuTarget.AdvertisedServiceUuids.Add(SecureDfuServiceDefinition.Id);
            SimulatedDfuTarget.AddDfuService(DfuTarget, OnFirmwareReceived);
        }

        public SimulatedPeripheral Peripheral { get; }

        /// <summary>The peripheral it becomes in its bootloader.</summary>
        public SimulatedPeripheral DfuTarget { get; }

        public string Address => Peripheral.Address;
        public string Name => Peripheral.Name;
        public Version FirmwareVersion { get; private set; }
        public ushort PadsThreshold { get; private set; }

        public ShockLinkEcgRhythms Rhythm => (ShockLinkEcgRhythms)Value(ShockLinkServiceDefinition.EcgRhythm)[0];
        public ScenarioEnum Scenario => (ScenarioEnum)Value(ShockLinkServiceDefinition.Scenario)[0];
        public bool CprArtifact => Value(ShockLinkServiceDefinition.CprArtifact)[0] != 0;
        public OverridePadsEnum PadsOverride => (OverridePadsEnum)Value(ShockLinkServiceDefinition.PadsOverride)[0];

        public void EnterRange() => Peripheral.EnterRange();
        public void DropLink() => Peripheral.DropLink();

        /// <summary>Voltages in millivolts.</summary>
        public void SendBatteryVoltage(ushort millivolts) => SendConfig(ConfigEnum.BatteryVoltage, millivolts);
        public void SendInternalVoltage(ushort millivolts) => SendConfig(ConfigEnum.VoltageLevel, millivolts);

        /// <summary>Notifies the energy in joules; the app counts the shocks.</summary>
        public void DeliverShock(ushort energy) => Characteristic(ShockLinkServiceDefinition.ShockDelivered).Notify(BitConverter.GetBytes(energy));

        /// <summary>Drops the link and advertises as the DFU target instead.</summary>
        private void RebootToDfu()
        {
            Peripheral.DropLink();
            Peripheral.LeaveRange();
            DfuTarget.EnterRange();
        }

        private bool OnConfigWritten(byte[] bytes)
        {
            var config = new ShockLinkConfig();
            config.FromByteArray(bytes);
            if (config.ConfigEnum == ConfigEnum.Boot && config.Value == 0x5555)
            {
                // The write is acknowledged before the device reboots.
                Task.Delay(50).ContinueWith(_ => RebootToDfu());
            }
            else if (config.ConfigEnum == ConfigEnum.DeliveryPadsThreshold)
            {
                PadsThreshold = config.Value;
            }
            return true;
        }

        private void OnFirmwareReceived(byte[] package)
        {
            using (var zip = new ZipArchive(new MemoryStream(package)))
            using (var reader = new StreamReader(zip.Entries.First(entry => entry.Name.EndsWith(".dat")).Open()))
            {
                FirmwareVersion = Version.Parse(reader.ReadToEnd().Trim());
            }
            DfuTarget.LeaveRange();
            Peripheral.EnterRange();
        }

        private void SendConfig(ConfigEnum configEnum, ushort value) => Characteristic(ShockLinkServiceDefinition.Config).Notify(new ShockLinkConfig { ConfigEnum = configEnum, Value = value }.ToByteArray());

        private void AddEchoed(CharacteristicAccessService definition, byte initialValue)
        {
            var characteristic = Add(ShockLinkServiceDefinition.Id, definition, ReadWriteNotify, new[] { initialValue });
            characteristic.OnWrite = bytes =>
            {
                // The echo comes a moment after the write is acknowledged.
                Task.Delay(50).ContinueWith(_ => characteristic.Notify(bytes));
                return true;
            };
        }

        private SimulatedCharacteristic Add(Guid serviceId, CharacteristicAccessService definition, GattProperty properties, byte[] value = null)
        {
            var service = Peripheral.Services.FirstOrDefault(s => s.Uuid == serviceId) ?? Peripheral.AddService(serviceId);
            return service.AddCharacteristic(definition.CharacteristicId, properties, value);
        }

        private SimulatedCharacteristic Characteristic(CharacteristicAccessService definition) => Peripheral.Characteristic(definition.CharacteristicId);

        private byte[] Value(CharacteristicAccessService definition) => Characteristic(definition).Value;
    }
}
