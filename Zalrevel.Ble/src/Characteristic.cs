/*
 * Wraps one Android GATT characteristic: it exposes read, write and notify operations as awaitable
 * calls and turns the platform's callbacks into completed tasks. Each public operation checks the
 * capability flags taken from the native properties, marks the device busy, calls a private Native
 * method, and waits on a TaskCompletionSource or on the IsListening property. The internal On…
 * methods are the other half: callbacks store the native object and value, then complete or fail
 * the pending source. Reads and writes each keep one pending source at a time, with writes
 * serialized by a semaphore, and every wait gives up after 30000 ms.
 */
using Android.Bluetooth;
using Zalrevel.Ble.Constants;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.Specific;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CharacteristicAccessService = Zalrevel.Ble.CharacteristicAccess.CharacteristicAccessService;

namespace Zalrevel.Ble
{
    public class Characteristic : BindableObject, Abstraction.ICharacteristic
    {
        /// <summary>
        /// Lets one native write run at a time, so only one WriteValueTcs is ever pending.
        /// </summary>
        private readonly SemaphoreSlim _writeValueSemaphore = new SemaphoreSlim(1);

        protected Characteristic(Service service, Guid id)
        {
            this.Service = service;
            Id = id;

            // An Id missing from Known.Characteristics falls back to the entry stored under
            // Guid.Empty, whose CharacteristicName then becomes Name.
            AccessService = Known.Characteristics.ContainsKey(Id) ? Known.Characteristics[Id] : Known.Characteristics[Guid.Empty];
            Name = AccessService.CharacteristicName;

            // Unknown characteristics are only traced, and the service check below is skipped for
            // them.
            if (!Known.Characteristics.ContainsKey(Id))
            {
                this.Trace($"{this} was found in {service}", LoggingFlags.ServiceAndCharacteristicsExploration);
                return;
            }

            // A known characteristic found under a service other than the one its definition names
            // is still kept, but a warning is logged.
            if (AccessService.ServiceId != this.Service.Id)
                this.Warn($"API Definition Error : {this} was found in {service} instead of {AccessService.ServiceName} ({AccessService.ServiceId})", LoggingFlags.ServiceAndCharacteristicsExploration);
        }

        public Service Service { get; }

        public Guid Id { get; }
        public string Name { get; }
        /// <summary>
        /// Starts as an empty array. Only this assembly can set it, and each set first traces the
        /// old and new bytes.
        /// </summary>
        public byte[] Value { get => GetValue(new byte[] { }); internal set { this.Trace($"{Value.ToDebugString()} => {value.ToDebugString()}", LoggingFlags.CharacteristicAccess); SetValue(value); } }

        public CharacteristicAccessService AccessService { get; }

        public override string ToString() => $"{this.Service.Device.DeviceType} {this.Service.Device.Name} > {this.Service.Name} > {Name} ({Id})";

        public bool IsRead { get; protected set; }
        /// <summary>
        /// When the flag is set and a non-empty value is already held, no native read is made; an
        /// empty Value always forces a real read.
        /// </summary>
        public async Task<byte[]> ReadValueAsync(bool useLastValueIfPreviouslyRead = false)
        {
            if (!IsRead)
                throw new Exception($"{this} is not READ");

            if (Value.Any() && useLastValueIfPreviouslyRead)
            {
                this.Trace("Using last value", LoggingFlags.CharacteristicAccess);
                return Value;
            }

            this.Info("Reading", LoggingFlags.CharacteristicAccess);
            // The busy marker is added and removed with the same text, so each add is paired with
            // its removal in finally.
            this.Service.Device.AddIsBusy($"Reading characteristic {Id}");
            try
            {
                // A failed read is logged and rethrown, so the caller never takes the Value held
                // before for a fresh one.
                Value = await NativeReadValueAsync();
                this.Info("Reading done " + Value.ToDebugString(), LoggingFlags.CharacteristicAccess);
            }
            catch (Exception exception)
            {
                this.Error(exception, LoggingFlags.CharacteristicAccess);
                throw;
            }
            finally
            {
                this.Service.Device.RemoveIsBusy($"Reading characteristic {Id}");
            }
            return Value;
        }

