/*
 * Name-label text boxes and result tables are dragged across the flowsheet canvas. Mouse-down
 * records the pointer and each moving element's start point, mouse-move shifts every element by
 * the same delta once past the system drag threshold, and mouse-up writes the final positions into
 * the items' Data. Labels and tables keep separate start-position maps but share one drag flag. A
 * helper also places a new palette shape together with its label and tables.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OBLELIX.Helpers;
using OBLELIX.Models;
using TextBox = System.Windows.Controls.TextBox;

namespace OBLELIX
{
    /// <summary>
    /// Name labels and result tables are moved by dragging; a label or table that is part of a
    /// grouped selection moves the whole group. The new top-left is saved in slot 401 (label) or
    /// 411 (table) of the item named by the element's Tag.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Becomes true only once movement passes the drag threshold; a click that never moves
        /// leaves it false, so mouse-up saves nothing and the label stays editable.
        /// </summary>
        private bool _isDraggingLabelOrTable;

        private void Label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox label) return;
            selectedLabel = label;
            labelMouseOffset = e.GetPosition(FlowSheet);
            isDraggingGroupedLabels = groupedLabels.Contains(label);
            groupedLabelStartPositions.Clear();
            // A label outside the group moves alone through a one-member list; start points are
            // captured here so every move is applied from the original position rather than
            // accumulated.
            foreach (TextBox member in isDraggingGroupedLabels ? groupedLabels : new() { label })
                groupedLabelStartPositions[member] = new Point(Canvas.GetLeft(member), Canvas.GetTop(member));
            _isDraggingLabelOrTable = false;
        }

        private void Label_MouseMove(object sender, MouseEventArgs e)
        {
            if (sender is not TextBox label || e.LeftButton != MouseButtonState.Pressed || groupedLabelStartPositions.Count == 0) return;
            Vector delta = e.GetPosition(FlowSheet) - labelMouseOffset;
            // Until the pointer has travelled at least the system drag distance in any direction,
            // the move is ignored so a plain click still reaches the text box.
            if (!_isDraggingLabelOrTable && delta.Length < SystemParameters.MinimumHorizontalDragDistance) return;
            if (!_isDraggingLabelOrTable)
            {
                _isDraggingLabelOrTable = true;
                // Mouse capture starts only when a drag begins, and it keeps move events arriving
                // when the pointer leaves the label.
                label.CaptureMouse();
            }
            // Each member moves by the same delta, e.g. start 100,50 with delta 10,-5 gives
            // 110,45.
            foreach (var (member, start) in groupedLabelStartPositions.Select(p => (p.Key, p.Value)))
            {
                Canvas.SetLeft(member, start.X + delta.X);
                Canvas.SetTop(member, start.Y + delta.Y);
            }
            HighlightGroupedLabels();
            e.Handled = true;
        }

        private void Label_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox label) return;
            if (_isDraggingLabelOrTable)
            {
                label.ReleaseMouseCapture();
                // Every member that moved gets its position saved to slot 401, but only after a
                // real drag.
                foreach (TextBox member in groupedLabelStartPositions.Keys)
                    SaveElementPosition(member, 401);
                WinHelper.MarkDirty("Label moved");
                e.Handled = true;
            }
            _isDraggingLabelOrTable = false;
            isDraggingGroupedLabels = false;
            // Clearing the map makes a later MouseMove without a preceding press return early
            // through the Count check.
            groupedLabelStartPositions.Clear();
        }

        private void DataGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement table) return;
            selectedDataGrid = table;
            datagridMouseOffset = e.GetPosition(FlowSheet);
            isDraggingGroupedDataGrids = groupedDataGrids.Contains(table);
            groupedDataGridStartPositions.Clear();
            foreach (FrameworkElement member in isDraggingGroupedDataGrids ? groupedDataGrids : new() { table })
                groupedDataGridStartPositions[member] = new Point(Canvas.GetLeft(member), Canvas.GetTop(member));
            _isDraggingLabelOrTable = false;
            // Tables capture the mouse and mark the event handled at once, unlike labels, which
            // capture only after the drag threshold is passed.
            table.CaptureMouse();
            e.Handled = true;
        }

        private void DataGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || groupedDataGridStartPositions.Count == 0) return;
            Vector delta = e.GetPosition(FlowSheet) - datagridMouseOffset;
            // Once dragging has started, the threshold check is skipped so small moves still
            // follow the pointer.
            if (!_isDraggingLabelOrTable && delta.Length < SystemParameters.MinimumHorizontalDragDistance) return;
            _isDraggingLabelOrTable = true;
            foreach (var (member, start) in groupedDataGridStartPositions.Select(p => (p.Key, p.Value)))
            {
                Canvas.SetLeft(member, start.X + delta.X);
                Canvas.SetTop(member, start.Y + delta.Y);
            }
            HighlightGroupedDataGrids();
        }

        private void DataGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Capture is released whether or not a drag happened, since it was taken on press.
            if (sender is FrameworkElement table) table.ReleaseMouseCapture();
            if (_isDraggingLabelOrTable)
            {
                foreach (FrameworkElement member in groupedDataGridStartPositions.Keys)
                    SaveElementPosition(member, 411);
                WinHelper.MarkDirty("Table moved");
            }
            _isDraggingLabelOrTable = false;
            isDraggingGroupedDataGrids = false;
            groupedDataGridStartPositions.Clear();
        }

        private void SaveElementPosition(FrameworkElement element, int positionIndex)
        {
            if (element.Tag is not string name) return;
            // The item is matched by name ignoring case and must have Data long enough for the
            // slot; a non-string Tag or no match leaves nothing saved. The stored form is
            // invariant "left,top" with two decimals, e.g. "110.00,45.00".
            var item = AllItems.FirstOrDefault(i => i.Data.Count > positionIndex && string.Equals(i.Data[2], name, StringComparison.OrdinalIgnoreCase));
            if (item != null)
                item.Data[positionIndex] = FormattableString.Invariant($"{Canvas.GetLeft(element):F2},{Canvas.GetTop(element):F2}");
        }

        // A label leaving selection shows its item's name again, dropping unapplied typing.
        private void RestoreLabelDisplayText(TextBox label)
        {
            label.Text = label.Tag?.ToString() ?? "";
            label.Select(0, 0);
        }

        /// <summary>
        /// Places a palette shape with its top-left at the given point, as a palette drop does.
        /// </summary>
        private Grid CreatePaletteShapeCore(string shapeType, string userShapeId, ShapeDefinition shapeDef, Point topLeft)
        {
            DrawingItem newItem = DrawingItem.CreateNew(shapeType, shapeDef, topLeft, AllItems);
            SetDrawingItemUserShapeId(newItem, userShapeId);
            // Data[101] gets the top-left, and Data[111] gets the top-left plus the two
            // comma-separated invariant numbers in Data[114]; e.g. 100,50 with 30,20 gives
            // "130.00,70.00".
            newItem.Data[101] = FormattableString.Invariant($"{topLeft.X:F2},{topLeft.Y:F2}");
            string[] halfSize = newItem.Data[114].Split(',');
            newItem.Data[111] = FormattableString.Invariant($"{topLeft.X + double.Parse(halfSize[0], System.Globalization.CultureInfo.InvariantCulture):F2},{topLeft.Y + double.Parse(halfSize[1], System.Globalization.CultureInfo.InvariantCulture):F2}");

            Grid box = AddOrUpdateShapeUI(newItem, shapeDef, true);
            calc.SelectConnectorCalculationDirection(AllItems, null);
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
            WinHelper.MarkDirty("Shape new added from palette");
            selectedElement = box;

            // The old label is removed first, then AddShapeLabel with false places it under the
            // block and stores that default position in slot 401.
            DelShapeLabel(newItem.Data[2]);
            AddShapeLabel(newItem.Data[2], false);
            RefreshPressureDataGrid(newItem.Data[2]);
            RefreshDataGrid(newItem.Data[2], false, true);
            // The preview update is queued at idle priority so it runs after the dispatcher's
            // pending work for the newly added shape.
            Dispatcher.BeginInvoke(new Action(() => UpdatePreviewBox(selectedElement)), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            return box;
        }
    }
}
