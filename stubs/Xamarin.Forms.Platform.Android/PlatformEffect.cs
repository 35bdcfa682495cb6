// Stand-in for Xamarin.Forms.Platform.Android (PlatformEffect): an effect on Android views, attached by hand as no renderer runs.
using AView = Android.Views.View;
using ViewGroup = Android.Views.ViewGroup;

namespace Xamarin.Forms.Platform.Android
{
    public abstract class PlatformEffect : PlatformEffect<ViewGroup, AView>
    {
        /// <summary>
        /// Stand-in only: resolves the effect exported under the name (resolution group + "." + export
        /// name) and attaches it to the element, with the container view in place of its renderer.
        /// </summary>
        public static PlatformEffect AttachTo(Element element, string effectName, ViewGroup container)
        {
            var effect = (PlatformEffect)Resolve(effectName);
            typeof(Effect).GetProperty(nameof(Element)).SetMethod.Invoke(effect, new object[] { element });
            effect.SetContainer(container);
            effect.OnAttached();
            return effect;
        }
    }
}
