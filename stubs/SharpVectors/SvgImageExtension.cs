// Stand-in for SharpVectors' SvgImageExtension: holds the SVG source it is given and provides an empty drawing (it draws nothing).
using System.Windows.Markup;
using System.Windows.Media;
using SharpVectors.Converters.Wpf.BaseClasses;

namespace SharpVectors.Converters
{
    [MarkupExtensionReturnType(typeof(DrawingImage))]
    public class SvgImageExtension : SvgObject
    {
        public string Source { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new DrawingImage(new DrawingGroup());
        }
    }
}
