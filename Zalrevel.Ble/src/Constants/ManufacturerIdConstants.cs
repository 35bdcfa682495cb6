namespace Zalrevel.Ble.Constants
{
    /// <summary>
    /// Company ids found at the start of manufacturer-specific advertisement data; None marks an
    /// advertisement without any.
    /// </summary>
    public enum ManufacturerIdConstants : short
    {
        None = -1,
        Zalrevel_Medical_AS = 0x5A4C,
    }
}
