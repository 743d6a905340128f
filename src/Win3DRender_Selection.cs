/*
 * Handles selection in the 3D viewport: focus after mouse clicks, the selected item grid and its
 * edit pipeline, group selection by Ctrl+A or by dragging a box, the item and group context menus,
 * and locating an item by name. These paths share the fields _selectedItem, _selected3DGroupItems,
 * _selected3DTag, _moveGizmoOwnerItem and the box selection flags. Every selection route ends in
 * Select3DItem or Apply3DGroupSelection, and Apply3DGroupSelection fills the grid through
 * ShowSelectedItemGrid. A grid edit passes through Beginning, which rejects a stale column, then
 * Committing, which checks numbers, then Committed or BulkEditCompleted, which leads to
 * CompleteSelectedGridEdit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using OBLELIX.Helpers;
using OBLELIX.Models;
using Vector3 = SharpDX.Vector3;
using WpfPoint = System.Windows.Point;

namespace OBLELIX
{
    /// <summary>
    /// Selection in the 3D view: the selected item grid, group and box selection, the item
    /// context menus and locating an item by name.
    /// </summary>
    public partial class Win3DRender
    {
        /// <summary>
        /// Keyboard focus goes back to the tabs, or to the viewport when the click was inside it,
        /// so the viewport's keys work again after typing in a box.
        /// </summary>
        private void Render3DWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Events whose source is not a DependencyObject are ignored, so focus stays where it
            // was.
            if (e.OriginalSource is not DependencyObject source)
                return;

            // Focus goes to the tabs first, so a click anywhere outside the viewport still takes
            // focus out of a text box.
            Keyboard.Focus(MainTabControl);

            // Walks up the visual tree from the clicked element; reaching view1 means the click
            // landed inside the viewport.
            for (DependencyObject parent = source; parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent == view1)
                {
                    // Queued at Input priority, so it runs after the current mouse event has been
                    // handled instead of inside it.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        view1.Focus();
                        Keyboard.Focus(view1);
                    }), System.Windows.Threading.DispatcherPriority.Input);
                    return;
                }
            }
        }

        /// <summary>
        /// Makes the item the selected item and shows its rows and 3D status; null clears both.
        /// </summary>
        private void ShowSelectedItemGrid(DrawingItem item)
        {
            // An item with fewer than three data slots (no Data[2]) is treated like null: the
            // selection, rows, status and error text are all cleared.
            if (item?.Data == null || item.Data.Count <= 2)
            {
                _selectedItem = null;
                selecteditemresultsR1VM.Rows.Clear();
                SelectedItemGridW.SetData(selecteditemresultsR1VM.Rows, Array.Empty<string>());
                StatusTextBlock.Text = "";
                StatusTextBlock.Background = Brushes.Transparent;
                ErrorDescriptionBox.Text = "";
                return;
            }

            // The grid gets one column keyed by Data[0]; SelectedGrid_CellEditBeginning compares
            // edits against that key.
            _selectedItem = item;
            SelectedGridWInitial(item);
            SelectedGridWAddRows(item);
            SelectedItemGridW.SetData(selecteditemresultsR1VM.Rows, new[] { item.Data[0] });
            ShowRenderingErrorUI(item);
        }

        /// <summary>
        /// Rebuilds the selected item rows when the item with this id (Data[0]) is the selected one.
        /// </summary>
        public void RefreshSelectedGridByItem(string id)
        {
            // Blank ids never match, and the comparison ignores case.
            if (_selectedItem?.Data == null || string.IsNullOrWhiteSpace(id) ||
                !string.Equals(_selectedItem.Data[0], id, StringComparison.OrdinalIgnoreCase))
                return;

            // Only the rows and status are rebuilt; the grid's column key set by
            // ShowSelectedItemGrid stays as it is.
            SelectedGridWAddRows(_selectedItem);
            ShowRenderingErrorUI(_selectedItem);
        }

        private void SelectedGrid_CellEditBeginning(object sender, WorkbookGridCellEditEventArgs e)
        {
            // The grid's column belongs to the selected item; a stale column is not edited.
            if (_selectedItem == null ||
                !string.Equals(e.ItemKey, _selectedItem.Data[0], StringComparison.OrdinalIgnoreCase))
                e.Cancel = true;
        }

        private void SelectedGrid_CellEditCommitting(object sender, WorkbookGridCellEditEventArgs e)
        {
            // A quantity row takes numbers only; blank and "<empty>" pass.
            if (!string.IsNullOrEmpty(e.Row.QuantityKey) && !e.Row.UseCombo && !e.Row.UseCheck &&
                !string.IsNullOrWhiteSpace(e.NewValue) && e.NewValue != "<empty>" &&
                !double.TryParse(e.NewValue, out _))
            {
                e.Cancel = true;
                MessageBox.Show(this,
                    $"The input value '{e.NewValue}' is not a number. Restoring the previous value.",
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void SelectedGrid_CellEditCommitted(object sender, WorkbookGridCellEditEventArgs e)
        {
            // A paste over several cells is completed once, in BulkEditCompleted.
            if (!e.IsBulkEdit)
                CompleteSelectedGridEdit();
        }

        private void SelectedGrid_BulkEditCompleted(object sender, WorkBookGridBulkEditEventArgs e)
        {
            // A bulk edit that touched no item does nothing.
            if (e.ItemKeys.Count > 0)
                CompleteSelectedGridEdit();
        }

        private void CompleteSelectedGridEdit()
        {
            // Works on the item that was selected when the edit finished.
            DrawingItem item = _selectedItem;
            if (item == null)
                return;

            // The rows write the display slots (997, 981, 1013...); the body is built from the
            // stored ones (1997, 1981, 2013...), so the kind's conversion runs first.
            switch (GetItemTypeKey(item))
            {
                case "pits": a3dsWindows.pitsCalculations1(item); break;
                case "floo": a3dsWindows.flooCalculations1(item); break;
                case "tlor": a3dsWindows.tlorCalculations1(item); break;
                case "rack": a3dsWindows.rackCalculations1(item); break;
                case "wayp": a3dsWindows.waypCalculations1(item); break;
                case "prli": new LineCalculation().prliCalculations1(item); break;
                case "prnn": new LineCalculation().prnnCalculations1(item); break;
                // Kinds not listed above use the generic LineCalculation.Calculations1.
                default: LineCalculation.Calculations1(item); break;
            }

            // Shapes and connectors are redrawn by different routines; other kinds get no 3D
            // refresh.
            if (IsShapeItem(item))
                RefreshShape3D(AllItems, item, true, true);
            else if (IsConnectorItem(item))
                RefreshConnector3D(AllItems, item);

            // The rows are rebuilt last, after the item window, workbook, error check and dirty
            // mark, so they show the converted values and the new status.
            RefreshOpenItemWindow(item);
            WorkbookUpdateByType(GetItemTypeKey(item), item);
            CheckErrorUpdateRunButtonScheduled(item);
            // The dirty label uses the item's name slot, Data[2].
            WinHelper.MarkDirty($"3D selected item edit ({GetData(item, 2)})");
            RefreshSelectedGridByItem(item.Data[0]);
        }

        /// <summary>
        /// Selects the items as one group. The anchor (or else the last item) becomes the
        /// selected item and, when a shape, the owner of the group gizmo.
        /// </summary>
        private void Apply3DGroupSelection(List<DrawingItem> items, DrawingItem anchor)
        {
            // A null list counts as empty. A group of zero or one item falls back to single
            // selection, and an empty group selects null, which clears everything.
            List<DrawingItem> group = GetUnique3DSelectableItems(items ?? new List<DrawingItem>());
            if (group.Count <= 1)
            {
                Select3DItem(group.FirstOrDefault());
                return;
            }

            // The list is filled in place, so anything holding _selected3DGroupItems sees the new
            // group.
            _selected3DGroupItems.Clear();
            _selected3DGroupItems.AddRange(group);

            // The anchor is matched by tag, ignoring case, not by reference. An anchor outside the
            // group gives null here, so the last item becomes active.
            DrawingItem active = anchor != null
                ? group.FirstOrDefault(x => string.Equals(Get3DItemTag(x), Get3DItemTag(anchor), StringComparison.OrdinalIgnoreCase))
                : null;
            active ??= group.Last();

            ShowSelectedItemGrid(active);
            _selected3DTag = Get3DItemTag(active);
            // A connector as the active item leaves the gizmo owner unchanged.
            if (IsShapeItem(active))
                _moveGizmoOwnerItem = active;

            RestoreCurrent3DSelectionHighlight();
            RefreshSelectionAppearance();
        }

        /// <summary>Ctrl+A: every shape and connector shown by the current filter.</summary>
        private void SelectAllVisible3DItems()
        {
            if (AllItems == null)
                return;

            // Only items that can join a group and whose tag the current filter shows are taken.
            List<DrawingItem> visible = AllItems
                .Where(x => Is3DGroupSelectableItem(x) && IsTagVisibleInCurrentFilter(Get3DItemTag(x)))
                .ToList();

            if (visible.Count == 0)
                return;

            // The current selected item is passed as anchor, so it stays active when it is among
            // the visible ones.
            Apply3DGroupSelection(visible, _selectedItem);
            view1.InvalidateRender();
        }

        private void ShowMoveGizmoManualPanelForGroup(DrawingItem anchorItem)
        {
            ShowMoveGizmoManualPanel(anchorItem);

            // Only shapes are counted. For example, four shapes and a connector give the title
            // "(+3)", and the title changes only while the panel is visible.
            int count = GetUnique3DShapeItems(_selected3DGroupItems).Count;
            if (count > 1 && MoveGizmoManualPanel.Visibility == Visibility.Visible)
                MoveGizmoManualTitle.Text = $"Location : {Get3DItemTag(anchorItem)} (+{count - 1})";
        }

        /// <summary>
        /// Ends a box selection. A click without a drag clears the selection; a drag selects the
        /// shapes and connectors whose bounds centre projects inside the box.
        /// </summary>
        private void FinishBoxSelect(WpfPoint endView)
        {
            // The drag state is read before the flags are reset, because the reset would erase it.
            bool wasDragging = _isBoxSelecting;
            _isBoxSelectPending = false;
            _isBoxSelecting = false;
            BoxSelectRect.Visibility = Visibility.Collapsed;
            view1.ReleaseMouseCapture();

            if (!wasDragging)
            {
                Select3DItem(null);
                return;
            }

            // A collapsed viewport, a missing camera or no items leave the previous selection
            // untouched.
            float w = (float)view1.ActualWidth;
            float h = (float)view1.ActualHeight;
            if (w <= 1f || h <= 1f || view1.Camera == null || AllItems == null)
                return;

            var viewMatrix = view1.Camera.CreateViewMatrix();
            // The projection uses the viewport's aspect ratio, w / h, so the projected points
            // match the screen.
            var projection = view1.Camera.CreateProjectionMatrix(w / h);
            var viewport = new SharpDX.Viewport(0, 0, (int)w, (int)h);
            // Rect built from two corners is normalised, so the box works in any drag direction.
            var rect = new Rect(_boxSelectStartView, endView);

            var picked = new List<DrawingItem>();
            foreach (DrawingItem item in AllItems.Where(Is3DGroupSelectableItem))
            {
                string tag = Get3DItemTag(item);
                if (string.IsNullOrWhiteSpace(tag) || !IsTagVisibleInCurrentFilter(tag))
                    continue;

                // Both branches write the same bounds variable, so the code below does not care
                // about the item's kind.
                bool hasBounds = IsConnectorItem(item)
                    ? TryGetConnectorBounds3D(item, out Bounds3D bounds)
                    : TryGetShapeBounds3D(item, out bounds);
                if (!hasBounds)
                    continue;

                Point3D c = bounds.Center;
                // The bounds centre is projected with an identity world matrix, since it is
                // already in world coordinates.
                var screen = viewport.Project(new Vector3((float)c.X, (float)c.Y, (float)c.Z), projection, viewMatrix, SharpDX.Matrix.Identity);
                // Depth in 0..1 keeps only points between the near and far planes. Only the centre
                // is tested, so an item partly inside the box counts only when its centre is
                // inside.
                if (screen.Z >= 0f && screen.Z <= 1f && rect.Contains(screen.X, screen.Y))
                    picked.Add(item);
            }

            // With a null anchor the last picked item becomes active. When nothing was picked, the
            // selection is cleared.
            Apply3DGroupSelection(picked, null);
            view1.InvalidateRender();
        }

        private Fluent.ContextMenu Build3DContextMenu(DrawingItem item, Vector3? rightClickWorldPoint)
        {
            // No item means no menu, and callers get null.
            if (item == null)
                return null;

            var menu = new Fluent.ContextMenu();

            var open = new Fluent.MenuItem { Header = "Open" };
            open.Click += async (_, __) => await OpenOrFocus3DItemWindowAsync(item);
            menu.Items.Add(open);

            // Add Way Point is offered only for connectors whose Data[1] starts with prli or prnn,
            // ignoring case.
            string family = GetData(item, 1);
            if (IsConnectorItem(item) &&
                (family.StartsWith("prli", StringComparison.OrdinalIgnoreCase) ||
                 family.StartsWith("prnn", StringComparison.OrdinalIgnoreCase)))
            {
                var addWayPoint = new Fluent.MenuItem { Header = "Add Way Point" };
                // The right-click point is captured when the menu is built and may be null.
                addWayPoint.Click += (_, __) => AddWayPointOnPipeByRightClick(item, rightClickWorldPoint);
                menu.Items.Add(addWayPoint);
            }

            var hide = new Fluent.MenuItem { Header = "Hide" };
            hide.Click += (_, __) => HideItemsInCurrent3DFilter(new[] { item });
            menu.Items.Add(hide);

            var delete = new Fluent.MenuItem { Header = "Delete" };
            delete.Click += (_, __) => DeleteSelected3DItemFrom3DWindow(item, true);
            menu.Items.Add(delete);

            return menu;
        }

        private Fluent.ContextMenu Build3DGroupContextMenu(DrawingItem item)
        {
            var menu = new Fluent.ContextMenu();

            var hide = new Fluent.MenuItem { Header = "Hide Selected" };
            // The group is copied when the item is clicked, not when the menu is built, so it acts
            // on the group selected at that moment.
            hide.Click += (_, __) => HideItemsInCurrent3DFilter(_selected3DGroupItems.ToList());
            menu.Items.Add(hide);

            var delete = new Fluent.MenuItem { Header = "Delete Selected" };
            delete.Click += (_, __) => DeleteSelected3DGroupFrom3DWindow();
            menu.Items.Add(delete);

            return menu;
        }

        /// <summary>
        /// Selects the item with this name (Data[2]) and moves the camera onto it, keeping the
        /// viewing direction.
        /// </summary>
        public void LocateByNameon3DView(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || AllItems == null || view1 == null)
                return;

            // The name is trimmed and compared ignoring case; the first match wins.
            DrawingItem item = AllItems.FirstOrDefault(x =>
                x?.Data != null && x.Data.Count > 2 &&
                string.Equals(x.Data[2], name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (item == null)
                return;

            // The item is selected even when it has no bounds; the camera then stays where it is.
            Select3DItem(item);

            bool hasBounds = IsConnectorItem(item)
                ? TryGetConnectorBounds3D(item, out Bounds3D bounds)
                : TryGetShapeBounds3D(item, out bounds);

            if (hasBounds && view1.Camera != null)
            {
                // For example, extents 4, 2 and 10 give size 10, distance 25 and an orthographic
                // width of 20. Tiny items still get a distance and width of at least 1.
                double size = Math.Max(bounds.ExtX, Math.Max(bounds.ExtY, bounds.ExtZ));
                double distance = Math.Max(size * 2.5, 1.0);
                Vector3D dir = view1.Camera.LookDirection;
                // A zero-length look direction cannot be normalised, so straight down −Z is used
                // instead.
                if (dir.Length < 1e-9)
                    dir = new Vector3D(0, 0, -1);
                dir.Normalize();

                // The camera steps back from the centre by distance, and a look vector of that
                // length ends exactly at the centre.
                view1.Camera.Position = bounds.Center - dir * distance;
                view1.Camera.LookDirection = dir * distance;
                // An orthographic view's zoom comes from its width, not its distance, so the width
                // is set to frame the item.
                if (view1.Camera is HelixToolkit.Wpf.SharpDX.OrthographicCamera ortho)
                    ortho.Width = Math.Max(size * 2.0, 1.0);

                UpdateCameraPositionText();
            }

            // Redraws even without bounds, so the new selection shows.
            view1.InvalidateRender();
        }
    }
}
