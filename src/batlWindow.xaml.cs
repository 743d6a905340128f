/*
 * A WPF window edits one drawing item whose values live in the string list item.Data, addressed by
 * fixed slot numbers. The constructor copies those slots into a PressDropViewModel used as
 * DataContext, builds the result grids, sets the lock state of the three pressure boxes, shows the
 * status and 3D error panels, and wires the viewport, view cube and projection buttons. Edits flow
 * back on lost focus: each group of text boxes compares its trimmed text with the stored slot and,
 * only when it differs, validates the view-model values, writes them into Data, reruns the static
 * calculation steps and refreshes other open views. The static methods move values between
 * display-unit slots and slots divided by a unit factor, solve one pressure from the other two,
 * and record error codes in slot 1091, which the UI methods turn into message text and colours.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OrthographicCamera = HelixToolkit.Wpf.SharpDX.OrthographicCamera;
using PerspectiveCamera = HelixToolkit.Wpf.SharpDX.PerspectiveCamera;

namespace OBLELIX
{
    public partial class batlWindow : Window
    {
        /// <summary>
        /// Row source for BatlResultsGridR1. It is readonly, so GridResultsR1AddRows clears and
        /// refills this same instance instead of replacing it.
        /// </summary>
        private readonly MatrixViewModel batlresultsR1VM = new();
        /// <summary>
        /// The item being edited. batlRefreshFromData can swap it, and ShowBatlErrorUI acts only
        /// when handed this same reference.
        /// </summary>
        private DrawingItem currentItem;
        /// <summary>
        /// Full item list, passed on to name checks, grids, line calculations and 3D rendering.
        /// </summary>
        private List<DrawingItem> AllItems;
        /// <summary>
        /// Set by Enter or Escape in the name box so that the LostKeyboardFocus raised by
        /// Keyboard.ClearFocus does not run the name logic a second time; it is cleared after that
        /// one skip.
        /// </summary>
        private bool skipNextLostKeyboardFocus = false;
        private PressDropViewModel viewModel;
        /// <summary>
        /// Both controllers are assigned near the end of the constructor, so other members reach
        /// them through null-conditional calls.
        /// </summary>
        private Viewport3DCommonHelper.ViewCubeController _viewCubeController;
        private Viewport3DCommonHelper.ProjectionModeController _projectionModeController;
        /// <summary>
        /// Face last applied by ApplyFaceView; the view cube controller reads it through the
        /// getCurrentFace delegate.
        /// </summary>
        private string _currentViewFace = "South";
        /// <summary>
        /// Polls every 50 ms so the view cube follows camera moves; it is handed to
        /// HookDispose3DResources together with the other 3D resources.
        /// </summary>
        private readonly DispatcherTimer _cameraPosTimer = new();

        public batlWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            // Must run first, because every later step touches named controls such as view1,
            // NameBox and the grids.
            InitializeComponent();
            currentItem = item;
            this.AllItems = AllItems;
            // Tag carries the item; batlRefreshFromData picks windows of this type by their Tag
            // being a DrawingItem.
            Tag = item;
            Title = DrawingItem.GetWindowTitle(item);
            PreviewKeyDown += Window_PreviewKeyDown;

            WinHelper.HookSaveForItemWindow(this, currentItem, debounceMs: 120);

            _cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);
            // The controller is only assigned further down in this constructor, hence the null
            // check on each tick.
            _cameraPosTimer.Tick += (_, __) => _viewCubeController?.UpdateOrientation();
            _cameraPosTimer.Start();

            WinHelper.SetupViewportInputBindingsOnLoaded(this, view1);
            // The view model exists before RefreshViewModelFromData fills it and before it becomes
            // DataContext, so bindings see filled values from the start.
            viewModel = new PressDropViewModel();
            RefreshViewModelFromData(currentItem);
            DataContext = viewModel;

            // Columns are set up before rows are added; batlRefreshFromData repeats the same
            // order.
            GridResultsR1Initial();
            GridResultsR1AddRows();
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, currentItem, AllItems, "prli");
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, currentItem, AllItems, "prnn");

            // Runs after the view model is filled; it reads lock codes from slots 1096 and 1097 of
            // currentItem.
            TextBoxLockState();

            // The message table has to be loaded before the two panel methods look codes up in
            // AppSettings.ErrorMessages and ErrorMessages3D.
            AppSettings.LoadErrorMessages();
            ShowBatlErrorUI(currentItem);
            ShowBatlRenderingErrorUI(currentItem);

            (_viewCubeController, _projectionModeController) = WinHelper.CreateViewCubeAndProjection(
                view1: view1, viewCubeView: ViewCubeView, btnPerspective: BtnPerspectiveView, btnOrthographic: BtnOrthographicView,
                getCurrentFace: () => _currentViewFace, applyFaceView: ApplyFaceView,
                getCurrentItem: () => currentItem, orthoDataIndex: 438,
                switchProjection: SwitchProjectionKeepCamera, logTag: "ProjectionModeController_Click");

            // Hands the viewport, view cube, controllers, overlay canvas and timer to one hook so
            // they are released together with the window.
            WinHelper.HookDispose3DResources(this, view1, ViewCubeView, _viewCubeController, _projectionModeController, OverlayCanvas, _cameraPosTimer, "effectsManager");
        }

        /// <summary>
        /// Enter commits the typed name and Escape restores the stored one from slot 2. Both set
        /// the skip flag before Keyboard.ClearFocus, because clearing focus raises
        /// NameBox_LostKeyboardFocus, which would otherwise handle the same edit again.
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
                // Collapses the selection so the restored name is not shown highlighted.
                NameBox.Select(0, 0);
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Commits a name when focus leaves by other means than Enter or Escape. The change test
        /// uses the trimmed text with an ordinal comparison, while NameUpdate itself reads
        /// NameBox.Text as it stands.
        /// </summary>
        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (skipNextLostKeyboardFocus)
            {
                skipNextLostKeyboardFocus = false;
                return;
            }

            string newText = NameBox.Text?.Trim() ?? "";
            string currentName = currentItem.Data[2];

            if (string.Equals(newText, currentName, StringComparison.Ordinal))
                return;

            NameUpdate();
        }

        /// <summary>
        /// DrawingItem.NameUpdateShape receives the full list, the old name and the new one and
        /// reports whether the rename was accepted; on false the box is put back to the stored
        /// name, on true nothing more happens here.
        /// </summary>
        private void NameUpdate()
        {
            string newName = NameBox.Text;
            string originalName = currentItem.Data[2];

            if (!DrawingItem.NameUpdateShape(AllItems, originalName, newName))
            {
                NameBox.Text = originalName;
                return;
            }
        }

        /// <summary>
        /// Returns the slot when it exists and is not blank; otherwise it pads Data with empty
        /// strings up to the index and writes the default into the slot, so a read can change the
        /// item. Example: with 5 entries and index 7, three empty entries are added (indexes 5 to
        /// 7) and Data[7] becomes "-". Reads currentItem, not any item passed to a caller.
        /// </summary>
        private string SafeGet(int index, string defaultIfEmpty = "-")
        {
            if (currentItem.Data.Count > index && !string.IsNullOrWhiteSpace(currentItem.Data[index]))
                return currentItem.Data[index];

            while (currentItem.Data.Count <= index)
                currentItem.Data.Add("");

            currentItem.Data[index] = defaultIfEmpty;
            return defaultIfEmpty;
        }

        /// <summary>
        /// Divides the display values in slots 997-1001 and 1101-1103 by the unit factor from
        /// UnitSettingWindow.GetA and stores each result 1000 slots higher; "&lt;empty&gt;" is
        /// copied through unchanged. Example: Data[997] = "10" with a Length factor of 2 gives
        /// Data[1997] = "5". Slots 2104-2106 are filled from the same sources as 2101-2103, giving
        /// batlCalculations2 a working set it can overwrite.
        /// </summary>
        public static void batlCalculations1(DrawingItem item)
        {
            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1999] = item.Data[999] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[999]) / UnitSettingWindow.GetA("Diameter")).ToString();
            item.Data[2000] = item.Data[1000] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1000]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();

            item.Data[2101] = item.Data[1101] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2102] = item.Data[1102] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2103] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
            item.Data[2104] = item.Data[1101] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1101]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2105] = item.Data[1102] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1102]) / UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[2106] = item.Data[1103] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1103]) / UnitSettingWindow.GetA("Presa")).ToString();
        }

        /// <summary>
        /// Solves one of the three pressures in slots 2104-2106 from the other two, following the
        /// rule text in slot 1095, then checks how far each value moved. The values parsed before
        /// solving act as the previous state; unparsable entries become NaN.
        /// </summary>
        public static void batlCalculations2(DrawingItem shp)
        {
            double inA = double.TryParse(shp.Data[2104], out var inA_Val) ? inA_Val : double.NaN;
            double outA = double.TryParse(shp.Data[2105], out var outA_Val) ? outA_Val : double.NaN;
            double pdA = double.TryParse(shp.Data[2106], out var pdA_Val) ? pdA_Val : double.NaN;

            // Example: rule "PD=IN-OUT" with 2104 = "5" and 2105 = "3" writes 2106 = "2". A branch
            // runs only when both of its inputs are not "<empty>"; any other rule text leaves all
            // three slots as they are.
            if (shp.Data[1095] == "PD=IN-OUT" && shp.Data[2104] != "<empty>" && shp.Data[2105] != "<empty>")
            {
                shp.Data[2106] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2105])).ToString();
            }
            else if (shp.Data[1095] == "IN=OUT+PD" && shp.Data[2105] != "<empty>" && shp.Data[2106] != "<empty>")
            {
                shp.Data[2104] = (double.Parse(shp.Data[2105]) + double.Parse(shp.Data[2106])).ToString();
            }
            else if (shp.Data[1095] == "OUT=IN-PD" && shp.Data[2104] != "<empty>" && shp.Data[2106] != "<empty>")
            {
                shp.Data[2105] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2106])).ToString();
            }

            // Values re-read after solving, compared one by one with the earlier snapshot.
            double curIn = double.TryParse(shp.Data[2104], out var curInA_Val) ? curInA_Val : double.NaN;
            double curOut = double.TryParse(shp.Data[2105], out var curOutA_Val) ? curOutA_Val : double.NaN;
            double curPd = double.TryParse(shp.Data[2106], out var curPdA_Val) ? curPdA_Val : double.NaN;

            double inDiff = CalculationHelper.GetNormalizedDifference(curIn, inA);
            double outDiff = CalculationHelper.GetNormalizedDifference(curOut, outA);
            double pdDiff = CalculationHelper.GetNormalizedDifference(curPd, pdA);

            // Tolerance comes from slot 52 of the project settings item and falls back to 0.001
            // when that text does not parse.
            double tol = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[52], out var t) ? t : 0.001;

            // Any comparison with NaN is false, so a NaN difference makes the check fail.
            bool ok = inDiff < tol && outDiff < tol && pdDiff < tol;

            // Converged gives batlC101, otherwise batlX101; slot 1092 keeps the largest of the
            // three differences.
            shp.Data[1091] = ok ? "batlC101" : "batlX101";
            shp.Data[1092] = Math.Max(Math.Max(inDiff, outDiff), pdDiff).ToString();

            // A converged result with a negative pressure drop is marked batlW101 instead of
            // batlC101.
            if (ok && double.TryParse(shp.Data[2106], out var a) && a < 0)
                shp.Data[1091] = "batlW101";

            (Application.Current.MainWindow as MainWindow)?.PrintConvergenceMessage(shp);
        }

        /// <summary>
        /// Multiplies the solved slots 2104-2106 by the unit factors and writes them to 1104-1106,
        /// the slots that GridResultsR1AddRows lists in the results grid; "&lt;empty&gt;" passes
        /// through.
        /// </summary>
        public static void batlCalculations3(DrawingItem item)
        {
            item.Data[1104] = item.Data[2104] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2104]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1105] = item.Data[2105] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2105]) * UnitSettingWindow.GetA("Presg")).ToString();
            item.Data[1106] = item.Data[2106] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2106]) * UnitSettingWindow.GetA("Presa")).ToString();
        }

        /// <summary>
        /// Multiplies the divided values in slots 1997-2001 and 2101-2103 by the current unit
        /// factors and writes them back to the display slots. Example: Data[1997] = "5" with a
        /// Length factor of 3 gives Data[997] = "15". For the three pressures the "&lt;empty&gt;"
        /// test is on the display slot itself, and the product is formatted through
        /// ToCleanDoubleString15.
        /// </summary>
        public static void batlApplyUnitChange(DrawingItem item)
        {
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[999] = item.Data[1999] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1999]) * UnitSettingWindow.GetA("Diameter")).ToString();
            item.Data[1000] = item.Data[2000] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2000]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();

            item.Data[1101] = item.Data[1101] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2101]) * UnitSettingWindow.GetA("Presg"));
            item.Data[1102] = item.Data[1102] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2102]) * UnitSettingWindow.GetA("Presg"));
            item.Data[1103] = item.Data[1103] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2103]) * UnitSettingWindow.GetA("Presa"));
        }

        /// <summary>
        /// Reloads the whole window from an item: it becomes currentItem, then the view model, both
        /// result grids, the stream grids, the lock state, the run button, both error panels and
        /// the 3D shape are refreshed in turn. A null item or null Data returns before anything is
        /// touched.
        /// </summary>
        public void batlRefreshFromData(DrawingItem item)
        {
            if (item == null || item.Data == null) return;
            currentItem = item;
            (Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2], nameof(batlRefreshFromData));

            RefreshViewModelFromData(item);
            GridResultsR1Initial();
            GridResultsR1AddRows();

            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, item, AllItems, "prli");
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, item, AllItems, "prnn");

            // The lock state is reapplied on every open window of this type whose Tag is a
            // DrawingItem, not only on this one.
            foreach (Window win in Application.Current.Windows)
                if (win is batlWindow w && w.Tag is DrawingItem)
                    w.TextBoxLockState();

            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            AppSettings.LoadErrorMessages();
            ShowBatlErrorUI(item);
            ShowBatlRenderingErrorUI(item);
            RerenderSigleShape3D(item);
        }

        /// <summary>
        /// Copies item slots into the view model. SafeGet reads currentItem rather than item, so
        /// callers set currentItem first, as the constructor and batlRefreshFromData do; slots that
        /// are missing or blank are written as "-" during the load.
        /// </summary>
        private void RefreshViewModelFromData(DrawingItem item)
        {
            if (viewModel == null)
                viewModel = new PressDropViewModel();

            NameBox.Text = item.Data[2];
            viewModel.Service = SafeGet(201);
            viewModel.Note = SafeGet(202);
            viewModel.Memo = SafeGet(203);
            viewModel.InletPressure = SafeGet(1101);
            viewModel.OutletPressure = SafeGet(1102);
            viewModel.PressureDrop = SafeGet(1103);
            // Unit labels come from the project settings item, not from the edited item.
            viewModel.PressureUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1003];
            viewModel.PressureDropUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1002];

            // Flip and orientation are read without SafeGet, so slots 993 and 995 have to exist
            // already.
            viewModel.SelectedFlip = currentItem.Data[993];
            viewModel.SelectedOrientation = currentItem.Data[995];
            viewModel.Rotation = SafeGet(996);
            viewModel.PlotX = SafeGet(997);
            viewModel.PlotY = SafeGet(998);
            viewModel.SpoolDiameter = SafeGet(999);
            viewModel.SpoolLength = SafeGet(1000);
            viewModel.Elevation = SafeGet(1001);

            viewModel.SizeUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1018];
            viewModel.PipeDiameterUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1015];
            viewModel.ElevationUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];
            viewModel.PlotUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];
            // A vertical orientation locks the rotation box; VertHoriBox_SelectionChanged applies
            // the same rule when the choice changes.
            if (currentItem.Data[995] == "Vertical")
            {
                RotationBox.IsReadOnly = true;
                RotationBox.IsEnabled = false;
                RotationBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            else
            {
                RotationBox.IsReadOnly = false;
                RotationBox.IsEnabled = true;
                RotationBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }
        }
        /// <summary>
        /// Stores the chosen flip in slot 993 and marks the project dirty; the 3D redraw is left to
        /// ComboBox_DropDownClosed. The guard covers calls made before the constructor has set
        /// viewModel and currentItem.
        /// </summary>
        private void FlipBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (viewModel == null || currentItem == null) return;

            currentItem.Data[993] = viewModel.SelectedFlip;
            WinHelper.MarkDirty($"FlipBox_SelectionChanged ({currentItem.Data[2]})");
        }
        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e) => TextBoxHelper.HandleMouseDown(sender, e);
        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => TextBoxHelper.HandleSelectAll(sender);
        /// <summary>
        /// Enter moves focus to the next control; the LostFocus that follows is what saves the
        /// value.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                ((Control)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        /// <summary>
        /// Handler for the three pressure boxes. It saves only when the trimmed text differs from
        /// the stored slot, for example text "5.0" against stored "5" saves while "5" does not. A
        /// box with an unlisted name is compared against an empty string.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string v = tb.Text?.Trim() ?? "";
                string backup = tb.Name switch
                {
                    nameof(InletPressureBox) => currentItem.Data[1101],
                    nameof(OutletPressureBox) => currentItem.Data[1102],
                    nameof(PressureDropBox) => currentItem.Data[1103],
                    _ => null
                };
                if (v == (backup ?? "")) return;
            }
            SavePressuresData();
        }

        /// <summary>
        /// Validates the three pressures, writes them to slots 1101-1103, sets the entered flags,
        /// recomputes the divided slots, runs the local connector direction calculation, refreshes
        /// open workbook views and finally reloads this window through batlRefreshFromData.
        /// </summary>
        private void SavePressuresData()
        {
            // Modal warning passed to the validators for their messages.
            static void Warn(string m) => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);

            // The SafeGet delegate lets the validator read the stored slot for the field it is
            // checking.
            string V(string value, int idx, string label)
                => TextBoxHelper.ValidationHelper.NumericOrEmpty(value, idx, label, i => SafeGet(i), Warn);

            (Application.Current.MainWindow as MainWindow).LogAutoCaller(currentItem, nameof(SavePressuresData));
            viewModel.InletPressure = V(viewModel.InletPressure, 1101, nameof(viewModel.InletPressure));
            viewModel.OutletPressure = V(viewModel.OutletPressure, 1102, nameof(viewModel.OutletPressure));
            viewModel.PressureDrop = V(viewModel.PressureDrop, 1103, nameof(viewModel.PressureDrop));

            // Application
            currentItem.Data[1101] = viewModel.InletPressure;
            // Flags and divided slots are written from these values before LineCalculation runs.
            currentItem.Data[1102] = viewModel.OutletPressure;
            currentItem.Data[1103] = viewModel.PressureDrop;

            SavePressuresStatus(currentItem);
            batlCalculations1(currentItem);

            var Calculation = new LineCalculation();
            Calculation.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
            // This call also rebuilds the grids and redraws the 3D shape, so no separate redraw is
            // made here.
            batlRefreshFromData(currentItem);
            WinHelper.MarkDirty($"SavePressuresData ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Marks slots 1098-1100 with an entered flag for each pressure, or "&lt;empty&gt;" when
        /// the value is blank or the literal "&lt;empty&gt;". Example: 1101 = "5" and 1102 = ""
        /// give 1098 = "INLET_ENTERED" and 1099 = "&lt;empty&gt;". The parameter hides the field of
        /// the same name.
        /// </summary>
        public void SavePressuresStatus(DrawingItem currentItem)
        {
            static bool IsEmpty(string value)
                => string.IsNullOrWhiteSpace(value) || value == "<empty>";

            currentItem.Data[1098] = IsEmpty(currentItem.Data[1101]) ? "<empty>" : "INLET_ENTERED";
            currentItem.Data[1099] = IsEmpty(currentItem.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
            currentItem.Data[1100] = IsEmpty(currentItem.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";
        }

        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                ((Control)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
        /// <summary>
        /// Same change test as TextBox_LostFocus, for rotation, plot position, elevation and spool
        /// size boxes; a change leads to SaveOtherData.
        /// </summary>
        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string v = tb.Text?.Trim() ?? "";
                string backup = tb.Name switch
                {
                    nameof(RotationBox) => currentItem.Data[996],
                    nameof(PlotXBox) => currentItem.Data[997],
                    nameof(PlotYBox) => currentItem.Data[998],
                    nameof(ElevationBox) => currentItem.Data[1001],
                    nameof(SpoolDiameterBox) => currentItem.Data[999],
                    nameof(SpoolLengthBox) => currentItem.Data[1000],
                    _ => null
                };
                if (v == (backup ?? "")) return;
            }
            SaveOtherData();
        }

        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                ((Control)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
        /// <summary>
        /// Same change test for the service, note and memo boxes; a change leads to SaveMinorData.
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string v = tb.Text?.Trim() ?? "";
                string backup = tb.Name switch
                {
                    nameof(ServiceBox) => currentItem.Data[201],
                    nameof(NoteBox) => currentItem.Data[202],
                    nameof(MemoBox) => currentItem.Data[203],
                    _ => null
                };
                if (v == (backup ?? "")) return;
            }
            SaveMinorData();
        }

        /// <summary>
        /// Validates the geometry values, writes them to slots 996-1001, recomputes the divided
        /// slots, redraws the 3D shape, reruns the error check and refreshes the grids.
        /// </summary>
        private void SaveOtherData()
        {
            static void Warn(string m)
                => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);

            string V1(string value, int idx, string label)
                => TextBoxHelper.ValidationHelper.NumericOrEmpty(value, idx, label, i => SafeGet(i), Warn);

            string V2(string value, int idx, string label)
                => TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty(value, idx, label, i => SafeGet(i), Warn);

            string V3(string v, int idx, string label, double min, double max)
                => TextBoxHelper.ValidationHelper.NumericBetween(v, idx, label, i => SafeGet(i), min, max, Warn);

            MainWindow win = Application.Current.MainWindow as MainWindow;
            win.LogAutoCaller(currentItem, $"{nameof(SaveOtherData)}");
            // Plot extents from project settings slots 501 and 502 bound the X and Y location.
            double X = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double Y = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            // Elevation may be any number or empty; plot X and Y must lie between 0 and the
            // extents; diameter, length and rotation use the positive-or-empty validator.
            viewModel.Elevation = V1(viewModel.Elevation, 1001, nameof(viewModel.Elevation));
            viewModel.PlotX = V3(viewModel.PlotX, 997, "Location", 0, X);
            viewModel.PlotY = V3(viewModel.PlotY, 998, "Location", 0, Y);
            viewModel.SpoolDiameter = V2(viewModel.SpoolDiameter, 999, "Diameter");
            viewModel.SpoolLength = V2(viewModel.SpoolLength, 1000, "Length");
            viewModel.Rotation = V2(viewModel.Rotation, 996, "Rotation");

            currentItem.Data[996] = viewModel.Rotation;
            currentItem.Data[997] = viewModel.PlotX;
            currentItem.Data[998] = viewModel.PlotY;
            currentItem.Data[999] = viewModel.SpoolDiameter;
            currentItem.Data[1000] = viewModel.SpoolLength;
            currentItem.Data[1001] = viewModel.Elevation;

            batlCalculations1(currentItem);

            var Calculation = new LineCalculation();
            // The shape is redrawn before the error check runs over all items.
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
            Calculation.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[2]);
            win.RefreshDataGrid(currentItem.Data[2], true, true);

            WinHelper.MarkDirty($"SaveOtherData ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Stores service, note and memo as typed, with no validation, and refreshes the workbook,
        /// 3D selection grid and main data grid; none of the static calculations run because these
        /// slots do not feed them.
        /// </summary>
        private void SaveMinorData()
        {
            MainWindow win = Application.Current.MainWindow as MainWindow;
            win.LogAutoCaller(currentItem, nameof(SaveMinorData));
            double X = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double Y = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            currentItem.Data[201] = viewModel.Service;
            currentItem.Data[202] = viewModel.Note;
            currentItem.Data[203] = viewModel.Memo;

            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            win.RefreshDataGrid(currentItem.Data[2], true, true);

            WinHelper.MarkDirty($"SaveMinorData ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Stores the orientation in slot 995 and locks or unlocks the rotation box to match; the
        /// 3D redraw is left to ComboBox_DropDownClosed.
        /// </summary>
        private void VertHoriBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (currentItem == null || viewModel == null) return;

            currentItem.Data[995] = viewModel.SelectedOrientation;
            if (currentItem.Data[995] == "Vertical")
            {
                RotationBox.IsReadOnly = true;
                RotationBox.IsEnabled = false;
                RotationBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            else
            {
                RotationBox.IsReadOnly = false;
                RotationBox.IsEnabled = true;
                RotationBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            WinHelper.MarkDirty($"VertHoriBox_SelectionChanged ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Runs after any combo box closes, whether or not the selection changed: the selection
        /// handlers only store the value, and this reruns the error check, refreshes the workbook
        /// and redraws the 3D shape.
        /// </summary>
        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            var Calculation = new LineCalculation();
            Calculation.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);

            WinHelper.MarkDirty($"ComboBox_DropDownClosed ({currentItem.Data[2]})");
        }
        /// <summary>
        /// Moving keyboard focus to the tab control makes a focused text box lose focus, which
        /// triggers its save. The click source's parents are then walked to see whether the click
        /// landed inside view1.
        /// </summary>
        private void batlWindow_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if ((e.OriginalSource as DependencyObject) is not DependencyObject src) return;

            System.Windows.Input.Keyboard.Focus(MainTabControl);

            DependencyObject d = src;
            bool clickedInView = false;
            while (d != null)
            {
                if (ReferenceEquals(d, view1))
                {
                    clickedInView = true;
                    break;
                }
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            }

            if (clickedInView)
            {
                // Focus goes to the viewport at Input priority, after the current mouse event has
                // been processed.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    view1.Focus();
                    System.Windows.Input.Keyboard.Focus(view1);
                }), DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Escape closes the window unless a text box has focus; returning without handling lets
        /// the text box see Escape, as NameBox_KeyDown expects.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;

            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;

            e.Handled = true;
            Close();
        }

        /// <summary>
        /// Locks or unlocks the three pressure boxes from slot 1096 and slot 1097. Both
        /// "&lt;empty&gt;" unlocks all three; then the 1096 code applies, then the 1097 code, so
        /// the later one wins on overlap. Example: 1096 = "LOCK_IN" and 1097 = "LOCK_OUT_PD" leave
        /// inlet open and outlet and drop locked. Codes matching no case leave the boxes in their
        /// previous state.
        /// </summary>
        private void TextBoxLockState()
        {
            void Lock(System.Windows.Controls.TextBox tb)
            {
                // Disabling as well as setting read-only keeps the box from taking focus, so its
                // LostFocus save cannot fire.
                tb.IsReadOnly = true;
                tb.IsEnabled = false;
                tb.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }

            void Unlock(System.Windows.Controls.TextBox tb)
            {
                tb.IsReadOnly = false;
                tb.IsEnabled = true;
                tb.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            string lockType = currentItem.Data[1096];
            string enteredType = currentItem.Data[1097];

            if (lockType == "<empty>" && enteredType == "<empty>")
            {
                Unlock(InletPressureBox);
                Unlock(OutletPressureBox);
                Unlock(PressureDropBox);
            }

            switch (lockType)
            {
                case "LOCK_IN": Lock(InletPressureBox); Unlock(OutletPressureBox); Unlock(PressureDropBox); break;
                case "LOCK_OUT": Lock(OutletPressureBox); Unlock(InletPressureBox); Unlock(PressureDropBox); break;
                case "LOCK_PD": Lock(PressureDropBox); Unlock(InletPressureBox); Unlock(OutletPressureBox); break;
            }

            switch (enteredType)
            {
                case "LOCK_ALL": Lock(InletPressureBox); Lock(OutletPressureBox); Lock(PressureDropBox); break;
                case "LOCK_OUT_PD": Unlock(InletPressureBox); Lock(OutletPressureBox); Lock(PressureDropBox); break;
                case "LOCK_PD": Unlock(InletPressureBox); Unlock(OutletPressureBox); Lock(PressureDropBox); break;
                case "LOCK_IN_OUT": Lock(InletPressureBox); Lock(OutletPressureBox); Unlock(PressureDropBox); break;
                case "LOCK_IN": Lock(InletPressureBox); Unlock(OutletPressureBox); Unlock(PressureDropBox); break;
                case "LOCK_OUT": Unlock(InletPressureBox); Lock(OutletPressureBox); Unlock(PressureDropBox); break;
                case "LOCK_IN_PD": Lock(InletPressureBox); Unlock(OutletPressureBox); Lock(PressureDropBox); break;
            }
        }

        /// <summary>
        /// Builds the comma-separated code list in slot 1091 and then applies the first code
        /// through ApplyBatlState. Data is padded to at least 1092 entries so slots 1090 and 1091
        /// can be indexed.
        /// </summary>
        public static void CheckBatlErrors(DrawingItem item)
        {
            static bool IsEmpty(string value)
                => string.IsNullOrWhiteSpace(value) || value == "<empty>";

            if (item == null) return;
            while (item.Data.Count <= 1091) item.Data.Add("");
            item.Data[1091] = "";

            List<string> result = new();

            // Direction and degree diagnosis
            string itq(int index)
            {
                if (index >= item.Data.Count) return "";
                return item.Data[index]?.Trim() ?? "";
            }
            // Slots 3 through 22; each non-blank one contributes its first letter in lower case.
            var directions = Enumerable.Range(3, 20)
                              .Select(itq)
                              .Where(s => !string.IsNullOrWhiteSpace(s))
                              .Select(s => s.Substring(0, 1).ToLower())
                              .ToList();
            int iCount = directions.Count(s => s == "i");
            int oCount = directions.Count(s => s == "o");

            // batlN101 when no slot is filled or when two or more start with "i" or two or more
            // with "o". Example: "In1" and "Out1" give one of each and pass.
            if (directions.Count == 0 || iCount >= 2 || oCount >= 2)
                result.Add("batlN101");

            // A non-empty slot 1090 is added as a code with "batl" in front.
            if (!IsEmpty(item.Data[1090]))
                result.Add("batl" + item.Data[1090]);

            if (IsEmpty(itq(1095)))
                result.Add("batlE101");

            // batlR101 is written only when no other code was found.
            if (result.Count == 0)
                result.Add("batlR101");

            item.Data[1091] = string.Join(",", result);
            ApplyBatlState(item);
        }
        /// <summary>
        /// Fills the status panel from slot 1091, only when item is this window's currentItem. Each
        /// code with a message entry of at least three comma fields adds field 0 as a bullet line.
        /// Only the first code in the list sets colours: field 1 is the background brush, field 2
        /// the foreground and field 4, when present, the status text. If the first code has no
        /// entry, no colours are taken from any code and the defaults of translucent red and black
        /// remain.
        /// </summary>
        public void ShowBatlErrorUI(DrawingItem item)
        {
            if (!ReferenceEquals(currentItem, item)) return;
            var errorCodes = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (errorCodes.Length > 0)
            {
                List<string> messages = new();
                string rootCauseBG = null;

                System.Windows.Media.Brush rootBrushBG = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                System.Windows.Media.Brush rootBrushFore = Brushes.Black;

                foreach (string code in errorCodes)
                {
                    if (AppSettings.ErrorMessages.TryGetValue(code, out string msg))
                    {
                        string[] msgs = msg.Split(',');
                        if (msgs.Length >= 3)
                        {
                            messages.Add("• " + msgs[0].Trim());

                            if (code == errorCodes[0])  // Backgroup color only first code
                            {
                                try
                                {
                                    // A brush string that fails to convert is ignored; whatever
                                    // was assigned before the failure stays.
                                    rootBrushBG = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(msgs[1].Trim());
                                    rootBrushFore = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(msgs[2].Trim());
                                    rootCauseBG = (msgs.Length >= 5) ? msgs[4].Trim() : rootCauseBG;
                                }
                                catch { }
                            }
                        }
                    }
                }

                ErrorDescriptionBox.Text = string.Join("\n", messages);
                StatusTextBlock.Text = rootCauseBG;
                StatusTextBlock.Background = rootBrushBG;
                StatusTextBlock.Foreground = rootBrushFore;
            }
            else
            {
                StatusTextBlock.Text = "Unknown Status";
                StatusTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                StatusTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescriptionBox.Text = "";
            }

            // Slot 122 and the main drawing are updated from the first code again each time the
            // panel is shown.
            ApplyBatlState(item);
        }
        /// <summary>
        /// Fills the 3D status panel from a comma list whose slot depends on the item type in
        /// Data[0]: 439 for names starting with "SHP", 533 for "CON"; other types return and leave
        /// the panel as it was. Codes are looked up in ErrorMessages3D with the same field layout
        /// and first-code colour rule as ShowBatlErrorUI.
        /// </summary>
        public void ShowBatlRenderingErrorUI(DrawingItem item)
        {
            var objectType = item?.Data?[0] ?? "";
            string rendering;
            if (objectType.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
            {
                rendering = (item.Data.Count <= 439) ? "" : (item.Data[439] ?? "");
            }
            else if (objectType.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
            {
                rendering = (item.Data.Count <= 533) ? "" : (item.Data[533] ?? "");
            }
            else
            {
                return;
            }

            var errorCodes = (string.IsNullOrWhiteSpace(rendering) || rendering == "<empty>")
                             ? Array.Empty<string>()
                             : rendering.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (errorCodes.Length > 0)
            {
                List<string> messages = new();
                string rootCauseBG = null;

                System.Windows.Media.Brush rootBrushBG = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                System.Windows.Media.Brush rootBrushFore = Brushes.Black;

                foreach (string code in errorCodes)
                {
                    if (AppSettings.ErrorMessages3D.TryGetValue(code, out string msg))
                    {
                        string[] msgs = msg.Split(',');
                        if (msgs.Length >= 3)
                        {
                            string line = "• " + msgs[0].Trim();
                            // For SHP items, codes ending in "W101" also list the colliding item
                            // tags read from slot 441.
                            if (objectType.StartsWith("SHP", StringComparison.OrdinalIgnoreCase)
                                && code.EndsWith("W101", StringComparison.OrdinalIgnoreCase))
                            {
                                var crashItems = GetShapeAabbCrashItemTags(item);
                                if (crashItems.Count > 0)
                                    line += "\n  → Collision item : " + string.Join(", ", crashItems);
                            }

                            messages.Add(line);

                            if (code == errorCodes[0])
                            {
                                try
                                {
                                    rootBrushBG = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(msgs[1].Trim());
                                    rootBrushFore = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(msgs[2].Trim());
                                    rootCauseBG = (msgs.Length >= 5) ? msgs[4].Trim() : rootCauseBG;
                                }
                                catch { }
                            }
                        }
                    }
                }

                ErrorDescription3DBox.Text = string.Join("\n", messages);
                Status3DTextBlock.Text = rootCauseBG;
                Status3DTextBlock.Background = rootBrushBG;
                Status3DTextBlock.Foreground = rootBrushFore;
            }
            else
            {
                Status3DTextBlock.Text = "Unknown Status";
                Status3DTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                Status3DTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescription3DBox.Text = "";
            }
        }
        /// <summary>
        /// Reads the collision tags in slot 441, expected as a JSON array of strings, drops blanks,
        /// removes duplicates ignoring case and sorts. Example: ["B","a","b"] keeps "B" and "a" and
        /// returns "a","B". A short Data list, a blank slot or "&lt;empty&gt;" gives an empty list.
        /// </summary>
        private static List<string> GetShapeAabbCrashItemTags(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 441) return new List<string>();

            string json = item.Data[441] ?? "";
            if (string.IsNullOrWhiteSpace(json) || json == "<empty>")
                return new List<string>();

            try
            {
                List<string> tags = JsonSerializer.Deserialize<List<string>>(json);

                return tags?
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList()
                       ?? new List<string>();
            }
            catch
            {
                // Text that is not valid JSON is read as a comma list instead. Example: "P2,
                // P1,p2" gives "P1","P2".
                return json.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(x => x.Trim())
                           .Where(x => !string.IsNullOrWhiteSpace(x))
                           .Distinct(StringComparer.OrdinalIgnoreCase)
                           .OrderBy(x => x)
                           .ToList();
            }
        }
        /// <summary>
        /// Takes the first code in slot 1091 and, when its message entry has at least four comma
        /// fields, copies field 3 into slot 122, then redraws the shape by its name on the main
        /// window. An empty slot 1091 returns before the redraw.
        /// </summary>
        public static void ApplyBatlState(DrawingItem item)
        {
            var win = (Application.Current.MainWindow as MainWindow);
            win.LogAutoCaller(item.Data[2], $"{nameof(ApplyBatlState)}");
            if (item == null) return;

            var errorCodes = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (errorCodes.Length == 0) return;

            if (AppSettings.ErrorMessages.TryGetValue(errorCodes[0], out string msg))
            {
                var msgs = msg.Split(',');
                if (msgs.Length >= 4)
                {
                    item.Data[122] = msgs[3].Trim();
                }
            }
            win?.DrawShapeByName(item.Data[2]);
        }

        /// <summary>
        /// Column set comes from all items of kind "batl"; the grid is filtered to this item
        /// through its Data[0] value.
        /// </summary>
        private void GridResultsR1Initial()
        {
            GridCatalogDefaults.EnsureLoaded();

            batlresultsR1VM.SetColumns(AllItems, "batl");
            BatlResultsGridR1.ConfigureWidths(240);
            BatlResultsGridR1.SetData(batlresultsR1VM.Rows, new[] { currentItem.Data[0] });
        }
        /// <summary>
        /// Rows are cleared first so repeated refreshes do not stack duplicates: the name, then
        /// slots 1104-1106 written by batlCalculations3.
        /// </summary>
        private void GridResultsR1AddRows()
        {
            batlresultsR1VM.Rows.Clear();
            batlresultsR1VM.AddRow("batl", 2, AllItems);   //NAME
            batlresultsR1VM.AddRow("batl", 1104, AllItems);
            batlresultsR1VM.AddRow("batl", 1105, AllItems);
            batlresultsR1VM.AddRow("batl", 1106, AllItems);    //P.DROP
        }

        /// <summary>
        /// Removes this shape's 3D models and its overlay labels, which carry the tag prefixed with
        /// "t", "l" or "n". The matches are copied to a list first so the collection is not changed
        /// while it is being enumerated.
        /// </summary>
        public void RemoveSigleShape3D(string tag)
        {
            foreach (var m in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(view1.Items, m => ((FrameworkContentElement)m).Tag?.ToString() == tag)))
                view1.Items.Remove(m);

            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + tag);
        }

        /// <summary>
        /// Redraws one shape keyed by its name in slot 2: old models are removed, the body is drawn
        /// only when slot 1 starts with "batl", and flange stream labels are added in every case.
        /// </summary>
        public void RerenderSigleShape3D(DrawingItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Data[2])) return;

            var tag = item.Data[2];
            RemoveSigleShape3D(tag);

            if (item.Data[1].StartsWith("batl"))
                Shape3DRenderer.RenderBatl(view1, OverlayCanvas, item, AllItems, true);

            Shape3DRenderer.AddFlangeStreamLabels(view1, OverlayCanvas, item);
        }

        /// <summary>
        /// Runs only while the geometry tab is selected. The fit is deferred to Render priority so
        /// layout has sized view1; if it is still under 2 pixels, View1_SizeChanged performs the
        /// fit once the size is known.
        /// </summary>
        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!GeometryTab.IsSelected) return;

            Shape3DRenderer.AddGroundPaved(view1, null, true);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (view1.ActualWidth < 2 || view1.ActualHeight < 2)
                {
                    view1.SizeChanged += View1_SizeChanged;
                    return;
                }
                ZoomFitSingleShape3D("South", 1.3);
            }), DispatcherPriority.Render);
        }
        /// <summary>
        /// Redraws the current item before fitting so the camera frames the latest geometry.
        /// </summary>
        public void ZoomFitSingleShape3D(string view, double margin = 1.3)
        {
            if (currentItem?.Data == null || view1 == null) return;

            RerenderSigleShape3D(currentItem);

            Shape3DZoomHelper.ZoomFitSingleShape3D(view1, currentItem, view, margin, true);
        }
        private void SouthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("South");
        private void NorthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("North");
        private void WestView_Click(object s, RoutedEventArgs e) => ApplyFaceView("West");
        private void EastView_Click(object s, RoutedEventArgs e) => ApplyFaceView("East");
        private void TopView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Top");
        private void BottomView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Bottom");

        /// <summary>
        /// Stores the face for the view cube, fits the shape from that side with a 1.3 margin, and
        /// lets the projection controller refresh from the new camera.
        /// </summary>
        private void ApplyFaceView(string face)
        {
            _currentViewFace = face;
            ZoomFitSingleShape3D(face, margin: 1.30);
            _projectionModeController?.RefreshFromCamera();
        }

        /// <summary>
        /// Swaps camera type while keeping position, look and up directions and clip planes. Aspect
        /// uses at least one pixel per side, which avoids a zero division before layout. A request
        /// matching the current type leaves the camera as it is but still redraws and updates the
        /// cube.
        /// </summary>
        private void SwitchProjectionKeepCamera(bool toOrthographic)
        {
            if (view1?.Camera == null) return;

            double aspect = Math.Max(1.0, view1.ActualWidth) / Math.Max(1.0, view1.ActualHeight);

            if (view1.Camera is PerspectiveCamera perspective && toOrthographic)
            {
                // Orthographic height matches what the perspective camera covers at the look
                // distance: h = 2·d·tan(fov/2). Example: d = 10 and fov = 60° give h ≈ 11.55, and
                // with aspect 1.5 the width is ≈ 17.32.
                double distance = perspective.LookDirection.Length;
                double vFov = perspective.FieldOfView * Math.PI / 180.0;
                double orthoHeight = 2.0 * distance * Math.Tan(vFov * 0.5);
                double orthoWidth = orthoHeight * aspect;

                view1.Camera = new OrthographicCamera
                {
                    Position = perspective.Position,
                    LookDirection = perspective.LookDirection,
                    UpDirection = perspective.UpDirection,
                    Width = Math.Max(orthoWidth, 0.1),
                    NearPlaneDistance = perspective.NearPlaneDistance,
                    FarPlaneDistance = perspective.FarPlaneDistance
                };
            }
            else if (view1.Camera is OrthographicCamera ortho && !toOrthographic)
            {
                // Reverse of the step above: height = width / aspect, fov = 2·atan(h/2 / d).
                // Example: width 17.32, aspect 1.5 and d = 10 give h ≈ 11.55 and fov ≈ 60°,
                // clamped to 1-120°.
                double logicalDistance = ortho.LookDirection.Length;
                double orthoWidth = ortho.Width / aspect;

                double halfAngleRad = Math.Atan(orthoWidth * 0.5 / Math.Max(logicalDistance, 1e-6));
                double fov = 2.0 * halfAngleRad * 180.0 / Math.PI;

                view1.Camera = new PerspectiveCamera
                {
                    Position = ortho.Position,
                    LookDirection = ortho.LookDirection,
                    UpDirection = ortho.UpDirection,
                    FieldOfView = Math.Max(1.0, Math.Min(120.0, fov)),
                    NearPlaneDistance = ortho.NearPlaneDistance,
                    FarPlaneDistance = ortho.FarPlaneDistance
                };
            }

            // Field-of-view changes are turned off on the viewport after every switch.
            view1.IsChangeFieldOfViewEnabled = false;
            view1.InvalidateRender();
            _viewCubeController?.UpdateOrientation();
        }

        /// <summary>
        /// Waits for a usable size, unsubscribes itself and performs the south fit that
        /// MainTab_SelectionChanged had to postpone.
        /// </summary>
        private void View1_SizeChanged(object s, System.Windows.SizeChangedEventArgs args)
        {
            if (view1.ActualWidth >= 2 && view1.ActualHeight >= 2)
            {
                view1.SizeChanged -= View1_SizeChanged;
                ZoomFitSingleShape3D("South", 1.3);
            }
        }

        /// <summary>
        /// Bindable text fields for the window. Most setters raise PropertyChanged on every set,
        /// even with the same value; SelectedOrientation and SelectedFlip skip unchanged values.
        /// Orientations and Flips supply the two combo box item lists.
        /// </summary>
        public class PressDropViewModel : INotifyPropertyChanged
        {
            public ObservableCollection<string> Orientations { get; } = new() { "Horizontal", "Vertical" };

            public ObservableCollection<string> Flips { get; } = new() { "Normal", "Flipped" };

            string _service, _note, _memo, _inlet, _pressureunit, _outlet, _drop, _pressuredropunit, _elev, _elevationunit, _plotx, _ploty, _plotunit, _spooldiameter, _spoollength, _rotation, _rotationunit, _sizeunit, _pipediameterunit;

            public string Service
            {
                get => _service;
                set { _service = value; OnPropertyChanged(nameof(Service)); }
            }
            public string Note
            {
                get => _note;
                set { _note = value; OnPropertyChanged(nameof(Note)); }
            }
            public string Memo
            {
                get => _memo;
                set { _memo = value; OnPropertyChanged(nameof(Memo)); }
            }
            public string InletPressure
            {
                get => _inlet;
                set { _inlet = value; OnPropertyChanged(nameof(InletPressure)); }
            }
            public string PressureUnit
            {
                get => _pressureunit;
                set { _pressureunit = value; OnPropertyChanged(nameof(PressureUnit)); }
            }
            public string OutletPressure
            {
                get => _outlet;
                set { _outlet = value; OnPropertyChanged(nameof(OutletPressure)); }
            }
            public string PressureDrop
            {
                get => _drop;
                set { _drop = value; OnPropertyChanged(nameof(PressureDrop)); }
            }
            public string PressureDropUnit
            {
                get => _pressuredropunit;
                set { _pressuredropunit = value; OnPropertyChanged(nameof(PressureDropUnit)); }
            }
            public string Elevation
            {
                get => _elev;
                set { _elev = value; OnPropertyChanged(nameof(Elevation)); }
            }
            public string ElevationUnit
            {
                get => _elevationunit;
                set { _elevationunit = value; OnPropertyChanged(nameof(ElevationUnit)); }
            }
            public string PlotX
            {
                get => _plotx;
                set { _plotx = value; OnPropertyChanged(nameof(PlotX)); }
            }
            public string PlotY
            {
                get => _ploty;
                set { _ploty = value; OnPropertyChanged(nameof(PlotY)); }
            }
            public string PlotUnit
            {
                get => _plotunit;
                set { _plotunit = value; OnPropertyChanged(nameof(PlotUnit)); }
            }
            public string SpoolDiameter
            {
                get => _spooldiameter;
                set { _spooldiameter = value; OnPropertyChanged(nameof(SpoolDiameter)); }
            }
            public string SpoolLength
            {
                get => _spoollength;
                set { _spoollength = value; OnPropertyChanged(nameof(SpoolLength)); }
            }
            /// <summary>
            /// Starts as "Horizontal" until RefreshViewModelFromData copies slot 995.
            /// </summary>
            private string _selectedOrientation = "Horizontal";
            public string SelectedOrientation
            {
                get => _selectedOrientation;
                set
                {
                    if (_selectedOrientation == value) return;
                    _selectedOrientation = value;
                    OnPropertyChanged(nameof(SelectedOrientation));
                }
            }
            /// <summary>
            /// Starts as "Normal" until RefreshViewModelFromData copies slot 993.
            /// </summary>
            private string _selectedFlip = "Normal";
            public string SelectedFlip
            {
                get => _selectedFlip;
                set
                {
                    if (_selectedFlip == value) return;
                    _selectedFlip = value;
                    OnPropertyChanged(nameof(SelectedFlip));
                }
            }

            public string Rotation
            {
                get => _rotation;
                set { _rotation = value; OnPropertyChanged(nameof(Rotation)); }
            }
            public string RotationUnit
            {
                get => _rotationunit;
                set { _rotationunit = value; OnPropertyChanged(nameof(RotationUnit)); }
            }
            public string SizeUnit
            {
                get => _sizeunit;
                set { _sizeunit = value; OnPropertyChanged(nameof(SizeUnit)); }
            }
            public string PipeDiameterUnit
            {
                get => _pipediameterunit;
                set { _pipediameterunit = value; OnPropertyChanged(nameof(PipeDiameterUnit)); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Raises with the given property name; a null handler list means no listener is
            /// attached.
            /// </summary>
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    } //END
} //NAMESPACE END
