// Stand-in for SharpVectors' FileSvgReader (SharpVectors is not served here): the code only names it; it draws nothing.
namespace SharpVectors.Converters
{
    public class FileSvgReader
    {
    }
}
