namespace Zalrevel.Ble.Constants.Enums
{
    /// <summary>
    /// The value is the device-type byte advertised after the manufacturer id.
    /// </summary>
    public enum ZalrevelDeviceType : byte
    {
        Unknown = 0,
        ResusciAnneMk2 = 1,
        ResusciAnneSimulator = 2,
        ResusciAnneAdvancedSkillTrainer = 3,
        LittleAnneMk1 = 4,
        ResusciBabyMk1 = 5,
        ResusciBabyMk2 = 6,
        ResusciJunior = 7,
        ResusciJuniorQcprPlugin = 8,
        SimulatorJunior = 9,
        ShockLink = 10,
    }

    /// <summary>
    /// The upper-case names are the ones the app's converters use; they are the same states.
    /// </summary>
    public enum ConnectionState : byte
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3,
        DISCONNECTED = Disconnected,
        CONNECTING = Connecting,
        CONNECTED = Connected,
        DISCONNECTING = Disconnecting,
    }

    /// <summary>
    /// Numbered as the Android GATT / HCI status codes they come from.
    /// </summary>
    public enum BluetoothStatus
    {
        Success = 0,
        InsufficientAuthentication = 5,
        ConnectionTimeout = 8,
        PeripheralDisconnected = 19,
        InternalError = 129,
        NotConnected = 133,
        OperationCancelled = 256,
    }

    /// <summary>
    /// The upper-case names are the app's voltage bands: NONE, REPLACE, OKAY, GOOD, FULL.
    /// </summary>
    public enum BatteryLevel : byte
    {
        Unknown = 0,
        Empty = 1,
        Bad = 2,
        Good = 3,
        Full = 4,
        NONE = Unknown,
        REPLACE = Empty,
        OKAY = Bad,
        GOOD = Good,
        FULL = Full,
    }

    public enum SignalStrength : byte
    {
        Bad = 0,
        Good = 1,
        Perfect = 2,
    }

    public enum ServicesExplorationBehavior : byte
    {
        WhenNeeded = 0,
        DuringConnection = 1,
    }

    public enum AuthenticationBehavior : byte
    {
        WhenNeeded = 0,
        DuringConnection = 1,
    }

    public enum AuthenticationStatus : byte
    {
        NotAuthenticated = 0,
        Success = 1,
    }

    public enum Sound : byte
    {
        Beep = 1,
    }

    /// <summary>
    /// AD structure types of a scan record (Bluetooth SIG assigned numbers).
    /// </summary>
    public enum AdvertisementRecordType : byte
    {
        Appearance = 0x19,
        ManufacturerSpecificData = 0xFF,
    }
}
