using System;
using Zalrevel.Ble.Attributes;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.ServiceDefinitions.ModuleInformation;

namespace Zalrevel.Ble.ServiceDefinitions
{
    /// <summary>
    /// A device has one instance of this service per CAN module.
    /// </summary>
    [ServiceDefinition]
    public static class ModuleInformationServiceDefinition
    {
        public const string Name = "Module Information Service";
        public static readonly Guid Id = Guid.Parse("5a4c0400-7c1d-4e8b-9c3a-2f60d1b3a5e4");

        public static readonly CharacteristicAccessService<byte[]> ModuleDescription = new("5a4c0401-7c1d-4e8b-9c3a-2f60d1b3a5e4", "Module Description");
    }
}
