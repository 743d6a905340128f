using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Models;
using DxVector3 = SharpDX.Vector3;
using DrawingItem = OBLELIX.Models.DrawingItem;

namespace OBLELIX.Helpers;

public static partial class Shape3DRenderer
{
    /// <summary>Tag of the paved ground mesh; the settings window removes it by this tag.</summary>
    public const string GroundTag = "Ground";
    /// <summary>Tag of the obstacle wireframe the 3D view shows on request.</summary>
    public const string AabbObstacleTag = "AABB_OBSTACLE";
    /// <summary>Render-status id of a shape whose body overlaps another item (Data[439]).</summary>
    public const string ShapeCrashStatusId = "SHPW101";

    /// <summary>A cylinder (P1 to P2, Diameter) or a block (Center, Size, turned by Rotation about +Y).</summary>
    public sealed record ShapePart(bool IsBox, DxVector3 P1, DxVector3 P2, float Diameter,
        DxVector3 Center, DxVector3 Size, float Rotation)
    {
        public static ShapePart Cylinder(DxVector3 p1, DxVector3 p2, float d) => new(false, p1, p2, d, default, default, 0f);
        public static ShapePart Box(DxVector3 c, DxVector3 size, float rot) => new(true, default, default, 0f, c, size, rot);
        public AabbBox Bounds => IsBox ? RotatedBoxAabb(Center, Size.X, Size.Y, Size.Z, Rotation) : CylinderAabb(P1, P2, Diameter);
    }

    /// <summary>A nozzle of slot 3..22: from the body surface (Base) outward (Dir) to the flange face.</summary>
    public sealed record NozzleGeometry(int Slot, DxVector3 Base, DxVector3 Dir, DxVector3 Flange, float Bore);

    // ---------------------------------------------------------------- kind entry points
    public static void RenderTank(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool isTopShape = false)
        => RenderShape(view, item, allItems, true, isTopShape);
    public static void RenderVdru(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool isTopShape = false)
        => RenderShape(view, item, allItems, true, isTopShape);
    public static void RenderHdru(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool isTopShape = false)
        => RenderShape(view, item, allItems, true, isTopShape);
    public static void RenderColu(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool isTopShape = false)
        => RenderShape(view, item, allItems, true, isTopShape);
    public static void RenderHets(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool bringToFront = false)
        => RenderShape(view, item, allItems, true, bringToFront);
    public static void RenderHexr(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool isTopShape = false)
        => RenderShape(view, item, allItems, true, isTopShape);
    public static void RenderPump(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool isTopShape = false)
        => RenderShape(view, item, allItems, true, isTopShape);
    public static void RenderComp(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool isTopShape = false)
        => RenderShape(view, item, allItems, true, isTopShape);
    public static void RenderMvlv(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool isTopShape = false)
        => RenderShape(view, item, allItems, true, isTopShape);
    public static void RenderChek(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool isTopShape = false)
        => RenderShape(view, item, allItems, true, isTopShape);
    public static void RenderStra(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool isTopShape = false)
        => RenderShape(view, item, allItems, true, isTopShape);
    public static void RenderBran(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool isTopShape = false)
        => RenderShape(view, item, allItems, true, isTopShape);
    public static void RenderBatl(Viewport3DX view, Canvas overlay, DrawingItem item, List<DrawingItem> allItems, bool isTopShape = false)
        => RenderShape(view, item, allItems, true, isTopShape);

    /// <summary>
    /// Computes the shape's body and nozzles, writes the nozzle flange positions (Data[2510+slot]),
    /// registers its obstacle and selection boxes and, with a view and visible, adds its mesh.
    /// With checkStatus the shape's collision status is refreshed afterwards.
    /// </summary>
    public static void RenderShapeGeometryAndObstacle(Viewport3DX view, Canvas overlay, DrawingItem item,
        List<DrawingItem> allItems, bool visible, bool checkStatus)
    {
        RenderShape(visible ? view : null, item, allItems, visible, false);
        if (checkStatus)
            CheckShapeRenderingStatus(item, allItems);
    }

    private static void RenderShape(Viewport3DX view, DrawingItem item, List<DrawingItem> allItems, bool visible, bool bringToFront)
    {
        if (!LayoutShape(item, allItems, out var parts, out var nozzles) || view == null || !visible)
            return;
        string tag = item.Data[2] ?? "";

        var mb = new MeshBuilder();
        foreach (var p in parts)
        {
            if (p.IsBox)
            {
                float ra = p.Rotation * MathF.PI / 180f;
                var xAxis = new DxVector3(MathF.Cos(ra), 0f, MathF.Sin(ra));
                mb.AddBox(p.Center, xAxis, DxVector3.UnitY, p.Size.X, p.Size.Y, p.Size.Z);
            }
            else
                mb.AddCylinder(p.P1, p.P2, p.Diameter, 32);
        }
        foreach (var n in nozzles)
        {
            float flangeLen = NozzleSizing.CalculateFlangeLength(n.Bore);
            mb.AddCylinder(n.Flange - n.Dir * flangeLen, n.Flange, NozzleSizing.CalculateFlangeDiameter(n.Bore), 32);
        }

        if (!TryCreateShapeDisplayMaterial(item, out Material material, out bool transparent))
            material = new PhongMaterial { DiffuseColor = new SharpDX.Color4(0.5f, 0.5f, 0.5f, 1f) };
        var mesh = new MeshGeometryModel3D
        {
            Geometry = mb.ToMeshGeometry3D(),
            Material = material,
            IsTransparent = transparent,
            DepthBias = bringToFront ? -100 : 0,
            Tag = tag
        };
        view.Items.Add(mesh);
    }

