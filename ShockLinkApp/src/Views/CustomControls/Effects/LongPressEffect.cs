/*
 * Defines an effect that attaches a command and a command parameter to any view. The attached
 * properties only store values; a platform effect resolved from the id passed to the base
 * constructor must read them through GetCommand and GetCommandParameter.
 */
using Xamarin.Forms;
using System.Windows.Input;

namespace ShockLinkApp.Views.CustomControls.Effects
{
    public class LongPressEffect : RoutingEffect
    {
        /// <summary>
        /// Registered under the name "ExternalCommand" with a null default, so GetCommand returns
        /// null for a view that never had a command attached.
        /// </summary>
        public static readonly BindableProperty CommandProperty = 
            BindableProperty.CreateAttached("ExternalCommand", typeof(ICommand), typeof(LongPressEffect), null);
        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.CreateAttached("CommandParameter", typeof(object), typeof(LongPressEffect), null);

        public static ICommand GetCommand(BindableObject view)
        {
            return (ICommand)view.GetValue(CommandProperty);
        }

        public static void SetCommand(BindableObject view, ICommand value)
        {
            view.SetValue(CommandProperty, value);
        }

        public static object GetCommandParameter(BindableObject view)
        {
            return view.GetValue(CommandParameterProperty);
        }

        public static void SetCommandParameter(BindableObject view, object value)
        {
            view.SetValue(CommandParameterProperty, value);
        }

        /// <summary>
        /// The id must equal the platform effect's resolution group name and export id joined by a
        /// dot. If they differ, no platform effect is attached and the stored command is never
        /// read.
        /// </summary>
        public LongPressEffect() : base("ShockLinkApp.CustomControls.Effects.LongPressEffect")
        {}
    }
}
