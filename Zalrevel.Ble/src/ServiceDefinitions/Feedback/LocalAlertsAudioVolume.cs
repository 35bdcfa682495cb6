using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Helpers;

namespace Zalrevel.Ble.ServiceDefinitions.Feedback
{
    /// <summary>
    /// Volume in percent, then a flag asking the device to apply it without playing feedback.
    /// </summary>
    public class LocalAlertsAudioVolume : IPredefinedReadableCharacteristicObject, IPredefinedWritableCharacteristicObject
    {
        public byte AudioVolumePercent { get; set; }

        public bool SilentUpdate { get; set; }

        public void FromByteArray(byte[] byteArray)
        {
            AudioVolumePercent = byteArray.ToByte(0);
            SilentUpdate = byteArray.ToBoolean(1);
        }

        public byte[] ToByteArray() => new[] { AudioVolumePercent, (byte)(SilentUpdate ? 1 : 0) };
    }
}