    /// <summary>
    /// Lays the shape out without drawing: body and nozzles, the flange positions written to
    /// Data[2510+slot], and its obstacle and selection boxes registered. False for items without
    /// data and for waypoints (drawn as spools of their pipe by RenderWayPointSpoolsFrom522).
    /// </summary>
    public static bool LayoutShape(DrawingItem item, List<DrawingItem> allItems,
        out List<ShapePart> parts, out List<NozzleGeometry> nozzles)
    {
        parts = new List<ShapePart>();
        nozzles = new List<NozzleGeometry>();
        if (item?.Data == null || item.Data.Count <= 2 || Get(item, 1).StartsWith("wayp", StringComparison.OrdinalIgnoreCase))
            return false;
        string tag = item.Data[2] ?? "";

        parts = BuildShapeBody(item);
        nozzles = BuildNozzles(item, allItems);
        foreach (var n in nozzles)
        {
            while (item.Data.Count <= 2510 + n.Slot) item.Data.Add("");
            item.Data[2510 + n.Slot] = FormatFlangePosition(n.Flange, n.Dir);
            parts.Add(ShapePart.Cylinder(n.Base, n.Flange, n.Bore));
        }

        var boxes = parts.Select(p => p.Bounds).ToList();
        ObstacleManager.ReplaceAabbTag(tag, boxes);
        ShapeBoundsManager.ReplaceAabbTag(tag, boxes);
        return true;
    }

