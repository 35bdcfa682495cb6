/*
 * Registers characteristic definitions by characteristic id while Known.Services processes service
 * types: every public field of a service type whose value is a CharacteristicAccessService is
 * tagged with the service id and added once. Characteristics is a read-only view over the live
 * dictionary, which starts with only Guid.Empty mapped to UnknownCharacteristic.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using Zalrevel.Ble.Attributes;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble
{
    public static partial class Known
    {
        private static readonly Dictionary<Guid, CharacteristicAccessService> InternalCharacteristics =
            new Dictionary<Guid, CharacteristicAccessService>
            {
                {Guid.Empty, new UnknownCharacteristic()}
            };
        public static ReadOnlyDictionary<Guid, CharacteristicAccessService> Characteristics { get; } =
            new ReadOnlyDictionary<Guid, CharacteristicAccessService>(InternalCharacteristics);

        private static void AddCharacteristicsIfNeeded(Guid serviceId, Type serviceType)
        {
            var serviceCharacteristics = GetCharacteristicDefinitionsInService(serviceId, serviceType);
            foreach (var definition in serviceCharacteristics)
            {
                definition.SetServiceInformation(serviceId);
                AddCharacteristicIfNeeded(definition);
            }
        }

        private static void AddCharacteristicIfNeeded(CharacteristicAccessService characteristicDefinition)
        {
            // The first definition registered for an id wins; a later one with the same id, even
            // from another service, is skipped without a log entry.
            if (!InternalCharacteristics.ContainsKey(characteristicDefinition.CharacteristicId))
            {
                InternalCharacteristics.Add(characteristicDefinition.CharacteristicId, characteristicDefinition);
                Logger.Trace($"Added characteristic definition : {characteristicDefinition.CharacteristicName} ({characteristicDefinition.CharacteristicId})", LoggingFlags.KnownServicesAndCharacteristics);
            }
        }

        private static IEnumerable<CharacteristicAccessService> GetCharacteristicDefinitionsInService(Guid serviceId, Type serviceType)
        {
            // Field values are read with a null target, as static values; the iterator is lazy, so
            // fields are read only as the caller's foreach consumes it.
            foreach (var fieldInfo in serviceType.GetFields())
            {
                if (fieldInfo.GetValue(null) is CharacteristicAccessService definition)
                {
                    definition.SetServiceInformation(serviceId);
                    yield return definition;
                }
            }
        }
    }
}
