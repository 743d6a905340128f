using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.Wpf.SharpDX.Core;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using MouseButton = System.Windows.Input.MouseButton;
using Matrix = System.Windows.Media.Matrix;
using Point = System.Windows.Point;
using OBLELIX.Helpers;
using OBLELIX.Models;
using Microsoft.Win32;
using SharpDX;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using HelixToolkit.Wpf.SharpDX.Model.Scene;
using System.Windows.Media.Media3D;
using System.Text.Json;
using Color4 = SharpDX.Color4;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3 = SharpDX.Vector3;

namespace OBLELIX
{
    /// <summary>
    /// Окно 3D
    /// </summary>
    public partial class Win3DRender
    {
    }
}
