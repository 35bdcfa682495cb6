/*
 * Watches Android location-provider changes and, when the GPS provider is off, asks the shared
 * location-settings service to prompt the user to open location settings. A per-instance flag
 * blocks overlapping handling and is cleared again before the method finishes normally.
 */
using Android.App;
using Android.Content;
using Android.Locations;
using Microsoft.AppCenter.Crashes;
using ShockLinkApp.DependencyServices;
using Xamarin.Forms;

namespace ShockLinkApp.Android.LocationServices
{
    [BroadcastReceiver(Enabled = true, Exported = false)]
    [IntentFilter(new[] { LocationManager.ProvidersChangedAction })]
    public class GpsLocationReceiver : BroadcastReceiver
    {
        private bool isRequested;

        public override async void OnReceive(Context context, Intent intent)
        {
            if (intent.Action != LocationManager.ProvidersChangedAction)
            {
                return;
            }

            if (isRequested)
            {
                return;
            }

            isRequested = true;

            var manager =
                (LocationManager)context.GetSystemService(Context.LocationService);

            var isGpsEnabled = false;
            try
            {
                // A null manager or a thrown exception leaves isGpsEnabled false, so failures lead
                // to the settings prompt.
                isGpsEnabled =
                    manager != null && manager.IsProviderEnabled(LocationManager.GpsProvider);
            }
            catch (System.Exception e)
            {
                Crashes.TrackError(e);
                Zalrevel.Helpers.Logging.Logger.Error(e);
            }

            if (isGpsEnabled)
            {
                isRequested = false;
                return;
            }

            var gpsService = DependencyService.Get<ILocationSettingsService>();

            // The flag is cleared before the call because the service keeps its own guard against
            // repeated prompts.
            isRequested = false;

            gpsService.OpenLocationSettings();
        }
    }
}
