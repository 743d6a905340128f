/*
 * Defines fixed colours for local-coordinate rendering: a grey for the mesh, four accent colours
 * and a label text colour.
 */
using System.Windows.Controls;
using System.Windows.Media;
using Fluent;
using static OBLELIX.Helpers.TextBoxHelper;
using OBLELIX.Models;
using HelixToolkit.Wpf.SharpDX.Elements2D;
using SharpDX;

namespace OBLELIX
{
    public partial class Win3DRender : System.Windows.Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// The mesh grey is given in 0–255 RGB, while the text colour below uses SharpDX 0–1 float
        /// channels.
        /// </summary>
        private static readonly System.Windows.Media.Color LocalCoordMeshColor =
            System.Windows.Media.Color.FromRgb(185, 190, 200);

        private static readonly System.Windows.Media.Color LocalCoordWColor =
            System.Windows.Media.Color.FromRgb(245, 70, 60);

        private static readonly System.Windows.Media.Color LocalCoordHColor =
            System.Windows.Media.Color.FromRgb(35, 190, 85);

        private static readonly System.Windows.Media.Color LocalCoordDColor =
            System.Windows.Media.Color.FromRgb(45, 130, 245);

        private static readonly System.Windows.Media.Color LocalCoordAColor =
            System.Windows.Media.Color.FromRgb(135, 75, 245);

        /// <summary>
        /// Channels 0.75/0.76/0.80 are about 191/194/204 on the 0–255 scale, a slightly lighter
        /// shade of the mesh grey, with full alpha.
        /// </summary>
        private static readonly SharpDX.Color4 LocalCoordTextColor =
            new SharpDX.Color4(0.75f, 0.76f, 0.80f, 1.00f);
    }
}
