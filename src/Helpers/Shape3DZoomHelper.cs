/*
 * Frames one drawing item in a HelixToolkit viewport by computing an axis-aligned box for it and
 * placing a camera on the named side. ZoomFitSingleShape3D gets a center and per-axis extents from
 * TryGetShapeExtents. That method reads the item's string Data slots through SafeGet and SafeD and
 * picks a sizing rule from the catalog code prefix in Data[1]. It uses GetRotatedPlanExtents for
 * rotated footprints and TryGetSavedPipeBounds for pipes. The view name then maps those extents to
 * screen width, height and depth before the camera distance or orthographic width is derived; each
 * call replaces view.Camera and keeps no state.
 */
using System;
using System.Collections.Generic;
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Models;

namespace OBLELIX.Helpers;

/// <summary>
/// Zoom-to-fit on a single 3D shape.
/// Uses an orthographic camera when the item's ortho flag (Data[532] for pipes, Data[438] otherwise) is true;
/// otherwise a perspective camera whose distance is derived from the shape extents and field of view.
/// After fitting, zoom distance limits are cleared so the mouse wheel can zoom freely.
/// </summary>
public static class Shape3DZoomHelper
{
    public static void ZoomFitSingleShape3D(
        Viewport3DX view,
        DrawingItem item,
        string viewName,
        double margin = 1.25,
        bool useOrthographicFromItem = true)
    {
        // Nothing changes when the view or data is missing or when no extents can be found (a pipe
        // without usable saved points), so the previous camera stays in place.
        if (view == null || item?.Data == null) return;
        if (!TryGetShapeExtents(item, out var cx, out var cy, out var cz, out var ex, out var ey, out var ez))
            return;

        var center = new System.Windows.Media.Media3D.Point3D(cx, cy, cz);
        double vpW = Math.Max(1.0, view.ActualWidth);
        double vpH = Math.Max(1.0, view.ActualHeight);
        double aspect = vpW / vpH;
        // The vertical field of view comes from the current camera only when that camera is
        // perspective. After an orthographic fit it falls back to 20 degrees.
        double vFovDeg = (view.Camera as PerspectiveCamera)?.FieldOfView ?? 20.0;
        double vFov = vFovDeg * Math.PI / 180.0;
        // The horizontal angle follows from the vertical one and the aspect ratio. With 20° and
        // aspect 2, tan(10°) = 0.176, doubled is 0.353, and 2·atan(0.353) ≈ 38.9°.
        double hFov = 2 * Math.Atan(Math.Tan(vFov / 2) * aspect);

        System.Windows.Media.Media3D.Vector3D dirFromCenter;
        System.Windows.Media.Media3D.Vector3D upDir;
        double worldW;
        double worldH;
        double depth;
        // The chosen vector is the look direction, because the position is the center minus this
        // vector times the distance; "South" puts the camera on +Z looking toward −Z. Each case
        // also sets which extents run across, up and in depth, and unknown names use the South
        // layout.
        switch (viewName)
        {
            case "South":
                dirFromCenter = new System.Windows.Media.Media3D.Vector3D(0, 0, -1);
                upDir = new System.Windows.Media.Media3D.Vector3D(0, 1, 0);
                worldW = ex;
                worldH = ey;
                depth = ez;
                break;
            case "North":
                dirFromCenter = new System.Windows.Media.Media3D.Vector3D(0, 0, 1);
                upDir = new System.Windows.Media.Media3D.Vector3D(0, 1, 0);
                worldW = ex;
                worldH = ey;
                depth = ez;
                break;
            case "West":
                dirFromCenter = new System.Windows.Media.Media3D.Vector3D(1, 0, 0);
                upDir = new System.Windows.Media.Media3D.Vector3D(0, 1, 0);
                worldW = ez;
                worldH = ey;
                depth = ex;
                break;
            case "East":
                dirFromCenter = new System.Windows.Media.Media3D.Vector3D(-1, 0, 0);
                upDir = new System.Windows.Media.Media3D.Vector3D(0, 1, 0);
                worldW = ez;
                worldH = ey;
                depth = ex;
                break;
            case "Top":
                dirFromCenter = new System.Windows.Media.Media3D.Vector3D(0, -1, 0);
                upDir = new System.Windows.Media.Media3D.Vector3D(0, 0, -1);
                worldW = ex;
                worldH = ez;
                depth = ey;
                break;
            case "Bottom":
                dirFromCenter = new System.Windows.Media.Media3D.Vector3D(0, 1, 0);
                upDir = new System.Windows.Media.Media3D.Vector3D(0, 0, -1);
                worldW = ex;
                worldH = ez;
                depth = ey;
                break;
            default:
                dirFromCenter = new System.Windows.Media.Media3D.Vector3D(0, 0, -1);
                upDir = new System.Windows.Media.Media3D.Vector3D(0, 1, 0);
                worldW = ex;
                worldH = ey;
                depth = ez;
                break;
        }

        // Flooring at 1e-6 keeps the divisions below and the orthographic width from reaching
        // zero.
        worldW = Math.Max(1e-6, worldW);
        worldH = Math.Max(1e-6, worldH);
        depth = Math.Max(1e-6, depth);

        string code = SafeGet(item, 1);
        // Pipe codes keep their orthographic flag in slot 532 and other shapes in 438. Only the
        // text "true", in any casing, selects orthographic.
        int orthoFlagIndex = code.StartsWith("prli", StringComparison.OrdinalIgnoreCase) ||
                             code.StartsWith("prnn", StringComparison.OrdinalIgnoreCase)
            ? 532
            : 438;
        bool useOrtho = useOrthographicFromItem &&
                        string.Equals(SafeGet(item, orthoFlagIndex), "true", StringComparison.OrdinalIgnoreCase);

        if (useOrtho)
        {
            // The width covers whichever is wider on screen: the shape width, or its height
            // stretched to the viewport aspect. For example, worldW 4, worldH 3 and aspect 1.5
            // give max(4, 4.5)·1.25 = 5.625.
            double orthoWidth = Math.Max(worldW, worldH * aspect) * margin;
            // In orthographic projection the distance does not change the apparent size, so the
            // camera only has to stand clear of the shape, here at twice its largest extent.
            double distOrtho = Math.Max(depth * 2.0, Math.Max(ex, Math.Max(ey, ez)) * 2.0);
            var posO = new System.Windows.Media.Media3D.Point3D(
                center.X - dirFromCenter.X * distOrtho,
                center.Y - dirFromCenter.Y * distOrtho,
                center.Z - dirFromCenter.Z * distOrtho);
            var lookO = new System.Windows.Media.Media3D.Vector3D(center.X - posO.X, center.Y - posO.Y, center.Z - posO.Z);
            view.Camera = new OrthographicCamera
            {
                Position = posO,
                LookDirection = lookO,
                UpDirection = upDir,
                Width = Math.Max(orthoWidth, 0.1),
                NearPlaneDistance = 0.01,
                FarPlaneDistance = Math.Max(2000.0, distOrtho + depth * 10.0)
            };
            view.IsChangeFieldOfViewEnabled = false;
        }
        else
        {
            // Each distance is where the half-height or half-width fits its half-angle. The larger
            // wins, half the depth is added so the near face also fits, and then the margin
            // applies. With worldH 2, worldW 2, vFov 20°, hFov 38.9° and depth 2: dV ≈ 5.67, dH ≈
            // 2.84, and dist = (5.67 + 1)·1.25 ≈ 8.34.
            double dV = (worldH * 0.5) / Math.Tan(vFov * 0.5);
            double dH = (worldW * 0.5) / Math.Tan(hFov * 0.5);
            double dist = (Math.Max(dV, dH) + depth * 0.5) * margin;
            var pos = new System.Windows.Media.Media3D.Point3D(
                center.X - dirFromCenter.X * dist,
                center.Y - dirFromCenter.Y * dist,
                center.Z - dirFromCenter.Z * dist);
            var look = new System.Windows.Media.Media3D.Vector3D(center.X - pos.X, center.Y - pos.Y, center.Z - pos.Z);
            // The near plane scales with distance (2 %, at least 0.01) and the far plane is at
            // least 2000, so the surroundings of a small shape are not clipped.
            view.Camera = new PerspectiveCamera
            {
                Position = pos,
                LookDirection = look,
                UpDirection = upDir,
                FieldOfView = vFovDeg,
                NearPlaneDistance = Math.Max(0.01, dist * 0.02),
                FarPlaneDistance = Math.Max(2000.0, dist + depth * 10.0)
            };
            view.IsChangeFieldOfViewEnabled = true;
        }

        // Clear zoom distance limits so the user can wheel-zoom freely after this single-shape fit.
        view.ZoomDistanceLimitNear = 0d;
        view.ZoomDistanceLimitFar = double.PositiveInfinity;
        view.ZoomAroundMouseDownPoint = true;
    }

