// Stand-in for Xamarin.CommunityToolkit (RangeSlider): the settable look and a two-way bindable upper value.
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.UI.Views")]

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class RangeSlider : View
    {
        public static readonly BindableProperty UpperValueProperty =
            BindableProperty.Create(nameof(UpperValue), typeof(double), typeof(RangeSlider), 1.0, BindingMode.TwoWay);

        public double UpperValue
        {
            get => (double)GetValue(UpperValueProperty);
            set => SetValue(UpperValueProperty, value);
        }

        /// <summary>
        /// Plain properties here, unlike the toolkit, where these are bindable properties; a
        /// binding cannot target them in this stub.
        /// </summary>
        public double MinimumValue { get; set; }
        public double MaximumValue { get; set; } = 1;
        public double StepValue { get; set; }
        public Color ThumbColor { get; set; }
        public Color TrackBorderColor { get; set; }
        public Color TrackHighlightColor { get; set; }
        public Color TrackColor { get; set; }
        public double ThumbSize { get; set; }
        public double LowerThumbSize { get; set; }
        public double LowerThumbRadius { get; set; }
        public double TrackSize { get; set; }
        public Style LowerValueLabelStyle { get; set; }
        public Style ValueLabelStyle { get; set; }
        public string ValueLabelStringFormat { get; set; }
        public View LowerThumbView { get; set; }
    }
}
