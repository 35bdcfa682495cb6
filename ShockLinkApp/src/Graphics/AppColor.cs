/*
 * Fixed colours the app's pages use, each built once from a hex string when the class is first
 * touched.
 */
using Xamarin.Forms;

namespace ShockLinkApp.Graphics
{
    /// <summary>
    /// Colours the pages read through x:Static.
    /// </summary>
    public static class AppColor
    {
        public static readonly Color CurrentlyPlayedRhythm = Color.FromHex("#D6EAF3");
        public static readonly Color CurrentlyPlayedRhythmBorder = Color.FromHex("#2E7FA1");
        public static readonly Color GradientIndigo = Color.FromHex("#3F2B96");
        public static readonly Color GradientAmber = Color.FromHex("#FFBF00");
        /// <summary>
        /// Same hex value as CurrentlyPlayedRhythmBorder.
        /// </summary>
        public static readonly Color MankindBlue = Color.FromHex("#2E7FA1");
    }
}
