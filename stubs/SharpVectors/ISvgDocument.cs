// Stand-in for SharpVectors.Dom.Svg's SVG document interface: the code only names the SharpVectors.Dom.Svg namespace.
namespace SharpVectors.Dom.Svg
{
    public interface ISvgDocument
    {
    }
}
