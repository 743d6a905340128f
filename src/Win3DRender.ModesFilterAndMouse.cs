/*
 * Handles the 3D view window's interaction modes, its tag filter presets and its left-button mouse
 * routing. Pan and select mode, move mode and snap mode share the flags _isPanMode, _isSelectMode
 * and _isPanning. SetInteractionMode, ApplyMoveModeCameraLock and MoveModeCheckBox_Click keep
 * these flags, the toolbar toggles and the camera's rotation state in step. Filter presets are
 * FilterCheckedState JSON stored in UserSetItem.Data slots 271 to 280, and slot 270 names the
 * active one. Hiding items subtracts their tags from that preset. The mouse down, move and up
 * handlers each test the same chain of states in priority order, so a drag begun on press is
 * continued and committed by the matching branch.
 */
using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.Wpf.SharpDX.Elements2D;
using Microsoft.Win32;
using OBLELIX.Helpers;
using OBLELIX.Models;
using SharpDX;
using SharpDX.Direct3D11;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Xml.Linq;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ColorConverter = System.Windows.Media.ColorConverter;
using Control = System.Windows.Controls.Control;
using FlowDirection = System.Windows.FlowDirection;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using Vector3 = SharpDX.Vector3;

namespace OBLELIX
{
    public partial class Win3DRender : Window
    {
        /// <summary>
        /// Brings the camera in line with move mode. While move mode is on, it forces select mode,
        /// locks rotation and zooms toward the pointer. Otherwise it restores rotation from
        /// _isPanMode. It does nothing while view1 is null.
        /// </summary>
        private void ApplyMoveModeCameraLock()
        {
            if (view1 == null)
                return;

            // Move mode overrides pan. Clearing _isPanning and unchecking BtnPan stops any pan
            // drag that is in progress, so the toolbar matches the forced select mode.
            if (IsMoveModeActive)
            {
                _isPanMode = false;
                _isSelectMode = true;
                _isPanning = false;

                BtnPan.IsChecked = false;
                BtnSelect.IsChecked = true;

                // Drops the capture a pan press takes in View1_MouseLeftButtonDown, because the
                // button-up that would normally release it may not take the pan branch any more.
                view1.ReleaseMouseCapture();

                // 핵심: 회전 잠금
                view1.IsRotationEnabled = false;

                // Move Mode에서는 마우스 휠 확대/축소를 마우스 포인터 방향으로 진행
                view1.ZoomAroundMouseDownPoint = true;
                view1.Cursor = System.Windows.Input.Cursors.Arrow;
                return;
            }

            // 일반 모드로 돌아갈 때만 기존 회전 상태 복구
            view1.IsRotationEnabled = !_isPanMode;
            // Uses the same cursor rule as SetInteractionMode: Hand in pan mode, Arrow otherwise.
            view1.Cursor = _isPanMode ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        }


        /// <summary>
        /// Acts only while move mode is on. The plane name comes from the toggle button's Tag and
        /// falls back to "Top" when Tag is null. Setting Handled stops the click from bubbling
        /// further.
        /// </summary>
        private void MovePlanButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsMoveModeActive)
                return;

            var btn = sender as System.Windows.Controls.Primitives.ToggleButton;
            if (btn == null)
                return;

