/*
 * Turns its Source string, the content property, into an ImageSource loaded from an embedded
 * resource; a null Source yields null.
 */
using System;
using Microsoft.Maui.Controls.Xaml;
namespace MyStop.Behaviors
{
    [ContentProperty("Source")]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (this.Source == null)
                return null;

            return ImageSource.FromResource(this.Source);
        }

    }
}
