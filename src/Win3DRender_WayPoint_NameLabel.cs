/*
 * Places 2D text name labels over the 3D view and keeps them on their items, and handles
 * rerendering and deleting shapes, accessories, connectors and groups from this window. A world
 * anchor point is worked out for each item kind: the route midpoint for connectors, just above the
 * bounds for way points and shapes. Labels are TextBlocks on OverlayCanvas, held in _nameLabels3D
 * and keyed by the item tag. While at least one label exists, a CompositionTarget.Rendering
 * handler projects every anchor to screen pixels each frame. Refresh and delete paths update the
 * model, visuals, collision status, labels and selection state, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Shapes;
using OxyPlot;
using OBLELIX.Models;
using OBLELIX.Helpers;
using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.Wpf.SharpDX.Model.Scene;
using Colors = System.Windows.Media.Colors;
using Color = System.Windows.Media.Color;
using Colours = System.Drawing.Color;
using Button = System.Windows.Controls.Button;
using Size = System.Windows.Size;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using FontWeights = System.Windows.FontWeights;
using PixelFormats = System.Windows.Media.PixelFormats;

namespace OBLELIX
{
    public partial class Win3DRender : Window
    {
        /// <summary>
        /// Returns false when no anchor can be found, and callers then remove the label. Connectors
        /// use the route midpoint, falling back to their box centre. Way points use the top of
        /// their combined AABB, falling back to their own position. Other items use the top of
        /// their shape bounds.
        /// </summary>
        private bool TryGet3DNameLabelPosition(DrawingItem item, out SharpDX.Vector3 worldPosition)
        {
            worldPosition = SharpDX.Vector3.Zero;

            // ── ROUTE STRUCTURE (RACEWAY/PIPE) ──
            // Label nama route diletakkan di titik tengah laluan, BUKAN di tengah AABB bounding box.
            if (IsConnectorItem(item))
            {
                // The midpoint is measured along the route's length, so on an L-shaped pipe the
                // label sits on the pipe itself rather than in the empty corner of its box.
                if (TryGetPipeRoutePoints(item, out var routePoints))
                {
                    if (TryGetRouteMidPoint(routePoints, out worldPosition))
                        return true;
                }
                // Reached when there are no route points or the route has zero total length; uses
                // the centre of the connector's 3D bounds.
                if (TryGetConnectorBounds3D(item, out var connectorBounds))
                {
                    worldPosition = new SharpDX.Vector3(
                        (float)((connectorBounds.MinX + connectorBounds.MaxX) * 0.5),
                        (float)((connectorBounds.MinY + connectorBounds.MaxY) * 0.5),
                        (float)((connectorBounds.MinZ + connectorBounds.MaxZ) * 0.5));
                    return true;
                }
                return false;
            }

            // Data[1] holds the item type text and Data[2] holds the tag; the index checks keep
            // short Data lists from throwing.
            string type = item.Data.Count > 1 ? (item.Data[1]?.Trim() ?? "") : "";
            // Case-insensitive prefix match, so any type text starting with "wayp" takes the way
            // point path.
            if (type.StartsWith("wayp", StringComparison.OrdinalIgnoreCase))
            {
                // ── WAY POINT ──
                var wayTag = item.Data.Count > 2 ? (item.Data[2]?.Trim() ?? "") : "";
                // The combined AABB is looked up by the way point tag; a blank tag skips straight
                // to the fallback.
                if (!string.IsNullOrWhiteSpace(wayTag) &&
                    Shape3DRenderer.ShapeBoundsManager.TryGetCombinedAabb(wayTag, out var sketchUpAabb))
                {
                    double szX = sketchUpAabb.Max.X - sketchUpAabb.Min.X;
                    double szY = sketchUpAabb.Max.Y - sketchUpAabb.Min.Y;
                    double szZ = sketchUpAabb.Max.Z - sketchUpAabb.Min.Z;
                    double mxSpan = Math.Max(szX, Math.Max(szY, szZ));
                    // The lift is 10% of the largest box side, but never below 0.03. A 2.0 span
                    // gives 0.2; a 0.1 span gives 0.01, which is raised to 0.03.
                    double textOffset = Math.Max(0.03, mxSpan * 0.1);

                    // Posisi paksi tengah mendatar, Paksi Y paling atas geometri, kedudukan Z di tengah.
                    worldPosition = new SharpDX.Vector3(
                        (sketchUpAabb.Min.X + sketchUpAabb.Max.X) * 0.5f,
                        sketchUpAabb.Max.Y + (float)textOffset,
                        (sketchUpAabb.Min.Z + sketchUpAabb.Max.Z) * 0.5f);
                    return true;
                }

                // FALLBACK: Gunakan kedudukan dunia way point
                if (TryGetWayPointWorldPosition(item, out var wayPos))
                {
                    // Without bounds, the label sits a fixed 0.05 units above the way point's
                    // world position.
                    worldPosition = wayPos + new SharpDX.Vector3(0f, 0.05f, 0f);
                    return true;
                }
                return false;
            }

            // Every remaining item kind needs shape bounds, or it gets no label.
            if (!TryGetShapeBounds3D(item, out var bounds))
                return false;

            // Label nama ditempatkan di centre paksi X/Z/Y dengan offset sedikit ke atas dari shape
            var span = Math.Max(bounds.ExtX, Math.Max(bounds.ExtY, bounds.ExtZ));
            // The lift is 3% of the largest extent with a 0.08 minimum. A span of 10 gives 0.3; a
            // span of 1 gives 0.03, which is raised to 0.08.
            var textOffset2 = Math.Max(0.08, span * 0.03);
            worldPosition = new SharpDX.Vector3(
                (float)((bounds.MinX + bounds.MaxX) * 0.5),
                (float)(bounds.MaxY + textOffset2),
                (float)((bounds.MinZ + bounds.MaxZ) * 0.5));
            return true;
        }

        /// <summary>
        /// Finds the point halfway along the polyline's total length. Example:
        /// (0,0,0)→(4,0,0)→(4,2,0) has total 6 and target 3. The first segment (4) reaches 3, so t
        /// = 3/4 = 0.75 and the result is (3,0,0).
        /// </summary>
        private static bool TryGetRouteMidPoint(IReadOnlyList<SharpDX.Vector3> routePoints, out SharpDX.Vector3 midPoint)
        {
            midPoint = SharpDX.Vector3.Zero;
            if (routePoints == null || routePoints.Count < 2)
                return false;

            double totalLength = 0.0;
            // First pass sums segment lengths, leaving out near-zero segments (duplicate points)
            // so they add nothing.
            for (int i = 0; i < routePoints.Count - 1; i++)
            {
                var d = routePoints[i + 1] - routePoints[i];
                double seg = Math.Sqrt(d.LengthSquared());
                if (seg > 1e-9)
                    totalLength += seg;
            }

            // All points coincide, so there is no meaningful midpoint; returning false lets the
            // caller fall back to the bounds centre.
            if (totalLength <= 1e-9)
                return false;

            double targetDistance = totalLength * 0.5;
            double travelled = 0.0;
            // Second pass walks the segments again, skipping the same zero-length ones so no
            // divide by a zero segment happens at the t step.
            for (int i = 0; i < routePoints.Count - 1; i++)
            {
                var p0 = routePoints[i];
                var d = routePoints[i + 1] - p0;
                double seg = Math.Sqrt(d.LengthSquared());
                if (seg <= 1e-9)
                    continue;

                // The target lies inside this segment, and t in [0,1] interpolates within it.
                if (travelled + seg >= targetDistance)
                {
                    float t = (float)((targetDistance - travelled) / seg);
                    midPoint = p0 + d * t;
                    return true;
                }
                travelled += seg;
            }

            // Reached only when rounding keeps the running total just under the target; the last
            // point is used.
            midPoint = routePoints[routePoints.Count - 1];
            return true;
        }

        /// <summary>
        /// Refreshes each label once, then repositions all labels at once so new or moved labels
        /// show in place before the next rendered frame.
        /// </summary>
        public void Refresh3DNameLabels(IEnumerable<DrawingItem> items)
        {
            if (items == null)
                return;

            // Entries with null Data are dropped here because Refresh3DNameLabel reads Data;
            // Distinct stops the same entry being processed twice.
            var list = items
                .Where(x => x?.Data != null)
                .Distinct()
                .ToList();

            foreach (var it in list)
                Refresh3DNameLabel(it);

            // Calls the per-frame handler directly, with no sender, to place labels now.
            Update3DNameLabelPositions(null, EventArgs.Empty);
            view1?.InvalidateRender();
        }

        /// <summary>
        /// A connector's label and the labels of the way points belonging to that pipe are
        /// refreshed together, since they move with the pipe.
        /// </summary>
        private void RefreshConnectorAndWayPointNameLabels(DrawingItem connector)
        {
            if (!IsConnectorItem(connector))
                return;

            // Data[0] is the pipe id that way points are matched against.
            var pipeId = connector.Data.Count > 0 ? (connector.Data[0]?.Trim() ?? "") : "";

            // With no pipe id, no way points can be matched, so only the connector label is
            // refreshed.
            if (string.IsNullOrWhiteSpace(pipeId))
            {
                Refresh3DNameLabel(connector);
                return;
            }

            // Refresh label connector bersama label way point milik pipe ini.
            var items = new List<DrawingItem> { connector };
            items.AddRange(AllItems.Where(x => IsWayPointItemOfPipe(x, pipeId)));
            Refresh3DNameLabels(items);
        }

        /// <summary>Refresh semua label nama connector & shape di root window 3D.</summary>
        public void RefreshAll3DNameLabels()
        {
            // Rebuilds labels for every item in AllItems that passes Is3DNameLabelTarget.
            Refresh3DNameLabels(AllItems.Where(Is3DNameLabelTarget));
        }

        /// <summary>
        /// Creates, updates or removes the overlay label for one item. The label key is Data[2]
        /// (trimmed), so items sharing a tag share one label.
        /// </summary>
        private void Refresh3DNameLabel(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 2)
                return;

            var tag = item.Data[2]?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(tag))
                return;

            bool isShape = IsShapeItem(item);

            // Shape items also have overlay labels drawn by Shape3DRenderer under "t" + tag; those
            // are removed before this label is managed.
            if (isShape)
                Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);

            // A hidden name or a tag filtered out of the current view removes any existing label
            // rather than leaving a stale one.
            if (!Is3DNameVisible(item) || !IsTagVisibleInCurrentFilter(tag))
            {
                Remove3DNameLabel(tag);
                return;
            }

            if (!TryGet3DNameLabelPosition(item, out var worldPos))
            {
                Remove3DNameLabel(tag);
                return;
            }

            // An existing label is reused, and only its text and anchor change; the Rendering
            // handler moves it on screen.
            if (_nameLabels3D.TryGetValue(tag, out var entry))
            {
                entry.Label.Text = tag;
                entry.WorldPosition = worldPos;
            }
            else
            {
                // Not hit-test visible, so clicks pass through the label to the 3D view beneath
                // the overlay.
                var lb = new TextBlock
                {
                    Text = tag,
                    Foreground = Brushes.Yellow,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    IsHitTestVisible = false,
                    Tag = NameLabel3DTagPrefix + tag
                };
                // Z-index tinggi supaya sentiasa atas shape dalam canvas
                Panel.SetZIndex(lb, 50);
                OverlayCanvas.Children.Add(lb);
                // Registering the entry is what makes the per-frame handler project this label.
                _nameLabels3D[tag] = new NameLabel3DEntry { Label = lb, WorldPosition = worldPos };
            }

            // Per-frame updates start on the first label and stop in Remove3DNameLabel or
            // ClearAll3DNameLabels.
            Ensure3DNameLabelRenderingHook();
        }

        private void Remove3DNameLabel(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
                return;
            if (!_nameLabels3D.TryGetValue(tag, out var entry))
                return;

            OverlayCanvas.Children.Remove(entry.Label);
            _nameLabels3D.Remove(tag);

            // Removing the last label unhooks the per-frame handler, so no projection work runs
            // while there are no labels.
            if (_nameLabels3D.Count == 0)
                Unhook3DNameLabelRendering();
        }

        private void ClearAll3DNameLabels()
        {
            // Iterates a copy of the values, and removes a label from the canvas only if it is
            // still there.
            foreach (var entry in _nameLabels3D.Values.ToList())
            {
                if (OverlayCanvas.Children.Contains(entry.Label))
                    OverlayCanvas.Children.Remove(entry.Label);
            }
            _nameLabels3D.Clear();
            Unhook3DNameLabelRendering();
        }

        private void Ensure3DNameLabelRenderingHook()
        {
            // The flag guards against subscribing twice, which would run the handler twice per
            // frame and need two unsubscribes to stop it.
            if (_nameLabel3DRenderingHooked)
                return;
            CompositionTarget.Rendering += Update3DNameLabelPositions;
            _nameLabel3DRenderingHooked = true;
        }

        private void Unhook3DNameLabelRendering()
        {
            if (!_nameLabel3DRenderingHooked)
                return;
            CompositionTarget.Rendering -= Update3DNameLabelPositions;
            _nameLabel3DRenderingHooked = false;
        }

        /// <summary>
        /// Per-frame handler: projects each label's world anchor through the current camera into
        /// RenderHost pixels and moves the label there, or collapses it when off view.
        /// </summary>
        private void Update3DNameLabelPositions(object sender, EventArgs e)
        {
            if (_nameLabels3D.Count == 0 || view1?.RenderHost == null || view1.Camera == null)
                return;

            float w = (float)view1.RenderHost.ActualWidth;
            float h = (float)view1.RenderHost.ActualHeight;
            // Skips frames before layout or while the host is collapsed; this also keeps the w / h
            // aspect ratio finite.
            if (w <= 1f || h <= 1f)
                return;

            var camera = view1.Camera;
            var view = camera.CreateViewMatrix();
            var projection = camera.CreateProjectionMatrix(w / h);
            var viewport = new SharpDX.Viewport(0, 0, (int)w, (int)h);

            foreach (var entry in _nameLabels3D.Values)
            {
                // An identity world matrix is used because anchors are already in world
                // coordinates.
                var screen = viewport.Project(entry.WorldPosition, projection, view, SharpDX.Matrix.Identity);

                // Z outside [0,1] lies outside the near–far depth range; anchors more than 100 px
                // beyond any edge are also hidden.
                bool visible = screen.Z >= 0f && screen.Z <= 1f &&
                               screen.X >= -100f && screen.X <= w + 100f &&
                               screen.Y >= -100f && screen.Y <= h + 100f;

                entry.Label.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (!visible)
                    continue;

                // The label is centred horizontally with its bottom 4 px above the anchor. A 60×20
                // label at screen (300,200) gets left 270 and top 176.
                var tsize = new Size(entry.Label.ActualWidth, entry.Label.ActualHeight);
                Canvas.SetLeft(entry.Label, screen.X - tsize.Width * 0.5);
                Canvas.SetTop(entry.Label, screen.Y - tsize.Height - 4);
            }
        }

        /// <summary>
        /// Rerenders a shape and, optionally, every pipe linked through its connection slots, then
        /// recomputes collision status. When no 3D window is active, view and overlay are passed as
        /// null and visible as false, and window-only steps are skipped.
        /// </summary>
        public static void RefreshShape3D(List<DrawingItem> allItems, DrawingItem item, bool refreshConnectedPipes = true, bool refreshRelatedCollisionStatus = true)
        {
            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(item, "RefreshShape3D");
            if (item == null || item.Data == null || allItems == null)
                return;

            var w = Active;
            bool has3DWindow = w != null && w.view1 != null;
            var view = has3DWindow ? w.view1 : null;
            var overlay = has3DWindow ? w.OverlayCanvas : null;

            var type = item.Data.Count > 1 ? item.Data[1] : "";
            var shapeTag = item.Data.Count > 2 ? (item.Data[2] ?? "") : "";

            // Collect dirty refresh set first.
            var dirtyInitial = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dirtyRefresh = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (refreshRelatedCollisionStatus && !SuppressRelatedCollisionRefresh)
            {
                dirtyRefresh.Add(shapeTag);
                AddCrashTags(dirtyInitial, GetRenderingCrashItemTags(item));
            }

            if (string.IsNullOrWhiteSpace(shapeTag))
                return;

            // Shape visuals are removed before rendering again, so the old and new meshes never
            // coexist; the name label follows the new geometry.
            if (IsShapeItem(item))
            {
                if (has3DWindow) w.RemoveShapeVisualOnly(shapeTag);
                bool visible = has3DWindow ? w.IsTagVisibleInCurrentFilter(shapeTag) : false;
                Shape3DRenderer.RenderShapeGeometryAndObstacle(view, overlay, item, allItems, visible, true);
                if (has3DWindow) w.Refresh3DNameLabel(item);
            }

            if (refreshConnectedPipes)
            {
                var seenChildren = new List<DrawingItem>();
                // Data[3] through Data[22] are the 20 connection slots; empty or missing slots are
                // skipped.
                for (int i = 3; i <= 22; i++)
                {
                    if (item.Data.Count <= i)
                        continue;
                    var connectorId = item.Data[i];
                    if (string.IsNullOrWhiteSpace(connectorId))
                        continue;
                    // The slot value is resolved to its physical pipe item; unresolved pipes and
                    // pipes that ShouldSkipPipeUpdate rejects are left untouched.
                    var pipe = OBLELIX.Helpers.Shape3DRenderer.ResolvePhysicalPipeFromConnection(allItems, connectorId);
                    if (pipe == null || ShouldSkipPipeUpdate(pipe.Data[2], false))
                        continue;

                    if (has3DWindow) w.RemoveConnectorVisualOnly(pipe.Data[2]);
                    bool visible = has3DWindow ? w.IsTagVisibleInCurrentFilter(pipe.Data[2]) : false;

                    if (refreshRelatedCollisionStatus && !SuppressRelatedCollisionRefresh)
                    {
                        dirtyRefresh.Add(pipe.Data[2]);
                        AddCrashTags(dirtyInitial, GetRenderingCrashItemTags(pipe));
                    }

                    OBLELIX.Helpers.Connector3DRenderer.RenderPipe(view, allItems, pipe, visible);
                    // The connector and way point labels are refreshed after RenderPipe for this
                    // pipe.
                    if (has3DWindow) w.RefreshConnectorAndWayPointNameLabels(pipe);

                    seenChildren.Add(pipe);

                    if (refreshRelatedCollisionStatus && !SuppressRelatedCollisionRefresh)
                        AddCrashTags(dirtyInitial, GetRenderingCrashItemTags(pipe));
                    PipeWorkbookView.Active?.PipeworkRefreshByItem(pipe.Data[0]);
                    RefreshOpenItemWindow(pipe);
                    // The selected-item grid is refreshed only when the selection is this pipe,
                    // matched case-insensitively by Data[0].
                    if (has3DWindow && w._selectedItem != null && string.Equals(w._selectedItem.Data[0], pipe.Data[0], StringComparison.OrdinalIgnoreCase))
                        w.RefreshSelectedGridByItem(pipe.Data[0]);
                }

                if (refreshRelatedCollisionStatus && !SuppressRelatedCollisionRefresh)
                {
                    // The same pipe can be reached through several slots, so children are
                    // deduplicated by tag (case-insensitive) before the status-only pass.
                    var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var uniqueSeenChildren = new List<DrawingItem>();

                    foreach (var child in seenChildren.Where(x => x?.Data != null && x.Data.Count > 2))
                    {
                        var tag2 = child.Data[2];
                        if (dedup.Add(tag2))
                            uniqueSeenChildren.Add(child);
                    }

                    foreach (var child in uniqueSeenChildren)
                    {
                        // Only rendering status is recomputed here; the geometry was already
                        // rendered in the loop above.
                        OBLELIX.Helpers.Connector3DRenderer.RefreshConnectorRenderingStatusOnly(child);

                        AddCrashTags(dirtyInitial, GetRenderingCrashItemTags(child));
                        RefreshOpenItemWindow(child);

                        if (has3DWindow && w._selectedItem != null &&
                            string.Equals(w._selectedItem.Data[0], child.Data[0], StringComparison.OrdinalIgnoreCase))
                        {
                            w.RefreshSelectedGridByItem(child.Data[0]);
                            w.ShowRenderingErrorUI(child);
                        }
                    }
                }
            }

            // AUTO RECORDING / RERENDER COLLISION STATUS:
            // Ini dibuat selepas item/shape dan connector/path utama selesai dikemas kini,
            // supaya kedudukan pipe baru terkini digunakan semasa semak collision.
            if (refreshRelatedCollisionStatus && !SuppressRelatedCollisionRefresh)
            {
                // The shape's own crash tags are collected again after the pipes have moved, just
                // before the collision recompute.
                AddCrashTags(dirtyInitial, GetRenderingCrashItemTags(item));
                RefreshRelatedCollisionStatusOnly(allItems, dirtyInitial, dirtyRefresh);
            }

            // In "Rendering Status" palette mode, pipe colours depend on the status just
            // recomputed, so colours are reapplied.
            var renderingPaletteMode = AppSettings.GlobalProjectData.UserSetItem.Data[320]?.Trim() ?? "";
            if (string.Equals(renderingPaletteMode, "Rendering Status", StringComparison.OrdinalIgnoreCase))
                OBLELIX.MainWindow.PipeColorUpdateAsColorOption();

            if (has3DWindow)
            {
                w.UpdateLeftPaletteStatusIconFor3DWin(item);
                w.RefreshSelectedGridByItem(item.Data[0]);
                w.ApplyMaterialOnlyColors();

                if (w._selectedItem != null && string.Equals(w._selectedItem.Data[0], item.Data[0], StringComparison.OrdinalIgnoreCase))
                    w.ShowRenderingErrorUI(item);
                // Runs last, after ApplyMaterialOnlyColors.
                w.RestoreCurrent3DSelectionHighlight();
            }
        }

        /// <summary>
        /// Rerender satu shape sahaja (by Tag).
        /// </summary>
        private void RerenderShape3D(DrawingItem item)
        {
            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(item, "RerenderShape3D");
            // A tag in Data[2] is required, because visuals and labels are keyed by it.
            if (item == null || item.Data == null || item.Data.Count <= 2) return;
            if (string.IsNullOrEmpty(item.Data[2])) return;

            string tag = item.Data[2];

            // Padam visual sahaja (duct mesh + label)
            RemoveShapeVisualOnly(tag);

            // After the visuals are removed, the shape is redrawn only if a shape item with this
            // exact tag (case-sensitive) is still in AllItems; otherwise the removal stands.
            if (!AllItems.Any(x => IsShapeItem(x) && string.Equals(x.Data[2], tag, StringComparison.Ordinal)))
                return;

            bool visible = IsTagVisibleInCurrentFilter(tag);
            Shape3DRenderer.RenderShapeGeometryAndObstacle(view1, OverlayCanvas, item, AllItems, visible, false);
            Refresh3DNameLabel(item);
        }

        // ══════════════════════════════════════════════════════════════
        // GLOBAL REMOVE
        // ══════════════════════════════════════════════════════════════

        public static void RemoveShape3DGlobal(string tag)
        {
            // Obstacle and bounds entries are cleared even when no 3D window is open; window
            // visuals and the name label are removed only if one is active.
            if (string.IsNullOrWhiteSpace(tag)) return;

            Shape3DRenderer.ObstacleManager.RemoveTag(tag);
            Shape3DRenderer.ShapeBoundsManager.RemoveTag(tag);

            var w = Active;
            if (w != null)
            {
                w.RemoveShapeVisualOnly(tag);
                w.Remove3DNameLabel(tag);
            }
        }

        /// <summary>
        /// Removes only what is drawn for a tag, without touching the model or the obstacle or
        /// bounds registries.
        /// </summary>
        private void RemoveShapeVisualOnly(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag)) return;
            var liquidTag = tag + "_liquid";

            // Remove geometry & name label & visual liquid
            foreach (var el in view1.Items.Where(el => el.Tag is string s && (s == tag || s.StartsWith(tag + ": ") || s == liquidTag)).ToList())
            {
                view1.Items.Remove(el);
            }

            // Overlay labels carry the tag under "t", "l" and "n" prefixes. The _nameLabels3D
            // entry is separate, and callers remove it with Remove3DNameLabel.
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + tag);

            // Buang LACS bagi tag ini.
            RemoveLocalCoordinateSystemByTag(tag);
        }

        private bool DeleteSelectedShapeFrom3DWindow(DrawingItem item, bool showConfirmation = true)
        {
            if (item == null || item.Data == null || item.Data.Count <= 2)
                return false;

            // Dispatches on the Data[0] id prefix: "3DA" accessories are deleted here, "SHP"
            // shapes are delegated to MainWindow, and anything else returns false.
            string type = item.Data[0] ?? "";

            // 3D Accessory only.
            if (type.StartsWith("3DA", StringComparison.OrdinalIgnoreCase))
                return DeleteSelected3DAFrom3DWindow(item, showConfirmation);

            // Duct Shape via 3D Win → guna logic MainWindow sedia ada.
            if (type.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
            {
                var main = System.Windows.Application.Current.MainWindow as OBLELIX.MainWindow;
                if (main == null) return false;

                // If MainWindow's delete returns false (for example, not confirmed), no selection
                // or label cleanup is done.
                if (!main.DeleteSelectedShape(item, showConfirmation))
                    return false;

                AfterDeleteSelected3DItem(item);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Single-item delete entry point: connectors go to MainWindow.DeleteSelectedConnector, and
        /// everything else to the shape or accessory path.
        /// </summary>
        private bool DeleteSelected3DItemFrom3DWindow(DrawingItem item, bool showConfirmation = true)
        {
            if (item == null || item.Data == null || item.Data.Count <= 2)
                return false;

            // Connector/pipe dan way point terlibat dengan lejar connector.
            if (IsConnectorItem(item))
            {
                var main = System.Windows.Application.Current.MainWindow as OBLELIX.MainWindow;
                if (main == null) return false;

                if (!main.DeleteSelectedConnector(item, showConfirmation))
                    return false;

                AfterDeleteSelected3DItem(item);
                return true;
            }

            // Shape / 3D Accessory.
            return DeleteSelectedShapeFrom3DWindow(item, showConfirmation);
        }

        /// <summary>
        /// Deletes the selected group. A single item keeps its own confirmation; several items
        /// share one prompt, after which each item's prompt is suppressed.
        /// </summary>
        private bool DeleteSelected3DGroupFrom3DWindow()
        {
            var items = GetUnique3DSelectableItems(_selected3DGroupItems);
            if (items.Count == 0)
                return false;

            if (items.Count == 1)
                return DeleteSelected3DItemFrom3DWindow(items[0], true);

            // The prompt lists at most 10 tags; with 13 items it shows 10 names plus "... and 3
            // more".
            var preview = string.Join(", ", items.Select(Get3DItemTag).Where(x => !string.IsNullOrWhiteSpace(x)).Take(10));
            var moreText = items.Count > 10 ? $"\n... and {items.Count - 10} more" : "";

            var confirm = MessageBox.Show(
                $"Are you sure you want to delete selected 3D group?\n\n" +
                $"Count : {items.Count}\n{preview}{moreText}",
                "Confirm 3D Group Deletion",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
                return false;

            bool anyDeleted = false;

            // Connectors come first (key 0) and then the rest, so way points removed along with
            // their connector are skipped by the existence check below.
            foreach (var item in items.OrderBy(x => !IsConnectorItem(x) ? 1 : 0).ToList())
            {
                if (item == null || item.Data == null || item.Data.Count <= 2)
                    continue;

                var targetId = item.Data[0] ?? "";

                // Pastikan item masih wujud dalam AllItems.
                // Apabila satu connector dipadam, way point anak juga dipadam.
                if (!AllItems.Any(x => x?.Data != null && x.Data.Count > 0 &&
                    string.Equals(x.Data[0], targetId, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // Stops at the first failed delete; items already deleted stay deleted and the
                // selection is still reset.
                if (!DeleteSelected3DItemFrom3DWindow(item, false))
                    break;

                anyDeleted = true;
            }

            // If nothing was deleted, the selection and gizmo state are left as they were.
            if (!anyDeleted)
                return false;

            // Clear selection / group
            ShowSelectedItemGrid(null);
            // The whole selection, group and move-gizmo state is reset, because members of the
            // group may no longer exist.
            _selectedItem = null;
            _selected3DTag = "";
            _selected3DGroupItems.Clear();
            _moveGizmoOwnerItem = null;
            _moveGizmoTargetItems.Clear();
            HideMoveGizmoManualPanel();
            ClearMoveGizmo();
            ClearSelectionHighlight();
            RefreshSelectionAppearance();
            RefreshLeftPalette();
            view1.InvalidateRender();
            return true;
        }

        private bool DeleteSelected3DAFrom3DWindow(DrawingItem item, bool showConfirmation = true)
        {
            if (item == null || item.Data == null || item.Data.Count <= 2)
                return false;

            var type = item.Data[0] ?? "";
            if (!type.StartsWith("3DA", StringComparison.OrdinalIgnoreCase))
                return false;

            var tagName = item.Data[2] ?? "";
            // The type key is read before removal, because it decides the pits and way point
            // follow-up steps below.
            var typeKey = GetItemTypeKey(item);

            if (string.IsNullOrWhiteSpace(tagName))
                return false;

            if (showConfirmation)
            {
                var confirm = MessageBox.Show(
                    $"Are you sure you want to delete 3D accessory '{tagName}'?",
                    "Confirm 3D Accessory Deletion",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirm != MessageBoxResult.Yes)
                    return false;
            }

            // The model item is found by "3DA" prefix and tag (case-insensitive), and the first
            // match is the one removed.
            var target = AllItems.FirstOrDefault(x =>
                x?.Data != null &&
                x.Data.Count > 2 &&
                x.Data[0].StartsWith("3DA", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.Data[2], tagName, StringComparison.OrdinalIgnoreCase));

            if (target == null)
                return false;

            // The item is removed from AllItems before the visuals, registries and saved filter
            // presets are cleaned.
            AllItems.Remove(target);

            RemoveShapeVisualOnly(tagName);

            Shape3DRenderer.ObstacleManager.RemoveTag(tagName);
            Shape3DRenderer.ShapeBoundsManager.RemoveTag(tagName);
            Win3DFilter.RemoveTagFromSavedFilterPresets(tagName);

            // Closes the first open window whose Tag is a DrawingItem with this tag; any further
            // matching windows stay open.
            foreach (Window win in System.Windows.Application.Current.Windows)
            {
                var winItem = win.Tag as DrawingItem;
                if (winItem != null &&
                    winItem.Data != null &&
                    winItem.Data.Count > 2 &&
                    string.Equals(winItem.Data[2], tagName, StringComparison.OrdinalIgnoreCase))
                {
                    win.Close();
                    break;
                }
            }

            // Deleting a pit rebuilds the paved ground only.
            if (typeKey == "pits")
                RebuildGroundPavedOnly();

            if (typeKey == "wayp")
            {
                // Data[91] holds the parent connector id; an empty or missing value finds no
                // parent and skips the pipe refresh.
                var parentPipeId = item.Data.Count > 91 ? (item.Data[91] ?? "") : "";

                var parentPipe = AllItems.FirstOrDefault(x =>
                    x?.Data != null &&
                    x.Data.Count > 2 &&
                    x.Data[0].StartsWith("CON", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Data[0], parentPipeId, StringComparison.OrdinalIgnoreCase));

                if (parentPipe != null)
                {
                    // The parent pipe is rerendered, and its item window and workbook view are
                    // refreshed, because its route included this way point.
                    RefreshConnector3D(AllItems, parentPipe, false, true, true);
                    RefreshOpenItemWindow(parentPipe);
                    PipeWorkbookView.Active?.PipeworkRefreshByItem(parentPipe.Data[0]);
                }
            }

            // Items that recorded a collision with the deleted tag get their status recomputed.
            RefreshItemsThatHadCollisionWithDeletedTags(AllItems, new[] { tagName });

            WinHelper.MarkDirty($"Delete 3D Accessory : {tagName}");

            AfterDeleteSelected3DItem(item);

            return true;
        }

        /// <summary>
        /// Removes the deleted item's label and drops every selection reference (single, tag and
        /// group) that matches its tag case-insensitively.
        /// </summary>
        private void AfterDeleteSelected3DItem(DrawingItem deletedItem)
        {
            var tagName = Get3DItemTag(deletedItem);

            Remove3DNameLabel(tagName);

            ShowSelectedItemGrid(null);

            if (_selectedItem != null &&
                string.Equals(Get3DItemTag(_selectedItem), tagName, StringComparison.OrdinalIgnoreCase))
            {
                _selectedItem = null;
            }

            if (string.Equals(_selected3DTag, tagName, StringComparison.OrdinalIgnoreCase))
                _selected3DTag = "";

            _selected3DGroupItems.RemoveAll(x =>
                string.Equals(Get3DItemTag(x), tagName, StringComparison.OrdinalIgnoreCase));

            ClearMoveGizmo();
            ClearSelectionHighlight();
            RefreshLeftPalette();
            view1.InvalidateRender();
        }
    }
}
