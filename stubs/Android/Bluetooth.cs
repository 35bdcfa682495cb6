// Stand-in for Mono.Android (Android.Bluetooth): adapter, devices and GATT client on the simulated radio.
// Every GATT result comes back asynchronously through the app's BluetoothGattCallback, in order per gatt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Runtime;
using Java.Util;

namespace Android.Bluetooth
{
    public enum State
    {
        Off = 10,
        On = 12
    }

    public enum ScanMode
    {
        None = 20,
        Connectable = 21
    }

    public enum ProfileType
    {
        Gatt = 7
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2
    }

    public enum BluetoothTransports
    {
        Le = 2
    }

    public enum GattStatus
    {
        Success = 0,
        Failure = 257
    }

    [Flags]
    public enum GattProperty
    {
        Read = 2,
        WriteNoResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32,
        SignedWrite = 64
    }

    public enum GattWriteType
    {
        NoResponse = 1,
        Default = 2,
        Signed = 4
    }

    public sealed class BluetoothManager : Java.Lang.Object
    {
        internal static BluetoothManager Instance { get; } = new BluetoothManager();

        private BluetoothManager()
        {
        }

        public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;

        /// <summary>
        /// The profile argument is ignored, while Android throws IllegalArgumentException for any
        /// profile other than GATT and GATT_SERVER.
        /// </summary>
        public ProfileState GetConnectionState(BluetoothDevice device, ProfileType profile)
            => SimulatedRadio.Find(device.Address)?.IsConnected == true ? ProfileState.Connected : ProfileState.Disconnected;
    }

    /// <summary>The radio is always on.</summary>
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        private readonly BluetoothLeScanner _scanner = new BluetoothLeScanner();

        private BluetoothAdapter()
        {
        }

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        public State State => State.On;

        public bool IsEnabled => State == State.On;

        public bool IsDiscovering => false;

        public ScanMode ScanMode => ScanMode.Connectable;

        public BluetoothLeScanner BluetoothLeScanner => _scanner;

        public bool Enable() => true;

        /// <summary>
        /// Any string, null included, becomes a device here; Android throws
        /// IllegalArgumentException for an address that is not a valid MAC address.
        /// </summary>
        public BluetoothDevice GetRemoteDevice(string address) => new BluetoothDevice(address, null);
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        private readonly string _name;

        internal BluetoothDevice(string address, string name)
        {
            Address = address;
            _name = name;
        }

        public string Address { get; }

        // The system's cached name: the one advertised now, else the last one seen.
        public string Name => SimulatedRadio.Find(Address)?.Name ?? _name;

