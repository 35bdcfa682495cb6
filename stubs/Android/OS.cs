// Stand-in for Mono.Android (Android.OS, Android.Runtime): bundles, build version, the main looper and its loop.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Java.Util;

namespace Android.OS
{
    /// <summary>
    /// Bundles here hold nothing, unlike Android's key-value bundles; the main thread is one
    /// background thread, started on first use, that runs posted work in order, and a Handler posts
    /// there whatever looper it was given.
    /// </summary>
    public class Bundle : Java.Lang.Object
    {
    }

    public class PersistableBundle : Java.Lang.Object
    {
    }

    public class ParcelUuid : Java.Lang.Object
    {
        public ParcelUuid(UUID uuid)
        {
            Uuid = uuid;
        }

        public UUID Uuid { get; }
    }

    public enum BuildVersionCodes
    {
        R = 30
    }

    public class Build : Java.Lang.Object
    {
        /// <summary>
        /// SdkInt here is fixed at R, whereas Android reports the API level of the device the app
        /// runs on.
        /// </summary>
        public class VERSION : Java.Lang.Object
        {
            // The target SDK of the app's manifest.
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
        }
    }

    public sealed class Looper : Java.Lang.Object
    {
        private Looper()
        {
        }

        public static Looper MainLooper { get; } = new Looper();

        // Only the main thread has a looper here.
        public static Looper MyLooper() => MainLoop.Instance.IsCurrent ? MainLooper : null;
    }

    public class Handler : Java.Lang.Object
    {
        public Handler(Looper looper)
        {
        }

        public bool Post(Action action)
        {
            MainLoop.Instance.Post(_ => action(), null);
            return true;
        }
    }

    /// <summary>
    /// The app's main (UI) thread: a dedicated thread, started on first use, running posted work
    /// in order with itself as the SynchronizationContext.
    /// </summary>
    internal sealed class MainLoop : SynchronizationContext
    {
        private static readonly Lazy<MainLoop> _instance = new Lazy<MainLoop>(() => new MainLoop());
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        private MainLoop()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public static MainLoop Instance => _instance.Value;

        public bool IsCurrent => Thread.CurrentThread == _thread;

        private void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception exception)
                {
                    Console.WriteLine($"Unhandled exception on the main thread: {exception}");
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the action on the main thread and waits for it, rethrowing its exception.</summary>
        public void Run(Action action)
        {
            if (IsCurrent)
            {
                action();
                return;
            }

            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                _queue.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception exception)
                    {
                        error = ExceptionDispatchInfo.Capture(exception);
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }

            error?.Throw();
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
