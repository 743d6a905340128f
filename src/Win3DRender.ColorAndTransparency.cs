/*
 * Reads and writes per-item colour and transparency for the 3D view, and keeps the selection
 * panel's colour swatch and transparency box in step with the current 3D selection. Items are
 * classified by prefix tests on their Data list, and the same index helpers are used both to read
 * and to write each value. Edits flow from the panel into item Data, then through
 * ApplyMaterialOnlyColorForItems into mesh materials, open detail windows and the dirty flag.
 * RefreshSelectionAppearance rebuilds the panel from Data after every change. The
 * _updatingSelectionAppearance flag and _selectionTransparencyDisplayedText stop the transparency
 * box from committing text that the code wrote itself.
 */
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Controls;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OBLELIX

{

    public partial class Win3DRender : Window
    {
        private static bool IsPipeSizeDependentShape(DrawingItem? shape)
        {
            // GetData returns "" for a missing or null field, so an item without a functional code
            // simply fails every prefix test below.
            string? s = GetData(shape, 1);
            return s.StartsWith("cvlv", StringComparison.OrdinalIgnoreCase) ||       // CONTROL VALVE
                   s.StartsWith("mvlv", StringComparison.OrdinalIgnoreCase) ||       // MAIN LINE VALVE
                   s.StartsWith("chek", StringComparison.OrdinalIgnoreCase) ||       // CHECK VALVE
                   s.StartsWith("redu", StringComparison.OrdinalIgnoreCase) ||       // REDUCER / EXPANDER 
                   s.StartsWith("bran", StringComparison.OrdinalIgnoreCase) ||       // BRANCH TAP 
                   s.StartsWith("batl", StringComparison.OrdinalIgnoreCase) ||       // BALL VALVE  
                   s.StartsWith("flow", StringComparison.OrdinalIgnoreCase) ||       // FLOW METER           
                   s.StartsWith("stra", StringComparison.OrdinalIgnoreCase);         // STRAINER  
        }

        private static bool IsShapeItem(DrawingItem? item)
        {
            // An item counts as a shape only if it has more than two fields, is not an off-page
            // connection according to OffPageConnectionCore.IsOpc, and its type prefix is "SHP" or
            // "3DA".
            return item?.Data != null
                   && item.Data.Count > 2
                   && !OffPageConnectionCore.IsOpc(item)
                   && (
                        GetData(item, 0).StartsWith("SHP", StringComparison.OrdinalIgnoreCase) ||
                        GetData(item, 0).StartsWith("3DA", StringComparison.OrdinalIgnoreCase)
                      );
        }

        private static bool IsConnectorItem(DrawingItem? item)
        {
            // Only items with at least 383 Data entries can be connectors, so short items are
            // rejected before any prefix is read.
            if (item?.Data == null || item.Data.Count <= 382)
                return false;

            string prefix = GetData(item, 0);
            string functional = GetData(item, 1);

            // Both conditions must hold: a "CON" type prefix and a functional code starting with
            // "prli" or "prnn".
            return prefix.StartsWith("CON", StringComparison.OrdinalIgnoreCase) &&
                   (functional.StartsWith("prli", StringComparison.OrdinalIgnoreCase) ||
                    functional.StartsWith("prnn", StringComparison.OrdinalIgnoreCase));
        }

        private static void RerenderAllOpenDetailWindows3DOnly()
        {
            // Only windows whose Tag holds a DrawingItem with more than two fields are refreshed;
            // every other open window is skipped.
            foreach (Window w in Application.Current.Windows)
            {
                if (w.Tag is DrawingItem item &&
                    item.Data != null &&
                    item.Data.Count > 2)
                {
                    RefreshOpenWindow3DOnly(item);
                }
            }
        }

        private static string GetData(DrawingItem? item, int index)
        {
            // Yields "" for a null item, a null Data list, an index past the end, or a null entry,
            // and trims the value otherwise, so callers can call StartsWith without null checks.
            if (item?.Data == null || item.Data.Count <= index)
                return "";

            return item.Data[index]?.Trim() ?? "";
        }

        private static bool Is3DUserColorTarget(DrawingItem item)
        {
            // Items with two or fewer fields have no tag at Data[2] and cannot be selected for
            // colouring.
            if (item?.Data == null || item.Data.Count <= 2)
                return false;

            if (IsConnectorItem(item))
                return true;

            string itemType = item.Data[0] ?? "";
            string functional = item.Data.Count > 1 ? item.Data[1] ?? "" : "";

            // Any "SHP" item qualifies whatever its functional code is; the waypoint exclusion
            // below applies only to "3DA" items.
            if (itemType.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
                return true;

            return itemType.StartsWith("3DA", StringComparison.OrdinalIgnoreCase) &&
                   !functional.StartsWith("wayp", StringComparison.OrdinalIgnoreCase);
        }

        private List<DrawingItem> GetSelectedUserColorTargets()
        {
            // A group selection takes precedence over the single selected item; with neither, the
            // result is an empty list.
            IEnumerable<DrawingItem> source = _selected3DGroupItems.Count > 0
                ? _selected3DGroupItems
                : (_selectedItem == null
                    ? Enumerable.Empty<DrawingItem>()
                    : new[] { _selectedItem });

            return source
                .Where(Is3DUserColorTarget)
                .Where(x => x.Data.Count > 2 && !string.IsNullOrWhiteSpace(x.Data[2]))
                .GroupBy(x => x.Data[2], StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        private void ColorOption_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (viewModel == null)
                return;

            // The chosen mode is stored at index 262 of the project-wide settings item before
            // recolouring, so the redraw reads the new mode.
            AppSettings.GlobalProjectData.UserSetItem.Data[262] = viewModel.ColorMode;

            ApplyMaterialOnlyColors();
            RerenderAllOpenDetailWindows3DOnly();
            // The highlight is restored last, so it is drawn over the colours that were just
            // applied.
            RestoreCurrent3DSelectionHighlight();

            WinHelper.MarkDirty(nameof(ColorOption_Changed));
        }

        private static bool Is3DTransparencyTarget(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 2)
                return false;

            if (IsConnectorItem(item))
                return true;

            // Unlike the colour test, this goes through IsShapeItem, so off-page connections are
            // excluded here.
            if (!IsShapeItem(item))
                return false;

            string functional = item.Data.Count > 1 ? item.Data[1] ?? "" : "";
            return !functional.StartsWith("wayp", StringComparison.OrdinalIgnoreCase);
        }

        private List<DrawingItem> GetSelectedTransparencyTargets()
        {
            IEnumerable<DrawingItem> source = _selected3DGroupItems.Count > 0
                ? _selected3DGroupItems
                : (_selectedItem == null
                    ? Enumerable.Empty<DrawingItem>()
                    : new[] { _selectedItem });

            // Uses the same source choice and tag deduplication as GetSelectedUserColorTargets,
            // but filters with the transparency rules.
            return source
                .Where(Is3DTransparencyTarget)
                .Where(x => x.Data.Count > 2 && !string.IsNullOrWhiteSpace(x.Data[2]))
                .GroupBy(x => x.Data[2], StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        private static int GetTransparencyDataIndex(DrawingItem item)
        {
            // Connectors keep transparency at index 501 and all other items at 123; the reader and
            // the LostFocus writer both call this, so they always use the same slot.
            return IsConnectorItem(item) ? 501 : 123;
        }

        private static double GetTransparencyPercent(DrawingItem item)
        {
            int index = GetTransparencyDataIndex(item);

            if (item?.Data == null || item.Data.Count <= index)
                return 0.0;

            // A blank value or the literal "<empty>" means fully opaque, that is 0.
            string raw = item.Data[index]?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(raw) ||
                string.Equals(raw, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                return 0.0;
            }

            // A trailing percent sign is accepted, so "45%" becomes "45" and parses to 45.
            if (raw.EndsWith("%", StringComparison.Ordinal))
                raw = raw[..^1].Trim();

            // The invariant culture is tried first and the current culture second. With
            // NumberStyles.Float no thousands separator is allowed, so "12,5" fails the invariant
            // parse and becomes 12.5 under a comma-decimal culture. Text that fails both parses
            // gives 0.
            if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double value) &&
                !double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out value))
            {
                return 0.0;
            }

            // Out-of-range stored values are clamped, so "150" reads as 100 and "-5" reads as 0.
            return Math.Clamp(value, 0.0, 100.0);
        }

        private static bool TryParseWpfColor(string? raw, out Color color)
        {
            // The out value is Gray whenever parsing fails, but callers look only at the return
            // value.
            color = Colors.Gray;

            if (string.IsNullOrWhiteSpace(raw) ||
                string.Equals(raw, "<empty>", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                // ColorConverter accepts both named colours and hex forms such as "#FF0000". A
                // string it cannot convert throws, and the empty catch turns that throw into a
                // false return.
                object? converted = ColorConverter.ConvertFromString(raw);
                if (converted is Color parsed)
                {
                    color = parsed;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static int GetUserColorDataIndex(DrawingItem? item)
        {
            // Connectors keep their colour at index 422 and other items at 121; writers use this
            // same helper.
            return IsConnectorItem(item) ? 422 : 121;
        }

        private static Color GetUserColor(DrawingItem? item)
        {
            int index = GetUserColorDataIndex(item);

            // The item's own stored colour wins whenever it parses.
            if (TryParseWpfColor(item?.Data is { Count: > 0 } d && d.Count > index ? d[index] : null, out Color color))
                return color;

            // A connector with no valid colour of its own shows black and never falls back to the
            // project setting.
            if (IsConnectorItem(item))
                return Colors.Black;

            // Other items fall back to the colour stored at index 207 of the project settings
            // item, and then to gray if that is missing or invalid.
            if (TryParseWpfColor(AppSettings.GlobalProjectData.UserSetItem.Data.Count > 207
                    ? AppSettings.GlobalProjectData.UserSetItem.Data[207]
                    : null, out Color themeColor))
            {
                return themeColor;
            }
            return Colors.Gray;
        }

        private void RefreshSelectionAppearance()
        {
            List<DrawingItem> colorTargets = GetSelectedUserColorTargets();
            // With nothing colourable selected, the button is disabled and any open picker is
            // closed so it cannot apply to a stale selection.
            SelectionColorButton.IsEnabled = colorTargets.Count > 0;

            if (colorTargets.Count == 0)
            {
                _selectionColorPicker.Close();
                SelectionColorPreview.Background = Brushes.White;
                SelectionColorPreview.ToolTip = null;
            }
            else if (colorTargets.Count == 1)
            {
                Color color = GetUserColor(colorTargets[0]);
                SelectionColorPreview.Background = new SolidColorBrush(color);
                SelectionColorPreview.ToolTip = color.ToString();
            }
            else
            {
                // Several items may differ in colour, so the swatch is blanked and the tooltip
                // gives only the count.
                SelectionColorPreview.Background = Brushes.White;
                SelectionColorPreview.ToolTip = $"{colorTargets.Count} items selected";
            }

            List<DrawingItem> transparencyTargets = GetSelectedTransparencyTargets();

            // The flag is raised while the box text is rewritten so
            // SelectionTransparencyBox_LostFocus ignores the change. Because the early return sits
            // inside try, the finally block still clears the flag.
            _updatingSelectionAppearance = true;
            try
            {
                SelectionTransparencyBox.IsEnabled = transparencyTargets.Count > 0;

                if (transparencyTargets.Count == 0)
                {
                    // _selectionTransparencyDisplayedText records exactly what the box shows;
                    // LostFocus compares the typed text with it to tell whether the user edited
                    // anything.
                    _selectionTransparencyDisplayedText = "";
                    SelectionTransparencyBox.Text = "";
                    SelectionTransparencyBox.ToolTip = null;
                    return;
                }

                var values = transparencyTargets.Select(GetTransparencyPercent).ToList();
                double firstValue = values[0];

                // Values within 0.0001 of each other count as equal. The shared value is shown
                // with at most three decimals, so 12.34567 displays as "12.346".
                if (values.All(x => Math.Abs(x - firstValue) < 0.0001))
                {
                    string text = firstValue.ToString("0.###",
                        System.Globalization.CultureInfo.InvariantCulture);
                    _selectionTransparencyDisplayedText = text;
                    SelectionTransparencyBox.Text = text;
                    SelectionTransparencyBox.ToolTip = "0 = Opaque, 100 = Fully transparent";
                }
                else
                {
                    // Mixed values leave the box empty; because the displayed text is also "", an
                    // untouched box commits nothing on LostFocus.
                    _selectionTransparencyDisplayedText = "";
                    SelectionTransparencyBox.Text = "";
                    SelectionTransparencyBox.ToolTip = $"{transparencyTargets.Count} items have different transparency values";
                }
            }
            finally
            {
                _updatingSelectionAppearance = false;
            }
        }
        private void SelectionTransparencyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter commits indirectly: moving focus to the viewport raises LostFocus on the
                // box, and that handler applies the value.
                view1.Focus();
                Keyboard.Focus(view1);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                // Escape first rewrites the box to the stored value, so the LostFocus raised by
                // the focus move finds the text unchanged and returns without applying anything.
                RefreshSelectionAppearance();
                view1.Focus();
                Keyboard.Focus(view1);
                e.Handled = true;
            }
        }

        private void SelectionTransparencyBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_updatingSelectionAppearance)
                return;

            List<DrawingItem> targets = GetSelectedTransparencyTargets();
            if (targets.Count == 0)
                return;

            string raw = SelectionTransparencyBox.Text?.Trim() ?? "";

            // Unchanged text, such as after Escape or when focus merely passes through the box,
            // does not rewrite Data or mark the project dirty.
            if (string.Equals(raw, _selectionTransparencyDisplayedText, StringComparison.Ordinal))
                return;

            // Clearing the box does not reset transparency; the stored value is shown again
            // instead.
            if (string.IsNullOrWhiteSpace(raw))
            {
                RefreshSelectionAppearance();
                return;
            }

            if (raw.EndsWith("%", StringComparison.Ordinal))
                raw = raw[..^1].Trim();

            // Parsing follows GetTransparencyPercent (optional "%", invariant culture then current
            // culture), but out-of-range input is rejected with a warning here rather than
            // clamped.
            if ((!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out double newTransparency) &&
                !double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture,
                    out newTransparency)) ||
                newTransparency < 0.0 || newTransparency > 100.0)
            {
                MessageBox.Show("Transparency must be a numeric value between 0 and 100.",
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                RefreshSelectionAppearance();
                return;
            }

            // The value is stored in invariant format with up to three decimals, so reading it
            // back with the invariant-first parse returns the same number.
            string newValueString = newTransparency.ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture);

            foreach (DrawingItem item in targets)
            {
                int index = GetTransparencyDataIndex(item);
                // Short Data lists are padded with empty strings until the transparency index
                // exists, so the assignment cannot go out of range.
                while (item.Data.Count <= index)
                    item.Data.Add("");

                item.Data[index] = newValueString;
            }

            // Materials are rebuilt from the new Data first, then each item is written to its
            // workbook and any detail window showing it is redrawn.
            ApplyMaterialOnlyColorForItems(targets);

            foreach (DrawingItem item in targets)
            {
                WorkbookUpdateByType(GetItemTypeKey(item), item);
                RefreshOpenWindow3DOnly(item);
            }

            // The panel is rebuilt from the stored values, which also resets
            // _selectionTransparencyDisplayedText to the committed text.
            RefreshSelectionAppearance();

            if (targets.Count == 1 &&
                targets[0].Data.Count > 2 &&
                !string.IsNullOrWhiteSpace(targets[0].Data[2]))
            {
                // A single target is named by its tag in the dirty-state message; otherwise only
                // the count is given.
                WinHelper.MarkDirty($"3D transparency changed : {targets[0].Data[2]}");
            }
            else
            {
                WinHelper.MarkDirty($"3D group transparency changed : {targets.Count} items");
            }
        }

        private void SelectionColorButton_Click(object sender, RoutedEventArgs e)
        {
            List<DrawingItem> targets = GetSelectedUserColorTargets();
            // The picker is anchored to the clicked element, so a sender that is not a UIElement
            // opens nothing.
            if (targets.Count == 0 || sender is not UIElement placementTarget)
                return;

            // The picker opens on the first target's current colour and calls
            // ApplyUserColorToSelected3DItems with the user's choice; allowNoColor is false, so a
            // colour is always supplied.
            _selectionColorPicker.Show(
                placementTarget,
                GetUserColor(targets[0]),
                ApplyUserColorToSelected3DItems,
                allowNoColor: false,
                recentColorsChanged: () =>
                {
                    // When the picker's recent-colours list changes, the main window's palette is
                    // rebuilt so it shows the same recent colours.
                    if (Application.Current.MainWindow is MainWindow mw)
                        mw.RefreshFormatColorPalette();
                });
        }

        private void ApplyUserColorToSelected3DItems(Color color)
        {
            // The targets are looked up again when the colour arrives, so the colour goes to
            // whatever is selected at that moment.
            List<DrawingItem> targets = GetSelectedUserColorTargets();
            if (targets.Count == 0)
                return;

            // Color.ToString yields the "#AARRGGBB" form, which TryParseWpfColor can read back.
            string colorString = color.ToString();

            foreach (DrawingItem item in targets)
            {
                int index = GetUserColorDataIndex(item);
                while (item.Data.Count <= index)
                    item.Data.Add("");

                item.Data[index] = colorString;
            }

            // Storing a per-item colour switches the global colour mode to "User Defined" at index
            // 262, and the view model is updated only if it shows another mode.
            AppSettings.GlobalProjectData.UserSetItem.Data[262] = "User Defined";

            if (viewModel != null &&
                !string.Equals(viewModel.ColorMode, "User Defined", StringComparison.OrdinalIgnoreCase))
            {
                viewModel.ColorMode = "User Defined";
            }

            MainWindow? mainWindow = Application.Current.MainWindow as MainWindow;

            foreach (DrawingItem item in targets)
            {
                // The 2D side is updated too: shapes through RefreshShapeColorFromExternalEdit,
                // connectors through ChangePipeColor with their tag; "3DA" items get only the 3D
                // refresh below.
                if (item.Data[0].StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
                    mainWindow?.RefreshShapeColorFromExternalEdit(item);
                else if (IsConnectorItem(item))
                    mainWindow?.ChangePipeColor(item.Data[2]);

                RefreshOpenWindow3DOnly(item);
            }

            ApplyMaterialOnlyColorForItems(targets);
            RefreshSelectionAppearance();

            if (targets.Count == 1 &&
                targets[0].Data.Count > 2 &&
                !string.IsNullOrWhiteSpace(targets[0].Data[2]))
            {
                WinHelper.MarkDirty($"3D user color changed : {targets[0].Data[2]}");
            }
            else
            {
                WinHelper.MarkDirty($"3D group user color changed : {targets.Count} items");
            }
        }

        private void ApplyMaterialOnlyColorForItems(IEnumerable<DrawingItem>? items)
        {
            if (view1 == null || items == null)
                return;

            // The input is deduplicated by tag first so each item is handled once.
            var changedItems = items
                .Where(x => x?.Data != null && x.Data.Count > 2 &&
                            !string.IsNullOrWhiteSpace(x.Data[2]))
                .GroupBy(x => x.Data[2], StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // A connector is identified here by its Data[0] value, and waypoint items point back
            // to that value through their Data[91].
            var pipeIds = changedItems
                .Where(IsConnectorItem)
                .Where(x => x.Data.Count > 0 && !string.IsNullOrWhiteSpace(x.Data[0]))
                .Select(x => x.Data[0])
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (pipeIds.Count > 0)
            {
                // 파이프의 시작/끝 Shape도 같이 갱신해야 배관 전체가 같은 색으로 보인다.
                changedItems.AddRange(AllItems.Where(x =>
                    x?.Data != null &&
                    x.Data.Count > 91 &&
                    x.Data[0].StartsWith("3DA", StringComparison.OrdinalIgnoreCase) &&
                    x.Data[1].StartsWith("wayp", StringComparison.OrdinalIgnoreCase) &&
                    pipeIds.Contains(x.Data[91] ?? "")));
            }

            // After the waypoints are added the list may contain duplicates again, so it is keyed
            // by tag once more, ignoring case, keeping the first item for each tag.
            var changedByTag = changedItems
                .Where(x => x?.Data != null && x.Data.Count > 2 &&
                            !string.IsNullOrWhiteSpace(x.Data[2]))
                .GroupBy(x => x.Data[2], StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToDictionary(x => x.Data[2], x => x, StringComparer.OrdinalIgnoreCase);

            if (changedByTag.Count == 0)
                return;

            // The highlight is cleared before materials are replaced and restored afterwards, so
            // selected meshes keep their highlight on top of the new material.
            ClearSelectionHighlight();

            foreach (MeshGeometryModel3D mesh in view1.Items.OfType<MeshGeometryModel3D>())
            {
                string tag = mesh.Tag?.ToString() ?? "";

                // A mesh is matched to an item when its Tag text equals the item's Data[2]; meshes
                // for which no display material can be built keep their current material.
                if (changedByTag.TryGetValue(tag, out DrawingItem? item) &&
                    TryCreateDisplayMaterialForItem(item, out HelixToolkit.Wpf.SharpDX.Material? material, out bool hideWireframe))
                {
                    ApplyMaterialToMesh(item, mesh, material, hideWireframe);
                }
            }

            RestoreCurrent3DSelectionHighlight();
            // Materials were changed directly on the meshes, so the viewport is asked to redraw.
            view1.InvalidateRender();
        }

        private void RestoreCurrent3DSelectionHighlight()
        {
            // Only group selections with more than one unique item take this path; one item or
            // none falls through to RestoreSelectionHighlightFromSelectedItem.
            var selectedItems = GetUnique3DSelectableItems(_selected3DGroupItems);

            if (selectedItems.Count > 1)
            {
                HighlightSelectedTags(selectedItems.Select(Get3DItemTag));

                var shapes = GetUnique3DShapeItems(selectedItems);

                // A group with no shapes cannot be moved, so the gizmo owner, targets, gizmo and
                // manual panel are all cleared.
                if (shapes.Count == 0)
                {
                    _moveGizmoOwnerItem = null;
                    _moveGizmoTargetItems.Clear();
                    ClearMoveGizmo();
                    HideMoveGizmoManualPanel();
                    return;
                }

                // 마지막으로 클릭한 Shape가 기준.
                // 못 찾으면 현재 선택 아이템 중 Shape를 기준.
                // 그래도 못 찾으면 선택된 Shape 중 마지막 아이템을 기준.
                DrawingItem? anchor = null;

                // Each anchor candidate is matched by 3D tag, not by reference, so it must also be
                // among the selected shapes.
                if (_moveGizmoOwnerItem != null && IsShapeItem(_moveGizmoOwnerItem))
                {
                    anchor = shapes.FirstOrDefault(x =>
                        string.Equals(Get3DItemTag(x), Get3DItemTag(_moveGizmoOwnerItem), StringComparison.OrdinalIgnoreCase));
                }

                if (anchor == null && _selectedItem != null && IsShapeItem(_selectedItem))
                {
                    anchor = shapes.FirstOrDefault(x =>
                        string.Equals(Get3DItemTag(x), Get3DItemTag(_selectedItem), StringComparison.OrdinalIgnoreCase));
                }

                if (anchor == null)
                {
                    anchor = shapes.Last();
                }

                if (IsMoveModeActive)
                {
                    // 그룹 선택은 선택 표시선으로 대표 축 표시
                    ClearLocalCoordinateSystem();
                    // In move mode the local coordinate system is removed and one gizmo is drawn
                    // for the whole group at the anchor.
                    ShowMoveGizmoForGroupUsingAnchor(anchor, shapes);
                }

                // The manual move panel is shown for the anchor whether or not move mode is
                // active.
                ShowMoveGizmoManualPanelForGroup(anchor);
                return;
            }

            RestoreSelectionHighlightFromSelectedItem();
        }        
        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBoxHelper.HandleMouseDown(sender, e);
        }

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBoxHelper.HandleSelectAll(sender);
        }
        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            // Enter behaves like Tab and moves focus to the next control, which also raises
            // LostFocus and may trigger saving.
            if (e.Key == Key.Enter)
            {
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string currentRaw = tb.Text?.Trim() ?? "";
                string savedRaw = "";

                // Each grid box is compared with its saved project value at indexes 511 to 517;
                // any other box name compares with "", so only non-empty text in such a box saves.
                switch (tb.Name)
                {
                    case "GridWidthBox": savedRaw = AppSettings.GlobalProjectData.UserSetItem.Data[511]; break;
                    case "GridDepthBox": savedRaw = AppSettings.GlobalProjectData.UserSetItem.Data[512]; break;
                    case "GridHeightBox": savedRaw = AppSettings.GlobalProjectData.UserSetItem.Data[513]; break;
                    case "GridSizeBox": savedRaw = AppSettings.GlobalProjectData.UserSetItem.Data[514]; break;
                    case "GridXBox": savedRaw = AppSettings.GlobalProjectData.UserSetItem.Data[515]; break;
                    case "GridYBox": savedRaw = AppSettings.GlobalProjectData.UserSetItem.Data[516]; break;
                    case "GridZBox": savedRaw = AppSettings.GlobalProjectData.UserSetItem.Data[517]; break;
                }

                // 포커스를 잃었는데 값이 실제로 바뀌지 않았다면 저장 X
                if (currentRaw == (savedRaw ?? ""))
                    return;
            }

            // Senders that are not TextBoxes always save.
            SaveOtherData();
        }

        /// <summary>
        /// Has a side effect: the settings list is padded up to the index, and a blank entry is
        /// overwritten with the default, which is "-" unless another is passed.
        /// </summary>
        private string SafeGet(int index, string defaultIfEmpty = "-")
        {
            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= index)
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");

            if (!string.IsNullOrWhiteSpace(AppSettings.GlobalProjectData.UserSetItem.Data[index]))
                return AppSettings.GlobalProjectData.UserSetItem.Data[index];

            AppSettings.GlobalProjectData.UserSetItem.Data[index] = defaultIfEmpty;
            return defaultIfEmpty;
        }

        /// <summary>
        /// Unlike SafeGet, this never writes to the settings list. It treats blank, "&lt;empty&gt;"
        /// and "-" as missing, and parses with the current culture, so SafeGet's "-" placeholder
        /// reads as the default.
        /// </summary>
        private static double SafeGetDouble(int idx, double defaultValue = 0.0)
        {
            if (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= idx)
                return defaultValue;

            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[idx];

            if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "<empty>", StringComparison.OrdinalIgnoreCase) || raw == "-")
                return defaultValue;

            if (!double.TryParse(raw, out double result))
                return defaultValue;

            return result;
        }

    }

}
