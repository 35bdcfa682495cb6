using System.Linq;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Helpers;

namespace Zalrevel.Ble.Models
{
    /// <summary>
    /// One AD structure of a scan record: a length byte, a type byte, then the payload. For
    /// manufacturer data the payload starts with the little-endian company id.
    /// </summary>
    public class ScanRecordPart
    {
        public ScanRecordPart(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; }

        public AdvertisementRecordType Type => (AdvertisementRecordType)Bytes.GetOrDefault(1, default(byte));

        public byte[] Payload => Bytes.Skip(2).ToArray();

        public byte[] GetManufacturerIdBytes() => Payload.Take(2).ToArray();

        public byte[] GetManufacturerData() => Payload.Skip(2).ToArray();
    }
}
