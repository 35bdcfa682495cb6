using System;
using System.Collections.Generic;
using System.Linq;
using Zalrevel.Ble.Constants.Enums;

namespace Zalrevel.Ble.Constants
{
    public static class ZalrevelConstants
    {
        /// <summary>
        /// Advertised device-type byte to ZalrevelDeviceType value; ids not listed are Unknown.
        /// </summary>
        public static readonly IReadOnlyDictionary<byte, byte> ZalrevelBleDeviceTypeIdMap =
            Enum.GetValues(typeof(ZalrevelDeviceType)).Cast<byte>()
                .Where(id => id != (byte)ZalrevelDeviceType.Unknown)
                .ToDictionary(id => id, id => id);

        /// <summary>
        /// The devices' key is not known to this project, so nothing is sent that a real device
        /// would accept; authentication then reads back as failed.
        /// </summary>
        public static readonly byte[] AuthenticationKey = Array.Empty<byte>();
    }
}
