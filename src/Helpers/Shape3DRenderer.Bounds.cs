using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using DxVector3 = SharpDX.Vector3;

namespace OBLELIX.Helpers;

public static partial class Shape3DRenderer
{
    /// <summary>
    /// Selection and label bounds of every drawn shape, pipe and waypoint, keyed by item tag. Unlike
    /// ObstacleManager these boxes are never handed to the router; they answer "what does this tag
    /// occupy" for labels, zoom and the collision report.
    /// </summary>
    public static class ShapeBoundsManager
    {
        private static readonly TagBoxes Store = new();
        private static object Gate => Store.Gate;
        private static Dictionary<string, List<AabbBox>> BoxesByTag => Store.BoxesByTag;

        public static void ReplaceAabbTag(string tag, IEnumerable<AabbBox> boxes) => Store.Replace(tag, boxes);

        public static void RemoveTag(string tag) => Store.Remove(tag);

        public static void RenameTag(string oldTag, string newTag) => Store.Rename(oldTag, newTag);

        public static void InvalidateAll() => Store.Clear();

        /// <summary>The one box that holds every box of the tag; false when the tag has none.</summary>
        public static bool TryGetCombinedAabb(string tag, out AabbBox combined)
        {
            combined = null;
            List<AabbBox> boxes;
            lock (Gate)
            {
                if (string.IsNullOrWhiteSpace(tag) || !BoxesByTag.TryGetValue(tag, out var found) || found.Count == 0)
                    return false;
                boxes = found.ToList();
            }
            combined = Combine(boxes);
            return true;
        }

        /// <summary>Tags (other than the excluded ones) owning a box that overlaps any of the given boxes.</summary>
        public static List<string> FindIntersectingTags(IEnumerable<AabbBox> boxes, ICollection<string> excludedTags)
        {
            var probe = (boxes ?? []).Where(b => b != null).ToList();
            var result = new List<string>();
            lock (Gate)
            {
                foreach (var pair in BoxesByTag)
                {
                    if (excludedTags != null && excludedTags.Contains(pair.Key))
                        continue;
                    if (pair.Value.Any(b => probe.Any(p => Intersects(p, b))))
                        result.Add(pair.Key);
                }
            }
            return result.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>Flange dimensions derived from the pipe bore (model metres).</summary>
    public static class NozzleSizing
    {
        /// <summary>Flange length along the pipe axis: 60 % of the bore, at least 5 cm.</summary>
        public static float CalculateFlangeLength(float innerDiameter)
            => MathF.Max(0.05f, innerDiameter * 0.6f);

        /// <summary>Flange outer diameter: twice the bore, at least 10 cm.</summary>
        public static float CalculateFlangeDiameter(float innerDiameter)
            => MathF.Max(0.1f, innerDiameter * 2f);
    }

    /// <summary>One waypoint spool of a pipe as saved in Data[522]: its two flanges (side 0 in, side 1 out).</summary>
    public sealed class WayPointSpool522Dto
    {
        public int wpNo { get; set; }
        public string wpTag { get; set; } = "";
        public List<WayPointFlange522Dto> flanges { get; set; } = new();
    }

    public sealed class WayPointFlange522Dto
    {
        public int side { get; set; }
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
        public float dx { get; set; }
        public float dy { get; set; }
        public float dz { get; set; }
    }

    public static bool Intersects(AabbBox a, AabbBox b)
        => a.Min.X < b.Max.X && a.Max.X > b.Min.X &&
           a.Min.Y < b.Max.Y && a.Max.Y > b.Min.Y &&
           a.Min.Z < b.Max.Z && a.Max.Z > b.Min.Z;

    public static AabbBox Combine(IEnumerable<AabbBox> boxes)
    {
        var list = boxes.ToList();
        var min = new DxVector3(list.Min(b => b.Min.X), list.Min(b => b.Min.Y), list.Min(b => b.Min.Z));
        var max = new DxVector3(list.Max(b => b.Max.X), list.Max(b => b.Max.Y), list.Max(b => b.Max.Z));
        return new AabbBox(min, max);
    }

    /// <summary>Box of a cylinder of the given diameter from p1 to p2 (end caps included).</summary>
    public static AabbBox CylinderAabb(DxVector3 p1, DxVector3 p2, float diameter)
    {
        var axis = p2 - p1;
        float len = axis.Length();
        var a = len > 1e-9f ? axis / len : DxVector3.UnitY;
        float r = diameter * 0.5f;
        var ext = new DxVector3(
            r * MathF.Sqrt(MathF.Max(0f, 1f - a.X * a.X)),
            r * MathF.Sqrt(MathF.Max(0f, 1f - a.Y * a.Y)),
            r * MathF.Sqrt(MathF.Max(0f, 1f - a.Z * a.Z)));
        return new AabbBox(DxVector3.Min(p1, p2) - ext, DxVector3.Max(p1, p2) + ext);
    }

    /// <summary>Box of a block of size (sx, sy, sz) around center, turned by rotationDeg about +Y.</summary>
    public static AabbBox RotatedBoxAabb(DxVector3 center, float sx, float sy, float sz, float rotationDeg)
    {
        float ra = rotationDeg * MathF.PI / 180f;
        float c = MathF.Abs(MathF.Cos(ra)), s = MathF.Abs(MathF.Sin(ra));
        var half = new DxVector3((sx * c + sz * s) * 0.5f, sy * 0.5f, (sx * s + sz * c) * 0.5f);
        return new AabbBox(center - half, center + half);
    }

    /// <summary>
    /// Flange slot text "x,y,z,dx,dy,dz" (invariant culture, model metres): the flange face and the
    /// outward direction of the nozzle.
    /// </summary>
    public static string FormatFlangePosition(DxVector3 pos, DxVector3 dir)
        => string.Join(",", new[] { pos.X, pos.Y, pos.Z, dir.X, dir.Y, dir.Z }
            .Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

    /// <summary>Reads a flange slot written by FormatFlangePosition; false when blank or malformed.</summary>
    public static bool TryParseFlangeSlot(string text, out DxVector3 pos, out DxVector3 dir)
    {
        pos = dir = DxVector3.Zero;
        if (string.IsNullOrWhiteSpace(text) || text == "<empty>")
            return false;
        var parts = text.Split(',');
        if (parts.Length < 3)
            return false;
        var v = new float[6];
        for (int i = 0; i < Math.Min(6, parts.Length); i++)
        {
            if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                return false;
        }
        pos = new DxVector3(v[0], v[1], v[2]);
        dir = new DxVector3(v[3], v[4], v[5]);
        return true;
    }

    /// <summary>Crash tags as the windows read them back from Data[441]/Data[535]: a JSON list, or "&lt;empty&gt;".</summary>
    internal static string SerializeCrashTags(List<string> tags)
        => tags == null || tags.Count == 0 ? "<empty>" : JsonSerializer.Serialize(tags);
}
