/*
 * Declares a shared static switch and two private data holders: one for a reference image's pixel
 * size, 3D footprint, X/Z placement, file and encoded data, opacity and visibility, and one
 * pairing a label with a world position.
 */
using System.Windows.Controls;
using SharpDX;

namespace OBLELIX
{
    public partial class Win3DRender : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Being static, the flag is shared by every Win3DRender instance. It starts false.
        /// </summary>
        private static bool SuppressRelatedCollisionRefresh { get; set; } = false;

        private sealed class ReferenceImage3DData
        {
            public int PixelWidth { get; set; }

            public int PixelHeight { get; set; }

            public double Width3D { get; set; }

            public double Depth3D { get; set; }

            public double PositionX { get; set; }

            public double PositionZ { get; set; }

            public string FileName { get; set; } = "";

            public string ImageBase64 { get; set; } = "";

            /// <summary>
            /// New images default to fully opaque and visible, and their text fields start empty
            /// rather than null.
            /// </summary>
            public double Opacity { get; set; } = 1d;

            public bool Visible { get; set; } = true;
        }

        private sealed class NameLabel3DEntry
        {
            public TextBlock Label { get; init; }

            public Vector3 WorldPosition { get; set; }
        }
    }
}
