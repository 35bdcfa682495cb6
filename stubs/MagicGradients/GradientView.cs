// Stand-in for MagicGradients (GradientView, LinearGradient, GradientStop): holds the gradient, draws nothing.
using System.Collections.Generic;
using Xamarin.Forms;

namespace MagicGradients
{
    /// <summary>
    /// These classes only hold gradient settings; unlike MagicGradients, nothing is drawn.
    /// </summary>
    [ContentProperty(nameof(GradientSource))]
    public class GradientView : View
    {
        public LinearGradient GradientSource { get; set; }
    }

    [ContentProperty(nameof(Stops))]
    public class LinearGradient
    {
        public double Angle { get; set; }
        public IList<GradientStop> Stops { get; } = new List<GradientStop>();
    }

    public class GradientStop
    {
        public Color Color { get; set; }
        public float Offset { get; set; }
    }
}
