/*
 * Lets the user drop a way point onto a connector pipe in the 3D view, and drives selection
 * highlighting there. A right click on a qualifying pipe reads the pipe's route polyline from its
 * data slots, which may be JSON or pipe-delimited text. The click is projected onto the nearest
 * route segment, and a way point item is created at that spot with its position and heading
 * written into its data. Every way point of that pipe is then renumbered in route order.
 * Highlighting swaps the materials of tagged meshes in view1 for a shared highlight material, and
 * ClearSelectionHighlight restores the originals saved in _originalMaterials and
 * _originalTransparentStates. A local axis display or move gizmo follows only a single selection.
 */
using HelixToolkit.Wpf.SharpDX;
using Markdig;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using OBLELIX.Helpers;
using OBLELIX.Models;
using SharpDX;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Transactions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Point = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;

namespace OBLELIX;

public partial class Win3DRender : Window
{
    /// <summary>
    /// Entry point for the way point context action. It quietly does nothing for items that are not
    /// CON connectors of the prli or prnn family, and shows a warning box for each failure after
    /// that. The route, the projected point and the existing way point order must all be computed
    /// before the new item is created, so a failed projection leaves AllItems untouched.
    /// </summary>
    private void AddWayPointOnPipeByRightClick(DrawingItem? pipe, Vector3? rightClickWorldPoint)
    {
        if (pipe?.Data == null)
            return;

        // Missing or null leading slots become empty strings, so the prefix and family checks
        // below fail instead of throwing.
        string prefix = pipe.Data.Count > 0 ? (pipe.Data[0] ?? "") : "";
        string family = pipe.Data.Count > 1 ? (pipe.Data[1] ?? "") : "";
        string pipeNameSource = pipe.Data.Count > 2 ? (pipe.Data[2] ?? "") : "";

        if (!prefix.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
            return;

        if (!family.StartsWith("prli", StringComparison.OrdinalIgnoreCase)
            && !family.StartsWith("prnn", StringComparison.OrdinalIgnoreCase))
            return;

        if (rightClickWorldPoint == null)
        {
            MessageBox.Show(
                "Could not find the clicked 3D position.",
                "Add Way Point",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // If no usable route is stored, one connector refresh is run to rebuild the pipe's data,
        // and the read is tried again. Only a second failure is reported to the user.
        if (!TryGetPipeRoutePoints(pipe, out var routePoints) || routePoints.Count < 2)
        {
            RefreshConnector3D(AllItems, pipe, refreshConnectedShapes: false);

            if (!TryGetPipeRoutePoints(pipe, out routePoints) || routePoints.Count < 2)
            {
                MessageBox.Show(
                    "Pipe route data is not available. Please reroute this pipe first.",
                    "Add Way Point",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
        }

        // The projection yields three values: the snapped point on the pipe, its distance along
        // the route (used for ordering), and the unit direction of the hit segment (used for the
        // heading).
        if (!TryProjectPointToRoute(
            rightClickWorldPoint.Value,
            routePoints,
            out Vector3 wayPointWorldPoint,
            out double insertDistanceFromStart,
            out Vector3 pipeDirection))
        {
            MessageBox.Show(
                "Could not project the clicked position onto the pipe route.",
                "Add Way Point",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        string pipeName = pipeNameSource;

        var existingWayPoints = GetWayPointItemsOfPipeOrderedByRoute(pipe, routePoints);

        // The insert position equals the number of existing way points at or before the click
        // distance along the route. For example, with way points at distances 3 and 8 and a click
        // at 5, insertIndex is 1. Way points whose distance cannot be read are never counted.
        int insertIndex = 0;
        foreach (var wp in existingWayPoints)
        {
            if (TryGetWayPointRouteDistance(wp, routePoints, out double wpDistance) &&
                wpDistance <= insertDistanceFromStart)
            {
                insertIndex++;
            }
        }

        var wayPoint = DrawingItem.CreateNew3D(
            "wayp01",
            null,
            new Point(0, 0),
            AllItems);

        // The data list is grown to slot 2001 first, so every fixed index written below (3, 91,
        // 997–2001) exists.
        EnsureItemDataIndex3D(wayPoint, 2001, "<empty>");

        // Slot 91 links the way point to its pipe through the pipe's slot 0 value.
        // IsWayPointItemOfPipe matches on this value.
        wayPoint.Data[91] = pipe.Data[0];
        wayPoint.Data[3] = @"i" + pipeName;

        SetWayPointPositionAndDirection(wayPoint, wayPointWorldPoint, pipeDirection);

        AllItems.Add(wayPoint);
        RegisterNew3DItemToCurrentFilter(wayPoint);

        // The new item takes its route-ordered place in the list before the renumbering loop runs.
        existingWayPoints.Insert(insertIndex, wayPoint);

        // Slot 92 is rewritten as 1..n in list order. In the example above, the new way point
        // becomes 2 and the one at distance 8 moves from 2 to 3.
        for (int i = 0; i < existingWayPoints.Count; i++)
        {
            EnsureItemDataIndex3D(existingWayPoints[i], 92, "<empty>");
            existingWayPoints[i].Data[92] = (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        // The connector is refreshed only after the new item is in AllItems and its numbering is
        // final. The grids, palette and dirty flag are updated after that.
        RefreshConnector3D(AllItems, pipe, refreshConnectedShapes: false);

        RefreshOpenItemWindow(pipe);
        PipeWorkbookView.Active?.PipeworkRefreshByItem(pipe.Data[0]);
        RefreshSelectedGridByItem(pipe.Data[0]);
        RefreshLeftPalette();
        WinHelper.MarkDirty($"Add Way Point ({pipeName})");
        view1.InvalidateRender();
    }

    /// <summary>
    /// Pads Data with defaultValue until index is valid, and replaces a null at index with the
    /// default. Existing non-null values are left as they are.
    /// </summary>
    private static void EnsureItemDataIndex3D(DrawingItem item, int index, string defaultValue = "<empty>")
    {
        while (item.Data.Count <= index)
            item.Data.Add(defaultValue);

        item.Data[index] = item.Data[index] ?? defaultValue;
    }

    /// <summary>
    /// Writes each coordinate twice: scaled by the unit factor into slots 997/998/1001, and raw
    /// into 1997/1998/2001. The horizontal axes X and Z use the length factor; the vertical Y uses
    /// the elevation factor.
    /// </summary>
    private void SetWayPointPositionAndDirection(DrawingItem wp, Vector3 worldPoint, Vector3 routeDirection)
    {
        EnsureItemDataIndex3D(wp, 2001, "<empty>");

        // X/Z/Y Coordinates are stored in internal coordinate, where Y is vertical.
        // Displayed coordinates use user-selected length/elevation unit.
        double lengthFactor = GetSafeUnitFactor("Length");
        double elevationFactor = GetSafeUnitFactor("Elevation");

        wp.Data[997] = FormatNumber(worldPoint.X * lengthFactor);
        wp.Data[998] = FormatNumber(worldPoint.Z * lengthFactor);
        wp.Data[1001] = FormatNumber(worldPoint.Y * elevationFactor);

        wp.Data[1997] = FormatNumber(worldPoint.X);
        wp.Data[1998] = FormatNumber(worldPoint.Z);
        wp.Data[2001] = FormatNumber(worldPoint.Y);

        // A near-zero direction falls back to +X, so Normalize never divides by zero.
        Vector3 normalized = routeDirection;
        if (normalized.LengthSquared() < 1e-6f)
            normalized = new Vector3(1f, 0f, 0f);

        normalized.Normalize();

        double ax = Math.Abs(normalized.X);
        double ay = Math.Abs(normalized.Y);
        double az = Math.Abs(normalized.Z);

        // The direction counts as vertical only when |Y| strictly exceeds both horizontal
        // components. A tie such as (1,1,0) is treated as horizontal, with angle 0.
        if (ay > Math.Max(ax, az))
        {
            wp.Data[995] = "Vertical";
            wp.Data[996] = "0";
            wp.Data[993] = normalized.Y < 0 ? "Flipped" : "Normal";
            return;
        }

        // The heading in the X–Z plane is mapped to [0, 360). For example, (0,0,1) gives 90, and
        // (0,0,-1) gives -90, which becomes 270.
        double angle = Math.Atan2(normalized.Z, normalized.X) * 180.0 / Math.PI;
        if (angle < 0)
            angle += 360.0;

        wp.Data[995] = "Horizontal";
        wp.Data[996] = FormatNumber(angle);
        wp.Data[993] = "Normal";
    }

    /// <summary>
    /// A factor within 1e-9 of zero is replaced by 1.0. This keeps the division in
    /// TryGetWayPointWorldPosition finite.
    /// </summary>
    private double GetSafeUnitFactor(string unitKind)
    {
        double factor = UnitSettingWindow.GetA(unitKind);
        return Math.Abs(factor) < 1e-9 ? 1.0 : factor;
    }

    private static string FormatNumber(double value)
    {
        // Up to four decimals with no trailing zeros, using an invariant dot. For example, 1.23456
        // gives "1.2346" and 2.0 gives "2".
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    private bool TryGetPipeRoutePoints(DrawingItem pipe, out List<Vector3> points)
    {
        points = new List<Vector3>();

        if (pipe?.Data == null)
            return false;

        // Slot 521 (the route in metres, as clicked points and way points are) is tried before
        // slot 1001; 511 holds it in display units. Each slot is read first as JSON and then as
        // pipe text. The first result with at least two points wins.
        int[] candidateIndexes =
        {
            521,
            1001
        };

        foreach (int idx in candidateIndexes)
        {
            // Slots that are beyond the list, blank, or "<empty>" are skipped. A slot that fails
            // both parsers also falls through to the next candidate.
            if (pipe.Data.Count <= idx)
                continue;

            string raw = pipe.Data[idx]?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>")
                continue;

            if (TryParseRouteJson(raw, out points) && points.Count >= 2)
                return true;

            if (TryParseRoutePipeText(raw, out points) && points.Count >= 2)
                return true;
        }

        // On total failure the out list is returned empty, not partly filled.
        points.Clear();
        return false;
    }

    /// <summary>
    /// Accepts a JSON array whose entries are either {x,y,z} objects or arrays of at least three
    /// numbers. Entries that do not match are dropped silently. Any parse exception makes the
    /// method return false with an empty list.
    /// </summary>
    private static bool TryParseRouteJson(string raw, out List<Vector3> points)
    {
        points = new List<Vector3>();

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Array)
                return false;

            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object)
                {
                    if (TryReadJsonDouble(item, "x", out double x) &&
                        TryReadJsonDouble(item, "y", out double y) &&
                        TryReadJsonDouble(item, "z", out double z))
                    {
                        points.Add(new Vector3((float)x, (float)y, (float)z));
                    }

                    continue;
                }

                if (item.ValueKind == JsonValueKind.Array && item.GetArrayLength() >= 3)
                {
                    // Only the first three elements are read; any further elements are ignored.
                    var arr = item.EnumerateArray().ToArray();

                    if (TryReadJsonElementDouble(arr[0], out double x) &&
                        TryReadJsonElementDouble(arr[1], out double y) &&
                        TryReadJsonElementDouble(arr[2], out double z))
                    {
                        points.Add(new Vector3((float)x, (float)y, (float)z));
                    }
                }
            }

            return points.Count >= 2;
        }
        catch
        {
            points.Clear();
            return false;
        }
    }

    private static bool TryReadJsonDouble(JsonElement obj, string propertyName, out double value)
    {
        value = 0;

        if (!obj.TryGetProperty(propertyName, out var el))
            return false;

        return TryReadJsonElementDouble(el, out value);
    }

    /// <summary>
    /// Numbers may appear as JSON numbers or as numeric strings. Any other kind yields false with
    /// value 0.
    /// </summary>
    private static bool TryReadJsonElementDouble(JsonElement el, out double value)
    {
        value = 0;

        if (el.ValueKind == JsonValueKind.Number)
            return el.TryGetDouble(out value);

        if (el.ValueKind == JsonValueKind.String)
            return TryParseDoubleInvariant(el.GetString(), out value);

        return false;
    }

    private static bool TryParseRoutePipeText(string raw, out List<Vector3> points)
    {
        points = new List<Vector3>();

        // Format:
        // "x1,y1,z1|x2,y2,z2|..."
        string[] pieces = raw.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (string piece in pieces)
        {
            // Both comma and semicolon separate coordinates within a point. A point with fewer
            // than three parts is skipped, not treated as an error.
            string[] parts = piece.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            if (parts.Length < 3)
                continue;

            if (TryParseDoubleInvariant(parts[0], out double x) &&
                TryParseDoubleInvariant(parts[1], out double y) &&
                TryParseDoubleInvariant(parts[2], out double z))
            {
                points.Add(new Vector3((float)x, (float)y, (float)z));
            }
        }

        return points.Count >= 2;
    }

    private static bool TryParseDoubleInvariant(string? raw, out double value)
    {
        value = 0;

        if (string.IsNullOrWhiteSpace(raw))
            return false;

        // Invariant culture is tried first, so "1.5" always parses. The current culture is only a
        // fallback, for text such as "1,5" under a comma-decimal locale.
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Finds the closest point over all segments by clamping each projection to its segment. For
    /// example, with segment (0,0,0)–(10,0,0) and point (4,3,0): t = 0.4, the projection is
    /// (4,0,0), the squared distance is 9, and the distance from start is the accumulated earlier
    /// length plus 4.
    /// </summary>
    private bool TryProjectPointToRoute(
        Vector3 point,
        IReadOnlyList<Vector3> routePoints,
        out Vector3 projectedPoint,
        out double distanceFromStart,
        out Vector3 segmentDirection)
    {
        projectedPoint = Vector3.Zero;
        distanceFromStart = 0.0;
        segmentDirection = Vector3.UnitX;

        if (routePoints == null || routePoints.Count < 2)
            return false;

        double bestDistanceSquared = double.MaxValue;
        double accumulated = 0.0;
        bool found = false;

        for (int i = 0; i < routePoints.Count - 1; i++)
        {
            Vector3 a = routePoints[i];
            Vector3 b = routePoints[i + 1];
            Vector3 ab = b - a;

            double lengthSquared = ab.LengthSquared();
            // Zero-length segments are skipped for the projection. They add nothing to the
            // accumulated length, so the distances of later segments stay correct.
            if (lengthSquared < 1e-10)
                continue;

            double segmentLength = Math.Sqrt(lengthSquared);
            double t = Vector3.Dot(point - a, ab) / lengthSquared;

            t = Math.Max(0.0, Math.Min(1.0, t));

            Vector3 projected = a + ab * (float)t;
            double distanceSquared = (point - projected).LengthSquared();

            // The strict less-than means that on a tie the earlier segment wins. A point at a
            // shared vertex therefore reports the first segment's direction.
            if (distanceSquared < bestDistanceSquared)
            {
                bestDistanceSquared = distanceSquared;
                projectedPoint = projected;
                distanceFromStart = accumulated + segmentLength * t;
                segmentDirection = ab;

                if (segmentDirection.LengthSquared() > 1e-6f)
                    segmentDirection.Normalize();

                found = true;
            }

            accumulated += segmentLength;
        }

        return found;
    }

    /// <summary>
    /// Every AllItems way point linked to this pipe is sorted by distance along the route. Then the
    /// current slot 92 number breaks ties, and then slot 2. Items with no readable position sort
    /// last, because they get double.MaxValue.
    /// </summary>
    private List<DrawingItem> GetWayPointItemsOfPipeOrderedByRoute(DrawingItem pipe, IReadOnlyList<Vector3> routePoints)
    {
        string pipeId = pipe.Data.Count > 0 ? (pipe.Data[0] ?? "") : "";

        var existing = AllItems
            .Where(x => IsWayPointItemOfPipe(x, pipeId))
            .Select(wp =>
            {
                double distance = double.MaxValue;

                bool gotDistance = TryGetWayPointRouteDistance(wp, routePoints, out distance);

                int no = ReadWayPointNo3D(wp);

                return new
                {
                    Item = wp,
                    Distance = gotDistance ? distance : double.MaxValue,
                    No = no
                };
            })
            .OrderBy(x => x.Distance)
            .ThenBy(x => x.No)
            .ThenBy(x => x.Item.Data.Count > 2 ? x.Item.Data[2] : "")
            .Select(x => x.Item)
            .ToList();

        return existing;
    }

    /// <summary>
    /// A way point belongs to the pipe when slot 0 starts with 3DA, slot 1 starts with wayp, and
    /// slot 91 equals the pipe id, ignoring case. The item also needs at least 93 data slots.
    /// </summary>
    private static bool IsWayPointItemOfPipe(DrawingItem? item, string pipeId)
    {
        return item?.Data != null
            && item.Data.Count > 92
            && item.Data[0].StartsWith("3DA", StringComparison.OrdinalIgnoreCase)
            && item.Data[1].StartsWith("wayp", StringComparison.OrdinalIgnoreCase)
            && string.Equals(item.Data[91], pipeId, StringComparison.OrdinalIgnoreCase);
    }

    private bool TryGetWayPointRouteDistance(DrawingItem wp, IReadOnlyList<Vector3> routePoints, out double distance)
    {
        distance = 0.0;

        if (!TryGetWayPointWorldPosition(wp, out Vector3 worldPoint))
            return false;

        return TryProjectPointToRoute(worldPoint, routePoints, out _, out distance, out _);
    }

    /// <summary>
    /// The raw coordinates in 1997/2001/1998 are preferred. The display-unit slots are divided back
    /// by the current factors only if the raw ones are missing or unparsable.
    /// </summary>
    private bool TryGetWayPointWorldPosition(DrawingItem wp, out Vector3 point)
    {
        point = Vector3.Zero;

        if (wp?.Data == null)
            return false;

        // Prefer saved internal coordinates first.
        if (TryReadDataDouble(wp, 1997, out double x) &&
            TryReadDataDouble(wp, 2001, out double y) &&
            TryReadDataDouble(wp, 1998, out double z))
        {
            point = new Vector3((float)x, (float)y, (float)z);
            return true;
        }

        // Fallback: convert displayed unit values back to internal coordinate.
        double lengthFactor = GetSafeUnitFactor("Length");
        double elevationFactor = GetSafeUnitFactor("Elevation");

        if (TryReadDataDouble(wp, 997, out x) &&
            TryReadDataDouble(wp, 1001, out y) &&
            TryReadDataDouble(wp, 998, out z))
        {
            point = new Vector3(
                (float)(x / lengthFactor),
                (float)(y / elevationFactor),
                (float)(z / lengthFactor));

            return true;
        }

        return false;
    }

    private static bool TryReadDataDouble(DrawingItem item, int index, out double value)
    {
        value = 0;

        if (item?.Data == null || item.Data.Count <= index)
            return false;

        string raw = item.Data[index]?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>")
            return false;

        return TryParseDoubleInvariant(raw, out value);
    }

    /// <summary>
    /// A missing or non-integer slot 92 gives int.MaxValue, so unnumbered way points sort after
    /// numbered ones at equal distance.
    /// </summary>
    private static int ReadWayPointNo3D(DrawingItem item)
    {
        if (item?.Data == null || item.Data.Count <= 92)
            return int.MaxValue;

        return int.TryParse(item.Data[92], NumberStyles.Integer, CultureInfo.InvariantCulture, out int no)
            ? no
            : int.MaxValue;
    }

    /// <summary>
    /// Puts back each saved material and transparency flag, then empties both dictionaries. The
    /// axis display and move gizmo are removed as well, so after this call nothing in the view
    /// shows as selected.
    /// </summary>
    private void ClearSelectionHighlight()
    {
        foreach (var kv in _originalMaterials)
        {
            kv.Key.Material = kv.Value;
            if (_originalTransparentStates.TryGetValue(kv.Key, out bool wasTransparent))
                kv.Key.IsTransparent = wasTransparent;
        }

        _originalMaterials.Clear();
        _originalTransparentStates.Clear();

        ClearLocalCoordinateSystem();
        ClearMoveGizmo();
    }

    /// <summary>
    /// Meshes are matched by an exact, case-sensitive comparison of Tag text against tag. The data
    /// item is found case-insensitively by slot 2. Clearing first means the dictionaries hold only
    /// true originals, never the highlight material.
    /// </summary>
    private void HighlightSelectedTag(string? tag)
    {
        ClearSelectionHighlight();
        if (string.IsNullOrWhiteSpace(tag))
            return;

        var selectedModels = view1.Items
            .OfType<MeshGeometryModel3D>()
            .Where(m => (m.Tag?.ToString() ?? "") == tag)
            .ToList();

        foreach (var model in selectedModels)
        {
            // Only the first value seen is saved, so a model already in the dictionary keeps its
            // real original material.
            if (!_originalMaterials.ContainsKey(model))
                _originalMaterials[model] = model.Material;

            if (!_originalTransparentStates.ContainsKey(model))
                _originalTransparentStates[model] = model.IsTransparent;

            model.Material = _highlightMaterial;
            model.IsTransparent = true;
        }

        var selectedItem = AllItems?.FirstOrDefault(x =>
            x?.Data != null &&
            x.Data.Count > 2 &&
            string.Equals(x.Data[2], tag, StringComparison.OrdinalIgnoreCase));

        // In move mode, the gizmo replaces the axis display, and only for shape items. Otherwise
        // the axis display is shown for the found item, which may be null.
        if (IsMoveModeActive)
        {
            ClearLocalCoordinateSystem();

            if (selectedItem != null && IsShapeItem(selectedItem))
                ShowMoveGizmoForItem(selectedItem);
        }
        else
        {
            ShowLocalCoordinateSystemForItem(selectedItem);
        }

        view1.InvalidateRender();
    }

    /// <summary>
    /// Multi-tag variant, with case-insensitive tag matching and blank tags ignored. The axis
    /// display or gizmo is shown only when exactly one distinct tag remains.
    /// </summary>
    private void HighlightSelectedTags(IEnumerable<string> tags)
    {
        ClearSelectionHighlight();

        var tagSet = new HashSet<string>(
            tags.Where(x => !string.IsNullOrWhiteSpace(x)),
            StringComparer.OrdinalIgnoreCase);

        if (tagSet.Count == 0)
            return;

        var selectedModels = view1.Items
            .OfType<MeshGeometryModel3D>()
            .Where(m =>
            {
                string tag = m.Tag?.ToString() ?? "";
                return tagSet.Contains(tag);
            })
            .ToList();

        foreach (var model in selectedModels)
        {
            if (!_originalMaterials.ContainsKey(model))
                _originalMaterials[model] = model.Material;

            if (!_originalTransparentStates.ContainsKey(model))
                _originalTransparentStates[model] = model.IsTransparent;

            model.Material = _highlightMaterial;
            model.IsTransparent = true;
        }

        if (tagSet.Count == 1)
        {
            string oneTag = tagSet.First();

            var selectedItem = AllItems?.FirstOrDefault(x =>
                x?.Data != null &&
                x.Data.Count > 2 &&
                string.Equals(x.Data[2], oneTag, StringComparison.OrdinalIgnoreCase));

            if (IsMoveModeActive)
            {
                ClearLocalCoordinateSystem();

                if (selectedItem != null && IsShapeItem(selectedItem))
                    ShowMoveGizmoForItem(selectedItem);
            }
            else
            {
                ShowLocalCoordinateSystemForItem(selectedItem);
            }
        }

        view1.InvalidateRender();
    }

    /// <summary>
    /// Rebuilds the highlight from _selectedItem's slot 2. When there is no usable tag, it resets
    /// _selected3DTag to empty and clears instead.
    /// </summary>
    private void RestoreSelectionHighlightFromSelectedItem()
    {
        if (_selectedItem == null || _selectedItem.Data == null || _selectedItem.Data.Count <= 2)
        {
            _selected3DTag = "";
            ClearSelectionHighlight();
            return;
        }

        string tag = _selectedItem.Data[2] ?? "";
        if (string.IsNullOrWhiteSpace(tag))
        {
            _selected3DTag = "";
            ClearSelectionHighlight();
            return;
        }

        _selected3DTag = tag;
        HighlightSelectedTag(tag);
    }
    private void ClearLocalCoordinateSystem()
    {
        if (view1 == null)
            return;

        // The tracked axis models and labels are removed from the view. Both lists are emptied
        // afterwards.
        foreach (var model in _localCoordinateModels.ToList())
            view1.Items.Remove(model);

        foreach (var text in _localCoordinateTextModels.ToList())
            view1.Items.Remove(text);

        // Fallback: also remove any stale 3D label models by tag.
        string suffix = LocalCoordinateTagSuffix;

        // The snapshot via ToList is needed because view1.Items is modified while its own query is
        // being enumerated. Any billboard label whose tag ends with the suffix is removed, even if
        // it was not tracked.
        foreach (var staleText in view1.Items.OfType<BillboardTextModel3D>()
                     .Where(t =>
                     {
                         string s = t.Tag?.ToString() ?? "";
                         return s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
                     })
                     .ToList())
        {
            view1.Items.Remove(staleText);
        }

        _localCoordinateModels.Clear();
        _localCoordinateTextModels.Clear();
        view1.InvalidateRender();
    }

    /// <summary>
    /// Removes only the axis models and labels whose tag is exactly tag plus the suffix, from both
    /// the view and the tracking lists. Unlike ClearLocalCoordinateSystem, it does not scan
    /// view1.Items for untracked labels or trigger a render.
    /// </summary>
    private void RemoveLocalCoordinateSystemByTag(string? tag)
    {
        if (view1 == null || string.IsNullOrWhiteSpace(tag))
            return;

        string axisTag = tag + LocalCoordinateTagSuffix;

        foreach (var model in _localCoordinateModels
                     .Where(m => string.Equals(m.Tag?.ToString(), axisTag, StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            view1.Items.Remove(model);
            _localCoordinateModels.Remove(model);
        }

        foreach (var text in _localCoordinateTextModels
                     .Where(t => string.Equals(t.Tag?.ToString(), axisTag, StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            view1.Items.Remove(text);
            _localCoordinateTextModels.Remove(text);
        }
    }
}
