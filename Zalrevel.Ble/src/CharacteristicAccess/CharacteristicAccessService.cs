using System;

namespace Zalrevel.Ble.CharacteristicAccess
{
    /// <summary>
    /// Definition of one characteristic: its id and name, and the service it belongs to, which
    /// Known sets when it reads the service definitions.
    /// </summary>
    public abstract class CharacteristicAccessService
    {
        protected CharacteristicAccessService(Guid characteristicId, string characteristicName)
        {
            CharacteristicId = characteristicId;
            CharacteristicName = characteristicName;
        }

        public Guid CharacteristicId { get; }

        public string CharacteristicName { get; }

        public Guid ServiceId { get; private set; }

        public string ServiceName { get; private set; }

        /// <summary>
        /// The type the characteristic's bytes are read as and written from.
        /// </summary>
        public abstract Type ValueType { get; }

        public void SetServiceInformation(Guid serviceId)
        {
            ServiceId = serviceId;
            ServiceName = Known.Services.TryGetValue(serviceId, out var serviceName) ? serviceName : Known.Services[Guid.Empty];
        }

        public override string ToString() => $"{CharacteristicName} ({CharacteristicId})";
    }
}