    /// <summary>
    /// Body of a shape from its data slots (model metres): position 1997/2001/1998, diameter 1999,
    /// height or length 2000, rotation 996 (degrees about +Y), orientation 995, sub-type 994, block
    /// sizes 1981..1983. The same rules as the zoom helper's extents.
    /// </summary>
    public static List<ShapePart> BuildShapeBody(DrawingItem item)
    {
        string code = Get(item, 1).ToLowerInvariant();
        float px = F(item, 1997, 0), py = F(item, 2001, 0), pz = F(item, 1998, 0);
        float d = MathF.Max(0.1f, F(item, 1999, 1f)), h = MathF.Max(0.1f, F(item, 2000, 2f));
        float rot = F(item, 996, 0);
        bool horizontal = string.Equals(Get(item, 995).Trim(), "Horizontal", StringComparison.OrdinalIgnoreCase);
        string sub = Get(item, 994).Trim();
        var axis = PlanAxis(rot);
        var basePt = new DxVector3(px, py, pz);
        var parts = new List<ShapePart>();

        if (code.StartsWith("vdru") || code.StartsWith("colu"))
            parts.Add(ShapePart.Cylinder(basePt, basePt + DxVector3.UnitY * h, d));
        else if (code.StartsWith("tank"))
        {
            if (sub.StartsWith("Rectangular", StringComparison.OrdinalIgnoreCase))
            {
                float rx = MathF.Max(0.1f, F(item, 1981, 1f)), ry = MathF.Max(0.1f, F(item, 1982, 1f)), rz = MathF.Max(0.1f, F(item, 1983, 1f));
                parts.Add(ShapePart.Box(basePt + DxVector3.UnitY * (rz / 2f), new DxVector3(ry, rz, rx), rot));
            }
            else
                parts.Add(ShapePart.Cylinder(basePt, basePt + DxVector3.UnitY * h, d));
        }
        else if (code.StartsWith("hdru"))
        {
            var c = basePt + DxVector3.UnitY * (d / 2f);
            parts.Add(ShapePart.Cylinder(c - axis * (h / 2f), c + axis * (h / 2f), d));
        }
        else if (code.StartsWith("hexr"))
        {
            float d2 = MathF.Max(0.1f, F(item, 1999, 0.1f)), l2 = MathF.Max(0.1f, F(item, 1971, 0.1f));
            float len = h + MathF.Max(0f, F(item, 1991, 0.5f)) + MathF.Max(0f, F(item, 1992, 0.5f));
            bool vertical = string.Equals(Get(item, 995).Trim(), "Vertical", StringComparison.OrdinalIgnoreCase)
                || (!horizontal && !sub.Equals("Kettle", StringComparison.OrdinalIgnoreCase));
            if (sub.Equals("Plate", StringComparison.OrdinalIgnoreCase))
            {
                float rx = MathF.Max(0.1f, F(item, 1981, 1f)), ry = MathF.Max(0.1f, F(item, 1982, 1f)), rz = MathF.Max(0.1f, F(item, 1983, 1f));
                parts.Add(ShapePart.Box(basePt + DxVector3.UnitY * (rz / 2f), new DxVector3(ry, rz, rx), rot));
            }
            else if (sub.Equals("Kettle", StringComparison.OrdinalIgnoreCase) && !vertical)
            {
                float kd = MathF.Max(d2, l2);
                var c = basePt + DxVector3.UnitY * (kd / 2f);
                parts.Add(ShapePart.Cylinder(c - axis * (len / 2f), c + axis * (len / 2f), kd));
            }
            else if (vertical)
                parts.Add(ShapePart.Cylinder(basePt, basePt + DxVector3.UnitY * len, d2));
            else
            {
                var c = basePt + DxVector3.UnitY * (d2 / 2f);
                parts.Add(ShapePart.Cylinder(c - axis * (len / 2f), c + axis * (len / 2f), d2));
            }
        }
        else if (code.StartsWith("comp") || code.StartsWith("hets"))
        {
            float cx = MathF.Max(0.1f, F(item, 1981, 1f)), cy = MathF.Max(0.1f, F(item, 1982, 1f)), cz = MathF.Max(0.1f, F(item, 1983, 1f));
            parts.Add(ShapePart.Box(basePt + DxVector3.UnitY * (cz / 2f), new DxVector3(cy, cz, cx), rot));
        }
        else if (code.StartsWith("pump"))
        {
            // Casing along the plan axis on its base height (1992); the outlet rises 1991 above it.
            float outW = MathF.Max(0f, F(item, 1991, 1f));
            var c = new DxVector3(px, F(item, 1992, 0f) + d / 2f, pz);
            parts.Add(ShapePart.Cylinder(c - axis * (h / 2f), c + axis * (h / 2f), d));
            if (outW > 0f)
                parts.Add(ShapePart.Cylinder(c, c + DxVector3.UnitY * outW, d * 0.5f));
        }
        else if (code.StartsWith("mvlv") || code.StartsWith("cvlv"))
        {
            // Valve body of diameter d and length h with a stem three diameters long.
            var dir = horizontal ? axis : DxVector3.UnitY;
            var stemDir = horizontal ? DxVector3.UnitY : axis;
            parts.Add(ShapePart.Cylinder(basePt - dir * (h / 2f), basePt + dir * (h / 2f), d));
            parts.Add(ShapePart.Cylinder(basePt, basePt + stemDir * (d * 3f), d * 0.25f));
        }
        else if (code.StartsWith("batl") || code.StartsWith("bran") || code.StartsWith("chek") ||
                 code.StartsWith("flow") || code.StartsWith("redu") || code.StartsWith("stra"))
        {
            var dir = horizontal ? axis : DxVector3.UnitY;
            parts.Add(ShapePart.Cylinder(basePt - dir * (h / 2f), basePt + dir * (h / 2f), d));
        }
        else if (code.StartsWith("pits") || code.StartsWith("floo") || code.StartsWith("rack"))
        {
            // Pits, floors and racks: a block standing on its point as the drop preview and the
            // selection bounds place it; depth 1982 runs along the plan axis, width 1981 across it,
            // height 1983 (a rack up to its highest tier).
            bool pit = code.StartsWith("pits"), floor = code.StartsWith("floo");
            float w = F(item, 1981, pit || floor ? 1f : 6f), dp = F(item, 1982, pit || floor ? 1f : 12f);
            float ht = F(item, 1983, pit ? 0.5f : floor ? 0.2f : 8f);
            if (!pit && !floor)
                for (int i = 2013; i <= 2022; i++) ht = MathF.Max(ht, F(item, i, ht));
            parts.Add(ShapePart.Box(basePt + DxVector3.UnitY * (ht / 2f), new DxVector3(dp, ht, w), rot));
        }
        else if (code.StartsWith("tlor"))
        {
            // Lorry: a block of length 1982 along the plan axis, width 1981 and height 1983 standing
            // on its point (the drop defaults 15 x 2.5 x 4).
            float w = F(item, 1981, 2.5f), len = F(item, 1982, 15f), ht = F(item, 1983, 4f);
            parts.Add(ShapePart.Box(basePt + DxVector3.UnitY * (ht / 2f), new DxVector3(len, ht, w), rot));
        }
        else
            parts.Add(ShapePart.Box(basePt + DxVector3.UnitY * (d / 2f), new DxVector3(h, d, d), rot));

        return parts;
    }

    private static readonly string[] SideFaces = { "Right", "Front", "Left", "Back" };

