using Xamarin.Forms;

namespace ShockLinkApp.Views.CustomControls
{
    /// <summary>
    /// A frame that holds the two colours of its gradient; the platform draws it as a plain frame.
    /// </summary>
    public class GradientFrame : Frame
    {
        public Color StartGradientColor { get; set; }
        public Color EndGradientColor { get; set; }

        public float Radius
        {
            get => CornerRadius;
            set => CornerRadius = value;
        }
    }

    /// <summary>
    /// A gradient frame without a border.
    /// </summary>
    public class GradientBorderlessFrame : GradientFrame
    {
    }
}