            string plane = btn.Tag?.ToString() ?? "Top";
            ApplyMoveModePlan(plane);
            e.Handled = true;
        }

        /// <summary>
        /// Returns false only when the active preset has saved state and none of its trimmed
        /// entries matches the tag, ignoring case. A blank tag, a blank slot, unsaved state or JSON
        /// that fails to parse all count as visible. The tag argument itself is not trimmed before
        /// the comparison.
        /// </summary>
        private bool IsTagVisibleInCurrentFilter(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
                return true;

            // Slot 270 holds the active preset's slot number, which is accepted only from 271 to
            // 280. For example, Data[270]="275" selects slot 275, while "300", "abc" or a
            // too-short list fall back to 271. GetCurrent3DFilterStoreIndex repeats this rule.
            int filterIndex = 271;

            if (AppSettings.GlobalProjectData.UserSetItem.Data.Count > 270
                && int.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[270], out int parsedIndex)
                && parsedIndex >= 271 && parsedIndex <= 280)
                filterIndex = parsedIndex;

            // Pads the shared list with empty strings so the read below stays in range. This grows
            // AppSettings data as a side effect.
            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= filterIndex)
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");

            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[filterIndex];

            if (string.IsNullOrWhiteSpace(raw))
                return true;

            try
            {
                // Any deserialization exception lands in the catch, which treats the tag as
                // visible.
                FilterCheckedState state = JsonSerializer.Deserialize<FilterCheckedState>(raw);

                if (state == null || !state.HasSavedState)
                    return true;

                return (state.SelectedTags ?? new List<string>())
                    .Any(x => string.Equals(x?.Trim(), tag, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns null when the slot is blank, unsaved or unreadable, so callers can tell "no
        /// preset" apart from a saved preset with no checked tags, which yields an empty set.
        /// Entries are trimmed, blanks are dropped and the set ignores case.
        /// </summary>
        private HashSet<string> GetSelectedTagsFromPreset(int storeIndex)
        {
            // Padding keeps the index read below in range for any non-negative storeIndex.
            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= storeIndex)
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");

            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[storeIndex];

            if (string.IsNullOrWhiteSpace(raw))
                return null;

            try
            {
                FilterCheckedState state = JsonSerializer.Deserialize<FilterCheckedState>(raw);

                if (state == null || !state.HasSavedState)
                    return null;

                return new HashSet<string>(
                    (state.SelectedTags ?? new List<string>())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Select(x => x.Trim()),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Intersects the Tags of elements now in view1.Items with the tags (Data[2]) of AllItems.
        /// Scene elements whose Tag matches no item are dropped. Results are trimmed and compared
        /// ignoring case. view1 must already exist here.
        /// </summary>
        private HashSet<string?> GetCurrentVisible3DItemTags()
        {
            HashSet<string> validTags = new HashSet<string>(
                AllItems
                    .Where(x => x != null
                             && x.Data != null
                             && x.Data.Count > 2
                             && !string.IsNullOrWhiteSpace(x.Data[2]))
                    .Select(x => x.Data[2].Trim()),
                StringComparer.OrdinalIgnoreCase);

            return new HashSet<string?>(
                view1.Items
                    .Select(x => x.Tag?.ToString())
                    .Where(tag => !string.IsNullOrWhiteSpace(tag) && validTags.Contains(tag.Trim()))
                    .Select(tag => tag.Trim()),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same slot choice and padding as IsTagVisibleInCurrentFilter, so the returned
        /// index can always be used directly on UserSetItem.Data.
        /// </summary>
        private int GetCurrent3DFilterStoreIndex()
        {
            int filterIndex = 271;

            if (AppSettings.GlobalProjectData.UserSetItem.Data.Count > 270
                && int.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[270], out int parsedIndex)
                && parsedIndex >= 271 && parsedIndex <= 280)
                filterIndex = parsedIndex;

            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= filterIndex)
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");

            return filterIndex;
        }

        /// <summary>
        /// Collects the tags to remove from a preset: each item's own tag, plus, for connector
        /// items, the tags of waypoint items linked to that connector. A waypoint links when its
        /// Data[0] starts with "3DA", its Data[1] starts with "wayp", and its Data[91] equals the
        /// connector's trimmed Data[0], ignoring case.
        /// </summary>
        private HashSet<string?> GetFilterHideTags(IEnumerable<DrawingItem> items)
        {
            HashSet<string> hideTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (DrawingItem item in items)
            {
                // Items with fewer than three fields have no tag slot and are skipped.
                if (item?.Data == null || item.Data.Count <= 2)
                    continue;

                // 항목 자체의 tag
                string ownTag = item.Data[2]?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(ownTag))
                    hideTags.Add(ownTag);

                // connector인 경우 연결된 waypoint tag도 함께 숨김
                if (IsConnectorItem(item))
                {
                    string pipeId = item.Data[0]?.Trim() ?? "";

                    if (!string.IsNullOrWhiteSpace(pipeId))
                    {
                        // The Count > 92 test keeps the Data[91] lookup in range.
                        foreach (DrawingItem waypoint in AllItems.Where(x => x?.Data != null
                                                                          && x.Data.Count > 92
                                                                          && x.Data[0].StartsWith("3DA", StringComparison.OrdinalIgnoreCase)
                                                                          && x.Data[1].StartsWith("wayp", StringComparison.OrdinalIgnoreCase)
                                                                          && string.Equals(x.Data[91]?.Trim(), pipeId, StringComparison.OrdinalIgnoreCase)))
                        {
                            string wayTag = waypoint.Data[2]?.Trim() ?? "";

                            if (!string.IsNullOrWhiteSpace(wayTag))
                                hideTags.Add(wayTag);
                        }
                    }
                }
            }

            return hideTags;
        }

        /// <summary>
        /// Removes the given items' tags, and the tags of waypoints linked to connectors, from the
        /// active preset and writes it back as JSON. It then clears the selection and gizmo and
        /// hides each item's visual.
        /// </summary>
        private void HideItemsInCurrent3DFilter(IEnumerable<DrawingItem> items)
        {
            // Keeps one item per trimmed tag, ignoring case. For example, items tagged "P-1" and
            // "p-1 " collapse to the first of them. Items with a blank tag all share the "" group,
            // and the later Where drops it.
            List<DrawingItem> selectedItems = items
                .Where(x => x?.Data != null && x.Data.Count > 2)
                .GroupBy(x => x.Data[2]?.Trim() ?? "", StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .Where(x => !string.IsNullOrWhiteSpace(x.Data[2]))
                .ToList();

            // When no item carries a tag, the method returns before touching the preset or the
            // view.
            if (selectedItems.Count == 0)
                return;

            int filterIndex = GetCurrent3DFilterStoreIndex();

            HashSet<string?> hideTags = GetFilterHideTags(selectedItems);

            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[filterIndex];

            FilterCheckedState state;

            try
            {
                // A blank or unparseable slot starts from a new state instead of aborting the
                // hide.
                state = string.IsNullOrWhiteSpace(raw)
                    ? new FilterCheckedState()
                    : JsonSerializer.Deserialize<FilterCheckedState>(raw) ?? new FilterCheckedState();
            }
            catch
            {
                state = new FilterCheckedState();
            }

            // 프리셋이 아직 저장되지 않은 경우 현재 3D에 있는 대상은 모두 체크된 상태를 기준으로 만들고, 그 위에 선택 항목만 숨김 처리
            if (!state.HasSavedState)
            {
                // An existing title is kept. Otherwise the title is built from the slot, so slot
                // 273 becomes "Filter 3".
                state.Title = string.IsNullOrWhiteSpace(state.Title)
                    ? $"Filter {filterIndex - 270}"
                    : state.Title;

                state.HasSavedState = true;

                // Without this baseline, a preset saved with an empty list would make
                // IsTagVisibleInCurrentFilter report every tag hidden. Seeding it with every
                // tagged SHP, CON or 3DA item means the hide subtracts from "all shown".
                state.SelectedTags = AllItems
                    .Where(x => x?.Data != null
                             && x.Data.Count > 2
                             && !string.IsNullOrWhiteSpace(x.Data[2])
                             && (x.Data[0].StartsWith("SHP", StringComparison.OrdinalIgnoreCase)
                                 || x.Data[0].StartsWith("CON", StringComparison.OrdinalIgnoreCase)
                                 || x.Data[0].StartsWith("3DA", StringComparison.OrdinalIgnoreCase)))
                    .Select(x => x.Data[2].Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            if (state.SelectedTags == null)
                state.SelectedTags = new List<string>();

            // Trims entries, drops blanks and hidden tags, removes duplicates ignoring case, and
            // sorts them, so the stored list has a stable, ordered form.
            state.SelectedTags = state.SelectedTags
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Where(x => !hideTags.Contains(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            AppSettings.GlobalProjectData.UserSetItem.Data[filterIndex] =
                JsonSerializer.Serialize(state);

            // Selection highlight, gizmo and manual panel are cleared before any visual is hidden,
            // so none of them stays attached to a hidden item.
            ClearSelectionHighlight();
            ClearMoveGizmo();
            HideMoveGizmoManualPanel();

            foreach (DrawingItem item in selectedItems)
            {
                HideItemVisualOnly(item);
            }

            ShowSelectedItemGrid(null);

            // Selection fields are reset after the item grid has been cleared with null.
            _selectedItem = null;
            _selected3DTag = "";
            _selected3DGroupItems.Clear();

            view1.InvalidateRender();

            // The dirty key carries the number of distinct tagged items, so hiding 3 marks
            // "3D_ContextMenu_Hide_3".
            WinHelper.MarkDirty($"3D_ContextMenu_Hide_{selectedItems.Count}");
        }

        /// <summary>
        /// Opens Win3DRouteLock over the full item list, owned by this window, through
        /// WinHelper.ShowDialogWithShake.
        /// </summary>
        private void RouteLock_Click(object sender, RoutedEventArgs e)
        {
            Win3DRouteLock routeLock = new Win3DRouteLock(AllItems)
            {
                Owner = this
            };

            WinHelper.ShowDialogWithShake(routeLock);
        }

        /// <summary>
        /// Both flags read false while viewModel is null.
        /// </summary>
        private bool IsMoveModeActive => viewModel?.IsMoveMode == true;
        private bool IsSnapModeActive => viewModel?.IsSnapMode == true;

        /// <summary>
        /// The single switch between pan and select. Any pan drag ends and mouse capture is
        /// released. Rotation is enabled only in select mode outside move mode.
        /// </summary>
        private void SetInteractionMode(bool panMode)
        {
            HideHoverTable3D();

            // A pan request during move mode becomes select. Clicking Pan then leaves BtnPan
            // unchecked and BtnSelect checked.
            if (IsMoveModeActive)
                panMode = false;

            _isPanMode = panMode;
            _isSelectMode = !panMode;

            BtnPan.IsChecked = panMode;
            BtnSelect.IsChecked = !panMode;

            _isPanning = false;
            view1.ReleaseMouseCapture();

            view1.IsRotationEnabled = !panMode && !IsMoveModeActive;
            view1.Cursor = panMode
                ? System.Windows.Input.Cursors.Hand
                : System.Windows.Input.Cursors.Arrow;

            view1.Focus();
        }

        private void BtnPan_Click(object sender, RoutedEventArgs e)
        {
            SetInteractionMode(true);
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            SetInteractionMode(false);
        }

        /// <summary>
        /// Copies the checkbox into viewModel.IsMoveMode. While a reference image is being edited,
        /// the change is refused and the checkbox is reset. A direct drag in progress is ended
        /// before the new mode takes effect.
        /// </summary>
        private void MoveModeCheckBox_Click(object sender, RoutedEventArgs e)
        {
            HideHoverTable3D();

            if (viewModel == null)
                return;

            if (_isReferenceImageEditMode)
            {
                MoveModeCheckBox.IsChecked = false;
                viewModel.IsMoveMode = false;
                return;
            }

            viewModel.IsMoveMode = MoveModeCheckBox.IsChecked == true;

            if (_isMoveModeDirectDragging)
                EndMoveModeDirectDrag(false);

            if (viewModel.IsMoveMode)
            {
                // Runs after IsMoveMode is set, so SetInteractionMode sees move mode and keeps
                // rotation disabled.
                SetInteractionMode(false);
                ApplyMoveModePlan("Top");
                // A gizmo is shown only when the selection is a shape item, and the local
                // coordinate system is cleared first.
                if (_selectedItem != null && IsShapeItem(_selectedItem))
                {
                    ClearLocalCoordinateSystem();
                    ShowMoveGizmoForItem(_selectedItem);
                    ShowMoveGizmoManualPanel(_selectedItem);
                }
            }
            else
            {
                EndMoveModeDirectDrag(false);
                ClearMoveGizmo();
                UpdateMovePlanToggleButtons("");

                // Leaving move mode restores rotation from _isPanMode, matching
                // ApplyMoveModeCameraLock's non-move branch.
                view1.IsRotationEnabled = !_isPanMode;
                view1.Cursor = _isPanMode
                    ? System.Windows.Input.Cursors.Hand
                    : System.Windows.Input.Cursors.Arrow;
            }

            UpdateModeStatusOverlay();
            view1.Focus();
        }

        /// <summary>
        /// Delegates to the application's MainWindow and passes this window. Nothing happens if the
        /// main window is not a MainWindow.
        /// </summary>
        private void OpenPipeRenderingOption_Click(object sender, RoutedEventArgs e)
        {
            MainWindow? main = Application.Current.MainWindow as MainWindow;

            if (main == null)
                return;

            main.OpenPipeRenderingOption(this);
        }

        /// <summary>
        /// Copies the checkbox into viewModel.IsSnapMode, then refreshes the mode overlay.
        /// </summary>
        private void SnapModeCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel == null)
                return;

            viewModel.IsSnapMode = SnapModeCheckBox.IsChecked == true;
            UpdateModeStatusOverlay();
            view1.Focus();
        }

        /// <summary>
        /// Routes a left press in priority order: reference image edit, palette placement, pan,
        /// move mode, gizmo axis, then selection. It is async void only so a double-click can await
        /// opening the item window.
        /// </summary>
        private async void View1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isReferenceImageEditMode)
            {
                HideHoverTable3D(); view1.Focus();
                System.Windows.Input.Keyboard.Focus(view1);
                HandleReferenceImageLeftButtonDown(e);
                return;
            }

            // A press places the palette shape at the world point under the cursor and leaves
            // placement mode. If no world point is found, the mode stays on and the click is still
            // swallowed.
            if (_is3DPalettePlacementMode)
            {
                Point pp = e.GetPosition(view1);

                if (TryGetDropWorldPoint(pp, out Vector3 placePoint))
                {
                    string shapeType = _3DPalettePlacementShapeType;
                    Add3DPaletteItem(shapeType, placePoint);
                    Cancel3DPalettePlacement();
                }

                e.Handled = true;
                return;
            }

            HideHoverTable3D(); view1.Focus();
            System.Windows.Input.Keyboard.Focus(view1);

            // Capture keeps move and up events coming to view1 even when the pointer leaves it.
            // The pan branch of View1_MouseLeftButtonUp releases it.
            if (_isPanMode)
            {
                _isPanning = true;
                _panStart = e.GetPosition(view1);
                view1.CaptureMouse();
                view1.Cursor = System.Windows.Input.Cursors.Hand;
                e.Handled = true;
                return;
            }

            // Move mode handling gets the click first and returns true when it consumed it.
            if (TryHandleMoveModeLeftButtonDown(e))
                return;

            if (!_isSelectMode)
                return;

            Point pos = e.GetPosition(view1);

            // The gizmo is hit-tested before items, so pressing an axis that lies over an item
            // starts a drag instead of changing the selection.
            string gizmoHitTag = GetHitMoveGizmoTag(pos);

            if (TryHandleMoveGizmoAxisClick(gizmoHitTag))
            {
                BeginMoveGizmoDrag(pos);
                e.Handled = true;
                return;
            }

            DrawingItem? clicked = GetClicked3DItem(pos);

            // If the finder located an item that the active filter hides, clicking anywhere other
            // than that item removes its visual again. This covers SHP and CON items only. The
            // located tag is then forgotten.
            if (!string.IsNullOrWhiteSpace(_finderLocatedTag))
            {
                bool clickedLocatedItem = clicked != null
                                       && string.Equals(clicked.Data[2], _finderLocatedTag, StringComparison.OrdinalIgnoreCase);

                if (!clickedLocatedItem)
                {
                    if (!IsTagVisibleInCurrentFilter(_finderLocatedTag))
                    {
                        var hiddenByFind = AllItems.FirstOrDefault(x => x?.Data != null
                                                                     && x.Data.Count > 2
                                                                     && string.Equals(x.Data[2], _finderLocatedTag, StringComparison.OrdinalIgnoreCase));

                        if (hiddenByFind != null)
                        {
                            if (hiddenByFind.Data[0].StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
                                RemoveShapeVisualOnly(_finderLocatedTag);
                            else if (hiddenByFind.Data[0].StartsWith("CON", StringComparison.OrdinalIgnoreCase))
                                RemoveConnectorVisualOnly(_finderLocatedTag);
                        }
                    }

                    _finderLocatedTag = null;
                }
            }

            bool ctrlDown = (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            // Pressing empty space without Ctrl starts a box selection. It passes the point
            // relative to both view1 and OverlayCanvas, since the rectangle is drawn on the
            // overlay.
            if (clicked == null && !ctrlDown)
            {
                BeginBoxSelect(
                    e.GetPosition(view1),
                    e.GetPosition(OverlayCanvas));

                e.Handled = true;
                return;
            }

            // Ctrl+click toggles the item's membership in the group selection instead of replacing
            // the selection.
            if (ctrlDown)
            {
                Toggle3DGroupSelection(clicked!);
                e.Handled = true;
                return;
            }

            Select3DItem(clicked);

            // A second click on the same press sequence opens the selected item's window or brings
            // it to the front.
            if (_selectedItem != null && e.ClickCount == 2)
            {
                await OpenOrFocus3DItemWindowAsync(_selectedItem);
            }
        }

        /// <summary>
        /// Editor windows are found through Window.Tag compared with object.Equals. An existing
        /// window is restored if minimized, raised by setting Topmost for 100 ms, and activated.
        /// Otherwise a window type is chosen from the item's type code.
        /// </summary>
        private async Task OpenOrFocus3DItemWindowAsync(DrawingItem d)
        {
            if (d == null || d.Data == null || d.Data.Count < 2)
                return;

            // The type code is the first four characters of Data[1]. For example, "pumpA" gives
            // "pump". Codes shorter than four characters give "", which matches no window.
            string itemtype =
                d.Data[1].Length >= 4 ? d.Data[1].Substring(0, 4) : "";

            foreach (Window w in Application.Current.Windows)
            {
                if (object.Equals(w.Tag, d))
                {
                    if (w.WindowState == System.Windows.WindowState.Minimized)
                        w.WindowState = System.Windows.WindowState.Normal;

                    w.Topmost = true;
                    await Task.Delay(100);
                    w.Topmost = false;

                    w.Activate();
                    w.Focus();
                    return;
                }
            }

            Window? win = itemtype switch
            {
                "prli" => new prliWindow(d, AllItems),
                "prnn" => new prnnWindow(d, AllItems),
                "vdru" => new vdruWindow(d, AllItems),
                "tank" => new tankWindow(d, AllItems),
                "colu" => new coluWindow(d, AllItems),
                "hdru" => new hdruWindow(d, AllItems),
                "batl" => new batlWindow(d, AllItems),
                "flow" => new flowWindow(d, AllItems),
                "stra" => new straWindow(d, AllItems),
                "chek" => new chekWindow(d, AllItems),
                "hets" => new hetsWindow(d, AllItems),
                "bran" => new branWindow(d, AllItems),
                "redu" => new reduWindow(d, AllItems),
                "pump" => new pumpWindow(d, AllItems),
                "comp" => new compWindow(d, AllItems),
                "cvlv" => new cvlvWindow(d, AllItems),
                "mvlv" => new mvlvWindow(d, AllItems),
                "hexr" => new hexrWindow(d, AllItems),
                _ => null
            };

            // Items whose code is prli or prnn open with an offset of 420 and all others with 120.
            // The offset is passed to SetWindowOpenPosition.
            int offset = (itemtype == "prli" || itemtype == "prnn") ? 420 : 120;

            if (win != null)
            {
                win.Owner = this;
                // Tagging the window with the item lets later double-clicks find it in the loop
                // above instead of opening a second one.
                win.Tag = d;
                WinHelper.SetWindowOpenPosition(this, win, d, offset);

                // Show is queued at Background priority, so the method returns before the window
                // appears.
                Dispatcher.InvokeAsync(() =>
                {
                    win.Show();
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Follows the same priority chain as the press handler. The hover table updates only when
        /// no mode or drag consumes the move, and it stays hidden before the first load finishes or
        /// while the window closes.
        /// </summary>
        private void View1_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_initial3DLoadCompleted || _is3DClosing)
            {
                HideHoverTable3D();
                return;
            }

            if (_isReferenceImageEditMode)
            {
                HideHoverTable3D();

                if (_isReferenceImageLocating)
                {
                    UpdateReferenceImageLocateVisual();
                    view1.Cursor = System.Windows.Input.Cursors.Cross;
                    return;
                }

                if (_isReferenceImageCalibrating)
                {
                    UpdateReferenceImageCalibrationVisuals();
                    view1.Cursor = System.Windows.Input.Cursors.Cross;
                    return;
                }

                if (_isReferenceImageDragging || _isReferenceImageResizing)
                {
                    UpdateReferenceImageEditDrag(e.GetPosition(view1));
                    e.Handled = true;
                    return;
                }

                UpdateReferenceImageEditVisuals();
                UpdateReferenceImageEditCursor(e.GetPosition(view1));
                return;
            }

            if (_is3DPalettePlacementMode)
            {
                Point pp = e.GetPosition(view1);

                if (TryGetDropWorldPoint(pp, out Vector3 previewMid))
                    Update3DDropPreview(_3DPalettePlacementShapeType, previewMid);
                else
                    Remove3DDropPreview();

                e.Handled = true;
                return;
            }

            if (_isMoveModeDirectDragging)
            {
                HideHoverTable3D();
                UpdateMoveModeDirectDrag(e.GetPosition(view1));
                e.Handled = true;
                return;
            }

            if (_isMoveGizmoDragging)
            {
                HideHoverTable3D();
                UpdateMoveGizmoDrag(e.GetPosition(view1));
                e.Handled = true;
                return;
            }

            if (_isBoxSelectPending || _isBoxSelecting)
            {
                HideHoverTable3D();
                UpdateBoxSelect(e.GetPosition(view1), e.GetPosition(OverlayCanvas));
                e.Handled = true;
                return;
            }

            if (_isPanMode && _isPanning)
            {
                HideHoverTable3D();

                Point pos = e.GetPosition(view1);
                double dx = pos.X - _panStart.X;
                double dy = pos.Y - _panStart.Y;
                // Resetting the start point each move makes every delta incremental rather than
                // measured from the press.
                _panStart = pos;

                // Pixel deltas are scaled by the view size, so a full-width drag yields 8. For
                // example, 100 px right in an 800 px view gives moveRight = -(100/800)*8 = -1.0.
                // Math.Max avoids dividing by zero before layout.
                double moveRight = -(dx / Math.Max(view1.ActualWidth, 1)) * 8.0;
                double moveUp = (dy / Math.Max(view1.ActualHeight, 1)) * 8.0;

                MoveCameraByScreen(moveRight, moveUp);
                e.Handled = true;
                return;
            }

            UpdateHoverTable3D(e.GetPosition(view1));
        }

        /// <summary>
        /// Finishes whatever the press began, in the same order: reference image drag or resize
        /// commit, edit-mode swallow, direct drag commit, gizmo commit, box select finish, then pan
        /// end.
        /// </summary>
        private void View1_MouseLeftButtonUp(object sender, MouseEventArgs e)
        {
            if (_isReferenceImageDragging || _isReferenceImageResizing)
            {
                CommitReferenceImageEditDrag();
                e.Handled = true;
                return;
            }

            if (_isReferenceImageEditMode)
            {
                e.Handled = true;
                return;
            }

            if (_isMoveModeDirectDragging)
            {
                CommitMoveModeDirectDrag();
                e.Handled = true;
                return;
            }

            if (_isMoveGizmoDragging)
            {
                CommitMoveGizmoDrag();
                e.Handled = true;
                return;
            }

            if (_isBoxSelectPending || _isBoxSelecting)
            {
                FinishBoxSelect(e.GetPosition(view1));
                e.Handled = true;
                return;
            }

            if (!_isPanMode)
                return;

            // Ends the pan and releases the capture taken on press. The cursor stays Hand because
            // pan mode is still active.
            _isPanning = false;
            view1.ReleaseMouseCapture();
            view1.Cursor = System.Windows.Input.Cursors.Hand;
        }
    }
}
