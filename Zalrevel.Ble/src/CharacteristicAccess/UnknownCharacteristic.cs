/*
 * Placeholder access service for characteristics with no known definition, reporting raw byte
 * arrays as its value type.
 */
using System;

namespace Zalrevel.Ble.CharacteristicAccess
{
    internal sealed class UnknownCharacteristic : CharacteristicAccessService
    {
        internal UnknownCharacteristic() : base(Guid.Empty, "Unknown Characteristic")
        {
        }

        public override Type ValueType
        {
            get { return typeof(byte[]); }
        }
    }
}
