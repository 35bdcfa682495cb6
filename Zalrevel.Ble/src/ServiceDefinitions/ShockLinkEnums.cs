namespace Zalrevel.Ble.ServiceDefinitions
{
    /// <summary>
    /// The rhythms the ShockLink plays, one byte on the EcgRhythm characteristic. The Rythm_*
    /// names are the firmware's; where they name a rhythm of the list above they are that rhythm.
    /// </summary>
    public enum ShockLinkEcgRhythms
    {
        NormalSinus = 1,
        SinusTachycardia = 2,
        SinusBradycardia = 3,
        Vfa = 4,
        Vfine = 5,
        Vtach = 6,
        Torsades = 7,
        Asystole = 8,
        PulselessEA = 9,
        AfTachy = 10,
        AfFine = 11,
        SupravTachy = 12,
        Rythm_Idle = 0,
        Rythm_NSR = NormalSinus,
        Rythm_VF = Vfa,
        Rythm_VT = Vtach,
        Rythm_Asystol = Asystole,
        Rythm_Normal = 13,
        Rythm_Extra_Beat = 14,
        Rythm_Menu = 15,
        Rythm_Excercise = 16,
        Rythm_Excercise_VT = 17,
        Rythm_Excercise_VF = 18,
        Rythm_Stop_Motion = 19,
    }

    public enum ScenarioEnum
    {
        None = 0,
        Scenario1 = 1,
        Scenario2 = 2,
    }

    /// <summary>
    /// How the ShockLink treats the training pads.
    /// </summary>
    public enum OverridePadsEnum : byte
    {
        DefaultOperatingConditions = 0,
        EnableConnectedPads = 1,
        DisableConnectedPads = 2,
        RemovePadsTest = 3,
    }
}
