// Stand-in for SharpVectors' base of its SVG markup extensions (SharpVectors.Converters.Wpf.BaseClasses).
using System.Windows.Markup;

namespace SharpVectors.Converters.Wpf.BaseClasses
{
    public abstract class SvgObject : MarkupExtension
    {
    }
}
