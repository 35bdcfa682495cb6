/*
 * Immutable request for the DFU control characteristic; ToByteArray builds its wire bytes from the
 * four properties, and ToString describes the same choice.
 */
using Zalrevel.Ble.CharacteristicAccess;
using Zalrevel.Ble.Constants.Enums;

namespace Zalrevel.Ble.ServiceDefinitions.DfuControl
{
    /// <summary>
    /// DfuControl request. Entering is 1, the CAN node, the firmware level and whether to leave
    /// DFU mode after the update; leaving is a single 0.
    /// </summary>
    public class DfuControlObject : IPredefinedWritableCharacteristicObject
    {
        /// <summary>
        /// Only enterDfuMode is required; the defaults give node 0 and level 0, a level that has no
        /// FirmwareLevel name.
        /// </summary>
        public DfuControlObject(bool enterDfuMode, CanModuleNodeId canModuleNodeId = CanModuleNodeId.MainApplication, FirmwareLevel firmwareLevel = default, bool shouldExitDfuModeAfterUpdate = false)
        {
            EnterDfuMode = enterDfuMode;
            CanModuleNodeId = canModuleNodeId;
            FirmwareLevel = firmwareLevel;
            ShouldExitDfuModeAfterUpdate = shouldExitDfuModeAfterUpdate;
        }

        public bool EnterDfuMode { get; }

        public CanModuleNodeId CanModuleNodeId { get; }

        public FirmwareLevel FirmwareLevel { get; }

        public bool ShouldExitDfuModeAfterUpdate { get; }

        /// <summary>
        /// Entering for MainApplication at CanLibrary with exit after update gives {1, 0, 1, 1};
        /// when EnterDfuMode is false, the other three properties are ignored.
        /// </summary>
        public byte[] ToByteArray() => EnterDfuMode
            ? new[] { (byte)1, (byte)CanModuleNodeId, (byte)FirmwareLevel, (byte)(ShouldExitDfuModeAfterUpdate ? 1 : 0) }
            : new[] { (byte)0 };

        public override string ToString() => EnterDfuMode
            ? $"DFU control: enter, {CanModuleNodeId}, {FirmwareLevel}, exit after update = {ShouldExitDfuModeAfterUpdate}"
            : "DFU control: exit";
    }
}
