/*
 * Adds to the partial renderer class a private enum numbering four default color parts, zero
 * through three.
 */
using System.Text.Json;
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Models;
using SharpDX;
using DxVector3 = SharpDX.Vector3;

using DrawingItem = OBLELIX.Models.DrawingItem;

namespace OBLELIX.Helpers;

public static partial class Shape3DRenderer
{
    private enum DefaultColorPart { Body = 0, Chassis = 1, Tire = 2, Hub = 3 }
}