        public bool IsWrite { get; protected set; }
        /// <summary>
        /// When the flag is true, which is the default, the write always happens. Otherwise it is
        /// skipped only when Value and value are the same array reference, and the call then
        /// returns true.
        /// </summary>
        public async Task<bool> WriteValueAsync(byte[] value, bool rewriteEvenIfOldValueMatchesNewValue = true)
        {
            if (!IsWrite)
                throw new Exception($"{this} is not WRITE");

            bool success = true;
            if (Value != value || rewriteEvenIfOldValueMatchesNewValue)
            {
                this.Info("Writing " + value.ToDebugString(), LoggingFlags.CharacteristicAccess);
                try
                {
                    this.Service.Device.AddIsBusy($"Writing characteristic {Id}");
                    // A write that throws or times out returns false.
                    success = await NativeWriteValueAsync(value);
                    this.Info($"Writing done, success = {success}", LoggingFlags.CharacteristicAccess);
                }
                catch (Exception exception)
                {
                    success = false;
                    this.Error(exception, LoggingFlags.CharacteristicAccess);
                }
                finally
                {
                    this.Service.Device.RemoveIsBusy($"Writing characteristic {Id}");
                }
            }
            else
                this.Trace($"No need to write : {nameof(rewriteEvenIfOldValueMatchesNewValue)}={rewriteEvenIfOldValueMatchesNewValue}", LoggingFlags.CharacteristicAccess);
            return success;
        }

        public bool IsNotify { get; protected set; }
        /// <summary>
        /// Holds the state read back from the notification descriptor; it starts false.
        /// </summary>
        public bool IsListening { get => GetValue(false); internal set => SetValue(value); }
        /// <summary>
        /// A timeout of -1 waits with no limit. When the property already holds the wanted state,
        /// it returns at once.
        /// </summary>
        private async Task WaitForNotificationState(bool state, int timeout = -1)
        {
            if (IsListening != state)
                await WaitForPropertyToBeOfValue(nameof(IsListening), state, timeout, LoggingFlags.Scanning);
        }
        public async Task StartListeningAsync()
        {
            if (!IsNotify)
                throw new Exception($"{this} is not NOTIFY or INDICATE");

            if (IsListening)
            {
                this.Trace("Already listening", LoggingFlags.CharacteristicAccess);
                return;
            }

            this.Info("Start listening", LoggingFlags.CharacteristicAccess);
            try
            {
                this.Service.Device.AddIsBusy($"Start listening characteristic {Id}");
                await NativeStartListening();
                // The state only flips when a descriptor callback runs UpdateIsListening; after
                // 30000 ms the wait's failure is logged and rethrown.
                await WaitForNotificationState(true, 30000);
            }
            catch (Exception exception)
            {
                this.Error(exception, LoggingFlags.CharacteristicAccess);
                throw;
            }
            finally
            {
                this.Service.Device.RemoveIsBusy($"Start listening characteristic {Id}");
            }
        }
        /// <summary>
        /// Unlike StartListeningAsync, a failure here, including the 30000 ms timeout, is only
        /// logged, and the call returns normally.
        /// </summary>
        public async Task StopListeningAsync()
        {
            if (!IsNotify)
                throw new Exception($"{this} is not NOTIFY or INDICATE");

            if (!IsListening)
            {
                this.Trace("Already not listening", LoggingFlags.CharacteristicAccess);
                return;
            }

            this.Info("Stop listening", LoggingFlags.CharacteristicAccess);
            try
            {
                this.Service.Device.AddIsBusy($"Stop listening characteristic {Id}");
                await NativeStopListening();
                await WaitForNotificationState(false, 30000);
            }
            catch (Exception exception)
            {
                this.Error(exception, LoggingFlags.CharacteristicAccess);
            }
            finally
            {
                this.Service.Device.RemoveIsBusy($"Stop listening characteristic {Id}");
            }
        }