    /// <summary>
    /// Nozzles of the connected slots 3..22. Vessels: the allocation in the column each kind's window
    /// writes: 940+slot on hdru, hets, comp, a rectangular tank and a horizontal shell-and-tube or
    /// kettle hexr (Top, Bottom, Front, Back, Right, Left), 880+slot (Right, Left) or 860+slot (Top,
    /// Bottom) on a horizontal or vertical plate hexr, 1940+slot on the others (Top, Middle, Bottom).
    /// Front, Back, Right and Left take the face across or along the plan axis (Right along it, Front
    /// towards +Z unturned), turned with the item; Middle the angle 900+slot (degrees from the plan
    /// axis). Height above the bottom in the column beside the allocation: 2050+slot on a rectangular
    /// tank or a horizontal plate hexr, 2060+slot on a vertical plate hexr, 2020+slot on a vertical
    /// shell-and-tube hexr, 2010+slot on the others; radial offset 1820+slot and projection 1840+slot.
    /// In-line items (valves, fittings, pumps): slot order gives inlet end, outlet end, then branches.
    /// </summary>
    public static List<NozzleGeometry> BuildNozzles(DrawingItem item, List<DrawingItem> allItems)
    {
        var result = new List<NozzleGeometry>();
        var parts = BuildShapeBody(item);
        if (parts.Count == 0)
            return result;
        var body = parts[0];
        var bounds = body.Bounds;
        string code = Get(item, 1).ToLowerInvariant();
        float rot = F(item, 996, 0);
        var axis = PlanAxis(rot);
        bool inline = code.StartsWith("mvlv") || code.StartsWith("cvlv") || code.StartsWith("chek") || code.StartsWith("stra") ||
                      code.StartsWith("bran") || code.StartsWith("batl") || code.StartsWith("flow") || code.StartsWith("redu") ||
                      code.StartsWith("pump");
        bool usedStart = false, usedEnd = false;
        string sub = Get(item, 994).Trim();
        bool vertical = Get(item, 995).Trim().Equals("Vertical", StringComparison.OrdinalIgnoreCase);
        int allocAt = code.StartsWith("hexr") && sub.Equals("Plate", StringComparison.OrdinalIgnoreCase) ? (vertical ? 860 : 880)
            : code.StartsWith("hdru") || code.StartsWith("hets") || code.StartsWith("comp") ||
              (code.StartsWith("tank") && sub.Equals("Rectangular", StringComparison.OrdinalIgnoreCase)) ||
              (code.StartsWith("hexr") && (!vertical || sub.Equals("Kettle", StringComparison.OrdinalIgnoreCase))) ? 940 : 1940;
        int heightAt = allocAt == 880 || (allocAt == 940 && code.StartsWith("tank")) ? 2050 : allocAt == 860 ? 2060
            : allocAt == 1940 && code.StartsWith("hexr") ? 2020 : 2010;

        for (int slot = 3; slot <= 22 && slot < item.Data.Count; slot++)
        {
            string conn = item.Data[slot] ?? "";
            if (string.IsNullOrWhiteSpace(conn) || conn == "<empty>")
                continue;

            var pipe = ResolvePhysicalPipeFromConnection(allItems, conn);
            float bore = pipe?.Data != null && pipe.Data.Count > 122 && float.TryParse(pipe.Data[122], out float id) && id > 0
                ? id
                : MathF.Max(0.025f, (body.IsBox ? MathF.Min(body.Size.X, body.Size.Z) : body.Diameter) * 0.1f);
            float projection = MathF.Max(F(item, 1840 + slot, 0f), NozzleSizing.CalculateFlangeLength(bore) * 2f);

            DxVector3 basePt, dir;
            if (inline && !body.IsBox)
            {
                // Inlets ("i...") take the start end of the body and outlets ("o...") the far end;
                // a pump's discharge, and any further branch, leaves the middle crosswise.
                var along = SafeDir(body.P2 - body.P1);
                bool pump = code.StartsWith("pump");
                bool inlet = conn.StartsWith("i", StringComparison.OrdinalIgnoreCase);
                if (!usedStart && (inlet || (!pump && usedEnd)))
                {
                    basePt = body.P1; dir = -along; usedStart = true;
                }
                else if (!usedEnd && !pump)
                {
                    basePt = body.P2; dir = along; usedEnd = true;
                }
                else
                {
                    dir = MathF.Abs(along.Y) > 0.9f ? axis : (pump ? DxVector3.UnitY : DxVector3.Cross(DxVector3.UnitY, along));
                    basePt = (body.P1 + body.P2) * 0.5f + dir * (body.Diameter / 2f);
                }
            }
            else
            {
                string alloc = Get(item, allocAt + slot).Trim();
                int face = Array.FindIndex(SideFaces, f => f.Equals(alloc, StringComparison.OrdinalIgnoreCase));
                float ang = ((face >= 0 ? face * 90f : F(item, 900 + slot, 0f)) + rot) * MathF.PI / 180f;
                var radial = new DxVector3(MathF.Cos(ang), 0f, MathF.Sin(ang));
                float offset = F(item, 1820 + slot, 0f);
                var center = (bounds.Min + bounds.Max) * 0.5f;
                if (alloc.Equals("Top", StringComparison.OrdinalIgnoreCase))
                {
                    basePt = new DxVector3(center.X, bounds.Max.Y, center.Z) + radial * offset;
                    dir = DxVector3.UnitY;
                }
                else if (alloc.Equals("Bottom", StringComparison.OrdinalIgnoreCase))
                {
                    basePt = new DxVector3(center.X, bounds.Min.Y, center.Z) + radial * offset;
                    dir = -DxVector3.UnitY;
                }
                else
                {
                    float halfX = (bounds.Max.X - bounds.Min.X) / 2f, halfZ = (bounds.Max.Z - bounds.Min.Z) / 2f;
                    float reach = face >= 0 ? (body.IsBox ? (face % 2 == 0 ? body.Size.X : body.Size.Z) / 2f
                                                          : MathF.Max(body.Diameter / 2f, MathF.Abs(DxVector3.Dot(body.P2 - body.P1, radial)) / 2f))
                                : body.IsBox ? MathF.Min(halfX / MathF.Max(1e-3f, MathF.Abs(radial.X)), halfZ / MathF.Max(1e-3f, MathF.Abs(radial.Z)))
                                             : MathF.Min(halfX, halfZ);
                    float y = F(item, 2001, 0f) + F(item, heightAt + slot, (bounds.Max.Y - bounds.Min.Y) / 2f);
                    basePt = new DxVector3(center.X, y, center.Z) + radial * reach;
                    dir = radial;
                }
            }
            result.Add(new NozzleGeometry(slot, basePt, dir, basePt + dir * projection, bore));
        }
        return result;
    }

