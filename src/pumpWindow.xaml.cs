/*
 * A pump editing window and two static routines that compute the pump's results, all working on
 * the string list `DrawingItem.Data`, where each slot index stands for one quantity. The
 * constructor loads that list into the view model, nozzle, curve and result grids, unit headers
 * and error displays. It then creates the 3D view cube and projection controllers and hands them
 * to the dispose hook. The name box commits edits on Enter or on losing focus, and restores the
 * stored name on Escape. `pumpCalculations1` converts entered values into base-unit slots 1000
 * higher; `pumpCalculations2` reads those slots plus the connected suction and discharge streams,
 * fills derived pump values and records a convergence status.
 */
using Fluent;
using HelixToolkit.Wpf.SharpDX;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using static OBLELIX.Helpers.Viewport3DCommonHelper;
using static OBLELIX.Models.DrawingItem;

namespace OBLELIX
{
    public partial class pumpWindow : Window
    {
        private readonly MatrixViewModel pumpresultsR1VM = new MatrixViewModel();
        private readonly MatrixViewModel pumpresultsR2VM = new MatrixViewModel();
        private DrawingItem currentItem;
        private List<DrawingItem> AllItems;
        /// <summary>
        /// Set by the Enter and Escape handlers just before `Keyboard.ClearFocus`. Clearing focus
        /// raises `LostKeyboardFocus`, and without this flag that handler would run the name update
        /// a second time, or commit a name that Escape just restored.
        /// </summary>
        private bool skipNextLostKeyboardFocus = false;

        private PressDropViewModel viewModel;

        private double xAbsMin;
        private double xAbsMax;
        private double yAbsMin;
        private double yAbsMax;
        private bool _updatingFromAxis;
        private bool _updatingFromScroll;
        private double xViewSize = 500d;
        private double yViewSize = 1000d;

        private readonly Dictionary<(int, int), int> inletNozzleMap = new Dictionary<(int, int), int>();
        private readonly Dictionary<(int, int), int> outletNozzleMap = new Dictionary<(int, int), int>();

        private ViewCubeController _viewCubeController;
        private ProjectionModeController _projectionModeController;
        /// <summary>
        /// Starts at "South" and is read through the `getCurrentFace` lambda given to the view cube
        /// setup.
        /// </summary>
        private string _currentViewFace = "South";
        /// <summary>
        /// Ticks every 50 ms to keep the view cube orientation in step with the camera, and is
        /// passed to the dispose hook together with the 3D resources.
        /// </summary>
        private readonly DispatcherTimer _cameraPosTimer = new DispatcherTimer();

        public ObservableCollection<InletNozzleRow> InletNozzleRows { get; set; }
        public ObservableCollection<OutletNozzleRow> OutletNozzleRows { get; set; }

        /// <summary>
        /// Setup order matters: the view model is filled before it becomes the `DataContext`, and
        /// both nozzle collections exist before the nozzle grid calls run. The view cube is created
        /// last, after the error UI.
        /// </summary>
        public pumpWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();
            currentItem = item;
            this.AllItems = AllItems;

            Tag = item;
            Title = GetWindowTitle(item);

            // Attach keyboard shortcut handler
            PreviewKeyDown += Window_PreviewKeyDown;

            WinHelper.HookSaveForItemWindow(this, currentItem);

            _cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);
            // The null-conditional call keeps ticks harmless until `_viewCubeController` is
            // assigned from the view cube setup result further down.
            _cameraPosTimer.Tick += (_, __) => _viewCubeController?.UpdateOrientation();
            _cameraPosTimer.Start();

            WinHelper.SetupViewportInputBindingsOnLoaded(this, view1);

            viewModel = new PressDropViewModel();
            RefreshViewModelFromData(currentItem);
            DataContext = viewModel;

            InletNozzleRows = new ObservableCollection<InletNozzleRow>();
            OutletNozzleRows = new ObservableCollection<OutletNozzleRow>();
            InitializeNozzleGrids();
            RefreshNozzleRows();

            LoadCurveDataFromCurrentItem();

