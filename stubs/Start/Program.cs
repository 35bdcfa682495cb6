// Stand-in for Android starting the app on a phone: puts a simulated ShockLink in range, launches the
// app's launcher activity and runs the main loop, printing what the app logs and shows.
using System;
using System.Threading;
using Android.App;
using ShockLinkDevice;

namespace ShockLink.Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Seconds to run before the "phone" is switched off; 0 runs until Ctrl+C.
            var seconds = args.Length > 0 ? int.Parse(args[0]) : 15;

            var shockLink = new SimulatedShockLink("C0:FF:EE:00:00:01", "ShockLink", new Version(1, 10, 0, 25));
            shockLink.EnterRange();
            Console.WriteLine($"System: {shockLink.Name} ({shockLink.Address}) in range");

            // Loads the app so the system finds its launcher activity and its receivers.
            GC.KeepAlive(typeof(ShockLinkApp.Android.SplashActivity));
            AndroidSystem.Launch();

            if (seconds > 0)
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
            else
                Thread.Sleep(Timeout.Infinite);

            Console.WriteLine($"System: current activity {AndroidSystem.CurrentActivity?.GetType().Name}, page {(Xamarin.Forms.Application.Current?.MainPage as Xamarin.Forms.NavigationPage)?.CurrentPage?.GetType().Name}");
            return 0;
        }
    }
}
