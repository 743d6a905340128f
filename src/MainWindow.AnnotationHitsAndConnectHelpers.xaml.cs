/*
 * Hit-tests annotations on the FlowSheet canvas against a CAD-style selection rectangle and
 * supports drawing connectors between shapes. In window mode an annotation must lie wholly inside
 * the rectangle. In crossing mode lines, hollow rectangles and hollow circles are tested by their
 * outlines through a segment-versus-rectangle test, and other shapes by their bounds. Connector
 * helpers add anchor grids to the grouped set, pick the next free connector tag, resolve the
 * owning item of a PSED connector before refreshing its 3D view, and snap the preview path end to
 * a nearby connection ellipse.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using Fluent;
using Markdig;
using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.Wpf.SharpDX.Shaders;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Wpf;
using SharpDX;
using SharpVectors.Converters;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using FileFormat = SharpVectors.Converters.FileFormat;
using Grid = System.Windows.Controls.Grid;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using Point = System.Windows.Point;
namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        #region [connect area]

        /// <summary>
        /// True when either endpoint lies in r (edges included) or the segment strictly crosses one
        /// of the four edges, walked as TopLeft→TopRight→BottomRight→BottomLeft→TopLeft. The sign
        /// tests need strictly opposite cross products on both sides, so a segment that only grazes
        /// a corner or runs along an edge outside r does not count. For r = (0,0,10,10) and a
        /// segment from (−5,5) to (15,5), the left edge gives d1 = 100, d2 = −100, d3 = −50 and d4
        /// = 150, so the result is true.
        /// </summary>
        private bool IsSegmentHitRect(Point a, Point b, Rect r)
        {
            if (r.IsEmpty) return false;
            if (r.Contains(a) || r.Contains(b)) return true;

            var rt = new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft, r.TopLeft };
            for (int i = 0; i < 4; i++)
            {
                double d1 = (b.X - a.X) * (rt[i].Y - a.Y) - (b.Y - a.Y) * (rt[i].X - a.X);
                double d2 = (b.X - a.X) * (rt[i + 1].Y - a.Y) - (b.Y - a.Y) * (rt[i + 1].X - a.X);
                double d3 = (rt[i + 1].X - rt[i].X) * (a.Y - rt[i].Y) - (rt[i + 1].Y - rt[i].Y) * (a.X - rt[i].X);
                double d4 = (rt[i + 1].X - rt[i].X) * (b.Y - rt[i].Y) - (rt[i + 1].Y - rt[i].Y) * (b.X - rt[i].X);

                bool rc = ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
                if (rc) return true;
            }

            return false;
        }

        private bool IsEllipseOutlineHitRect(Grid anno, Rect selectionRect)
        {
            // ActualWidth is 0 before layout, so the declared Width is used in that case; a NaN or
            // non-positive size means nothing can be hit.
            double width = anno.ActualWidth > 0 ? anno.ActualWidth : anno.Width;
            double height = anno.ActualHeight > 0 ? anno.ActualHeight : anno.Height;
            if (double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0)
                return false;

            double cx = width / 2;
            double cy = height / 2;
            double rx = width / 2;
            double ry = height / 2;
            // 72 samples give 73 points (i = 0..72), and so 72 chords of 5 degrees each; the last
            // point equals the first, which closes the outline.
            const int samples = 72;

            Point? prev = null;
            for (int i = 0; i <= samples; i++)
            {
                double theta = 2 * Math.PI * i / samples;
                var local = new Point(cx + Math.Cos(theta) * rx, cy + Math.Sin(theta) * ry);
                // Points are mapped into FlowSheet coordinates, so any transform on the annotation
                // is taken into account before the chords are compared with the selection
                // rectangle.
                var sheetPoint = anno.TranslatePoint(local, FlowSheet);

                if (prev != null && IsSegmentHitRect(prev.Value, sheetPoint, selectionRect))
                    return true;

                prev = sheetPoint;
            }

            return false;
        }

        private bool IsAnnotationSelectedByCadSelection(Grid anno, Rect selectionRect, bool isCrossingSelection)
        {
            var bounds = GetCadSelectionRectFromFramework(anno);
            if (bounds.IsEmpty || selectionRect.IsEmpty) return false;

            // In window selection all four corners of the framework bounds must be inside the
            // rectangle; partial overlap selects nothing.
            if (!isCrossingSelection)
                return selectionRect.Contains(bounds.TopLeft) &&
                       selectionRect.Contains(bounds.TopRight) &&
                       selectionRect.Contains(bounds.BottomLeft) &&
                       selectionRect.Contains(bounds.BottomRight);

            // Crossing selection needs the annotation's string id to find its item, whose Data[1]
            // gives the kind; an unknown id gives kind "" and falls through to the bounds test.
            if (anno.Tag is not string id) return false;

            var item = AllItems.FirstOrDefault(i => i.Data != null && i.Data.Count > 1 && i.Data[0] == id);
            var kind = item?.Data?.ElementAtOrDefault(1) ?? "";

            if (kind == "line01")
            {
                var line = GetMainAnnoLine(anno);
                if (line == null) return false;

                // Line endpoints are local to the grid, so the canvas offset is added; an unset
                // Left or Top (NaN) counts as 0.
                double left = Canvas.GetLeft(anno);
                double top = Canvas.GetTop(anno);
                if (double.IsNaN(left)) left = 0;
                if (double.IsNaN(top)) top = 0;

                var p1 = new Point(left + line.X1, top + line.Y1);
                var p2 = new Point(left + line.X2, top + line.Y2);
                return IsSegmentHitRect(p1, p2, selectionRect);
            }

            if (kind == "text01")
                return selectionRect.IntersectsWith(bounds);

            // A visibly filled shape is hit anywhere inside its bounds. Only hollow shapes go on
            // to the outline tests below, so a selection drawn entirely inside an empty circle or
            // rectangle does not select it.
            var shape = GetAnnoOutlineShape(anno);
            if (shape != null && IsAnnotationBrushVisible(shape.Fill))
                return selectionRect.IntersectsWith(bounds);

            if (kind == "circ01")
                return IsEllipseOutlineHitRect(anno, selectionRect);

            if (kind == "rect01")
            {
                // Each edge of the bounds is tested, and a corner lying inside the selection
                // already counts as a hit.
                bool e1 = IsSegmentHitRect(bounds.TopLeft, bounds.TopRight, selectionRect);
                bool e2 = IsSegmentHitRect(bounds.TopRight, bounds.BottomRight, selectionRect);
                bool e3 = IsSegmentHitRect(bounds.BottomRight, bounds.BottomLeft, selectionRect);
                bool e4 = IsSegmentHitRect(bounds.BottomLeft, bounds.TopLeft, selectionRect);
                return e1 || e2 || e3 || e4;
            }

            return selectionRect.IntersectsWith(bounds);
        }

        private void AddAnchorParentsOfGroupedConnectors()
        {
            // Data[391] and Data[392] of each grouped connector are read, with a missing entry
            // treated as "". Only names that pass IsAnchorName are kept, and duplicates differing
            // only in case collapse into one.
            var anchorNames = groupedConnectors
                .SelectMany(c => new[]
                {
                    c.Data.Count > 391 ? c.Data[391] : "",
                    c.Data.Count > 392 ? c.Data[392] : ""
                })
                .Where(IsAnchorName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var name in anchorNames)
            {
                // The first canvas grid whose DrawingItem is an anchor with Data[2] equal to the
                // name (ignoring case) is taken. A name with no such grid is skipped, and a grid
                // already grouped is not added twice.
                var anchorGrid = FlowSheet.Children
                    .OfType<Grid>()
                    .FirstOrDefault(x =>
                        x.Tag is DrawingItem d &&
                        IsAnchorItem(d) &&
                        string.Equals(d.Data[2], name, StringComparison.OrdinalIgnoreCase));

                if (anchorGrid != null && !groupedGrids.Contains(anchorGrid))
                    groupedGrids.Add(anchorGrid);
            }
        }

        /// <summary>
        /// Follows the chain from ellipse Tag to parent Grid, then from grid Tag to DrawingItem; a
        /// break anywhere in the chain returns null.
        /// </summary>
        private DrawingItem GetShapeFromConnectorEllipse(Ellipse ellipse)
        {
            var parentGrid = ellipse?.Tag as Grid;
            if (parentGrid == null) return null;   
            var item = parentGrid.Tag as DrawingItem;
            if (item == null) return null;      
            return item;
        }

        static bool IsDrawable2DConnector(DrawingItem item)
        {
            return OffPageConnectionCore.IsPhysicalPipe(item) || OffPageConnectionCore.IsPsed(item);
        }

        string GetNextConnectorTag(string lineType)
        {
            // Numbering starts at 100 and rises until no item's Data[2]
            // matches the tag, ignoring case. Taken tags S-5 and S-6 with a start of 5 give S-7.
            // Each probe scans all items.
            int id = 100;
            // Only "psed01" (any case) gets the PSED prefix; every other line type, null included,
            // gets S, so the first tag tried is S-100 or PSED-100.
            string tagPrefix = string.Equals(lineType, "psed01", StringComparison.OrdinalIgnoreCase) ? "PSED" : "S";

            string tag = $"{tagPrefix}-{id}";
            // Items with null Data or fewer than three entries never block a tag; an item tagged
            // "s-100" blocks "S-100" and gives "S-101".
            while (AllItems.Any(item =>
                       item?.Data != null &&
                       item.Data.Count > 2 &&
                       string.Equals(item.Data[2], tag, StringComparison.OrdinalIgnoreCase)))
            {
                id += 1;
                tag = $"{tagPrefix}-{id}";
            }

            return tag;
        }

        private DrawingItem GetConnectorWindowOwner(DrawingItem item)
        {
            // A PSED with a master resolves to that master; any other item, or a PSED with no
            // master, is its own owner.
            return OffPageConnectionCore.GetMasterForPsed(AllItems, item) ?? item;
        }

        private void RefreshConnector3DFrom2DChange(DrawingItem connector)
        {
            if (connector == null) return;

            // The 3D refresh is keyed on the physical pipe, so a PSED is first redirected to its
            // master; a missing master or a non-pipe owner ends without a refresh.
            DrawingItem owner = OffPageConnectionCore.IsPsed(connector)
                ? OffPageConnectionCore.GetMasterForPsed(AllItems, connector)
                : connector;
            if (owner == null || !OffPageConnectionCore.IsPhysicalPipe(owner)) return;

            Win3DRender.RefreshConnector3D(AllItems, owner, true, true, false);
        }

        private void FlowSheet_DrawPreviewPath(object sender, MouseEventArgs e)
        { 
            AutoScrollWhileConnecting();  
            double SnapDistanceScreen = 10.0;  
            // The snap radius is fixed at 10 screen pixels, so it is divided by the zoom to get
            // sheet units; at zoom 2 the radius is 5 units.
            double SnapDistance = SnapDistanceScreen / currentZoom;
            double bestDist = double.MaxValue;
            var mousePos = Mouse.GetPosition(FlowSheet);
            Point endPoint = mousePos;
            Ellipse nearestEllipse = null;
            Point nearestCenter = mousePos;
            // Only Ellipse children placed directly in each annotation grid are scanned, and
            // hidden ones are skipped. The closest center within the radius wins.
            foreach (Grid anno in FlowSheet.Children.OfType<Grid>())
            {
                foreach (Ellipse ellipse in anno.Children.OfType<Ellipse>())
                {
                    if (ellipse.Visibility != Visibility.Visible)
                        continue;
                    var ellipseCenter = ellipse.TranslatePoint(new Point(ellipse.Width / 2, ellipse.Height / 2), FlowSheet);
                    double dist = (mousePos - ellipseCenter).Length;
                    if (dist < SnapDistance && dist < bestDist)
                    {
                        nearestEllipse = ellipse;
                        nearestCenter = ellipseCenter;
                        bestDist = dist;
                    }
                }
            } 
            // With no ellipse in range the preview simply follows the mouse.
            if (nearestEllipse != null)
                endPoint = nearestCenter;
            DrawPreviewPath(endPoint);
        }

        #endregion [connect area]
    }
}
