/*
 * Contract for one characteristic within a Service. It exposes identity, the last Value, read,
 * write and notify capability flags, and async read, write and listen operations. Its
 * AccessService's ValueType tells what type the bytes represent.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble.Abstraction
{
    public interface ICharacteristic : ILoggableObject, INotifyPropertyChanged
    {
        Service Service { get; }

        Guid Id { get; }

        string Name { get; }

        byte[] Value { get; }
        
        CharacteristicAccessService AccessService { get; }

        bool IsRead { get; }

        bool IsWrite { get; }

        bool IsNotify { get; }

        bool IsListening { get; }

        /// <summary>
        /// The optional flags default to not reusing an earlier read and to writing even when the
        /// old value matches.
        /// </summary>
        Task<byte[]> ReadValueAsync(bool useLastValueIfPreviouslyRead = false);

        Task<bool> WriteValueAsync(byte[] value, bool rewriteEvenIfOldValueMatchesNewValue = true);

        Task StartListeningAsync();

        Task StopListeningAsync();
    }
}
