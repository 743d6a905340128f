// Stand-in for SharpVectors' FileSvgReader (SharpVectors is not served here): it draws nothing.
namespace SharpVectors.Converters
{
    public class FileSvgReader
    {
    }
}
