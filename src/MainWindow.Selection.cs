/*
 * Draws and removes selection feedback for grouped flowsheet items. Shapes and annotations get a
 * dashed frame added as a child of their own grid. Labels and result tables get a frame placed on
 * the FlowSheet canvas beside them. Connectors are recoloured in place. The Highlight methods walk
 * the grouped collections, while the Restore and Clear methods search the panels by tag, so frames
 * are removed even from elements that have already left their collection.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Selection frames of the flowsheet: a dashed rectangle inside a selected shape or annotation
    /// grid, a highlight colour on selected connectors (undone by ChangePipeColor), and frames on
    /// the canvas around grouped labels and result tables. Each Highlight has its Clear/Restore.
    /// </summary>
    public partial class MainWindow
    {
        private const string GroupPreviewBorderTag = "GroupPreviewBorder";
        private const string GroupedLabelPreviewTag = "GroupedLabelPreviewBox";
        private const string GroupedDataGridPreviewTag = "GroupedDataGridPreviewBox";
        private static readonly Brush SelectionFrameBrush = Brushes.DodgerBlue;

        /// <summary>
        /// Shared frame style. The -4 margin lets a frame inside a grid reach 4 px past the grid's
        /// edges, and turning off hit testing lets clicks go to the element beneath.
        /// </summary>
        private static Rectangle CreateSelectionFrame(string tag) => new()
        {
            Tag = tag,
            Stroke = SelectionFrameBrush,
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            Margin = new Thickness(-4),
            IsHitTestVisible = false
        };

        private static void HighlightShapeSelectionVisual(Grid grid, string tag)
        {
            // Returning early when a frame with this tag already exists keeps repeated highlight
            // calls from stacking frames on the same grid.
            if (grid.Children.OfType<Rectangle>().Any(r => Equals(r.Tag, tag))) return;
            grid.Children.Add(CreateSelectionFrame(tag));
        }

        private static void RemoveSelectionFrames(Panel panel, string tag)
        {
            // The matches are copied with ToList first, because removing children while
            // enumerating the live collection would throw.
            foreach (var frame in panel.Children.OfType<Rectangle>().Where(r => Equals(r.Tag, tag)).ToList())
                panel.Children.Remove(frame);
        }

        // Transparent strokes (hit areas) keep their colour; the others take the highlight colour.
        private void HighlightConnectorSelectionVisual(DrawingItem connector)
        {
            // A path belongs to the connector only when its Tag is the very same DrawingItem
            // instance, not merely an equal one.
            foreach (var path in FlowSheet.Children.OfType<Path>().Where(p => ReferenceEquals(p.Tag, connector)))
            {
                if (path.Stroke is SolidColorBrush brush && brush.Color.A == 0) continue;
                path.Stroke = SelectionFrameBrush;
            }
        }

        private void HighlightGroupedShapes()
        {
            foreach (Grid grid in groupedGrids) HighlightShapeSelectionVisual(grid, GroupPreviewBorderTag);
        }

        private void RestoreGroupedShapes()
        {
            // Every grid on the sheet is scanned, not just those in groupedGrids, so frames left
            // on grids that have already dropped out of the group are removed as well.
            foreach (Grid grid in FlowSheet.Children.OfType<Grid>()) RemoveSelectionFrames(grid, GroupPreviewBorderTag);
        }

        private void HighlightGroupedAnnotations()
        {
            foreach (Grid grid in groupedAnnotations) HighlightShapeSelectionVisual(grid, GroupAnnotationPreviewTag);
        }

        private void RestoreGroupedAnnotations()
        {
            foreach (Grid grid in AnnotationSheet.Children.OfType<Grid>()) RemoveSelectionFrames(grid, GroupAnnotationPreviewTag);
        }

        private void HighlightGroupedConnectors()
        {
            foreach (DrawingItem connector in groupedConnectors) HighlightConnectorSelectionVisual(connector);
        }

        private void RestoreGroupedConnectors()
        {
            // Data[2] is the connector's name. Distinct makes ChangePipeColor run once per pipe
            // even when several grouped entries share that name.
            foreach (string name in groupedConnectors.Select(c => c.Data[2]).Distinct().ToList()) ChangePipeColor(name);
        }

        private void AddCanvasFrame(FrameworkElement target, string tag)
        {
            // The frame sits on the canvas next to the target, so the inherited -4 margin is
            // replaced by explicit 4 px offsets. For example, a label at (100, 50) sized 60 by 20
            // gets a frame at (96, 46) sized 68 by 28. The size comes from ActualWidth and
            // ActualHeight, so a target that has not yet been laid out gets an 8 by 8 frame.
            var frame = CreateSelectionFrame(tag);
            frame.Margin = new Thickness(0);
            frame.Width = target.ActualWidth + 8;
            frame.Height = target.ActualHeight + 8;
            Canvas.SetLeft(frame, Canvas.GetLeft(target) - 4);
            Canvas.SetTop(frame, Canvas.GetTop(target) - 4);
            FlowSheet.Children.Add(frame);
        }

        private void HighlightGroupedLabels()
        {
            // AddCanvasFrame has no duplicate check, so the old frames are removed first. Without
            // this, each re-highlight would add another set of frames.
            ClearGroupedLabelPreviewBoxesOnly();
            foreach (TextBox label in groupedLabels) AddCanvasFrame(label, GroupedLabelPreviewTag);
        }

        private void HighlightGroupedDataGrids()
        {
            ClearGroupedDataGridPreviewBoxesOnly();
            foreach (FrameworkElement table in groupedDataGrids) AddCanvasFrame(table, GroupedDataGridPreviewTag);
        }

        private void ClearGroupedLabelPreviewBoxesOnly() => RemoveSelectionFrames(FlowSheet, GroupedLabelPreviewTag);
        private void ClearGroupedDataGridPreviewBoxesOnly() => RemoveSelectionFrames(FlowSheet, GroupedDataGridPreviewTag);

        private void ClearGroupedLabels()
        {
            ClearGroupedLabelPreviewBoxesOnly();
            groupedLabels.Clear();
        }

        private void ClearGroupedDataGrids()
        {
            ClearGroupedDataGridPreviewBoxesOnly();
            groupedDataGrids.Clear();
        }

        // Before a label, table or annotation rubber band starts, every grouped selection is dropped.
        private void ClearAllDragSelections()
        {
            // Grouped shapes and connectors are left as they are. Labels, tables and annotations
            // each have their frames removed before their list is emptied.
            ClearGroupedLabels();
            ClearGroupedDataGrids();
            RestoreGroupedAnnotations();
            groupedAnnotations.Clear();
        }

        private bool IsLabelSelectedByRect(TextBox label, Rect selectionRect, bool isCrossingSelection) =>
            IsFrameworkSelectedByCadSelection(label, selectionRect, isCrossingSelection);

        private bool IsDataGridSelectedByRect(FrameworkElement table, Rect selectionRect, bool isCrossingSelection) =>
            IsFrameworkSelectedByCadSelection(table, selectionRect, isCrossingSelection);
    }
}
