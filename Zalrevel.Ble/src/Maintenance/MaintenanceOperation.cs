/*
 * Base for one-shot device operations. Subclasses implement RunAsync and end it by calling
 * OnSuccess or OnError; both set State and complete the shared TaskCompletionSource behind Task.
 * State changes are logged and raised through StateChanged.
 */
using System;
using System.Threading.Tasks;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Maintenance
{
    /// <summary>
    /// A one-shot operation on a device: State goes from Unknown to Running, then Succeeded or
    /// Failed; Task completes or faults at the same moment.
    /// </summary>
    public abstract class MaintenanceOperation : BindableObject
    {
        /// <summary>
        /// Completed only through TrySet calls, so whichever of OnSuccess or OnError comes first
        /// decides Task's outcome, and later calls do not throw.
        /// </summary>
        private readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        protected MaintenanceOperation(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string DeviceId { get; }

        public event EventHandler<MaintenanceOperationState> StateChanged;

        public MaintenanceOperationState State
        {
            get => GetValue(MaintenanceOperationState.Unknown);
            protected set
            {
                // When SetValue returns false, nothing is logged and StateChanged is not raised.
                if (!SetValue(value)) return;
                this.Info($"State : {value}", LoggingFlags.Maintenance);
                StateChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Between 0 and 1.
        /// </summary>
        public double Progress { get => GetValue(0d); protected set => SetValue(value); }

        public bool IsRunning => State == MaintenanceOperationState.Running;

        public virtual Task Task => _tcs.Task;

        public abstract Task RunAsync();

        protected void OnSuccess()
        {
            // Progress is set before State, so StateChanged listeners already see 1.
            Progress = 1;
            State = MaintenanceOperationState.Succeeded;
            _tcs.TrySetResult(true);
        }

        protected void OnError(string message, BluetoothStatus status)
        {
            this.Error($"{message} ({status})", LoggingFlags.Maintenance);
            State = MaintenanceOperationState.Failed;
            // The exception carries only the message; the status is logged but not passed on.
            _tcs.TrySetException(new Exception(message));
        }
    }
}
