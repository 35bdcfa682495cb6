/*
 * Layout helpers: both methods measure a view against its RelativeLayout parent's current size and
 * return the requested width or height. The static properties store safe-area insets.
 */
using Xamarin.Forms;

namespace ShockLinkApp.Helpers
{
    public class StyleHelper
    {
        public static double GetActualRelativeWidth(RelativeLayout parent, View view)
        {
            return view.Measure(parent.Width, parent.Height).Request.Width;
        }

        public static double GetActualRelativeHeight(RelativeLayout parent, View view)
        {
            return view.Measure(parent.Width, parent.Height).Request.Height;
        }

        public static float SafeAreaUpperInset { get; set; }
        public static float SafeAreaBottomInset { get; set; }
    }
}
