// Stand-in only (no Mono.Android counterpart): the simulated Bluetooth LE peripherals the stand-in radio talks to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Bluetooth.LE;

namespace Android.Bluetooth
{
    /// <summary>
    /// These simulated peripherals have no Android counterpart: the radio reports each one in range
    /// to every active scan on a 200 ms timer, and LeaveRange or DropLink disconnects its clients
    /// with a timeout or peer-terminated status.
    /// </summary>
    public class SimulatedPeripheral
    {
        internal readonly List<BluetoothGatt> Clients = new List<BluetoothGatt>();

        public SimulatedPeripheral(string address, string name)
        {
            Address = address;
            Name = name;
        }

        public string Address { get; }
        public string Name { get; set; }
        public int Rssi { get; set; } = -60;

        /// <summary>Company id -> the bytes after the id.</summary>
        public IDictionary<int, byte[]> ManufacturerData { get; } = new Dictionary<int, byte[]>();

        public IList<Guid> AdvertisedServiceUuids { get; } = new List<Guid>();

        public IList<SimulatedService> Services { get; } = new List<SimulatedService>();

        public bool IsConnected
        {
            get
            {
                lock (SimulatedRadio.Sync) return Clients.Count > 0;
            }
        }

        public SimulatedService AddService(Guid uuid)
        {
            var service = new SimulatedService(uuid);
            lock (SimulatedRadio.Sync) Services.Add(service);
            return service;
        }

        public SimulatedCharacteristic Characteristic(Guid uuid)
        {
            lock (SimulatedRadio.Sync) return Services.SelectMany(service => service.Characteristics).FirstOrDefault(characteristic => characteristic.Uuid == uuid);
        }

        public void EnterRange() => SimulatedRadio.Enter(this);

        public void LeaveRange()
        {
            SimulatedRadio.Leave(this);
            Drop(BluetoothGatt.ConnectionTimeout);
        }

        /// <summary>The peripheral ends every link: each client gets OnConnectionStateChange(Disconnected).</summary>
        public void DropLink() => Drop(BluetoothGatt.PeerTerminated);

        private void Drop(GattStatus status)
        {
            List<BluetoothGatt> clients;
            lock (SimulatedRadio.Sync)
            {
                clients = Clients.ToList();
                clients.ForEach(client => client.Unlink());
            }

            foreach (var client in clients)
            {
                client.LinkLost(status);
            }
        }

        internal ScanResult ToScanResult()
        {
            var record = new ScanRecord(Name, AdvertisedServiceUuids.ToList(), ManufacturerData.ToDictionary(entry => entry.Key, entry => entry.Value));
            return new ScanResult(new BluetoothDevice(Address, Name), record, Rssi);
        }
    }

    public class SimulatedService
    {
        internal SimulatedService(Guid uuid)
        {
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public IList<SimulatedCharacteristic> Characteristics { get; } = new List<SimulatedCharacteristic>();

        public SimulatedCharacteristic AddCharacteristic(Guid uuid, GattProperty properties, byte[] value = null)
        {
            var characteristic = new SimulatedCharacteristic(uuid, properties, value);
            lock (SimulatedRadio.Sync) Characteristics.Add(characteristic);
            return characteristic;
        }
    }

    public class SimulatedCharacteristic
    {
        // The clients' characteristics whose 0x2902 descriptor enables notifications or indications.
        internal readonly List<BluetoothGattCharacteristic> Subscribers = new List<BluetoothGattCharacteristic>();

        internal SimulatedCharacteristic(Guid uuid, GattProperty properties, byte[] value)
        {
            Uuid = uuid;
            Properties = properties;
            Value = value ?? new byte[0];
        }

        public Guid Uuid { get; }
        public GattProperty Properties { get; }

        /// <summary>A read returns it, a write stores it.</summary>
        public byte[] Value { get; set; }

        /// <summary>Runs on a client's write, after storing; false fails the write.</summary>
        public Func<byte[], bool> OnWrite { get; set; }

        /// <summary>Computes the value a read returns.</summary>
        public Func<byte[]> OnRead { get; set; }

        public bool HasSubscribers
        {
            get
            {
                lock (SimulatedRadio.Sync) return Subscribers.Count > 0;
            }
        }

        public void Notify(byte[] value)
        {
            List<BluetoothGattCharacteristic> subscribers;
            lock (SimulatedRadio.Sync)
            {
                Value = value;
                subscribers = Subscribers.ToList();
            }

            foreach (var subscriber in subscribers)
            {
                subscriber.Service.Gatt.Notified(subscriber, value.ToArray());
            }
        }
    }

    public static class SimulatedRadio
    {
        private const int ScanPeriodInMs = 200;
        internal static readonly object Sync = new object();
        private static readonly List<SimulatedPeripheral> _inRange = new List<SimulatedPeripheral>();
        private static readonly List<ScanCallback> _scans = new List<ScanCallback>();
        private static readonly object _tickLock = new object();
        private static Timer _timer;

        /// <summary>Drops every link, empties the range and stops the scans.</summary>
        public static void Reset()
        {
            SimulatedPeripheral[] inRange;
            lock (Sync) inRange = _inRange.ToArray();
            foreach (var peripheral in inRange)
            {
                peripheral.LeaveRange();
            }

            lock (Sync) _scans.Clear();
        }

        internal static void Enter(SimulatedPeripheral peripheral)
        {
            lock (Sync)
            {
                if (!_inRange.Contains(peripheral))
                {
                    _inRange.Add(peripheral);
                }
            }
        }

        internal static void Leave(SimulatedPeripheral peripheral)
        {
            lock (Sync) _inRange.Remove(peripheral);
        }

        internal static SimulatedPeripheral Find(string address)
        {
            lock (Sync) return _inRange.FirstOrDefault(peripheral => peripheral.Address == address);
        }

        internal static void StartScan(ScanCallback callback)
        {
            lock (Sync)
            {
                if (_scans.Contains(callback))
                {
                    ThreadPool.QueueUserWorkItem(_ => callback.OnScanFailed(ScanFailure.AlreadyStarted));
                    return;
                }

                _scans.Add(callback);
                _timer ??= new Timer(Tick, null, 0, ScanPeriodInMs);
            }
        }

        internal static void StopScan(ScanCallback callback)
        {
            lock (Sync) _scans.Remove(callback);
        }

        // Runs on a background thread; a tick still running makes the next one skip.
        private static void Tick(object state)
        {
            if (!Monitor.TryEnter(_tickLock))
            {
                return;
            }

            try
            {
                ScanCallback[] scans;
                ScanResult[] results;
                lock (Sync)
                {
                    scans = _scans.ToArray();
                    results = _inRange.Select(peripheral => peripheral.ToScanResult()).ToArray();
                }

                foreach (var scan in scans)
                {
                    foreach (var result in results)
                    {
                        try
                        {
                            scan.OnScanResult(ScanCallbackType.AllMatches, result);
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine($"Unhandled exception in a scan callback: {exception}");
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(_tickLock);
            }
        }
    }
}
