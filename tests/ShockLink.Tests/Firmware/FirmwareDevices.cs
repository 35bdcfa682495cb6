using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Bluetooth;
using ShockLink.Tests.Ble;
using ShockLinkDevice;
using Zalrevel.Ble;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Firmware;
using Zalrevel.Ble.Firmware.Others;
using Zalrevel.Ble.ServiceDefinitions;

namespace ShockLink.Tests.Firmware
{
    /// <summary>
    /// Simulated devices with the services the installations, the DFU mode operations and the guidelines use.
    /// </summary>
    internal static class FirmwareDevices
    {
        public static readonly TimeSpan LongTimeout = TimeSpan.FromSeconds(40);

        public static ZalrevelFirmwarePackage Package => Packages.Latest[0];

        public static void Reset()
        {
            Peripherals.Reset();
            Platform.Permissions.RequestStorageWritePermissionAction = () => Task.FromResult(true);
            FirmwarePackages.Add(Packages.All);
        }

        /// <summary>A device of that type with the DFU service; the files it validates are queued in received.</summary>
        public static SimulatedPeripheral NewDfuDevice(string address, ZalrevelDeviceType deviceType, out ConcurrentQueue<byte[]> received)
        {
            var peripheral = Peripherals.New(address, deviceType);
            var files = received = new ConcurrentQueue<byte[]>();
            SimulatedDfuTarget.AddDfuService(peripheral, files.Enqueue);
            return peripheral;
        }

        /// <summary>
        /// Keeps the guidelines (description bytes, numbered from 1): Enumeration and Activation show one in Description,
        /// a Description write adds or replaces the guideline of its number; the settings are stored.
        /// </summary>
        public static SimulatedPeripheral NewGuidelineDevice(string address, List<byte[]> guidelines)
        {
            var peripheral = Peripherals.New(address, ZalrevelDeviceType.ResusciAnneMk2);
            var id = GuidelinesServiceDefinition.Id;
            var description = peripheral.Add(id, GuidelinesServiceDefinition.Description, GattProperty.Read | GattProperty.Write, guidelines[0]);
            description.OnWrite = bytes =>
            {
                if (bytes[0] > guidelines.Count) guidelines.Add(bytes);
                else guidelines[bytes[0] - 1] = bytes;
                return true;
            };
            peripheral.Add(id, GuidelinesServiceDefinition.Available, GattProperty.Read).OnRead = () => new[] { (byte)guidelines.Count };
            foreach (var selector in new CharacteristicAccessService[] { GuidelinesServiceDefinition.Enumeration, GuidelinesServiceDefinition.Activation })
            {
                peripheral.Add(id, selector, GattProperty.Write).OnWrite = bytes =>
                {
                    description.Value = guidelines[bytes[0] - 1];
                    return true;
                };
            }
            peripheral.Add(id, GuidelinesServiceDefinition.CompressionDepth, GattProperty.Read | GattProperty.Write);
            return peripheral;
        }

        public static byte[] GuidelineBytes(byte number, GuidelinesOrganisation organisation, int year, bool isUserDefined)
            => new Guideline.GuidelinesDescription { Number = number, Organization = organisation, Year = year, IsUserDefined = isUserDefined }.ToByteArray();
    }
}
