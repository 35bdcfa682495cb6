// Stand-in for Xamarin.Essentials (Android build): main thread, file system, preferences, app and device info,
// version tracking, on the Android stand-in.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static bool IsMainThread => Looper.MyLooper() == Looper.MainLooper;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
            {
                action();
                return;
            }

            new Handler(Looper.MainLooper).Post(action);
        }
    }

    public static class FileSystem
    {
        /// <summary>The app's files folder.</summary>
        public static string AppDataDirectory
        {
            get
            {
                // A fixed folder under the process's temp path, shared by every run, unlike
                // Xamarin.Essentials, which gives the app's private files directory.
                var folder = Path.Combine(Path.GetTempPath(), "essentials-app-data");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }

    /// <summary>Kept as the system keeps shared preferences: one XML file per shared name.</summary>
    public static class Preferences
    {
        private static readonly object Sync = new object();

        public static string Get(string key, string defaultValue, string sharedName)
        {
            lock (Sync)
            {
                return Entry(Load(sharedName), key)?.Value ?? defaultValue;
            }
        }

        public static void Set(string key, string value, string sharedName)
        {
            lock (Sync)
            {
                var map = Load(sharedName);
                Entry(map, key)?.Remove();
                if (value != null)
                {
                    map.Add(new XElement("string", new XAttribute("name", key), value));
                }

                map.Save(FilePath(sharedName));
            }
        }

        private static XElement Entry(XElement map, string key) => map.Elements("string").FirstOrDefault(element => (string)element.Attribute("name") == key);

        private static XElement Load(string sharedName) => File.Exists(FilePath(sharedName)) ? XElement.Load(FilePath(sharedName)) : new XElement("map");

        private static string FilePath(string sharedName)
        {
            var folder = Path.Combine(FileSystem.AppDataDirectory, "shared_prefs");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, sharedName + ".xml");
        }
    }

    public static class AppInfo
    {
        public static string VersionString => AndroidSystem.VersionName;

        public static string BuildString => AndroidSystem.VersionCode.ToString();

        public static void ShowSettingsUI()
        {
            // The intent carries no package URI, unlike Xamarin.Essentials, which names the app's
            // package so settings open on the app's own page.
            var settingsIntent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings);
            settingsIntent.SetFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(settingsIntent);
        }
    }

    public static class VersionTracking
    {
        private const string SharedName = "xamarin.essentials.versiontracking";
        private const string VersionsKey = "VersionTrackingVersions";

        public static string CurrentVersion => AppInfo.VersionString;

        public static string CurrentBuild => AppInfo.BuildString;

        /// <summary>Remembers the running version among the versions installed so far.</summary>
        public static void Track()
        {
            // Only the version list is kept here; Xamarin.Essentials also records the builds and
            // first-launch state.
            var versions = Preferences.Get(VersionsKey, "", SharedName);
            if (!versions.Split('|').Contains(CurrentVersion))
            {
                Preferences.Set(VersionsKey, versions.Length == 0 ? CurrentVersion : versions + "|" + CurrentVersion, SharedName);
            }
        }
    }

    public readonly struct DevicePlatform
    {
        private readonly string _name;

        private DevicePlatform(string name)
        {
            _name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        public override bool Equals(object obj) => obj is DevicePlatform other && other._name == _name;

        public override int GetHashCode() => _name?.GetHashCode() ?? 0;

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left._name == right._name;

        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !(left == right);
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
    }
}
