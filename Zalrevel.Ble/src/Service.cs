/*
 * Wraps an Android BluetoothGattService for one device and lazily builds a Characteristic for each
 * native characteristic. Every access to the list holds a lock on it. The getters first call
 * ExploreCharacteristicsAsync, so the list is filled on first use. ClearCharacteristicsAsync
 * empties it, and the next getter call rebuilds it. The service name comes from Known.Services,
 * with the Guid.Empty entry used for unlisted ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using Zalrevel.Ble.Specific;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble
{
    /// <summary>
    /// A GATT service found on a device. Its characteristics are built from the native service on
    /// first use and kept until cleared.
    /// </summary>
    public class Service : ILoggableObject
    {
        private readonly List<Characteristic> _characteristics = new List<Characteristic>();

        public Service(Device device, BluetoothGattService bluetoothGattService)
        {
            Device = device;
            BluetoothGattService = bluetoothGattService;
            Id = bluetoothGattService.Uuid.ToGuid();
            Name = Known.Services.TryGetValue(Id, out var name) ? name : Known.Services[Guid.Empty];
        }

        public Device Device { get; }

        public BluetoothGattService BluetoothGattService { get; }

        public Guid Id { get; }

        public string Name { get; }

        public override string ToString() => $"{Device.DeviceType} {Device.Name} > {Name} ({Id})";

        /// <summary>
        /// Builds the characteristics only when there are none yet, or after clearing them.
        /// </summary>
        public Task ExploreCharacteristicsAsync(bool clearBeforeExploring = false)
        {
            // Holding the lock makes the emptiness check and the fill one step, so two callers
            // cannot both add the same characteristics.
            lock (_characteristics)
            {
                if (clearBeforeExploring) _characteristics.Clear();
                if (!_characteristics.Any())
                {
                    // Built synchronously from the native list, so the Task this method returns is
                    // always already complete.
                    _characteristics.AddRange(BluetoothGattService.Characteristics.Select(native => new Characteristic(this, native)));
                    this.Trace($"Explored characteristics, found {_characteristics.Count}", LoggingFlags.ServiceAndCharacteristicsExploration);
                }
            }
            return Task.CompletedTask;
        }

        public async Task<IEnumerable<Characteristic>> GetCharacteristicsAsync()
        {
            await ExploreCharacteristicsAsync();
            // ToList copies under the lock, so callers can enumerate the copy while another thread
            // clears or refills the list.
            lock (_characteristics) return _characteristics.ToList();
        }

        public async Task<Characteristic> GetCharacteristicOrDefaultAsync(Guid id)
        {
            await ExploreCharacteristicsAsync();
            // Gives null when no characteristic has the id; with duplicate ids the first one built
            // wins.
            lock (_characteristics) return _characteristics.FirstOrDefault(characteristic => characteristic.Id == id);
        }

        /// <summary>
        /// The characteristic a native callback is about, or null when it was not explored.
        /// </summary>
        public Characteristic GetCharacteristicOrDefault(BluetoothGattCharacteristic native)
        {
            // A null native gives a null id, which matches no Guid, so the result is null; unlike
            // the async getters, this does not explore first.
            var id = native?.Uuid.ToGuid();
            lock (_characteristics) return _characteristics.FirstOrDefault(characteristic => characteristic.Id == id);
        }

        public Task ClearCharacteristicsAsync()
        {
            this.Trace("Clearing characteristics", LoggingFlags.ServiceAndCharacteristicsExploration);
            lock (_characteristics) _characteristics.Clear();
            return Task.CompletedTask;
        }
    }
}
