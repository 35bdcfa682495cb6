/*
 * Static definition of the DFU supplemental GATT service: its id and name, typed access to the
 * control characteristic written as a DfuControlObject, and the response characteristic read as a
 * DfuControlResult.
 */
using System;
using Zalrevel.Ble.Attributes;
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Ble.ServiceDefinitions.DfuControl;

namespace Zalrevel.Ble.ServiceDefinitions
{
    /// <summary>
    /// A DfuControlObject written to DfuControl is answered by a DfuControlResult byte notified
    /// on ControlResponse.
    /// </summary>
    [ServiceDefinition]
    public static class DfuSupplementalServiceDefinition
    {
        public const string Name = "DFU Supplemental Service";
        public static readonly Guid Id = Guid.Parse("5a4c0500-7c1d-4e8b-9c3a-2f60d1b3a5e4");

        public static readonly CharacteristicAccessService<DfuControlObject> DfuControl = new("5a4c0501-7c1d-4e8b-9c3a-2f60d1b3a5e4", "DFU Control");
        /// <summary>
        /// The enum is read from the bytes with ToByte, so a response byte outside 1 to 3 becomes
        /// an unnamed DfuControlResult.
        /// </summary>
        public static readonly CharacteristicAccessService<DfuControlResult> ControlResponse = new("5a4c0502-7c1d-4e8b-9c3a-2f60d1b3a5e4", "DFU Control Response");
    }
}
