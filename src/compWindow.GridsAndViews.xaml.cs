/*
 * Handles the compressor window's axis-auto toggles, its curve and nozzle input grids, its results
 * grid and its single-item 3D view. Grid edits pass through one shared numeric and combo guard,
 * are written into currentItem.Data, and then trigger recalculation with compCalculations1, a
 * cross-item error check and a dirty mark. A single-cell commit finishes the edit at once, while a
 * fill-handle pass finishes it once from BulkEditCompleted. Curve edits fit two cubic polynomials,
 * one for efficiency and one for head against flow, and store the coefficients as
 * invariant-culture strings. The 3D part re-renders only the current item, fits the camera to a
 * chosen face and can swap between perspective and orthographic cameras.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    public partial class compWindow : Window
    {
        /// <summary>
        /// Stores the checkbox state in Data[1246] as "true" or "false", then sets the UI from that
        /// stored value rather than from the checkbox. This keeps the checkbox,
        /// viewModel.UseDataAxisX and the X min/max boxes in step with the data. In auto mode both
        /// boxes are disabled and read-only. The plot is then redrawn and the project is marked
        /// dirty, using Data[2] as the label.
        /// </summary>
        private void XAxisAuto_Click(object sender, RoutedEventArgs e)
        {
            var check = (System.Windows.Controls.CheckBox)sender;

            bool isChecked = check.IsChecked == true;

            if (viewModel != null)
            {
                currentItem.Data[1246] = isChecked ? "true" : "false";
            }

            // A null currentItem makes this comparison false, so the manual-axis branch runs.
            if (currentItem?.Data[1246] == "true")
            {
                viewModel.UseDataAxisX = true;
                XAxisAutoCheckBox.IsChecked = true;
                XMaxBox.IsReadOnly = true;
                XMaxBox.IsEnabled = false;
                XMaxBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
                XMinBox.IsReadOnly = true;
                XMinBox.IsEnabled = false;
                XMinBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            else
            {
                viewModel.UseDataAxisX = false;
                XAxisAutoCheckBox.IsChecked = false;
                XMaxBox.IsReadOnly = false;
                XMaxBox.IsEnabled = true;
                XMaxBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
                XMinBox.IsReadOnly = false;
                XMinBox.IsEnabled = true;
                XMinBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            UpdateCompCurvePlot();
            WinHelper.MarkDirty("XAxisAuto_Click (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// Works the same way as the X handler, but for the Y axis, using Data[1247] and
        /// viewModel.UseDataAxisY.
        /// </summary>
        private void YAxisAuto_Click(object sender, RoutedEventArgs e)
        {
            var check = (System.Windows.Controls.CheckBox)sender;

            bool isChecked = check.IsChecked == true;

            if (viewModel != null)
            {
                currentItem.Data[1247] = isChecked ? "true" : "false";
            }

            if (currentItem?.Data[1247] == "true")
            {

                viewModel.UseDataAxisY = true;
                YAxisAutoCheckBox.IsChecked = true;
                YMaxBox.IsReadOnly = true;
                YMaxBox.IsEnabled = false;
                YMaxBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
                YMinBox.IsReadOnly = true;
                YMinBox.IsEnabled = false;
                YMinBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            else
            {
                viewModel.UseDataAxisY = false;
                YAxisAutoCheckBox.IsChecked = false;
                YMaxBox.IsReadOnly = false;
                YMaxBox.IsEnabled = true;
                YMaxBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
                YMinBox.IsReadOnly = false;
                YMinBox.IsEnabled = true;
                YMinBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }
            UpdateCompCurvePlot();
            WinHelper.MarkDirty("YAxisAuto_Click (" + currentItem.Data[2] + ")");
        }

        /// <summary>
        /// SaveCurveRowsToData runs first so that Data holds the grid's current rows before
        /// compCalculations1 and the fits read them. The fits run only when an open compWindow is
        /// tagged with this item. Otherwise the method returns after compCalculations1 and skips
        /// the replot and the error check.
        /// </summary>
        public void RunCurveCalculations(DrawingItem item)
        {
            SaveCurveRowsToData();

            compCalculations1(item);

            var activeCompWindow = System.Windows.Application.Current.Windows
                .OfType<compWindow>()
                .FirstOrDefault(w => w.Tag == item);

            if (activeCompWindow == null || item == null)
            {
                return;
            }

            var validRows = new List<double>();
            var validEffs = new List<double>();
            var validHeadRows = new List<double>();
            var validHeadValues = new List<double>();
            // Reads ten curve rows. Flow is in Data[2210..2219], efficiency in Data[1230..1239]
            // and head in Data[2220..2229]. The two fits are filled independently. For example, a
            // row with flow "120", a blank efficiency and head "80" adds a point to the head fit
            // only.
            for (int k = 0; k < 10; k++)
            {
                if (double.TryParse(item.Data[2210 + k], out var flow)
                    && double.TryParse(item.Data[1230 + k], out var efficiency))
                {
                    validRows.Add(flow);
                    validEffs.Add(efficiency);
                }

                if (double.TryParse(item.Data[2210 + k], out var flowRow)
                    && double.TryParse(item.Data[2220 + k], out var head))
                {
                    validHeadRows.Add(flowRow);
                    validHeadValues.Add(head);
                }
            }

            // Both fits are all-or-nothing together. If either set has fewer than two points, all
            // eight coefficient slots (1193–1200) and Data[2204] are set to "<empty>". Data[2204]
            // is only written on this path.
            if (validRows.Count < 2 || validHeadRows.Count < 2)
            {
                item.Data[1193] = "<empty>";
                item.Data[1194] = "<empty>";
                item.Data[1195] = "<empty>";
                item.Data[1196] = "<empty>";
                item.Data[1197] = "<empty>";
                item.Data[1198] = "<empty>";
                item.Data[1199] = "<empty>";
                item.Data[1200] = "<empty>";
                item.Data[2204] = "<empty>";
            }
            else
            {
                // The efficiency coefficients go into Data[1193..1196] in the order FitCubicPoly
                // returns them. The invariant culture writes '.' as the decimal mark whatever the
                // user's locale.
                var coeffs = activeCompWindow.FitCubicPoly(validRows, validEffs);
                var A = coeffs[0];
                var B = coeffs[1];
                var C = coeffs[2];
                var D = coeffs[3];
                item.Data[1193] = A.ToString(CultureInfo.InvariantCulture);
                item.Data[1194] = B.ToString(CultureInfo.InvariantCulture);
                item.Data[1195] = C.ToString(CultureInfo.InvariantCulture);
                item.Data[1196] = D.ToString(CultureInfo.InvariantCulture);

                var coeffs2 = activeCompWindow.FitCubicPoly(validHeadRows, validHeadValues);
                var E = coeffs2[0];
                var F = coeffs2[1];
                var G = coeffs2[2];
                var H = coeffs2[3];
                item.Data[1197] = E.ToString(CultureInfo.InvariantCulture);
                item.Data[1198] = F.ToString(CultureInfo.InvariantCulture);
                item.Data[1199] = G.ToString(CultureInfo.InvariantCulture);
                item.Data[1200] = H.ToString(CultureInfo.InvariantCulture);
            }

            // The curve is redrawn and all items are re-checked, so any error display that depends
            // on the new coefficients is updated.
            UpdateCompCurvePlot();

            var calc = new LineCalculation();
            calc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
        }

        /// <summary>
        /// Both nozzle grids share the same three handlers and are told apart by sender.
        /// CreateNozzleColumns is called once per grid, so each grid gets its own column objects.
        /// </summary>
        private void InitializeNozzleGrids()
        {
            CompInletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            CompInletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
            CompInletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;
            CompOutletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            CompOutletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
            CompOutletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;
            CompInletNozzleGrid.SetData(InletNozzleRows, CreateNozzleColumns());
            CompOutletNozzleGrid.SetData(OutletNozzleRows, CreateNozzleColumns());
        }

        /// <summary>
        /// The inlet or outlet map turns a (row, column) cell into a Data index. A cell with no map
        /// entry is not written, but the rest of the handler still runs.
        /// </summary>
        private void NozzleGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            bool isInlet;
            Dictionary<(int r, int c), int> map;
            if (sender == CompInletNozzleGrid)
            {
                isInlet = true;
                map = inletNozzleMap;
            }
            else if (sender == CompOutletNozzleGrid)
            {
                isInlet = false;
                map = outletNozzleMap;
            }
            else
            {
                // Events from any grid other than the two nozzle grids are ignored.
                return;
            }

            if (map.TryGetValue((e.RowIndex, e.ColumnIndex), out var target))
            {
                currentItem.Data[target] = e.NewValue;
            }

            // A change in an Allocation combo can change whether that row's Nozzle Height is
            // editable, so the read-only state is reapplied for that row.
            if (e.Column.EditorType == ShapeWinGridType.ComboBox)
            {
                ApplyNozzleHeightRO(isInlet, e.RowIndex, e.Column.PropertyName);
            }

            // Bulk (fill-handle) passes call CompleteNozzleGridEdit once from BulkEditCompleted.
            if (!e.IsBulkEdit)
            {
                CompleteNozzleGridEdit();
            }
        }

        /// <summary>
        /// Runs the completion step once per fill-handle pass. It is skipped when the pass changed
        /// no cells.
        /// </summary>
        private void NozzleGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            if (e.Cells.Count > 0)
            {
                CompleteNozzleGridEdit();
            }
        }

        /// <summary>
        /// SkipNozzleRefresh is held true during the recalculation and restored to its earlier
        /// value in finally. A nested call therefore keeps the outer caller's setting, and an
        /// exception cannot leave the flag set.
        /// </summary>
        private void CompleteNozzleGridEdit()
        {
            bool prev = SkipNozzleRefresh;
            SkipNozzleRefresh = true;
            try
            {
                var calc = new LineCalculation();

                // compCalculations1 runs both before and after the 3D refresh. Then the
                // parameterless ApplyNozzleHeightRO overload reapplies the height read-only state.
                compCalculations1(currentItem);
                Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);

                compCalculations1(currentItem);
                ApplyNozzleHeightRO();

                calc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
                WinHelper.MarkDirty("NozzleGrid edit (" + currentItem.Data[2] + ")");

                // The workbook view is refreshed only if one is active, and it is looked up by the
                // item's Data[0].
                var AllResultsView = EquipmentWorkbookView.Active;
                if (AllResultsView != null)
                {
                    AllResultsView.EquipmentworkRefreshByItem(currentItem.Data[0]);
                }
            }
            finally
            {
                SkipNozzleRefresh = prev;
            }
        }

        /// <summary>
        /// Each PropertyName binds a column to a property of the nozzle row objects. The length
        /// unit shown in the dimension headers comes from the project's user settings, Data[1017].
        /// Only the Stream Name column is read-only.
        /// </summary>
        private ShapeWinGridColumn[] CreateNozzleColumns()
        {
            return new[]
            {
               new ShapeWinGridColumn() { Header = "Stream Name", PropertyName = "Value", Width = 160, IsReadOnly = true, TextAlignment = TextAlignment.Left },
               new ShapeWinGridColumn() { Header = "Allocation", PropertyName = "ComboValue1", Width = 80, EditorType = ShapeWinGridType.ComboBox, ItemsSource = AllocationOptions1, TextAlignment = TextAlignment.Right ,FontWeight=FontWeights.Bold},
               new ShapeWinGridColumn() { Header = "Nozzle\nHeight\n["+AppSettings.GlobalProjectData.UserSetItem.Data[1017]+"]", PropertyName = "Value2", Width = 80, IsNumeric = true, TextAlignment = TextAlignment.Right ,FontWeight=FontWeights.Bold,ToolTip="Nozzle centerline elevation from compressor bottom."},
               new ShapeWinGridColumn() { Header = "Nozzle\nDepth\n["+AppSettings.GlobalProjectData.UserSetItem.Data[1017]+"]", PropertyName = "Value3", Width = 80, IsNumeric = true, TextAlignment = TextAlignment.Right ,FontWeight=FontWeights.Bold},
               new ShapeWinGridColumn() { Header = "Nozzle\nWidth\n["+AppSettings.GlobalProjectData.UserSetItem.Data[1017]+"]", PropertyName = "Value4", Width = 80, IsNumeric = true, TextAlignment = TextAlignment.Right ,FontWeight=FontWeights.Bold},
               new ShapeWinGridColumn() { Header = "Nozzle\nLength\n["+AppSettings.GlobalProjectData.UserSetItem.Data[1017]+"]", PropertyName = "Value5", Width = 80, IsNumeric = true, TextAlignment = TextAlignment.Right ,FontWeight=FontWeights.Bold}
            };
        }

        /// <summary>
        /// This committing guard is shared by the nozzle grids and the curve grid. Setting e.Cancel
        /// rejects the value, and the user is warned with a message box.
        /// </summary>
        private void InputGrid_CellEditCommitting(object sender, ShapeWinGridCellEditEventArgs e)
        {
            // Numeric input guard
            if (e.Column.IsNumeric)
            {
                // Blank, whitespace or "<empty>" values are allowed in numeric columns, because
                // they mean "no value". Anything else must parse as a double in the current
                // culture, so "12.5x" is rejected.
                if (!string.IsNullOrWhiteSpace(e.NewValue) && e.NewValue != "<empty>" && !double.TryParse(e.NewValue, out _))
                {
                    e.Cancel = true;
                    System.Windows.MessageBox.Show("The input value '" + e.NewValue + "' is not a number. Restoring the previous value.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // ComboBox selection guard：value must come from dropdown options
            if (e.Column.EditorType == ShapeWinGridType.ComboBox)
            {
                // The option list is checked only when the value actually changes. "<empty>" is
                // always accepted, and a column with no ItemsSource accepts any value.
                if (!string.Equals(e.NewValue, e.OldValue, StringComparison.Ordinal))
                {
                    if (e.NewValue != "<empty>" && e.Column.ItemsSource != null && !e.Column.ItemsSource.Contains(e.NewValue))
                    {
                        e.Cancel = true;
                        System.Windows.MessageBox.Show("The input value '" + e.NewValue + "' is not a valid selection.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Binds viewModel.CurveRows to three numeric columns, so viewModel must already exist when
        /// this runs. It uses the same guard and the same single-versus-bulk completion pattern as
        /// the nozzle grids.
        /// </summary>
        private void InitializeCurveGrid()
        {
            CompDataGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            CompDataGrid.CellEditCommitted += CurveGrid_CellEditCommitted;
            CompDataGrid.BulkEditCompleted += CurveGrid_BulkEditCompleted;
            CompDataGrid.SetData(viewModel.CurveRows, new[]
            {
                new ShapeWinGridColumn() { Header = "Vol. Flow", PropertyName = "Flowrate", Width = 120, IsNumeric = true, FontWeight=FontWeights.Bold },
                new ShapeWinGridColumn() { Header = "Head", PropertyName = "Head", Width = 120, IsNumeric = true, FontWeight=FontWeights.Bold },
                new ShapeWinGridColumn() { Header = "Efficiency [%]", PropertyName = "Efficiency", Width = 120, IsNumeric = true, FontWeight=FontWeights.Bold}
            });
        }

        private void CurveGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            // Bulk (fill-handle) passes call CompleteCurveGridEdit once from BulkEditCompleted.
            if (!e.IsBulkEdit)
            {
                CompleteCurveGridEdit();
            }
        }

        private void CurveGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            if (e.Cells.Count > 0)
            {
                CompleteCurveGridEdit();
            }
        }

        /// <summary>
        /// RunCurveCalculations saves the grid rows itself before fitting, so no separate save is
        /// needed here.
        /// </summary>
        private void CompleteCurveGridEdit()
        {
            RunCurveCalculations(currentItem);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            WinHelper.MarkDirty("CompCurveGrid edit (" + currentItem.Data[2] + ")");
        }


        /// <summary>
        /// GridCatalogDefaults.EnsureLoaded runs before the columns are built from AllItems. The
        /// grid's only header is the current item's Data[0].
        /// </summary>
        private void GridResultsR1Initial()
        {
            GridCatalogDefaults.EnsureLoaded();
            compresultsR1VM.SetColumns(AllItems, "comp");
            CompResultsGridR1.ConfigureWidths(240, 0);
            CompResultsGridR1.SetData(compresultsR1VM.Rows, new[] { currentItem.Data[0] });
        }

        /// <summary>
        /// Clearing first means repeated calls rebuild the rows instead of appending duplicates.
        /// Rows appear in the order of these calls.
        /// </summary>
        private void GridResultsR1AddRows()
        {
            compresultsR1VM.Rows.Clear();
            compresultsR1VM.AddRow("comp", 2, AllItems);
            compresultsR1VM.AddRow("comp", 1104, AllItems);
            compresultsR1VM.AddRow("comp", 1105, AllItems);
            compresultsR1VM.AddRow("comp", 1106, AllItems);
            compresultsR1VM.AddRow("comp", 1143, AllItems);
            compresultsR1VM.AddRow("comp", 1144, AllItems);
            compresultsR1VM.AddRow("comp", 1108, AllItems);
            compresultsR1VM.AddRow("comp", 1122, AllItems);
            compresultsR1VM.AddRow("comp", 1125, AllItems);
            compresultsR1VM.AddRow("comp", 1121, AllItems);
            compresultsR1VM.AddRow("comp", 1126, AllItems);
            compresultsR1VM.AddRow("comp", 1127, AllItems);
        }

        /// <summary>
        /// ToList takes a snapshot of the matching items first, because removing from view1.Items
        /// while the Where query is still iterating them would change the collection mid-loop.
        /// Overlay labels for the shape are matched by the tag with a "t", "l" or "n" prefix.
        /// </summary>
        public void RemoveSigleShape3D(string tag)
        {
            foreach (var n in view1.Items.Where(n => n.Tag?.ToString() == tag).ToList())
                view1.Items.Remove(n);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + tag);
        }

        /// <summary>
        /// Data[2] is the scene tag, so an item without one cannot be rendered. The old shape and
        /// its labels are removed first so the new render does not duplicate them. Only items whose
        /// Data[1] starts with "comp" get a body, but flange labels are added in every case.
        /// </summary>
        public void RerenderSigleShape3D(DrawingItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Data[2])) return;

            string tag = item.Data[2];
            RemoveSigleShape3D(tag);

            if (item.Data[1].StartsWith("comp"))
                Shape3DRenderer.RenderComp(view1, OverlayCanvas, item, AllItems, true);

            // Add stream labels for all flanges
            Shape3DRenderer.AddFlangeStreamLabels(view1, OverlayCanvas, item);
        }

        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (GeometryTab.IsSelected)
            {
                // The deferred fit at Render priority runs after layout. If the viewport still
                // measures under 2 px, the fit is attached to SizeChanged instead. That lambda is
                // not detached here, so every later resize also refits to the South face.
                Shape3DRenderer.AddGroundPaved(view1, null, forceShow: true);
                // Zoom to fit when the geometry tab is shown
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (view1.ActualWidth < 2 || view1.ActualHeight < 2)
                    {
                        view1.SizeChanged += (_, __) => ZoomFitSingleShape3D("South");
                        return;
                    }
                    ZoomFitSingleShape3D("South");
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// The item is re-rendered before zooming so the fit measures the current geometry. A
        /// margin of 1.12 leaves about 12% of space around the shape.
        /// </summary>
        public void ZoomFitSingleShape3D(string view, double margin = 1.12)
        {
            if (currentItem?.Data == null || view1 == null) return;
            RerenderSigleShape3D(currentItem);
            Helpers.Shape3DZoomHelper.ZoomFitSingleShape3D(
                view1, currentItem, view, margin, true);
        }

        private void SouthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("South");
        private void NorthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("North");
        private void WestView_Click(object s, RoutedEventArgs e) => ApplyFaceView("West");
        private void EastView_Click(object s, RoutedEventArgs e) => ApplyFaceView("East");
        private void TopView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Top");
        private void BottomView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Bottom");

        /// <summary>
        /// The chosen face is remembered in _currentViewFace. The projection controller reads the
        /// camera only after the fit has replaced it.
        /// </summary>
        private void ApplyFaceView(string face)
        {
            _currentViewFace = face;
            ZoomFitSingleShape3D(face);
            _projectionModeController?.RefreshFromCamera();
        }

        /// <summary>
        /// Swaps the camera type while keeping its position, direction, up vector and clip planes,
        /// and matches the apparent size. Distance is taken as the length of LookDirection.
        /// </summary>
        private void SwitchProjectionKeepCamera(bool toOrthographic)
        {
            if (view1?.Camera == null) return;
            // Sizes are floored at 1 so that a collapsed viewport cannot cause a division by zero.
            double aspect = Math.Max(1, view1.ActualWidth) / Math.Max(1, view1.ActualHeight);

            switch (view1.Camera)
            {
                // Orthographic width is 2·d·tan(fov/2)·aspect. For example, d = 10, fov = 90° and
                // aspect 1 give a width of 20. The width is floored at 0.1.
                case HelixToolkit.Wpf.SharpDX.PerspectiveCamera pc when toOrthographic:
                    {
                        double dist = pc.LookDirection.Length;
                        double fovRad = pc.FieldOfView * Math.PI / 180.0;
                        double width = 2.0 * dist * Math.Tan(fovRad * 0.5) * aspect;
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
                // Field of view is 2·atan((W/aspect)/2/d), clamped to 1–120°. For example, W = 20,
                // aspect 1 and d = 10 give atan(1) = 45°, so fov = 90°, which reverses the
                // conversion above. If the camera is already of the requested type, neither case
                // matches and the camera is left as it is.
                case HelixToolkit.Wpf.SharpDX.OrthographicCamera oc when !toOrthographic:
                    {
                        double dist = oc.LookDirection.Length;
                        double perspHalfWidth = oc.Width / aspect;
                        double fov = 2.0 * Math.Atan(perspHalfWidth * 0.5 / Math.Max(dist, 1e-6)) * 180.0 / Math.PI;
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
            // These lines run even when no switch happened. Field-of-view changes stay disabled,
            // the view is re-rendered and the view cube is re-oriented.
            view1.IsChangeFieldOfViewEnabled = false;
            view1.InvalidateRender();
            _viewCubeController?.UpdateOrientation();
        }
    }
}
