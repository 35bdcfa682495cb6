/*
 * Typed wrapper that finds a characteristic on a device through GetCharacteristicOrDefault and
 * converts between T and raw bytes. Reads go through FromByteArray, which picks a conversion from
 * T. Writes go through TryConvertToByteArray, which picks one from the value's runtime type.
 * Subscriptions wrap the caller's handler in a byte-level delegate stored per (characteristic,
 * handler) pair, so UnsubscribeAsync can later detach that same delegate from ValueNotified.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Zalrevel.Helpers;

namespace Zalrevel.Ble.CharacteristicAccess
{
    /// <summary>
    /// Typed access to a characteristic of a device: values of type T are converted from and to
    /// the characteristic's bytes.
    /// </summary>
    public class CharacteristicAccessService<T> : CharacteristicAccessService
    {
        /// <summary>
        /// Notification handlers per characteristic instance, so each can be removed again.
        /// </summary>
        private readonly Dictionary<(Characteristic, Action<T>), EventHandler<byte[]>> _subscriptions = new();

        /// <summary>
        /// Guid.Parse throws FormatException for an id string that is not a GUID, so a bad
        /// definition fails as soon as it is constructed.
        /// </summary>
        public CharacteristicAccessService(string characteristicId, string characteristicName) : base(Guid.Parse(characteristicId), characteristicName)
        {
        }

        public override Type ValueType => typeof(T);

        /// <summary>
        /// The device call returns a pair whose second item is null when the characteristic is
        /// absent; these three queries only test that item and its flags.
        /// </summary>
        public async Task<bool> HasCharacteristicAsync(Device device) => (await device.GetCharacteristicOrDefault(this)).Characteristic != null;

        public async Task<bool> CanReadAsync(Device device) => (await device.GetCharacteristicOrDefault(this)).Characteristic?.IsRead == true;

        public async Task<bool> CanWriteAsync(Device device) => (await device.GetCharacteristicOrDefault(this)).Characteristic?.IsWrite == true;

        /// <summary>
        /// Throws when the device has no such characteristic. With useLastValueIfPreviouslyRead
        /// the value read before is converted again without a new read.
        /// </summary>
        public async Task<T> ReadAsync(Device device, bool useLastValueIfPreviouslyRead = false)
        {
            var (_, characteristic) = await device.GetCharacteristicOrDefault(this);
            if (characteristic == null) throw new InvalidOperationException($"{this} not found on {device}");
            return FromByteArray(await characteristic.ReadValueAsync(useLastValueIfPreviouslyRead));
        }

        /// <summary>
        /// False when the characteristic is missing, the value cannot be converted or the write
        /// fails.
        /// </summary>
        public async Task<bool> WriteAsync(Device device, T value, bool rewriteEvenIfOldValueMatchesNewValue = true)
        {
            var (_, characteristic) = await device.GetCharacteristicOrDefault(this);
            // Conversion is only tried once the characteristic exists; either failure gives false
            // without any write.
            if (characteristic == null || !TryConvertToByteArray(value, out var bytes)) return false;
            return await characteristic.WriteValueAsync(bytes, rewriteEvenIfOldValueMatchesNewValue);
        }

        /// <summary>
        /// The handler gets every notified value; a missing characteristic subscribes nothing.
        /// </summary>
        public async Task SubscribeAsync(Device device, Action<T> handler)
        {
            var (_, characteristic) = await device.GetCharacteristicOrDefault(this);
            if (characteristic == null) return;

            void OnValueNotified(object sender, byte[] bytes) => handler(FromByteArray(bytes));
            // The local delegate is never seen by the caller, so it is stored under the caller's
            // handler for UnsubscribeAsync to find this exact instance.
            lock (_subscriptions) _subscriptions[(characteristic, handler)] = OnValueNotified;
            // The handler is attached before listening starts, so no notification arrives without
            // it.
            characteristic.ValueNotified += OnValueNotified;
            await characteristic.StartListeningAsync();
        }

        public async Task UnsubscribeAsync(Device device, Action<T> handler)
        {
            var (_, characteristic) = await device.GetCharacteristicOrDefault(this);
            if (characteristic == null) return;

            lock (_subscriptions)
            {
                // An unknown pair returns early and listening is left as it was.
                if (!_subscriptions.TryGetValue((characteristic, handler), out var onValueNotified)) return;
                characteristic.ValueNotified -= onValueNotified;
                _subscriptions.Remove((characteristic, handler));
            }
            // Runs outside the lock because C# does not allow await inside a lock statement.
            await characteristic.StopListeningAsync();
        }

        private static T FromByteArray(byte[] bytes)
        {
            var type = typeof(T);
            object value = bytes;
            // Checked in order: the readable interface first, which needs a parameterless
            // constructor for Activator.CreateInstance, then enums read from one byte, bool, byte,
            // ushort, string and Version.
            if (typeof(IPredefinedReadableCharacteristicObject).IsAssignableFrom(type))
            {
                var readable = (IPredefinedReadableCharacteristicObject)Activator.CreateInstance(type);
                readable.FromByteArray(bytes);
                value = readable;
            }
            else if (type.IsEnum) value = Enum.ToObject(type, bytes.ToByte());
            else if (type == typeof(bool)) value = bytes.ToBoolean();
            else if (type == typeof(byte)) value = bytes.ToByte();
            else if (type == typeof(ushort)) value = bytes.ToUInt16();
            else if (type == typeof(string)) value = bytes.ToUtf8String();
            else if (type == typeof(Version)) value = bytes.ToVersion();
            // For a T matching no branch, the raw byte[] itself is cast to T.
            return (T)value;
        }

        private static bool TryConvertToByteArray(T value, out byte[] bytes)
        {
            switch (value)
            {
                // Matched before Enum and the primitives, so a writable object always uses its own
                // conversion.
                case IPredefinedWritableCharacteristicObject writable:
                    return PredefinedWritableCharacteristicObjectExtensions.TryConvertToByteArray(writable, out bytes);
                case Enum enumValue:
                    // Convert.ToByte throws OverflowException for an enum value outside 0 to 255.
                    bytes = new[] { Convert.ToByte(enumValue) };
                    return true;
                case bool boolean:
                    bytes = new[] { (byte)(boolean ? 1 : 0) };
                    return true;
                case byte single:
                    bytes = new[] { single };
                    return true;
                case string text:
                    bytes = Encoding.UTF8.GetBytes(text);
                    return true;
                // ushort and Version values reach this case too, where the cast gives null and the
                // method returns false.
                default:
                    // Only a byte[] passes through unchanged; as yields null for any other type.
                    bytes = value as byte[];
                    return bytes != null;
            }
        }
    }
}
