/*
 * Byte-sized enums for firmware update state, module and package kinds, firmware levels and CAN
 * ids. Some go onto the wire as single bytes: DfuControlObject writes CanModuleNodeId and
 * FirmwareLevel, and DfuControlResult is read back.
 */
namespace Zalrevel.Ble.Constants.Enums
{
    public enum FirmwareUpdateState : byte
    {
        NoUpdateNeeded = 0,
        UpdateAvailable = 1,
        Updating = 2,
    }

    /// <summary>
    /// Ordered as modules are updated: main first.
    /// </summary>
    public enum FirmwareModuleType : byte
    {
        Unknown = 0,
        Main = 1,
        CanMain = 2,
        CanModule = 3,
    }

    public enum FirmwarePackageType : byte
    {
        Main = 0,
        CanMain = 1,
        CanModuleApp = 2,
        CanModuleLib = 3,
    }

    /// <summary>
    /// No member is 0, so default(FirmwareLevel), which DfuControlObject uses by default, is an
    /// unnamed 0.
    /// </summary>
    public enum FirmwareLevel : byte
    {
        CanLibrary = 1,
        CanModuleApplication = 2,
    }

    public enum CanModuleNodeId : byte
    {
        MainApplication = 0,
    }

    public enum CanModuleApplicationId : byte
    {
        Unknown = 0,
    }

    /// <summary>
    /// Has no members, though any byte can still be cast to it.
    /// </summary>
    public enum CanModuleBoardType : byte
    {
    }

    public enum CanModuleCanLibId : byte
    {
        Unknown = 0,
    }

    public enum DfuControlResult : byte
    {
        Success = 1,
        TargetNotSupported = 2,
        OperationFailed = 3,
    }
}
