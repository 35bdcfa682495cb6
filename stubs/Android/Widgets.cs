// Stand-in for Mono.Android (Android.Widget, Android.Views, Android.Provider, Android.Locations): toasts, views
// with long-click, settings actions and the location provider state.
using System;
using Android.App;
using Android.Content;

namespace Android.Widget
{
    /// <summary>
    /// Toasts here ignore the context and duration and hand only their text to AndroidSystem, and
    /// IsProviderEnabled answers one shared flag whatever provider it is asked about.
    /// </summary>
    public enum ToastLength
    {
        Long = 1
    }

    public class Toast : Java.Lang.Object
    {
        private readonly string _text;

        private Toast(string text)
        {
            _text = text;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public virtual void Show() => AndroidSystem.ShowToast(_text);
    }
}

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
        }

        public bool LongClickable { get; set; }

        public event EventHandler<LongClickEventArgs> LongClick;

        /// <summary>Stand-in only: the user long-presses the view.</summary>
        public void PerformLongClick() => LongClick?.Invoke(this, new LongClickEventArgs());

        public class LongClickEventArgs : EventArgs
        {
        }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context)
        {
        }
    }
}

namespace Android.Provider
{
    public class Settings : Java.Lang.Object
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string ProvidersChangedAction = "android.location.PROVIDERS_CHANGED";

        internal LocationManager()
        {
        }

        public bool IsProviderEnabled(string provider) => AndroidSystem.LocationEnabled;
    }
}
