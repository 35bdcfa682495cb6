// Stand-in for Xamarin.Essentials (Android build): Platform.Init and runtime permissions through the Android stand-in.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Unknown = 0,
        Denied = 1,
        Disabled = 2,
        Granted = 3,
        Restricted = 4
    }

    public static class Platform
    {
        private static readonly Dictionary<int, TaskCompletionSource<PermissionStatus>> _requests = new Dictionary<int, TaskCompletionSource<PermissionStatus>>();
        private static int _lastRequestCode;

        internal static Activity Activity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            // Only this activity is kept; Xamarin.Essentials also registers lifecycle callbacks so
            // it follows whichever activity is current later.
            Activity = activity;
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            TaskCompletionSource<PermissionStatus> request;
            lock (_requests)
            {
                if (!_requests.TryGetValue(requestCode, out request))
                {
                    return;
                }

                _requests.Remove(requestCode);
            }

            request.TrySetResult(grantResults.All(result => result == Permission.Granted) ? PermissionStatus.Granted : PermissionStatus.Denied);
        }

        internal static Task<PermissionStatus> RequestPermissionsAsync(string[] permissions)
        {
            var request = new TaskCompletionSource<PermissionStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            int requestCode;
            lock (_requests)
            {
                requestCode = ++_lastRequestCode;
                _requests[requestCode] = request;
            }

            Activity.RequestPermissions(permissions, requestCode);
            return request.Task;
        }
    }

    public static class Permissions
    {
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePlatformPermission, new()
            => new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePlatformPermission, new()
            => new TPermission().RequestAsync();

        public abstract class BasePlatformPermission
        {
            protected abstract string[] RequiredPermissions { get; }

            public Task<PermissionStatus> CheckStatusAsync()
            {
                // The manifest is not checked here; Xamarin.Essentials throws a
                // PermissionException for a permission the manifest does not declare.
                var granted = RequiredPermissions.All(permission => Application.Context.CheckSelfPermission(permission) == Permission.Granted);
                return Task.FromResult(granted ? PermissionStatus.Granted : PermissionStatus.Denied);
            }

            public async Task<PermissionStatus> RequestAsync()
            {
                if (await CheckStatusAsync() == PermissionStatus.Granted)
                {
                    return PermissionStatus.Granted;
                }

                return await Platform.RequestPermissionsAsync(RequiredPermissions);
            }
        }

        public class LocationWhenInUse : BasePlatformPermission
        {
            protected override string[] RequiredPermissions => new[] { "android.permission.ACCESS_COARSE_LOCATION", "android.permission.ACCESS_FINE_LOCATION" };
        }

        public class StorageWrite : BasePlatformPermission
        {
            protected override string[] RequiredPermissions => new[] { "android.permission.WRITE_EXTERNAL_STORAGE" };
        }
    }
}
