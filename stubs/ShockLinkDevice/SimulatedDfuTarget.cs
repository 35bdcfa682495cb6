// Stand-in for a device's DFU bootloader: the receiving side of the DFU stand-in's protocol (see stubs/Zalrevel.Dfu/DfuInstallation.cs).
using System;
using System.IO;
using System.Threading.Tasks;
using Android.Bluetooth;
using Zalrevel.Dfu;

namespace ShockLinkDevice
{
    public static class SimulatedDfuTarget
    {
        /// <summary>
        /// Adds the secure DFU service to the peripheral. After a validated transfer the peripheral drops its links
        /// and onReceived gets the received file.
        /// </summary>
        public static void AddDfuService(SimulatedPeripheral peripheral, Action<byte[]> onReceived)
        {
            var service = peripheral.AddService(DfuInstallation.SecureDfuService);
            var controlPoint = service.AddCharacteristic(DfuInstallation.SecureDfuControlPoint, GattProperty.Write | GattProperty.Notify);
            var packet = service.AddCharacteristic(DfuInstallation.SecureDfuPacket, GattProperty.Write);
            var received = new MemoryStream();
            long announcedSize = -1;

            packet.OnWrite = bytes =>
            {
                received.Write(bytes, 0, bytes.Length);
                return true;
            };
            controlPoint.OnWrite = command =>
            {
                if (command[0] == DfuInstallation.OpStart)
                {
                    announcedSize = BitConverter.ToUInt32(command, 1);
                    received.SetLength(0);
                    controlPoint.Notify(new[] { DfuInstallation.OpResponse, DfuInstallation.OpStart, DfuInstallation.ResponseSuccess });
                }
                else if (command[0] == DfuInstallation.OpValidate)
                {
                    var isComplete = received.Length == announcedSize;
                    controlPoint.Notify(new byte[] { DfuInstallation.OpResponse, DfuInstallation.OpValidate, (byte)(isComplete ? DfuInstallation.ResponseSuccess : 0x05) });
                    if (isComplete)
                    {
                        var file = received.ToArray();
                        // The response goes out before the target reboots.
                        Task.Run(async () =>
                        {
                            await Task.Delay(100);
                            peripheral.DropLink();
                            onReceived(file);
                        });
                    }
                }
                return true;
            };
        }
    }
}
