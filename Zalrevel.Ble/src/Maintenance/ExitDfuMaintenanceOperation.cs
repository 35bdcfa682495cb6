using System.Threading.Tasks;
using Zalrevel.Ble.Constants.Enums;

namespace Zalrevel.Ble.Maintenance
{
    /// <summary>
    /// Sends the exit DFU bytes to a device left in DFU mode, which then restarts its application.
    /// </summary>
    public class ExitDfuMaintenanceOperation : MaintenanceOperation
    {
        public ExitDfuMaintenanceOperation(string deviceId) : base(deviceId)
        {
        }

        public override async Task RunAsync()
        {
            var device = await Scanner.Instance.WaitForDeviceToAppearAsync(DeviceId, 10000);
            await device.ConnectAsync();
            State = MaintenanceOperationState.Running;
            // The device restarts after the exit bytes, so that disconnection is expected.
            device.IgnoreNextUnexpectedDisconnection = true;
            if (await device.ExitDfuModeAsync()) OnSuccess();
            else OnError("Exit DFU mode failed", BluetoothStatus.InternalError);
            await Task;
        }
    }
}
