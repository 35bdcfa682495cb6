// Stand-in for Xamarin.Forms.Platform.Android (Forms.Init): a headless platform; no renderer, alerts answered on the console.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;
using Activity = Android.App.Activity;
using AndroidApplication = Android.App.Application;

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>Stand-in only: answers for the next two-button alerts (the accept button when empty).</summary>
        public static ConcurrentQueue<bool> AlertAnswers { get; } = new ConcurrentQueue<bool>();

        /// <summary>Stand-in only: every alert shown, in order.</summary>
        public static ConcurrentQueue<(string Title, string Message)> Alerts { get; } = new ConcurrentQueue<(string, string)>();

        public static void Init(Activity activity, Bundle bundle)
        {
            Device.PlatformServices = new HeadlessPlatformServices();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new Type[0]);
            MessagingCenter.Unsubscribe<Page, AlertArguments>(typeof(Forms), Page.AlertSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Forms), Page.AlertSignalName, OnAlert);
        }

        private static void OnAlert(Page page, AlertArguments alert)
        {
            Console.WriteLine($"Alert: {alert.Title} | {alert.Message} | {alert.Accept}/{alert.Cancel}");
            Alerts.Enqueue((alert.Title, alert.Message));
            var answer = alert.Accept != null && (!AlertAnswers.TryDequeue(out var queued) || queued);
            Device.BeginInvokeOnMainThread(() => alert.SetResult(answer));
        }

        private class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        private class HeadlessTicker : Ticker
        {
            private int _run;

            protected override async void EnableTimer()
            {
                var run = ++_run;
                while (run == _run)
                {
                    await Task.Delay(16);
                    Device.BeginInvokeOnMainThread(() => SendSignals());
                }
            }

            protected override void DisableTimer() => _run++;
        }

        private class HeadlessPlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => Looper.MyLooper() != Looper.MainLooper;

            public string RuntimePlatform => Device.Android;

            /// <summary>
            /// Always Light, unlike Xamarin.Forms on Android, which reports the system's night
            /// mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => AndroidApplication.SynchronizationContext.Post(_ => action(), null);

            public Ticker CreateTicker() => new HeadlessTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => throw new NotSupportedException();

            public string GetMD5Hash(string input) => throw new NotSupportedException();

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            /// <summary>
            /// Throws in this stub, unlike Xamarin.Forms, which downloads the stream from the URI.
            /// </summary>
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

            public void OpenUriAction(Uri uri) => throw new NotSupportedException();

            /// <summary>
            /// Throws, so Device.StartTimer fails here; in Xamarin.Forms it calls the callback at
            /// each interval until the callback returns false.
            /// </summary>
            public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();

            public void QuitApplication() => throw new NotSupportedException();

            /// <summary>
            /// Every view measures as zero size here, whereas Xamarin.Forms measures it through its
            /// native renderer.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
        }
    }
}
