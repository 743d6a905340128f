/*
 * Draws result tables on the flowsheet canvas for shapes and connectors, and shows a delayed
 * quick-view popup when the pointer rests on a table target. For hovering, MouseEnter calls
 * StartHoverTable, which records a pending item and element and restarts a 350 ms timer. The
 * timer's tick builds QuickView rows and opens the popup only if the pointer is still over that
 * element. For tables, RefreshDataGrid removes any Border or DataGrid tagged with the item's name,
 * rebuilds the rows, and calls AddDataGrid only when Data[419] is "show". AddDataGrid measures the
 * text, sizes the columns, clamps the table to the sheet and writes the final position back to
 * Data[411]. Positions, style and display mode are kept as strings in each item's Data list and in
 * the global user settings, and pressure tables use a separate tag suffix so they are handled
 * apart from result tables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Fluent;
using Microsoft.Win32;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Fluent Ribbon 버전의 PHASER 메인 창
    /// </summary>
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Creates the popup and its timer lazily and only once; the guard returns only when both
        /// exist. The popup is not hit-testable, so it does not take mouse input from the element
        /// it covers.
        /// </summary>
        private void EnsureHoverTableInfrastructure()
        {
            if (_hoverTablePopup != null && _hoverTableTimer != null)
            {
                return;
            }

            // The popup opens at the mouse point, shifted 14 units right and down, so it does not
            // sit under the cursor.
            _hoverTablePopup = new System.Windows.Controls.Primitives.Popup
            {
                AllowsTransparency = true,
                StaysOpen = true,
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
                HorizontalOffset = 14,
                VerticalOffset = 14,
                IsHitTestVisible = false
            };

            // The 350 ms interval is the delay between the pointer entering a target and the quick
            // view appearing.
            _hoverTableTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(350)
            };
            // The tick works as a one-shot: it stops the timer first, so each StartHoverTable call
            // yields at most one show.
            _hoverTableTimer.Tick += (_, _) =>
            {
                _hoverTableTimer.Stop();

                // Works on the pending item and element captured by StartHoverTable. During the
                // delay the pointer may have left or the item may have been removed, so both are
                // checked again here.
                DrawingItem item = _pendingHoverTableItem;
                FrameworkElement target = _pendingHoverTableTarget;

                // If the item is no longer in AllItems or the pointer has left the target, nothing
                // is shown and the pending state is cleared.
                if (item == null ||
                    target == null ||
                    !target.IsMouseOver ||
                    !AllItems.Contains(item))
                {
                    HideHoverTable();
                    return;
                }

                // Builds rows with the QuickView profile, which is separate from the profile used
                // for the placed tables. An empty list means there is nothing to show.
                List<(string Attribute, string Value, string Unit, Brush ValueBrush)> rows =
                    BuildTableVariables(item, TableVariableProfile.QuickView);

                if (rows.Count == 0)
                {
                    HideHoverTable();
                    return;
                }

                // Builds a new visual for every show, replacing any earlier child, and anchors it
                // to the hovered element.
                _hoverTablePopup.PlacementTarget = target;
                _hoverTablePopup.Child = CreateHoverTableVisual(item, rows);
                _hoverTablePopup.IsOpen = true;
            };
        }

        /// <summary>
        /// Does nothing without item data or an element. The popup is suppressed and hidden while
        /// connecting, panning, previewing a paste or editing a connector route, and also while
        /// Ctrl is held.
        /// </summary>
        private void StartHoverTable(DrawingItem item, FrameworkElement target)
        {
            if (item?.Data == null || target == null)
            {
                return;
            }

            if (isConnecting ||
                isPanning ||
                isPastePreviewing ||
                IsConnectorRouteEditMode() ||
                (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                HideHoverTable();
                return;
            }

            // Only items whose content owner exists and has a supported table type get a popup.
            // Any other item hides an open one.
            DrawingItem contentOwner = GetTableContentOwner(item);

            if (contentOwner == null ||
                !TryGetSupportedTableTypeKey(contentOwner, out _))
            {
                HideHoverTable();
                return;
            }

            EnsureHoverTableInfrastructure();

            // Closes a popup still open for an earlier target before the new countdown begins.
            _hoverTablePopup.IsOpen = false;

            _pendingHoverTableItem = item;
            _pendingHoverTableTarget = target;

            // Stop followed by Start restarts the countdown, so moving quickly between targets
            // resets the full 350 ms delay.
            _hoverTableTimer.Stop();
            _hoverTableTimer.Start();
        }

        /// <summary>
        /// Can be called before the popup and timer exist, through the null-conditional stop and
        /// the null check. Clearing the child and the placement target drops the references to the
        /// old visual and element.
        /// </summary>
        private void HideHoverTable()
        {
            _hoverTableTimer?.Stop();

            _pendingHoverTableItem = null;
            _pendingHoverTableTarget = null;

            if (_hoverTablePopup == null)
            {
                return;
            }

            _hoverTablePopup.IsOpen = false;
            _hoverTablePopup.Child = null;
            _hoverTablePopup.PlacementTarget = null;
        }

        /// <summary>
        /// Only elements that carry a DrawingItem in their Tag start a hover. Other senders are
        /// ignored.
        /// </summary>
        private void HoverTableTarget_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement target &&
                target.Tag is DrawingItem item)
            {
                StartHoverTable(item, target);
            }
        }

        /// <summary>
        /// Only leaving the element that is currently pending closes the popup. A late MouseLeave
        /// from an earlier target does not cancel a newer one.
        /// </summary>
        private void HoverTableTarget_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender == _pendingHoverTableTarget)
            {
                HideHoverTable();
            }
        }

        /// <summary>
        /// An unloaded pending target also hides the popup, so it is not left open for an element
        /// that has been taken off the canvas.
        /// </summary>
        private void HoverTableTarget_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender == _pendingHoverTableTarget)
            {
                HideHoverTable();
            }
        }

        /// <summary>
        /// Unlike the target handlers, this hides the popup whatever element raised the event.
        /// </summary>
        private void Shape_MouseLeave(object sender, MouseEventArgs e)
        {
            HideHoverTable();
        }

//-------------------------table-------------------------//
        public void AddDataGrid(string connName, List<(string Attribute, string Value, string Unit, Brush ValueBrush)> variables, bool useSavedPosition, bool markDirty = true)
        {
            // Finds the item by an exact match on its name in Data[2]. Returns silently when there
            // is no such item, when it is not on the active flowsheet, or when it has no table
            // content owner.
            var item = @AllItems.FirstOrDefault(i => i.Data[2] == connName);
            if (item == null || !IsItemOnActiveFlowSheet(item)) return;
            DrawingItem contentOwner = GetTableContentOwner(item);
            if (contentOwner == null) return;

            double labelX, labelY, angle = 0;
            // Gets the positions in the user settings whose "true" value turns on the attribute
            // column and the unit column for this owner's table type.
            var (cActiveColumnIndex, tActiveColumnIndex) = GetTableColumnFlagIndices(GetTableTypeKey(contentOwner), TableVariableProfile.Table);

            List<string> tlData = item.Data;
            // Data[413]: 폰트, Data[414]: 폰트 크기, Data[415]: 굵게, Data[416]: 기울임, Data[417]: 밑줄, Data[418]: 글자색 값으로 세팅함.
            if (tlData[413] == null) { tlData[413] = AppSettings.GlobalProjectData.UserSetItem.Data[311]; }
            // Empty style slots, from Data[413] to Data[418], are filled in place from user
            // defaults 311 to 316. The item keeps these values, so later builds read them
            // directly.
            if (tlData[414] == null) { tlData[414] = AppSettings.GlobalProjectData.UserSetItem.Data[312]; }
            if (tlData[415] == null) { tlData[415] = AppSettings.GlobalProjectData.UserSetItem.Data[313]; }
            if (tlData[416] == null) { tlData[416] = AppSettings.GlobalProjectData.UserSetItem.Data[314]; }
            if (tlData[417] == null) { tlData[417] = AppSettings.GlobalProjectData.UserSetItem.Data[315]; }
            if (tlData[418] == null) { tlData[418] = AppSettings.GlobalProjectData.UserSetItem.Data[316]; }
            // Gets either the saved position or the default one. When a saved position is not
            // used, the default is also written to Data[411]. The angle comes from Data[412] only
            // on the saved-position path; otherwise it stays 0.
            UpdateDataGridPosition(connName, useSavedPosition, !useSavedPosition, out labelX, out labelY, out angle);
            var foreground = System.Windows.Media.Brushes.Black;
            // A colour string that cannot be converted falls back to black instead of throwing.
            if (!string.IsNullOrWhiteSpace(item.Data[418]))
            {
                try
                {
                    foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(item.Data[418]));
                }
                catch
                {
                    foreground = System.Windows.Media.Brushes.Black;
                }
            }

            // A null font family falls back to Segoe UI, and a size that cannot be parsed falls
            // back to 12. Bold, italic and underline are on only for "true", compared
            // case-insensitively.
            FontFamily fontFamily = new FontFamily(item.Data[413] ?? "Segoe UI");
            double fontSize = double.TryParse(item.Data[414], out double fontSizeValue) ? fontSizeValue : 12.0;
            System.Windows.FontWeight fontWeight = item.Data[415]?.ToLower() == "true" ? FontWeights.Bold : FontWeights.Normal;
            FontStyle fontStyle = item.Data[416]?.ToLower() == "true" ? FontStyles.Italic : FontStyles.Normal;
            bool underline = item.Data[417]?.ToLower() == "true";
            // A flag index past the end of the user settings list counts as off.
            bool useBasicTableRows = AppSettings.GlobalProjectData.UserSetItem.Data.Count > cActiveColumnIndex &&
                AppSettings.GlobalProjectData.UserSetItem.Data[cActiveColumnIndex] == "true";
            bool useAdvancedTableRows = AppSettings.GlobalProjectData.UserSetItem.Data.Count > tActiveColumnIndex &&
                AppSettings.GlobalProjectData.UserSetItem.Data[tActiveColumnIndex] == "true";
            var typeface = new Typeface(fontFamily, fontStyle, fontWeight, FontStretches.Normal);
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Starts from the height of "Ag" so a row fits ascenders and descenders even when its
            // cells are empty. It then takes the maximum over the visible columns; the value
            // column is always measured.
            double textHeight = MeasureTableTextHeight("Ag", typeface, fontSize, pixelsPerDip);
            foreach (var variable in variables)
            {
                if (useBasicTableRows)
                {
                    textHeight = Math.Max(textHeight, MeasureTableTextHeight(variable.Attribute, typeface, fontSize, pixelsPerDip));
                }
                textHeight = Math.Max(textHeight, MeasureTableTextHeight(variable.Value, typeface, fontSize, pixelsPerDip));
                if (useAdvancedTableRows)
                {
                    textHeight = Math.Max(textHeight, MeasureTableTextHeight(variable.Unit, typeface, fontSize, pixelsPerDip));
                }
            }
            // Rows get 4 units of padding and are never shorter than the font size. For example,
            // size 12 with a tallest text of 15.96 gives ceil(19.96) = 20. The title row is
            // measured on its own, from the content owner's name.
            double rowHeight = Math.Ceiling(Math.Max(fontSize, textHeight) + 4);
            double resultRowHeight = Math.Ceiling(Math.Max(fontSize, MeasureTableTextHeight(contentOwner.Data[2], typeface, fontSize, pixelsPerDip)) + 4);
            // All three widths are measured even for hidden columns; hidden columns are set to 0
            // below. An empty variable list gives widths of 0.
            double maxAttributeWidth = variables.Count == 0 ? 0 : variables.Max(v => MeasureTableTextWidth(v.Attribute, typeface, fontSize, pixelsPerDip));
            double maxValueWidth = variables.Count == 0 ? 0 : variables.Max(v => MeasureTableTextWidth(v.Value, typeface, fontSize, pixelsPerDip));
            double maxUnitWidth = variables.Count == 0 ? 0 : variables.Max(v => MeasureTableTextWidth(v.Unit, typeface, fontSize, pixelsPerDip));
            // Each column adds 6 units of padding and has a minimum of 35, 30 or 20. For example,
            // an attribute of 50.2, a value of 20 and a hidden unit column give 57 + 30 + 0 = 87.
            double elementColumnWidth = useBasicTableRows ? Math.Max(35, Math.Ceiling(maxAttributeWidth + 6)) : 0;
            double variableColumnWidth = Math.Max(30, Math.Ceiling(maxValueWidth + 6));
            double unitColumnWidth = useAdvancedTableRows ? Math.Max(20, Math.Ceiling(maxUnitWidth + 6)) : 0;
            double tableWidth = elementColumnWidth + variableColumnWidth + unitColumnWidth;
            // The title gets 12 units of padding. If it is wider than the columns, the extra goes
            // to the value column; for example, a title of 100 against 87 widens the value column
            // to 43 and the table to 100.
            double titleWidth = Math.Ceiling(MeasureTableTextWidth(contentOwner.Data[2], typeface, fontSize, pixelsPerDip) + 12);
            if (titleWidth > tableWidth)
            {
                variableColumnWidth += titleWidth - tableWidth;
                tableWidth = elementColumnWidth + variableColumnWidth + unitColumnWidth;
            }
            // The height is the title row plus one row per variable. With no variables only the
            // title row remains.
            double tableHeight = resultRowHeight + rowHeight * variables.Count;
            // The connName in Tag is what DelDataGrid and RefreshDataGrid match on to find this
            // table later. The rotation turns around the table's centre.
            var border = new Border
            {
                Tag = connName,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = foreground,
                BorderThickness = new Thickness(0),
                Width = tableWidth,
                Height = tableHeight,
                Padding = new Thickness(0),
                SnapsToDevicePixels = true,
                UseLayoutRounding = true,
                IsHitTestVisible = true,
                Focusable = true,
                RenderTransform = new System.Windows.Media.RotateTransform(angle),
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
            };

            // Receives the same column widths and row heights that were added up for the Border's
            // size above.
            border.Child = new FlowsheetTableVisual(
                contentOwner.Data[2],
                variables,
                useBasicTableRows,
                useAdvancedTableRows,
                elementColumnWidth,
                variableColumnWidth,
                unitColumnWidth,
                resultRowHeight,
                rowHeight,
                fontFamily,
                fontSize,
                fontWeight,
                fontStyle,
                underline,
                foreground);

            // set initial position
            double tabWidth  = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[104], out double wTab) ? wTab : FlowSheet.ActualWidth;
            // The sheet size comes from user settings 104 and 105. When these cannot be parsed,
            // the canvas's actual size is used.
            double tabHeight = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[105], out double hTab) ? hTab : FlowSheet.ActualHeight;
            // May move the position below a pressure label; this happens before clamping, so the
            // clamped result still fits on the sheet.
            MoveDataGridBelowPressureLabelIfNeeded(connName, ref labelX, ref labelY);

            // Clamps the table to the sheet. For example, with a sheet 800 wide, a table 100 wide
            // and labelX 750, the left edge becomes 700. Negative positions, and tables larger
            // than the sheet, end up at 0.
            double maxLeft = Math.Max(0, tabWidth - tableWidth);
            double maxTop = Math.Max(0, tabHeight - tableHeight);

            double finalLeft = Math.Max(0, Math.Min(labelX, maxLeft));
            double finalTop = Math.Max(0, Math.Min(labelY, maxTop));

            Canvas.SetLeft(border, finalLeft);
            Canvas.SetTop(border, finalTop);
            // Z-index 8001 puts the table above elements on the canvas that have a lower z-index.
            Panel.SetZIndex(border, 8001);
            // Writes the clamped position back in invariant format with two decimals, so the next
            // saved-position load gets the same place. This also happens when the saved position
            // was used.
            item.Data[411] = string.Create(CultureInfo.InvariantCulture, $"{finalLeft:F2},{finalTop:F2}");
            FlowSheet.Children.Add(border);

            // These three handlers let the table be dragged on the canvas.
            border.MouseLeftButtonDown += DataGrid_MouseLeftButtonDown;
            border.MouseMove += DataGrid_MouseMove;
            border.MouseLeftButtonUp += DataGrid_MouseLeftButtonUp;
            // With Ctrl held, the wheel event is marked handled and passed to
            // RaiseProcessMouseWheel, so the sheet's Ctrl-wheel behaviour still works over a
            // table. Without Ctrl, the event goes on unchanged.
            border.PreviewMouseWheel += (sender, args) =>
            {
                if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    args.Handled = true;
                    RaiseProcessMouseWheel(args);
                }
            };

            // Refresh paths that only rebuild tables pass false, so the project is not marked
            // changed.
            if (markDirty)
            {
                WinHelper.MarkDirty("Shape or Connector Table Added");
            }
        }

        /// <summary>
        /// Treats an element as a result table only if it is a DataGrid or Border whose string Tag
        /// matches an item name, ignoring case. The legend grid and tags with the pressure-table
        /// suffix are excluded, so they are never removed as result tables.
        /// </summary>
        private bool IsResultTableElement(FrameworkElement element)
        {
            if (element?.Tag is not string tag)
            {
                return false;
            }

            if (string.Equals(tag, "LegendGrid", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (tag.EndsWith("__PRESSURE_TABLE", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (element is not DataGrid && element is not Border)
            {
                return false;
            }

            return AllItems.Any(i =>
                i.Data.Count > 2 &&
                string.Equals(i.Data[2], tag, StringComparison.OrdinalIgnoreCase));
        }

        public void DelDataGrid(string connName, bool markDirty = true)
        {
            // A blank name does nothing.
            if (string.IsNullOrWhiteSpace(connName))
            {
                return;
            }

            // When RunOnItemOwnerFlowSheet returns true, the work was handed to it through a
            // callback that calls this method again, and this call stops. An unknown name falls
            // through and removes matches on the current sheet.
            DrawingItem targetItem = AllItems.FirstOrDefault(i => i.Data.Count > 2 && i.Data[2] == connName);
            if (targetItem != null && RunOnItemOwnerFlowSheet(targetItem, delegate {
                DelDataGrid(connName, markDirty);
            }))
            {
                return;
            }


            // ToList builds the match list before removal, so Children is not changed while it is
            // being enumerated. Every case-insensitive match is removed, including duplicates.
            var toRemove = FlowSheet.Children.OfType<FrameworkElement>()
                .Where(element => IsResultTableElement(element) &&
                    string.Equals(element.Tag as string, connName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var element in toRemove)
            {
                FlowSheet.Children.Remove(element);
            }

            // Marks the project dirty even when nothing was removed.
            if (markDirty)
            {
                WinHelper.MarkDirty("Shape or Connector Table Deleted");
            }
        }    

        public void RefreshDataGrid(string tag, bool useSavedPosition = true, bool markDirty = true)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                return;
            }

            // Unknown names are ignored. The owner-flowsheet redirect below works as it does in
            // DelDataGrid.
            DrawingItem item = AllItems.FirstOrDefault(i => i.Data.Count > 2 && i.Data[2] == tag);
            if (item == null)
            {
                return;
            }

            if (RunOnItemOwnerFlowSheet(item, delegate {
                RefreshDataGrid(tag, useSavedPosition, markDirty);
            }))
            {
                return;
            }

            if (!IsItemOnActiveFlowSheet(item))
            {
                return;
            }

            // If there is no content owner, the existing table is removed quietly, without marking
            // the project dirty.
            DrawingItem contentOwner = GetTableContentOwner(item);
            if (contentOwner == null)
            {
                DelDataGrid(tag, markDirty: false);
                return;
            }

            // Removes any existing table for this tag before rebuilding, so at most one result
            // table per tag stays on the sheet.
            var toRemove = FlowSheet.Children.OfType<FrameworkElement>()
                .Where(element => IsResultTableElement(element) &&
                    string.Equals(element.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var element in toRemove)
            {
                FlowSheet.Children.Remove(element);
            }

            // For an unsupported type, the table stays removed and no rows are built.
            if (!TryGetSupportedTableTypeKey(contentOwner, out string typeKey))
            {
                return;
            }

            List<(string Attribute, string Value, string Unit, Brush ValueBrush)> variables = BuildTableVariables(item, TableVariableProfile.Table);

            DrawingItem displayItem = AllItems.FirstOrDefault(i => i.Data.Count > 2 && i.Data[2] == tag);

            // Table display mode (Data[419]): only "show" adds the table.
            // Otherwise only the saved position is updated when a new position is requested.
            if (displayItem != null && string.Equals(displayItem.Data[419]?.Trim(), "show", StringComparison.OrdinalIgnoreCase))
            {
                // AddDataGrid itself writes the final position to Data[411].
                AddDataGrid(tag, variables, useSavedPosition, markDirty);
            }
            else if (displayItem != null && !useSavedPosition)
            {
                // For a hidden table, only the default position is recomputed and saved when a new
                // position was asked for. No element is created.
                UpdateDataGridPosition(tag, useSavedPosition: false, saveToData411: true, out _, out _, out _);
            }

            // For a physical pipe, the linked pseudo item's table is refreshed as well, with its
            // saved position and without marking the project dirty.
            if (OffPageConnectionCore.IsPhysicalPipe(item))
            {
                DrawingItem pseudo = OffPageConnectionCore.GetPsedForMaster(AllItems, item);
                if (pseudo != null)
                {
                    RefreshDataGrid(pseudo.Data[2], useSavedPosition: true, markDirty: false);
                }
            }
        }

        /// <summary>
        /// Deleting the table by its old name first keeps the old table off the sheet. Both steps
        /// mark the project dirty.
        /// </summary>
        public void RefreshDataGridAfterRename(string oldName, string newName)
        {
            DelDataGrid(oldName);
            RefreshDataGrid(newName, useSavedPosition: true, markDirty: true);
        }

        /// <summary>
        /// Does nothing if either name is blank; otherwise works like RefreshDataGridAfterRename
        /// but for pressure tables.
        /// </summary>
        public void RefreshPressureDataGridAfterRename(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
            {
                return;
            }

            DelPressureDataGrid(oldName);
            RefreshPressureDataGrid(newName);
        }

        /// <summary>
        /// Refreshes every item whose Data[0] starts with the prefix, ignoring case. Names are
        /// de-duplicated case-insensitively, and each keeps its saved position without marking the
        /// project dirty.
        /// </summary>
        public void RefreshShownDataGrids(string typePrefix)
        {
            if (string.IsNullOrWhiteSpace(typePrefix))
            {
                return;
            }

            var names = AllItems
                .Where(i => i.Data.Count > 0 && i.Data[0] != null && i.Data[0].StartsWith(typePrefix, StringComparison.OrdinalIgnoreCase))
                .Select(i => i.Data[2])
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (string name in names)
            {
                RefreshDataGrid(name, useSavedPosition: true, markDirty: false);
            }
        }

        /// <summary>
        /// Returns false only when no item matches. The out values then keep the fallback of
        /// 200,200 and angle 0.
        /// </summary>
        private bool UpdateDataGridPosition(
            string connName,
            bool useSavedPosition,
            bool saveToData411,
            out double labelX,
            out double labelY,
            out double angle)
        {
            // Default fallback position
            labelX = 200.0;
            labelY = 200.0;
            angle = 0.0;

            DrawingItem item = AllItems.FirstOrDefault(i => i.Data.Count > 2 && i.Data[2] == connName);
            if (item == null)
                return false;
            // 기본 위치는 Shape/Connector(SHP/CON)에 대해서만 계산한다.
            string itemType = item?.Data?[0] ?? "";
            // These prefix checks are case-sensitive. An item that is neither a connector nor a
            // shape keeps the 200,200 fallback.
            bool isConnector = itemType.StartsWith("CON");
            bool isShape = itemType.StartsWith("SHP");


            // A saved "x,y" such as "120.50,80.00" is parsed with the invariant culture, and the
            // method returns early without saving anything. The angle in Data[412] is parsed with
            // the current culture and becomes 0 if it cannot be read.
            if (useSavedPosition
                && !string.IsNullOrWhiteSpace(item.Data[411]))
            {
                var parts = item.Data[411].Split(',');
                if (parts.Length == 2
                    && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out labelX)
                    && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out labelY))
                {
                    double.TryParse(item.Data.ElementAtOrDefault(412), out angle);
                    return true;
                }
            }

            // ================= 기본 위치 계산 =================
            if (isConnector)
            {
                // Takes the middle path point and goes 20 units below it: 5 points use index 2,
                // and 4 points also use index 2. With fewer than 2 points, the fallback stays.
                var pts = GetConnectorPathPoints(item);
                if (pts.Count >= 2)
                {
                    var mid = pts[pts.Count / 2];
                    labelX = mid.X;
                    labelY = mid.Y + 20;
                }
            }
            else if (isShape)
            {
                // 이미 저장된 Data[101] 시작 위치가 있으면 우선 사용
                double x = 0, y = 0;
                double width = 0, height = 0;

                // Data[101]을 대체 사용
                if (item.Data.Count > 101 && !string.IsNullOrWhiteSpace(item.Data[101]))
                {
                    // The start position is parsed with the current culture. If it is missing or
                    // cannot be parsed, the fallback of 200,200 is kept.
                    var startParts = item.Data[101].Split(',');
                    if (startParts.Length == 2
                        && double.TryParse(startParts[0], out x)
                        && double.TryParse(startParts[1], out y))
                    {
                        // 보조 Data[115]에서 요소 크기(Size) 사용
                        if (item.Data.Count > 115 && !string.IsNullOrWhiteSpace(item.Data[115]))
                        {
                            // For example, a start of 100,50 and a size of 60,40 give a table
                            // position of 120,130.
                            var sizeParts = item.Data[115].Split(',');
                            if (sizeParts.Length == 2)
                            {
                                double.TryParse(sizeParts[0], out width);
                                double.TryParse(sizeParts[1], out height);
                            }
                        }
                        // A shape's table goes 20 right of its start and below its height plus
                        // 40. A missing size counts as height 0.
                        labelX = x + 20;
                        labelY = y + height + 40;
                    }
                }
            }

            // 방금 계산한 기본 위치를 저장
            if (saveToData411)
            {
                // Writes and marks the project dirty only when the formatted position is different
                // from the stored one, so repeated refreshes do not mark the project changed.
                string newData411 = string.Create(CultureInfo.InvariantCulture, $"{labelX:F2},{labelY:F2}");
                if (!string.Equals(item.Data[411], newData411, StringComparison.Ordinal))
                {
                    item.Data[411] = newData411;
                    WinHelper.MarkDirty("Shape or Connector DataGridPosition Updated Only");
                }
            }

            return true;
        }



        /// <summary>
        /// Matches a prefix of Data[1], ignoring case, in the listed order. Missing data or an
        /// unknown type gives "prli", so every item gets some key.
        /// </summary>
        private string GetTableTypeKey(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 1)
            {
                return "prli";
            }

            string type = item.Data[1] ?? string.Empty;

            if (type.StartsWith("prli", StringComparison.OrdinalIgnoreCase)) return "prli";
            if (type.StartsWith("prnn", StringComparison.OrdinalIgnoreCase)) return "prnn";
            if (type.StartsWith("batl", StringComparison.OrdinalIgnoreCase)) return "batl";
            if (type.StartsWith("pump", StringComparison.OrdinalIgnoreCase)) return "pump";
            if (type.StartsWith("bran", StringComparison.OrdinalIgnoreCase)) return "bran";
            if (type.StartsWith("vdru", StringComparison.OrdinalIgnoreCase)) return "vdru";
            if (type.StartsWith("hdru", StringComparison.OrdinalIgnoreCase)) return "hdru";
            if (type.StartsWith("colu", StringComparison.OrdinalIgnoreCase)) return "colu";
            if (type.StartsWith("comp", StringComparison.OrdinalIgnoreCase)) return "comp";
            if (type.StartsWith("hets", StringComparison.OrdinalIgnoreCase)) return "hets";
            if (type.StartsWith("hexr", StringComparison.OrdinalIgnoreCase)) return "hexr";
            if (type.StartsWith("tank", StringComparison.OrdinalIgnoreCase)) return "tank";
            if (type.StartsWith("cvlv", StringComparison.OrdinalIgnoreCase)) return "cvlv";
            if (type.StartsWith("flow", StringComparison.OrdinalIgnoreCase)) return "flow";
            if (type.StartsWith("mvlv", StringComparison.OrdinalIgnoreCase)) return "mvlv";
            if (type.StartsWith("chek", StringComparison.OrdinalIgnoreCase)) return "chek";
            if (type.StartsWith("stra", StringComparison.OrdinalIgnoreCase)) return "stra";
            if (type.StartsWith("redu", StringComparison.OrdinalIgnoreCase)) return "redu";
            if (type.StartsWith("opcc", StringComparison.OrdinalIgnoreCase)) return "opcc";

            return "prli";
        }

        /// <summary>
        /// Each type owns an inclusive block of 10 Data slots, and blocks start 15 apart; for
        /// example, "pump" uses 749 to 758. An unknown key returns false with both indices at 0.
        /// </summary>
        private bool TryGetTableRange(string typeKey, out int startIndex, out int endIndex)
        {
            switch (typeKey)
            {
                // 기존 테이블 (Total 10개)
                case "prli": startIndex = 704; endIndex = 713; return true; // Process Line
                case "prnn": startIndex = 719; endIndex = 728; return true; // Process Nozzle (기존 node)
                case "batl": startIndex = 734; endIndex = 743; return true; 
                case "pump": startIndex = 749; endIndex = 758; return true;
                case "bran": startIndex = 764; endIndex = 773; return true;
                case "vdru": startIndex = 779; endIndex = 788; return true;
                case "hdru": startIndex = 794; endIndex = 803; return true;
                case "colu": startIndex = 809; endIndex = 818; return true;
                case "comp": startIndex = 824; endIndex = 833; return true;
                case "hets": startIndex = 839; endIndex = 848; return true;

                // 신규 추가 테이블 (Total 9개)
                case "hexr": startIndex = 854; endIndex = 863; return true; // Heat Exchanger
                case "tank": startIndex = 869; endIndex = 878; return true; // Storage Tank
                case "cvlv": startIndex = 884; endIndex = 893; return true; // Control Valve
                case "flow": startIndex = 899; endIndex = 908; return true; // Flow Meter
                case "mvlv": startIndex = 914; endIndex = 923; return true; // Manual Valve
                case "chek": startIndex = 929; endIndex = 938; return true; // Check Valve
                case "stra": startIndex = 944; endIndex = 953; return true; // Strainer
                case "redu": startIndex = 959; endIndex = 968; return true; // Reducer
                case "opcc": startIndex = 974; endIndex = 983; return true;


                default:
                    startIndex = 0;
                    endIndex = 0;
                    return false;
            }
        }

        /// <summary>
        /// Loads the catalog defaults before any lookup. An address past the end of Data gives
        /// "&lt;empty&gt;", which is passed on to the formatter. The unit returned is the catalog's
        /// unit for that address and is not converted here.
        /// </summary>
        private (string Value, string displayUnit) GetFormattedTableValue(
            DrawingItem item,
            string typeKey,
            int address)
        {
            GridCatalogDefaults.EnsureLoaded();
            string raw = item.Data.Count > address ? item.Data[address] : "<empty>";
            string quantity = GridCatalog.QuantityOf(typeKey, address);
            string sourceUnit = GridCatalog.UnitOf(typeKey, address);
            string formatted = FormatValueForDisplay(raw, quantity);
            return (formatted, sourceUnit);
        }





        /// <summary>
        /// The same suffix is checked in IsResultTableElement, which keeps pressure tables out of
        /// the result-table removal paths.
        /// </summary>
        private static string GetPressureTableTag(string tag)
        {
            return tag + "__PRESSURE_TABLE";
        }

        /// <summary>
        /// Types are grouped by prefix, ignoring case. A type in none of the three groups gets no
        /// pressure table.
        /// </summary>
        private static bool IsOPType(string type)
        {
            return type.StartsWith("vdru", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("colu", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("hdru", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("tank", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDPType1(string type)
        {
            return type.StartsWith("batl", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("bran", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("cvlv", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("flow", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("redu", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("pump", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("comp", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("mvlv", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("stra", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("hets", StringComparison.OrdinalIgnoreCase)
                || type.StartsWith("chek", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDPType2(string type)
        {
            // HXR is an exchanger-like equipment item. Keep it out of the simple tank OP pressure path.
            return type.StartsWith("hexr", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Targets are shapes only, meaning Data[0] starts with "SHP" ignoring case, whose Data[1]
        /// type falls in one of the pressure groups. The list needs more than two entries.
        /// </summary>
        private static bool IsPressureTableTarget(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 2)
            {
                return false;
            }

            string itemData0 = item.Data[0] ?? "";
            string type = item.Data[1] ?? "";

            if (!itemData0.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return IsDPType1(type)
                || IsOPType(type)
                || IsDPType2(type);
        }

        // 일괄 반영
        private void ShowPressureLabel_Click(object sender, RoutedEventArgs e)
        {
            // Stores the choice as "visible" or "invisible" in user setting 700, then applies it
            // to every pressure target.
            bool show = ShowPressureLabelButton.IsChecked == true;

            AppSettings.GlobalProjectData.UserSetItem.Data[700] =
                show ? "visible" : "invisible";

            var items = AllItems
                .Where(IsPressureTableTarget)
                .ToList();

            foreach (DrawingItem item in items)
            {
                string tag = item.Data[2];

                if (show)
                {
                    // When showing, each target's pressure table is refreshed. Its result table is
                    // rebuilt only when Data[419] is "show", and each rebuild marks the project
                    // dirty.
                    RefreshPressureDataGrid(tag);

                    // Grid style must remain independent from show/hide/invisible pressure visibility.
                    if (item.Data.Count > 419 &&
                        string.Equals(item.Data[419]?.Trim(), "show", StringComparison.OrdinalIgnoreCase))
                    {
                        RefreshDataGrid(tag, useSavedPosition: true, markDirty: true);
                    }
                }
                else
                {
                    // Hiding removes only the pressure tables; result tables stay on the sheet.
                    DelPressureDataGrid(tag);
                }
            }

            // Marks the project dirty once more with a label for the show or hide action.
            WinHelper.MarkDirty(show
                ? "Pressure Table Show"
                : "Pressure Table Hide");
        }
    }
}
