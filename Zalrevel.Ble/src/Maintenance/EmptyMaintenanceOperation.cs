using System.Threading.Tasks;

namespace Zalrevel.Ble.Maintenance
{
    /// <summary>
    /// For a device in DFU mode that needs nothing done: it succeeds at once.
    /// </summary>
    public class EmptyMaintenanceOperation : MaintenanceOperation
    {
        public EmptyMaintenanceOperation(string deviceId) : base(deviceId)
        {
        }

        public override Task RunAsync()
        {
            OnSuccess();
            return Task;
        }
    }
}
