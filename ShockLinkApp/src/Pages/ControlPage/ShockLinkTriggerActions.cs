using ShockLinkApp.Views.CustomControls;
using Xamarin.Forms;

namespace ShockLinkApp.Pages.ControlPage
{
    /// <summary>
    /// On a click, binds the button's CurrentButton (two-way) to the view model property named by
    /// Value, so the button hands itself to that property once it is selected.
    /// </summary>
    public class ShockLinkClickTriggerAction : TriggerAction<ShockLinkImageButton>
    {
        public BindingBase Value { get; set; }

        protected override void Invoke(ShockLinkImageButton sender)
        {
            sender.SetBinding(ShockLinkImageButton.CurrentButtonProperty, Value);
        }
    }

    /// <summary>
    /// When the binding context arrives, binds the button's long press to the command named by Value.
    /// </summary>
    public class ShockLinkEventBindingTriggerAction : TriggerAction<ShockLinkImageButton>
    {
        public BindingBase Value { get; set; }

        protected override void Invoke(ShockLinkImageButton sender)
        {
            sender.SetBinding(ShockLinkImageButton.LongPressCommandProperty, Value);
        }
    }
}
