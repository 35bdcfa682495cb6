/*
 * Names the Feedback service, its service id and two characteristics. Each characteristic is a
 * CharacteristicAccessService made from a UUID string and a display name, and its type argument
 * decides how the value's bytes are converted.
 */
using System;
using Zalrevel.Ble.Attributes;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Constants.Enums;

namespace Zalrevel.Ble.ServiceDefinitions
{
    /// <summary>
    /// Audio feedback: the alert volume and a sound to play, one byte.
    /// </summary>
    [ServiceDefinition]
    public static class FeedbackServiceDefinition
    {
        public const string Name = "Feedback Service";
        public static readonly Guid Id = Guid.Parse("5a4c0100-7c1d-4e8b-9c3a-2f60d1b3a5e4");

        /// <summary>
        /// Two bytes, for example volume 80 with SilentUpdate true: 0x50 0x01.
        /// </summary>
        public static readonly CharacteristicAccessService<Feedback.LocalAlertsAudioVolume> LocalAlertsAudioVolume = new("5a4c0101-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Local Alerts Audio Volume");
        /// <summary>
        /// One Sound byte, per the service summary.
        /// </summary>
        public static readonly CharacteristicAccessService<Sound> PlaySound = new("5a4c0102-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Play Sound");
    }
}
