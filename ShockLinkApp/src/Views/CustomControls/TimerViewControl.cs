/*
 * Shows a bindable time string in the Timer label and, on a tap of TimerFrameButton, plays a brief
 * shrink-and-restore animation before running the bound ClickCommand. Changes to TimeText reach
 * the label through OnTimeChanged.
 */
#pragma warning disable XDP004
#pragma warning disable XW001
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace ShockLinkApp.Views.CustomControls 
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimerViewControl : ContentView
    {
        public static readonly BindableProperty ClickCommandProperty =
        BindableProperty.Create("ClickCommand", typeof(System.Windows.Input.ICommand), typeof(TimerViewControl), null, BindingMode.TwoWay);

        public static readonly BindableProperty TimeTextProperty =
        BindableProperty.Create(
        propertyName: nameof(TimeText),
        returnType: typeof(string),
        declaringType: typeof(TimerViewControl),
        defaultValue: "00:00",
        defaultBindingMode: BindingMode.TwoWay,
        propertyChanged: OnTimeChanged);

        public TimerViewControl()
        {
            // Must run first, because it creates the TimerFrameButton and Timer elements from XAML
            // that the following lines use.
            InitializeComponent();

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += TimerFrameButton_OnTapped;
            TimerFrameButton.GestureRecognizers.Add(tapGestureRecognizer);

            // Seeds the label with the default "00:00", because OnTimeChanged does not fire for a
            // value that was never set.
            Timer.Text = TimeText;
        }

        private static void OnTimeChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // A null TimeText leaves the label showing its previous text.
            if (newValue == null) return;
            ((TimerViewControl)bindable).Timer.Text = newValue.ToString();
        }

        public string TimeText
        {
            get { return (string)GetValue(TimeTextProperty); }
            set { SetValue(TimeTextProperty, value); }
        }

        public System.Windows.Input.ICommand ClickCommand
        {
            get { return (System.Windows.Input.ICommand)GetValue(ClickCommandProperty); }
            set { SetValue(ClickCommandProperty, value); }
        }
        private async void TimerFrameButton_OnTapped(object sender, EventArgs e)
        {
            // The animation takes about 150 ms: 50 ms shrinking to 90%, a 50 ms pause and 50 ms
            // back to full size. The command runs only afterwards, with a null parameter.
            await this.ScaleTo(0.9, 50, Easing.Linear);
            await Task.Delay(50);
            await this.ScaleTo(1, 50, Easing.Linear);
            ClickCommand?.Execute(null);
        }
    }
}
