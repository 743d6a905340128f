/*
 * Handles the pump window's input grids, curve fit, axis switches and 3D preview. Curve and nozzle
 * grid edits first pass a numeric check, then either write back through cell maps or are saved by
 * RunCurveCalculations. That method fits cubic coefficients into Data, replots, and rechecks
 * errors in the open windows. Single edits finish at once, while fill-handle bulk passes finish
 * once from BulkEditCompleted. The 3D view re-renders the current item and fits the camera to a
 * face on demand, and it can switch between perspective and orthographic projection while keeping
 * the camera's pose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// Grids, curve fit, axis switches and 3D preview of the pump window, laid out as in the
    /// compressor window.
    /// </summary>
    public partial class pumpWindow : Window
    {
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the window unless a TextBox has focus; NameBox_KeyDown then reverts the
            // name instead.
            if (e.Key != Key.Escape) return;
            if (Keyboard.FocusedElement is TextBox) return;

            // Because this is the tunnelling preview event, marking it handled keeps the Escape
            // from reaching the focused control's own KeyDown handlers before the window closes.
            e.Handled = true;
            Close();
        }

        #region Curve axis
        private void XAxisAuto_Click(object sender, RoutedEventArgs e)
        {
            // The state is stored as "true"/"false" in Data[1246], which RefreshViewModelFromData reads.
            currentItem.Data[1246] = ((CheckBox)sender).IsChecked == true ? "true" : "false";
            // The flag is read back from the stored string, so the view model always matches what
            // was saved in Data[1246].
            viewModel.UseDataAxisX = currentItem.Data[1246] == "true";
            SetAxisBoxesLocked(XMinBox, XMaxBox, viewModel.UseDataAxisX);

            // The plot is redrawn at once, so switching back to manual limits shows the range from
            // the editable boxes straight away.
            UpdatePumpCurvePlot();
            WinHelper.MarkDirty($"XAxisAuto_Click ({currentItem.Data[2]})");
        }

        private void YAxisAuto_Click(object sender, RoutedEventArgs e)
        {
            currentItem.Data[1247] = ((CheckBox)sender).IsChecked == true ? "true" : "false";
            viewModel.UseDataAxisY = currentItem.Data[1247] == "true";
            SetAxisBoxesLocked(YMinBox, YMaxBox, viewModel.UseDataAxisY);

            UpdatePumpCurvePlot();
            WinHelper.MarkDirty($"YAxisAuto_Click ({currentItem.Data[2]})");
        }

        private void SetAxisBoxesLocked(TextBox minBox, TextBox maxBox, bool locked)
        {
            // While an axis takes its range from the data, its manual limits cannot be edited.
            foreach (var tb in new[] { minBox, maxBox })
            {
                tb.IsReadOnly = locked;
                tb.IsEnabled = !locked;
                // FindResource throws when a key cannot be resolved, so both style keys must exist
                // in the window's resource scope.
                tb.Style = (Style)FindResource(locked ? "TextBoxReadOnlyStyle" : "TextBoxBlueInputStyle");
            }
        }
        #endregion

        #region Curve fit
        /// <summary>
        /// Saves the curve grid, converts it to base units and fits the two cubics that
        /// CurveCalculations2 and the plot read: efficiency over base flow into Data[1193..1196],
        /// head over base flow (both base units) into Data[1197..1200], highest power first.
        /// </summary>
        public void RunCurveCalculations(DrawingItem item)
        {
            if (item == null) return;

            // The grid rows are copied into Data first, so the loop below reads the values just
            // edited and not the last saved ones.
            SaveCurveRowsToData();
            pumpCalculations1(item);

            var effFlows = new List<double>();
            var effs = new List<double>();
            var headFlows = new List<double>();
            var heads = new List<double>();
            // Each of the ten rows is tested twice on its own, with flow from 2210+k against
            // efficiency from 1230+k and against head from 2220+k. A row holding "<empty>" fails
            // TryParse and is skipped. For example, flow "10" with efficiency "70" and head
            // "<empty>" adds a point to the efficiency fit only.
            for (int k = 0; k < 10; k++)
            {
                if (double.TryParse(item.Data[2210 + k], out var flow) && double.TryParse(item.Data[1230 + k], out var eff))
                {
                    effFlows.Add(flow);
                    effs.Add(eff);
                }
                if (double.TryParse(item.Data[2210 + k], out var flow2) && double.TryParse(item.Data[2220 + k], out var head))
                {
                    headFlows.Add(flow2);
                    heads.Add(head);
                }
            }

            // Each fit needs at least two points; otherwise both coefficient sets are cleared.
            if (effFlows.Count < 2 || headFlows.Count < 2)
            {
                for (int i = 1193; i <= 1200; i++)
                    item.Data[i] = "<empty>";
                item.Data[2204] = "<empty>";
            }
            else
            {
                var effCoeffs = FitCubicPoly(effFlows, effs);
                var headCoeffs = FitCubicPoly(headFlows, heads);
                // Only indices 0..3 of each returned array are written, so FitCubicPoly must
                // return at least four coefficients.
                for (int i = 0; i < 4; i++)
                {
                    item.Data[1193 + i] = effCoeffs[i].ToString(CultureInfo.InvariantCulture);
                    item.Data[1197 + i] = headCoeffs[i].ToString(CultureInfo.InvariantCulture);
                }
            }

            UpdatePumpCurvePlot();

            // This runs after the plot update, so the error check and other open windows see the
            // new coefficients.
            new LineCalculation().CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
        }
        #endregion

        #region Grids
        private void InitializeNozzleGrids()
        {
            // Both nozzle grids share the numeric check with the curve grid, and a refused value
            // never reaches CellEditCommitted.
            PumpInletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            PumpInletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
            PumpInletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;
            PumpOutletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            PumpOutletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
            PumpOutletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;
            // Each grid gets its own column array. The length unit in the header is read from the
            // project settings only when the columns are created.
            PumpInletNozzleGrid.SetData(InletNozzleRows, CreateNozzleColumns());
            PumpOutletNozzleGrid.SetData(OutletNozzleRows, CreateNozzleColumns());
        }

        /// <summary>
        /// Two columns, as RefreshNozzleRows maps them: the stream name (slot 3..22) and the nozzle
        /// length (slot + 840).
        /// </summary>
        private ShapeWinGridColumn[] CreateNozzleColumns()
        {
            return new[]
            {
                new ShapeWinGridColumn() { Header = "Stream Name", PropertyName = "Value", Width = 160, IsReadOnly = true, TextAlignment = TextAlignment.Left },
                new ShapeWinGridColumn() { Header = "Nozzle\nLength\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", PropertyName = "Value2", Width = 80, IsNumeric = true, TextAlignment = TextAlignment.Right, FontWeight = FontWeights.Bold }
            };
        }

        private void NozzleGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            // The sending grid picks the cell map, and events from any other sender are ignored.
            var map = sender == PumpInletNozzleGrid ? inletNozzleMap : sender == PumpOutletNozzleGrid ? outletNozzleMap : null;
            if (map == null) return;

            // Only cells that have an entry in the map are written back to Data, and other cells
            // change only the grid row.
            if (map.TryGetValue((e.RowIndex, e.ColumnIndex), out var target))
                currentItem.Data[target] = e.NewValue;

            // A bulk (fill-handle) pass completes once, from BulkEditCompleted.
            if (!e.IsBulkEdit)
                CompleteNozzleGridEdit();
        }

        private void NozzleGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            if (e.Cells.Count > 0)
                CompleteNozzleGridEdit();
        }

        private void CompleteNozzleGridEdit()
        {
            // The grid keeps its rows while the refreshes below run; the previous flag value is
            // restored even if one of them throws.
            bool prev = SkipNozzleRowRefresh;
            SkipNozzleRowRefresh = true;
            try
            {
                // The calculation runs before the 3D refresh and the error check, so both of them
                // read Data after it has been updated.
                pumpCalculations1(currentItem);
                Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);

                new LineCalculation().CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
                WinHelper.MarkDirty($"NozzleGrid edit ({currentItem.Data[2]})");

                // The workbook refresh runs only when a workbook view is active, and it is keyed
                // by the item's Data[0].
                EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            }
            finally
            {
                SkipNozzleRowRefresh = prev;
            }
        }

        private void InputGrid_CellEditCommitting(object sender, ShapeWinGridCellEditEventArgs e)
        {
            // A numeric cell accepts blank, "<empty>" or a number; anything else is refused and the
            // old value stays.
            if (e.Column.IsNumeric && !string.IsNullOrWhiteSpace(e.NewValue) && e.NewValue != "<empty>" && !double.TryParse(e.NewValue, out _))
            {
                // For example, "12a" is refused here, while "  " or "<empty>" is accepted as a
                // blank.
                e.Cancel = true;
                MessageBox.Show($"The input value '{e.NewValue}' is not a number. Restoring the previous value.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void InitializeCurveGrid()
        {
            PumpDataGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            PumpDataGrid.CellEditCommitted += CurveGrid_CellEditCommitted;
            PumpDataGrid.BulkEditCompleted += CurveGrid_BulkEditCompleted;
            PumpDataGrid.SetData(viewModel.CurveRows, new[]
            {
                new ShapeWinGridColumn() { Header = "Vol. Flow", PropertyName = "Flowrate", Width = 120, IsNumeric = true, FontWeight = FontWeights.Bold },
                new ShapeWinGridColumn() { Header = "Head", PropertyName = "Head", Width = 120, IsNumeric = true, FontWeight = FontWeights.Bold },
                new ShapeWinGridColumn() { Header = "Efficiency [%]", PropertyName = "Efficiency", Width = 120, IsNumeric = true, FontWeight = FontWeights.Bold }
            });
        }

        /// <summary>
        /// The curve grid has no cell map, because its rows bound to viewModel.CurveRows are copied
        /// into Data by SaveCurveRowsToData inside RunCurveCalculations.
        /// </summary>
        private void CurveGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            if (!e.IsBulkEdit)
                CompleteCurveGridEdit();
        }

        private void CurveGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            // A bulk pass with no changed cells skips the refit.
            if (e.Cells.Count > 0)
                CompleteCurveGridEdit();
        }

        private void CompleteCurveGridEdit()
        {
            // The refit goes before the workbook refresh and the dirty mark, so both of them
            // reflect the new coefficients.
            RunCurveCalculations(currentItem);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            WinHelper.MarkDirty($"PumpCurveGrid edit ({currentItem.Data[2]})");
        }

        private void GridResultsR1Initial()
        {
            // The catalog defaults are loaded before SetColumns builds the columns from them.
            GridCatalogDefaults.EnsureLoaded();
            pumpresultsR1VM.SetColumns(AllItems, "pump");
            PumpResultsGridR1.ConfigureWidths(240, 0);
            // The results grid shows a single data column, which is keyed by the current item's
            // Data[0].
            PumpResultsGridR1.SetData(pumpresultsR1VM.Rows, new[] { currentItem.Data[0] });
        }

        /// <summary>
        /// Rows are cleared first, so calling this again rebuilds the seventeen rows instead of
        /// appending duplicates.
        /// </summary>
        private void GridResultsR1AddRows()
        {
            // The rows of the pump results grid in the equipment workbook, in the same order.
            pumpresultsR1VM.Rows.Clear();
            foreach (var key in new[] { 2, 1104, 1116, 1105, 1106, 1143, 1144, 1001, 1108, 1114, 1115, 1122, 1125, 1121, 1117, 1118, 1119 })
                pumpresultsR1VM.AddRow("pump", key, AllItems);
        }
        #endregion

        #region 3D preview
        public void RemoveSigleShape3D(string tag)
        {
            // The matches are copied with ToList before removal, because removing items while
            // enumerating view1.Items would break the enumeration.
            foreach (var n in view1.Items.Where(n => n.Tag?.ToString() == tag).ToList())
                view1.Items.Remove(n);
            // The labels of a shape carry its tag with the prefixes "t", "l" and "n".
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + tag);
        }

        public void RerenderSigleShape3D(DrawingItem item)
        {
            // Data[2] serves as the shape tag, so an item without it cannot be matched or removed
            // and is skipped.
            if (item == null || string.IsNullOrEmpty(item.Data[2])) return;

            // The old shape and its labels are removed first, so rendering again does not leave
            // duplicates in the viewport.
            RemoveSigleShape3D(item.Data[2]);
            // The pump body is drawn only when Data[1] starts with "pump", while the flange stream
            // labels are added in every case.
            if (item.Data[1].StartsWith("pump"))
                Shape3DRenderer.RenderPump(view1, OverlayCanvas, item, AllItems, true);
            Shape3DRenderer.AddFlangeStreamLabels(view1, OverlayCanvas, item);
        }

        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from selectors nested in the tabs, so the work is
            // done only while the geometry tab is selected.
            if (!GeometryTab.IsSelected) return;

            Shape3DRenderer.AddGroundPaved(view1, null, forceShow: true);
            // Posting at Render priority lets layout run first, so the viewport usually has its
            // size when the fit runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Before layout the viewport has no size to fit to; OnTemporarySizeChanged fits
                // once it has.
                if (view1.ActualWidth < 2 || view1.ActualHeight < 2)
                {
                    // The handler is removed before it is added, so repeated tab switches attach
                    // it only once.
                    view1.SizeChanged -= OnTemporarySizeChanged;
                    view1.SizeChanged += OnTemporarySizeChanged;
                    return;
                }
                ZoomFitSingleShape3D("South");
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        public void ZoomFitSingleShape3D(string view, double margin = 1.3)
        {
            if (currentItem?.Data == null || view1 == null) return;
            // The shape is rendered again before zooming, so the fit measures the item's current
            // geometry.
            RerenderSigleShape3D(currentItem);
            Shape3DZoomHelper.ZoomFitSingleShape3D(view1, currentItem, view, margin, true);
        }

        private void SouthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("South");
        private void NorthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("North");
        private void WestView_Click(object s, RoutedEventArgs e) => ApplyFaceView("West");
        private void EastView_Click(object s, RoutedEventArgs e) => ApplyFaceView("East");
        private void TopView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Top");
        private void BottomView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Bottom");

        private void ApplyFaceView(string face)
        {
            // The face is stored before the zoom, so later code that reads _currentViewFace sees
            // the face now shown.
            _currentViewFace = face;
            ZoomFitSingleShape3D(face);
            // The projection controller is refreshed after the camera has moved, so it reads the
            // new camera.
            _projectionModeController?.RefreshFromCamera();
        }

        /// <summary>
        /// Swaps the camera type and keeps position and direction; the orthographic width is the
        /// span the perspective view covers at the look distance, and back.
        /// </summary>
        private void SwitchProjectionKeepCamera(bool toOrthographic)
        {
            if (view1?.Camera == null) return;
            // Each size is clamped to at least 1, so a viewport that has not been laid out gives a
            // finite aspect ratio instead of dividing by zero.
            double aspect = Math.Max(1, view1.ActualWidth) / Math.Max(1, view1.ActualHeight);

            switch (view1.Camera)
            {
                case HelixToolkit.Wpf.SharpDX.PerspectiveCamera pc when toOrthographic:
                    {
                        // FieldOfView is taken as the full angle in degrees. For example, a look
                        // length of 10, an angle of 60° and an aspect of 1.5 give 2 × 10 × tan 30°
                        // × 1.5 ≈ 17.32.
                        double width = 2.0 * pc.LookDirection.Length * Math.Tan(pc.FieldOfView * Math.PI / 360.0) * aspect;
                        view1.Camera = new HelixToolkit.Wpf.SharpDX.OrthographicCamera
                        {
                            Position = pc.Position,
                            LookDirection = pc.LookDirection,
                            UpDirection = pc.UpDirection,
                            Width = Math.Max(width, 0.1),
                            NearPlaneDistance = pc.NearPlaneDistance,
                            FarPlaneDistance = pc.FarPlaneDistance
                        };
                        break;
                    }
                // The when guards leave a camera that already has the requested type unchanged,
                // but the lines after the switch still run.
                case HelixToolkit.Wpf.SharpDX.OrthographicCamera oc when !toOrthographic:
                    {
                        // The length is clamped so that a zero look vector cannot divide by zero
                        // in the angle below.
                        double dist = Math.Max(oc.LookDirection.Length, 1e-6);
                        // This reverses the width formula. 17.32 / 1.5 × 0.5 / 10 ≈ 0.577, atan
                        // gives 30°, and doubling gives 60° again.
                        double fov = 2.0 * Math.Atan(oc.Width / aspect * 0.5 / dist) * 180.0 / Math.PI;
                        view1.Camera = new HelixToolkit.Wpf.SharpDX.PerspectiveCamera
                        {
                            Position = oc.Position,
                            LookDirection = oc.LookDirection,
                            UpDirection = oc.UpDirection,
                            FieldOfView = Math.Max(1, Math.Min(120, fov)),
                            NearPlaneDistance = oc.NearPlaneDistance,
                            FarPlaneDistance = oc.FarPlaneDistance
                        };
                        break;
                    }
            }
            // Field-of-view changes from the viewport are switched off after every call, including
            // one where the camera kept its type.
            view1.IsChangeFieldOfViewEnabled = false;
            view1.InvalidateRender();
            _viewCubeController?.UpdateOrientation();
        }
        #endregion
    }
}
