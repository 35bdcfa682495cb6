/*
 * Implements the location-settings service on Android. It checks whether the GPS provider is on
 * and, once the user agrees in an alert on the current main page, opens the system location
 * settings. The isLocationRequested flag stops a second call from showing another alert while one
 * is open.
 */
using System.Threading.Tasks;
using Android.Content;
using Android.Locations;
using Zalrevel.Helpers.Logging;
using Microsoft.AppCenter.Crashes;
using Prism;
using Xamarin.Forms;
using Application = Android.App.Application;
using Intent = Android.Content.Intent;

namespace ShockLinkApp.Android.LocationServices
{
    public class LocationSettings : DependencyServices.ILocationSettingsService
    {
        private bool isLocationRequested;

        public async void OpenLocationSettings()
        {
            if (isLocationRequested)
            {
                return;
            }

            isLocationRequested = true;
            var isAlertConfirmed = await PermissionAlertDialog();
            // Choosing Skip returns false, and the flag is reset so a later call can prompt again.
            if (!isAlertConfirmed)
            {
                isLocationRequested = false;
                return;
            }

            var setting = new Intent(global::Android.Provider.Settings.ActionLocationSourceSettings);
            // NewTask is needed because the activity is started from the application context
            // rather than from an activity.
            setting.SetFlags(ActivityFlags.NewTask);
            isLocationRequested = false;
            Application.Context.StartActivity(setting);
        }

        /// <summary>
        ///     Check Location GPS Activated or Not
        /// </summary>
        public bool IsLocationEnabled()
        {
            var manager =
                (LocationManager)Application.Context.GetSystemService(Context.LocationService);

            try
            {
                // A null manager and an exception both report GPS as off.
                if (manager != null)
                {
                    return manager.IsProviderEnabled(LocationManager.GpsProvider);
                }
            }
            catch (System.Exception e)
            {
                Crashes.TrackError(e);
                Logger.Error(e);
                return false;
            }

            return false;
        }

        private async Task<bool> PermissionAlertDialog()
        {
            isLocationRequested = true;
            // DisplayAlert resolves to true for the Enable button and false for Skip.
            return await PrismApplicationBase.Current.MainPage.DisplayAlert(" Enable Locations?",
                    "Application needs location to be able to find your ShockLink.",
                    "Enable", "Skip");
        }
    }
}
