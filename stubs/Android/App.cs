// Stand-in for Mono.Android (Android.App, Android.Content, Android.Content.PM): context, activities, intents,
// receivers and permissions, plus AndroidSystem, the stand-in-only handle on the system's side.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.OS;
using Android.Runtime;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string BluetoothService = "bluetooth";
        public const string LocationService = "location";

        public virtual Java.Lang.Object GetSystemService(string name) => AndroidSystem.GetSystemService(name);

        public virtual void StartActivity(Intent intent) => AndroidSystem.StartActivity(intent);

        /// <summary>
        /// Every permission reads as Denied until RequestPermissions grants it, unlike Android,
        /// where install-time permissions such as normal ones are granted from the start.
        /// </summary>
        public virtual Permission CheckSelfPermission(string permission) => AndroidSystem.CheckSelfPermission(permission);
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000
    }

    public class Intent : Java.Lang.Object
    {
        public Intent(string action)
        {
            Action = action;
        }

        /// <summary>
        /// packageContext is ignored and only the activity type is kept, while Android takes the
        /// package from that context to name the component.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            ActivityType = type;
        }

        public string Action { get; }

        internal Type ActivityType { get; }

        // How the activity is started makes no difference here.
        public Intent SetFlags(ActivityFlags flags) => this;
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public enum ScreenOrientation
    {
        Portrait = 1
    }
}

namespace Android.App
{
    public class Application : Context
    {
        private static readonly Application _context = new Application();

        public static Context Context => _context;

        public static SynchronizationContext SynchronizationContext => MainLoop.Instance;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }

    public class Activity : Context
    {
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState) => OnCreate(savedInstanceState);

        protected virtual void OnResume()
        {
        }

        // Nothing presses Back here.
        public virtual void OnBackPressed()
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public void RequestPermissions(string[] permissions, int requestCode) => AndroidSystem.RequestPermissions(this, permissions, requestCode);

        // The lifecycle steps the system runs on the main thread when it starts the activity.
        internal void Start()
        {
            OnCreate(null);
            OnResume();
        }
    }

    /// <summary>
    /// Stand-in only: the system's side of the phone (current activity, main thread, permissions the
    /// user grants, the location setting, broadcasts, toasts and settings screens shown).
    /// </summary>
    public static class AndroidSystem
    {
        private static readonly object Sync = new object();
        private static readonly HashSet<string> _granted = new HashSet<string>();
        private static readonly Dictionary<Type, BroadcastReceiver> _receivers = new Dictionary<Type, BroadcastReceiver>();
        private static readonly List<string> _toasts = new List<string>();
        private static readonly List<string> _openedSettings = new List<string>();
        private static readonly LocationManager _locationManager = new LocationManager();
        private static bool _locationEnabled = true;

        public static Activity CurrentActivity { get; private set; }

        public static IReadOnlyList<string> Toasts
        {
            get { lock (Sync) return _toasts.ToArray(); }
        }

        public static IReadOnlyList<string> OpenedSettings
        {
            get { lock (Sync) return _openedSettings.ToArray(); }
        }

        /// <summary>The package's versionName and versionCode, as in the manifest.</summary>
        public static string VersionName { get; } = "1.0";
        public static int VersionCode { get; } = 1;

        /// <summary>The location setting; a change is broadcast as ProvidersChangedAction.</summary>
        public static bool LocationEnabled
        {
            get => _locationEnabled;
            set
            {
                if (_locationEnabled == value)
                {
                    return;
                }

                _locationEnabled = value;
                Console.WriteLine($"Location: {(value ? "on" : "off")}");
                Broadcast(new Intent(LocationManager.ProvidersChangedAction));
            }
        }

        /// <summary>Runs the action on the main thread and waits for it.</summary>
        public static void RunOnMainThread(Action action) => MainLoop.Instance.Run(action);

        /// <summary>Starts the MainLauncher activity found in the loaded assemblies.</summary>
        public static void Launch()
        {
            var launcher = AppTypes().FirstOrDefault(type => typeof(Activity).IsAssignableFrom(type)
                                                             && type.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            RunOnMainThread(() => Start(launcher));
        }

        /// <summary>Back to a fresh install: no activity, nothing granted, location on.</summary>
        public static void Reset()
        {
            lock (Sync)
            {
                CurrentActivity = null;
                _granted.Clear();
                _receivers.Clear();
                _toasts.Clear();
                _openedSettings.Clear();
                _locationEnabled = true;
            }
        }

        internal static Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case Context.BluetoothService: return BluetoothManager.Instance;
                case Context.LocationService: return _locationManager;
                default: return null;
            }
        }

        internal static void StartActivity(Intent intent)
        {
            if (intent.ActivityType != null)
            {
                MainLoop.Instance.Post(_ => Start(intent.ActivityType), null);
                return;
            }

            // Any intent without an activity type is recorded as an opened settings screen,
            // whatever its action. Android would instead resolve the action to a matching activity
            // or throw ActivityNotFoundException.
            Console.WriteLine($"Opened settings: {intent.Action}");
            lock (Sync) _openedSettings.Add(intent.Action);
        }

        internal static void ShowToast(string text)
        {
            Console.WriteLine($"Toast: {text}");
            lock (Sync) _toasts.Add(text);
        }

        private static void Start(Type type)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            CurrentActivity = activity;
            Console.WriteLine($"Activity: {type.Name}");
            activity.Start();
        }

        internal static Permission CheckSelfPermission(string permission)
        {
            lock (Sync) return _granted.Contains(permission) ? Permission.Granted : Permission.Denied;
        }

        // The user grants what is asked.
        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => MainLoop.Instance.Post(_ =>
        {
            lock (Sync) _granted.UnionWith(permissions);
            Console.WriteLine($"Permission request: {string.Join(", ", permissions)} -> Granted");
            activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(permission => Permission.Granted).ToArray());
        }, null);

        // Receivers declared with [BroadcastReceiver] and a matching [IntentFilter], as the manifest registers them.
        private static void Broadcast(Intent intent)
        {
            // Enabled and Exported are not read, so a receiver marked Enabled = false still gets
            // the broadcast, unlike Android, which skips disabled receivers.
            var receiverTypes = AppTypes().Where(type => typeof(BroadcastReceiver).IsAssignableFrom(type)
                                                        && !type.IsAbstract
                                                        && type.GetCustomAttribute<BroadcastReceiverAttribute>() != null
                                                        && type.GetCustomAttributes<IntentFilterAttribute>().Any(filter => filter.Actions.Contains(intent.Action)));
            foreach (var type in receiverTypes)
            {
                BroadcastReceiver receiver;
                lock (Sync)
                {
                    if (!_receivers.TryGetValue(type, out receiver))
                    {
                        // One receiver instance per type is kept and reused for later broadcasts
                        // until Reset. Android instead creates a new instance of a
                        // manifest-declared receiver for each broadcast.
                        _receivers[type] = receiver = (BroadcastReceiver)Activator.CreateInstance(type);
                    }
                }

                MainLoop.Instance.Post(_ => receiver.OnReceive(Application.Context, intent), null);
            }
        }

        // Types of the loaded assemblies built against this stand-in.
        private static IEnumerable<Type> AppTypes() => AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic && assembly.GetReferencedAssemblies().Any(name => name.Name == "Mono.Android"))
            .SelectMany(assembly =>
            {
                try
                {
                    return assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    return exception.Types.Where(type => type != null);
                }
            });
    }
}