        /// <summary>
        /// True only between the start of a native read or write and the clearing of its source.
        /// </summary>
        public bool IsReading => ReadValueTcs != null;
        public bool IsWriting => WriteValueTcs != null;

        /// <summary>
        /// IsWrite covers Write and WriteNoResponse only, so a characteristic offering only
        /// SignedWrite makes WriteValueAsync throw.
        /// </summary>
        public Characteristic(Service service, BluetoothGattCharacteristic bluetoothGattCharacteristic) : this(service, bluetoothGattCharacteristic.Uuid.ToGuid())
        {
            BluetoothGattCharacteristic = bluetoothGattCharacteristic;

            IsRead = BluetoothGattCharacteristic.Properties.HasFlag(GattProperty.Read);
            IsNotify = BluetoothGattCharacteristic.Properties.HasFlag(GattProperty.Indicate) || BluetoothGattCharacteristic.Properties.HasFlag(GattProperty.Notify);
            IsWrite = BluetoothGattCharacteristic.Properties.HasFlag(GattProperty.WriteNoResponse) || BluetoothGattCharacteristic.Properties.HasFlag(GattProperty.Write);
        }

        public BluetoothGattCharacteristic BluetoothGattCharacteristic { get; private set; }

        private TaskCompletionSource ReadValueTcs { get; set; }
        /// <summary>
        /// When a read is already pending, the source is not replaced and no second native read is
        /// sent, so the caller joins the read already in flight. The result is the Value that
        /// OnCharacteristicRead or OnCharacteristicChanged stores.
        /// </summary>
        private async Task<byte[]> NativeReadValueAsync()
        {
            if (ReadValueTcs == null)
            {
                ReadValueTcs = new TaskCompletionSource();
                // When the native call throws, the device reports an error (or the scanner does
                // when there is no device) and the source is faulted, so the await below throws at
                // once instead of waiting out the timeout.
                this.Try(
                    () => this.Service.Device.BluetoothGatt.ReadCharacteristic(BluetoothGattCharacteristic),
                    exception =>
                    {
                        if (this.Service?.Device != null) 
                            this.Service.Device.OnBluetoothError(BluetoothStatus.InternalError);
                        else
                            Scanner.Instance.OnBluetoothError(BluetoothStatus.InternalError);

                        this.Error(exception, LoggingFlags.BluetoothNative);
                        ReadValueTcs.SetException(exception);
                    });
            }

            try
            {
                if (ReadValueTcs != null)
                    await ReadValueTcs.Task.WithTimeoutInMs(30000);
            }
            finally
            {
                // Cleared even after a failure or timeout, so the next call starts a new native
                // read.
                ReadValueTcs = null;
            }
            return Value;
        }

