using System;
using System.Collections.Generic;
using System.Linq;
using DxVector3 = SharpDX.Vector3;

namespace OBLELIX.Helpers;

public static partial class Shape3DRenderer
{
    /// <summary>Axis-aligned box of an obstacle in the 3D model, in model metres.</summary>
    public sealed class AabbBox(DxVector3 min, DxVector3 max)
    {
        public DxVector3 Min { get; } = min;
        public DxVector3 Max { get; } = max;
    }

    /// <summary>Boxes keyed by the tag of the shape or pipe that owns them (the store behind both managers).</summary>
    internal sealed class TagBoxes
    {
        public readonly object Gate = new();
        public readonly Dictionary<string, List<AabbBox>> BoxesByTag = new(StringComparer.Ordinal);

        /// <summary>Drops the tag's previous boxes and registers these in their place.</summary>
        public void Replace(string tag, IEnumerable<AabbBox> boxes)
        {
            if (string.IsNullOrWhiteSpace(tag))
                return;
            lock (Gate)
            {
                var list = (boxes ?? []).Where(b => b != null).ToList();
                if (list.Count == 0)
                    BoxesByTag.Remove(tag);
                else
                    BoxesByTag[tag] = list;
            }
        }

        public void Remove(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
                return;
            lock (Gate)
                BoxesByTag.Remove(tag);
        }

        /// <summary>Moves the boxes of a renamed item to its new tag.</summary>
        public void Rename(string oldTag, string newTag)
        {
            if (string.IsNullOrWhiteSpace(oldTag) || string.IsNullOrWhiteSpace(newTag) || oldTag == newTag)
                return;
            lock (Gate)
            {
                if (BoxesByTag.Remove(oldTag, out var boxes))
                    BoxesByTag[newTag] = boxes;
            }
        }

        public void Clear()
        {
            lock (Gate)
                BoxesByTag.Clear();
        }
    }

    /// <summary>
    /// Boxes of the 3D obstacles keyed by the tag of the shape or pipe that owns them, and the
    /// routing grid (cell count per axis and cell size) the pipe router works on.
    /// </summary>
    public static class ObstacleManager
    {
        private static readonly TagBoxes Store = new();
        private static object Gate => Store.Gate;
        private static Dictionary<string, List<AabbBox>> BoxesByTag => Store.BoxesByTag;

        public static (int X, int Y) GridSize { get; private set; }
        public static float CellSize { get; private set; } = 0.25f;

        /// <summary>Sets the routing grid; the registered boxes stay.</summary>
        public static void Configure(int gridSizeX, int gridSizeY, float cellSize)
        {
            lock (Gate)
            {
                GridSize = (Math.Max(0, gridSizeX), Math.Max(0, gridSizeY));
                if (cellSize > 0)
                    CellSize = cellSize;
            }
        }

        /// <summary>Every box except those of the given tag (the item being routed itself).</summary>
        public static List<AabbBox> GetAabbsExcept(string tag)
        {
            lock (Gate)
                return BoxesByTag.Where(p => !string.Equals(p.Key, tag, StringComparison.Ordinal))
                    .SelectMany(p => p.Value).ToList();
        }

        /// <summary>Drops the tag's previous boxes and registers these in their place.</summary>
        public static void ReplaceAabbTag(string tag, IEnumerable<AabbBox> boxes) => Store.Replace(tag, boxes);

        public static void RemoveTag(string tag) => Store.Remove(tag);

        /// <summary>Moves the boxes of a renamed item to its new tag.</summary>
        public static void RenameTag(string oldTag, string newTag) => Store.Rename(oldTag, newTag);

        /// <summary>Forgets every box, e.g. when another project is opened; the grid size stays.</summary>
        public static void InvalidateAll() => Store.Clear();
    }
}