    /// <summary>Flange face elevation (model metres) of nozzle 1..20, as last written by the renderer.</summary>
    public static double? GetNozzleFlangeY(DrawingItem item, int nozzle)
    {
        if (item?.Data == null || nozzle < 1 || nozzle > 20 || item.Data.Count <= 2512 + nozzle)
            return null;
        if (!TryParseFlangeSlot(item.Data[2512 + nozzle], out var pos, out _) || !float.IsFinite(pos.Y))
            return null;
        return pos.Y;
    }

    public static DrawingItem ResolvePhysicalPipeFromConnection(List<DrawingItem> allItems, string connectorId)
        => allItems == null || string.IsNullOrWhiteSpace(connectorId)
            ? null
            : OffPageConnectionCore.ResolvePhysicalPipeFromConnection(allItems, connectorId);

    // ---------------------------------------------------------------- status
    /// <summary>Refreshes the collision status of every shape (Data[439] id, Data[440] its colour, Data[441] crash tags).</summary>
    public static void CheckAllShapeRenderingStatus(List<DrawingItem> allItems)
    {
        if (allItems == null) return;
        foreach (var item in allItems.Where(x => x?.Data != null && x.Data.Count > 2 &&
                                                 (x.Data[0] ?? "").StartsWith("SHP", StringComparison.OrdinalIgnoreCase)).ToList())
            CheckShapeRenderingStatus(item, allItems);
    }

    /// <summary>
    /// A shape collides when one of its boxes overlaps another item's box; the pipes on its own
    /// nozzles and the items they join are not counted.
    /// </summary>
    public static void CheckShapeRenderingStatus(DrawingItem item, List<DrawingItem> allItems)
    {
        if (item?.Data == null || item.Data.Count <= 2) return;
        string tag = item.Data[2] ?? "";
        if (!ShapeBoundsManager.TryGetCombinedAabb(tag, out _)) return;
        var excluded = new HashSet<string>(StringComparer.Ordinal) { tag };
        for (int slot = 3; slot <= 22 && slot < item.Data.Count; slot++)
        {
            var pipe = ResolvePhysicalPipeFromConnection(allItems, item.Data[slot]);
            if (pipe?.Data != null && pipe.Data.Count > 2 && !string.IsNullOrEmpty(pipe.Data[2]))
                excluded.Add(pipe.Data[2]);
        }
        // Waypoints of this shape's pipes are part of those pipes.
        var crash = ShapeBoundsManager.FindIntersectingTags(GetShapeBoxes(item), excluded)
            .Where(t => !IsWayPointOfPipes(allItems, t, excluded)).ToList();
        while (item.Data.Count <= 441) item.Data.Add("");
        item.Data[441] = SerializeCrashTags(crash);
        item.Data[439] = crash.Count > 0 ? ShapeCrashStatusId : "<empty>";
        item.Data[440] = item.Data[439] == "<empty>" ? "#FF808080" : Connector3DRenderer.GetPipeRenderingColor(item.Data[439]);
    }

    private static List<AabbBox> GetShapeBoxes(DrawingItem item)
        => BuildShapeBody(item).Select(p => p.Bounds).ToList();

