/*
 * A reusable top bar made of XAML children: a tappable menu area with an image, a title label, and
 * a tappable battery area with an image. Bindable properties hold the settings, and their change
 * callbacks push each new value into the matching child. The CLR setters of PageTitle, BatteryIcon
 * and the Enable properties also write the child directly. The constructor adds tap recognizers
 * that forward taps to MenuClickCommand and BatteryClickCommand. It also copies the initial
 * property values into the children, because default values do not raise change callbacks.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ShockLinkApp.Views.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TopBar : ContentView
    {
        /// <summary>
        /// Bindable properties for the bar. Bindings set them through SetValue and bypass the CLR
        /// setters, so PageTitle, MenuIcon, BatteryIcon and the Enable properties reach the child
        /// views from a binding via their change callbacks.
        /// </summary>
        public static readonly BindableProperty MenuClickCommandProperty =
            BindableProperty.Create("MenuClickCommand", typeof(ICommand), typeof(TopBar), null, BindingMode.OneWay);
        /// <summary>
        /// A null default means a tap on the battery area does nothing until a command is set.
        /// </summary>
        public static readonly BindableProperty BatteryClickCommandProperty =
            BindableProperty.Create("BatteryClickCommand", typeof(ICommand), typeof(TopBar), null, BindingMode.OneWay);
        /// <summary>
        /// EnableBattery, EnableTitle and EnableMenu show or hide BatteryButtonArea, Title and
        /// MenuButtonArea through their change callbacks, so XAML, a binding or a style reaches them.
        /// </summary>
        public static readonly BindableProperty EnableBatteryProperty =
            BindableProperty.Create("EnableBattery", typeof(bool), typeof(TopBar), true, propertyChanged: (bindable, oldvalue, newvalue) => ((TopBar)bindable).BatteryButtonArea.IsVisible = (bool)newvalue);
        /// <summary>
        /// The MenuIcon callback ignores null, so clearing MenuIcon keeps the last image. The
        /// BatteryIcon callback assigns null and clears its image.
        /// </summary>
        public static readonly BindableProperty MenuIconProperty =
            BindableProperty.Create("MenuIcon", typeof(ImageSource), typeof(TopBar), null, BindingMode.OneWay, null, OnMenuIconChanged);
        public static readonly BindableProperty BatteryIconProperty =
            BindableProperty.Create("BatteryIcon", typeof(ImageSource), typeof(TopBar), null, BindingMode.OneWay, null, OnBatteryIconChanged);
        public static readonly BindableProperty EnableTitleProperty =
            BindableProperty.Create("EnableTitle", typeof(bool), typeof(TopBar), true, propertyChanged: (bindable, oldvalue, newvalue) => ((TopBar)bindable).Title.IsVisible = (bool)newvalue);
        public static readonly BindableProperty EnableMenuProperty =
            BindableProperty.Create("EnableMenu", typeof(bool), typeof(TopBar), true, propertyChanged: (bindable, oldvalue, newvalue) => ((TopBar)bindable).MenuButtonArea.IsVisible = (bool)newvalue);
        /// <summary>
        /// TwoWay means values written to PageTitle flow back to a bound source. The "ShockLink"
        /// default reaches the label only through the constructor's copy.
        /// </summary>
        public static readonly BindableProperty PageTitleProperty =
            BindableProperty.Create("PageTitle", typeof(string), typeof(TopBar), "ShockLink", BindingMode.TwoWay, null, OnPageTitleChange);

        public TopBar()
        {
            // Must run first: it creates MenuButtonArea, BatteryButtonArea, MenuImage,
            // BatteryImage and Title, which the following lines use.
            InitializeComponent();
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += OnMenuClick;
            var batteryGestureRecognizer = new TapGestureRecognizer();
            batteryGestureRecognizer.Tapped += OnBatteryClick;
            MenuButtonArea.GestureRecognizers.Add(tapGestureRecognizer);
            BatteryButtonArea.GestureRecognizers.Add(batteryGestureRecognizer);
            // This pushes the defaults: both images get null, and the title is shown with
            // "ShockLink". EnableMenu and EnableBattery are not copied, so those areas keep their
            // XAML visibility until the properties change.
            MenuImage.Source = MenuIcon;
            BatteryImage.Source = BatteryIcon;
            Title.IsVisible = EnableTitle;
            Title.Text = PageTitle;
        }

        private static void OnMenuIconChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (newvalue is null)
                return;
            ((TopBar)bindable).MenuImage.Source = (ImageSource)newvalue;
        }
        private static void OnBatteryIconChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            ((TopBar)bindable).BatteryImage.Source = (ImageSource)newvalue;
        }
        /// <summary>
        /// A null title is skipped here, so a binding to null leaves the old text. The CLR setter
        /// still writes null to Title.Text.
        /// </summary>
        private static void OnPageTitleChange(BindableObject bindable, object oldvalue, object newvalue)
        {
            if (newvalue is null)
                return;
            ((TopBar)bindable).Title.Text = newvalue.ToString();
        }

        public string PageTitle
        {
            get => (string)GetValue(PageTitleProperty);
            set
            {
                // SetValue raises OnPageTitleChange only when the value differs. The next line
                // writes Title.Text even when the value is unchanged.
                SetValue(PageTitleProperty, value);
                Title.Text = value;
            }
        }
        public bool EnableMenu
        {
            get => (bool)GetValue(EnableMenuProperty);
            set
            {
                SetValue(EnableMenuProperty, value);
                MenuButtonArea.IsVisible = value;
            }
        }
        public bool EnableTitle
        {
            get => (bool)GetValue(EnableTitleProperty);
            set
            {
                SetValue(EnableTitleProperty, value);
                Title.IsVisible = value;
            }
        }
        public bool EnableBattery
        {
            get => (bool)GetValue(EnableBatteryProperty);
            set
            {
                SetValue(EnableBatteryProperty, value);
                BatteryButtonArea.IsVisible = value;
            }
        }
        /// <summary>
        /// Unlike BatteryIcon, this setter relies only on OnMenuIconChanged, so a null value leaves
        /// the previous image.
        /// </summary>
        public ImageSource MenuIcon
        {
            get => (ImageSource)GetValue(MenuIconProperty);
            set => SetValue(MenuIconProperty, value);
        }
        public ImageSource BatteryIcon
        {
            get => (ImageSource)GetValue(BatteryIconProperty);
            set
            {
                SetValue(BatteryIconProperty, value);
                // This reads back through the getter, so the image shows the stored value.
                BatteryImage.Source = BatteryIcon;
            }
        }
        public ICommand MenuClickCommand
        {
            get => (ICommand)GetValue(MenuClickCommandProperty);
            set => SetValue(MenuClickCommandProperty, value);
        }
        public ICommand BatteryClickCommand
        {
            get => (ICommand)GetValue(BatteryClickCommandProperty);
            set => SetValue(BatteryClickCommandProperty, value);
        }

        private void OnMenuClick(object sender, System.EventArgs e)
        {
            // If no command is bound, the tap is ignored. CanExecute is not checked before
            // Execute, and the event sender is passed as the parameter.
            MenuClickCommand?.Execute(sender);
        }
        private void OnBatteryClick(object sender, System.EventArgs e)
        {
            BatteryClickCommand?.Execute(sender);
        }
    }
}
