// Stand-in for SharpVectors.Converters.FileFormat: the code only names the type.
namespace SharpVectors.Converters
{
    public enum FileFormat
    {
    }
}
