using System;
using Zalrevel.Ble.Constants.Enums;

namespace Zalrevel.Ble.ServiceDefinitions.ModuleInformation
{
    /// <summary>
    /// One module behind the CAN bus, read from a ModuleDescription characteristic: node id,
    /// application id, board type, CAN library id, then the application and CAN library versions
    /// as four bytes each (major, minor, build, revision).
    /// </summary>
    public class CanModuleDefinition
    {
        private const int Length = 12;

        public CanModuleNodeId ModuleNodeId { get; private set; }

        public CanModuleApplicationId ModuleApplicationId { get; private set; }

        public CanModuleBoardType ModuleBoardType { get; private set; }

        public CanModuleCanLibId ModuleCanLibId { get; private set; }

        public Version ApplicationVersion { get; private set; }

        public Version CanLibVersion { get; private set; }

        /// <summary>
        /// The main application's own node is the CAN main board, not a module.
        /// </summary>
        public bool IsCanModule => ModuleNodeId != CanModuleNodeId.MainApplication;

        /// <summary>
        /// False, with a null definition, when fewer bytes than a definition were read.
        /// </summary>
        public static bool TryParseFromBytes(byte[] bytes, out CanModuleDefinition definition)
        {
            definition = null;
            if (bytes == null || bytes.Length < Length) return false;

            definition = new CanModuleDefinition
            {
                ModuleNodeId = (CanModuleNodeId)bytes[0],
                ModuleApplicationId = (CanModuleApplicationId)bytes[1],
                ModuleBoardType = (CanModuleBoardType)bytes[2],
                ModuleCanLibId = (CanModuleCanLibId)bytes[3],
                ApplicationVersion = new Version(bytes[4], bytes[5], bytes[6], bytes[7]),
                CanLibVersion = new Version(bytes[8], bytes[9], bytes[10], bytes[11]),
            };
            return true;
        }
    }
}