    private static bool IsWayPointOfPipes(List<DrawingItem> allItems, string tag, HashSet<string> pipeTags)
    {
        var wp = allItems?.FirstOrDefault(x => x?.Data != null && x.Data.Count > 91 && x.Data[2] == tag &&
                                              Get(x, 1).StartsWith("wayp", StringComparison.OrdinalIgnoreCase));
        if (wp == null) return false;
        return allItems.Any(p => p?.Data != null && p.Data.Count > 2 && pipeTags.Contains(p.Data[2] ?? "") &&
                                 string.Equals(p.Data[0], wp.Data[91], StringComparison.OrdinalIgnoreCase));
    }

    // ---------------------------------------------------------------- materials
    /// <summary>
    /// Shape colour #FF808080, or in the 3D colour mode (settings Data[262]) "User Defined" the user
    /// colour Data[121], "Run Status" the run status colour Data[122], "Rendering Status" the colour
    /// of its 3D code Data[439]; with the transparency percent of Data[123].
    /// </summary>
    public static bool TryCreateShapeDisplayMaterial(DrawingItem item, out Material material, out bool isTransparent)
        => TryCreateDisplayMaterial(item, DisplayColor(item, AppSettings.GlobalProjectData.UserSetItem.Data[262], 121, 122, 439, -1, "#FF808080"), 123, out material, out isTransparent);

    /// <summary>
    /// The colour the 3D colour mode takes from the item: the user colour, the run status colour
    /// (from its errorlist.json entry), the colour of its first 3D code (field [3] of its
    /// errorlist3D.json entry), or, in any other mode and while there is no 3D code, the default colour
    /// (defaultColor if given, else the item's defaultIndex).
    /// </summary>
    internal static string DisplayColor(DrawingItem item, string mode, int userIndex, int runIndex, int codeIndex, int defaultIndex, string defaultColor = null)
    {
        string code = Get(item, codeIndex).Split(',')[0].Trim();
        return (mode ?? "").Trim().ToLowerInvariant() switch
        {
            "user defined" => Get(item, userIndex),
            "run status" => Get(item, runIndex),
            "rendering status" when code.Length > 0 && code != "<empty>" => Connector3DRenderer.GetPipeRenderingColor(code),
            _ => defaultColor ?? Get(item, defaultIndex)
        };
    }

    internal static bool TryCreateDisplayMaterial(DrawingItem item, string colorText, int transparencyIndex,
        out Material material, out bool isTransparent)
    {
        material = null;
        isTransparent = false;
        colorText = colorText.Trim();
        if (string.IsNullOrEmpty(colorText) || colorText == "<empty>")
            return false;
        System.Windows.Media.Color color;
        try { color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorText); }
        catch (FormatException) { return false; }

