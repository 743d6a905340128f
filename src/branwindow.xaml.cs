/*
 * Drives the editing window for one branch item, whose settings are stored as strings in item.Data
 * at fixed slot numbers. Text boxes and two nozzle grids write user input back into those slots.
 * branCalculations1 then converts display-unit values into base-unit slots, the 3D shape is
 * re-rendered, and open workbooks and status panels are refreshed. The static branCalculations2,
 * branCalculations3, branApplyUnitChange, CheckBranErrors and ApplyBranState work on any
 * DrawingItem without needing a window, handling convergence codes, back-conversion and the status
 * list in slot 1091. Shared state is currentItem, whose Data list SafeGet pads and defaults, and
 * the static SkipNozzleRefresh flag, which decides whether branRefreshFromData rebuilds the nozzle
 * rows or keeps them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Helpers;
using static OBLELIX.Helpers.TextBoxHelper;
using OBLELIX.Models;
using OBLELIX.Utils;

namespace OBLELIX
{
    public partial class branWindow : Window
    {
        private static readonly Dictionary<int, int> pressdropMap = new()
        {
            { 0, 1101 }, { 1, 1102 }, { 2, 1103 }
        };
        /// <summary>
        /// The item being edited. SafeGet, the save methods, the lock logic and the nozzle maps all
        /// read or write its Data list, and branRefreshFromData can replace it with another item.
        /// </summary>
        private DrawingItem? currentItem;
        /// <summary>
        /// The full item set, passed on to renames, 3D refreshes, error checks and the
        /// connected-stream result grids, all of which work across every item rather than this one
        /// alone.
        /// </summary>
        private List<DrawingItem>? AllItems;
        /// <summary>
        /// Bound to the inlet grid and filled by RefreshNozzleRows from Data slots 3 to 22 whose
        /// value starts with a lowercase 'i'. It is created in the constructor just before
        /// InitializeNozzleGrids hands it to the grid.
        /// </summary>
        public ObservableCollection<InletNozzleRow> InletNozzleRows { get; set; } = null!;
        public ObservableCollection<OutletNozzleRow> OutletNozzleRows { get; set; } = null!;
        /// <summary>
        /// Allocation choices for a horizontal branch. This is the ComboValue1 items source, and
        /// InputGrid_CellEditCommitting also uses it as the set a changed combo value must belong
        /// to.
        /// </summary>
        public static readonly List<string> AllocationOptions1 = new()
        {
            "Left",
            "Middle",
            "Right"
        };
        /// <summary>
        /// Allocation choices for a vertical branch (ComboValue2). Only 'Top' and 'Bottom' make
        /// GetFixedNozzleHeight compute a height; 'Middle' leaves the user's height editable.
        /// </summary>
        public static readonly List<string> AllocationOptions2 = new()
        {
            "Top",
            "Middle",
            "Bottom"
        };
        /// <summary>
        /// Static, so it is shared by every branch window. While it is true, branRefreshFromData
        /// only re-evaluates the height locks on the existing rows instead of clearing and
        /// rebuilding both nozzle grids, so the row objects a grid is editing stay in place.
        /// </summary>
        public static bool SkipNozzleRefresh = false;
        /// <summary>
        /// Row source for the first results grid. GridResultsR1Initial configures its columns and
        /// GridResultsR1AddRows refills its rows on every refresh.
        /// </summary>
        private readonly MatrixViewModel branresultsR1VM = new MatrixViewModel();
        private readonly MatrixViewModel branresultsR2VM = new MatrixViewModel();
        /// <summary>
        /// Translates an inlet grid cell, given as (grid row, grid column), to the Data slot that
        /// stores it. NozzleGrid_CellEditCommitted writes edits through it, and
        /// GetNozzleNumberFromMap reads column 0 to recover the nozzle number. Callers must clear
        /// it before RefreshNozzleRows rebuilds the rows.
        /// </summary>
        private readonly Dictionary<(int RowIndex, int ColumnIndex), int> inletNozzleMap = new();
        private readonly Dictionary<(int RowIndex, int ColumnIndex), int> outletNozzleMap = new();
        /// <summary>
        /// Set by NameBox_KeyDown just before it clears focus, so the LostKeyboardFocus that
        /// follows neither runs NameUpdate a second time after Enter nor re-applies the text after
        /// Escape has restored it.
        /// </summary>
        private bool skipNextLostKeyboardFocus = false;
        private PressDropViewModel viewModel;
        /// <summary>
        /// Ticks every 50 ms, as configured in the constructor, to keep the view cube's orientation
        /// in step with the camera.
        /// </summary>
        private readonly DispatcherTimer _cameraPosTimer = new DispatcherTimer();
        private Helpers.Viewport3DCommonHelper.ViewCubeController? _viewCubeController;
        private Helpers.Viewport3DCommonHelper.ProjectionModeController? _projectionModeController;
        /// <summary>
        /// The face last chosen through ApplyFaceView. The view cube controller reads it through
        /// the getCurrentFace callback; it starts at "South", the same face the first zoom uses.
        /// </summary>
        private string _currentViewFace = "South";

        public branWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();
            currentItem = item;
            this.AllItems = AllItems;
            // Tag carries the item so that branRefreshFromData can recognise branch windows, this
            // one included, while scanning Application.Current.Windows.
            Tag = item;
            Title = DrawingItem.GetWindowTitle(item);

            PreviewKeyDown += Window_PreviewKeyDown;
            Helpers.WinHelper.HookSaveForItemWindow(this, currentItem);

            // The tick handler uses a null-conditional call because _viewCubeController is only
            // assigned near the end of this constructor.
            _cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);
            _cameraPosTimer.Tick += (_, __) => _viewCubeController?.UpdateOrientation();
            _cameraPosTimer.Start();

            Helpers.WinHelper.SetupViewportInputBindingsOnLoaded(this, view1);
            // Order matters here. The view model must exist before RefreshViewModelFromData fills
            // it and before it becomes the DataContext. The two row collections must exist before
            // InitializeNozzleGrids hands them to the grids, and RefreshNozzleRows fills them only
            // after that.
            viewModel = new PressDropViewModel();
            RefreshViewModelFromData(currentItem);
            DataContext = viewModel;
            InletNozzleRows = new ObservableCollection<InletNozzleRow>();
            OutletNozzleRows = new ObservableCollection<OutletNozzleRow>();
            InitializeNozzleGrids();
            RefreshNozzleRows();
            // Results grid setup: the columns are built first, then rows for the name and the
            // computed inlet, outlet and drop pressures.
            GridResultsR1Initial();
            GridResultsR1AddRows();
            // The second results tab lists connected streams of the prli and prnn types;
            // branRefreshFromData repeats these two binds for the refreshed item.
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, currentItem, AllItems, "prli", true);
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, currentItem, AllItems, "prnn", true);
            TextBoxLockState();

            // The error message tables are loaded before the two status panels look their codes
            // up.
            AppSettings.LoadErrorMessages();
            ShowBranErrorUI(currentItem);
            ShowBranRenderingErrorUI(currentItem);

            (_viewCubeController, _projectionModeController) = Helpers.WinHelper.CreateViewCubeAndProjection(
                view1, ViewCubeView, BtnPerspectiveView, BtnOrthographicView,
                getCurrentFace: () => _currentViewFace,
                applyFaceView: ApplyFaceView,
                getCurrentItem: () => currentItem,
                orthoDataIndex: 438,
                switchProjection: SwitchProjectionKeepCamera);

            Helpers.WinHelper.HookDispose3DResources(this, view1, ViewCubeView,
                _viewCubeController, _projectionModeController,
                OverlayCanvas, _cameraPosTimer, "effectsManager");
        }
        #region branWin
        /// <summary>
        /// Re-reads every displayed value after the item's Data has changed. It replaces
        /// currentItem first because RefreshViewModelFromData, SafeGet and the nozzle code read
        /// currentItem, not their argument. Items that are null or have no Data are ignored.
        /// </summary>
        public void branRefreshFromData(DrawingItem item)
        {
            if (item is null || item.Data is null) return;
            currentItem = item;

            (System.Windows.Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2]);
            
            RefreshViewModelFromData(item);

            // With SkipNozzleRefresh set, the existing rows stay and only the height read-only
            // state is recomputed. Otherwise both maps and both collections are cleared first,
            // because RefreshNozzleRows only appends rows and map entries.
            if (SkipNozzleRefresh)
            {
                ApplyNozzleHeightRO();
            }
            else{
                inletNozzleMap.Clear();
                outletNozzleMap.Clear();
                InletNozzleRows.Clear();
                OutletNozzleRows.Clear();
                RefreshNozzleRows();
            }            

            GridResultsR1Initial();
            GridResultsR1AddRows();
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, item, AllItems, "prli", true);
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, item, AllItems, "prnn", true);
            UpdateNozzleColumnVisibility();
            // Lock state is re-applied in every open branch window, not only this one; each
            // window's TextBoxLockState reads the lock slots of its own currentItem.
            foreach (Window w in System.Windows.Application.Current.Windows)
            {
                if (w is branWindow win && win.Tag is DrawingItem drawingItem)
                    win.TextBoxLockState();
            }
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems!);
            AppSettings.LoadErrorMessages();
            ShowBranErrorUI(item);
            ShowBranRenderingErrorUI(item);
            // The 3D shape is redrawn last, after the data, grids and status panels have been
            // refreshed.
            RerenderSigleShape3D(item);
        }

        private void RefreshNozzleRows()
        {
            (System.Windows.Application.Current.MainWindow as MainWindow)?.LogAutoCaller(currentItem);
            // Inlet pass. Slots 3 to 22 hold stream names, and a lowercase 'i' prefix marks an
            // inlet. Each matching slot i yields a row read from six companion slots at fixed
            // offsets, while the grid row index counts matches only. Example: slots 3='iA',
            // 4='oB', 5='iC' give inlet rows 0 and 1 for slots 3 and 5, so inletNozzleMap[(1,4)] =
            // 5 + 1010 = 1015.
            int newRowIndex = 0;
            for (int i = 3; i <= 22; i++)
            {
                string value = SafeGet(i);
                if (!string.IsNullOrEmpty(value) && value.StartsWith("i"))
                {
                    InletNozzleRows.Add(new InletNozzleRow
                    {
                        Value = value,
                        ComboValue1 = SafeGet(i + 940),
                        ComboValue2 = SafeGet(i + 1940),
                        Value1 = SafeGet(i + 900),
                        Value2 = SafeGet(i + 1010),
                        Value3 = SafeGet(i + 880),
                        Value4 = SafeGet(i + 840)

                    });
                    // The map columns must follow the column order of CreateNozzleColumns: 0 name,
                    // 1 and 2 allocations, 3 angle, 4 height, 5 width, 6 length.
                    inletNozzleMap[(newRowIndex, 0)] = i;
                    inletNozzleMap[(newRowIndex, 1)] = i + 940;
                    inletNozzleMap[(newRowIndex, 2)] = i + 1940;
                    inletNozzleMap[(newRowIndex, 3)] = i + 900;
                    inletNozzleMap[(newRowIndex, 4)] = i + 1010;
                    inletNozzleMap[(newRowIndex, 5)] = i + 880;
                    inletNozzleMap[(newRowIndex, 6)] = i + 840;
                    newRowIndex++;
                }
            }
            // Outlet pass, using the same offsets for slots whose value starts with 'o'. A slot
            // starting with any other character lands in neither grid; this includes a blank slot,
            // which SafeGet has just turned into '-'.
            int newRowIndex2 = 0;
            for (int i = 3; i <= 22; i++)
            {
                string value = SafeGet(i);
                if (!string.IsNullOrEmpty(value) && value.StartsWith("o"))
                {
                    OutletNozzleRows.Add(new OutletNozzleRow
                    {
                        Value = value,
                        ComboValue1 = SafeGet(i + 940),
                        ComboValue2 = SafeGet(i + 1940),
                        Value1 = SafeGet(i + 900),
                        Value2 = SafeGet(i + 1010),
                        Value3 = SafeGet(i + 880),
                        Value4 = SafeGet(i + 840)
                    });
                    outletNozzleMap[(newRowIndex2, 0)] = i;
                    outletNozzleMap[(newRowIndex2, 1)] = i + 940;
                    outletNozzleMap[(newRowIndex2, 2)] = i + 1940;
                    outletNozzleMap[(newRowIndex2, 3)] = i + 900;
                    outletNozzleMap[(newRowIndex2, 4)] = i + 1010;
                    outletNozzleMap[(newRowIndex2, 5)] = i + 880;
                    outletNozzleMap[(newRowIndex2, 6)] = i + 840;
                    newRowIndex2++;
                }
            }

            // Headers are rewritten on every rebuild so that the length unit, taken from project
            // settings slot 1017, follows unit changes made after the columns were created.
            BranInletNozzleGrid.SetColumnHeader(0, "Stream Name");
            BranInletNozzleGrid.SetColumnHeader(1, "Allocation");
            BranInletNozzleGrid.SetColumnHeader(2, "Allocation");
            BranInletNozzleGrid.SetColumnHeader(3, "Angle \n[º]");
            BranInletNozzleGrid.SetColumnHeader(4, "Nozzle\nHeight\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", "Nozzle centerline elevation from spool bottom.");
            BranInletNozzleGrid.SetColumnHeader(5, "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            BranInletNozzleGrid.SetColumnHeader(6, "Nozzle\nLength\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            BranInletNozzleGrid.SetRows(InletNozzleRows);


            BranOutletNozzleGrid.SetColumnHeader(0, "Stream Name");
            BranOutletNozzleGrid.SetColumnHeader(1, "Allocation");
            BranOutletNozzleGrid.SetColumnHeader(2, "Allocation");
            BranOutletNozzleGrid.SetColumnHeader(3, "Angle \n[º]");
            BranOutletNozzleGrid.SetColumnHeader(4, "Nozzle\nHeight\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]", "Nozzle centerline elevation from spool bottom.");
            BranOutletNozzleGrid.SetColumnHeader(5, "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            BranOutletNozzleGrid.SetColumnHeader(6, "Nozzle\nLength\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]");
            BranOutletNozzleGrid.SetRows(OutletNozzleRows);

            // Height locks and column visibility act on the freshly bound rows, so they must run
            // after SetRows.
            ApplyNozzleHeightRO();
            UpdateNozzleColumnVisibility();
        }

        /// <summary>
        /// Copies item values into the bound view model. Only the name comes from the item
        /// argument; every other value comes from currentItem through SafeGet, so callers must set
        /// currentItem first. The unit labels come from the project settings item.
        /// </summary>
        private void RefreshViewModelFromData(DrawingItem item)
        {
            if (viewModel == null) viewModel = new PressDropViewModel();

            NameBox.Text = item.Data[2];
            viewModel.Service = SafeGet(201);
            viewModel.Note = SafeGet(202);
            viewModel.Memo = SafeGet(203);
            viewModel.InletPressure = SafeGet(1101);
            viewModel.OutletPressure = SafeGet(1102);
            viewModel.PressureDrop = SafeGet(1103);
            viewModel.PressureUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1003];
            viewModel.PressureDropUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1002];

            // Orientation is read directly rather than through SafeGet, so a blank slot stays
            // blank instead of becoming '-'.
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
        }

        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e) => TextBoxHelper.HandleMouseDown(sender, e);
        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => TextBoxHelper.HandleSelectAll(sender);
        /// <summary>
        /// Enter moves focus to the next control. That makes this box lose focus, which runs its
        /// LostFocus handler and so the save path.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ((Control)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }
        }
        /// <summary>
        /// Saves only when the trimmed text differs from the stored slot for that box. A box name
        /// not listed in the switch is compared with an empty string, and a sender that is not a
        /// TextBox always saves.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                var curr = tb.Text?.Trim() ?? "";
                string orig = "";
                switch (tb.Name)
                {
                    case "InletPressureBox": orig = currentItem.Data[1101]; break;
                    case "OutletPressureBox": orig = currentItem.Data[1102]; break;
                    case "PressureDropBox": orig = currentItem.Data[1103]; break;
                }
                // Example: stored '5' and the box shows ' 5 ', so the trimmed text matches and
                // nothing is saved. If the box shows '6', SavePressuresData runs.
                if (curr == (orig ?? "")) return;
            }
            SavePressuresData();
        }
        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ((Control)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }
        }
        /// <summary>
        /// Geometry boxes follow the same compare-then-save rule. A change goes to SaveOtherData,
        /// which validates the values, recalculates and re-renders the shape.
        /// </summary>
        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                var curr = tb.Text?.Trim() ?? "";
                string orig = "";
                switch (tb.Name)
                {

                    case "RotationBox": orig = currentItem.Data[996]; break;
                    case "PlotXBox": orig = currentItem.Data[997]; break;
                    case "PlotYBox": orig = currentItem.Data[998]; break;
                    case "ElevationBox": orig = currentItem.Data[1001]; break;
                    case "SpoolDiameterBox": orig = currentItem.Data[999]; break;
                    case "SpoolLengthBox": orig = currentItem.Data[1000]; break;
                }
                if (curr == (orig ?? "")) return;
            }
            SaveOtherData();
        }
        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ((Control)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }
        }
        /// <summary>
        /// Descriptive boxes (service, note, memo) use the same rule and save through
        /// SaveMinorData, which runs no calculation.
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                var curr = tb.Text?.Trim() ?? "";
                string orig = "";
                switch (tb.Name)
                {
                    case "ServiceBox": orig = currentItem.Data[201]; break;
                    case "NoteBox": orig = currentItem.Data[202]; break;
                    case "MemoBox": orig = currentItem.Data[203]; break;
                }
                if (curr == (orig ?? "")) return;
            }

            SaveMinorData();
        }
        /// <summary>
        /// Enter commits the rename and Escape restores the stored name. Both raise
        /// skipNextLostKeyboardFocus before Keyboard.ClearFocus and mark the key handled, so the
        /// focus loss they cause is ignored and the key does not reach other handlers.
        /// </summary>
        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // 텍스트박스에서 작업 후 확정하기
                skipNextLostKeyboardFocus = true;
                NameUpdate();
                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                // 원래 값으로 되돌리기
                skipNextLostKeyboardFocus = true;
                NameBox.Text = currentItem.Data[2];
                NameBox.Select(0, 0); // 커서만 기억
                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }
        }
        /// <summary>
        /// Covers focus leaving by mouse or Tab. The flag is consumed once, and a name whose
        /// trimmed text equals Data[2] exactly (case-sensitive) is not renamed.
        /// </summary>
        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // ESC 이후 LostFocus 무시
            if (skipNextLostKeyboardFocus)
            {
                skipNextLostKeyboardFocus = false;
                return;
            }

            // 값이 실제로 바뀐 경우만 업데이트
            string current = NameBox.Text?.Trim() ?? "";
            string original = currentItem.Data[2];
            if (string.Equals(current, original, StringComparison.Ordinal))
                return;
            NameUpdate();
        }
        /// <summary>
        /// Hands the rename to DrawingItem.NameUpdateShape across all items. When that call refuses
        /// the new name, the box shows the old name again; this method itself writes nothing into
        /// Data.
        /// </summary>
        private void NameUpdate()
        {
            var oldTag = currentItem.Data[2];
            var newTag = NameBox.Text;

            if (!DrawingItem.NameUpdateShape(AllItems, oldTag, newTag))
            {
                NameBox.Text = oldTag;
                return;
            }
        }
        /// <summary>
        /// Sets the three pressure boxes from slots 1096 and 1097. If both are '&lt;empty&gt;', all
        /// three are unlocked. Slot 1096 is applied next and 1097 last, so 1097 overrides. Example:
        /// 1096='LOCK_IN' with 1097='&lt;empty&gt;' leaves only the inlet locked, while
        /// 1096='LOCK_IN' with 1097='LOCK_OUT_PD' ends with the inlet unlocked and outlet and drop
        /// locked. Values neither switch recognises leave the boxes unchanged.
        /// </summary>
        private void TextBoxLockState()
        {
            // A locked box is also disabled and restyled, so it cannot take focus and its
            // read-only state is visible.
            void Lock(TextBox tb)
            {
                tb.IsReadOnly = true;
                tb.IsEnabled = false;
                tb.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            void Unlock(TextBox tb)
            {
                tb.IsReadOnly = false;
                tb.IsEnabled = true;
                tb.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }

            string lockState = currentItem.Data[1096];
            string lockState2 = currentItem.Data[1097];

            if (lockState == "<empty>" && lockState2 == "<empty>")
            {
                Unlock(InletPressureBox);
                Unlock(OutletPressureBox);
                Unlock(PressureDropBox);
            }

            switch (lockState)
            {
                case "LOCK_IN":
                    Lock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    Unlock(PressureDropBox);
                    break;
                case "LOCK_OUT":
                    Lock(OutletPressureBox);
                    Unlock(InletPressureBox);
                    Unlock(PressureDropBox);
                    break;
                case "LOCK_PD":
                    Lock(PressureDropBox);
                    Unlock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    break;
            }

            switch (lockState2)
            {
                case "LOCK_ALL":
                    Lock(InletPressureBox);
                    Lock(OutletPressureBox);
                    Lock(PressureDropBox);
                    break;
                case "LOCK_OUT_PD":
                    Unlock(InletPressureBox);
                    Lock(OutletPressureBox);
                    Lock(PressureDropBox);
                    break;
                case "LOCK_PD":
                    Unlock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    Lock(PressureDropBox);
                    break;
                case "LOCK_IN_OUT":
                    Lock(InletPressureBox);
                    Lock(OutletPressureBox);
                    Unlock(PressureDropBox);
                    break;
                case "LOCK_IN":
                    Lock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    Unlock(PressureDropBox);
                    break;
                case "LOCK_OUT":
                    Unlock(InletPressureBox);
                    Lock(OutletPressureBox);
                    Unlock(PressureDropBox);
                    break;
                case "LOCK_IN_PD":
                    Lock(InletPressureBox);
                    Unlock(OutletPressureBox);
                    Lock(PressureDropBox);
                    break;
            }
        }
        #endregion
        #region Nozzle Grid
        /// <summary>
        /// Both grids share the same handlers, which tell the grids apart by sender. Each grid gets
        /// its own freshly built column array from CreateNozzleColumns.
        /// </summary>
        private void InitializeNozzleGrids()
        {
            BranInletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            BranInletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
            BranInletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;

            BranOutletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            BranOutletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
            BranOutletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;

            BranInletNozzleGrid.SetData(InletNozzleRows, CreateNozzleColumns());
            BranOutletNozzleGrid.SetData(OutletNozzleRows, CreateNozzleColumns());
        }

        /// <summary>
        /// Writes the committed value into Data through the map of the grid that sent it. If an
        /// allocation combo changed, the height lock for that row is re-evaluated. Recalculation
        /// runs at once unless the edit belongs to a bulk edit, which NozzleGrid_BulkEditCompleted
        /// finishes in a single pass. Other senders are ignored.
        /// </summary>
        private void NozzleGrid_CellEditCommitted(object? sender, ShapeWinGridCellEditEventArgs e)
        {
            bool isInlet;
            Dictionary<(int RowIndex, int ColumnIndex), int> map;

            if (sender == BranInletNozzleGrid)
            {
                isInlet = true;
                map = inletNozzleMap;
            }
            else if (sender == BranOutletNozzleGrid)
            {
                isInlet = false;
                map = outletNozzleMap;
            }
            else
            {
                return;
            }
            // Example: in the RefreshNozzleRows example, inlet row 1 column 4 maps to slot 1015,
            // so the new height lands in Data[1015].
            if (map.TryGetValue((e.RowIndex, e.ColumnIndex), out int systemColIndex))
            {
                currentItem.Data[systemColIndex] = e.NewValue;
            }

            if (e.Column.EditorType == ShapeWinGridType.ComboBox)
            {
                ApplyNozzleHeightRO(isInlet, e.RowIndex, e.Column.PropertyName);
            }

            if (!e.IsBulkEdit)
            {
                CompleteNozzleGridEdit();
            }
        }

        /// <summary>
        /// A bulk edit triggers one recalculation in total; an empty bulk edit triggers none.
        /// </summary>
        private void NozzleGrid_BulkEditCompleted(object? sender, ShapeWinGridBulkEditEventArgs e)
        {
            if (e.Cells.Count > 0)
                CompleteNozzleGridEdit();
        }

        /// <summary>
        /// Recalculates after nozzle edits. SkipNozzleRefresh is raised for the whole sequence, so
        /// any branRefreshFromData run meanwhile keeps the current rows. The previous value is
        /// restored in finally, so a throwing step or a caller that had already set the flag does
        /// not leave it wrong.
        /// </summary>
        private void CompleteNozzleGridEdit()
        {
            bool oldFlag = SkipNozzleRefresh;
            SkipNozzleRefresh = true;
            try
            {
                LineCalculation lineCalc = new LineCalculation();
                // The conversion runs before the 3D refresh, so the base-unit slots are current
                // when the shape is rebuilt. It runs again afterwards, so the nozzle heights that
                // nozzleHeightInput reads through Shape3DRenderer.GetNozzleFlangeY are recomputed
                // after the rebuild.
                branCalculations1(currentItem);
                Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
                branCalculations1(currentItem);
                // The grid read-only state is re-evaluated for heights that may have been replaced
                // by computed values.
                ApplyNozzleHeightRO();

                lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems!, currentItem);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems!);
                Helpers.WinHelper.MarkDirty($"NozzleGrid edit ({currentItem.Data[2]})");
                EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            }
            finally
            {
                SkipNozzleRefresh = oldFlag;
            }
        }

        /// <summary>
        /// Column definitions in the order the nozzle maps, UpdateNozzleColumnVisibility and the
        /// height lock (column 4) all rely on. Index 0 is the read-only name, 1 and 2 are
        /// allocation combos, and 3 to 6 are numeric angle, height, width and length. Header unit
        /// text is captured when the columns are built and later rewritten by RefreshNozzleRows.
        /// </summary>
        private ShapeWinGridColumn[] CreateNozzleColumns()
        {
            return new[]
            {
                new ShapeWinGridColumn
                {
                    Header = "Stream Name",
                    PropertyName = "Value",
                    Width = 160,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },

                new ShapeWinGridColumn
                {
                    Header = "Allocation",
                    PropertyName = "ComboValue1",
                    Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions1,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new ShapeWinGridColumn
                {
                    Header = "Allocation",
                    PropertyName = "ComboValue2",
                    Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions2,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new ShapeWinGridColumn
                {
                    Header = "Angle \n[º]",
                    PropertyName = "Value1",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new ShapeWinGridColumn
                {
                    Header = "Nozzle\nHeight\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value2",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    ToolTip = "Nozzle centerline elevation from spool bottom."
                },

                new ShapeWinGridColumn
                {
                    Header = "Nozzle\nWidth\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value3",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new ShapeWinGridColumn
                {
                    Header = "Nozzle\nLength\n[" + AppSettings.GlobalProjectData.UserSetItem.Data[1017] + "]",
                    PropertyName = "Value4",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                }
            };
        }

        private static bool IsEmpty2(string value) =>
            string.IsNullOrWhiteSpace(value) || value == "<empty>";

        private static bool IsEmptyOrDouble(string value) =>
           string.IsNullOrWhiteSpace(value)
           || value == "<empty>"
           || double.TryParse(value, out _);

        /// <summary>
        /// Blank text and the '&lt;empty&gt;' marker count as empty. The '-' that SafeGet writes
        /// does not count as empty.
        /// </summary>
        private static bool IsEmpty(string value) =>
           string.IsNullOrWhiteSpace(value)
           || value == "<empty>";

        /// <summary>
        /// Vetoes bad cell values before they commit by setting e.Cancel. Numeric columns accept
        /// blank, '&lt;empty&gt;' or anything double.TryParse accepts, so '12.5' passes and '12a'
        /// is rejected. Combo columns accept an unchanged value, '&lt;empty&gt;', or an exact,
        /// case-sensitive member of ItemsSource, so 'top' is rejected where 'Top' is listed.
        /// </summary>
        private void InputGrid_CellEditCommitting(object? sender, ShapeWinGridCellEditEventArgs e)
        {
            if (e.Column.IsNumeric && !string.IsNullOrWhiteSpace(e.NewValue) && e.NewValue != "<empty>")
            {
                if (!double.TryParse(e.NewValue, out _))
                {
                    e.Cancel = true;
                    MessageBox.Show($"The input value '{e.NewValue}' is not a number. Restoring the previous value.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            if (e.Column.EditorType == ShapeWinGridType.ComboBox && !string.Equals(e.NewValue, e.OldValue, StringComparison.Ordinal))
            {
                if (e.NewValue != "<empty>" && e.Column.ItemsSource != null && !e.Column.ItemsSource.Contains(e.NewValue))
                {
                    e.Cancel = true;
                    MessageBox.Show($"The input value '{e.NewValue}' is not a valid selection.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        #endregion
        #region SetMinMaxValue
        /// <summary>
        /// Validates, stores and recalculates the three pressures, then refreshes the workbooks and
        /// this window. Each ValidationHelper call gets the slot number, a SafeGet callback for the
        /// stored value and a message-box callback, and its result replaces the view model value
        /// before it is stored.
        /// </summary>
        private void SavePressuresData()
        {
            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(currentItem);

            viewModel.InletPressure = ValidationHelper.NumericOrEmpty(viewModel.InletPressure, 1101, "InletPressure", idx => SafeGet(idx), m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));
            viewModel.OutletPressure = ValidationHelper.NumericOrEmpty(viewModel.OutletPressure, 1102, "OutletPressure", idx => SafeGet(idx), m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));
            viewModel.PressureDrop = ValidationHelper.NumericOrEmpty(viewModel.PressureDrop, 1103, "PressureDrop", idx => SafeGet(idx), m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));

            // The display-unit slots 1101 to 1103 are written only after validation;
            // branCalculations1 derives the base slots 2101 to 2106 from them.
            currentItem.Data[1101] = viewModel.InletPressure;
            currentItem.Data[1102] = viewModel.OutletPressure;
            currentItem.Data[1103] = viewModel.PressureDrop;

            SavePressuresStatus(currentItem);
            branCalculations1(currentItem);
            LineCalculation lineCalc = new LineCalculation();
            lineCalc.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            // 브랜치에서 pressure 저장 후: 열린 배관 워크북의 해당 항목과 Lock Press 표시를 새 lockstate 기준으로 갱신.
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();

            // Equipment/Instrument 워크북 Lock Press 열도 동일하게 갱신
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();

            // A full window refresh comes last, so the lock boxes, results grid and status panels
            // show what the calculation steps wrote.
            branRefreshFromData(currentItem);
            Helpers.WinHelper.MarkDirty($"SavePressuresData ({currentItem.Data[2]})");
        }
        /// <summary>
        /// Records which pressures were entered. Example: 1101='5', 1102='&lt;empty&gt;', 1103=''
        /// gives 1098='INLET_ENTERED', 1099='&lt;empty&gt;' and 1100='&lt;empty&gt;'. A '-' counts
        /// as entered, because IsEmpty treats only blank and '&lt;empty&gt;' as empty.
        /// </summary>
        public void SavePressuresStatus(DrawingItem currentItem)
        {
            currentItem.Data[1098] = IsEmpty(currentItem.Data[1101]) ? "<empty>" : "INLET_ENTERED";
            currentItem.Data[1099] = IsEmpty(currentItem.Data[1102]) ? "<empty>" : "OUTLET_ENTERED";
            currentItem.Data[1100] = IsEmpty(currentItem.Data[1103]) ? "<empty>" : "PRESSDROP_ENTERED";
        }
        /// <summary>
        /// Saves the geometry inputs. Plot limits W and H come from project settings slots 501 and
        /// 502, and PlotX and PlotY are checked against 0..W and 0..H. Elevation may be any number
        /// or empty; diameter, length and rotation go through NumericPositiveOrEmpty.
        /// </summary>
        private void SaveOtherData()
        {
            MainWindow? main = Application.Current.MainWindow as MainWindow;
            main?.LogAutoCaller(currentItem);

            double W = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double H = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            viewModel.Elevation = ValidationHelper.NumericOrEmpty(viewModel.Elevation, 1001, "Elevation", idx => SafeGet(idx), m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));
            viewModel.PlotX = ValidationHelper.NumericBetween(viewModel.PlotX, 997, "Location", idx => SafeGet(idx), 0, W, m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));
            viewModel.PlotY = ValidationHelper.NumericBetween(viewModel.PlotY, 998, "Location", idx => SafeGet(idx), 0, H, m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));
            viewModel.SpoolDiameter = ValidationHelper.NumericPositiveOrEmpty(viewModel.SpoolDiameter, 999, "Diameter", idx => SafeGet(idx), m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));
            viewModel.SpoolLength = ValidationHelper.NumericPositiveOrEmpty(viewModel.SpoolLength, 1000, "Length", idx => SafeGet(idx), m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));
            viewModel.Rotation = ValidationHelper.NumericPositiveOrEmpty(viewModel.Rotation, 996, "Rotation", idx => SafeGet(idx), m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));

            currentItem.Data[996] = viewModel.Rotation;
            currentItem.Data[997] = viewModel.PlotX;
            currentItem.Data[998] = viewModel.PlotY;
            currentItem.Data[999] = viewModel.SpoolDiameter;
            currentItem.Data[1000] = viewModel.SpoolLength;
            currentItem.Data[1001] = viewModel.Elevation;
            // Uses the same convert, re-render, convert sequence as CompleteNozzleGridEdit,
            // followed by the shared error check and refresh of open windows.
            LineCalculation lineCalc = new LineCalculation();
            branCalculations1(currentItem);
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
            branCalculations1(currentItem);
            lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems!, currentItem);

            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[2]);

            // DrawingItemDataGrid 갱신
            main?.RefreshDataGrid(currentItem.Data[2]);
            Helpers.WinHelper.MarkDirty($"SaveOtherData ({currentItem.Data[2]})");
        }
        /// <summary>
        /// Copies service, note and memo from the view model without validation or recalculation,
        /// then refreshes the views that show them.
        /// </summary>
        private void SaveMinorData()
        {
            MainWindow? main = Application.Current.MainWindow as MainWindow;
            main?.LogAutoCaller(currentItem);

            double W = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double H = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            currentItem.Data[201] = viewModel.Service;
            currentItem.Data[202] = viewModel.Note;
            currentItem.Data[203] = viewModel.Memo;

            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);

            // Shape3D 창이 열려 있으면 해당 Service/Note/Memo 셀만 갱신 (창 안 닫힘)
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);

            // DrawingItemDataGrid 갱신
            main?.RefreshDataGrid(currentItem.Data[2]);
            Helpers.WinHelper.MarkDirty($"SaveMinorData ({currentItem.Data[2]})");
        }
        #endregion
        #region SelectionChanged_Box
        /// <summary>
        /// Stores the orientation in slot 995 and swaps which allocation and size columns are
        /// visible. It runs no recalculation itself.
        /// </summary>
        private void SelectionChanged_VertHoriBox(object sender, SelectionChangedEventArgs e)
        {
            if (currentItem == null || viewModel == null) return;
            currentItem.Data[995] = viewModel.SelectedOrientation;
            UpdateNozzleColumnVisibility();
            Helpers.WinHelper.MarkDirty($"SelectionChanged_VertHoriBox ({currentItem.Data[2]})");
        }
        /// <summary>
        /// Runs the recalculation chain when a dropdown closes, with SkipNozzleRefresh raised so
        /// that refreshes keep the existing nozzle rows. Afterwards the flag is set back to false
        /// rather than to its earlier value.
        /// </summary>
        private void DropDownClosed_Box(object sender, EventArgs e)
        {
            var mw = Application.Current.MainWindow as MainWindow;
            mw.LogAutoCaller(currentItem.Data[2]);

            SkipNozzleRefresh = true;
            LineCalculation lineCalc = new LineCalculation();
            branCalculations1(currentItem);
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
            branCalculations1(currentItem);
            ApplyNozzleHeightRO();
            lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems!, currentItem);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            SkipNozzleRefresh = false;
            Helpers.WinHelper.MarkDirty($"DropDownClosed_Box ({currentItem.Data[2]})");
        }
        #endregion
        #region SelectionChanged_TabControl
        /// <summary>
        /// Focusing the tab control on any click makes a focused text box lose focus, so its
        /// LostFocus save runs. The walk up the visual tree checks whether the click landed inside
        /// the 3D viewport. If it did, focus is handed back to the viewport at Input priority,
        /// after the current mouse handling, so the viewport's key bindings receive input.
        /// </summary>
        private void branWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject? element = e.OriginalSource as DependencyObject;
            if (element == null) return;

            Keyboard.Focus(MainTabControl);

            DependencyObject? current = element;
            bool clickedInView = false;
            while (current != null)
            {
                if (current == view1)
                {
                    clickedInView = true;
                    break;
                }
                current = VisualTreeHelper.GetParent(current);
            }

            if (clickedInView)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    view1.Focus();
                    Keyboard.Focus(view1);
                }), DispatcherPriority.Input);
            }
        }
        /// <summary>
        /// Escape closes the window unless a TextBox has keyboard focus; in that case the box
        /// handles Escape itself, and NameBox reverts the name.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            if (Keyboard.FocusedElement is TextBox)
                return;
            e.Handled = true;
            this.Close();
        }
        /// <summary>
        /// Any orientation other than 'Vertical' (case-insensitive) shows column 1
        /// (Left/Middle/Right) and column 5 (width). Vertical shows column 2 (Top/Middle/Bottom)
        /// and column 4 (height) instead. Angle (3) and length (6) always show, and column 0 is
        /// left alone.
        /// </summary>
        private void UpdateNozzleColumnVisibility()
        {
            bool isVertical =
                string.Equals(currentItem.Data[995], "Vertical", StringComparison.OrdinalIgnoreCase);

            bool showHoriAllocation = !isVertical;
            bool showVertAllocation = isVertical;

            void SetCol(ShapeWinGrid grid, int index, bool visible)
            {
                grid.SetColumnVisible(index, visible);
            }
            SetCol(BranInletNozzleGrid, 1, showHoriAllocation);
            SetCol(BranInletNozzleGrid, 2, showVertAllocation);
            SetCol(BranInletNozzleGrid, 3, true);

            SetCol(BranInletNozzleGrid, 4, showVertAllocation);
            SetCol(BranInletNozzleGrid, 5, showHoriAllocation);
            SetCol(BranInletNozzleGrid, 6, true);


            SetCol(BranOutletNozzleGrid, 1, showHoriAllocation);
            SetCol(BranOutletNozzleGrid, 2, showVertAllocation);
            SetCol(BranOutletNozzleGrid, 3, true);

            SetCol(BranOutletNozzleGrid, 4, showVertAllocation);
            SetCol(BranOutletNozzleGrid, 5, showHoriAllocation);
            SetCol(BranOutletNozzleGrid, 6, true);
        }

        /// <summary>
        /// Decides whether a row's height cell holds a computed value. The allocation comes from
        /// ComboValue1 when the branch is not vertical and from ComboValue2 when it is, whichever
        /// combo changed. A computed height is written to the row and to Data through map column 4,
        /// and the cell becomes read-only. Otherwise the cell becomes editable and keeps its value.
        /// Negative or out-of-range rows and other property names do nothing.
        /// </summary>
        private void ApplyNozzleHeightRO(bool isInlet, int rowIndex, string changedPropertyName)
        {
            if (rowIndex < 0) return;

            if (isInlet)
            {
                if (rowIndex >= InletNozzleRows.Count) return;
                var row = InletNozzleRows[rowIndex];
                int nozzleNo = GetNozzleNumberFromMap(inletNozzleMap, rowIndex);

                if (changedPropertyName == "ComboValue1" || changedPropertyName == "ComboValue2")
                {
                    // GetActualNozzleFlangeHeightFromBottom returns null for any non-vertical
                    // item, so in a horizontal branch this always ends with an editable height
                    // cell.
                    string alloc = !string.Equals(currentItem.Data[995], "Vertical", StringComparison.OrdinalIgnoreCase) ? (row.ComboValue1 ?? "") : (row.ComboValue2 ?? "");
                    string? fixedHeight = GetFixedNozzleHeight(currentItem, alloc, nozzleNo);
                    if (fixedHeight != null)
                    {
                        row.Value2 = fixedHeight;
                        if (inletNozzleMap.TryGetValue((rowIndex, 4), out int seqIdx))
                            currentItem.Data[seqIdx] = fixedHeight;
                        BranInletNozzleGrid.SetCellReadOnly(rowIndex, 4, true);
                    }
                    else
                    {
                        BranInletNozzleGrid.SetCellReadOnly(rowIndex, 4, false);
                    }
                }
            }
            else
            {
                if (rowIndex >= OutletNozzleRows.Count) return;
                var row = OutletNozzleRows[rowIndex];
                int nozzleNo = GetNozzleNumberFromMap(outletNozzleMap, rowIndex);
                if (changedPropertyName == "ComboValue1" || changedPropertyName == "ComboValue2")
                {
                    string alloc = !string.Equals(currentItem.Data[995], "Vertical", StringComparison.OrdinalIgnoreCase) ? (row.ComboValue1 ?? "") : (row.ComboValue2 ?? "");
                    string? fixedHeight = GetFixedNozzleHeight(currentItem, alloc, nozzleNo);
                    if (fixedHeight != null)
                    {
                        row.Value2 = fixedHeight;
                        if (outletNozzleMap.TryGetValue((rowIndex, 4), out int seqIdx))
                            currentItem.Data[seqIdx] = fixedHeight;
                        BranOutletNozzleGrid.SetCellReadOnly(rowIndex, 4, true);
                    }
                    else
                    {
                        BranOutletNozzleGrid.SetCellReadOnly(rowIndex, 4, false);

                    }
                }
            }
        }

        /// <summary>
        /// Re-evaluates every row of both grids. Each row gets both property names, but both calls
        /// read the same orientation-selected combo, so the second call repeats the first.
        /// </summary>
        private void ApplyNozzleHeightRO()
        {
            for (int i = 0; i < InletNozzleRows.Count; i++)
            {
                ApplyNozzleHeightRO(true, i, "ComboValue1");
                ApplyNozzleHeightRO(true, i, "ComboValue2");
            }

            for (int i = 0; i < OutletNozzleRows.Count; i++)
            {
                ApplyNozzleHeightRO(false, i, "ComboValue1");
                ApplyNozzleHeightRO(false, i, "ComboValue2");
            }
        }
        /// <summary>
        /// Returns a computed height only for the allocations 'Top' or 'Bottom', in any case.
        /// 'Middle', blank or other text returns null, so the caller keeps the user's own height.
        /// </summary>
        private static string? GetFixedNozzleHeight(
            DrawingItem item,
            string allocation,
            int nozzleNumber,
            bool isHeight2 = false)
        {
            bool isTop = string.Equals(allocation, "Top", StringComparison.OrdinalIgnoreCase);
            bool isBottom = string.Equals(allocation, "Bottom", StringComparison.OrdinalIgnoreCase);

            if (!isTop && !isBottom)
                return null;

            // Nozzle Height = nozzle flange centerline에서 spool bottom까지의 수직거리.
            string? actualHeight = GetActualNozzleFlangeHeightFromBottom(item, nozzleNumber);
            if (actualHeight != null)
                return actualHeight;

            // 실제 높이를 찾지 못한 경우에만 기존값 유지
            return null;
        }

        /// <summary>
        /// Computes a nozzle's flange height above the spool bottom for a vertical item. The
        /// renderer's flange Y is taken relative to the base elevation in slot 2001 and shifted up
        /// by half the base spool length in slot 2000. The result is scaled by the 'Level' factor
        /// and formatted to 6 significant digits. Example: flangeY 3500, elevation 2000 and spool
        /// length 2000 give 3500 − 2000 + 1000 = 2500 before scaling. Returns null for nozzles
        /// outside 1..20, non-vertical items, or an unknown flange position.
        /// </summary>
        private static string? GetActualNozzleFlangeHeightFromBottom(DrawingItem item, int nozzleNumber)
        {
            if (item?.Data is null)
                return null;

            if (nozzleNumber < 1 || nozzleNumber > 20)
                return null;

            if (!string.Equals(item.Data[995], "Vertical", StringComparison.OrdinalIgnoreCase))
                return null;

            double? flangeY = Shape3DRenderer.GetNozzleFlangeY(item, nozzleNumber);
            if (!flangeY.HasValue)
                return null;

            double elevation = CalculationHelper.ToDouble(item.Data[2001]);
            double spoolLength = CalculationHelper.ToDouble(item.Data[2000]);

            double heightMm = flangeY.Value - elevation + spoolLength / 2.0;
            return (heightMm * UnitSettingWindow.GetA("Level")).ToString("G6");
        }

        /// <summary>
        /// Returns −1 when the row has no column-0 entry or the derived number falls outside 1..20.
        /// GetActualNozzleFlangeHeightFromBottom rejects −1, so such rows never get a computed
        /// height.
        /// </summary>
        private static int GetNozzleNumberFromMap(
            Dictionary<(int RowIndex, int ColumnIndex), int> map,
            int rowIndex)
        {
            // map[(row,0)] = i  (i3 -> nozzle1, i4 -> nozzle2 ...)
            if (!map.TryGetValue((rowIndex, 0), out int systemColIndex))
                return -1;

            int nozzleNo = systemColIndex - 2;
            if (nozzleNo < 1 || nozzleNo > 20) return -1;
            return nozzleNo;
        }

        #endregion
        #region SetMinMaxValue
        /// <summary>
        /// Reads a slot of currentItem.Data, first growing the list with empty strings until the
        /// index exists. Blank or whitespace slots are overwritten with defaultIfEmpty ('-' by
        /// default), so reading changes the item: Data[201]='' becomes '-' once
        /// RefreshViewModelFromData runs. It also serves as the stored-value callback in the
        /// ValidationHelper calls.
        /// </summary>
        private string SafeGet(int index, string defaultIfEmpty = "-")
        {
            while (currentItem.Data.Count <= index)
                currentItem.Data.Add("");

            return string.IsNullOrWhiteSpace(currentItem.Data[index])
                ? (currentItem.Data[index] = defaultIfEmpty)
                : currentItem.Data[index];
        }
        #endregion
        #region Get Data
        private List<string> GetConnectedStreamNames()
        {
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 3; i <= 22; i++)
            {
                if (currentItem.Data.Count <= i) continue;
                var val = currentItem.Data[i]?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(val) || val == "<empty>") continue;
                if (val.StartsWith("i", StringComparison.OrdinalIgnoreCase) ||
                    val.StartsWith("o", StringComparison.OrdinalIgnoreCase))
                {
                    if (val.Length > 1)
                        tags.Add(val.Substring(1)); // "i" 또는 "o" 제거 후 태그만 추가
                }
            }

            return AllItems!
                .Where(x => x.Data.Count > 2 &&
                            (x.Data[1].StartsWith("prli", StringComparison.OrdinalIgnoreCase) ||
                             x.Data[1].StartsWith("prnn", StringComparison.OrdinalIgnoreCase)) &&
                            tags.Contains(x.Data[2]))
                .OrderBy(x => x.Data[2], StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Data[0])
                .ToList();
        }
        #endregion
        #region Brain
        /// <summary>
        /// Converts display-unit inputs into base-unit slots by dividing by UnitSettingWindow.GetA
        /// factors. Geometry 997–1001 goes to 1997–2001, and pressures 1101–1103 go to 2101–2103
        /// and again to the working copies 2104–2106 that branCalculations2 adjusts. Nozzle length,
        /// width and height go to 1843+, 1883+ and 2013+. '&lt;empty&gt;' passes through unchanged.
        /// Example: '10' with a factor of 2 becomes '5'.
        /// </summary>
        public static void branCalculations1(DrawingItem item)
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

            // Computed nozzle heights are written into display slots 1013+ before the loop below
            // converts them, so slots 2013+ receive the computed values.
            nozzleHeightInput(item);

            for (int i = 0; i < 20; i++)
            {
                // The loop covers nozzles 1 to 20 through offsets 0 to 19. Angle slots 903–922 are
                // not converted here.
                item.Data[1843 + i] = !(item.Data[843 + i] == "<empty>") ? (CalculationHelper.ToDouble(item.Data[843 + i]) / UnitSettingWindow.GetA("Level")).ToString() : "<empty>";
                item.Data[1883 + i] = !(item.Data[883 + i] == "<empty>") ? (CalculationHelper.ToDouble(item.Data[883 + i]) / UnitSettingWindow.GetA("Level")).ToString() : "<empty>";
                item.Data[2013 + i] = !(item.Data[1013 + i] == "<empty>") ? (CalculationHelper.ToDouble(item.Data[1013 + i]) / UnitSettingWindow.GetA("Level")).ToString() : "<empty>";
            }
        }
        /// <summary>
        /// Applies the pressure relation chosen in slot 1095 to the working base slots and records
        /// convergence. v1–v3 hold the values before the relation is applied and d1–d3 the values
        /// after it. The largest of the three CalculationHelper.GetNormalizedDifference results
        /// goes to slot 1092. Example: with 'PD=IN-OUT', 2104='10', 2105='7' and 2106='2.5', slot
        /// 2106 becomes '3' and x3 compares 3 with 2.5.
        /// </summary>
        public static void branCalculations2(DrawingItem shp)
        {
            double v1 = double.TryParse(shp.Data[2104], out double _v1) ? _v1 : double.NaN;
            double v2 = double.TryParse(shp.Data[2105], out double _v2) ? _v2 : double.NaN;
            double v3 = double.TryParse(shp.Data[2106], out double _v3) ? _v3 : double.NaN;


            // 계산에 따른 나머지 값 변경(Lock 상태에 따라)
            if (shp.Data[1095] == "PD=IN-OUT" && shp.Data[2104] != "<empty>" && shp.Data[2105] != "<empty>")
                shp.Data[2106] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2105])).ToString(); //PD = IN - OUT
            else if (shp.Data[1095] == "IN=OUT+PD" && shp.Data[2105] != "<empty>" && shp.Data[2106] != "<empty>")
                shp.Data[2104] = (double.Parse(shp.Data[2105]) + double.Parse(shp.Data[2106])).ToString();// IN = OUT + PD
            else if (shp.Data[1095] == "OUT=IN-PD" && shp.Data[2104] != "<empty>" && shp.Data[2106] != "<empty>")
                shp.Data[2105] = (double.Parse(shp.Data[2104]) - double.Parse(shp.Data[2106])).ToString(); // OUT = IN - PD

            double d1 = double.TryParse(shp.Data[2104], out double _d1) ? _d1 : double.NaN;
            double d2 = double.TryParse(shp.Data[2105], out double _d2) ? _d2 : double.NaN;
            double d3 = double.TryParse(shp.Data[2106], out double _d3) ? _d3 : double.NaN;

            double x1 = CalculationHelper.GetNormalizedDifference(d1, v1);
            double x2 = CalculationHelper.GetNormalizedDifference(d2, v2);
            double x3 = CalculationHelper.GetNormalizedDifference(d3, v3);

            // The tolerance comes from project settings slot 52, falling back to 0.001 when that
            // slot does not parse; all three differences must be below it.
            double threshold = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[52], out double _th) ? _th : 0.001;
            bool isConverged = x1 < threshold && x2 < threshold && x3 < threshold;
            // Convergence writes branC101 and non-convergence writes branX101, replacing whatever
            // list slot 1091 held. A converged result with a negative pressure drop is changed to
            // branW101 below.
            shp.Data[1091] = isConverged ? "branC101" : "branX101";

            shp.Data[1092] = Math.Max(Math.Max(x1, x2), x3).ToString();

            if (isConverged && double.TryParse(shp.Data[2106], out double presDrop) && presDrop < 0)
                shp.Data[1091] = "branW101";

            ((Application.Current.MainWindow as MainWindow)!)?.PrintConvergenceMessage(shp);

        }
        /// <summary>
        /// Reverses the working-copy conversion: it multiplies base slots 2104–2106 by the same
        /// factors to give display-unit results in 1104–1106, the rows the results grid shows.
        /// </summary>
        public static void branCalculations3(DrawingItem item)
        {
            item.Data[1104] = item.Data[2104] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2104]) * UnitSettingWindow.GetA("Presg")).ToString();  //pres in
            item.Data[1105] = item.Data[2105] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2105]) * UnitSettingWindow.GetA("Presg")).ToString();  //pres out
            item.Data[1106] = item.Data[2106] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2106]) * UnitSettingWindow.GetA("Presa")).ToString();  //pres drop
        }
        /// <summary>
        /// Rebuilds display-unit slots from base slots using the current factors, e.g. base '5'
        /// with factor 2 gives '10'. A pressure slot that shows '&lt;empty&gt;' stays as it is;
        /// otherwise it is rewritten through ToCleanDoubleString15. Geometry and nozzle slots
        /// follow the '&lt;empty&gt;' state of their base slot instead.
        /// </summary>
        public static void branApplyUnitChange(DrawingItem item)
        {
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[999] = item.Data[1999] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1999]) * UnitSettingWindow.GetA("Diameter")).ToString();
            item.Data[1000] = item.Data[2000] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2000]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();

            item.Data[1101] = item.Data[1101] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2101]) * UnitSettingWindow.GetA("Presg"));
            item.Data[1102] = item.Data[1102] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2102]) * UnitSettingWindow.GetA("Presg"));
            item.Data[1103] = item.Data[1103] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2103]) * UnitSettingWindow.GetA("Presa"));

            for (int i = 0; i < 20; i++)
            {
                item.Data[843 + i] = !(item.Data[1843 + i] == "<empty>") ? (CalculationHelper.ToDouble(item.Data[1843 + i]) * UnitSettingWindow.GetA("Level")).ToString() : "<empty>";
                item.Data[883 + i] = !(item.Data[1883 + i] == "<empty>") ? (CalculationHelper.ToDouble(item.Data[1883 + i]) * UnitSettingWindow.GetA("Level")).ToString() : "<empty>";
                item.Data[1013 + i] = !(item.Data[2013 + i] == "<empty>") ? (CalculationHelper.ToDouble(item.Data[2013 + i]) * UnitSettingWindow.GetA("Level")).ToString() : "<empty>";
            }
        }
        /// <summary>
        /// For nozzles 1 to 20, reads the vertical allocation from slot 1943+i, the slot
        /// ComboValue2 uses for stream slot 3+i. It overwrites display height 1013+i only when
        /// GetFixedNozzleHeight returns a value; otherwise the stored height stays.
        /// </summary>
        private static void nozzleHeightInput(DrawingItem item)
        {
            for (int i = 0; i < 20; i++)
            {
                int nozzleNo = i + 1;
                string? fixedHeight = GetFixedNozzleHeight(item, item.Data[1943 + i] ?? "", nozzleNo);
                if (fixedHeight != null)
                    item.Data[1013 + i] = fixedHeight;

            }

        }
        #endregion
        #region Check Error/Normal
        /// <summary>
        /// Rebuilds the comma-separated status list in slot 1091. Stream slots 3–22 are reduced to
        /// their first letters, case-insensitively. No inlet or outlet, only inlets, or only
        /// outlets gives branN101. Example: 'iA','iB' gives ['i','i'] and so branN101, while
        /// 'iA','OB' gives ['i','o'] and passes. Slot 1090 and a blank 1095 add further codes, and
        /// an empty list becomes branR101.
        /// </summary>
        public static void CheckBranErrors(DrawingItem item)
        {
            if (item == null) return;
            while (item.Data.Count <= 1091) item.Data.Add("");
            item.Data[1091] = "";

            var errorList = new List<string>();

            string GetCell(int index)
            {
                if (index >= item.Data.Count) return "";
                return item.Data[index]?.Trim() ?? "";
            }

            bool IsEmpty2(string value) =>
                string.IsNullOrWhiteSpace(value) || value == "<empty>";

            var nonEmpty = Enumerable.Range(3, 20).Select(i => GetCell(i))
                        .Where(s => !IsEmpty2(s))
                        .Select(s => s.Trim())
                        .Select(s => s.Length == 0 ? '\0' : char.ToLowerInvariant(s[0]))
                        .Where(c => c == 'i' || c == 'o')
                        .ToList();

            if (nonEmpty.Count == 0 || nonEmpty.All(c => c == 'i') || nonEmpty.All(c => c == 'o'))
            {
                errorList.Add("branN101");
            }


            // Slot 1090 holds a code suffix that becomes a "bran"-prefixed status key. A blank
            // value or the literal "<empty>" suppresses it.
            if(!IsEmpty(item.Data[1090]))
               errorList.Add("bran" + item.Data[1090]);

            if (IsEmpty(GetCell(1095)))
                errorList.Add("branE101"); // Lock direction unknown


            if (errorList.Count == 0) errorList.Add("branR101"); // 타당하지만 computing 필요

            // After storing the list, ApplyBranState maps its first code to the display state.
            item.Data[1091] = string.Join(",", errorList);
            ApplyBranState(item);
        }
        /// <summary>
        /// Shows slot 1091's status list, but only for this window's item. Each code is looked up
        /// in AppSettings.ErrorMessages, whose records are comma-separated as message, background,
        /// foreground, state, then optionally the status text. Every known code adds a bullet line,
        /// but only the first code sets colours and status text. Colours that fail to parse leave
        /// the defaults, and a first code missing from the table leaves the status text null. An
        /// empty list shows 'Unknown Status' in green.
        /// </summary>
        public void ShowBranErrorUI(DrawingItem item)
        {
            if (currentItem != item) return;

            var statuses = item.Data[1091].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (statuses.Length > 0)
            {
                var messages = new List<string>();
                string primaryKey = statuses[0];
                string primaryTextColor = null;
                Brush mainBg = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                Brush mainFg = Brushes.Black;

                foreach (var key in statuses)
                {
                    if (AppSettings.ErrorMessages.TryGetValue(key, out string info))
                    {
                        var parts = info.Split(',');
                        if (parts.Length >= 3)
                        {
                            messages.Add("• " + parts[0].Trim());
                            if (key == primaryKey)
                            {
                                try
                                {
                                    mainBg = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                    mainFg = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                    primaryTextColor = parts.Length >= 5 ? parts[4].Trim() : primaryTextColor;
                                }
                                catch { }
                            }
                        }
                    }
                }

                ErrorDescriptionBox.Text = string.Join("\n", messages);
                StatusTextBlock.Text = primaryTextColor;
                StatusTextBlock.Background = mainBg;
                StatusTextBlock.Foreground = mainFg;
            }
            else
            {
                StatusTextBlock.Text = "Unknown Status";
                StatusTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                StatusTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescriptionBox.Text = "";
            }

            // Re-applies state slot 122 and has the main window redraw the item.
            ApplyBranState(item);
        }
        /// <summary>
        /// Shows the 3D-rendering status. Items whose Data[0] starts with SHP read slot 439, those
        /// starting with CON read slot 533, and any other item returns without touching the 3D
        /// panel. Records come from AppSettings.ErrorMessages3D in the same layout as
        /// ShowBranErrorUI. For SHP items, a code ending in W101 gets the collision tags from
        /// GetShapeAabbCrashItemTags appended to its line.
        /// </summary>
        public void ShowBranRenderingErrorUI(DrawingItem item)
        {
            string? rawError3D = null;

            // ★ 창의 항목 타입에 따라 3D 키 추출
            string tag = item?.Data?[0] ?? "";
            if (tag.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
            {
                rawError3D = item.Data.Count > 439 ? (item.Data[439] ?? "") : "";
            }
            else if (tag.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
            {
                rawError3D = item.Data.Count > 533 ? (item.Data[533] ?? "") : "";
            }
            else
            {
                return;
            }

            // 비었으면 기본 상태로
            var statuses = string.IsNullOrWhiteSpace(rawError3D) || rawError3D == "<empty>"
                ? Array.Empty<string>()
                : rawError3D.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (statuses.Length > 0)
            {
                // 여러 개 출력
                var messages = new List<string>();
                string? primaryTextColor = null;
                Brush mainBg = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                Brush mainFg = Brushes.Black;

                foreach (var k in statuses)
                {
                    if (AppSettings.ErrorMessages3D.TryGetValue(k, out string? raw))
                    {
                        var parts = raw.Split(',', StringSplitOptions.None);
                        if (parts.Length >= 3)
                        {
                            string line = "• " + parts[0].Trim();

                            // ★ AABB collision (shape3DW101): append the offending item TAG(s)
                            //   recorded by the 3D clearance check at render time (Tag[441] JSON).
                            if (tag.StartsWith("SHP", StringComparison.OrdinalIgnoreCase)
                                && k.EndsWith("W101", StringComparison.OrdinalIgnoreCase))
                            {
                                var items = GetShapeAabbCrashItemTags(item);
                                if (items.Count > 0)
                                    line += "\n  → Collision item : " + string.Join(", ", items);
                            }

                            messages.Add(line);
                            if (k == statuses[0])
                            {
                                try
                                {
                                    mainBg = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                    mainFg = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                    primaryTextColor = parts.Length >= 5 ? parts[4].Trim() : primaryTextColor;
                                }
                                catch { /* 색 파싱 실패는 기본색 유지 */ }
                            }
                        }
                    }
                }

                ErrorDescription3DBox.Text = string.Join("\n", messages);
                Status3DTextBlock.Text = primaryTextColor;
                Status3DTextBlock.Background = mainBg;
                Status3DTextBlock.Foreground = mainFg;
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
        /// Parses Data[441] (JSON array of shape TAGs, written by the 3D renderer's
        /// AABB clearance check) for a shape (Shape3D / Conex) Error Description.
        /// Returns an empty list when no collision pairs were recorded.
        /// </summary>
        private static List<string> GetShapeAabbCrashItemTags(DrawingItem item)
        {
            if (item?.Data is null || item.Data.Count <= 441) return new List<string>();
            var raw = item.Data[441] ?? "";
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>") return new List<string>();
            // Parsed tags drop blanks, are de-duplicated case-insensitively and then sorted; e.g.
            // ['P-2','p-2','P-1'] gives ['P-1','P-2']. Text that is not valid JSON falls back to
            // splitting on commas with the same cleanup.
            try
            {
                var arr = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);
                return arr?.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList()
                       ?? new List<string>();
            }
            catch
            {
                return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
            }
        }

        /// <summary>
        /// Takes the first code in slot 1091 and, when its ErrorMessages record has at least four
        /// fields, copies field 3 into slot 122. It then asks the main window to redraw the item by
        /// name. An empty list returns before the redraw; an unknown code skips the copy but still
        /// redraws.
        /// </summary>
        public static void ApplyBranState(DrawingItem item)
        {
            if (item == null) return;

            var statuses = item.Data[1091].Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (statuses.Length == 0) return;



            if (AppSettings.ErrorMessages.TryGetValue(statuses[0], out string info))
            {
                var parts = info.Split(',');
                if (parts.Length >= 4)
                {
                    item.Data[122] = parts[3].Trim();
                }
            }

            (System.Windows.Application.Current.MainWindow as MainWindow)?.DrawShapeByName(item.Data[2]);
        }
        #endregion
        #region Simulation Grid
        /// <summary>
        /// Sets up the results grid for type 'bran', with the current item's Data[0] as its single
        /// column key. GridResultsR1AddRows then fills the rows, and both run again on every
        /// refresh.
        /// </summary>
        private void GridResultsR1Initial()
        {
            // 공용 카탈로그 로드 (Shape 창 전체 공유)
            GridCatalogDefaults.EnsureLoaded();

            // R1: "bran" 기준 단일열 구성
            branresultsR1VM.SetColumns(AllItems, "bran");

            // 결과표 컬럼 폭 고정 (Value 240, Definition/Unit은 폭 0 + 헤더 툴팁)
            BranResultsGridR1.ConfigureWidths(240d);

            // 화면에 바인드
            BranResultsGridR1.SetData(branresultsR1VM.Rows, new[] { currentItem!.Data[0] });
        }

        /// <summary>
        /// Rows are cleared and re-added so that repeated refreshes do not duplicate them. They
        /// cover slot 2 and slots 1104–1106, which branCalculations3 fills.
        /// </summary>
        private void GridResultsR1AddRows()
        {
            branresultsR1VM.Rows.Clear();

            // R1 행 추가 (정의/단위는 Data[0] 카탈로그에서 이미 설정됨)
            branresultsR1VM.AddRow("bran", 2, AllItems);
            branresultsR1VM.AddRow("bran", 1104, AllItems);    // Inlet Pressure
            branresultsR1VM.AddRow("bran", 1105, AllItems);    // Outlet Pressure
            branresultsR1VM.AddRow("bran", 1106, AllItems);    // Pressure Drop
        }
        #endregion
        #region 3D Rendering & Zooming
        /// <summary>
        /// Removes every viewport element whose Tag string equals the item tag, plus overlay labels
        /// keyed by 't', 'l' and 'n' prefixes on that tag. ToList takes a copy first, so removing
        /// from view1.Items does not disturb the enumeration.
        /// </summary>
        public void RemoveSigleShape3D(string tag)
        {
            var items = view1.Items.Where(i => i.Tag?.ToString() == tag).ToList();
            foreach (var item in items)
                view1.Items.Remove(item);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + tag);
        }
        /// <summary>
        /// Clears and then redraws this item, so repeated calls do not stack duplicate shapes. Only
        /// items whose Data[1] starts with 'bran' get a shape drawn, while flange labels are added
        /// for any item with a name.
        /// </summary>
        public void RerenderSigleShape3D(DrawingItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Data[2])) return;
            string tag = item.Data[2];

            RemoveSigleShape3D(tag);
            if (item.Data[1].StartsWith("bran"))
                Shape3DRenderer.RenderBran(view1, OverlayCanvas, item, AllItems);

            // Refresh only this item's flange-label tags so labels of other elements are not removed.
            Shape3DRenderer.AddFlangeStreamLabels(view1, OverlayCanvas, item);
        }
        /// <summary>
        /// When the geometry tab is selected, adds the ground and defers the zoom to Render
        /// priority. If the viewport is still under 2 pixels in either dimension it has no usable
        /// size yet, so the zoom waits for its first real SizeChanged.
        /// </summary>
        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!GeometryTab.IsSelected) return;

            Shape3DRenderer.AddGroundPaved(view1);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (view1.ActualWidth < 2.0 || view1.ActualHeight < 2.0)
                {
                    view1.SizeChanged += OnFirstSizeChanged;
                    return;
                }
                ZoomFitSingleShape3D("South", 1.3);
            }), DispatcherPriority.Render);
        }
        /// <summary>
        /// Unsubscribes itself once the size is usable, so this delayed zoom runs only once.
        /// </summary>
        private void OnFirstSizeChanged(object s, System.Windows.SizeChangedEventArgs args)
        {
            if (view1.ActualWidth >= 2.0 && view1.ActualHeight >= 2.0)
            {
                view1.SizeChanged -= OnFirstSizeChanged;
                ZoomFitSingleShape3D("South", 1.3); // 로딩 완료 후 다시 줌맞춤
            }
        }
        /// <summary>
        /// Redraws the current shape, then fits the camera to it from the given face using the
        /// margin factor (1.3 by default). Does nothing without an item or viewport.
        /// </summary>
        public void ZoomFitSingleShape3D(string view, double margin = 1.3)
        {
            if (currentItem?.Data is null || view1 is null) return;

            RerenderSigleShape3D(currentItem);
            Shape3DZoomHelper.ZoomFitSingleShape3D(view1, currentItem, view, margin);
        }
        private void SouthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("South");
        private void NorthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("North");
        private void WestView_Click(object s, RoutedEventArgs e) => ApplyFaceView("West");
        private void EastView_Click(object s, RoutedEventArgs e) => ApplyFaceView("East");
        private void TopView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Top");
        private void BottomView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Bottom");
        /// <summary>
        /// Remembers the face for the view cube, refits the camera, then lets the projection
        /// controller re-read the new camera.
        /// </summary>
        private void ApplyFaceView(string face)
        {
            _currentViewFace = face;
            ZoomFitSingleShape3D(face, 1.3);
            _projectionModeController?.RefreshFromCamera();
        }

        private void SwitchProjectionKeepCamera(bool toOrthographic)
        {
            // Same-position / same-direction projection switch.
            // This keeps the current camera eye position and look direction, only changing lens type.
            if (view1?.Camera is null) return;

            // Both dimensions are floored at 1, so a collapsed viewport still gives a finite,
            // positive aspect ratio.
            double aspect = Math.Max(1, view1.ActualWidth) / Math.Max(1, view1.ActualHeight);

            if (view1.Camera is PerspectiveCamera pc && toOrthographic)
            {
                // Perspective -> Orthographic:
                // Use the perspective frustum height at the camera look distance as the initial ortho width.
                // This makes the visible size approximately the same at the current look target.
                double distance = pc.LookDirection.Length;
                double fovRad = pc.FieldOfView * Math.PI / 180.0;
                // Example: distance 10, FOV 45° and aspect 1.5 give a frustum height of 2 × 10 ×
                // tan 22.5° ≈ 8.28. Times 1.5, that is a width of about 12.43, floored at 0.1.
                double initialWidth = 2.0 * distance * Math.Tan(fovRad * 0.5) * aspect;

                view1.Camera = new OrthographicCamera
                {
                    Position = pc.Position,
                    LookDirection = pc.LookDirection,
                    UpDirection = pc.UpDirection,
                    Width = Math.Max(initialWidth, 0.1),
                    NearPlaneDistance = pc.NearPlaneDistance,
                    FarPlaneDistance = pc.FarPlaneDistance
                };
            }
            else if (view1.Camera is OrthographicCamera oc && !toOrthographic)
            {
                // Orthographic -> Perspective:
                // Keep current eye/look direction and estimate FOV from the current ortho width
                // at the current look distance.
                double distance = oc.LookDirection.Length;
                double visibleHeight = oc.Width / aspect;
                // This inverts the width formula. Width 12.43 at aspect 1.5 gives height 8.28, and
                // 2·atan(4.14 / 10) ≈ 45°, so switching back and forth keeps the view. The angle
                // is clamped to 1–120°, and the distance is floored at 1e-6 to avoid dividing by
                // zero.
                double fovDeg = 2.0 * Math.Atan(visibleHeight * 0.5 / Math.Max(distance, 1e-6)) * 180.0 / Math.PI;

                view1.Camera = new PerspectiveCamera
                {
                    Position = oc.Position,
                    LookDirection = oc.LookDirection,
                    UpDirection = oc.UpDirection,
                    FieldOfView = Math.Max(1.0, Math.Min(120.0, fovDeg)),
                    NearPlaneDistance = oc.NearPlaneDistance,
                    FarPlaneDistance = oc.FarPlaneDistance
                };
            }

            // If the camera already has the requested type, neither branch runs, but these final
            // steps still run.
            view1.IsChangeFieldOfViewEnabled = false;
            view1.InvalidateRender();
            _viewCubeController?.UpdateOrientation();
        }
        #endregion

        /// <summary>
        /// Grid row for one inlet nozzle. The four numeric properties raise change notification
        /// only when their value actually differs, so code assignments such as the computed height
        /// from ApplyNozzleHeightRO reach the grid. ComboValue1 and ComboValue2 raise no
        /// notification.
        /// </summary>
        public class InletNozzleRow : IGridEditableRow, System.ComponentModel.INotifyPropertyChanged
        {
            private string? _value1;
            private string? _value2;
            private string? _value3;
            private string? _value4;
            private string? _value;
            public string? ComboValue1 { get; set; }
            public string? ComboValue2 { get; set; }
            public string? Value1
            {
                get => _value1;
                set { if (_value1 != value) { _value1 = value; OnPropertyChanged("Value1"); } }
            }
            public string? Value2
            {
                get => _value2;
                set { if (_value2 != value) { _value2 = value; OnPropertyChanged("Value2"); } }
            }
            public string? Value3
            {
                get => _value3;
                set { if (_value3 != value) { _value3 = value; OnPropertyChanged("Value3"); } }
            }
            public string? Value4
            {
                get => _value4;
                set { if (_value4 != value) { _value4 = value; OnPropertyChanged("Value4"); } }
            }
            public string? Value
            {
                // Drops the first character, the 'i' or 'o' prefix of the stored slot, so 'iFeed'
                // shows as 'Feed'. A one-character value is shown as it is, and null or empty
                // shows as ''.
                get => (string.IsNullOrEmpty(_value) ? "" : (_value!.Length > 1) ? _value.Substring(1) : _value);
                set { if (_value != value) { _value = value; OnPropertyChanged("Value"); } }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Outlet counterpart of InletNozzleRow, with identical members and behaviour.
        /// </summary>
        public class OutletNozzleRow : IGridEditableRow, System.ComponentModel.INotifyPropertyChanged
        {
            private string? _value1;
            private string? _value2;
            private string? _value3;
            private string? _value4;
            private string? _value;
            public string? ComboValue1 { get; set; }
            public string? ComboValue2 { get; set; }
            public string? Value1
            {
                get => _value1;
                set { if (_value1 != value) { _value1 = value; OnPropertyChanged("Value1"); } }
            }
            public string? Value2
            {
                get => _value2;
                set { if (_value2 != value) { _value2 = value; OnPropertyChanged("Value2"); } }
            }
            public string? Value3
            {
                get => _value3;
                set { if (_value3 != value) { _value3 = value; OnPropertyChanged("Value3"); } }
            }
            public string? Value4
            {
                get => _value4;
                set { if (_value4 != value) { _value4 = value; OnPropertyChanged("Value4"); } }
            }
            public string? Value
            {
                get => (string.IsNullOrEmpty(_value) ? "" : (_value!.Length > 1) ? _value.Substring(1) : _value);
                set { if (_value != value) { _value = value; OnPropertyChanged("Value"); } }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Binding source for the window's text and combo boxes, holding display strings and unit
        /// labels. Every setter raises PropertyChanged even when the value is unchanged, except
        /// SelectedOrientation, which starts as 'Horizontal' and raises only on a real change.
        /// </summary>
        public class PressDropViewModel : INotifyPropertyChanged
        {
            private string _service;
            private string _note;
            private string _memo;
            private string _inlet;
            private string _pressureunit;
            private string _outlet;
            private string _drop;
            private string _pressuredropunit;
            private string _elev;
            private string _elevationunit;
            private string _plotx;
            private string _ploty;
            private string _plotunit;
            private string _spooldiameter;
            private string _spoollength;
            private string _rotation;
            private string _rotationunit;
            private string _sizeunit;
            private string _pipediameterunit;
            public string? Service { get => _service; set { _service = value; OnPropertyChanged(nameof(Service)); } }
            public string? Note { get => _note; set { _note = value; OnPropertyChanged(nameof(Note)); } }
            public string? Memo { get => _memo; set { _memo = value; OnPropertyChanged(nameof(Memo)); } }
            public string? InletPressure { get => _inlet; set { _inlet = value; OnPropertyChanged(nameof(InletPressure)); } }
            public string? PressureUnit { get => _pressureunit; set { _pressureunit = value; OnPropertyChanged(nameof(PressureUnit)); } }
            public string? OutletPressure { get => _outlet; set { _outlet = value; OnPropertyChanged(nameof(OutletPressure)); } }
            public string? PressureDrop { get => _drop; set { _drop = value; OnPropertyChanged(nameof(PressureDrop)); } }
            public string? PressureDropUnit { get => _pressuredropunit; set { _pressuredropunit = value; OnPropertyChanged(nameof(PressureDropUnit)); } }
            public string? Elevation { get => _elev; set { _elev = value; OnPropertyChanged(nameof(Elevation)); } }
            public string? ElevationUnit { get => _elevationunit; set { _elevationunit = value; OnPropertyChanged(nameof(ElevationUnit)); } }
            public string? PlotX { get => _plotx; set { _plotx = value; OnPropertyChanged(nameof(PlotX)); } }
            public string? PlotY { get => _ploty; set { _ploty = value; OnPropertyChanged(nameof(PlotY)); } }
            public string? PlotUnit { get => _plotunit; set { _plotunit = value; OnPropertyChanged(nameof(PlotUnit)); } }
            public string? SpoolDiameter { get => _spooldiameter; set { _spooldiameter = value; OnPropertyChanged(nameof(SpoolDiameter)); } }
            public string? SpoolLength { get => _spoollength; set { _spoollength = value; OnPropertyChanged(nameof(SpoolLength)); } }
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
            public string? Rotation { get => _rotation; set { _rotation = value; OnPropertyChanged(nameof(Rotation)); } }
            public string? RotationUnit { get => _rotationunit; set { _rotationunit = value; OnPropertyChanged(nameof(RotationUnit)); } }
            public string? SizeUnit { get => _sizeunit; set { _sizeunit = value; OnPropertyChanged(nameof(SizeUnit)); } }
            public string? PipeDiameterUnit { get => _pipediameterunit; set { _pipediameterunit = value; OnPropertyChanged(nameof(PipeDiameterUnit)); } }
            /// <summary>
            /// Orientation choices. 'Vertical' is the value the nozzle and column logic compares
            /// against, case-insensitively.
            /// </summary>
            public ObservableCollection<string> Orientations { get; } = new()
            {
                "Horizontal",
                "Vertical"
            };
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        }
    }
}
