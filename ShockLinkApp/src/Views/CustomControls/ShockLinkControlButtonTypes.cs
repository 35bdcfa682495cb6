/*
 * Numbered kinds of ShockLink control button: pads, scenario, artifact and rhythm.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ShockLinkApp.Views.CustomControls
{
    public enum ShockLinkControlButtonTypes
    {
        Pads = 0,
        Scenario = 1,
        Artifact = 2,
        Rhythm = 3,
    }
}
