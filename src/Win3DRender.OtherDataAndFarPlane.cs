/*
 * Keeps a window's grid settings and camera far-plane distance in line with the shared project
 * data list, which is indexed by number and holds every value as a string. SaveOtherData checks
 * the grid entries from the view model against bounds taken from other project entries, writes
 * them back, and redraws the main grid only when a stored value changed and entry 266 reads
 * "true". The far-plane methods store a meter value and a project-unit copy, with
 * GetSafeDoubleData padding and defaulting entries. RefreshFarPlaneUiFromData runs
 * EnsureFarPlaneData, then fills the slider and label, then applies the meter value to the camera.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using HelixToolkit.Wpf.SharpDX;
using Fluent;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;

namespace OBLELIX
{
    public partial class Win3DRender : Window
    {
        /// <summary>
        /// Checks and stores the seven grid values in entries 511–517, runs the render
        /// calculations, and redraws the main grid if any stored string changed.
        /// </summary>
        private void SaveOtherData()
        {
            // Local helper that hands one view-model string, its data index, a label and a numeric
            // range to NumericBetween and keeps whatever string it returns; SafeGet(idx, "-") is
            // passed as the lookup for the current entry, and the last callback does nothing.
            string EC3(string oldVal, int dataIndex, string label, double min, double max) =>
        TextBoxHelper.ValidationHelper.NumericBetween(
            oldVal,
            dataIndex,
            label,
            (int idx) => SafeGet(idx, "-"),
            min,
            max,
            s => { })
        ;


            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller("Win_3DRender", "SaveOtherData");

            // Snapshot of the stored strings before validation, compared after the write-back to
            // decide whether a redraw is needed.
            string gridwd1a = AppSettings.GlobalProjectData.UserSetItem.Data[511];
            string gridde1a = AppSettings.GlobalProjectData.UserSetItem.Data[512];
            string gride1a = AppSettings.GlobalProjectData.UserSetItem.Data[513];
            string grids1a = AppSettings.GlobalProjectData.UserSetItem.Data[514];
            string gridx1a = AppSettings.GlobalProjectData.UserSetItem.Data[515];
            string gridz1a = AppSettings.GlobalProjectData.UserSetItem.Data[516];
            string gridy1a = AppSettings.GlobalProjectData.UserSetItem.Data[517];



            // Upper bounds come from entries 501, 502 and 500, in that order for width, depth and
            // height.
            double gw1z = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double gd1 = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);
            double gh1 = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[500]);
            // Grid size may reach the larger of width and depth; for example 501 = 40 and 502 = 25
            // give a bound of 40.
            double ref1s1 = Math.Max(gw1z, gd1);

            double gw2z = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double gd2 = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);
            double gh2 = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[500]);

            // Lower bound for sizes is a quarter of the "Length" factor, so a factor of 1 gives
            // 0.25.
            double low_grids = 0.25 * UnitSettingWindow.GetA("Length");
            double low_gw = 0.25 * UnitSettingWindow.GetA("Length");
            double low_gd = 0.25 * UnitSettingWindow.GetA("Length");
            double low_gh = 0.25 * UnitSettingWindow.GetA("Length");

            // Start points may go down to 0 and up to the matching width, depth or height entry.
            double low_x = 0.0;
            double low_y = 0.0;
            double low_z = 0.0;
            // Width, depth and height are checked before size and start points; each result
            // replaces the view-model value.
            viewModel.GridWidth = EC3(viewModel.GridWidth, 511, "Grid Width", low_gw, gw1z);
            viewModel.GridDepth = EC3(viewModel.GridDepth, 512, "Grid Depth", low_gd, gd1);
            viewModel.GridHeight = EC3(viewModel.GridHeight, 513, "Grid Height", low_gh, gh1);
            viewModel.GridSize = EC3(viewModel.GridSize, 514, "Grid Size", low_grids, ref1s1);

            viewModel.GridX = EC3(viewModel.GridX, 515, "Grid Start Point X", low_x, gw2z);
            viewModel.GridZ = EC3(viewModel.GridZ, 516, "Grid Start Point Z", low_z, gd2);
            viewModel.GridY = EC3(viewModel.GridY, 517, "Grid Start Point Y", low_y, gh2);




            // Write-back of the checked values; the order of X, Z, Y matches indices 515, 516,
            // 517.
            AppSettings.GlobalProjectData.UserSetItem.Data[511] = viewModel.GridWidth;
            AppSettings.GlobalProjectData.UserSetItem.Data[512] = viewModel.GridDepth;
            AppSettings.GlobalProjectData.UserSetItem.Data[513] = viewModel.GridHeight;
            AppSettings.GlobalProjectData.UserSetItem.Data[514] = viewModel.GridSize;
            AppSettings.GlobalProjectData.UserSetItem.Data[515] = viewModel.GridX;
            AppSettings.GlobalProjectData.UserSetItem.Data[516] = viewModel.GridZ;
            AppSettings.GlobalProjectData.UserSetItem.Data[517] = viewModel.GridY;

            string gridwd2a = AppSettings.GlobalProjectData.UserSetItem.Data[511];
            string gridde2a = AppSettings.GlobalProjectData.UserSetItem.Data[512];
            string gride2a = AppSettings.GlobalProjectData.UserSetItem.Data[513];
            string grids2a = AppSettings.GlobalProjectData.UserSetItem.Data[514];
            string gridx2a = AppSettings.GlobalProjectData.UserSetItem.Data[515];
            string gridz2a = AppSettings.GlobalProjectData.UserSetItem.Data[516];
            string gridy2a = AppSettings.GlobalProjectData.UserSetItem.Data[517];

            // Runs after the new values are stored in Data.
            Render3DCalculations1();
            Render3DCalculations3();




            
            {



                // Plain string comparison, so a value rewritten with different formatting, such as
                // "5" becoming "5.0", also counts as a change.
                if ((gridwd1a != gridwd2a) || (gridde1a != gridde2a) || (gride1a != gride2a) || (grids1a != grids2a) || (gridx1a != gridx2a) || (gridz1a != gridz2a) || (gridy1a != gridy2a))
                {
                    // The ?. makes a null entry fail the test; the comparison with "true" ignores
                    // case because of ToLower.
                    if (AppSettings.GlobalProjectData.UserSetItem.Data[266]?.ToLower() == "true")
                    {
                        // Drawing reads entries 611–617, not 511–517; a failed float.TryParse
                        // leaves the value at 0.
                        float gridwd2; float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[611], out gridwd2);
                        float gridde2; float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[612], out gridde2);
                        float gride2; float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[613], out gride2);
                        float grids2; float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[614], out grids2);
                        float gridx2; float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[615], out gridx2);
                        float gridz2; float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[616], out gridz2);
                        float gridy2; float.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[617], out gridy2);


                        // Argument order is X, Z, Y, then width, height, depth, size, followed by
                        // the tag "MAIN_GRID".
                        Helpers.Shape3DRenderer.RenderFull3DGrid(view1, gridx2, gridz2, gridy2, gridwd2, gride2, gridde2, grids2, "MAIN_GRID");
                    }

                }

            }
            // Runs whether or not the grid was redrawn.
            WinHelper.MarkDirty("uass01 SaveOtherData_Win3DRender.cs");
        }

        /// <summary>
        /// Returns the number at index, growing the list as needed; an entry that cannot be parsed,
        /// including an empty one, is overwritten with the default's string and the default is
        /// returned.
        /// </summary>
        private double GetSafeDoubleData(int index, double defaultValue)
        {
            // Pads with empty strings until index is valid, so with Count 600 and index 621 it
            // appends 22 entries.
            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= index)
            {
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");
            }

            if (!double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[index], out double value))
            {
                AppSettings.GlobalProjectData.UserSetItem.Data[index] = defaultValue.ToString();
                return defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Makes sure the meter entry holds a number, rewrites both far-plane entries, and caches
        /// the meter value for the camera.
        /// </summary>
        private void EnsureFarPlaneData()
        {
            // A zero factor is replaced by 1 so that the display value does not collapse to 0; a
            // factor of 2 turns 1000 m into 2000.
            double lengthUnit = UnitSettingWindow.GetA("Length");
            if (lengthUnit == 0)
                lengthUnit = 1;

            // 621 = meter (always base unit)
            double meterValue = GetSafeDoubleData(FarPlaneMeterIndex, DefaultFarPlaneMeters);

            // 521 = project-unit display
            double projectUnitValue = meterValue * lengthUnit;

            // Initial meter value is 1000 if empty
            AppSettings.GlobalProjectData.UserSetItem.Data[FarPlaneMeterIndex] = meterValue.ToString();

            // Store display value in 521
            AppSettings.GlobalProjectData.UserSetItem.Data[FarPlaneDisplayIndex] = projectUnitValue.ToString();

            // This cache is the only value ApplyFarPlaneToCamera reads, so it must be set before
            // the camera is updated.
            _farPlaneDistanceMeters = meterValue;
        }

        /// <summary>
        /// Uses the meter value, not the display value, with a lower limit of 0.1; with no view or
        /// another camera type, nothing changes.
        /// </summary>
        private void ApplyFarPlaneToCamera()
        {
            if (view1?.Camera is PerspectiveCamera perspectiveCamera)
            {
                perspectiveCamera.FarPlaneDistance = Math.Max(0.1, _farPlaneDistanceMeters);
                return;
            }

            if (view1?.Camera is OrthographicCamera orthographicCamera)
            {
                orthographicCamera.FarPlaneDistance = Math.Max(0.1, _farPlaneDistanceMeters);
            }
        }

        /// <summary>
        /// EnsureFarPlaneData runs first so entry 521 already holds the meter value times the
        /// current length factor before the slider reads it back.
        /// </summary>
        private void RefreshFarPlaneUiFromData()
        {
            EnsureFarPlaneData();

            double lengthUnit = UnitSettingWindow.GetA("Length");
            if (lengthUnit == 0)
                lengthUnit = 1;

            // slider będzie oparty o 521 / PROJECT_UNIT
            double projectUnitValue = GetSafeDoubleData(FarPlaneDisplayIndex, DefaultFarPlaneMeters * lengthUnit);

            // Raised while the slider and label are set from code; the finally block lowers it
            // again even if a setter throws.
            _updatingFarPlaneUi = true;

            try
            {
                if (FarPlaneSlider != null)
                {
                    // min/max też oparte o PROJECT_UNIT
                    FarPlaneSlider.Minimum = 0.01 * lengthUnit;
                    // With a factor of 1 the range is 0.01 to 2000 with ticks every 100; every
                    // bound is multiplied by the factor.
                    FarPlaneSlider.Maximum = 2000.0 * lengthUnit;
                    FarPlaneSlider.TickFrequency = 100.0 * lengthUnit;
                    FarPlaneSlider.Value = projectUnitValue;
                }

                if (FarPlaneValueText != null)
                {
                    // The format "0" shows a whole number, so 1234.6 appears as 1235, followed by
                    // the unit text in entry 1005.
                    FarPlaneValueText.Text =
                        $"{projectUnitValue:0} {AppSettings.GlobalProjectData.UserSetItem.Data[1005]}";
                }
            }
            finally
            {
                _updatingFarPlaneUi = false;
            }

            // Runs after the UI is filled, using the meter value cached by EnsureFarPlaneData.
            ApplyFarPlaneToCamera();
        }

        /// <summary>
        /// Loads the catalog defaults, sets up the editable grid for one item, and connects its
        /// edit events.
        /// </summary>
        private void SelectedGridWInitial(DrawingItem currentItem)
        {
            GridCatalogDefaults.EnsureLoaded();

            // Columns are built from a one-item array, using the type key for that item.
            selecteditemresultsR1VM.SetColumns(new[] { currentItem }, GetItemTypeKey(currentItem));
            SelectedItemGridW.ConfigureWidths(minFirstColumnWidth: 240, minOtherColumnsWidth: 0);
            SelectedItemGridW.IsReadOnly = false;

            // The flag makes sure the four handlers are attached only once, so calling this method
            // again for another item does not make each edit event fire twice.
            if (!_selectedGridInputEventsHooked)
            {
                SelectedItemGridW.CellEditBeginning += SelectedGrid_CellEditBeginning;
                SelectedItemGridW.CellEditCommitting += SelectedGrid_CellEditCommitting;
                SelectedItemGridW.CellEditCommitted += SelectedGrid_CellEditCommitted;
                SelectedItemGridW.BulkEditCompleted += SelectedGrid_BulkEditCompleted;
                _selectedGridInputEventsHooked = true;
            }
        }
    }
}
