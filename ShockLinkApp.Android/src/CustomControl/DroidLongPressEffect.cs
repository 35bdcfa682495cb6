/*
 * Runs a command when the Android view behind a Xamarin.Forms element is long-pressed. The handler
 * goes on the native control, or on the container when there is none, and is removed from that
 * same view.
 */
using ShockLinkApp.Views.CustomControls.Effects;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using View = Android.Views.View;

namespace ShockLinkApp.Android.CustomControl
{
    public class DroidLongPressEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            if (Control != null)
            {
                Control.LongClickable = true;
                Control.LongClick += Control_LongClick;
            }
            else
            {
                Container.LongClickable = true;
                Container.LongClick += Control_LongClick;
            }
        }

        protected override void OnDetached()
        {
            if (Control != null)
            {
                Control.LongClickable = true;
                Control.LongClick -= Control_LongClick;
            }
            else
            {
                Container.LongClickable = true;
                Container.LongClick -= Control_LongClick;
            }
        }

        private void Control_LongClick(object sender, View.LongClickEventArgs e)
        {
            var command = LongPressEffect.GetCommand(Element);
            // The command and its parameter are read on each press, so later changes to them take
            // effect, and a null command does nothing.
            command?.Execute(LongPressEffect.GetCommandParameter(Element));
        }
    }
}
