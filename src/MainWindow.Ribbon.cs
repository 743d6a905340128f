using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Ribbon and backstage handlers named by OBLELIX.Main.xaml that no other file holds.
    /// </summary>
    public partial class MainWindow
    {
        #region Home tab: clipboard
        private void Cut_Click(object sender, RoutedEventArgs e) => CutSelectedShapes();
        private void Copy_Click(object sender, RoutedEventArgs e) => CopySelectedShapes();
        private void Paste_Click(object sender, RoutedEventArgs e) => PasteCopiedItems();

        /// <summary>
        /// Same deletes as the Delete key: the group first, then the single shape, connector or
        /// annotation that is selected. Anchor items are never deleted here.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (groupedGrids.Count > 0 || groupedConnectors.Count > 0 || groupedAnnotations.Count > 0)
                DeleteGroupedItems();
            if (selectedElement is Grid selectedItem && selectedItem.Tag is DrawingItem shapeItem && !IsAnchorItem(shapeItem))
                DeleteSelectedShape(shapeItem, true);
            if (selectedConnector is FrameworkElement fe && fe.Tag is DrawingItem connectorItem)
                DeleteSelectedConnector(connectorItem, true);
            if ((_selectedBorderAnno ?? _selectedLineGridAnno)?.Tag is string annoId && !string.IsNullOrWhiteSpace(annoId))
                DeleteAnnotation(annoId);
        }
        #endregion

        #region Home tab: settings
        private void ShowSettingsDialog(Window window)
        {
            window.Owner = this;
            WinHelper.ShowDialogWithShake(window);
        }

        private void GeneralSets_Click(object sender, RoutedEventArgs e) => ShowSettingsDialog(new settingsWindow(AllItems));
        private void UnitSets_Click(object sender, RoutedEventArgs e) => ShowSettingsDialog(new UnitSettingWindow(AllItems));
        private void PipeSets_Click(object sender, RoutedEventArgs e) => ShowSettingsDialog(new PipeClassWindow(AllItems));
        private void DesignSets_Click(object sender, RoutedEventArgs e) => ShowSettingsDialog(new designSetWindow(AllItems));
        private void NameSet_Click(object sender, RoutedEventArgs e) => ShowSettingsDialog(new namesetWindow(AllItems));
        private void TableSet_Click(object sender, RoutedEventArgs e) => ShowSettingsDialog(new tableSetWindow(AllItems));
        #endregion

        #region Home tab: run
        /// <summary>
        /// Runs the line calculation over the whole project on a worker thread (it refreshes
        /// tables and windows through the dispatcher as it goes); Stop cancels it through _runCts.
        /// </summary>
        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            if (_runCts != null)
                return;

            _runCts = new CancellationTokenSource();
            RunButton.IsEnabled = false;
            StopButton.IsEnabled = true;
            AppendRunHeader("Run started", DateTime.Now);
            try
            {
                var token = _runCts.Token;
                await Task.Run(() => calc.Run(AllItems, token));
                AppendRunHeader(_runCts.IsCancellationRequested ? "Run stopped" : "Run finished", DateTime.Now);
            }
            catch (Exception ex)
            {
                AppendRunLog("Run failed: " + ex.Message);
            }
            finally
            {
                _runCts.Dispose();
                _runCts = null;
                StopButton.IsEnabled = false;
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
            }
        }

        private void Stop_Click(object sender, RoutedEventArgs e) => _runCts?.Cancel();
        #endregion

        #region Home tab: report and help
        private void ReportSet_Click(object sender, RoutedEventArgs e) => SetReport_Click(sender, e);
        private void Report_Click(object sender, RoutedEventArgs e) => Print_Click(sender, e);

        private void Manual_Click(object sender, RoutedEventArgs e) =>
            manualWindow.OpenManualPage(System.IO.Path.Combine("md", "000_Overview.md"), this);

        private void About_Click(object sender, RoutedEventArgs e) => ShowSettingsDialog(new aboutWindow(AllItems));
        private void License_Click(object sender, RoutedEventArgs e) => ShowSettingsDialog(new setLicenseWindow(AllItems));

        // Same site as the manual window's home button.
        private void Home_Click(object sender, RoutedEventArgs e) =>
            Process.Start(new ProcessStartInfo { FileName = "https://vendor-home.example", UseShellExecute = true });
        #endregion

        #region Home tab: table toggles
        /// <summary>
        /// Shows or hides the result tables of every item whose type starts with the prefix and
        /// stores the choice in the given settings slot, as the other Show*Table buttons do.
        /// </summary>
        private void ToggleTypeTables(ToggleButton button, string typePrefix, int settingIndex, string label)
        {
            bool show = button.IsChecked == true;
            foreach (var item in AllItems.Where(x => x.Data[1].StartsWith(typePrefix)))
            {
                item.Data[419] = show ? "show" : "hide";
                if (show) RefreshDataGrid(item.Data[2], true, true);
                else DelDataGrid(item.Data[2], true);
            }
            AppSettings.GlobalProjectData.UserSetItem.Data[settingIndex] = show ? "visible" : "invisible";
            WinHelper.MarkDirty("All " + label + " Table " + (show ? "Show" : "Hide"));
        }

        private void ShowPrliTable_Click(object sender, RoutedEventArgs e) => ToggleTypeTables(ShowPrliTableButton, "prli", 703, "Prli");
        private void ShowPrnnTable_Click(object sender, RoutedEventArgs e) => ToggleTypeTables(ShowPrnnTableButton, "prnn", 718, "Prnn");
        private void ShowBatlTable_Click(object sender, RoutedEventArgs e) => ToggleTypeTables(ShowBatlTableButton, "batl", 733, "Batl");
        private void ShowPumpTable_Click(object sender, RoutedEventArgs e) => ToggleTypeTables(ShowPumpTableButton, "pump", 748, "Pump");
        private void ShowBranTable_Click(object sender, RoutedEventArgs e) => ToggleTypeTables(ShowBranTableButton, "bran", 763, "Bran");
        private void ShowVdruTable_Click(object sender, RoutedEventArgs e) => ToggleTypeTables(ShowVdruTableButton, "vdru", 778, "Vdru");
        private void ShowHdruTable_Click(object sender, RoutedEventArgs e) => ToggleTypeTables(ShowHdruTableButton, "hdru", 793, "Hdru");
        private void ShowColuTable_Click(object sender, RoutedEventArgs e) => ToggleTypeTables(ShowColuTableButton, "colu", 808, "Colu");
        private void ShowCompTable_Click(object sender, RoutedEventArgs e) => ToggleTypeTables(ShowCompTableButton, "comp", 823, "Comp");
        #endregion

        #region Format tab
        /// <summary>
        /// Font family, size and the bold / italic / underline toggles (in that order in their
        /// panel) of the format tab; the result is shown on the selected label.
        /// </summary>
        private void FontSetting_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressFontEvents) return;
            switch (sender)
            {
                case ComboBox { SelectedItem: FontFamily family }:
                    _selectedFontFamily = family;
                    break;
                case ComboBox { SelectedItem: double size }:
                    _selectedFontSize = size;
                    break;
                case ToggleButton toggle when toggle.Parent is Panel panel:
                    bool on = toggle.IsChecked == true;
                    switch (panel.Children.IndexOf(toggle))
                    {
                        case 0: _isBold = on; break;
                        case 1: _isItalic = on; break;
                        case 2: _isUnderline = on; break;
                    }
                    break;
                default:
                    return;
            }
            bool changed = false;
            if (selectedLabel != null && FindItemByTag(selectedLabel.Tag) is DrawingItem labelItem)
            {
                // Label style slots 403..407: family, size, bold, italic, underline.
                WriteFontSlots(labelItem, 403);
                selectedLabel.FontFamily = _selectedFontFamily;
                selectedLabel.FontSize = _selectedFontSize;
                selectedLabel.FontWeight = _isBold ? FontWeights.Bold : FontWeights.Normal;
                selectedLabel.FontStyle = _isItalic ? FontStyles.Italic : FontStyles.Normal;
                selectedLabel.TextDecorations = _isUnderline ? TextDecorations.Underline : null;
                changed = true;
            }
            if (selectedDataGrid != null && FindItemByTag(selectedDataGrid.Tag) is DrawingItem tableItem)
            {
                // Table style slots 413..417, read back when the table is rebuilt.
                WriteFontSlots(tableItem, 413);
                RefreshDataGrid(tableItem.Data[2], true, false);
                changed = true;
            }
            if (changed) WinHelper.MarkDirty("Label or table font changed");
        }

        private DrawingItem FindItemByTag(object tag) =>
            tag is string name ? AllItems.FirstOrDefault(i => i.Data.Count > 2 && string.Equals(i.Data[2], name, StringComparison.OrdinalIgnoreCase)) : null;

        private void WriteFontSlots(DrawingItem item, int first)
        {
            item.Data[first] = _selectedFontFamily.Source;
            item.Data[first + 1] = _selectedFontSize.ToString(System.Globalization.CultureInfo.CurrentCulture);
            item.Data[first + 2] = _isBold ? "true" : "false";
            item.Data[first + 3] = _isItalic ? "true" : "false";
            item.Data[first + 4] = _isUnderline ? "true" : "false";
        }

        private void ColorGalleryItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Fluent.Button btn || btn.Background is not SolidColorBrush brush)
                return;
            if (_selectedColorButton != null) SetAnnoColorButtonNormal(_selectedColorButton);
            _selectedColorButton = btn;
            SetAnnoColorButtonSelected(btn);
            ApplyFontColor(brush.Color);
        }

        private void PickColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not UIElement host) return;
            _phaserColorPicker.Show(host, _selectedFontColor, ApplyFontColor, false, "No Color", null, RefreshFormatColorPalette);
        }

        // The colour goes to slot 408 of a selected label and slot 418 of a selected table.
        private void ApplyFontColor(Color color)
        {
            _selectedFontColor = color;
            bool changed = false;
            if (selectedLabel != null && FindItemByTag(selectedLabel.Tag) is DrawingItem labelItem)
            {
                labelItem.Data[408] = color.ToString();
                selectedLabel.Foreground = new SolidColorBrush(color);
                changed = true;
            }
            if (selectedDataGrid != null && FindItemByTag(selectedDataGrid.Tag) is DrawingItem tableItem)
            {
                tableItem.Data[418] = color.ToString();
                RefreshDataGrid(tableItem.Data[2], true, false);
                changed = true;
            }
            if (changed) WinHelper.MarkDirty("Label or table color changed");
        }

        // Label rotation is kept in slot 402 and table rotation in slot 412, in degrees.
        private void RotateLabel(TextBox label, double delta) => RotateByTag(label, delta, 402, "Label rotated");
        private void RotateDataGrid(FrameworkElement table, double delta) => RotateByTag(table, delta, 412, "Table rotated");

        private void RotateByTag(FrameworkElement element, double delta, int angleIndex, string reason)
        {
            if (FindItemByTag(element.Tag) is not DrawingItem item) return;
            double.TryParse(item.Data.ElementAtOrDefault(angleIndex), out double angle);
            angle = ((angle + delta) % 360 + 360) % 360;
            item.Data[angleIndex] = angle.ToString(System.Globalization.CultureInfo.CurrentCulture);
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            element.RenderTransform = new RotateTransform(angle);
            WinHelper.MarkDirty(reason + " (" + item.Data[2] + ")");
        }

        private void ConnectorSetting_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox combo || combo.SelectedItem == null) return;
            // The choice goes to project slot 321 (thickness) or 323 (style), which new pipes copy.
            if (double.TryParse(combo.SelectedItem.ToString(), out double thickness))
            {
                _selectedConnectorThickness = thickness;
                AppSettings.GlobalProjectData.UserSetItem.Data[321] = combo.SelectedItem.ToString();
            }
            else
            {
                _selectedConnectorStyle = combo.SelectedItem.ToString();
                AppSettings.GlobalProjectData.UserSetItem.Data[323] = _selectedConnectorStyle;
            }
            WinHelper.MarkDirty("Pipe line setting changed");
        }

        /// <summary>
        /// Stores the chosen colour rule in settings slot 320 and recolours every pipe with it.
        /// Loading the option from a project sets _isLoadingPipeColorOption and skips this.
        /// </summary>
        private void PipeColorOption_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingPipeColorOption || string.IsNullOrWhiteSpace(SelectedPipeColorOption)) return;
            AppSettings.GlobalProjectData.UserSetItem.Data[320] = SelectedPipeColorOption;
            ShowParameterRange();
            foreach (var name in AllItems.Where(i => i.Data[0].StartsWith("CON")).Select(i => i.Data[2]).Distinct().ToList())
                ChangePipeColor(name);
            WinHelper.MarkDirty("Pipe color option changed");
        }

        private void MaximumColorBorder_Click(object sender, MouseButtonEventArgs e) =>
            PickParameterColor(sender, _maximumParameterColor, hex => _maximumParameterColor = hex);

        private void MinimumColorBorder_Click(object sender, MouseButtonEventArgs e) =>
            PickParameterColor(sender, _minimumParameterColor, hex => _minimumParameterColor = hex);

        private void PickParameterColor(object sender, string currentHex, Action<string> store)
        {
            if (sender is not Border border) return;
            var current = (Color)ColorConverter.ConvertFromString(currentHex ?? "#000000");
            _phaserColorPicker.Show(border, current, selected =>
            {
                store(selected.ToString());
                border.Background = new SolidColorBrush(selected);
                CommitParameterRange();
            }, false, "No Color", null, RefreshFormatColorPalette);
        }

        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) CommitParameterRange();
        }

        private void TextBox_LostFocus2(object sender, KeyboardFocusChangedEventArgs e) => CommitParameterRange();

        /// <summary>
        /// Puts the stored "min,max,minColor,maxColor" of the current colour rule into the two
        /// boxes, the two colour fields and their borders, which CommitParameterRange writes back.
        /// A rule with no stored range shows empty boxes and the blue and red defaults.
        /// </summary>
        private void ShowParameterRange()
        {
            string key = AppSettings.GlobalProjectData.UserSetItem.Data[320]?.ToLower()?.Trim() ?? "";
            string[] range = PropertyIndexMap.TryGetValue(key, out var indexes)
                ? (AppSettings.GlobalProjectData.UserSetItem.Data[indexes.Hot] ?? "").Split(',') : [];
            if (range.Length < 4) range = ["", "", "#0000FF", "#FF0000"];
            MinimumParameterBox.Text = _minimumParameter = range[0];
            MaximumParameterBox.Text = _maximumParameter = range[1];
            _minimumParameterColor = range[2];
            _maximumParameterColor = range[3];
            MinimumColorBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(range[2]));
            MaximumColorBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(range[3]));
        }

        /// <summary>
        /// Writes the range of the current colour rule as "min,max,minColor,maxColor" into the
        /// slot PropertyValueToColor reads, then recolours the pipes. Rules without a range are left.
        /// </summary>
        private void CommitParameterRange()
        {
            _maximumParameter = MaximumParameterBox.Text.Trim();
            _minimumParameter = MinimumParameterBox.Text.Trim();
            string key = AppSettings.GlobalProjectData.UserSetItem.Data[320]?.ToLower()?.Trim() ?? "";
            if (!PropertyIndexMap.TryGetValue(key, out var indexes)) return;
            string value = $"{_minimumParameter},{_maximumParameter},{_minimumParameterColor},{_maximumParameterColor}";
            if (AppSettings.GlobalProjectData.UserSetItem.Data[indexes.Hot] == value) return;
            AppSettings.GlobalProjectData.UserSetItem.Data[indexes.Hot] = value;
            foreach (var name in AllItems.Where(i => i.Data[0].StartsWith("CON")).Select(i => i.Data[2]).Distinct().ToList())
                ChangePipeColor(name);
            WinHelper.MarkDirty("Pipe color range changed");
        }
        #endregion

        #region Note tab
        private void FontSetting_ChangedAnno(object sender, RoutedEventArgs e) =>
            ApplyCurrentAnnoPropertiesToTargets("text", "Annotation font changed");

        private void LineSetting_ChangedAnno(object sender, SelectionChangedEventArgs e) =>
            ApplyCurrentAnnoPropertiesToTargets("line", "Annotation line changed");

        private void LeftArrowStyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshSelectedLineArrows();
        private void RightArrowStyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshSelectedLineArrows();

        // The two combos' marker codes (item tags) go into slot 25 of the selected line, start's
        // first, where UpdateLineArrows reads them.
        private void RefreshSelectedLineArrows()
        {
            if (_suppressFontEvents || _selectedLineGridAnno == null || _selectedLineMainAnno == null || _selectedLineItemAnno == null) return;
            static string Code(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "N";
            _selectedLineItemAnno.Data[25] = Code(LeftArrowStyleCombo) + Code(RightArrowStyleCombo);
            UpdateLineArrows(_selectedLineGridAnno, _selectedLineMainAnno);
            WinHelper.MarkDirty("Annotation arrow changed");
        }

        /// <summary>
        /// Enters line drawing mode; the other annotation modes are cleared, as for the text,
        /// rectangle and circle buttons.
        /// </summary>
        private void BtnAnnotationLine_Click(object sender, RoutedEventArgs e) => BeginAnnotationMode(line: true);

        /// <summary>
        /// Places the chosen picture as an image annotation (imag01) near the top left of the
        /// visible area, 200 x 150 with a thin black frame; it can then be moved and resized.
        /// </summary>
        private void BtnAnnotationImage_Click(object sender, RoutedEventArgs e)
        {
            var open = new Microsoft.Win32.OpenFileDialog { Filter = "Image (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
            if (open.ShowDialog(this) != true) return;

            string id = "ANN_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var item = new DrawingItem { Id = id, Data = new System.Collections.Generic.List<string>(new string[500]), SheetId = _activeFlowSheetId };
            double left = MainScrollViewer.HorizontalOffset / currentZoom + 40;
            double top = MainScrollViewer.VerticalOffset / currentZoom + 40;
            item.Data[0] = id;
            item.Data[1] = "imag01";
            item.Data[5] = $"{Math.Round(left)}, {Math.Round(top)}";
            // The view reads the picture from slot 11, and the saver embeds the file named there.
            item.Data[11] = open.FileName;
            item.Data[22] = "1";
            item.Data[23] = "Solid";
            item.Data[24] = "#FF000000";
            item.Data[27] = "200, 150";
            item.Data[28] = "0";
            item.Data[32] = "0";
            AllItems.Add(item);
            AddImageAnnoFromItem(item);
            WinHelper.MarkDirty("Image annotation added (" + id + ")");
        }

        private void BeginAnnotationMode(bool line)
        {
            _annotationMode = true;
            _annotationTextMode = false;
            _annotationBorderMode = false;
            _annotationCircleMode = false;
            _annotationLineMode = line;
            _selectedBorderAnno = null;
            HideLineHandles();
            AnnotationSheet.Background = Brushes.Transparent;
            AnnotationSheet.IsHitTestVisible = true;
            AnnotationSheet.Cursor = Cursors.Cross;
        }
        #endregion

        #region Help tab: selection modes
        private void DefaultSelectModeButton_Click(object sender, RoutedEventArgs e) => SetDragSelectionMode("Default");
        private void LabelSelectModeButton_Click(object sender, RoutedEventArgs e) => SetDragSelectionMode("Label");
        private void TableSelectModeButton_Click(object sender, RoutedEventArgs e) => SetDragSelectionMode("Table");
        private void AnnotationSelectModeButton_Click(object sender, RoutedEventArgs e) => SetDragSelectionMode("Annotation");

        /// <summary>
        /// Only one drag mode is active at a time; switching drops every grouped selection so the
        /// next rubber band starts from nothing.
        /// </summary>
        private void SetDragSelectionMode(string mode)
        {
            isLabelSelectMode = mode == "Label";
            isTableSelectMode = mode == "Table";
            isAnnotationSelectMode = mode == "Annotation";
            DefaultSelectModeButton.IsChecked = mode == "Default";
            LabelSelectModeButton.IsChecked = isLabelSelectMode;
            TableSelectModeButton.IsChecked = isTableSelectMode;
            AnnotationSelectModeButton.IsChecked = isAnnotationSelectMode;
            ClearGroupedLabels();
            ClearGroupedDataGrids();
            CancelGroupSelection();
        }
        #endregion

        /// <summary>
        /// A click in the docking area outside a flowsheet ends the connect mode, so a pending
        /// connection does not follow the pointer into another document.
        /// </summary>
        private void DockMgr_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isConnecting && _activeFlowSheetContext != null && !_activeFlowSheetContext.View.IsMouseOver)
                ExitCtrlConnectMode();
        }
    }
}
