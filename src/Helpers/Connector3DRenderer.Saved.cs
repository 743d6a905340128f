using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Models;
using SharpDX;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// Saved route of a pipe: reading and writing its data slots, drawing it and registering its
    /// boxes without routing it again, and its render status.
    /// </summary>
    public static partial class Connector3DRenderer
    {
        #region Public entry points
        /// <summary>
        /// Flange slot text of a shape (Data[2510+slot], "x,y,z,dx,dy,dz") as its face position;
        /// null when blank or malformed.
        /// </summary>
        public static Vector3? ParseFlangePosition(string text)
            => Shape3DRenderer.TryParseFlangeSlot(text, out Vector3 pos, out _) ? pos : null;

        /// <summary>
        /// Pipe colour Data[424] (its run status colour, also in the 3D colour mode "Run Status"), or
        /// the user colour Data[422] in "User Defined", the colour of its 3D code Data[533] in
        /// "Rendering Status" while it has one; with the transparency percent of Data[501].
        /// </summary>
        public static bool TryCreatePipeDisplayMaterial(DrawingItem item, out Material material, out bool isTransparent)
            => Shape3DRenderer.TryCreateDisplayMaterial(item, Shape3DRenderer.DisplayColor(item, AppSettings.GlobalProjectData.UserSetItem.Data[262], 422, 424, 533, 424),
                501, out material, out isTransparent);

        /// <summary>
        /// Draws the pipe from its saved path (Data[521]) with its elbows, end flanges and
        /// waypoint spools, and registers its boxes. Without a usable saved path the route is
        /// solved again when regenerateRouteIfNeeded, else false. A pipe with a crash status is
        /// drawn in the status colour unless ignoreCrash.
        /// </summary>
        public static bool RenderPipeFromSavedPathOnly(
            Viewport3DX viewport,
            List<DrawingItem> allItems,
            DrawingItem pipe,
            bool regenerateRouteIfNeeded,
            bool ignoreCrash)
        {
            if (pipe?.Data == null || pipe.Data.Count <= 2)
                return false;

            if (!TryGetSavedPipePath(pipe, out List<Vector3> path) || path.Count < 2)
            {
                if (!regenerateRouteIfNeeded || !RecalculatePipeRoute(allItems, pipe) ||
                    !TryGetSavedPipePath(pipe, out path) || path.Count < 2)
                    return false;
            }
            else
            {
                RegisterPipeObstacleFromSavedPathOnly(allItems, pipe, false);
            }

            if (viewport == null)
                return true;

            string tag = pipe.Data[2] ?? "";
            GetPipeSize(pipe, out float inner, out float thickness, out float outer);
            foreach (var old in viewport.Items.Where(x => x.Tag as string == tag).ToList())
                viewport.Items.Remove(old);

            var mb = new MeshBuilder();
            AddPipeBody(mb, path, outer);
            if (TryReadRouteMeta(pipe, out SavedRouteMeta meta))
            {
                float flangeLen = Shape3DRenderer.NozzleSizing.CalculateFlangeLength(inner);
                float flangeDia = Shape3DRenderer.NozzleSizing.CalculateFlangeDiameter(inner);
                foreach (var (pos, dir) in new[] { (meta.StartPoint, meta.StartDir), (meta.EndPoint, meta.EndDir) })
                {
                    if (pos == null || dir == null) continue;
                    Vector3 d = SafeNorm(dir.ToVector3());
                    if (d.LengthSquared() > 1e-12f)
                        mb.AddCylinder(pos.ToVector3(), pos.ToVector3() + d * flangeLen, flangeDia, 32);
                }
            }

            viewport.Items.Add(new MeshGeometryModel3D
            {
                Geometry = mb.ToMeshGeometry3D(),
                Material = CreatePipeMaterial(pipe, ignoreCrash, out bool transparent),
                IsTransparent = transparent,
                Tag = tag
            });

            RenderWayPointSpoolsFrom522(viewport, pipe, true, null);
            return true;
        }

        /// <summary>
        /// Registers the obstacle and selection boxes of the saved path as they were when it was
        /// solved; with refreshCrashStatus its collision status is worked out again. False
        /// without a saved path.
        /// </summary>
        public static bool RegisterPipeObstacleFromSavedPathOnly(List<DrawingItem> allItems, DrawingItem pipe, bool refreshCrashStatus)
        {
            if (pipe?.Data == null || pipe.Data.Count <= 2 || !TryGetSavedPipePath(pipe, out List<Vector3> path) || path.Count < 2)
                return false;

            GetPipeSize(pipe, out float inner, out float thickness, out float outer);
            TryReadRouteMeta(pipe, out SavedRouteMeta meta);
            Vector3 startPos = meta?.StartPoint?.ToVector3() ?? path[0];
            Vector3 endPos = meta?.EndPoint?.ToVector3() ?? path[path.Count - 1];
            Vector3 startDir = meta?.StartDir?.ToVector3() ?? Vector3.Zero;
            Vector3 endDir = meta?.EndDir?.ToVector3() ?? Vector3.Zero;

            var boxes = BuildPipeAabbsLikeFinal(path, startPos, startDir, endPos, endDir, inner, outer, thickness, true);
            string tag = pipe.Data[2] ?? "";
            Shape3DRenderer.ObstacleManager.ReplaceAabbTag(tag, boxes);
            Shape3DRenderer.ShapeBoundsManager.ReplaceAabbTag(tag, boxes);
            RegisterWayPointSpoolBounds(pipe, outer);

            if (refreshCrashStatus)
                RefreshConnectorRenderingStatusOnly(pipe);
            return true;
        }

        /// <summary>
        /// Draws the waypoint spools saved in Data[522] (each tagged with its waypoint tag), or only
        /// the one of onlyWpTag; with visible false only their bounds are registered.
        /// </summary>
        public static void RenderWayPointSpoolsFrom522(Viewport3DX viewport, DrawingItem pipe, bool visible, string onlyWpTag)
        {
            if (pipe?.Data == null)
                return;
            GetPipeSize(pipe, out float inner, out _, out float outer);
            RegisterWayPointSpoolBounds(pipe, outer);
            if (viewport == null || !visible)
                return;

            Material material = CreatePipeMaterial(pipe, true, out bool transparent);
            float flangeLen = Shape3DRenderer.NozzleSizing.CalculateFlangeLength(inner);
            float flangeDia = Shape3DRenderer.NozzleSizing.CalculateFlangeDiameter(inner);
            foreach (var spool in ReadWayPointSpools522(pipe))
            {
                if (!string.IsNullOrEmpty(onlyWpTag) && !string.Equals(spool.wpTag, onlyWpTag, StringComparison.Ordinal))
                    continue;
                if (!TryGetSpoolEnds(spool, out Vector3 p0, out Vector3 d0, out Vector3 p1, out Vector3 d1))
                    continue;
                foreach (var old in viewport.Items.Where(x => x.Tag as string == spool.wpTag).ToList())
                    viewport.Items.Remove(old);

                var mb = new MeshBuilder();
                mb.AddCylinder(p0, p1, outer, 32);
                mb.AddCylinder(p0, p0 - d0 * flangeLen, flangeDia, 32);
                mb.AddCylinder(p1, p1 - d1 * flangeLen, flangeDia, 32);
                viewport.Items.Add(new MeshGeometryModel3D
                {
                    Geometry = mb.ToMeshGeometry3D(),
                    Material = material,
                    IsTransparent = transparent,
                    Tag = spool.wpTag
                });
            }
        }

        /// <summary>Works the pipe's collision tags and status out again from the boxes registered now.</summary>
        public static void RefreshConnectorRenderingStatusOnly(DrawingItem pipe)
        {
            if (pipe?.Data == null || pipe.Data.Count <= 2)
                return;
            string tag = pipe.Data[2] ?? "";
            if (!TryGetSavedPipePath(pipe, out List<Vector3> path) || path.Count < 2 ||
                !Shape3DRenderer.ShapeBoundsManager.TryGetCombinedAabb(tag, out _))
            {
                CheckConnectorRenderingStatus(pipe, false);
                return;
            }

            GetPipeSize(pipe, out float inner, out float thickness, out float outer);
            TryReadRouteMeta(pipe, out SavedRouteMeta meta);
            var boxes = BuildPipeAabbsLikeFinal(path,
                meta?.StartPoint?.ToVector3() ?? path[0], meta?.StartDir?.ToVector3() ?? Vector3.Zero,
                meta?.EndPoint?.ToVector3() ?? path[^1], meta?.EndDir?.ToVector3() ?? Vector3.Zero,
                inner, outer, thickness, true);
            string startTag = pipe.Data.Count > 381 ? pipe.Data[381] : "";
            string endTag = pipe.Data.Count > 382 ? pipe.Data[382] : "";
            var crash = GetFinalPipeAabbCrashTags(tag, startTag, endTag, boxes);
            SavePipeAabbCrashItems(pipe, crash);
            CheckConnectorRenderingStatus(pipe, crash.Count > 0);
        }

        /// <summary>Refreshes the status of every pipe run (CON items of kind prli/prnn).</summary>
        public static void CheckAllConnectorRenderingStatus(List<DrawingItem> allItems)
        {
            if (allItems == null)
                return;
            foreach (var pipe in allItems.Where(IsPipeRunItem).ToList())
                RefreshConnectorRenderingStatusOnly(pipe);
        }
        #endregion

        #region Saved slots
        private static bool IsPipeRunItem(DrawingItem item)
            => item?.Data != null && item.Data.Count > 2 &&
               (item.Data[0] ?? "").StartsWith("CON", StringComparison.OrdinalIgnoreCase) &&
               ((item.Data[1] ?? "").StartsWith("prli", StringComparison.OrdinalIgnoreCase) ||
                (item.Data[1] ?? "").StartsWith("prnn", StringComparison.OrdinalIgnoreCase));

        private static void GetPipeSize(DrawingItem pipe, out float inner, out float thickness, out float outer)
        {
            inner = pipe.Data.Count > 122 && float.TryParse(pipe.Data[122], out float id) ? id : PipeInsideDiameterDefault;
            thickness = pipe.Data.Count > 361 && float.TryParse(pipe.Data[361], out float th) ? th : PipeThicknedDefault;
            outer = inner + thickness * 2f;
        }

        /// <summary>The saved centreline (Data[521], model metres); false when blank, "&lt;empty&gt;", "[]" or malformed.</summary>
        private static bool TryGetSavedPipePath(DrawingItem pipe, out List<Vector3> path)
        {
            path = new List<Vector3>();
            if (pipe?.Data == null || pipe.Data.Count <= Index521_SavedPipePathPoint)
                return false;
            string json = pipe.Data[Index521_SavedPipePathPoint];
            if (string.IsNullOrWhiteSpace(json) || json == "<empty>")
                return false;
            try
            {
                var pts = JsonSerializer.Deserialize<List<SavedPipePoint>>(json);
                if (pts == null)
                    return false;
                path = pts.Where(p => p != null).Select(p => new Vector3(p.X, p.Y, p.Z)).ToList();
                return path.Count >= 2;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static bool TryReadRouteMeta(DrawingItem pipe, out SavedRouteMeta meta)
        {
            meta = null;
            if (pipe?.Data == null || pipe.Data.Count <= Index519_StartEndPointForPipe)
                return false;
            string json = pipe.Data[Index519_StartEndPointForPipe];
            if (string.IsNullOrWhiteSpace(json) || json == "<empty>")
                return false;
            try
            {
                meta = JsonSerializer.Deserialize<SavedRouteMeta>(json);
                return meta?.StartPoint != null && meta.EndPoint != null;
            }
            catch (JsonException)
            {
                meta = null;
                return false;
            }
        }

        /// <summary>
        /// Flange faces and outward directions at both ends of the pipe: the start on the item
        /// tagged Data[381], the end on Data[382], read from the nozzle slot each joins. A shape
        /// whose flange slot is still blank is laid out first.
        /// </summary>
        private static bool TryGetPipeFlangeInfo(
            List<DrawingItem> allItems, DrawingItem pipe,
            out Vector3 startPos, out Vector3 startDir, out Vector3 endPos, out Vector3 endDir)
        {
            startPos = endPos = startDir = endDir = Vector3.Zero;
            if (allItems == null || pipe?.Data == null || pipe.Data.Count <= 382)
                return false;
            return TryGetEndFlange(allItems, pipe, pipe.Data[381], out startPos, out startDir) &&
                   TryGetEndFlange(allItems, pipe, pipe.Data[382], out endPos, out endDir);
        }

        private static bool TryGetEndFlange(List<DrawingItem> allItems, DrawingItem pipe, string shapeTag, out Vector3 pos, out Vector3 dir)
        {
            pos = dir = Vector3.Zero;
            if (string.IsNullOrWhiteSpace(shapeTag) || shapeTag == "<empty>")
                return false;
            DrawingItem shape = allItems.FirstOrDefault(x => x?.Data != null && x.Data.Count > 2 &&
                                                             (x.Data[0] ?? "").StartsWith("SHP", StringComparison.OrdinalIgnoreCase) &&
                                                             string.Equals(x.Data[2], shapeTag, StringComparison.Ordinal));
            if (shape == null)
                return false;
            int slot = OffPageConnectionCore.FindConnectedSlotForPhysicalPipe(shape, allItems, pipe);
            if (slot < 3)
                return false;
            string text = shape.Data.Count > 2510 + slot ? shape.Data[2510 + slot] : "";
            if (!Shape3DRenderer.TryParseFlangeSlot(text, out pos, out dir))
            {
                Shape3DRenderer.LayoutShape(shape, allItems, out _, out _);
                text = shape.Data.Count > 2510 + slot ? shape.Data[2510 + slot] : "";
                if (!Shape3DRenderer.TryParseFlangeSlot(text, out pos, out dir))
                    return false;
            }
            dir = SafeNorm(dir);
            return true;
        }

        private static void SavePipeSegments513(DrawingItem pipe, List<SavedPipeSegment> segments)
        {
            while (pipe.Data.Count <= Index513_SavedPipeSegment) pipe.Data.Add("");
            pipe.Data[Index513_SavedPipeSegment] = JsonSerializer.Serialize(segments ?? new List<SavedPipeSegment>());
        }

        private static void SavePipeWayPointSpools522(DrawingItem pipe, List<Shape3DRenderer.WayPointSpool522Dto> spools)
        {
            while (pipe.Data.Count <= Index522_WayPointSpools) pipe.Data.Add("");
            pipe.Data[Index522_WayPointSpools] = JsonSerializer.Serialize(spools ?? new List<Shape3DRenderer.WayPointSpool522Dto>());
            GetPipeSize(pipe, out _, out _, out float outer);
            RegisterWayPointSpoolBounds(pipe, outer);
        }

        private static List<Shape3DRenderer.WayPointSpool522Dto> ReadWayPointSpools522(DrawingItem pipe)
        {
            string json = pipe?.Data != null && pipe.Data.Count > Index522_WayPointSpools ? pipe.Data[Index522_WayPointSpools] : "";
            if (string.IsNullOrWhiteSpace(json) || json == "<empty>")
                return new List<Shape3DRenderer.WayPointSpool522Dto>();
            try
            {
                return JsonSerializer.Deserialize<List<Shape3DRenderer.WayPointSpool522Dto>>(json)?.Where(s => s != null).ToList()
                       ?? new List<Shape3DRenderer.WayPointSpool522Dto>();
            }
            catch (JsonException)
            {
                return new List<Shape3DRenderer.WayPointSpool522Dto>();
            }
        }

        private static bool TryGetSpoolEnds(Shape3DRenderer.WayPointSpool522Dto spool, out Vector3 p0, out Vector3 d0, out Vector3 p1, out Vector3 d1)
        {
            p0 = d0 = p1 = d1 = Vector3.Zero;
            var f0 = spool?.flanges?.FirstOrDefault(f => f.side == 0);
            var f1 = spool?.flanges?.FirstOrDefault(f => f.side == 1);
            if (f0 == null || f1 == null)
                return false;
            p0 = new Vector3(f0.x, f0.y, f0.z);
            d0 = SafeNorm(new Vector3(f0.dx, f0.dy, f0.dz));
            p1 = new Vector3(f1.x, f1.y, f1.z);
            d1 = SafeNorm(new Vector3(f1.dx, f1.dy, f1.dz));
            return true;
        }

        /// <summary>Waypoint tags of each pipe tag, so a pipe is not reported colliding with its own spools.</summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string[]> WayPointTagsByPipe = new(StringComparer.Ordinal);

        private static void RegisterWayPointSpoolBounds(DrawingItem pipe, float outerDiameter)
        {
            var spools = ReadWayPointSpools522(pipe);
            string pipeTag = pipe.Data.Count > 2 ? pipe.Data[2] ?? "" : "";
            if (!string.IsNullOrWhiteSpace(pipeTag))
                WayPointTagsByPipe[pipeTag] = spools.Select(s => s.wpTag).Where(t => !string.IsNullOrWhiteSpace(t)).ToArray();
            foreach (var spool in spools)
            {
                if (string.IsNullOrWhiteSpace(spool.wpTag) || !TryGetSpoolEnds(spool, out Vector3 p0, out _, out Vector3 p1, out _))
                    continue;
                var boxes = new List<Shape3DRenderer.AabbBox>();
                CollectPipeSegmentAabb(boxes, p0, p1, outerDiameter);
                Shape3DRenderer.ShapeBoundsManager.ReplaceAabbTag(spool.wpTag, boxes);
            }
        }

        /// <summary>
        /// One spool per waypoint, in waypoint order: a straight of two flange lengths plus one
        /// outer diameter, centred on the waypoint, along its plan axis (rotation about +Y) when
        /// Horizontal (degrees from +X toward +Z) or along +Y when Vertical, reversed by flip
        /// "Flipped": the flow direction the 3D view stores for the waypoint. The route reaches side
        /// 1 and leaves from side 0; each flange direction points out of the spool.
        /// </summary>
        private static List<Shape3DRenderer.WayPointSpool522Dto> BuildPipeWayPointSpools522(
            List<PipeWayPointDto> wayPoints, float innerDiameter, float thickness)
        {
            var result = new List<Shape3DRenderer.WayPointSpool522Dto>();
            if (wayPoints == null)
                return result;
            float outer = innerDiameter + thickness * 2f;
            float half = Shape3DRenderer.NozzleSizing.CalculateFlangeLength(innerDiameter) + outer * 0.5f;
            int no = 0;
            foreach (var wp in wayPoints)
            {
                no++;
                Vector3 axis;
                if (string.Equals((wp.orientation ?? "").Trim(), "Vertical", StringComparison.OrdinalIgnoreCase))
                    axis = Vector3.UnitY;
                else
                {
                    float ra = wp.rotation * MathF.PI / 180f;
                    axis = new Vector3(MathF.Cos(ra), 0f, MathF.Sin(ra));
                }
                if (string.Equals((wp.flip ?? "").Trim(), "Flipped", StringComparison.OrdinalIgnoreCase))
                    axis = -axis;

                var center = new Vector3(wp.x, wp.y, wp.z);
                Vector3 inlet = center - axis * half, outlet = center + axis * half;
                result.Add(new Shape3DRenderer.WayPointSpool522Dto
                {
                    wpNo = no,
                    wpTag = wp.wpTag ?? "",
                    flanges = new List<Shape3DRenderer.WayPointFlange522Dto>
                    {
                        new() { side = 0, x = outlet.X, y = outlet.Y, z = outlet.Z, dx = axis.X, dy = axis.Y, dz = axis.Z },
                        new() { side = 1, x = inlet.X, y = inlet.Y, z = inlet.Z, dx = -axis.X, dy = -axis.Y, dz = -axis.Z }
                    }
                });
            }
            return result;
        }
        #endregion

        #region Status
        /// <summary>
        /// Tags of the other items whose boxes the pipe's boxes overlap. The pipe itself and the
        /// items at its two ends (which its flanges touch) are left out, as are the waypoints of
        /// the pipe.
        /// </summary>
        private static List<string> GetFinalPipeAabbCrashTags(
            string tag, string startStubTag, string endStubTag, List<Shape3DRenderer.AabbBox> pipeBoxes)
        {
            var excluded = new HashSet<string>(StringComparer.Ordinal);
            foreach (string t in new[] { tag, startStubTag, endStubTag })
            {
                if (!string.IsNullOrWhiteSpace(t)) excluded.Add(t);
            }
            if (!string.IsNullOrWhiteSpace(tag) && WayPointTagsByPipe.TryGetValue(tag, out string[] wpTags))
                excluded.UnionWith(wpTags);
            return Shape3DRenderer.ShapeBoundsManager.FindIntersectingTags(pipeBoxes, excluded);
        }

        private static void SavePipeAabbCrashItems(DrawingItem pipe, List<string> crashTags)
        {
            while (pipe.Data.Count <= Index535_SavedPipePathPoint) pipe.Data.Add("");
            pipe.Data[Index535_SavedPipePathPoint] = Shape3DRenderer.SerializeCrashTags(crashTags);
        }

        /// <summary>
        /// Render status of the pipe in Data[533]: no saved route gives the fail id, a collision or
        /// a leg drawn through obstacles ("...crash" kind) the crash id, else "&lt;empty&gt;"; its
        /// colour (field [3] of the code's errorlist3D.json entry) in Data[534], which the flowsheet's
        /// Rendering Status rule paints.
        /// </summary>
        private static void CheckConnectorRenderingStatus(DrawingItem pipe, bool hasAabbCrash)
        {
            if (pipe?.Data == null)
                return;
            while (pipe.Data.Count <= Index534_RenderingStatusColor) pipe.Data.Add("");

            bool routed = TryGetSavedPipePath(pipe, out _);
            bool crashKind = false;
            string segJson = pipe.Data.Count > Index513_SavedPipeSegment ? pipe.Data[Index513_SavedPipeSegment] : "";
            if (!string.IsNullOrWhiteSpace(segJson) && segJson != "<empty>")
            {
                try
                {
                    crashKind = JsonSerializer.Deserialize<List<SavedPipeSegment>>(segJson)?
                        .Any(s => (s?.Kind ?? "").Trim().EndsWith("crash", StringComparison.OrdinalIgnoreCase)) == true;
                }
                catch (JsonException)
                {
                }
            }

            pipe.Data[Index533_RenderingStatus] = !routed ? PipeRouteFailStatusId
                : hasAabbCrash || crashKind ? PipeCrashStatusId
                : "<empty>";
            pipe.Data[Index534_RenderingStatusColor] = pipe.Data[Index533_RenderingStatus] == "<empty>"
                ? "<empty>" : GetPipeRenderingColor(pipe.Data[Index533_RenderingStatus]);
        }

        private static Material CreatePipeMaterial(DrawingItem pipe, bool ignoreCrash, out bool transparent)
        {
            string status = pipe.Data.Count > Index533_RenderingStatus ? (pipe.Data[Index533_RenderingStatus] ?? "").Trim() : "";
            if (!ignoreCrash && status.Length > 0 && status != "<empty>")
            {
                transparent = false;
                var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(GetPipeRenderingColor(status.Split(',')[0]));
                return new PhongMaterial { DiffuseColor = new Color4(c.R / 255f, c.G / 255f, c.B / 255f, 1f) };
            }
            if (TryCreatePipeDisplayMaterial(pipe, out Material material, out transparent))
                return material;
            transparent = false;
            return new PhongMaterial { DiffuseColor = new Color4(0.45f, 0.45f, 0.45f, 1f) };
        }
        #endregion

        #region Mesh
        /// <summary>Straights between the bend tangent points and an arc of short cylinders at each bend.</summary>
        private static void AddPipeBody(MeshBuilder mb, List<Vector3> path, float outerDiameter)
        {
            float radius = outerDiameter * ElbowRadiusFactor;
            Vector3 cursor = path[0];
            for (int i = 1; i < path.Count; i++)
            {
                Vector3 corner = path[i];
                if (i == path.Count - 1)
                {
                    mb.AddCylinder(cursor, corner, outerDiameter, 24);
                    break;
                }
                Vector3 a = SafeNorm(corner - path[i - 1]), b = SafeNorm(path[i + 1] - corner);
                float dot = Math.Clamp(Vector3.Dot(a, b), -1f, 1f);
                float angle = MathF.Acos(dot);
                float t = TangentLen(radius, angle);
                float room = MathF.Min((corner - path[i - 1]).Length(), (path[i + 1] - corner).Length()) * 0.5f;
                if (angle < 1e-3f || dot <= -0.9999f || t > room)
                {
                    mb.AddCylinder(cursor, corner, outerDiameter, 24);
                    cursor = corner;
                    continue;
                }
                mb.AddCylinder(cursor, corner - a * t, outerDiameter, 24);
                var arc = CreateElbowArc(corner, a, b, radius, outerDiameter * 0.5f, 0f);
                for (int k = 1; k < arc.Count; k++)
                    mb.AddCylinder(arc[k - 1], arc[k], outerDiameter, 24);
                cursor = corner + b * t;
            }
        }
        #endregion
    }
}
