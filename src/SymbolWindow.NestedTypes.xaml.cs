/*
 * Holds the per-component styling state and the enums for layer moves, ellipse placement and
 * element kinds that SymbolWindow uses. The state class carries only styling options with their
 * starting values, so a fresh instance starts with fill off, fill accent tied to the main colour,
 * stroke thickness 1.0, a "Solid" stroke style and the same marker character at both line ends.
 */
using OBLELIX.ViewModels;
using Microsoft.Win32;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using OBLELIX.Models;

namespace OBLELIX
{
    public partial class SymbolWindow : Window
    {
        private sealed partial class ComponentTransformState
        {
            public bool FillEnabled { get; set; }
            /// <summary>
            /// Starts true, so a new component's fill accent tracks the main colour until it is set
            /// otherwise, while text colour starts untied.
            /// </summary>
            public bool FillAccentFollowsMainColor { get; set; } = true;
            public bool TextFollowsMainColor { get; set; }
            public double StrokeThickness { get; set; } = 1.0;
            public string StrokeStyle { get; set; } = "Solid";
            /// <summary>
            /// Both markers start with the same character, so a new line has matching ends until
            /// either is changed.
            /// </summary>
            public char LineStartMarker { get; set; } = 'N';
            public char LineEndMarker { get; set; } = 'N';
        }

        /// <summary>
        /// The four moves come in pairs: one step back or forward, or all the way to either end of
        /// the stacking order.
        /// </summary>
        private enum ComponentLayerAction
        {
            SendToBack,
            SendBackward,
            BringForward,
            BringToFront
        }

        private enum EllipPlacementKind
        {
            General,
            Shell,
            Tube
        }

        /// <summary>
        /// Besides the drawn primitives, XamlComponent and Text are element kinds of their own.
        /// </summary>
        private enum SymbolElementKind
        {
            XamlComponent, Line, Rectangle, Ellipse,
            Triangle, Diamond, Pentagon, Hexagon, Trapezoid,
            CutCornerPentagon, EccentricTrapezoid, FanBlade, Venturi, Semicircle,
            Arc, Wave, Text
        }
    }
}