            // Maps a (row, column) cell of the curve grid to a Data slot: column 0 is 1210+row,
            // column 1 is 1220+row and column 2 is 1230+row. For example, row 2 maps to 1212, 1222
            // and 1232.
            Dictionary<(int, int), int> curveGridDictionaryForNumbers = new Dictionary<(int, int), int>();
            for (int i = 0; i < viewModel.CurveRows.Count; i++)
            {
                curveGridDictionaryForNumbers.Add((i, 0), 1210 + i);
                curveGridDictionaryForNumbers.Add((i, 1), 1220 + i);
                curveGridDictionaryForNumbers.Add((i, 2), 1230 + i);
            }

            InitializeCurveGrid();

            GridResultsR1Initial();
            GridResultsR1AddRows();
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, currentItem, AllItems, "prli");
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, currentItem, AllItems, "prnn");

            // Slots 1010 and 1016 of the project's user settings item hold the display units for
            // volume flow and head, which become the first two column headers of the pump grid.
            viewModel.VolFlowUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1010];
            viewModel.HeadUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];
            PumpDataGrid.SetColumnHeader(0, $"Vol. Flow [{viewModel.VolFlowUnit}]");
            PumpDataGrid.SetColumnHeader(1, $"Head [{viewModel.HeadUnit}]");

            CurveWindow_Loaded();

            TextBoxLockState();

            AppSettings.LoadErrorMessages();

            ShowPumpErrorUI(currentItem);
            ShowPumpRenderingErrorUI(currentItem);

            // Returns the view cube controller and the projection controller together. The lambdas
            // let the controllers read the current face and item at call time rather than copying
            // them now.
            var result = WinHelper.CreateViewCubeAndProjection(
                view1: view1,
                viewCubeView: ViewCubeView,
                btnPerspective: BtnPerspectiveView,
                btnOrthographic: BtnOrthographicView,
                getCurrentFace: () => _currentViewFace,
                applyFaceView: ApplyFaceView,
                getCurrentItem: () => currentItem,
                orthoDataIndex: 438,
                switchProjection: SwitchProjectionKeepCamera,
                logTag: "ProjectionModeController_Click");

            _viewCubeController = result.ViewCube;
            _projectionModeController = result.Projection;

            // Called after both controllers are assigned, so the hook receives the instances built
            // above rather than nulls.
            WinHelper.HookDispose3DResources(this, view1, ViewCubeView, _viewCubeController, _projectionModeController, OverlayCanvas, _cameraPosTimer);

        }

        /// <summary>
        /// Enter commits the typed name and Escape restores `Data[2]`. Both set the skip flag
        /// before clearing focus and mark the key handled so it goes no further.
        /// </summary>
        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                skipNextLostKeyboardFocus = true;
                NameUpdate();
                Keyboard.ClearFocus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                skipNextLostKeyboardFocus = true;
                NameBox.Text = currentItem.Data[2];
                // Puts the caret at the start with no selection after the text is restored.
                NameBox.Select(0, 0);
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The skip flag is consumed once and then reset. Otherwise the trimmed text is compared
        /// ordinally with `Data[2]`, so a change in case still counts as a rename while an
        /// unchanged name does nothing.
        /// </summary>
        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (skipNextLostKeyboardFocus)
            {
                skipNextLostKeyboardFocus = false;
                return;
            }

            string oldValue = currentItem.Data[2];
            string newValue = NameBox.Text?.Trim() ?? "";

            if (string.Equals(newValue, oldValue, StringComparison.Ordinal))
                return;

            NameUpdate();
        }

        /// <summary>
        /// `NameUpdateShape` checks the new name against all items. When it returns false, the box
        /// goes back to the old name; a valid result leaves the text as typed.
        /// </summary>
        private void NameUpdate()
        {
            string newName = NameBox.Text;
            string oldName = currentItem.Data[2];
            bool isValid = NameUpdateShape(AllItems, oldName, newName);

            // Revert if invalid
            if (!isValid)
            {
                NameBox.Text = oldName;
                return;
            }
        }

        /// <summary>
        /// Grows `Data` with empty strings until `index` exists, then returns the stored value. A
        /// null, empty or whitespace value is replaced by `defaultIfEmpty`, written back into
        /// `Data`, and returned. Example: with `Count` 5 and `index` 7, three "" entries are added
        /// and `Data[7]` becomes "-".
        /// </summary>
        private string SafeGet(int index, string defaultIfEmpty = "-")
        {
            while (currentItem.Data.Count <= index)
                currentItem.Data.Add("");

            if (!string.IsNullOrWhiteSpace(currentItem.Data[index]))
                return currentItem.Data[index];

            currentItem.Data[index] = defaultIfEmpty;
            return defaultIfEmpty;
        }


        /// <summary>
        /// Each target slot gets its source value divided by the factor `GetA` returns for the
        /// named unit, and a source of "&lt;empty&gt;" stays "&lt;empty&gt;". Example: `Data[991]`
        /// of "12" with an Elevation factor of 0.5 gives "24" in `Data[1991]`.
        /// </summary>
        public static void pumpCalculations1(DrawingItem item)
        {
            // Twenty level entries: slots 843–862 go to 1843–1862.
            for (int i = 0; i < 20; i++)
            {
                item.Data[1843 + i] = item.Data[843 + i] == "<empty>" ? "<empty>" :
                    (CalculationHelper.ToDouble(item.Data[843 + i]) / UnitSettingWindow.GetA("Level")).ToString();
            }

            item.Data[1991] = item.Data[991] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[991]) / UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[1992] = item.Data[992] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[992]) / UnitSettingWindow.GetA("Elevation")).ToString();
            // `Data[1001]` is the plain sum of 991 and 992 and has no "<empty>" check. It is then
            // converted into 2001 like the other entries, and `pumpCalculations2` uses 2001 as the
            // reference elevation.
            item.Data[1001] = (CalculationHelper.ToDouble(item.Data[991]) + CalculationHelper.ToDouble(item.Data[992])).ToString();
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();

            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1999] = item.Data[999] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[999]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[2000] = item.Data[1000] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1000]) / UnitSettingWindow.GetA("Size")).ToString();

            // Slots 2104–2106 start from the same sources as 2101–2103 (1101–1103).
            // `pumpCalculations2` later overwrites one of them, depending on the pressure relation
            // mode in 1095.
            item.Data[2101] = item.Data[1101] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2102] = item.Data[1102] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2103] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[2104] = item.Data[1101] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2105] = item.Data[1102] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2106] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[2107] = item.Data[1107] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1107]) / UnitSettingWindow.GetA("Elevation")).ToString();
            if (item.Data[1109] == "Head")
                item.Data[2107] = item.Data[1107] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1107]) / UnitSettingWindow.GetA("Elevation")).ToString();
            if (item.Data[1109] != "Head" && item.Data[1109] != "Curve")
                item.Data[2106] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[2110] = item.Data[1110] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1110]) / UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[2111] = item.Data[1111] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1111]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2112] = item.Data[1112] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1112]) / UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[2113] = item.Data[1113] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1113]) / UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[2123] = item.Data[1123] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1123]) / UnitSettingWindow.GetA("Presg")).ToString();
            // Slot 1124 is copied as a number without any unit factor, and 2124 is used as a
            // percentage in `pumpCalculations2`.
            item.Data[2124] = item.Data[1124] == "<empty>" ? "<empty>" : CalculationHelper.ToDouble(item.Data[1124]).ToString();

            // Curve
            for (int i = 0; i < 10; i++)
            {
                // Ten curve points: flow in 1210–1219 uses the LVflow factor and head in 1220–1229
                // uses Elevation. These are the same slots the constructor maps to curve grid
                // columns 0 and 1.
                item.Data[2210 + i] = item.Data[1210 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1210 + i]) / UnitSettingWindow.GetA("LVflow")).ToString();
                item.Data[2220 + i] = item.Data[1220 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1220 + i]) / UnitSettingWindow.GetA("Elevation")).ToString();
            }

            item.Data[2240] = item.Data[1240] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1240]) / UnitSettingWindow.GetA("LVflow")).ToString();
            item.Data[2241] = item.Data[1241] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1241]) / UnitSettingWindow.GetA("LVflow")).ToString();
            item.Data[2242] = item.Data[1242] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1242]) / UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[2243] = item.Data[1243] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1243]) / UnitSettingWindow.GetA("Elevation")).ToString();
        }


        #region Test


        /// <summary>
        /// One iteration pass over a pump. Slots 2104–2106 are read before and after the update,
        /// and their normalized change decides the status code written to 1091. Unparsable old
        /// values become NaN.
        /// </summary>
        public static void pumpCalculations2(DrawingItem shp, List<DrawingItem> allItems)
        {
            // 1. Parse previous head-related values
            double oldSuctionP = double.TryParse(shp.Data[2104], out var sp) ? sp : double.NaN;
            double oldDischargeP = double.TryParse(shp.Data[2105], out var dp) ? dp : double.NaN;
            double oldPressureDrop = double.TryParse(shp.Data[2106], out var pd) ? pd : double.NaN;

            // 2. Handle special head/curve modes
            if (shp.Data[1109] == "Curve")
                CurveCalculations2(shp, allItems);

            // Curve and Head modes run their own helpers before the pressure relation below, so
            // the relation works on the values those helpers leave.
            if (shp.Data[1109] == "Head")
                DiffPressCalculation2(shp, allItems);

            // 3. Update pressure drop/head values based on mode
            if (shp.Data[1095] == "PD=IN-OUT" && shp.Data[2104] != "<empty>" && shp.Data[2105] != "<empty>")
            {
                // Computes 2106 as 2105 minus 2104 (for example 7 − 2 = 5) only outside Head and
                // Curve modes, so in those modes 2106 stays as it is.
                if (shp.Data[1109] != "Head" && shp.Data[1109] != "Curve")
                    shp.Data[2106] = (double.Parse(shp.Data[2105]) - double.Parse(shp.Data[2104])).ToString();
            }
            else if (shp.Data[1095] == "IN=OUT+PD" && shp.Data[2105] != "<empty>" && shp.Data[2106] != "<empty>")
            {
                // Uses `double.Parse`, so 2105 and 2106 must hold numeric text whenever they are
                // not "<empty>". Example: 7 − 5 gives 2 for 2104.
                shp.Data[2104] = (double.Parse(shp.Data[2105]) - double.Parse(shp.Data[2106])).ToString();
            }
            else if (shp.Data[1095] == "OUT=IN-PD" && shp.Data[2104] != "<empty>" && shp.Data[2106] != "<empty>")
            {
                // Adds the pressure drop to the suction value (2 + 5 = 7) to get 2105.
                shp.Data[2105] = (double.Parse(shp.Data[2104]) + double.Parse(shp.Data[2106])).ToString();
            }

            // 4. Find suction & discharge stream
            var suctionStream = allItems.FirstOrDefault(conn => conn?.Data != null && conn.Data.Count > 382 && conn.Data[0].StartsWith("CON") && (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) && conn.Data[382] == shp.Data[2]);
            // The suction stream is the first connector item ("CON" prefix, type starting "prli"
            // or "prnn") whose `Data[382]` equals this pump's name in `Data[2]`. The discharge
            // stream matches on `Data[381]` instead. The Count checks guard the index, and if
            // either stream is missing the method returns before any stream-based values or the
            // status are written.
            if (suctionStream == null) return;

            var dischargeStream = allItems.FirstOrDefault(conn => conn?.Data != null && conn.Data.Count > 381 && conn.Data[0].StartsWith("CON") && (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) && conn.Data[381] == shp.Data[2]);
            if (dischargeStream == null) return;

            // 5. Extract key stream properties
            string phase = suctionStream?.Data[110];
            double vaporPressure, density;
            // Slot 1126 is the flow value, used below as a percentage on vapor pressure.
            double flow = CalculationHelper.ToDouble(shp.Data[1126]);

            // The suction phase selects which stream slots give density and vapor pressure: LIQUID
            // uses 127/125, VAPOR uses 152/140, and 2PH uses 331/336. Any other phase stops the
            // method.
            if (phase == "LIQUID")
            {
                density = CalculationHelper.ToDouble(suctionStream.Data[127]);
                vaporPressure = CalculationHelper.ToDouble(suctionStream.Data[125]);
            }
            else if (phase == "VAPOR")
            {
                density = CalculationHelper.ToDouble(suctionStream.Data[152]);
                vaporPressure = density <= 0 ? 0 : CalculationHelper.ToDouble(suctionStream.Data[140]);
            }
            else if (phase == "2PH")
            {
                density = CalculationHelper.ToDouble(suctionStream.Data[331]);
                vaporPressure = density <= 0 ? 0 : CalculationHelper.ToDouble(suctionStream.Data[336]);
            }
            else
                return;

            // Density is a divisor in most derived values below, so a non-positive density ends
            // the pass here.
            if (density <= 0)
                return;

            // Example: a vapor pressure of 2 with a flow of 50 gives 2 + 2·50/100 = 3.
            double dischargeP = vaporPressure + vaporPressure * flow / 100.0;

            // 6. Fill in Pump Properties (2130s region)
            shp.Data[2131] = suctionStream.Data[114]; // Pumping Temp.
            shp.Data[2151] = dischargeStream.Data[113]; // Curve Temp
            shp.Data[2133] = suctionStream.Data[125];   // Vapor Pressure
            shp.Data[2152] = dischargeStream.Data[125];
            shp.Data[2135] = suctionStream.Data[112];   // Viscosity
            shp.Data[2154] = dischargeStream.Data[112];
            shp.Data[2136] = suctionStream.Data[127];   // Rho
            shp.Data[2155] = dischargeStream.Data[127];
            shp.Data[2140] = suctionStream.Data[128];   // SG
            shp.Data[2159] = dischargeStream.Data[128];
            shp.Data[2142] = vaporPressure.ToString();  // Res. Avail.
            shp.Data[2143] = density > 0 ? (vaporPressure / density).ToString() : "-"; // Vapor Head
            shp.Data[2144] = density > 0 ? (dischargeP / density).ToString() : "-"; // Discharge Liquid Head

            // Vapor-side columns exist only for "prli" streams; for other stream types these pump
            // slots are set to "<empty>".
            if (suctionStream != null && suctionStream.Data[1].StartsWith("prli"))
            {
                shp.Data[2134] = suctionStream.Data[140];  // Pump Evap Press.
                shp.Data[2137] = suctionStream.Data[152];  // Vapor Density
                shp.Data[2138] = suctionStream.Data[143];  // Vapor Visc.
                shp.Data[2139] = suctionStream.Data[144];  // Spec. Ht.
                shp.Data[2141] = suctionStream.Data[145];  // SG (ideal)
            }
            else { shp.Data[2134] = "<empty>"; shp.Data[2137] = "<empty>"; shp.Data[2138] = "<empty>"; shp.Data[2139] = "<empty>"; shp.Data[2141] = "<empty>"; }

            if (dischargeStream != null && dischargeStream.Data[1].StartsWith("prli"))
            {
                shp.Data[2153] = dischargeStream.Data[140];
                shp.Data[2156] = dischargeStream.Data[148];
                shp.Data[2160] = dischargeStream.Data[145];
            }
            else { shp.Data[2153] = "<empty>"; shp.Data[2156] = "<empty>"; shp.Data[2160] = "<empty>"; }

            // 7. Compute derived engineering values
            shp.Data[2114] = shp.Data[1112] == "<empty>" ? "-" :
                ((CalculationHelper.ToDouble(shp.Data[2104]) + 1.033 - CalculationHelper.ToDouble(shp.Data[2112])) * 10 / (density / 1000.0) - CalculationHelper.ToDouble(shp.Data[2113])).ToString();

            // `exp(ln(x)/0.75)` is x raised to 4/3, where x = 1750·√(4.4·dischargeP/density)/9000.
            // The result is then scaled by 0.3048. When dischargeP is 0, the log is −∞ and the
            // result becomes 0.
            shp.Data[2115] = (Math.Exp(Math.Log(1750 * Math.Sqrt((dischargeP / density) * 4.4) / 9000) / 0.75) * 0.3048).ToString();

            // Adds the elevation difference (2110 − 2001) times density/10000 to 2111. Example:
            // density 1000, 2110 = 5 and 2001 = 2 add 0.3. The result is "-" if either input is
            // "<empty>".
            shp.Data[2116] = (shp.Data[2111] == "<empty>" || shp.Data[2110] == "<empty>") ? "-" :
                (CalculationHelper.ToDouble(shp.Data[2111]) + (CalculationHelper.ToDouble(shp.Data[2110]) - CalculationHelper.ToDouble(shp.Data[2001])) * density / 1000 / 10).ToString();

            // With a density of 1000, 98066.5/(1000·9.80665) equals 10, so 2108 is ten times 2106.
            shp.Data[2108] = (CalculationHelper.ToDouble(shp.Data[2106]) * 98066.5 / (density * 9.80665)).ToString(); // dP

            // Same elevation term as 2116, plus 1.2 times the pressure drop, starting from 2123.
            // The next line does the same from 2111 with a factor of 1.1.
            shp.Data[2117] = (shp.Data[2123] == "<empty>" || shp.Data[2110] == "<empty>") ? "-" :
                (CalculationHelper.ToDouble(shp.Data[2123]) + ((CalculationHelper.ToDouble(shp.Data[2110]) - CalculationHelper.ToDouble(shp.Data[2001])) * (density / 10000.0) + CalculationHelper.ToDouble(shp.Data[2106]) * 1.2)).ToString();

            shp.Data[2118] = (shp.Data[2111] == "<empty>" || shp.Data[2110] == "<empty>") ? "-" :
                (CalculationHelper.ToDouble(shp.Data[2111]) + ((CalculationHelper.ToDouble(shp.Data[2110]) - CalculationHelper.ToDouble(shp.Data[2001])) * (density / 10000.0) + CalculationHelper.ToDouble(shp.Data[2106]) * 1.1)).ToString();

            // Takes the larger of 2117 and 2118, or "-" if either of them is "-".
            shp.Data[2119] = (shp.Data[2117] == "-" || shp.Data[2118] == "-") ? "-" :
                Math.Max(CalculationHelper.ToDouble(shp.Data[2117]), CalculationHelper.ToDouble(shp.Data[2118])).ToString();

            // 8. Curve vs standard values
            if (shp.Data[1109] == "Curve")
            {
                // In Curve mode, the power, efficiency and related results come from slots
                // 2202–2204 instead of being computed here.
                shp.Data[2120] = shp.Data[2202];
                shp.Data[2121] = shp.Data[2204];
                shp.Data[2122] = shp.Data[2203];
                shp.Data[2125] = shp.Data[2120];
            }
            else
            {
                // 2121 divides 2122 by 2124 read as a percentage. Example: 2124 = 80 divides by
                // 0.8. Both 2121 and 2125 are "-" when 1124 is "<empty>".
                shp.Data[2122] = (CalculationHelper.ToDouble(shp.Data[2108]) * dischargeP / 367097.8366720542).ToString();
                shp.Data[2121] = shp.Data[1124] == "<empty>" ? "-" :
                    (CalculationHelper.ToDouble(shp.Data[2122]) / (CalculationHelper.ToDouble(shp.Data[2124]) / 100.0)).ToString();
                shp.Data[2125] = shp.Data[1124] == "<empty>" ? "-" : CalculationHelper.ToDouble(shp.Data[2124]).ToString();
            }

            // === Determine convergence ===
            double newSuctionP = double.TryParse(shp.Data[2104], out var s) ? s : double.NaN;
            double newDischargeP = double.TryParse(shp.Data[2105], out var d) ? d : double.NaN;
            double newPressureDrop = double.TryParse(shp.Data[2106], out var p) ? p : double.NaN;

            double diffS = CalculationHelper.GetNormalizedDifference(newSuctionP, oldSuctionP);
            double diffD = CalculationHelper.GetNormalizedDifference(newDischargeP, oldDischargeP);
            double diffP = CalculationHelper.GetNormalizedDifference(newPressureDrop, oldPressureDrop);

            // The tolerance comes from slot 52 of the project settings item and falls back to
            // 0.001 if that text does not parse.
            double threshold = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[52], out double parsedThreshold) ? parsedThreshold : 0.001;

            // All three changes must be below the tolerance for "pumpC101"; otherwise the status
            // is "pumpX101". Slot 1092 stores the largest of the three changes.
            bool allConverged = diffS < threshold && diffD < threshold && diffP < threshold;

            shp.Data[1091] = allConverged ? "pumpC101" : "pumpX101";
            shp.Data[1092] = Math.Max(Math.Max(diffS, diffD), diffP).ToString();

            // === Error & warning overrides ===
            if (double.TryParse(shp.Data[2106], out var dp2) && dp2 < 0)
                shp.Data[1091] = "pumpW101";

            // The overrides run in order, so a VAPOR or 2PH suction phase replaces the negative
            // pressure drop warning set just above it.
            if (phase == "VAPOR" || phase == "2PH")
                shp.Data[1091] = "pumpW102";

            // === Print convergence message if available ===
            (Application.Current.MainWindow as MainWindow)?.PrintConvergenceMessage(shp);
        }

        #endregion

    }
}