        private TaskCompletionSource WriteValueTcs { get; set; }
        private async Task<bool> NativeWriteValueAsync(byte[] value)
        {
            // A second caller waits here until the first write's finally releases the semaphore.
            await _writeValueSemaphore.WaitAsync();
            try
            {
                WriteValueTcs = new TaskCompletionSource();
                // Write is chosen over SignedWrite, and SignedWrite over WriteNoResponse. When
                // none of the three is set, the characteristic keeps the WriteType it already had.
                if (BluetoothGattCharacteristic.Properties.HasFlag(GattProperty.Write))
                    BluetoothGattCharacteristic.WriteType = GattWriteType.Default;
                else if (BluetoothGattCharacteristic.Properties.HasFlag(GattProperty.SignedWrite))
                    BluetoothGattCharacteristic.WriteType = GattWriteType.Signed;
                else if (BluetoothGattCharacteristic.Properties.HasFlag(GattProperty.WriteNoResponse))
                    BluetoothGattCharacteristic.WriteType = GattWriteType.NoResponse;

                bool writingWithoutResponse = (BluetoothGattCharacteristic.WriteType == GattWriteType.NoResponse);
                this.Trace(writingWithoutResponse ? $"writingWithoutResponse : {value.ToDebugString()}" : $"writingWithResponse : {value.ToDebugString()}", LoggingFlags.CharacteristicAccess);
                // The value is first staged on the native object, then sent by
                // WriteCharacteristic. A throw from either call faults WriteValueTcs.
                this.Try(
                    () => BluetoothGattCharacteristic.SetValue(value),
                    exception =>
                    {
                        if (this.Service?.Device != null) 
                            this.Service.Device.OnBluetoothError(BluetoothStatus.InternalError);
                        else
                            Scanner.Instance.OnBluetoothError(BluetoothStatus.InternalError);

                        this.Error(exception, LoggingFlags.BluetoothNative);
                        WriteValueTcs.SetException(exception);
                    });
                this.Try(
                    () => this.Service.Device.BluetoothGatt.WriteCharacteristic(BluetoothGattCharacteristic),
                    exception =>
                    {
                        if (this.Service?.Device != null) 
                            this.Service.Device.OnBluetoothError(BluetoothStatus.InternalError);
                        else 
                            Scanner.Instance.OnBluetoothError(BluetoothStatus.InternalError);

                        this.Error(exception, LoggingFlags.BluetoothNative);
                        WriteValueTcs.SetException(exception);
                    });

                // No-response writes never get a completion callback to wait for, so only
                // acknowledged writes await, up to 30000 ms; a failed native call throws at once.
                if (!writingWithoutResponse || WriteValueTcs.Task.IsFaulted)
                    await WriteValueTcs.Task.WithTimeoutInMs(30000);
            }
            finally
            {
                // The source is cleared before the semaphore is released, so the next writer never
                // sees the old source.
                WriteValueTcs = null;
                _writeValueSemaphore.Release();
            }
            // Reaching this line means the wait did not throw, so the result is true. Failures
            // reach WriteValueAsync as exceptions.
            return true;
        }

        /// <summary>
        /// Local notification is turned on first, then the descriptor is written. Notify is chosen
        /// over Indicate. The returned task is already complete, so StartListeningAsync learns the
        /// outcome only when IsListening changes.
        /// </summary>
        private Task NativeStartListening()
        {
            this.Service.Device.BluetoothGatt.SetCharacteristicNotification(BluetoothGattCharacteristic, true);
            byte[] enableBytes = { };
            // When neither flag is set, or the platform value is null, an empty array is written.
            if (BluetoothGattCharacteristic.Properties.HasFlag(GattProperty.Notify))
                enableBytes = BluetoothGattDescriptor.EnableNotificationValue?.ToArray() ?? new byte[] { };
            else if (BluetoothGattCharacteristic.Properties.HasFlag(GattProperty.Indicate))
                enableBytes = BluetoothGattDescriptor.EnableIndicationValue?.ToArray() ?? new byte[] { };
            WriteOnNotificationDescriptor(enableBytes);
            return Task.FromResult(true);
        }
        private Task NativeStopListening()
        {
            this.Service.Device.BluetoothGatt.SetCharacteristicNotification(BluetoothGattCharacteristic, false);
            // Two zero bytes turn both notification and indication off in the descriptor.
            byte[] disableBytes = { 0x00, 0x00 };
            WriteOnNotificationDescriptor(disableBytes);
            return Task.FromResult(true);
        }
        private void WriteOnNotificationDescriptor(byte[] value)
        {
            // A null descriptor makes SetValue yield false instead of throwing. Errors here are
            // only reported and logged; no task is faulted.
            var descriptor = BluetoothGattCharacteristic.GetDescriptor(Java.Util.UUID.FromString(BluetoothSigConstants.NotificationDescriptorId));
            this.Try(
                () => descriptor?.SetValue(value) ?? false,
                exception =>
                {
                    if (this.Service?.Device != null) 
                        this.Service.Device.OnBluetoothError(BluetoothStatus.InternalError);
                    else
                        Scanner.Instance.OnBluetoothError(BluetoothStatus.InternalError);

                    this.Error(exception, LoggingFlags.BluetoothNative);
                });
            this.Try(
                () => this.Service.Device.BluetoothGatt.WriteDescriptor(descriptor),
                exception =>
                {
                    if (this.Service?.Device != null) 
                        this.Service.Device.OnBluetoothError(BluetoothStatus.InternalError);
                    else 
                        Scanner.Instance.OnBluetoothError(BluetoothStatus.InternalError);

                    this.Error(exception, LoggingFlags.BluetoothNative);
                });
        }
        /// <summary>
        /// IsListening is recomputed from the value cached on the descriptor, and that change is
        /// what WaitForNotificationState waits for.
        /// </summary>
        private void UpdateIsListening()
        {
            var descriptor = BluetoothGattCharacteristic.GetDescriptor(Java.Util.UUID.FromString(BluetoothSigConstants.NotificationDescriptorId));
            // Only the first byte is checked: non-zero means notify or indicate is on. A null or
            // empty descriptor value means off.
            IsListening = descriptor != null && descriptor.GetValue()?.FirstOrDefault() > 0;
        }

