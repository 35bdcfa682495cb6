using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace ShockLinkApp.Android
{
    /// <summary>
    /// NoHistory drops the splash from the back stack, so Back from MainActivity cannot return
    /// here.
    /// </summary>
    [Activity(Theme = "@style/Shocklink.Splash",
        Icon = "@mipmap/icon",
        MainLauncher = true,
        NoHistory = true,
        ScreenOrientation = ScreenOrientation.Portrait)]
    public class SplashActivity : Activity
    {
        public override void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            base.OnCreate(savedInstanceState, persistentState);
        }

        // Prevents the user from moving to the next screen until startup is complete
        public override void OnBackPressed()
        {
        }

        // Simulate http calls or large amounts of data loading
        protected override void OnResume()
        {
            base.OnResume();
            // Started on a thread-pool task so the one-second wait never blocks the UI thread.
            var startupWork = new Task(SimulateStartup);
            startupWork.Start();
        }

        // Simulates background work that happens behind the splash screen
        private async void SimulateStartup()
        {
            // Runs on every resume, so returning to this activity before it finishes queues
            // another launch.
            await Task.Delay(1000);
            StartActivity(new Intent(Application.Context, typeof(MainActivity)));
        }
    }
}
