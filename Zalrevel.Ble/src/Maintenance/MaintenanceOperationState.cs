/*
 * States of a MaintenanceOperation; Unknown, value 0, is the state before it runs.
 */
namespace Zalrevel.Ble.Maintenance
{
    public enum MaintenanceOperationState
    {
        Unknown,
        Running,
        Succeeded,
        Failed,
    }
}
