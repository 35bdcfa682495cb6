/*
 * XAML markup extension that turns a resource name, writable as element content, into an embedded
 * ImageSource; a null Source yields null.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ShockLinkApp.Extensions
{
    [ContentProperty(nameof(Source))]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return Source == null
                ? null
                : ImageSource.FromResource(Source);
        }
    }

}