        /// <summary>
        /// context, autoConnect and transport are ignored. The link is tried once about 50 ms later
        /// and fails with status 133 when SimulatedRadio.Find has no peripheral for the address. On
        /// Android, autoConnect = true keeps waiting for the device instead of failing.
        /// </summary>
        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, BluetoothTransports transport)
        {
            var gatt = new BluetoothGatt(this, callback);
            gatt.Connect();
            return gatt;
        }
    }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState)
        {
        }

        public virtual void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status)
        {
        }

        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
        {
        }

        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
        {
        }

        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
        }

        public virtual void OnDescriptorRead(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [GeneratedEnum] GattStatus status)
        {
        }

        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, [GeneratedEnum] GattStatus status)
        {
        }

        public virtual void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, [GeneratedEnum] GattStatus status)
        {
        }

        public virtual void OnMtuChanged(BluetoothGatt gatt, int mtu, [GeneratedEnum] GattStatus status)
        {
        }

        public virtual void OnReliableWriteCompleted(BluetoothGatt gatt, [GeneratedEnum] GattStatus status)
        {
        }

        public virtual void OnPhyUpdate(BluetoothGatt gatt, [GeneratedEnum] ScanSettingsPhy txPhy, [GeneratedEnum] ScanSettingsPhy rxPhy, [GeneratedEnum] GattStatus status)
        {
        }

        public virtual void OnPhyRead(BluetoothGatt gatt, [GeneratedEnum] ScanSettingsPhy txPhy, [GeneratedEnum] ScanSettingsPhy rxPhy, [GeneratedEnum] GattStatus status)
        {
        }
    }

    public sealed class BluetoothGatt : Java.Lang.Object
    {
        // Statuses Android reports beyond the named ones: link timeout, peer ended the link, connect failed.
        internal const GattStatus ConnectionTimeout = (GattStatus)8;
        internal const GattStatus PeerTerminated = (GattStatus)19;
        private const GattStatus GattError = (GattStatus)133;
        private const int ConnectDelayInMs = 50;

        private readonly BluetoothGattCallback _callback;
        private readonly object _queueLock = new object();
        private Task _queue = Task.CompletedTask;
        private ProfileState _state = ProfileState.Connecting;
        private SimulatedPeripheral _peripheral;
        private volatile bool _closed;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            Device = device;
            _callback = callback;
        }

        public BluetoothDevice Device { get; }

        public IList<BluetoothGattService> Services { get; private set; } = new List<BluetoothGattService>();

        internal void Connect() => Enqueue(() =>
        {
            SimulatedPeripheral peripheral;
            lock (SimulatedRadio.Sync)
            {
                if (_state != ProfileState.Connecting)
                {
                    return;
                }

                peripheral = SimulatedRadio.Find(Device.Address);
                if (peripheral == null)
                {
                    _state = ProfileState.Disconnected;
                }
                else
                {
                    _state = ProfileState.Connected;
                    _peripheral = peripheral;
                    peripheral.Clients.Add(this);
                }
            }

            if (peripheral == null)
            {
                _callback.OnConnectionStateChange(this, GattError, ProfileState.Disconnected);
                return;
            }

            _callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected);
        }, ConnectDelayInMs);

        public void Disconnect()
        {
            lock (SimulatedRadio.Sync)
            {
                if (_state == ProfileState.Disconnected)
                {
                    return;
                }

                Unlink();
            }

            Enqueue(() => _callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected));
        }

        /// <summary>Releases the client: the link ends without a callback and no later callback comes.</summary>
        public void Close()
        {
            lock (SimulatedRadio.Sync)
            {
                _closed = true;
                Unlink();
            }
        }

        public bool DiscoverServices() => Run(peripheral =>
        {
            lock (SimulatedRadio.Sync)
            {
                Services = peripheral.Services.Select((service, index) => new BluetoothGattService(this, service, index)).ToList();
            }

            _callback.OnServicesDiscovered(this, GattStatus.Success);
        });

        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (!characteristic.Properties.HasFlag(GattProperty.Read))
            {
                return false;
            }

            return Run(_ =>
            {
                var simulated = characteristic.Simulated;
                characteristic.SetValue((simulated.OnRead?.Invoke() ?? simulated.Value)?.ToArray());
                _callback.OnCharacteristicRead(this, characteristic, GattStatus.Success);
            });
        }

        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if ((characteristic.Properties & (GattProperty.Write | GattProperty.WriteNoResponse)) == 0)
            {
                return false;
            }

            // The value and write type are taken when the write is issued, as the system does.
            var value = characteristic.GetValue()?.ToArray() ?? new byte[0];
            var writeType = characteristic.WriteType;
            return Run(_ =>
            {
                var simulated = characteristic.Simulated;
                simulated.Value = value;
                var accepted = simulated.OnWrite?.Invoke(value) ?? true;
                var status = accepted || writeType == GattWriteType.NoResponse ? GattStatus.Success : GattStatus.Failure;
                _callback.OnCharacteristicWrite(this, characteristic, status);
            });
        }

        /// <summary>
        /// Only reports whether the link is up; the descriptor write alone turns delivery on and
        /// off. Android also needs this call with enable = true before OnCharacteristicChanged is
        /// called.
        /// </summary>
        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable) => IsConnected;

        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            var value = descriptor.GetValue()?.ToArray() ?? new byte[0];
            return Run(_ =>
            {
                // The only descriptor is the client characteristic configuration.
                var characteristic = descriptor.Characteristic;
                lock (SimulatedRadio.Sync)
                {
                    characteristic.Simulated.Subscribers.Remove(characteristic);
                    if (value.Length > 0 && (value[0] & 0x03) != 0)
                    {
                        characteristic.Simulated.Subscribers.Add(characteristic);
                    }
                }

                _callback.OnDescriptorWrite(this, descriptor, GattStatus.Success);
            });
        }

        public bool ReadRemoteRssi() => Run(peripheral => _callback.OnReadRemoteRssi(this, peripheral.Rssi, GattStatus.Success));

        private bool IsConnected
        {
            get
            {
                lock (SimulatedRadio.Sync) return _state == ProfileState.Connected && !_closed;
            }
        }

        // Queues an operation on the connected peripheral; false when there is no link.
        private bool Run(Action<SimulatedPeripheral> operation)
        {
            if (!IsConnected)
            {
                return false;
            }

            // Operations issued while another is pending are queued and each returns true. Android
            // allows one GATT operation at a time and returns false until the pending one's
            // callback has come.
            Enqueue(() =>
            {
                SimulatedPeripheral peripheral;
                lock (SimulatedRadio.Sync) peripheral = _state == ProfileState.Connected ? _peripheral : null;
                if (peripheral != null)
                {
                    operation(peripheral);
                }
            });
            return true;
        }

        // Called under SimulatedRadio.Sync: ends the link and its subscriptions.
        internal void Unlink()
        {
            var peripheral = _peripheral;
            _peripheral = null;
            _state = ProfileState.Disconnected;
            if (peripheral != null)
            {
                peripheral.Clients.Remove(this);
                foreach (var characteristic in peripheral.Services.SelectMany(service => service.Characteristics))
                {
                    characteristic.Subscribers.RemoveAll(mirror => mirror.Service.Gatt == this);
                }
            }
        }

        internal void LinkLost(GattStatus status) => Enqueue(() => _callback.OnConnectionStateChange(this, status, ProfileState.Disconnected));

        internal void Notified(BluetoothGattCharacteristic characteristic, byte[] value) => Enqueue(() =>
        {
            if (IsConnected)
            {
                characteristic.SetValue(value);
                _callback.OnCharacteristicChanged(this, characteristic);
            }
        });

        // One serial queue per gatt: results come in order, on a thread-pool thread, never inline.
        private void Enqueue(Action action, int delayInMs = 0)
        {
            lock (_queueLock)
            {
                _queue = _queue.ContinueWith(_ => Dispatch(action, delayInMs), TaskScheduler.Default).Unwrap();
            }
        }

        private async Task Dispatch(Action action, int delayInMs)
        {
            if (delayInMs > 0)
            {
                await Task.Delay(delayInMs).ConfigureAwait(false);
            }

            if (_closed)
            {
                return;
            }

            try
            {
                action();
            }
            catch (Exception exception)
            {
                // A throwing callback is written to the console and later callbacks still run,
                // whereas on Android an exception escaping a GATT callback ends the app.
                Console.WriteLine($"Unhandled exception in a Bluetooth callback: {exception}");
            }
        }
    }

    public class BluetoothGattService : Java.Lang.Object
    {
        internal BluetoothGattService(BluetoothGatt gatt, SimulatedService simulated, int instanceId)
        {
            Gatt = gatt;
            Uuid = UUID.FromGuid(simulated.Uuid);
            InstanceId = instanceId;
            Characteristics = simulated.Characteristics.Select(characteristic => new BluetoothGattCharacteristic(this, characteristic)).ToList();
        }

        internal BluetoothGatt Gatt { get; }

        public UUID Uuid { get; }

        public int InstanceId { get; }

        public IList<BluetoothGattCharacteristic> Characteristics { get; }
    }

    public class BluetoothGattCharacteristic : Java.Lang.Object
    {
        private readonly List<BluetoothGattDescriptor> _descriptors = new List<BluetoothGattDescriptor>();
        private byte[] _value;

        internal BluetoothGattCharacteristic(BluetoothGattService service, SimulatedCharacteristic simulated)
        {
            Service = service;
            Simulated = simulated;
            Uuid = UUID.FromGuid(simulated.Uuid);
            Properties = simulated.Properties;
            WriteType = Properties.HasFlag(GattProperty.WriteNoResponse) ? GattWriteType.NoResponse : GattWriteType.Default;
            if ((Properties & (GattProperty.Notify | GattProperty.Indicate)) != 0)
            {
                _descriptors.Add(new BluetoothGattDescriptor(this, BluetoothGattDescriptor.ClientCharacteristicConfiguration));
            }
        }

        internal SimulatedCharacteristic Simulated { get; }

        public BluetoothGattService Service { get; }

        public UUID Uuid { get; }

        public GattProperty Properties { get; }

        public GattWriteType WriteType { get; set; }

        public BluetoothGattDescriptor GetDescriptor(UUID uuid) => _descriptors.FirstOrDefault(descriptor => descriptor.Uuid.Equals(uuid));

        public byte[] GetValue() => _value;

        public bool SetValue(byte[] value)
        {
            _value = value;
            return true;
        }
    }

    public class BluetoothGattDescriptor : Java.Lang.Object
    {
        internal static readonly UUID ClientCharacteristicConfiguration = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");

        private byte[] _value;

        internal BluetoothGattDescriptor(BluetoothGattCharacteristic characteristic, UUID uuid)
        {
            Characteristic = characteristic;
            Uuid = uuid;
        }

        public static IList<byte> EnableNotificationValue => new byte[] { 0x01, 0x00 };
        public static IList<byte> EnableIndicationValue => new byte[] { 0x02, 0x00 };

        public BluetoothGattCharacteristic Characteristic { get; }

        public UUID Uuid { get; }

        public byte[] GetValue() => _value;

        public bool SetValue(byte[] value)
        {
            _value = value;
            return true;
        }
    }
}