    /// <summary>
    /// Axis-aligned plan extents (world) and framing center for zoom-to-fit on one shape.
    /// Rectangular tank: Data[1981]x[1982] footprint, height [1983], base Y = Data[2001],
    /// rotation Data[996].
    /// </summary>
    private static bool TryGetShapeExtents(DrawingItem item, out double centerX, out double centerY, out double centerZ,
        out double extX, out double extY, out double extZ)
    {
        string code = SafeGet(item, 1);
        // Position slots are X in 1997, base Y in 2001 and Z in 1998. Diameter d (1999, default 1)
        // and height h (2000, default 2) are floored at 0.1 and reused by several branches below.
        double px = SafeD(item, 1997, 0);
        double py = SafeD(item, 2001, 0);
        double pz = SafeD(item, 1998, 0);
        double d = Math.Max(0.1, SafeD(item, 1999, 1.0));
        double h = Math.Max(0.1, SafeD(item, 2000, 2.0));
        // NaN means no branch has set a center height, so the tail places the center half the
        // vertical extent above the base Y.
        double framingCenterY = double.NaN;

        if (code.StartsWith("prli", StringComparison.OrdinalIgnoreCase) ||
            code.StartsWith("prnn", StringComparison.OrdinalIgnoreCase))
        {
            // Pipes are framed by the box around their saved route points. Without at least one
            // complete point, the whole fit is abandoned.
            if (!TryGetSavedPipeBounds(item, out var minX, out var minY, out var minZ, out var maxX, out var maxY, out var maxZ))
            {
                centerX = centerY = centerZ = 0;
                extX = extY = extZ = 0;
                return false;
            }

            // Each extent is floored at 0.1 so that a straight run along one axis still gets a
            // nonzero box.
            extX = Math.Max(maxX - minX, 0.1);
            extY = Math.Max(maxY - minY, 0.1);
            extZ = Math.Max(maxZ - minZ, 0.1);
            centerX = (minX + maxX) * 0.5;
            centerY = (minY + maxY) * 0.5;
            centerZ = (minZ + maxZ) * 0.5;
            return true;
        }

        if (code.StartsWith("vdru", StringComparison.OrdinalIgnoreCase) ||
            code.StartsWith("colu", StringComparison.OrdinalIgnoreCase))
        {
            // Vertical drums and columns are cylinders of diameter d and height h. Rotation is not
            // read because a circular footprint does not change when turned.
            extX = d;
            extY = h;
            extZ = d;
        }
        else if (code.StartsWith("hdru", StringComparison.OrdinalIgnoreCase))
        {
            // A horizontal drum has length h and diameter d turned in plan by Data[996] degrees,
            // and its height equals the diameter.
            double rotR = SafeD(item, 996, 0);
            GetRotatedPlanExtents(h, d, rotR, out var projX, out var projZ);
            extX = projX;
            extY = d;
            extZ = projZ;
        }
        else if (code.StartsWith("tank", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(SafeGet(item, 994), "Rectangular", StringComparison.OrdinalIgnoreCase))
            {
                double rx = Math.Max(0.1, SafeD(item, 1981, 1.0));
                double ry = Math.Max(0.1, SafeD(item, 1982, 1.0));
                double rz = Math.Max(0.1, SafeD(item, 1983, 1.0));
                double rotR = SafeD(item, 996, 0);
                // Slot 1982 becomes local X and 1981 local Z, with 1983 as the height.
                GetRotatedPlanExtents(ry, rx, rotR, out var projX, out var projZ);
                extX = projX;
                extY = rz;
                extZ = projZ;
            }
            else
            {
                extX = d;
                extY = h;
                extZ = d;
            }
        }
        else if (code.StartsWith("cvlv", StringComparison.OrdinalIgnoreCase) ||
                 code.StartsWith("mvlv", StringComparison.OrdinalIgnoreCase))
        {
            // The valve body is modelled as d wide, h high and four diameters long.
            double localW = d;
            double localH = h;
            double localL = d * 4.0;
            string? cvOri = SafeGet(item, 995)?.Trim();
            bool cvHoriz;
            // Any orientation other than "Vertical", including blank, counts as horizontal.
            if (string.Equals(cvOri, "Horizontal", StringComparison.OrdinalIgnoreCase))
                cvHoriz = true;
            else if (string.Equals(cvOri, "Vertical", StringComparison.OrdinalIgnoreCase))
                cvHoriz = false;
            else
                cvHoriz = true;

            double rotV = SafeD(item, 996, 0);
            // Both valve branches set the center themselves and return early. In the horizontal
            // case the long side stands upright, centered (localL − d)/2 above py; for example, d
            // 1 gives length 4 and a center at py + 1.5.
            if (cvHoriz)
            {
                GetRotatedPlanExtents(localH, localW, rotV, out var projX, out var projZ);
                extX = projX;
                extY = localL;
                extZ = projZ;
                centerX = px;
                centerY = py + (localL - d) * 0.5;
                centerZ = pz;
                return true;
            }

            // In the vertical case the length lies in plan, and the center shifts (localL − d)/2
            // along world X whatever the rotation.
            GetRotatedPlanExtents(localL, localW, rotV, out var projLx, out var projLz);
            extX = projLx;
            extY = localH;
            extZ = projLz;
            centerX = px + (localL - d) * 0.5;
            centerY = py;
            centerZ = pz;
            return true;
        }
        else if (code.StartsWith("hexr", StringComparison.OrdinalIgnoreCase))
        {
            double D2 = Math.Max(0.1, SafeD(item, 1999, 0.1));
            double L2 = Math.Max(0.1, SafeD(item, 1971, 0.1));
            double rx = Math.Max(0.1, SafeD(item, 1981, 1.0));
            double ry = Math.Max(0.1, SafeD(item, 1982, 1.0));
            double rz = Math.Max(0.1, SafeD(item, 1983, 1.0));
            double eh = Math.Max(0.1, SafeD(item, 2000, 1.0));
            double oplg = Math.Max(0.0, SafeD(item, 1991, 0.5));
            double bh = Math.Max(0.0, SafeD(item, 1992, 0.5));
            // The overall length sums slots 2000, 1991 and 1992 (defaults 1, 0.5 and 0.5 give 2).
            // The kettle diameter is the larger of slots 1999 and 1971.
            double extentH = eh + oplg + bh;
            double kettleDiam = Math.Max(D2, L2);

            string? hexSub = SafeGet(item, 994)?.Trim();
            string? hexOri = SafeGet(item, 995)?.Trim();
            bool hexVert = false;
            bool hexHoriz = false;
            // An explicit "Vertical" wins; otherwise "Horizontal" or the Kettle subtype means
            // horizontal, and anything else is vertical. Only the Shell and Tube branches read
            // these flags.
            if (string.Equals(hexOri, "Vertical", StringComparison.OrdinalIgnoreCase))
                hexVert = true;
            else if (string.Equals(hexOri, "Horizontal", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(hexSub, "Kettle", StringComparison.OrdinalIgnoreCase))
                hexHoriz = true;
            else
                hexVert = true;

            double rotH = SafeD(item, 996, 0);
            if (string.Equals(hexSub, "Shell and Tube", StringComparison.OrdinalIgnoreCase) && hexVert)
            {
                extX = D2;
                extY = extentH;
                extZ = D2;
            }
            else if (string.Equals(hexSub, "Shell and Tube", StringComparison.OrdinalIgnoreCase) && hexHoriz)
            {
                GetRotatedPlanExtents(extentH, D2, rotH, out var projX, out var projZ);
                extX = projX;
                extY = D2;
                extZ = projZ;
            }
            else if (string.Equals(hexSub, "Kettle", StringComparison.OrdinalIgnoreCase))
            {
                // A kettle is always laid horizontally, with kettleDiam as its height.
                GetRotatedPlanExtents(extentH, kettleDiam, rotH, out var projX, out var projZ);
                extX = projX;
                extY = kettleDiam;
                extZ = projZ;
            }
            else if (string.Equals(hexSub, "Plate", StringComparison.OrdinalIgnoreCase))
            {
                GetRotatedPlanExtents(ry, rx, rotH, out var projX, out var projZ);
                extX = projX;
                extY = rz;
                extZ = projZ;
            }
            else
            {
                // Unrecognised subtypes are framed as a vertical cylinder.
                extX = D2;
                extY = extentH;
                extZ = D2;
            }

            centerX = px;
            // framingCenterY is never set in this branch, so the center sits half the height above
            // py, the same as the common tail.
            centerY = double.IsNaN(framingCenterY) ? py + extY * 0.5 : framingCenterY;
            centerZ = pz;
            return true;
        }
        else if (code.StartsWith("comp", StringComparison.OrdinalIgnoreCase) ||
                 code.StartsWith("hets", StringComparison.OrdinalIgnoreCase))
        {
            double cdx = SafeD(item, 1981, 1.0);
            double cdy = SafeD(item, 1982, 1.0);
            double cdz = SafeD(item, 1983, 1.0);
            cdx = Math.Max(0.1, cdx);
            cdy = Math.Max(0.1, cdy);
            cdz = Math.Max(0.1, cdz);
            // This is the same projection as GetRotatedPlanExtents, written inline without the 0.1
            // floor on the result. Slot 1982 acts as local X and 1981 as local Z.
            double cra = SafeD(item, 996, 0.0) * Math.PI / 180.0;
            var absCa = Math.Abs(Math.Cos(cra));
            var absSa = Math.Abs(Math.Sin(cra));
            extX = cdy * absCa + cdx * absSa;
            extY = cdz;
            extZ = cdy * absSa + cdx * absCa;
            // This gives the same height as the default center rule.
            framingCenterY = py + cdz * 0.5;
        }
        else if (code.StartsWith("pump", StringComparison.OrdinalIgnoreCase))
        {
            double outW = Math.Max(0.0, SafeD(item, 1991, 1.0));
            double inW = Math.Max(0.1, SafeD(item, 1999, 1.0));
            double cl = Math.Max(0.1, SafeD(item, 2000, 2.0));
            // The pump's base height comes from Data[1992] (default 0) instead of 2001, and the
            // center below uses it.
            py = SafeD(item, 1992, 0.0);
            double rotP = SafeD(item, 996, 0);
            GetRotatedPlanExtents(cl, inW, rotP, out var projX, out var projZ);
            extX = projX;
            // The vertical extent is half the inner width plus the outer width; for example, inW 1
            // and outW 1 give 1.5.
            extY = inW / 2.0 + outW;
            extZ = projZ;
        }
        else if (code.StartsWith("batl", StringComparison.OrdinalIgnoreCase) ||
                 code.StartsWith("bran", StringComparison.OrdinalIgnoreCase) ||
                 code.StartsWith("chek", StringComparison.OrdinalIgnoreCase) ||
                 code.StartsWith("flow", StringComparison.OrdinalIgnoreCase) ||
                 code.StartsWith("redu", StringComparison.OrdinalIgnoreCase) ||
                 code.StartsWith("stra", StringComparison.OrdinalIgnoreCase))
        {
            // For inline fittings the plan projection is used only when the orientation is exactly
            // "Horizontal"; otherwise the box is d×h×d. Unlike valves, a blank orientation counts
            // as vertical here.
            double rotP = SafeD(item, 996, 0) * Math.PI / 180.0;
            var absCa = Math.Abs(Math.Cos(rotP));
            var absSa = Math.Abs(Math.Sin(rotP));
            double projX = h * absCa + d * absSa;
            double projZ = h * absSa + d * absCa;
            bool horiz = string.Equals(SafeGet(item, 995)?.Trim(), "Horizontal", StringComparison.OrdinalIgnoreCase);
            if (horiz)
            {
                extX = projX;
                extY = d;
                extZ = projZ;
            }
            else
            {
                extX = d;
                extY = h;
                extZ = d;
            }

            // The center height is py itself, so the fitting is framed centered on that height
            // rather than resting on it.
            framingCenterY = py;
        }
        else
        {
            // Any other code gets an unrotated box that is h long in X and d in Y and Z.
            extX = h;
            extY = d;
            extZ = d;
        }

        // Every branch that did not return early ends here.
        centerX = px;
        centerY = double.IsNaN(framingCenterY) ? py + extY * 0.5 : framingCenterY;
        centerZ = pz;
        return true;
    }

    /// <summary>Projects local X (width) and Z (depth) into world plan extents after Y rotation (degrees).</summary>
    private static void GetRotatedPlanExtents(double localX, double localZ, double rotationDeg,
        out double projX, out double projZ)
    {
        // Computes the bounding box of a rectangle turned about Y. A 4×2 rectangle at 90° gives
        // projX 2 and projZ 4; at 45° both are (4 + 2)·0.707 ≈ 4.24. Absolute values make negative
        // angles behave like positive ones, and each result is floored at 0.1.
        double ra = rotationDeg * Math.PI / 180.0;
        var absCa = Math.Abs(Math.Cos(ra));
        var absSa = Math.Abs(Math.Sin(ra));
        projX = Math.Max(0.1, localX * absCa + localZ * absSa);
        projZ = Math.Max(0.1, localX * absSa + localZ * absCa);
    }

    private static bool TryGetSavedPipeBounds(DrawingItem item, out double minX, out double minY, out double minZ,
        out double maxX, out double maxY, out double maxZ)
    {
        minX = minY = minZ = 0;
        maxX = maxY = maxZ = 0;

        // Slot 521 holds the route as a JSON array; items with too few slots are treated as having
        // no route.
        if (item?.Data == null || item.Data.Count <= 521)
            return false;

        string json = item.Data[521];
        // The literal "<empty>" marker is treated the same as missing data.
        if (string.IsNullOrWhiteSpace(json) || json == "<empty>")
            return false;

        List<SavedPipePointLite>? pts;
        try
        {
            // Any parse error returns false instead of throwing, so a malformed route only cancels
            // the zoom.
            pts = System.Text.Json.JsonSerializer.Deserialize<List<SavedPipePointLite>>(json);
        }
        catch
        {
            return false;
        }

        // At least two array entries are required, counted before incomplete points are skipped.
        if (pts == null || pts.Count < 2)
            return false;

        bool first = true;
        foreach (var p in pts)
        {
            // Points missing any coordinate are ignored, and the first complete point seeds both
            // min and max.
            if (p == null || p.X == null || p.Y == null || p.Z == null)
                continue;

            var x = p.X.Value;
            var y = p.Y.Value;
            var z = p.Z.Value;

            if (first)
            {
                minX = maxX = x;
                minY = maxY = y;
                minZ = maxZ = z;
                first = false;
                continue;
            }

            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
            if (z < minZ) minZ = z;
            if (z > maxZ) maxZ = z;
        }

        // Returns true only when at least one complete point was seen; a single point gives a
        // zero-size box that the caller floors.
        return !first;
    }

    /// <summary>
    /// Holds one route point for JSON reading. The lowercase names must match the keys, since
    /// default System.Text.Json matching is case-sensitive. Kind is read but not used in this file.
    /// </summary>
    private sealed class SavedPipePointLite
    {
        [System.Text.Json.Serialization.JsonPropertyName("x")]
        public float? X { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("y")]
        public float? Y { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("z")]
        public float? Z { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("kind")]
        public string? Kind { get; set; }
    }

    /// <summary>
    /// Never returns null: missing data, an out-of-range index or a null entry all give an empty
    /// string, which matches no code prefix.
    /// </summary>
    private static string SafeGet(DrawingItem item, int index)
    {
        if (item?.Data == null) return "";
        if (index >= 0 && index < item.Data.Count) return item.Data[index] ?? "";
        return "";
    }

    private static double SafeD(DrawingItem item, int index, double fallback)
    {
        var s = SafeGet(item, index);
        // Parsing uses the current culture's number format, and empty or unparsable text yields
        // the fallback.
        return double.TryParse(s, out var v) ? v : fallback;
    }
}