        /// <summary>
        /// A read or write the device answers with a failing status fails the pending request.
        /// </summary>
        internal void OnCharacteristicRead(BluetoothGattCharacteristic bluetoothGattCharacteristic, GattStatus status)
        {
            // The native object passed in by the callback replaces the stored one, so later reads
            // of its value use this instance.
            BluetoothGattCharacteristic = bluetoothGattCharacteristic;
            // The exception is set before the completion, so the later TrySetCompleted leaves the
            // read failed. Value is still updated from whatever the callback carried.
            if (status != GattStatus.Success) ReadValueTcs?.TrySetException(new Exception($"{status} ({(int)status})"));
            Value = BluetoothGattCharacteristic.GetValue() ?? Array.Empty<byte>();
            ReadValueTcs?.TrySetCompleted();
        }
        internal void OnCharacteristicWrite(BluetoothGattCharacteristic bluetoothGattCharacteristic, GattStatus status)
        {
            BluetoothGattCharacteristic = bluetoothGattCharacteristic;
            // A failing status faults the pending write before the completion is tried, so
            // NativeWriteValueAsync throws.
            if (status != GattStatus.Success) WriteValueTcs?.TrySetException(new Exception($"{status} ({(int)status})"));
            WriteValueTcs?.TrySetCompleted();
        }
        internal event EventHandler<byte[]> ValueNotified;
        /// <summary>
        /// A notification also completes a read in flight, so ReadValueAsync can return the
        /// notified bytes. Listeners get the same array that Value then holds.
        /// </summary>
        internal void OnCharacteristicChanged(BluetoothGattCharacteristic bluetoothGattCharacteristic)
        {
            BluetoothGattCharacteristic = bluetoothGattCharacteristic;
            Value = BluetoothGattCharacteristic.GetValue() ?? Array.Empty<byte>();
            ReadValueTcs?.TrySetCompleted();
            // Receiving data re-checks the descriptor, so IsListening can turn true here even when
            // no descriptor callback arrives.
            UpdateIsListening();
            ValueNotified?.Invoke(this, Value);
        }
        /// <summary>
        /// Both descriptor callbacks re-evaluate IsListening from the descriptor, which releases
        /// any StartListeningAsync or StopListeningAsync waiting on it.
        /// </summary>
        internal void OnDescriptorRead(BluetoothGattDescriptor descriptor)
        {
            UpdateIsListening();
        }
        internal void OnDescriptorWrite(BluetoothGattDescriptor descriptor)
        {
            UpdateIsListening();
        }
    }
}