        double percent = double.TryParse(Get(item, transparencyIndex), NumberStyles.Float, CultureInfo.InvariantCulture, out var t)
            ? Math.Clamp(t, 0, 100) : 0;
        float alpha = color.A / 255f * (float)(1 - percent / 100.0);
        isTransparent = alpha < 0.999f;
        material = new PhongMaterial
        {
            DiffuseColor = new SharpDX.Color4(color.R / 255f, color.G / 255f, color.B / 255f, alpha),
            AmbientColor = new SharpDX.Color4(color.R / 510f, color.G / 510f, color.B / 510f, alpha)
        };
        return true;
    }

    /// <summary>
    /// A default model part other than the body (mesh tag "tag: Chassis", "tag: Tire", "tag: Hub")
    /// keeps its own material; everything else takes the item material.
    /// </summary>
    public static Material ResolveDefaultPartMaterial(DrawingItem item, MeshGeometryModel3D mesh, Material material)
    {
        string meshTag = mesh?.Tag as string ?? "";
        string itemTag = Get(item, 2);
        if (mesh?.Material != null && meshTag.StartsWith(itemTag + ": ", StringComparison.Ordinal) &&
            Enum.TryParse(meshTag[(itemTag.Length + 2)..].Trim(), true, out DefaultColorPart part) &&
            part != DefaultColorPart.Body)
            return mesh.Material;
        return material;
    }

    // ---------------------------------------------------------------- labels, ground, grid, obstacles
    public static void RemoveLabelsByTag(Canvas canvas, string tag)
    {
        if (canvas == null) return;
        foreach (var el in canvas.Children.OfType<FrameworkElement>().Where(e => e.Tag as string == tag).ToList())
            canvas.Children.Remove(el);
    }

    /// <summary>
    /// Puts the name of the pipe on each nozzle at its flange on the overlay (tag "l" + item tag),
    /// placed by the current camera.
    /// </summary>
    public static void AddFlangeStreamLabels(Viewport3DX view, Canvas canvas, DrawingItem item)
    {
        if (view == null || canvas == null || item?.Data == null || item.Data.Count <= 2) return;
        string labelTag = "l" + item.Data[2];
        RemoveLabelsByTag(canvas, labelTag);
        float w = (float)view.ActualWidth, h = (float)view.ActualHeight;
        for (int slot = 3; slot <= 22 && slot < item.Data.Count; slot++)
        {
            string conn = item.Data[slot] ?? "";
            if (string.IsNullOrWhiteSpace(conn) || conn == "<empty>" || item.Data.Count <= 2510 + slot ||
                !TryParseFlangeSlot(item.Data[2510 + slot], out var pos, out _))
                continue;
            string text = conn.Trim();
            if (text.Length > 1 && (text[0] == 'i' || text[0] == 'o' || text[0] == 'I' || text[0] == 'O'))
                text = text.Substring(1).Trim();
            var label = new TextBlock { Text = text, Tag = labelTag, FontSize = 11, IsHitTestVisible = false };
            if (w > 1f && h > 1f && view.Camera != null)
            {
                var screen = new SharpDX.Viewport(0, 0, (int)w, (int)h).Project(pos,
                    view.Camera.CreateProjectionMatrix(w / h), view.Camera.CreateViewMatrix(), SharpDX.Matrix.Identity);
                Canvas.SetLeft(label, screen.X);
                Canvas.SetTop(label, screen.Y);
                label.Visibility = screen.Z is >= 0f and <= 1f ? Visibility.Visible : Visibility.Collapsed;
            }
            else
                label.Visibility = Visibility.Collapsed;
            canvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Adds the paved ground (tag "Ground"): the plot of the settings (width Data[601] along X,
    /// length Data[602] along Z, in metres, from the origin), grown to hold the given items, open
    /// where a pit among them lies. An existing ground is kept unless forceShow, which builds it again.
    /// </summary>
    public static void AddGroundPaved(Viewport3DX view, List<DrawingItem> items = null, bool forceShow = false)
    {
        if (view == null) return;
        var existing = view.Items.Where(x => x.Tag as string == GroundTag).ToList();
        if (existing.Count > 0 && !forceShow) return;
        foreach (var e in existing) view.Items.Remove(e);

        var plot = GetGroundRect(items);
        var mb = new MeshBuilder();
        float thickness = 0.02f;
        foreach (var (minX, minZ, maxX, maxZ) in GetGroundCells(plot, items))
            mb.AddBox(new DxVector3((minX + maxX) / 2f, -thickness / 2f, (minZ + maxZ) / 2f),
                DxVector3.UnitX, DxVector3.UnitY, maxX - minX, thickness, maxZ - minZ);
        view.Items.Add(new MeshGeometryModel3D
        {
            Geometry = mb.ToMeshGeometry3D(),
            Material = new PhongMaterial { DiffuseColor = new SharpDX.Color4(0.75f, 0.75f, 0.72f, 1f) },
            Tag = GroundTag
        });
    }

    /// <summary>
    /// The paved cells of the plot: the plot cut along the plan bounds of the pits among the items,
    /// leaving out the cells a pit covers.
    /// </summary>
    public static List<(float MinX, float MinZ, float MaxX, float MaxZ)> GetGroundCells(
        (float MinX, float MinZ, float MaxX, float MaxZ) plot, List<DrawingItem> items)
    {
        var pits = (items ?? []).Where(it => it?.Data != null && it.Data.Count > 2001 &&
                                             Get(it, 1).StartsWith("pits", StringComparison.OrdinalIgnoreCase))
            .Select(it => Combine(BuildShapeBody(it).Select(p => p.Bounds))).ToList();
        var xs = new SortedSet<float> { plot.MinX, plot.MaxX };
        var zs = new SortedSet<float> { plot.MinZ, plot.MaxZ };
        foreach (var b in pits)
        {
            xs.Add(Math.Clamp(b.Min.X, plot.MinX, plot.MaxX)); xs.Add(Math.Clamp(b.Max.X, plot.MinX, plot.MaxX));
            zs.Add(Math.Clamp(b.Min.Z, plot.MinZ, plot.MaxZ)); zs.Add(Math.Clamp(b.Max.Z, plot.MinZ, plot.MaxZ));
        }
        var xl = xs.ToList();
        var zl = zs.ToList();
        var cells = new List<(float, float, float, float)>();
        for (int i = 0; i + 1 < xl.Count; i++)
            for (int j = 0; j + 1 < zl.Count; j++)
            {
                float cx = (xl[i] + xl[i + 1]) / 2f, cz = (zl[j] + zl[j + 1]) / 2f;
                if (!pits.Any(b => cx > b.Min.X && cx < b.Max.X && cz > b.Min.Z && cz < b.Max.Z))
                    cells.Add((xl[i], zl[j], xl[i + 1], zl[j + 1]));
            }
        return cells;
    }

    /// <summary>Plot rectangle (X, Z) of the ground: settings 601 x 602 (metres), grown by the items' positions with a 1 m margin.</summary>
    public static (float MinX, float MinZ, float MaxX, float MaxZ) GetGroundRect(List<DrawingItem> items)
    {
        var set = AppSettings.GlobalProjectData.UserSetItem;
        float width = set != null ? F(set, 601, 0f) : 0f, length = set != null ? F(set, 602, 0f) : 0f;
        float minX = 0f, minZ = 0f, maxX = MathF.Max(width, 1f), maxZ = MathF.Max(length, 1f);
        foreach (var it in items ?? [])
        {
            if (it?.Data == null || it.Data.Count <= 2001) continue;
            if (!float.TryParse(it.Data[1997], out float x) || !float.TryParse(it.Data[1998], out float z)) continue;
            minX = MathF.Min(minX, x - 1f); maxX = MathF.Max(maxX, x + 1f);
            minZ = MathF.Min(minZ, z - 1f); maxZ = MathF.Max(maxZ, z + 1f);
        }
        return (minX, minZ, maxX, maxZ);
    }

    /// <summary>
    /// Lines of a 3D lattice from (x, y, z) over width (X) x height (Y) x depth (Z) every size,
    /// tagged with tag; at most 100 divisions per axis.
    /// </summary>
    public static void RenderFull3DGrid(Viewport3DX view, float x, float z, float y, float width, float height,
        float depth, float size, string tag)
    {
        if (view == null || size <= 0f || width <= 0f || depth <= 0f) return;
        RemoveFull3DGrid(view, tag);
        var xs = GridValues(x, width, size);
        var ys = GridValues(y, MathF.Max(0f, height), size);
        var zs = GridValues(z, depth, size);
        var lb = new LineBuilder();
        foreach (var yy in ys)
        {
            foreach (var zz in zs) lb.AddLine(new DxVector3(xs[0], yy, zz), new DxVector3(xs[^1], yy, zz));
            foreach (var xx in xs) lb.AddLine(new DxVector3(xx, yy, zs[0]), new DxVector3(xx, yy, zs[^1]));
        }
        if (ys.Count > 1)
            foreach (var xx in xs)
                foreach (var zz in zs)
                    lb.AddLine(new DxVector3(xx, ys[0], zz), new DxVector3(xx, ys[^1], zz));
        view.Items.Add(new LineGeometryModel3D
        {
            Geometry = lb.ToLineGeometry3D(),
            Color = System.Windows.Media.Colors.LightGray,
            Thickness = 0.5,
            Tag = tag,
            IsHitTestVisible = false
        });
    }

    /// <summary>Grid line values from start over span every size; the step grows so that at most 100 divisions result.</summary>
    public static List<float> GridValues(float start, float span, float size)
    {
        float step = MathF.Max(size, span / 100f);
        var values = new List<float>();
        int count = step > 0f ? (int)MathF.Floor(span / step + 1e-4f) : 0;
        for (int i = 0; i <= count; i++) values.Add(start + i * step);
        if (values.Count == 0) values.Add(start);
        return values;
    }

    public static void RemoveFull3DGrid(Viewport3DX view, string tag)
    {
        if (view == null) return;
        foreach (var e in view.Items.Where(x => x.Tag as string == tag).ToList())
            view.Items.Remove(e);
    }

    /// <summary>Wireframe of every registered obstacle box (tag "AABB_OBSTACLE").</summary>
    public static void RenderAabbObstacles(Viewport3DX view)
    {
        if (view == null) return;
        ClearAabbObstacles(view);
        var lb = new LineBuilder();
        foreach (var b in ObstacleManager.GetAabbsExcept(""))
        {
            var c = new DxVector3[8];
            for (int i = 0; i < 8; i++)
                c[i] = new DxVector3((i & 1) == 0 ? b.Min.X : b.Max.X, (i & 2) == 0 ? b.Min.Y : b.Max.Y, (i & 4) == 0 ? b.Min.Z : b.Max.Z);
            foreach (var (i, j) in new[] { (0, 1), (2, 3), (4, 5), (6, 7), (0, 2), (1, 3), (4, 6), (5, 7), (0, 4), (1, 5), (2, 6), (3, 7) })
                lb.AddLine(c[i], c[j]);
        }
        view.Items.Add(new LineGeometryModel3D
        {
            Geometry = lb.ToLineGeometry3D(),
            Color = System.Windows.Media.Colors.OrangeRed,
            Thickness = 1.0,
            Tag = AabbObstacleTag,
            IsHitTestVisible = false
        });
    }

    public static void ClearAabbObstacles(Viewport3DX view) => RemoveFull3DGrid(view, AabbObstacleTag);

    // ---------------------------------------------------------------- helpers
    private static DxVector3 PlanAxis(float rotationDeg)
    {
        float ra = rotationDeg * MathF.PI / 180f;
        return new DxVector3(MathF.Cos(ra), 0f, MathF.Sin(ra));
    }

    private static DxVector3 SafeDir(DxVector3 v)
    {
        float len = v.Length();
        return len > 1e-9f ? v / len : DxVector3.UnitX;
    }

    private static string Get(DrawingItem item, int index)
        => item?.Data != null && index >= 0 && index < item.Data.Count ? item.Data[index] ?? "" : "";

    private static float F(DrawingItem item, int index, float fallback)
        => float.TryParse(Get(item, index), out float v) && float.IsFinite(v) ? v : fallback;
}
