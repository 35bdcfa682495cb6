/*
 * Shows a message as a long Android toast on the application context.
 */
using Android.App;
using Android.Widget;
using ShockLinkApp.Helpers;

namespace ShockLinkApp.Android
{
    public class ScreenMessageDroid : IScreenMessage
    {
        public void ShowMessage(string message)
        {
            Toast.MakeText(Application.Context, message, ToastLength.Long)?.Show();
        }
    }
}
