/*
 * Discovers service definitions by reflection: types in an assembly that carry the
 * ServiceDefinition attribute name, through that attribute, the static fields holding the
 * service's name and id. Each valid service is added once to Services, and its characteristics are
 * then registered through AddCharacteristicsIfNeeded in the other part of Known. Until one of the
 * Read methods runs, Services and Characteristics hold only their Guid.Empty entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using Zalrevel.Ble.Attributes;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Helpers;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble
{
    public static partial class Known
    {
        private static readonly Dictionary<Guid, string> InternalServices = new Dictionary<Guid, string>
        {
            {Guid.Empty, "Unknown Service"}
        };
        public static ReadOnlyDictionary<Guid, string> Services { get; } = new ReadOnlyDictionary<Guid, string>(InternalServices);

        public static void ReadServiceDefinitionsInAssemblyOf<T>(T caller)
        {
            var assembly = AssemblyHelper.GetAssemblyOf(caller);
            ReadServiceDefinitionsInAssembly(assembly);
        }
        
        public static void ReadServiceDefinitionsInAssembly(Assembly assembly)
        {
            // Each item pairs the attribute instance with the type it decorates, and both are
            // unpacked in the loop below.
            var serviceDefinitions = assembly.GetTypesWithAttribute<ServiceDefinition>().ToList();
            Logger.Trace($"Found {serviceDefinitions.Count()} services definitions in assembly {assembly}", LoggingFlags.KnownServicesAndCharacteristics);
            foreach (var (serviceDefinition, serviceType) in serviceDefinitions)
            {
                AddServiceIfNeeded(serviceDefinition, serviceType);
            }
        }
        
        private static void AddServiceIfNeeded(ServiceDefinition serviceDefinition, Type serviceType)
        {
            var name = serviceType.GetField(serviceDefinition.NameField)?.GetValue(null) as string;
            // A missing field, a null or non-string value, or a blank name skips the whole type,
            // its characteristics included.
            if (string.IsNullOrWhiteSpace(name))
            {
                Logger.Warn($"Error while reading service definition of {serviceType.FullName} : Could not read field '{serviceDefinition.NameField}'", LoggingFlags.KnownServicesAndCharacteristics);
                return;
            }
            
            var fieldInfo = serviceType.GetField(serviceDefinition.IdField);
            var id = (fieldInfo == null ? Guid.Empty : (Guid)fieldInfo.GetValue(null));
            // Guid.Empty is the key of the unknown entry, so a missing id field or an empty id
            // skips the type.
            if (id == Guid.Empty)
            {
                Logger.Warn($"Error while reading service definition of {serviceType.FullName} : Could not read field '{serviceDefinition.IdField}'", LoggingFlags.KnownServicesAndCharacteristics);
                return;
            }
            
            if (!InternalServices.ContainsKey(id))
            {
                Logger.Trace($"Added service definition : {name} ({id})", LoggingFlags.KnownServicesAndCharacteristics);
                InternalServices.Add(id, name);
            }
            // Runs even when the service id was already known, so a repeated read still walks its
            // characteristics, which are themselves added only once.
            AddCharacteristicsIfNeeded(id, serviceType);
        }
    }
}
