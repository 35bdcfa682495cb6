using System;
using Zalrevel.Ble.Attributes;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.ServiceDefinitions.ShockLink;

namespace Zalrevel.Ble.ServiceDefinitions
{
    /// <summary>
    /// The ShockLink's own service. EcgRhythm, Scenario, CprArtifact, PadsOverride and Config are
    /// read, written and notified; ShockDelivered notifies the energy of each shock in joules and
    /// PadLinkStatus the pads link signal.
    /// </summary>
    [ServiceDefinition]
    public static class ShockLinkServiceDefinition
    {
        public const string Name = "ShockLink Service";
        public static readonly Guid Id = Guid.Parse("5a4c0600-7c1d-4e8b-9c3a-2f60d1b3a5e4");

        public static readonly CharacteristicAccessService<ShockLinkEcgRhythm> EcgRhythm = new("5a4c0601-7c1d-4e8b-9c3a-2f60d1b3a5e4", "ECG Rhythm");
        public static readonly CharacteristicAccessService<ScenarioEnum> Scenario = new("5a4c0602-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Scenario");
        public static readonly CharacteristicAccessService<bool> CprArtifact = new("5a4c0603-7c1d-4e8b-9c3a-2f60d1b3a5e4", "CPR Artifact");
        public static readonly CharacteristicAccessService<PadStatus> PadsOverride = new("5a4c0604-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Pads Override");
        public static readonly CharacteristicAccessService<ushort> ShockDelivered = new("5a4c0605-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Shock Delivered");
        public static readonly CharacteristicAccessService<byte> PadLinkStatus = new("5a4c0606-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Pad Link Status");
        public static readonly CharacteristicAccessService<ShockLinkConfig> Config = new("5a4c0607-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Config");
    }
}
