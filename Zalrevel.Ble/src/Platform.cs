/*
 * Gives the host app Android entry points that forward to Xamarin.Essentials, and holds
 * replaceable permission requests for location and storage writing. Init and
 * OnRequestPermissionsResult must be wired from the activity so Essentials can show permission
 * prompts and receive their answers.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Permission = Android.Content.PM.Permission;

namespace Zalrevel.Ble
{
    public static class Platform
    {
        public static void Init(Activity activity, Bundle bundle)
        {
            Xamarin.Essentials.Platform.Init(activity, bundle);    
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
        
        public static class Permissions
        {
            /// <summary>
            /// Public and writable, so an app can swap in its own prompt; by default it runs
            /// DefaultRequestLocationPermissionAsync.
            /// </summary>
            public static Func<Task<bool>> RequestLocationPermissionAction = DefaultRequestLocationPermissionAsync;

            public static Func<Task<bool>> RequestStorageWritePermissionAction = DefaultRequestStorageWritePermissionAsync;

            public static async Task<bool> DefaultRequestLocationPermissionAsync()
            {
                // Checking first means an already granted permission returns true with no prompt;
                // after the request, any status other than Granted gives false.
                var permissionStatus = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
                if (permissionStatus == PermissionStatus.Granted)
                    return true;

                permissionStatus = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
                return permissionStatus == PermissionStatus.Granted;
            }

            public static async Task<bool> DefaultRequestStorageWritePermissionAsync()
            {
                // Same check-then-request sequence as the location method, applied to storage
                // write permission.
                var permissionStatus = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.StorageWrite>();
                if (permissionStatus == PermissionStatus.Granted)
                    return true;

                permissionStatus = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.StorageWrite>();
                return permissionStatus == PermissionStatus.Granted;
            }
        }
    }
}
