/*
 * Holds library-wide BLE settings as bindable properties with built-in defaults, shared through
 * the single static Instance. Save writes Instance as JSON into Xamarin.Essentials Preferences
 * under a named store, and Load reads it back, falling back to defaults on any failure. Auto-save
 * hooks PropertyChanged so that each property change rewrites the stored JSON. StartAutoSave
 * subscribes to whatever object Instance holds at that moment, so it belongs after Load.
 */
using Android.Bluetooth.LE;
using Zalrevel.Ble.Constants.Enums;
using Zalrevel.Helpers;
using Zalrevel.Helpers.Logging;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using Xamarin.Essentials;

namespace Zalrevel.Ble
{
    public class Configuration : BindableObject, Abstraction.IConfiguration
    {
        public static Configuration Instance { get; private set; } = new Configuration();

        /// <summary>
        /// Each getter returns its default until a value is set, so a fresh Configuration holds
        /// 30000 ms idle timeout, 6 connections and so on.
        /// </summary>
        public int IdleTimeoutInMilliseconds { get => GetValue(30000); set => SetValue(value); }
        public int PreConnectionPingTimeout { get => GetValue(10000); set => SetValue(value); }

        public int MaxSimultaneousConnections { get => GetValue(6); set => SetValue(value); }

        public ServicesExplorationBehavior ServicesExplorationBehavior { get => GetValue(ServicesExplorationBehavior.WhenNeeded); set => SetValue(value); }
        public AuthenticationBehavior AuthenticationBehavior { get => GetValue(AuthenticationBehavior.WhenNeeded); set => SetValue(value); }

        /// <summary>
        /// Fractions between 0 and 1, ordered from high to low: 0.75, 0.5, 0.2.
        /// </summary>
        public double BatteryLevelFullGoodThreshold { get => GetValue(0.75); set => SetValue(value); }
        public double BatteryLevelGoodBadThreshold { get => GetValue(0.5); set => SetValue(value); }
        public double BatteryLevelBadEmptyThreshold { get => GetValue(0.2); set => SetValue(value); }

        public double SignalStrengthPerfectGoodThreshold { get => GetValue(0.65); set => SetValue(value); }
        public double SignalStrengthGoodBadThreshold { get => GetValue(0.4); set => SetValue(value); }

        public bool UseAutoConnect { get => GetValue(true); set => SetValue(value); }
        public ScanMode ScanMode { get => GetValue(ScanMode.LowLatency); set => SetValue(value); }
        public ScanFilter[] ScanFilters { get => GetValue(new ScanFilter[] { }); set => SetValue(value); }

        // Persistence ----------------------------------------------------------------------------------------------
        public static void Load(Configuration configuration) => Instance = configuration;
        private const string PreferencesSharedName = "Zalrevel.Ble";
        private const string PreferencesSharedKey = "Configuration";
        public static void Save()
        {
            try
            {
                string configurationJson = JsonConvert.SerializeObject(Instance);
                Preferences.Set(PreferencesSharedKey, configurationJson, PreferencesSharedName);
            }
            catch (Exception exception)
            {
                // A serialization or storage failure is logged and swallowed, so callers,
                // including the auto-save handler, never see it.
                Logger.Error(exception, PreferencesSharedKey);
            }
        }
        public static void Load()
        {
            try
            {
                // A missing key returns null, which makes JsonConvert throw. That failure, like
                // corrupt JSON, lands in the catch and installs a default Configuration.
                string configurationJson = Preferences.Get(PreferencesSharedKey, null, PreferencesSharedName);
                Load(JsonConvert.DeserializeObject<Configuration>(configurationJson));
            }
            catch (Exception)
            {
                Load(new Configuration());
            }
        }
        public static void StartAutoSave() => Instance.PropertyChanged += ConfigurationOnPropertyChanged;
        public static void StopAutoSave() => Instance.PropertyChanged -= ConfigurationOnPropertyChanged;
        /// <summary>
        /// Each property change triggers a full serialize and store of Instance.
        /// </summary>
        private static void ConfigurationOnPropertyChanged(object sender, PropertyChangedEventArgs e) => Save();
    }
}
