/*
 * Builds simulated peripherals whose manufacturer data and GATT match the library's definitions,
 * and brings them into the shared Scanner.Instance. Add places characteristics into one service
 * per UUID, reusing a service already on the peripheral. AppearAsync takes a peripheral from
 * entering range through scanning to a Device, and ConnectAsync adds a connect that must succeed.
 * The test classes call Reset from their constructors, before each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Android.Bluetooth;
using Xunit;
using Zalrevel.Ble;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Constants;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.ServiceDefinitions;

namespace ShockLink.Tests.Ble
{
    /// <summary>
    /// Simulated peripherals carrying the GATT of the library's service definitions, brought to a
    /// Device through Scanner.Instance.
    /// </summary>
    internal static class Peripherals
    {
        public const GattProperty ReadWriteNotify = GattProperty.Read | GattProperty.Write | GattProperty.Notify;
        /// <summary>
        /// Bound for each awaited library call in the tests.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Empties the radio and restarts from a stopped Zalrevel-filtered scanner.
        /// </summary>
        public static void Reset()
        {
            SimulatedRadio.Reset();
            // Location permission requests succeed at once, so starting a scan is not blocked.
            Platform.Permissions.RequestLocationPermissionAction = () => Task.FromResult(true);
            Scanner.Instance.SetZalrevelAdvertisementFilter();
            // Blocks until the scan has stopped, so each test starts scanning afresh.
            Scanner.Instance.StopScanningForDevicesAsync().Wait();
        }

        public static SimulatedPeripheral New(string address, ZalrevelDeviceType deviceType = ZalrevelDeviceType.ShockLink)
        {
            // The name ends with the last two address characters: "5A:4C:00:00:01:01" becomes
            // "ShockLink 01".
            var peripheral = new SimulatedPeripheral(address, "ShockLink " + address.Substring(address.Length - 2));
            // Zalrevel manufacturer data holding the device type byte, which the filtered scan
            // accepts.
            peripheral.ManufacturerData[(int)ManufacturerIdConstants.Zalrevel_Medical_AS] = new[] { (byte)deviceType };
            return peripheral;
        }

        public static SimulatedCharacteristic Add(this SimulatedPeripheral peripheral, Guid serviceId, CharacteristicAccessService definition, GattProperty properties = ReadWriteNotify, byte[] value = null)
        {
            // Reuses a service of that UUID already added, so several characteristics of one
            // definition share one service.
            var service = peripheral.Services.FirstOrDefault(s => s.Uuid == serviceId) ?? peripheral.AddService(serviceId);
            return service.AddCharacteristic(definition.CharacteristicId, properties, value);
        }

        /// <summary>The DFU supplemental service: each DfuControl write is kept and answered with Success.</summary>
        public static List<byte[]> AddDfuControl(this SimulatedPeripheral peripheral)
        {
            var writes = new List<byte[]>();
            var control = peripheral.Add(DfuSupplementalServiceDefinition.Id, DfuSupplementalServiceDefinition.DfuControl, GattProperty.Write);
            var response = peripheral.Add(DfuSupplementalServiceDefinition.Id, DfuSupplementalServiceDefinition.ControlResponse, GattProperty.Notify);
            // Each write is recorded, answered with Success on ControlResponse, and accepted by
            // returning true.
            control.OnWrite = bytes =>
            {
                writes.Add(bytes);
                response.Notify(new[] { (byte)DfuControlResult.Success });
                return true;
            };
            return writes;
        }

        public static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

        public static async Task<Device> AppearAsync(this SimulatedPeripheral peripheral)
        {
            peripheral.EnterRange();
            await Scanner.Instance.StartScanningForDevicesAsync();
            return await Scanner.Instance.WaitForDeviceToAppearAsync(peripheral.Address, 10000);
        }

        public static async Task<Device> ConnectAsync(this SimulatedPeripheral peripheral)
        {
            var device = await peripheral.AppearAsync();
            // A failed connect fails the calling test here, so callers always get a connected
            // device.
            Assert.True(await device.ConnectAsync().WaitAsync(Timeout));
            return device;
        }
    }
}
