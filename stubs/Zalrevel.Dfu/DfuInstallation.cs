// Stand-in for the Zalrevel.Dfu library (firmware transfer to a BLE DFU target), written from its callers in this repo.
//
// Wire protocol of this stand-in (the simulated target implements the receiving side):
//  DFU service 0000fe59-0000-1000-8000-00805f9b34fb with control point 8ec90001-f315-4f60-9fb8-838830daea50
//  (Write + Notify, with its 0x2902 descriptor) and packet 8ec90002-f315-4f60-9fb8-838830daea50 (Write with response).
//  1. The client connects to the target's address, discovers services and enables control point notifications.
//  2. Start: control point write [0x01, file size as uint32 little-endian]; the target notifies [0x60, 0x01, 0x01].
//  3. Data: packet writes of up to 20 bytes, in order, until the file size is reached.
//  4. Validate & activate: control point write [0x02]; the target notifies [0x60, 0x02, 0x01] when it received
//     exactly the announced size, then drops the link and reboots into the received firmware.
//  A third notified byte other than 0x01 is a refusal. Abort: the client drops the link.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Zalrevel.Dfu.Enums;
using Zalrevel.Dfu.EventArgs;
using Application = Android.App.Application;

namespace Zalrevel.Dfu
{
    public class DfuInstallation
    {
        public static readonly Guid SecureDfuService = Guid.Parse("0000fe59-0000-1000-8000-00805f9b34fb");
        public static readonly Guid SecureDfuControlPoint = Guid.Parse("8ec90001-f315-4f60-9fb8-838830daea50");
        public static readonly Guid SecureDfuPacket = Guid.Parse("8ec90002-f315-4f60-9fb8-838830daea50");
        public const byte OpStart = 0x01, OpValidate = 0x02, OpResponse = 0x60, ResponseSuccess = 0x01;
        private const int ChunkSize = 20;

        private readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();
        private readonly CancellationTokenSource _abort = new CancellationTokenSource();
        private BluetoothGatt _gatt;
        private TaskCompletionSource<bool> _operation;
        private TaskCompletionSource<byte[]> _response;

        public DfuInstallation(string deviceAddress, string filePath)
        {
            DeviceAddress = deviceAddress;
            FilePath = filePath;
        }

        public string DeviceAddress { get; }
        public string FilePath { get; }
        public DfuState State { get; private set; }
        /// <summary>Between 0 and 1.</summary>
        public double Progress { get; private set; }
        public Task Task => _tcs.Task;

        public event EventHandler<DfuState> StateChanged;
        public event EventHandler<DfuProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<DfuErrorEventArgs> ErrorOccured;

        public void Start() => Task.Run(RunAsync);

        public void Abort()
        {
            Log(DfuLogLevel.Warning, "Abort requested");
            _abort.Cancel();
        }

        public string ToDebugString() => $"DFU of {FilePath} on {DeviceAddress}, {State}, {Progress:P0}";

        private async Task RunAsync()
        {
            try
            {
                var data = File.ReadAllBytes(FilePath);
                SetState(DfuState.Connecting);
                Log(DfuLogLevel.Info, $"Connecting to {DeviceAddress}");
                await RunOperationAsync(() => (_gatt = BluetoothAdapter.DefaultAdapter.GetRemoteDevice(DeviceAddress).ConnectGatt(Application.Context, false, new Callback(this), BluetoothTransports.Le)) != null);
                await RunOperationAsync(() => _gatt.DiscoverServices());
                var service = _gatt.Services.FirstOrDefault(s => Is(s.Uuid, SecureDfuService))
                              ?? throw new DfuException("No DFU service on the target", 0);
                var controlPoint = service.Characteristics.FirstOrDefault(c => Is(c.Uuid, SecureDfuControlPoint));
                var packet = service.Characteristics.FirstOrDefault(c => Is(c.Uuid, SecureDfuPacket));
                if (controlPoint == null || packet == null) throw new DfuException("The DFU service has no control point or packet characteristic", 0);

                SetState(DfuState.Starting);
                _gatt.SetCharacteristicNotification(controlPoint, true);
                var cccd = controlPoint.GetDescriptor(Java.Util.UUID.FromString("00002902-0000-1000-8000-00805f9b34fb"));
                cccd.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                await RunOperationAsync(() => _gatt.WriteDescriptor(cccd));
                await CommandAsync(controlPoint, new byte[] { OpStart }.Concat(BitConverter.GetBytes((uint)data.Length)).ToArray());

                SetState(DfuState.Uploading);
                for (var offset = 0; offset < data.Length; offset += ChunkSize)
                {
                    await WriteAsync(packet, data.Skip(offset).Take(ChunkSize).ToArray());
                    SetProgress((double)Math.Min(offset + ChunkSize, data.Length) / data.Length);
                }

                SetState(DfuState.Validating);
                await CommandAsync(controlPoint, new[] { OpValidate });
                Close();
                SetProgress(1);
                SetState(DfuState.Completed);
                _tcs.TrySetResult(true);
            }
            catch (Exception exception)
            {
                Close();
                var aborted = _abort.IsCancellationRequested;
                var message = aborted ? "Aborted" : exception.Message;
                Log(DfuLogLevel.Error, message);
                SetState(aborted ? DfuState.Aborted : DfuState.Error);
                ErrorOccured?.Invoke(this, new DfuErrorEventArgs(message, (exception as DfuException)?.Error ?? 0));
                _tcs.TrySetException(aborted ? new OperationCanceledException(message) : exception);
            }
        }

