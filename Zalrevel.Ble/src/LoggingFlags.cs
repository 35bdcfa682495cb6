/*
 * Names the logging categories passed with messages to Logger, such as Advertisement in scan
 * record parsing, and gives each one a default level. Each category is a plain string, so it is
 * identified by its value, not by the field that holds it.
 */
using System.Collections.Generic;
using Zalrevel.Helpers.Logging;

namespace Zalrevel.Ble
{
    public static class LoggingFlags
    {
        /// <summary>
        /// As const fields these strings are copied into every assembly compiled against them, so a
        /// changed value takes effect there only after that assembly is rebuilt.
        /// </summary>
        public const string Scanning = "Scanning";
        public const string Advertisement = "Advertisement";
        public const string BluetoothNative = "BluetoothNative";
        public const string KnownServicesAndCharacteristics = "KnownServicesAndCharacteristics";
        public const string ServiceAndCharacteristicsExploration = "ServiceAndCharacteristicsExploration";
        public const string CharacteristicAccess = "CharacteristicAccess";
        public const string Connection = "Connection";
        public const string Disconnection = "Disconnection";
        public const string Authentication = "Authentication";
        public const string Audio = "Audio";
        public const string BatteryLevel = "BatteryLevel";
        public const string SignalStrength = "SignalStrength";
        public const string Configuration = "Configuration";
        public const string FirmwareInformationReading = "FirmwareInformationReading";
        public const string FirmwarePackages = "FirmwarePackages";
        public const string NordicDfu = "NordicDfu";
        public const string FirmwareInstallation = "FirmwareInstallation";
        public const string Maintenance = "Maintenance";
        public const string SerialNumber = "SerialNumber";
        public const string Name = "Name";
        
        /// <summary>
        /// Maps all twenty categories to Info. The field is public and not readonly, so callers can
        /// edit entries or replace the whole dictionary. The collection initializer calls Add, so
        /// two constants sharing one string value would throw when the class is first used.
        /// </summary>
        public static IDictionary<string, LogLevel> Defaults = new Dictionary<string, LogLevel>
        {
            {Scanning, LogLevel.Info },
            {Advertisement, LogLevel.Info },
            {BluetoothNative, LogLevel.Info },
            {KnownServicesAndCharacteristics, LogLevel.Info },
            {ServiceAndCharacteristicsExploration, LogLevel.Info },
            {CharacteristicAccess, LogLevel.Info },
            {Connection, LogLevel.Info },
            {Disconnection, LogLevel.Info },
            {Authentication, LogLevel.Info },
            {Audio, LogLevel.Info },
            {BatteryLevel, LogLevel.Info },
            {SignalStrength, LogLevel.Info },
            {Configuration, LogLevel.Info },
            {NordicDfu, LogLevel.Info },
            {FirmwareInformationReading, LogLevel.Info },
            {FirmwarePackages, LogLevel.Info },
            {FirmwareInstallation, LogLevel.Info },
            {Maintenance, LogLevel.Info },
            {SerialNumber, LogLevel.Info },
            {Name, LogLevel.Info }
        };
    }
}
