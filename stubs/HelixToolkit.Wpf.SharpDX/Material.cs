// Stand-in for HelixToolkit.Wpf.SharpDX's materials and texture: hold the colours and maps the code sets.
using System.IO;
using SharpDX;

namespace HelixToolkit.Wpf.SharpDX
{
    public abstract class Material
    {
    }

    public class PhongMaterial : Material
    {
        public Color4 AmbientColor { get; set; } = Color.Black;

        public Color4 DiffuseColor { get; set; } = Color.White;

        public Color4 SpecularColor { get; set; } = Color.Black;

        public Color4 EmissiveColor { get; set; } = Color.Black;

        public float SpecularShininess { get; set; } = 1f;

        public TextureModel DiffuseMap { get; set; }
    }

    public class DiffuseMaterial : Material
    {
        public Color4 DiffuseColor { get; set; } = Color.White;

        public TextureModel DiffuseMap { get; set; }

        /// <summary>True: the colour is shown without lighting.</summary>
        public bool EnableUnLit { get; set; }
    }

    /// <summary>A texture read from an image stream.</summary>
    public class TextureModel
    {
        public TextureModel(Stream stream, bool autoCloseStream)
        {
            CompressedStream = stream;
        }

        public Stream CompressedStream { get; }
    }
}
