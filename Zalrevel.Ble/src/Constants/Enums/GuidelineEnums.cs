/*
 * Byte enums naming guideline organisations and CPR protocols; Automatic is 0, the default value.
 */
namespace Zalrevel.Ble.Constants.Enums
{
    public enum GuidelinesOrganisation : byte
    {
        Aha = 1,
    }

    public enum CprProtocolEnum : byte
    {
        Automatic = 0,
        SingleRescuerCpr = 1,
        TwoRescuerCpr = 2,
        CompressionsOnly = 3,
        VentilationsOnly = 4,
        HighPerformanceCpr = 5,
        ForeignObjectTraining = 6,
    }
}
