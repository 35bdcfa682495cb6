/*
 * Android entry activity for the app. Assembly attributes register location settings, screen
 * messages and the long-press effect with Xamarin.Forms. OnCreate initialises Forms and the
 * Zalrevel.Ble platform before loading the shared App, so both are set up by the time App is
 * constructed. Permission results go to the BLE platform first, then to the base activity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using ShockLinkApp.Android.CustomControl;
using ShockLinkApp.Android.LocationServices;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: Dependency(typeof(LocationSettings))]
[assembly: Dependency(typeof(ShockLinkApp.Android.ScreenMessageDroid))]
[assembly: ResolutionGroupName("ShockLinkApp.CustomControls.Effects")]
[assembly: ExportEffect(typeof(DroidLongPressEffect), "LongPressEffect")]

namespace ShockLinkApp.Android
{
    /// <summary>
    /// Locked to portrait whatever way the device is held.
    /// </summary>
    [Activity(Label = "ShockLink",
        Theme = "@style/MainTheme",
        Icon = "@mipmap/icon",
        ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Forms.Init must come before LoadApplication, and the BLE platform is initialised in
            // between, so App's constructor runs with both already initialised.
            Forms.Init(this, savedInstanceState);
            Zalrevel.Ble.Platform.Init(this, savedInstanceState);
            LoadApplication(new App());
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // The BLE platform sees the permission result before the base activity handles it.
            Zalrevel.Ble.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