        private async Task CommandAsync(BluetoothGattCharacteristic controlPoint, byte[] command)
        {
            _response = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            var response = _response.Task;
            await WriteAsync(controlPoint, command);
            var bytes = await WaitAsync(response);
            if (bytes.Length < 3 || bytes[0] != OpResponse || bytes[1] != command[0] || bytes[2] != ResponseSuccess)
                throw new DfuException($"The target refused 0x{command[0]:x2}: {BitConverter.ToString(bytes)}", bytes.Length > 2 ? bytes[2] : 0);
        }

        private Task WriteAsync(BluetoothGattCharacteristic characteristic, byte[] value)
        {
            characteristic.WriteType = GattWriteType.Default;
            characteristic.SetValue(value);
            return RunOperationAsync(() => _gatt.WriteCharacteristic(characteristic));
        }

        /// <summary>
        /// One GATT request at a time: the callback completes it, a dropped link fails it.
        /// </summary>
        private Task RunOperationAsync(Func<bool> request)
        {
            var operation = _operation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!request()) throw new DfuException("The GATT request could not be sent", 0);
            return WaitAsync(operation.Task);
        }

        private async Task<T> WaitAsync<T>(Task<T> task)
        {
            using (_abort.Token.Register(() => Fail(new OperationCanceledException())))
                return await task;
        }

        private void Fail(Exception exception)
        {
            _operation?.TrySetException(exception);
            _response?.TrySetException(exception);
        }

        private void Close()
        {
            var gatt = _gatt;
            _gatt = null;
            gatt?.Disconnect();
            gatt?.Close();
        }

        private static bool Is(Java.Util.UUID uuid, Guid id) => Guid.Parse(uuid.ToString()) == id;

        private void SetState(DfuState state)
        {
            State = state;
            Log(DfuLogLevel.Application, $"State: {state}");
            StateChanged?.Invoke(this, state);
        }

        private void SetProgress(double progress)
        {
            var percent = (int)(progress * 100);
            var changed = percent != (int)(Progress * 100);
            Progress = progress;
            if (changed) ProgressChanged?.Invoke(this, new DfuProgressChangedEventArgs(percent));
        }

        private void Log(DfuLogLevel level, string message) => Events.OnDfuMessageReceived(this, new DfuMessageReceivedEventArgs(level, $"[{DeviceAddress}] {message}"));

        private class Callback : BluetoothGattCallback
        {
            private readonly DfuInstallation _owner;
            public Callback(DfuInstallation owner) => _owner = owner;

            public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
            {
                if (newState == ProfileState.Connected && status == GattStatus.Success) _owner._operation?.TrySetResult(true);
                else if (newState == ProfileState.Disconnected) _owner.Fail(new DfuException($"Link to {_owner.DeviceAddress} lost: {status}", (int)status));
            }

            public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) => Complete(status);
            public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status) => Complete(status);
            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) => Complete(status);
            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) => _owner._response?.TrySetResult(characteristic.GetValue() ?? new byte[0]);

            private void Complete(GattStatus status)
            {
                if (status == GattStatus.Success) _owner._operation?.TrySetResult(true);
                else _owner._operation?.TrySetException(new DfuException($"GATT request failed: {status}", (int)status));
            }
        }

        private class DfuException : Exception
        {
            public DfuException(string message, int error) : base(message) => Error = error;
            public int Error { get; }
        }
    }
}
