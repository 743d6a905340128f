/*
 * Edits one drum item's data list through text boxes, a head-type combo and five ShapeWinGrid
 * tables (inlet and outlet conditions, inlet and outlet nozzles, liquid levels), and shows its
 * results, its error status and a 3D view of the single shape. Grid rows are built from the
 * connection slots Data[3..22] whose value starts with "i" or "o", and a map per grid turns each
 * (row, column) cell back into the Data index it edits. Numeric edits write display-unit text into
 * Data, then vdruCalculations1 copies each value, divided by its unit factor, into the slot 1000
 * higher; the shape is re-rendered and errors are rechecked. vdruCalculations2 and
 * vdruCalculations3 compute densities and drum and nozzle pressures from those base values and
 * convert the results back for display. The static SkipConditionRefresh and SkipNozzleRefresh
 * flags are shared by every open window and make vdruRefreshFromData keep the existing grid rows
 * while an edit is being finished.
 */
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace OBLELIX
{
    /// <summary>
    /// vdruWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class vdruWindow : Window
    {
        /// <summary>
        /// Shared by every vdruWindow instance because it is static. While true,
        /// vdruRefreshFromData only reapplies the nozzle-height read-only state and does not clear
        /// and rebuild the nozzle rows and maps. CompleteNozzleGridEdit and
        /// DropDownClosed_TypeBoxCombo set it around their recalculation.
        /// </summary>
        public static bool SkipNozzleRefresh = false;
        /// <summary>
        /// Condition-grid counterpart of SkipNozzleRefresh. CompleteConditionGridEdit sets it, and
        /// resets it in a finally block, so a refresh during the recalculation leaves the condition
        /// rows being edited in place.
        /// </summary>
        public static bool SkipConditionRefresh = false;
        /// <summary>
        /// The item whose Data list every handler reads and writes. RefreshViewModelFromData and
        /// vdruRefreshFromData reassign it, and Tag keeps the item passed to the constructor.
        /// </summary>
        private DrawingItem currentItem;
        /// <summary>
        /// The full drawing list. It is passed to pipe resolution, 3D refresh, error checks and the
        /// results grids so that they can reach the items connected to this one.
        /// </summary>
        public List<DrawingItem> AllItems;  
        /// <summary>
        /// Label row with Unit and Value that notify changes. As in every row type below, the
        /// setters raise PropertyChanged only when the text actually differs, so assigning the same
        /// value again causes no grid update.
        /// </summary>
        public class PressResultsRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string PressResults { get; set; }
            private string _unit;
            public string Unit
            {
                get => _unit;
                set { if (_unit != value) { _unit = value; OnPropertyChanged(nameof(Unit)); } }
            }

            private string _value;
            public string Value
            {
                get => _value;
                set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
            }


            public event PropertyChangedEventHandler PropertyChanged;
            internal void OnPropertyChanged(string name) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// One row per inlet slot of the condition grid. Columns bind by PropertyName: Value,
        /// ComboValue1 (Allocation), Value1 (height), Value2 (pressure drop) and ComboValue2 (base
        /// level). ComboValue1 and ComboValue2 are plain auto-properties, so setting them from code
        /// raises no change notification.
        /// </summary>
        public class InletConditionRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string ComboValue1 { get; set; }
                        
            private string _value2;
            public string Value2
            {
                get => _value2;
                set { if (_value2 != value) { _value2 = value; OnPropertyChanged(nameof(Value2)); } }
            }

            private string _value1;
            public string Value1
            {
                get => _value1;
                set { if (_value1 != value) { _value1 = value; OnPropertyChanged(nameof(Value1)); } }
            }
            public string ComboValue2 { get; set; }
            private string _value;
            public string Value
            {
                // The stored slot text keeps its leading direction character and the getter hides
                // it: "iABC" is shown as "ABC". A one-character value is returned unchanged, and
                // null or empty gives "". The grid's Stream Name column is read-only, so the
                // setter is only reached from RefreshConditionRows.
                get => string.IsNullOrEmpty(_value) ? "" : (_value.Length > 1 ? _value.Substring(1) : _value);
                set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Same layout as InletConditionRow, used for slots whose value starts with "o". The outlet
        /// grid holds its own collection of this type.
        /// </summary>
        public class OutletConditionRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string ComboValue1 { get; set; }

            private string _value2;
            public string Value2
            {
                get => _value2;
                set { if (_value2 != value) { _value2 = value; OnPropertyChanged(nameof(Value2)); } }
            }

            private string _value1;
            public string Value1
            {
                get => _value1;
                set { if (_value1 != value) { _value1 = value; OnPropertyChanged(nameof(Value1)); } }
            }
            public string ComboValue2 { get; set; }
            private string _value;
            public string Value
            {
                get => string.IsNullOrEmpty(_value) ? "" : (_value.Length > 1 ? _value.Substring(1) : _value);
                set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// One row per inlet slot of the nozzle grid. Going by CreateNozzleColumns, Value1 is the
        /// angle, Value2 the height, Value3 the radial distance and Value4 the length, and Value
        /// shows the slot text without its first character.
        /// </summary>
        public class InletNozzleRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string ComboValue1 { get; set; }

            private string _value1;
            public string Value1
            {
                get => _value1;
                set { if (_value1 != value) { _value1 = value; OnPropertyChanged(nameof(Value1)); } }
            }

            private string _value2;
            public string Value2
            {
                get => _value2;
                set { if (_value2 != value) { _value2 = value; OnPropertyChanged(nameof(Value2)); } }
            }

            private string _value3;
            public string Value3
            {
                get => _value3;
                set { if (_value3 != value) { _value3 = value; OnPropertyChanged(nameof(Value3)); } }
            }

            private string _value4;
            public string Value4
            {
                get => _value4;
                set { if (_value4 != value) { _value4 = value; OnPropertyChanged(nameof(Value4)); } }
            }
            private string _value;
            public string Value
            {
                get => string.IsNullOrEmpty(_value) ? "" : (_value.Length > 1 ? _value.Substring(1) : _value);
                set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Outlet counterpart of InletNozzleRow with the same column bindings and the same
        /// prefix-stripping Value getter.
        /// </summary>
        public class OutletNozzleRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string ComboValue1 { get; set; }

            private string _value1;
            public string Value1
            {
                get => _value1;
                set { if (_value1 != value) { _value1 = value; OnPropertyChanged(nameof(Value1)); } }
            }

            private string _value2;
            public string Value2
            {
                get => _value2;
                set { if (_value2 != value) { _value2 = value; OnPropertyChanged(nameof(Value2)); } }
            }

            private string _value3;
            public string Value3
            {
                get => _value3;
                set { if (_value3 != value) { _value3 = value; OnPropertyChanged(nameof(Value3)); } }
            }

            private string _value4;
            public string Value4
            {
                get => _value4;
                set { if (_value4 != value) { _value4 = value; OnPropertyChanged(nameof(Value4)); } }
            }
            private string _value;
            public string Value
            {
                get => string.IsNullOrEmpty(_value) ? "" : (_value.Length > 1 ? _value.Substring(1) : _value);
                set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Row of the level grid. Level is a fixed label set once in the constructor, and
        /// vdruRefreshFromData updates Unit and Value in place without replacing the row objects.
        /// </summary>
        public class LevelRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string Level { get; set; }

            private string _unit;
            public string Unit
            {
                get => _unit;
                set { if (_unit != value) { _unit = value; OnPropertyChanged(nameof(Unit)); } }
            }

            private string _value;
            public string Value
            {
                get => _value;
                set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Collections bound to the grids. The constructor creates the condition and nozzle
        /// collections before Initialize*Grids passes them to SetData, and later refreshes clear
        /// and refill these same instances.
        /// </summary>
        public ObservableCollection<PressResultsRow> PressResultsRows { get; set; }
        public ObservableCollection<InletConditionRow> InletConditionRows { get; set; }
        public ObservableCollection<OutletConditionRow> OutletConditionRows { get; set; }
        public ObservableCollection<InletNozzleRow> InletNozzleRows { get; set; }
        public ObservableCollection<OutletNozzleRow> OutletNozzleRows { get; set; }
        public ObservableCollection<LevelRow> LevelRows { get; set; }
        /// <summary>
        /// Binding source for the header and geometry text boxes. RefreshViewModelFromData copies
        /// the values from Data, and the Save* methods validate them and write them back. Except
        /// for DrumHeadType, every setter raises PropertyChanged even when the value is unchanged.
        /// </summary>
        public class PressDropViewModel : INotifyPropertyChanged
        {
            private string _service;
            public string Service { get => _service; set { _service = value; OnPropertyChanged(nameof(Service)); } }

            private string _note;
            public string Note { get => _note; set { _note = value; OnPropertyChanged(nameof(Note)); } }

            private string _memo;
            public string Memo { get => _memo; set { _memo = value; OnPropertyChanged(nameof(Memo)); } }

            private string _operating;
            public string OperatingPressure { get => _operating; set { _operating = value; OnPropertyChanged(nameof(OperatingPressure)); } }

            private string _pressureunit;
            public string PressureUnit { get => _pressureunit; set { _pressureunit = value; OnPropertyChanged(nameof(PressureUnit)); } }

            private string _pressdropunit;
            public string PressDropUnit { get => _pressdropunit; set { _pressdropunit = value; OnPropertyChanged(nameof(PressDropUnit)); } }

            private string _heightunit;
            public string HeightUnit { get => _heightunit; set { _heightunit = value; OnPropertyChanged(nameof(HeightUnit)); } }

            private string _elev;
            public string Elevation { get => _elev; set { _elev = value; OnPropertyChanged(nameof(Elevation)); } }

            private string _elevationunit;
            public string ElevationUnit { get => _elevationunit; set { _elevationunit = value; OnPropertyChanged(nameof(ElevationUnit)); } }

            private string _plotx;
            public string PlotX { get => _plotx; set { _plotx = value; OnPropertyChanged(nameof(PlotX)); } }

            private string _ploty;
            public string PlotY { get => _ploty; set { _ploty = value; OnPropertyChanged(nameof(PlotY)); } }

            private string _plotunit;
            public string PlotUnit { get => _plotunit; set { _plotunit = value; OnPropertyChanged(nameof(PlotUnit)); } }

            private string _drumdiameter;
            public string DrumDiameter { get => _drumdiameter; set { _drumdiameter = value; OnPropertyChanged(nameof(DrumDiameter)); } }

            private string _drumlength;
            public string DrumLength { get => _drumlength; set { _drumlength = value; OnPropertyChanged(nameof(DrumLength)); } }

            private string _sizeunit;
            public string SizeUnit { get => _sizeunit; set { _sizeunit = value; OnPropertyChanged(nameof(SizeUnit)); } }

            private string _rotation;
            public string Rotation { get => _rotation; set { _rotation = value; OnPropertyChanged(nameof(Rotation)); } }

            private string _rotationunit;
            public string RotationUnit { get => _rotationunit; set { _rotationunit = value; OnPropertyChanged(nameof(RotationUnit)); } }

            /// <summary>
            /// Default used only until RefreshViewModelFromData replaces it with Data[994].
            /// </summary>
            private string _drumheadType= "Top Ellip Bottom Ellip";
            /// <summary>
            /// Choices for the head-type combo, copied from WinHelper.DrumHeadTypes each time a
            /// view model is created.
            /// </summary>
            public ObservableCollection<string> DrumHeadTypes { get; } = new ObservableCollection<string>(WinHelper.DrumHeadTypes);
            public string DrumHeadType
            {
                get => _drumheadType;
                set
                {
                    // Returns early on an unchanged value, so assigning the same head type again
                    // raises no notification.
                    if (_drumheadType == value) return;
                    _drumheadType = value;
                    OnPropertyChanged(nameof(DrumHeadType));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Feeds VdruResultsGridR1. GridResultsR1Initial sets its columns and GridResultsR1AddRows
        /// refills its rows.
        /// </summary>
        private readonly MatrixViewModel vdruresultsR1VM = new MatrixViewModel();
        private readonly MatrixViewModel vdruresultsR2VM = new MatrixViewModel();

        private PressDropViewModel viewModel;
        /// <summary>
        /// Both controllers are null until the end of the constructor. The camera timer and
        /// ApplyFaceView call them through null-conditional access, so early ticks or clicks do
        /// nothing.
        /// </summary>
        private Viewport3DCommonHelper.ViewCubeController _viewCubeController;
        private Viewport3DCommonHelper.ProjectionModeController _projectionModeController;
        private List<TextBlock> allLabels = new List<TextBlock>();
        /// <summary>
        /// Choices for the Base Liquid Level combo. The same names are the keys of hMap in
        /// GetOperatingPressure, so the chosen name decides which of Data[2003..2011] is copied as
        /// that slot's liquid level. InputGrid_CellEditCommitting rejects text outside this list.
        /// </summary>
        public static readonly List<string> LevelOptions = new List<string>()
        {
            "HHHH",
            "HHH",
            "HH",
            "H",
            "N",
            "L",
            "LL",
            "LLL",
            "LLLL"
        };
        /// <summary>
        /// Allocation choices. Only "Top" and "Bottom" (compared without case) make
        /// GetFixedNozzleHeight return a height, which locks the height cell. "Middle" leaves the
        /// cell editable.
        /// </summary>
        public static readonly List<string> AllocationOptions1 = new List<string>()
        {
            "Top",
            "Middle",
            "Bottom"
        };
        /// <summary>
        /// Maps (grid row, grid column) to a Data index and is filled by RefreshConditionRows. Row
        /// numbers count inlet slots only, so row 0 is the first inlet slot, which need not be slot
        /// 3. Column 0 holds the slot index itself, and GetNozzleNumberFromMap turns it into a
        /// nozzle number.
        /// </summary>
        private readonly Dictionary<(int RowIndex, int columnIndex), int> inletConditionMap
            = new Dictionary<(int RowIndex, int columnIndex), int>();
        private readonly Dictionary<(int RowIndex, int columnIndex), int> outletConditionMap
            = new Dictionary<(int RowIndex, int columnIndex), int>();
        /// <summary>
        /// Nozzle-grid maps, with six columns per row. Column 3 (height) points at the same Data
        /// index as column 2 of the condition maps, so both grids edit one stored height.
        /// </summary>
        private readonly Dictionary<(int RowIndex, int columnIndex), int> inletNozzleMap
            = new Dictionary<(int RowIndex, int columnIndex), int>();
        private readonly Dictionary<(int RowIndex, int columnIndex), int> outletNozzleMap
            = new Dictionary<(int RowIndex, int columnIndex), int>();
        /// <summary>
        /// Last face chosen. The view cube reads it through the getCurrentFace callback given to
        /// CreateViewCubeAndProjection.
        /// </summary>
        private string _currentViewFace = "South";
        /// <summary>
        /// Ticks every 50 ms to keep the view cube in step with the camera. It is handed to
        /// HookDispose3DResources along with the 3D objects.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _cameraPosTimer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Static because the level grid always has the same nine rows in a fixed order. Only
        /// column 2 (Value) is mapped, and row r maps to Data[1003 + r], the same indices the
        /// constructor reads with SafeGet; for example, row 4 (N) maps to 1007.
        /// </summary>
        private static readonly Dictionary<(int RowIndex, int columnIndex), int> levelMap
            = new Dictionary<(int RowIndex, int columnIndex), int>
            {
                [(0, 2)] = 1003,
                [(1, 2)] = 1004,
                [(2, 2)] = 1005,
                [(3, 2)] = 1006,
                [(4, 2)] = 1007,
                [(5, 2)] = 1008,
                [(6, 2)] = 1009,
                [(7, 2)] = 1010,
                [(8, 2)] = 1011
            };
        /// <summary>
        /// The order of the steps matters: the view model is filled before it becomes the
        /// DataContext, each row collection exists before its grid's SetData call, error messages
        /// load before the status panels read them, and the view-cube controllers are stored last.
        /// </summary>
        public vdruWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();
            this.currentItem = item;
            this.AllItems = AllItems;
            // vdruRefreshFromData finds other open vdruWindow instances by checking for a
            // DrawingItem in Tag.
            Tag = item;
            Title = DrawingItem.GetWindowTitle(item);

            // Close on Escape outside text boxes
            PreviewKeyDown +=
                new System.Windows.Input.KeyEventHandler(Window_PreviewKeyDown);
            WinHelper.HookSaveForItemWindow(this, currentItem, 120);

            // The handler uses a null-conditional call, so ticks before _viewCubeController is
            // assigned at the end of the constructor do nothing.
            _cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);
            _cameraPosTimer.Tick += (_, __) => _viewCubeController?.UpdateOrientation();
            _cameraPosTimer.Start();
            WinHelper.SetupViewportInputBindingsOnLoaded(this, view1, null);

            viewModel = new PressDropViewModel();
            // Fills the view model before it becomes the DataContext, so the bindings read loaded
            // values the first time they evaluate.
            RefreshViewModelFromData(currentItem);
            DataContext = viewModel;

            // The collections must exist before InitializeConditionGrids hands them to SetData.
            // RefreshConditionRows then fills them and the maps, and sets the column headers and
            // read-only cells.
            InletConditionRows = new ObservableCollection<InletConditionRow>();
            OutletConditionRows = new ObservableCollection<OutletConditionRow>();
            InitializeConditionGrids();
            RefreshConditionRows();

            InletNozzleRows = new ObservableCollection<InletNozzleRow>();
            OutletNozzleRows = new ObservableCollection<OutletNozzleRow>();
            InitializeNozzleGrids();
            RefreshNozzleRows();

            // Level grid data bind and create only once
            LevelRows = new ObservableCollection<LevelRow>
            {
                new LevelRow { Level = "HHHH (High Extra)", Value = SafeGet(1003, "-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },
                new LevelRow { Level = "HHH (High High High)", Value = SafeGet(1004,"-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },
                new LevelRow { Level = "HH (High High)", Value = SafeGet(1005,"-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },
                new LevelRow { Level = "H (High)", Value = SafeGet(1006,"-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },
                new LevelRow { Level = "N (Normal)", Value = SafeGet(1007,"-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },
                new LevelRow { Level = "L (Low)", Value = SafeGet(1008,"-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },
                new LevelRow { Level = "LL (Low Low)", Value = SafeGet(1009,"-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },
                new LevelRow { Level = "LLL (Low Low Low)", Value = SafeGet(1010,"-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },
                new LevelRow { Level = "LLLL (Low Extra)", Value = SafeGet(1011,"-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] }
            };
            // Runs after LevelRows is built. The SafeGet calls above also write "-" into any blank
            // level slot of Data[1003..1011].
            InitializeLevelGrid();


            // Columns are set up before rows are added. GridResultsR1AddRows clears the rows
            // first, so calling both again on refresh does not duplicate them.
            GridResultsR1Initial();
            GridResultsR1AddRows();
                        
            // Binds two stream-result grids for the items connected to this one, one for each key
            // string passed in.
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, currentItem, AllItems, "prli");
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, currentItem, AllItems, "prnn");

            TextBoxLockState();
            // ShowVdruErrorUI looks codes up in AppSettings.ErrorMessages, so the messages are
            // loaded before it runs.
            AppSettings.LoadErrorMessages();
            ShowVdruErrorUI(currentItem);
            ShowVdruRenderingErrorUI(currentItem);

            (Viewport3DCommonHelper.ViewCubeController viewCubeController, Viewport3DCommonHelper.ProjectionModeController projectionModeController) =
                Helpers.WinHelper.CreateViewCubeAndProjection(
                    view1: view1,
                    viewCubeView: ViewCubeView,
                    btnPerspective: BtnPerspectiveView,
                    btnOrthographic: BtnOrthographicView,
                    getCurrentFace: () => _currentViewFace,
                    applyFaceView: ApplyFaceView,
                    getCurrentItem: () => currentItem,
                    orthoDataIndex: 438,
                    switchProjection: SwitchProjectionKeepCamera);
            // From here on the timer tick and the projection refresh in ApplyFaceView reach real
            // controllers.
            _viewCubeController = viewCubeController;
            _projectionModeController = projectionModeController;
            // Registered after every 3D object and the timer exist, so disposal receives all of
            // them.
            WinHelper.HookDispose3DResources( this, view1, ViewCubeView, _viewCubeController,_projectionModeController,OverlayCanvas, _cameraPosTimer);
        }

        /// <summary>
        /// Enter commits the name and Escape restores it. Both set skipNextLostKeyboardFocus
        /// because Keyboard.ClearFocus raises LostKeyboardFocus, which would otherwise run the
        /// rename logic a second time.
        /// </summary>
        private void NameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Prevent sound by blocking the KeyDown message
                skipNextLostKeyboardFocus = true;  // ⭐ Block LostKeyboardFocus

                // The rename runs before ClearFocus. The focus-loss event that ClearFocus raises
                // then finds the flag set and returns without calling NameUpdate again.
                NameUpdate();
                Keyboard.ClearFocus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Prevent sound by blocking the KeyDown message
                skipNextLostKeyboardFocus = true;  // ⭐ Block LostKeyboardFocus

                // Escape puts the stored name from Data[2] back without calling NameUpdate, so
                // nothing is renamed.
                NameBox.Text = currentItem.Data[2];
                NameBox.Select(0, 0);
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }
        private bool skipNextLostKeyboardFocus = false; //  Flag to suppress duplicate calls during Enter/Escape handling

        private void NameBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // If it has already been handled in KeyDown (Enter/Escape), ignore this call because it is redundant.
            if (skipNextLostKeyboardFocus)
            {
                skipNextLostKeyboardFocus = false; // Reset flag once after processing
                return;
            }

            // Normal state change processing
            string inputText = NameBox.Text?.Trim() ?? "";
            // The trimmed text is compared ordinally with the stored name. A change of case alone
            // counts as a change, while added surrounding spaces alone do not.
            string originalName = currentItem.Data[2];

            // Run NameUpdate only if there is an actual change
            if (!string.Equals(inputText, originalName, StringComparison.Ordinal))
                NameUpdate();
        }


        /// <summary>
        /// DrawingItem.NameUpdateShape renames the shape and its connected off-page items and
        /// returns false when the rename is refused. On success NameBox already shows the new name,
        /// so only the refusal path needs work here.
        /// </summary>
        private void NameUpdate()
        {
            string inputTag = NameBox.Text;
            string origName = currentItem.Data[2];

            // Rename shape and all connected offpage components (rename shapes allowed/prohibited, naming conflicts are checked internally)
            bool ok = DrawingItem.NameUpdateShape(AllItems, origName, inputTag);
            if (!ok)
            {
                // ⭐ Restore NameBox if change was not allowed (name conflict or rename not allowed shape)
                NameBox.Text = origName;
                return;
            }            
           
        }

        // Reflect Condition Grid height read-only state: only for Allocation change and fixed options
        private void ApplyConditionHeightRO(bool isInlet, int rowIndex, string changedPropertyName)
        {
            // Grid handlers call this only after a column-1 (Allocation) edit, and the bulk
            // overloads always pass the ComboValue1 name, so the name check passes for those
            // calls. A negative row index is ignored.
            if (rowIndex < 0 || changedPropertyName != nameof(InletConditionRow.ComboValue1)) return;

            if (isInlet)
            {
                if (rowIndex >= InletConditionRows.Count) return;
                var row = InletConditionRows[rowIndex];
                // Column 0 of the map holds the slot index, which becomes the nozzle number. For
                // example, a row for slot Data[5] gives nozzle 3, and a missing entry gives -1,
                // which makes the flange lookup return null.
                int nozzleNumber = GetNozzleNumberFromMap(inletConditionMap, rowIndex);
                // Returns null for Middle, for an unknown allocation, or when no flange position
                // is found. In those cases the stored height is left untouched and the cell stays
                // editable.
                var fixedHeight = GetFixedNozzleHeight(currentItem, row.ComboValue1 ?? ""
                    , nozzleNumber,false);

                if (fixedHeight != null)
                {
                    // Writes both the row (what the grid shows) and the mapped Data index (column
                    // 2, slot + 1010), so the grid and the model agree without a full rebuild.
                    row.Value1 = fixedHeight;
                    if (inletConditionMap.TryGetValue((rowIndex, 2), out var modelIndex))
                        currentItem.Data[modelIndex] = fixedHeight;
                }

                // Read-only exactly when a fixed height was found, so switching back to Middle
                // unlocks the cell again.
                VdruInletConditionGrid.SetCellReadOnly(rowIndex, 2, fixedHeight != null);
            }
            else
            {
                if (rowIndex >= OutletConditionRows.Count) return;
                var row = OutletConditionRows[rowIndex];
                int nozzleNumber = GetNozzleNumberFromMap(outletConditionMap, rowIndex);
                var fixedHeight =GetFixedNozzleHeight(currentItem, row.ComboValue1 ?? ""
                    , nozzleNumber, false);

                if (fixedHeight != null)
                {
                    row.Value1 = fixedHeight;
                    if (outletConditionMap.TryGetValue((rowIndex, 2), out var modelIndex))
                        currentItem.Data[modelIndex] = fixedHeight;
                }

                VdruOutletConditionGrid.SetCellReadOnly(rowIndex, 2, fixedHeight != null);
            }
        }

        // Reflect Nozzle Grid height read-only state: only for Allocation change and fixed options
        private void ApplyNozzleHeightRO(bool isInlet, int rowIndex, string changedPropertyName)
        {
            // Same logic as ApplyConditionHeightRO, but the height sits in column 3 (Value2)
            // because the nozzle grid has Angle in column 2. Both grids write the same Data index,
            // slot + 1010.
            if (rowIndex < 0 || changedPropertyName != nameof(InletNozzleRow.ComboValue1)) return;

            if (isInlet)
            {
                if (rowIndex >= InletNozzleRows.Count) return;
                var row = InletNozzleRows[rowIndex];
                int nozzleNumber = GetNozzleNumberFromMap(inletNozzleMap, rowIndex);
                var fixedHeight = GetFixedNozzleHeight(currentItem, row.ComboValue1 ?? ""
                    , nozzleNumber, false);
                if (fixedHeight != null)
                {
                    row.Value2 = fixedHeight;
                    if (inletNozzleMap.TryGetValue((rowIndex, 3), out var modelIndex))
                        currentItem.Data[modelIndex] = fixedHeight;
                }

                VdruInletNozzleGrid.SetCellReadOnly(rowIndex, 3, fixedHeight != null);
            }
            else
            {
                if (rowIndex >= OutletNozzleRows.Count) return;
                var row = OutletNozzleRows[rowIndex];
                int nozzleNumber = GetNozzleNumberFromMap(outletNozzleMap, rowIndex);
                var fixedHeight =GetFixedNozzleHeight(currentItem, row.ComboValue1 ?? ""
                    , nozzleNumber, false);

                if (fixedHeight != null)
                {
                    row.Value2 = fixedHeight;
                    if (outletNozzleMap.TryGetValue((rowIndex, 3), out var modelIndex))
                        currentItem.Data[modelIndex] = fixedHeight;
                }

                VdruOutletNozzleGrid.SetCellReadOnly(rowIndex, 3, fixedHeight != null);
            }
        }

        // For Full Refresh: Iterate through all rows in both grids to restore read-only state
        private void ApplyConditionHeightRO()
        {
            // Outlet rows are also passed nameof(InletConditionRow.ComboValue1). The resulting
            // string "ComboValue1" is the same for both row types, so the guard in the per-row
            // overload accepts it.
            for (int i = 0; i < InletConditionRows.Count; i++)
                ApplyConditionHeightRO(isInlet: true, rowIndex: i, changedPropertyName: nameof(InletConditionRow.ComboValue1));

            for (int i = 0; i < OutletConditionRows.Count; i++)
                ApplyConditionHeightRO(isInlet: false, rowIndex: i, changedPropertyName: nameof(OutletConditionRow.ComboValue1));
        }
        // For Full Refresh: Iterate through all rows in both grids to restore read-only state
        private void ApplyNozzleHeightRO()
        {
            // Checks every row of both nozzle grids, which is needed after a geometry change
            // because flange positions, and so the fixed heights, may have moved.
            for (int i = 0; i < InletNozzleRows.Count; i++)
                ApplyNozzleHeightRO(isInlet: true, rowIndex: i, changedPropertyName: nameof(InletNozzleRow.ComboValue1));

            for (int i = 0; i < OutletNozzleRows.Count; i++)
                ApplyNozzleHeightRO(isInlet: false, rowIndex: i, changedPropertyName: nameof(OutletNozzleRow.ComboValue1));
        }

        /// <summary>
        /// Gives the height for a Top or Bottom allocation, taken from the rendered flange
        /// position, and null otherwise. Both allocations use the same flange-based value, so the
        /// allocation only decides whether a height is fixed, not which height is used.
        /// </summary>
        private static string GetFixedNozzleHeight(DrawingItem item,string allocation , int nozzleNumber, bool isHeight2 = false)
        {
            // 1. Check if it is fixed to Top or Bottom
            bool isTop = string.Equals(allocation, "Top", StringComparison.OrdinalIgnoreCase);
            bool isBottom = string.Equals(allocation, "Bottom", StringComparison.OrdinalIgnoreCase);

            // If it's not Top or Bottom (middle, etc.), it's not fixed, so return null.
            if (!isTop && !isBottom)
                return null;

            // 2. Use the actual flange height measured from the drum bottom.
            string actual = GetActualNozzleFlangeHeightFromBottom(item, nozzleNumber);
            if (actual != null)
                return actual;
           
            return null;
        }

        /// <summary>
        /// Turns a flange's vertical position into a display-unit height above the drum bottom. It
        /// returns null when Data is missing, when the nozzle number is outside 1..20, or when the
        /// renderer has no flange Y for that nozzle.
        /// </summary>
        private static string GetActualNozzleFlangeHeightFromBottom(DrawingItem item, int nozzleNumber)
        {
            if (item?.Data == null)
                return null;

            // The range 1..20 matches the twenty connection slots Data[3..22].
            if (nozzleNumber < 1 || nozzleNumber > 20)
                return null;

            double? flangeY = Shape3DRenderer.GetNozzleFlangeY(item, nozzleNumber);
            if (!flangeY.HasValue)
                return null;

            // Data[2001] is the base-unit bottom elevation that vdruCalculations1 writes from
            // Data[1001]. The difference is taken in base units and multiplied by the Level
            // factor. For example, flange Y 3.2, bottom 0.5 and a factor of 1000 give "2700"; G6
            // keeps six significant digits.
            double drumBottomY = CalculationHelper.ToDouble(item.Data[2001]);
            return ((flangeY.Value - drumBottomY) * UnitSettingWindow.GetA("Level")).ToString("G6");
        }              

        /// <summary>
        /// Turns grid row → slot index (column 0) → nozzle number (slot − 2). For example, slot 3
        /// becomes nozzle 1 and slot 22 becomes nozzle 20. It returns -1 when the row is not in the
        /// map or the slot falls outside 3..22.
        /// </summary>
        private static int GetNozzleNumberFromMap(
            Dictionary<(int RowIndex, int ColumnIndex), int> map,
            int rowIndex)        {
                    
            if (!map.TryGetValue((rowIndex, 0), out int dataIndex))
                return -1;

            int nozzleNumber = dataIndex - 2;
            if (nozzleNumber < 1 || nozzleNumber > 20)
                return -1;

            return nozzleNumber;
        }

        /// <summary>
        /// Reading through SafeGet changes the model. For example, if Data has 1000 entries,
        /// SafeGet(1003) appends four "" entries and then writes "-" into Data[1003], so after a
        /// refresh blank cells hold the default rather than "".
        /// </summary>
        private string SafeGet(int index, string defaultIfEmpty = "-")
        {
            while (currentItem.Data.Count <= index)
                currentItem.Data.Add("");
            // Force default setting if empty
            if (currentItem.Data.Count > index &&
                string.IsNullOrWhiteSpace(currentItem.Data[index]))
            {
                currentItem.Data[index] = defaultIfEmpty;
                return defaultIfEmpty;
            }
            return currentItem.Data[index];
        }
        /// <summary>
        /// Only stores the chosen head type in Data[994] and marks the project dirty. The
        /// recalculation and re-render happen in DropDownClosed_TypeBoxCombo, once per dropdown
        /// close rather than on each selection change.
        /// </summary>
        private void SelectionChanged_TypeComboBox(object sender, SelectionChangedEventArgs e)
        {
            var mw = Application.Current.MainWindow as MainWindow;
            mw?.LogAutoCaller(currentItem.Data[2]);

            if (currentItem == null || viewModel == null) return;
            currentItem.Data[994] = viewModel.DrumHeadType;
            WinHelper.MarkDirty($"TypeComboBox_SelectionChanged ({currentItem.Data[2]})");

        }

        /// <summary>
        /// Recalculates after the head type changes. vdruCalculations1 runs before the 3D refresh
        /// so the renderer gets base values, and again afterwards so that fixed nozzle heights,
        /// which come from the rendered flange positions, are taken from the new geometry.
        /// </summary>
        private void DropDownClosed_TypeBoxCombo(object sender, EventArgs e)
        {
            var mw = Application.Current.MainWindow as MainWindow;
            mw?.LogAutoCaller(currentItem.Data[2]);

            // Keeps the nozzle rows in place if any refresh of this window runs during the
            // recalculation below. It is reset at the end of the method.
            SkipNozzleRefresh = true;

            LineCalculation linecalculation = new LineCalculation();
           
            vdruCalculations1(currentItem);  
            
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
            
            vdruCalculations1(currentItem);  
            // Head geometry can move flanges, so every nozzle row's fixed height and read-only
            // state is recomputed.
            ApplyNozzleHeightRO();
            linecalculation.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

            SkipNozzleRefresh = false;
            WinHelper.MarkDirty($"DropDownClosed_TypeBoxCombo ({currentItem.Data[2]})");

        }
        // For clicking empty space in a window //////////////////////////////////////////////////////
        private void vdruWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Click sources that are not DependencyObjects are ignored before focus is changed.
            if (!(e.OriginalSource is DependencyObject src)) return;

            // Clear focus when clicking outside the tab content (TabControl)
            Keyboard.Focus(MainTabControl);

            // When clicking view1 (Element3D), view1 actually moves the keyboard focus internally,
            // Since MainTabControl Focus is not released immediately, view1 must be directly focused in the next layout cycle with BeginInvoke.
            bool clickedView1 = false;
            // Walks up the visual tree from the clicked element to find out whether the click
            // landed inside view1.
            var walker = src;
            while (walker != null)
            {
                if (walker == view1) { clickedView1 = true; break; }
                walker = VisualTreeHelper.GetParent(walker);
            }

            if (clickedView1)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    view1.Focus();
                    Keyboard.Focus(view1);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown sees Escape before child controls do. Returning while a TextBox has
            // focus lets NameBox_KeyDown handle its own Escape instead of the window closing.
            if (e.Key != Key.Escape) return;

            // Do not close while editing inside text box
            if (Keyboard.FocusedElement is TextBox) return;

            // Process Escape outside TextBox only: close after suppressing default handling
            e.Handled = true;
            Close();
        }

        /// <summary>
        /// Copies every display-unit input into the slot 1000 higher, divided by its unit factor;
        /// the inverse is vdruApplyUnitChange. The "&lt;empty&gt;" marker is copied as is rather
        /// than parsed. For example, with a Length factor of 1000, Data[997] = "2500" gives
        /// Data[1997] = "2.5".
        /// </summary>
        public static void vdruCalculations1(DrawingItem item)
        {
            var mw = Application.Current.MainWindow as MainWindow;
            mw?.LogAutoCaller(item.Data[2]);

            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")
                ).ToString();
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")    
                ).ToString();
            item.Data[1999] = item.Data[999] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToDouble(item.Data[999]) / UnitSettingWindow.GetA("Size")
                ).ToString();
            item.Data[2000] = item.Data[1000] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToDouble(item.Data[1000]) / UnitSettingWindow.GetA("Size")
                ).ToString();
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")
                ).ToString();
            item.Data[2108] = item.Data[1108] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToDouble(item.Data[1108]) / UnitSettingWindow.GetA("Presg")
                ).ToString();
            // Runs before the loop below, so fixed heights written into Data[1013+i] are converted
            // into Data[2013+i] in this same pass.
            nozzleHeightInput (item);
            
            // Twenty nozzle slots. The display indices 823+i, 843+i, 1013+i and 1113+i match slot
            // + 820, + 840, + 1010 and + 1110 in the grid maps for slots 3..22. The angle column
            // (slot + 900) is not converted.
            for (int i = 0; i < 20; i++)
            {
                item.Data[1823 + i] = item.Data[823 + i] == "<empty>" ? "<empty>" : (
                    CalculationHelper.ToDouble(item.Data[823 + i]) / UnitSettingWindow.GetA("Level")
                    ).ToString();
                item.Data[1843 + i] = item.Data[843 + i] == "<empty>" ? "<empty>" : (
                    CalculationHelper.ToDouble(item.Data[843 + i]) / UnitSettingWindow.GetA("Level")
                    ).ToString();
                item.Data[2013 + i] = item.Data[1013 + i] == "<empty>" ? "<empty>" : (
                    CalculationHelper.ToDouble(item.Data[1013 + i]) / UnitSettingWindow.GetA("Level")
                    ).ToString();
                item.Data[2113 + i] = item.Data[1113 + i] == "<empty>" ? "<empty>" : (
                    CalculationHelper.ToDouble(item.Data[1113 + i]) / UnitSettingWindow.GetA("Presa")
                    ).ToString();
            }
            
            // The nine level values Data[1003..1011] become Data[2003..2011], the sources that
            // hMap in GetOperatingPressure reads.
            for (int i = 0; i < 9; i++)
            {
                item.Data[2003 + i] = item.Data[1003 + i] == "<empty>" ? "<empty>" : (
                    CalculationHelper.ToDouble(item.Data[1003 + i]) / UnitSettingWindow.GetA("Level")
                    ).ToString();
            }
        }

        /// <summary>
        /// One convergence step for the drum. The order matters: GetDensity writes
        /// Data[2111]/[2112], which the pressure steps read, and GetNozzlePressure reads the drum
        /// pressure Data[2109] written by GetOperatingPressure.
        /// </summary>
        public static void vdruCalculations2(
            DrawingItem shp,
            List<DrawingItem> allItems)
        {
            // 1. Store the calculation results from the previous iteration (NaN while PrevPmean is empty)
            double PrevPmean = double.TryParse(shp.Data[2109], out var parsedPrevPmean) ? parsedPrevPmean : double.NaN;

            // 2. Calculate this iteration
            GetDensity(shp, allItems);
            GetOperatingPressure(shp, allItems);
            GetNozzlePressure(shp);

            // 3. Calculated at the end of the iteration
            double currentPmean = double.TryParse(shp.Data[2109], out var parsedCurrentPmean) ? parsedCurrentPmean : double.NaN;
            double diff = CalculationHelper.GetNormalizedDifference(currentPmean, PrevPmean);
            // Compare threshold with system settings (default 0.001) (Data[52])
            double limit = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[52], out var parsedLimit) ? parsedLimit : 0.001;
            // If diff is NaN, the comparison is false, so the result is reported as not converged.
            bool ok = diff < limit;
            // Overwrites the whole status list in Data[1091], which CheckVdruErrors also writes;
            // whichever of them runs last decides the displayed status.
            shp.Data[1091] = ok ? "vdruC101" : "vdruX101";
            shp.Data[1092] = diff.ToString();
            (Application.Current.MainWindow as MainWindow)?
                .PrintConvergenceMessage(shp);
        }

        /// <summary>
        /// Converts results from base units back to display units by multiplying by the factor. The
        /// densities become "-" when their base value is blank by ToBlank's test, while the
        /// pressure passes "&lt;empty&gt;" through unchanged.
        /// </summary>
        public static void vdruCalculations3 (DrawingItem item)
        {
            item.Data[1111] = CalculationHelper.ToBlank(item.Data[2111]) ? "-" : (
                CalculationHelper.ToDouble(item.Data[2111]) * UnitSettingWindow.GetA("Density")
                ).ToString();
            item.Data[1112] = CalculationHelper.ToBlank(item.Data[2112]) ? "-" : (
                CalculationHelper.ToDouble(item.Data[2112]) * UnitSettingWindow.GetA("Density")
                ).ToString();
            item.Data[1109] = item.Data[2109] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToDouble(item.Data[2109]) * UnitSettingWindow.GetA("Presg")
                ).ToString();
        }
        /// <summary>
        /// Inverse of vdruCalculations1: rebuilds each display value by multiplying its base value
        /// by the current factor. For example, Data[1997] = "2.5" with a Length factor of 1000
        /// gives "2500". It uses the same index pairs, but does not recompute fixed nozzle heights.
        /// </summary>
        public static void vdruApplyUnitChange(DrawingItem item)
        {
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")
                ).ToString();
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")
                ).ToString();
            item.Data[999] = item.Data[1999] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToDouble(item.Data[1999]) * UnitSettingWindow.GetA("Size")
                ).ToString();
            item.Data[1000] = item.Data[2000] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToDouble(item.Data[2000]) * UnitSettingWindow.GetA("Size")
                ).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")
                ).ToString();
            item.Data[1108] = item.Data[2108] == "<empty>" ? "<empty>" : (
                CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2108]) * UnitSettingWindow.GetA("Presg"))
                ).ToString();
            
            for (int i = 0; i < 20; i++)
            {
                item.Data[823 + i] = item.Data[1823 + i] == "<empty>" ? "<empty>" : (
                    CalculationHelper.ToDouble(item.Data[1823 + i]) * UnitSettingWindow.GetA("Level")
                    ).ToString();
                item.Data[843 + i] = item.Data[1843 + i] == "<empty>" ? "<empty>" : (
                    CalculationHelper.ToDouble(item.Data[1843 + i]) * UnitSettingWindow.GetA("Level")
                    ).ToString();
                item.Data[1013 + i] = item.Data[2013 + i] == "<empty>" ? "<empty>" : (
                    CalculationHelper.ToDouble(item.Data[2013 + i]) * UnitSettingWindow.GetA("Level")
                    ).ToString();
                item.Data[1113 + i] = item.Data[2113 + i] == "<empty>" ? "<empty>" : (
                    CalculationHelper.ToDouble(item.Data[2113 + i]) * UnitSettingWindow.GetA("Presa")
                    ).ToString();
            }
            
            for (int i = 0; i < 9; i++)
            {
                item.Data[1003 + i] = item.Data[2003 + i] == "<empty>" ? "<empty>" : (
                    CalculationHelper.ToDouble(item.Data[2003 + i]) * UnitSettingWindow.GetA("Level")
                    ).ToString();
            }
        }
        /// <summary>
        /// For nozzle i+1, Data[1943+i] is the allocation of slot 3+i (slot + 1940, as in the grid
        /// maps). A fixed height replaces the display height Data[1013+i]; otherwise the user's
        /// value is kept.
        /// </summary>
        private static void nozzleHeightInput(DrawingItem item)
        {
            for (int i = 0; i < 20; i++)
            {
                int nozzleNumber = i + 1;
                var fixedHeight = GetFixedNozzleHeight(item, item.Data[1943 + i] ?? ""
                    , nozzleNumber, false);

                if (fixedHeight != null)
                    item.Data[1013 + i] = fixedHeight;
                    
            }
        }

        /// <summary>
        /// Computes flow-weighted vapor and liquid densities over the pipes that feed this drum.
        /// Only inlet slots count, and each physical pipe is counted once even when several slots
        /// resolve to it.
        /// </summary>
        private static void GetDensity(DrawingItem shp, List<DrawingItem> allItems)
        {
            double liquidFlowSum = 0.0;
            double liquidWeightedDensitySum = 0.0;
            double vaporWeightedDensitySum = 0.0;
            double vaporFlowSum = 0.0;
            var visitedPhysical = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 3; i <= 22; i++)
            {
                string val = shp.Data[i] ?? "";
                // The inlet test here ignores case, so "I..." slots count too.
                if (!val.StartsWith("i", StringComparison.OrdinalIgnoreCase)) continue;

                DrawingItem physical = OffPageConnectionCore.ResolvePhysicalPipeFromConnection(allItems, val);
                // The pipe's Data must reach index 152, the highest index read below.
                if (physical?.Data == null || physical.Data.Count <= 152) continue;
                if (!visitedPhysical.Add(physical.Id)) continue; // ⭐ Pipes that are parallel to multiple systems are counted only once.

                // Liquid density is a flow-weighted average: the sum of w times its density, divided by
                // the sum of w, over rows with w > 0. For example, with w = 2 and sg 0.8, and w =
                // 1 and sg 1.1, the result is (1.6 + 1.1) / 3 = 0.9.
                if (double.TryParse(physical.Data[130], out double w) && double.TryParse(physical.Data[127], out double liquidDensity) && w > 0)
                {
                    liquidFlowSum += w;
                    liquidWeightedDensitySum += w * liquidDensity;
                }

                // Vapor uses the same weighting with flow Data[146] and density Data[152]. For
                // example, qg 3 at 1.2 and qg 1 at 2.0 give (3.6 + 2.0) / 4 = 1.4.
                if (double.TryParse(physical.Data[146], out double qg) && double.TryParse(physical.Data[152], out double vaporDensity) && qg > 0)
                {
                    vaporFlowSum += qg;
                    vaporWeightedDensitySum += qg * vaporDensity;
                }
            }

            // "<empty>" is written when no positive flow was found. The pressure methods then read
            // it as 0 through their TryParse fallbacks.
            shp.Data[2111] = vaporFlowSum > 0 ? (vaporWeightedDensitySum / vaporFlowSum).ToString() : "<empty>";
            shp.Data[2112] = liquidFlowSum > 0 ? (liquidWeightedDensitySum / liquidFlowSum).ToString() : "<empty>";
        }        
    
        /// <summary>
        /// Works out the base-unit drum pressure in Data[2109]. An entered operating pressure is
        /// used directly; otherwise the pressure is derived from the inlet pipe's pressure, then
        /// from the outlet pipe's, with gas and liquid heads and the slot's pressure drop applied.
        /// </summary>
        private static void GetOperatingPressure(DrawingItem shp, List<DrawingItem> allItems)
        {
            // 1. Calculate pressure according to level
            var hMap = new Dictionary<string, int>
            {
                ["HHHH"] = 2003,
                ["HHH"] = 2004,
                ["HH"] = 2005,
                ["H"] = 2006,
                ["N"] = 2007,
                ["L"] = 2008,
                ["LL"] = 2009,
                ["LLL"] = 2010,
                ["LLLL"] = 2011
            };

            for (int i = 0; i < 20; i++)
            {
                // Data[1033+i] is the base-level name chosen in the condition grid for slot 3+i
                // (slot + 1030). Data[2033+i] receives the matching level from Data[2003..2011]
                // and is later read as the liquid level for that slot.
                int levelIndex = 1033 + i;
                int targetIndex = 2033 + i;

                string levelName = shp.Data[levelIndex]?.Trim() ?? "";

                // A blank or unknown name leaves Data[2033+i] with whatever it held before.
                if (!string.IsNullOrWhiteSpace(levelName) &&
                    hMap.TryGetValue(levelName, out int sourceIndex))
                {
                    shp.Data[targetIndex] = shp.Data[sourceIndex];
                }
            }

            // 2. Check the base pipeline input method and perform the calculation.
            if (!string.IsNullOrWhiteSpace(shp.Data[1108]) && shp.Data[1108] != "<empty>")
            {
                shp.Data[2109] = shp.Data[2108];
            }
            else
            {
                // Cleared first, so the result stays "<empty>" when neither connection is set.
                shp.Data[2109] = "<empty>";

                if (!string.IsNullOrWhiteSpace(shp.Data[1101]) && shp.Data[1101] != "<empty>")
                {
                    // ⭐ Cone-connected offpage: Use the common core function to always resolve the actual physical pipes that are finally connected.
                    DrawingItem pipi = OffPageConnectionCore.ResolvePhysicalPipeFromConnection(allItems, shp.Data[1101]);
                    // The slot of this drum that the resolved pipe attaches to. The slot-relative
                    // indices below need it to be at least 3.
                    int pipiSlot = OffPageConnectionCore.FindConnectedSlotForPhysicalPipe(shp, allItems, pipi);
                    // Failure returns at once, leaving the pressure "<empty>" and skipping the
                    // outlet branch as well.
                    if (pipi?.Data == null || pipi.Data.Count <= 114 || pipiSlot < 3 || !double.TryParse(pipi.Data[114], out _)) { shp.Data[2109] = "<empty>"; return; }
                    else
                    {
                        // ⭐ Take the height/Pin based on the actual connected slot ([2011+i]/[2031+i]) rather than the from/to tags (Szero/Tzero/Sstream/Tstream) of the pipe itself.
                        double pipiPin = double.TryParse(pipi.Data[114], out var parsedPipiPin) ? parsedPipiPin : 0; // Column AE Pin (Base → Szero)
                        double pipV = double.TryParse(shp.Data[pipiSlot + 2010], out var parsedPipV) ? parsedPipV : 0; // vessel height [2011+i]
                        double pipB = double.TryParse(shp.Data[pipiSlot + 2110], out var parsedPipB) ? parsedPipB : 0; // level pressure [2111+i]
                        double pipH = double.TryParse(shp.Data[pipiSlot + 2030], out var parsedPipH) ? parsedPipH : 0; // liquid level [2031+i]
                        double gasDens = double.TryParse(shp.Data[2111], out var parsedGasDens) ? parsedGasDens : 0;
                        double liqDens = double.TryParse(shp.Data[2112], out var parsedLiqDens) ? parsedLiqDens : 0;
                        double drumTop = double.TryParse(shp.Data[2000], out var parsedDrumTop) ? parsedDrumTop : 0; // Drum height (original)
                        double drumBot = double.TryParse(shp.Data[2001], out var parsedDrumBot) ? parsedDrumBot : 0; // Drum bottom (original)
                        double pipiHv;
                        // The flange index is 2510 + slot, so slot 3 reads Data[2513], the same
                        // index GetNozzlePressure uses for its first nozzle.
                        double? connElev = GetNozzleFlangeElevation(shp, 2510 + pipiSlot);
                        // Hv is the bottom elevation minus the flange elevation, so (H + Hv) is
                        // the liquid height above the nozzle. With no stored flange position the
                        // method falls back to −V, the entered nozzle height.
                        if (connElev.HasValue)
                            pipiHv = drumBot - connElev.Value; 
                        else
                            pipiHv = -pipV; 
                        double pipVP;
                        // When the nozzle is at or below the liquid level, both a gas column (top
                        // to level) and a liquid column are subtracted; above it, only gas. For
                        // example, Pin 5, B 0.2, gas 2, liquid 800, top 6, H 2, V 1 and no flange
                        // give 5 − 0.2 − 0.0008 − 0.08 = 4.7192.
                        if (pipV <= pipH)
                            pipVP = pipiPin - pipB - gasDens * (drumTop - pipH) / 10000 - liqDens * (pipH + pipiHv) / 10000;
                        else
                            pipVP = pipiPin - pipB - gasDens * (drumTop + pipiHv) / 10000;
                        shp.Data[2109] = pipVP.ToString();
                    }
                }                          

                // Runs after the inlet branch. If both connections are set, this result overwrites
                // the inlet one.
                if (!string.IsNullOrWhiteSpace(shp.Data[1102]) && shp.Data[1102] != "<empty>")
                {
                    // ⭐ Cone-connected offpage: Use the common core function to always resolve the actual physical pipes that are finally connected.
                    DrawingItem pipo = OffPageConnectionCore.ResolvePhysicalPipeFromConnection(allItems, shp.Data[1102]);
                    int pipoSlot = OffPageConnectionCore.FindConnectedSlotForPhysicalPipe(shp, allItems, pipo);
                    if (pipo?.Data == null || pipo.Data.Count <= 113 || pipoSlot < 3 || !double.TryParse(pipo.Data[113], out _)) { shp.Data[2109] = "<empty>"; return; }
                    else
                    {
                        // ⭐ Take the height/Pin based on the actual connected slot ([2011+i]/[2031+i]) rather than the from/to tags (Szero/Tzero/Sstream/Tstream) of the pipe itself.
                        double pipoPin = double.TryParse(pipo.Data[113], out var parsedPipoPin) ? parsedPipoPin : 0; //Column AD Pin (Base → Szero)
                        double pipV = double.TryParse(shp.Data[pipoSlot + 2010], out var parsedPipoV) ? parsedPipoV : 0; //Vessel height[2011 + i]
                        double pipB = double.TryParse(shp.Data[pipoSlot + 2110], out var parsedPipoB) ? parsedPipoB : 0; // Level pressure[2111 + i]
                        double pipH = double.TryParse(shp.Data[pipoSlot + 2030], out var parsedPipoH) ? parsedPipoH : 0; // Liquid level[2031 + i]
                        double gasDens = double.TryParse(shp.Data[2111], out var parsedGasDensO) ? parsedGasDensO : 0;
                        double liqDens = double.TryParse(shp.Data[2112], out var parsedLiqDensO) ? parsedLiqDensO : 0;
                        double drumTop = double.TryParse(shp.Data[2000], out var parsedDrumTopO) ? parsedDrumTopO : 0; // original
                        double drumBot = double.TryParse(shp.Data[2001], out var parsedDrumBotO) ? parsedDrumBotO : 0; // original
                        double pipoHv;
                        double? connElev = GetNozzleFlangeElevation(shp, 2510 + pipoSlot);
                        if (connElev.HasValue)
                            pipoHv = drumBot - connElev.Value; 
                        else
                            pipoHv = -pipV; 
                        double pipVP;
                        if (pipV <= pipH)
                            pipVP = pipoPin + pipB - gasDens * (drumTop - pipH) / 10000 - liqDens * (pipH + pipoHv) / 10000;
                        else
                            pipVP = pipoPin + pipB - gasDens * (drumTop + pipoHv) / 10000;
                        shp.Data[2109] = pipVP.ToString();
                    }
                }                
            }
        }

        /// <summary>
        /// Works the drum pressure back out to each nozzle and stores the result in Data[2133+i].
        /// The heads are added here, where GetOperatingPressure subtracted them; inlet slots add
        /// their pressure drop and outlet slots subtract it. Slots with neither prefix get 0.
        /// </summary>
        private static void GetNozzlePressure(DrawingItem shp)
        {
            double gasDens = double.TryParse(shp.Data[2111], out var parsedGas) ? parsedGas : 0;
            double liqDens = double.TryParse(shp.Data[2112], out var parsedLiq) ? parsedLiq : 0;
            
            double drumV = double.TryParse(shp.Data[2000], out var parsedDrumVP) ? parsedDrumVP : 0;
            double drumP = double.TryParse(shp.Data[2109], out var parsedDrumP) ? parsedDrumP : 0;
            double drumBot = double.TryParse(shp.Data[2001], out var parsedDrumBotZP) ? parsedDrumBotZP : 0;

            for (int i = 0; i < 20; i++)
            {
                double nozV = double.TryParse(shp.Data[2013 + i], out var parsedNozV) ? parsedNozV : 0;
                double nozP = double.TryParse(shp.Data[2113 + i], out var parsedNozP) ? parsedNozP : 0;
                double nozH = double.TryParse(shp.Data[2033 + i], out var parsedNozH) ? parsedNozH : 0;

                double? nozFlangeY = GetNozzleFlangeElevation(shp, 2513 + i);
                double nozHv;
                // As in GetOperatingPressure, a stored flange elevation takes priority; the
                // entered height Data[2013+i] is the fallback.
                if (nozFlangeY.HasValue)
                    nozHv = drumBot - nozFlangeY.Value;
                else
                    nozHv = -nozV;

                double nozP_val;
                // This prefix test is case-sensitive, unlike the one in GetDensity.
                if (shp.Data[3 + i]?.StartsWith("i") == true)
                {
                    if (nozV <= nozH)
                        nozP_val = drumP + nozP + gasDens * (drumV - nozH) / 10000 + liqDens * (nozH + nozHv) / 10000;
                    else
                        nozP_val = drumP + nozP + gasDens * (drumV + nozHv) / 10000;
                }
                else if (shp.Data[3 + i]?.StartsWith("o") == true)
                {
                    if (nozV <= nozH)
                        nozP_val = drumP - nozP + gasDens * (drumV - nozH) / 10000 + liqDens * (nozH + nozHv) / 10000;
                    else
                        nozP_val = drumP - nozP + gasDens * (drumV + nozHv) / 10000;
                }
                else
                {
                    nozP_val = 0;
                }
                shp.Data[2133 + i] = nozP_val.ToString();
            }
        }

        /// <summary>
        /// Reads a stored flange position and returns its Y value. It returns null when the index
        /// is out of range, when the text cannot be parsed, or when Y is NaN or infinite, which
        /// makes callers fall back to the entered height.
        /// </summary>
        private static double? GetNozzleFlangeElevation(DrawingItem shp, int dataIndex)
        {
            if (shp?.Data == null || shp.Data.Count <= dataIndex)
                return null;

            var flangePosition = Connector3DRenderer.ParseFlangePosition(shp.Data[dataIndex]);
            return flangePosition.HasValue &&
                   !float.IsNaN(flangePosition.Value.Y) &&
                   !float.IsInfinity(flangePosition.Value.Y)
                ? (double?)flangePosition.Value.Y
                : null;
        }

        /// <summary>
        /// Reloads the whole window from the item. The condition and nozzle grids are either
        /// rebuilt, or only have their read-only state reapplied when the matching Skip flag is
        /// set; level rows are updated in place, the results grids are rebuilt and the shape is
        /// re-rendered.
        /// </summary>
        public void vdruRefreshFromData(DrawingItem item)
        {
            if (item == null || item.Data == null) return;
            currentItem = item;
            (Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2]);



            // Update all data (contains service, notes, memos, etc.)
            RefreshViewModelFromData(item);

            if (SkipConditionRefresh)
            {
               
                ApplyConditionHeightRO();
            }
            else
            {
                // The maps are cleared together with the rows because the Refresh*Rows methods
                // only add. Entries left over from a slot that no longer exists would otherwise
                // still route cell edits.
                inletConditionMap.Clear();
                outletConditionMap.Clear();
                InletConditionRows.Clear();
                OutletConditionRows.Clear();
                RefreshConditionRows();
            }

            if (SkipNozzleRefresh)
            {
                ApplyNozzleHeightRO();
            }
            else
            {
                inletNozzleMap.Clear();
                outletNozzleMap.Clear();
                InletNozzleRows.Clear();
                OutletNozzleRows.Clear();
                RefreshNozzleRows();
            }

            // LevelGrid Refresh: Update value and unit for existing rows (do not recreate rows)
            for (int i = 0; i < LevelRows.Count && i < 9; i++)
            {
                LevelRows[i].Value = SafeGet(1003 + i, "-");
                LevelRows[i].Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017];
            }

            GridResultsR1Initial();
            GridResultsR1AddRows();

            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prli, currentItem, AllItems, "prli");
            ShapeWinGridResult.BindConnectedStreamResultsGrid(StreamResultsGridR2Prnn, currentItem, AllItems, "prnn");

            // Refresh open child windows using the same data.
            foreach (Window w in Application.Current.Windows)
                if (w is vdruWindow child && child.Tag is DrawingItem)
                    child.TextBoxLockState();

            // Every open vdruWindow has its lock state refreshed above, not only this one.
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
            AppSettings.LoadErrorMessages();
            ShowVdruErrorUI(currentItem);
            ShowVdruRenderingErrorUI(currentItem);

            // Replaces only this shape's 3D elements and labels.
            RerenderSigleShape3D(currentItem);
        }

        /// <summary>
        /// Adds rows only; the caller clears InletConditionRows and the maps first
        /// (vdruRefreshFromData does), while the outlet collection is also cleared inside. Each
        /// matching slot becomes one row, and five map entries record which Data index each column
        /// edits.
        /// </summary>
        private void RefreshConditionRows()
        {
            // Inlet
            int rowIdx = 0;
            for (int i = 3; i <= 22; i++)
            {
                // An empty slot gets "-" written by SafeGet. "-" matches neither prefix, so the
                // slot is skipped.
                string val = SafeGet(i, "-");
                if (!string.IsNullOrEmpty(val) && val.StartsWith("i"))
                {
                    InletConditionRows.Add(new InletConditionRow
                    {
                        Value = val,
                        ComboValue1 = SafeGet(i+1940),
                        Value1 = SafeGet(i + 1010),
                        Value2 = SafeGet(i + 1110),
                        ComboValue2 = SafeGet(i + 1030)
                    });
                    // For example, if slots 3 and 7 are inlets, row 1 is slot 7, so its height
                    // cell (1, 2) maps to Data[1017] and its allocation (1, 1) to Data[1947].
                    inletConditionMap[(rowIdx, 0)] = i;
                    inletConditionMap[(rowIdx, 1)] = i + 1940;
                    inletConditionMap[(rowIdx, 2)] = i + 1010;
                    inletConditionMap[(rowIdx, 3)] = i + 1110;
                    inletConditionMap[(rowIdx, 4)] = i + 1030;
                    rowIdx++;
                }
            }
            // Outlet
            OutletConditionRows.Clear();
            // Outlet rows are numbered from 0 separately, so an outlet row index means nothing in
            // the inlet map.
            int orowIdx = 0;
            for (int i = 3; i <= 22; i++)
            {
                string val = SafeGet(i, "-");
                if (!string.IsNullOrEmpty(val) && val.StartsWith("o"))
                {
                    OutletConditionRows.Add(new OutletConditionRow
                    {
                        Value = val,
                        ComboValue1 = SafeGet(i+1940),
                        Value1 = SafeGet(i + 1010),
                        Value2 = SafeGet(i + 1110),
                        ComboValue2 = SafeGet(i + 1030)
                    });
                    outletConditionMap[(orowIdx, 0)] = i;
                    outletConditionMap[(orowIdx, 1)] = i + 1940;
                    outletConditionMap[(orowIdx, 2)] = i + 1010;
                    outletConditionMap[(orowIdx, 3)] = i + 1110;
                    outletConditionMap[(orowIdx, 4)] = i + 1030;
                    orowIdx++;
                }
            }
            // Headers are set again on every refresh so that the unit labels follow the current
            // UserSetItem units.
            VdruInletConditionGrid.SetColumnHeader(0, "Stream Name");
            VdruInletConditionGrid.SetColumnHeader(1, "Allocation");
            VdruInletConditionGrid.SetColumnHeader(2, $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                "Nozzle centerline elevation from drum bottom tangent.");
            VdruInletConditionGrid.SetColumnHeader(3, $"Pressure\nDrop\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1002]}]");
            VdruInletConditionGrid.SetColumnHeader(4, "Base Liquid \nLevel");
            VdruOutletConditionGrid.SetColumnHeader(0, "Stream Name");
            VdruOutletConditionGrid.SetColumnHeader(1, "Allocation");
            VdruOutletConditionGrid.SetColumnHeader(2, $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                "Nozzle centerline elevation from drum bottom tangent.");
            VdruOutletConditionGrid.SetColumnHeader(3, $"Pressure\nDrop\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1002]}]");
            VdruOutletConditionGrid.SetColumnHeader(4, "Base Liquid \nLevel");
            // SetRows comes after the collections are filled, and the read-only pass comes after
            // SetRows so that the rows it addresses exist in the grid.
            VdruInletConditionGrid.SetRows(InletConditionRows);
            VdruOutletConditionGrid.SetRows(OutletConditionRows);
            ApplyConditionHeightRO();
        }

        /// <summary>
        /// Nozzle counterpart of RefreshConditionRows, with six mapped columns. Neither collection
        /// is cleared here, so callers clear rows and maps first, as vdruRefreshFromData does.
        /// </summary>
        private void RefreshNozzleRows()
        {
            // Inlet
            int rowIdx = 0;
            for (int i = 3; i <= 22; i++)
            {
                string val = SafeGet(i);
                if (!string.IsNullOrEmpty(val) && val.StartsWith("i"))
                {
                    InletNozzleRows.Add(new InletNozzleRow
                    {
                        Value = val,
                        ComboValue1 = SafeGet(i + 1940),
                        Value1 = SafeGet(i + 900),
                        Value2 = SafeGet(i + 1010),
                        Value3 = SafeGet(i + 820),
                        Value4 = SafeGet(i + 840)
                    });
                    // The height column (slot + 1010) is the same Data index as the condition
                    // grid's height column, so an edit in either grid changes the other grid's
                    // source value.
                    inletNozzleMap[(rowIdx, 0)] = i;
                    inletNozzleMap[(rowIdx, 1)] = i + 1940;
                    inletNozzleMap[(rowIdx, 2)] = i + 900;
                    inletNozzleMap[(rowIdx, 3)] = i + 1010;
                    inletNozzleMap[(rowIdx, 4)] = i + 820;
                    inletNozzleMap[(rowIdx, 5)] = i + 840;
                    rowIdx++;
                }
            }
            // Outlet
            int orowIdx = 0;
            for (int i = 3; i <= 22; i++)
            {
                string val = SafeGet(i);
                if (!string.IsNullOrEmpty(val) && val.StartsWith("o"))
                {
                    OutletNozzleRows.Add(new OutletNozzleRow
                    {
                        Value = val,
                        ComboValue1 = SafeGet(i + 1940),
                        Value1 = SafeGet(i + 900),
                        Value2 = SafeGet(i + 1010),
                        Value3 = SafeGet(i + 820),
                        Value4 = SafeGet(i + 840)
                    });
                    outletNozzleMap[(orowIdx, 0)] = i;
                    outletNozzleMap[(orowIdx, 1)] = i + 1940;
                    outletNozzleMap[(orowIdx, 2)] = i + 900;
                    outletNozzleMap[(orowIdx, 3)] = i + 1010;
                    outletNozzleMap[(orowIdx, 4)] = i + 820;
                    outletNozzleMap[(orowIdx, 5)] = i + 840;
                    orowIdx++;
                }
            }
            var heightUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1017];
            VdruInletNozzleGrid.SetColumnHeader(0, "Stream Name");
            VdruInletNozzleGrid.SetColumnHeader(1, "Allocation");
            VdruInletNozzleGrid.SetColumnHeader(2, "Angle\n[º]");
            VdruInletNozzleGrid.SetColumnHeader(3, $"Nozzle\nHeight\n[{heightUnit}]",
            "Nozzle centerline elevation from drum bottom tangent.");
            VdruInletNozzleGrid.SetColumnHeader(4, $"Nozzle\nRadial\n[{heightUnit}]");
            VdruInletNozzleGrid.SetColumnHeader(5, $"Nozzle\nLength\n[{heightUnit}]");
            VdruOutletNozzleGrid.SetColumnHeader(0, "Stream Name");
            VdruOutletNozzleGrid.SetColumnHeader(1, "Allocation");
            VdruOutletNozzleGrid.SetColumnHeader(2, "Angle\n[º]");
            VdruOutletNozzleGrid.SetColumnHeader(3, $"Nozzle\nHeight\n[{heightUnit}]",
            "Nozzle centerline elevation from drum bottom tangent.");
            VdruOutletNozzleGrid.SetColumnHeader(4, $"Nozzle\nRadial\n[{heightUnit}]");
            VdruOutletNozzleGrid.SetColumnHeader(5, $"Nozzle\nLength\n[{heightUnit}]");
            VdruInletNozzleGrid.SetRows(InletNozzleRows);
            VdruOutletNozzleGrid.SetRows(OutletNozzleRows);
            ApplyNozzleHeightRO();
        }

        /// <summary>
        /// Copies the stored values and the current unit labels into the view model. The SafeGet
        /// calls also write "-" into blank slots.
        /// </summary>
        private void RefreshViewModelFromData(DrawingItem item)
        {
            if (viewModel == null) viewModel = new PressDropViewModel();

            currentItem = item;

            // Shape name
            NameBox.Text = item.Data[2];

            viewModel.Service = SafeGet(201);
            viewModel.Note = SafeGet(202);
            viewModel.Memo = SafeGet(203);
            // Read directly rather than through SafeGet, so no default is written for the head
            // type.
            viewModel.DrumHeadType = currentItem.Data[994];
            viewModel.PlotX = SafeGet(997);
            viewModel.PlotY = SafeGet(998);
            viewModel.OperatingPressure = SafeGet(1108);
            viewModel.PressureUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1003];
            viewModel.DrumDiameter = SafeGet(999);
            viewModel.DrumLength = SafeGet(1000);
            viewModel.Elevation = SafeGet(1001);
            viewModel.Rotation = SafeGet(996);
            viewModel.RotationUnit = "º";

            // Unit settings
            viewModel.SizeUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1018];
            viewModel.ElevationUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];
            viewModel.PlotUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];
            viewModel.PressDropUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1002];
            viewModel.HeightUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1017];
        }

        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Helpers.TextBoxHelper.HandleMouseDown(sender, e);
        }
        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Helpers.TextBoxHelper.HandleSelectAll(sender);
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox tb)
                    tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
        /// <summary>
        /// Saves the pressure field only when its trimmed text differs from the stored value. Only
        /// OperatingPressureBox has a stored value to compare; for any other name the comparison is
        /// against "", so non-empty text always saves.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string newValue = tb.Text?.Trim() ?? "";
                string? current = "";
                switch (tb.Name)
                {

                    case "OperatingPressureBox":
                        current = currentItem.Data[1108];
                        break;

                }
                if (newValue == (current ?? "")) return;       // ← Check content here
            }

            SavePressuresData();
        }
        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox tb)
                    tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
        /// <summary>
        /// Geometry and location fields. The text box name selects the stored value to compare, and
        /// an unchanged value skips the recalculation and re-render in SaveOtherData.
        /// </summary>
        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string newValue = tb.Text?.Trim() ?? "";
                string current = "";
                switch (tb.Name)
                {
                    case "DrumDiameter":
                        current = currentItem.Data[999];
                        break;
                    case "DrumLength":
                        current = currentItem.Data[1000];
                        break;
                    case "RotationBox":
                        current = currentItem.Data[996];
                        break;
                    case "ElevationBox":
                        current = currentItem.Data[1001];
                        break;
                    case "PlotXBox":
                        current = currentItem.Data[997];
                        break;
                    case "PlotYBox":
                        current = currentItem.Data[998];
                        break;

                }
                if (newValue == (current ?? "")) return;       // ← Check content here
            }

            SaveOtherData();
        }
        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox tb)
                    tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
        /// <summary>
        /// Descriptive text fields. If the trimmed text matches Data[201..203], nothing is saved.
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string newValue = tb.Text?.Trim() ?? "";
                string current = "";
                switch (tb.Name)
                {
                    case "ServiceBox":
                        current = currentItem.Data[201];
                        break;
                    case "NoteBox":
                        current = currentItem.Data[202];
                        break;
                    case "MemoBox":
                        current = currentItem.Data[203];
                        break;
                    

                }
                if (newValue == (current ?? "")) return;       // ← Check content here
            }

            SaveMinorData();
        }

        // Field validation
        static bool IsEmpty(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";
        /// <summary>
        /// Blank text and the "&lt;empty&gt;" marker are accepted as well as any text that
        /// double.TryParse reads.
        /// </summary>
        static bool IsNumericOrEmpty(string value)
        {
            if (IsEmpty(value)) return true;
            return double.TryParse(value, out _);
        }

        /// <summary>
        /// Validates and stores the operating pressure, then recomputes the entry flag and the base
        /// values, updates the connector calculation direction, refreshes the workbooks and finally
        /// reloads this window so that every grid shows the new values.
        /// </summary>
        private void SavePressuresData()
        {
            void Warn(string m) => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);

            // Validation goes through the shared helper, which is given SafeGet for index lookups
            // and Warn for messages. Its return value is what gets stored.
            string V(string value, int idx, string label)
            {
                return Helpers.TextBoxHelper.ValidationHelper.NumericOrEmpty(
                    value, idx, label, idx => SafeGet(idx), Warn);
            }

            (Application.Current.MainWindow as MainWindow)?.LogAutoCaller(currentItem);

            viewModel.OperatingPressure = V(viewModel.OperatingPressure, 1108, "OperatingPressure");
            currentItem.Data[1108] = viewModel.OperatingPressure;
            // The flag in Data[1107] is updated from the newly stored text before the calculations
            // run.
            SavePressuresStatus(currentItem);
            vdruCalculations1(currentItem);   

            LineCalculation linecalculation = new LineCalculation();
            linecalculation.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
            vdruRefreshFromData(currentItem);
            WinHelper.MarkDirty($"SavePressuresData ({currentItem.Data[2]})");

        }
        /// <summary>
        /// Sets Data[1107] to "OPER_ENTERED" when an operating pressure is present and
        /// "&lt;empty&gt;" when it is blank or "&lt;empty&gt;".
        /// </summary>
        public void SavePressuresStatus(DrawingItem currentItem)
        {
            //vessel
            bool operatingEmpty = IsEmpty(currentItem.Data[1108]);

            currentItem.Data[1107] = operatingEmpty ? "<empty>" : "OPER_ENTERED";
        }
        /// <summary>
        /// Validates and stores the geometry and location fields, then recalculates, re-renders,
        /// recalculates again and rechecks errors, as DropDownClosed_TypeBoxCombo does, because
        /// fixed nozzle heights depend on the rendered flanges.
        /// </summary>
        private void SaveOtherData()
        {
            void Warn(string m) => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);

            string V1 (string value, int idx, string label)
            {
                return Helpers.TextBoxHelper.ValidationHelper.NumericOrEmpty(
                    value, idx, label, idx => SafeGet(idx), Warn);
            }
           
            string V2 (string value, int idx, string label)
            {
                return Helpers.TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty(
                    value, idx, label, idx => SafeGet(idx), Warn);
            }
            
            string V3 (string v, int idx, string label, 
                double min, double max)
            {
                return Helpers.TextBoxHelper.ValidationHelper.NumericBetween(
                    v, idx, label, idx => SafeGet(idx), min, max, Warn);
            }
            
            MainWindow mw = Application.Current.MainWindow as MainWindow;
            mw?.LogAutoCaller(currentItem);
        
            // Upper bounds for the plot X and plot Y checks below, read from the project settings
            // at indices 501 and 502.
            double A501 = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double A502 = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);
                       

            // Each validated result goes back into the view model, so the text box shows exactly
            // the string that is then copied into Data.
            viewModel.Elevation = V1(viewModel.Elevation, 1001, "Elevation");
            viewModel.PlotX = V3(viewModel.PlotX, 997, "Location", 0, A501);
            viewModel.PlotY = V3(viewModel.PlotY, 998, "Location", 0, A502);
            viewModel.DrumDiameter = V2(viewModel.DrumDiameter, 999, "Diameter");
            viewModel.DrumLength = V2(viewModel.DrumLength, 1000, "Length");
            viewModel.Rotation = V1(viewModel.Rotation, 996, "Rotation");

            currentItem.Data[997] = viewModel.PlotX;
            currentItem.Data[998] = viewModel.PlotY;
            currentItem.Data[999] = viewModel.DrumDiameter;
            currentItem.Data[1000] = viewModel.DrumLength;
            currentItem.Data[996] = viewModel.Rotation;
            currentItem.Data[1001] = viewModel.Elevation;

            LineCalculation linecalculation = new LineCalculation();

            vdruCalculations1(currentItem);

            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);

            vdruCalculations1(currentItem);
            linecalculation.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[2]);
            mw.RefreshDataGrid(currentItem.Data[2], true, true);
            WinHelper.MarkDirty($"SaveOtherData ({currentItem.Data[2]})");

        }
        //Field input and datagrid response
        private void SaveMinorData()
        {            
            // Stores the service, note and memo text with no recalculation or re-render, then
            // refreshes the views that list item fields.
            MainWindow mw = Application.Current.MainWindow as MainWindow;
            mw?.LogAutoCaller(currentItem);
           
            double A501 = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double A502 = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);
           
            currentItem.Data[201] = viewModel.Service;
            currentItem.Data[202] = viewModel.Note;
            currentItem.Data[203] = viewModel.Memo;
           
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            mw.RefreshDataGrid(currentItem.Data[2], true, true);
            WinHelper.MarkDirty($"SaveMinorData ({currentItem.Data[2]})");

        }

        /// <summary>
        /// Locks or unlocks the operating-pressure box based on Data[1097]. Only "&lt;empty&gt;"
        /// and "LOCK_OPER" change anything, and any other value leaves the box as it is.
        /// </summary>
        private void TextBoxLockState()
        {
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

            string lock1 = currentItem.Data[1097];
                      
            if (lock1 == "<empty>") Unlock(OperatingPressureBox);
            if (lock1 == "LOCK_OPER") Lock(OperatingPressureBox);

        }
        
        /// <summary>
        /// Rebuilds the comma-separated status list in Data[1091] from connection and input checks,
        /// then applies the first code's state.
        /// </summary>
        public static void CheckVdruErrors(DrawingItem item)
        {
            if (item == null) return;

            // Initialize error status code
            while (item.Data.Count <= 1091)
                item.Data.Add("");
            // Cleared first so that codes from an earlier check do not stay in the list.
            item.Data[1091] = "";

            // Codes accumulate in order, and ApplyVdruState and the error panel give priority to
            // the first one. For example, slots holding only "iA" and "iB" are all inlets, so
            // vdruN101 is added first.
            List<string> errors = new List<string>();

            string GetTrimmed(int index) => index >= item.Data.Count ? "" : item.Data[index]?.Trim() ?? "";

            // Flow direction of each connected slot (inlet 'i' / outlet 'o')
            List<char> directions = Enumerable.Range(3, 20)
                .Select(GetTrimmed)
                .Where(s => !IsEmpty(s))
                .Select(s => s.Trim())
                .Select(s => s.Length == 0 ? '\0' : char.ToLowerInvariant(s[0]))
                .Where(c => c == 'i' || c == 'o')
                .ToList();

            // Both an inlet and an outlet are required
            if (directions.Count == 0 || directions.All(c => c == 'i') || directions.All(c => c == 'o'))
                errors.Add("vdruN101");

            // Any code stored in Data[1090] is prefixed with "vdru" to form its message key.
            if (!IsEmpty(item.Data[1090]))
                errors.Add("vdru" + item.Data[1090]);

            bool blank1098 = IsEmpty(GetTrimmed(1098));
            bool blank1099 = IsEmpty(GetTrimmed(1099));
            // A blank Data[1098] or a blank Data[1099] alone is enough to add vdruE101.
            if (blank1098 | blank1099)
                errors.Add("vdruE101");

            // Final conclusion: no errors found
            if (errors.Count == 0)
            {
                // vdruR101 is added only when no other check found anything, so it never appears
                // next to a real error code.
                errors.Add("vdruR101");
            }

            // Linked items are also joined with a comma.
            item.Data[1091] = string.Join(",", errors);

            // apply appearance
            ApplyVdruState(item);
        }
        /// <summary>
        /// Fills the status panel from the codes in Data[1091]. Every known code adds a bullet
        /// line, and only the first code decides the colors and status text.
        /// </summary>
        public void ShowVdruErrorUI(DrawingItem item)
        {
            if (currentItem != item) return; // Apply only to the item shown in this window

            string[] codes = item.Data[1091].Split(
                new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries);

            if (codes.Length > 0)
            {
                var descriptions = new List<string>();
                string status = null;
                Brush brushInside = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                Brush statusFore = Brushes.Black;

                foreach (string code in codes)
                {
                    if (AppSettings.ErrorMessages.TryGetValue(code, out string rawMsg))
                    {
                        // Messages are comma-separated. Index 0 is the description, 1 the
                        // background, 2 the foreground, 4 the status text; index 3 is read by
                        // ApplyVdruState.
                        var parts = rawMsg.Split(',');

                        if (parts.Length >= 3)
                        {
                            descriptions.Add($"• {parts[0].Trim()}");

                            // If the first code is not in the dictionary, no later code sets the
                            // colors, so the status stays null on the default red background.
                            if (code == codes[0]) // Prioritize detailed status messages from the first error
                            {
                                try
                                {
                                    // Color text the converter cannot parse is caught, and the
                                    // panel keeps the default brushes.
                                    brushInside = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                    statusFore = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                    status = parts.Length >= 5 ? parts[4].Trim() : status;
                                }
                                catch { }
                            }
                        }
                    }
                }

                // Apply UI
                ErrorDescriptionBox.Text = string.Join("\n", descriptions);
                StatusTextBlock.Text = status;
                StatusTextBlock.Background = brushInside;
                StatusTextBlock.Foreground = statusFore;
            }
            else
            {
                // With no codes at all the panel shows a neutral green state.
                StatusTextBlock.Text = "Unknown Status";
                StatusTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                StatusTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescriptionBox.Text = "";
            }
            ApplyVdruState(item);
        }
        /// <summary>
        /// Same panel logic for 3D rendering codes. The list is read from Data[439] or Data[533]
        /// depending on the prefix of Data[0], and items with neither prefix leave the panel
        /// untouched.
        /// </summary>
        public void ShowVdruRenderingErrorUI(DrawingItem item)
        {                      
            string tkhd = item?.Data?[0] ?? "";
            string rawErrors = "";

            // VESSEL = slot 0 SHP, COLUMN = slot 0 CON.
            if (tkhd.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
                rawErrors = item.Data.Count > 439 ? item.Data[439] ?? "" : "";
            else if (tkhd.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
                rawErrors = item.Data.Count > 533 ? item.Data[533] ?? "" : "";
            else
                return;

            // A blank list or the "<empty>" marker gives no codes, so the panel shows the green
            // "Unknown Status" state.
            string[] codes = string.IsNullOrWhiteSpace(rawErrors) || rawErrors == "<empty>"
                ? Array.Empty<string>()
                : rawErrors.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (codes.Length > 0)
            {
                var descriptions = new List<string>();
                string status = null;
                Brush brushInside = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                Brush statusFore = Brushes.Black;

                foreach (string code in codes)
                {
                    if (AppSettings.ErrorMessages3D.TryGetValue(code, out string rawMsg))
                    {
                        var parts = rawMsg.Split(',');

                        if (parts.Length >= 3)
                        {
                            string description = $"• {parts[0].Trim()}";

                            // ⭐ SHP's W101 collision: append the colliding item tags.
                            if (tkhd.StartsWith("SHP", StringComparison.OrdinalIgnoreCase)
                                && code.EndsWith("W101", StringComparison.OrdinalIgnoreCase))
                            {
                                // For a shape's W101 code, the colliding item tags are appended to
                                // that bullet.
                                var crashList = GetShapeAabbCrashItemTags(item);
                                if (crashList.Count > 0)
                                    description += $"\n  → Collision item : {string.Join(", ", crashList)}";
                            }

                            descriptions.Add(description);

                            if (code == codes[0]) // priority status
                            {
                                try
                                {
                                    brushInside = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                    statusFore = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                    status = parts.Length >= 5 ? parts[4].Trim() : status;
                                }
                                catch { }
                            }
                        }
                    }
                }

                ErrorDescription3DBox.Text = string.Join("\n", descriptions);
                Status3DTextBlock.Text = status;
                Status3DTextBlock.Background = brushInside;
                Status3DTextBlock.Foreground = statusFore;
            }
            else
            {
                Status3DTextBlock.Text = "Unknown Status";
                Status3DTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                Status3DTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescription3DBox.Text = "";
            }
        }

        // ⭐ Collision item tags of the shape, distinct and sorted
        private static List<string> GetShapeAabbCrashItemTags(DrawingItem item)
        {
            // Returns distinct, sorted, non-blank tags from Data[441], or an empty list when the
            // index is missing, blank or "<empty>".
            if (item?.Data == null || item.Data.Count <= 441) return new List<string>();      
            // The collision item set is stored in Data[441]
            string raw = item.Data[441] ?? "";
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>") return new List<string>();
            try
            {
                // The stored text is read as a JSON string array first; if deserialization throws,
                // it is read as a comma-separated list instead. For example, "P2, P1,p2" becomes
                // ["P1", "P2"], because duplicates differing only in case collapse.
                var list = JsonSerializer.Deserialize<List<string>>(raw);
                return list?.Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList() ?? new List<string>();
            }
            catch
            {
                return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList();
            }
        }

        /// <summary>
        /// Looks up the message of the first code and stores its fourth field in Data[122], then
        /// asks the main window to redraw the shape by name. A message with fewer than four fields
        /// leaves Data[122] unchanged.
        /// </summary>
        public static void ApplyVdruState(DrawingItem item)
        {
            if (item == null) return;

            string[] codes = item.Data[1091].Split(
                new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries);

            if (codes.Length == 0)
                return;

            // The first code takes priority

            if (AppSettings.ErrorMessages.TryGetValue(codes[0], out string rawMsg))
            {
                var parts = rawMsg.Split(',');
                if (parts.Length >= 4)
                    item.Data[122] = parts[3].Trim();
            }
            (Application.Current.MainWindow as MainWindow)?.DrawShapeByName(item.Data[2]);
        }

        /// <summary>
        /// Hooks edit validation and commit handling, then gives the grid three columns, of which
        /// only Value is editable.
        /// </summary>
        private void InitializeLevelGrid()
        {
            VdruLevelGrid.CellEditCommitting += LevelGrid_CellEditCommitting;
            VdruLevelGrid.CellEditCommitted += LevelGrid_CellEditCommitted;
            VdruLevelGrid.BulkEditCompleted += LevelGrid_BulkEditCompleted;
            VdruLevelGrid.SetData(LevelRows, new[]
            {
                new ShapeWinGridColumn
                {
                    Header = "Level Name", PropertyName = "Level",
                    Width = 160, IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                new ShapeWinGridColumn
                {
                    Header = "Unit", PropertyName = "Unit",
                    Width = 80, IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                new ShapeWinGridColumn
                {
                    Header = "Level" , PropertyName = "Value",
                    Width = 80, IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    Background = Application.Current.TryFindResource("WinContentBackgroundBrush") as Brush
                                          ?? Brushes.White // fallback
                }
            });
        }
        
        /// <summary>
        /// Cancels non-numeric input on numeric columns. Blank text and "&lt;empty&gt;" are allowed
        /// through.
        /// </summary>
        private void LevelGrid_CellEditCommitting(object sender, ShapeWinGridCellEditEventArgs e)
        {
            if (e.Column.IsNumeric && !string.IsNullOrWhiteSpace(e.NewValue)
                && e.NewValue != "<empty>" && !double.TryParse(e.NewValue, out _))
            {
                e.Cancel = true;
                MessageBox.Show(
                    $"The input value '{e.NewValue}' is not a number. Restoring the previous value.",
                    "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Writes the cell into the Data index from levelMap. Bulk edits write each cell and leave
        /// the recalculation to LevelGrid_BulkEditCompleted, so it runs once per paste.
        /// </summary>
        private void LevelGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            if (levelMap.TryGetValue((e.RowIndex, e.ColumnIndex), out int modelIndex))
                currentItem.Data[modelIndex] = e.NewValue;

            if (!e.IsBulkEdit)
                CompleteLevelGridEdit();
        }

        private void LevelGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            if (e.Cells.Count > 0)
                CompleteLevelGridEdit();
        }

        /// <summary>
        /// Recomputes base values, rechecks errors, updates the run button and re-renders after a
        /// level change. No Skip flag is set, so a refresh in this window rebuilds its condition
        /// and nozzle grids.
        /// </summary>
        private void CompleteLevelGridEdit()
        {
            LineCalculation linecalculation = new LineCalculation();
            vdruCalculations1(currentItem);
            linecalculation.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
            WinHelper.MarkDirty($"VdruLevelGrid edit ({currentItem.Data[2]})");
        }

        static bool IsEmptyNumericOrSpecial(string value)
        {
            return string.IsNullOrWhiteSpace(value) || value == "<empty>";
        }
        /// <summary>
        /// Both condition grids share the same handlers, and CreateConditionColumns is called once
        /// for each grid so each gets its own column objects.
        /// </summary>
        private void InitializeConditionGrids()
        {
            VdruInletConditionGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            VdruInletConditionGrid.CellEditCommitted += ConditionGrid_CellEditCommitted;
            VdruInletConditionGrid.BulkEditCompleted += ConditionGrid_BulkEditCompleted;

            VdruOutletConditionGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            VdruOutletConditionGrid.CellEditCommitted += ConditionGrid_CellEditCommitted;
            VdruOutletConditionGrid.BulkEditCompleted += ConditionGrid_BulkEditCompleted;

            VdruInletConditionGrid.SetData(InletConditionRows, CreateConditionColumns());
            VdruOutletConditionGrid.SetData(OutletConditionRows, CreateConditionColumns());
        }
       /// <summary>
       /// Picks the map by which grid sent the event and ignores other senders. The value is
       /// written to Data before any recalculation so that the calculations see it.
       /// </summary>
       private void ConditionGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            bool isInlet;
            Dictionary<(int, int), int> map;
            if (sender == VdruInletConditionGrid)
            {
                isInlet = true;
                map = inletConditionMap;
            }
            else if (sender == VdruOutletConditionGrid)
            {
                isInlet = false;
                map = outletConditionMap;
            }
            else
                return;

            if (map.TryGetValue((e.RowIndex, e.ColumnIndex), out int modelIndex))
                currentItem.Data[modelIndex] = e.NewValue;

            // Update Height Read-Only immediately when Combo value is changed
            if (e.ColumnIndex == 1)
                ApplyConditionHeightRO(isInlet, e.RowIndex, nameof(InletConditionRow.ComboValue1));
            // A single edit finishes at once. Bulk edits wait for ConditionGrid_BulkEditCompleted.
            if (!e.IsBulkEdit)
            CompleteConditionGridEdit();
        }

        private void ConditionGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            if (e.Cells.Count > 0)
                CompleteConditionGridEdit();
        }
        
        /// <summary>
        /// Column layout for both condition grids. The column order has to match the column numbers
        /// in the condition maps: 0 slot, 1 allocation, 2 height, 3 pressure drop, 4 base level.
        /// </summary>
        private ShapeWinGridColumn[] CreateConditionColumns()
        {
            return new[]
            {
                new ShapeWinGridColumn 
                { 
                    Header = "Stream Name", PropertyName = "Value",
                    Width = 160, IsReadOnly = true,
                    TextAlignment = TextAlignment.Left,
                },
                new ShapeWinGridColumn 
                { 
                    Header = "Allocation",
                    PropertyName = "ComboValue1", Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions1,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                },
                new ShapeWinGridColumn 
                { 
                    Header = $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                    PropertyName = "Value1", Width = 80, IsNumeric = true,
                        TextAlignment = TextAlignment.Right,
                        FontWeight = FontWeights.Bold,
                    ToolTip = "Nozzle centerline elevation from drum bottom tangent."
                },
                new ShapeWinGridColumn 
                { 
                    Header = $"Pressure\nDrop\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1002]}]",
                    PropertyName = "Value2" , Width = 80, IsNumeric = true,
                        TextAlignment = TextAlignment.Right,
                        FontWeight = FontWeights.Bold,
                },
                new ShapeWinGridColumn 
                { 
                    Header = "Base Liquid \nLevel",
                    PropertyName = "ComboValue2" , Width = 80,
                    EditorType = ShapeWinGridType.ComboBox, ItemsSource = LevelOptions,
                        TextAlignment = TextAlignment.Right,
                        FontWeight = FontWeights.Bold,

                }


            };
        }
        /// <summary>
        /// Recomputes after a condition edit with SkipConditionRefresh held, so any refresh of this
        /// window in the meantime keeps the condition rows. The finally block resets the flag even
        /// if a step throws.
        /// </summary>
        private void CompleteConditionGridEdit()
        {
            SkipConditionRefresh = true;
            try
            {
                LineCalculation linecalculation = new LineCalculation();

                vdruCalculations1(currentItem);

                Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
                vdruCalculations1(currentItem);

                // Both grids are refreshed because they share the allocation and height Data
                // indices.
                ApplyConditionHeightRO();
                ApplyNozzleHeightRO();
                linecalculation.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
                EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

                WinHelper.MarkDirty($"VdruConditionGrid edit ({currentItem.Data[2]})");
            }
            finally
            {
                SkipConditionRefresh = false;
            }
        }
        /// <summary>
        /// Nozzle-grid counterpart of InitializeConditionGrids, with the shared commit check and
        /// its own commit and bulk handlers.
        /// </summary>
        private void InitializeNozzleGrids()
         {
             VdruInletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
             VdruInletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
             VdruInletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;

             VdruOutletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
             VdruOutletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
             VdruOutletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;

             VdruInletNozzleGrid.SetData(InletNozzleRows, CreateNozzleColumns());
             VdruOutletNozzleGrid.SetData(OutletNozzleRows, CreateNozzleColumns());
         }

        /// <summary>
        /// Same routing as ConditionGrid_CellEditCommitted, using the nozzle maps. An Allocation
        /// change immediately recomputes that row's fixed height and read-only state.
        /// </summary>
        private void NozzleGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            bool isInlet;
            Dictionary<(int, int), int> map;
            if (sender == VdruInletNozzleGrid)
            {
                isInlet = true;
                map = inletNozzleMap;
            }
            else if (sender == VdruOutletNozzleGrid)
            {
                isInlet = false;
                map = outletNozzleMap;
            }
        else
                return;

            if (map.TryGetValue((e.RowIndex, e.ColumnIndex), out int modelIndex))
                currentItem.Data[modelIndex] = e.NewValue;

            // Update Height Read-Only immediately when Combo value is changed
            if (e.ColumnIndex == 1)
                ApplyNozzleHeightRO(isInlet, e.RowIndex, nameof(InletNozzleRow.ComboValue1));
            if (!e.IsBulkEdit)
                CompleteNozzleGridEdit();
        }

        private void NozzleGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            if (e.Cells.Count > 0)
                CompleteNozzleGridEdit();
        }

        /// <summary>
        /// Same sequence as CompleteConditionGridEdit, with SkipNozzleRefresh held instead, so any
        /// refresh of this window in the meantime keeps the nozzle rows.
        /// </summary>
        private void CompleteNozzleGridEdit()
        {
            SkipNozzleRefresh = true;
            try
            {
                LineCalculation linecalculation = new LineCalculation();

                vdruCalculations1(currentItem);                

                Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);                
                vdruCalculations1(currentItem);

                ApplyConditionHeightRO();
                ApplyNozzleHeightRO();

                linecalculation.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
                EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

                WinHelper.MarkDirty($"VdruNozzleGrid edit ({currentItem.Data[2]})");
            }
            finally
            {
                SkipNozzleRefresh = false;
            }
        }

        /// <summary>
        /// Column order has to match the nozzle maps: 0 slot, 1 allocation, 2 angle, 3 height, 4
        /// radial, 5 length.
        /// </summary>
        private ShapeWinGridColumn[] CreateNozzleColumns()
        {
            return new[]
            {
                new ShapeWinGridColumn 
                { 
                    Header = "Stream Name", PropertyName = "Value",
                    Width = 160, IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                new ShapeWinGridColumn 
                { 
                    Header = "Allocation",
                    PropertyName = "ComboValue1", Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions1,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                },
                new ShapeWinGridColumn 
                { 
                    Header = "Angle\n[º]",
                    PropertyName = "Value1", Width = 80, IsNumeric = true,
                        TextAlignment = TextAlignment.Right,
                        FontWeight = FontWeights.Bold,
                },
                new ShapeWinGridColumn 
                { 
                    Header = $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                    PropertyName = "Value2" , Width = 80, IsNumeric = true,
                        TextAlignment = TextAlignment.Right,
                        FontWeight = FontWeights.Bold,
                    ToolTip = "Nozzle centerline elevation from drum bottom tangent."
                },
                new ShapeWinGridColumn 
                { 
                    Header = $"Nozzle\nRadial\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                    PropertyName = "Value3" , Width = 80, IsNumeric = true,
                        TextAlignment = TextAlignment.Right,
                        FontWeight = FontWeights.Bold,
                },
                new ShapeWinGridColumn 
                { 
                    Header = $"Nozzle\nLength\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                    PropertyName = "Value4" , Width = 80, IsNumeric = true,
                        TextAlignment = TextAlignment.Right,
                        FontWeight = FontWeights.Bold,
                }


            };
        }
        /// <summary>
        /// Makes sure the grid catalog defaults are loaded, sets the "vdru" columns, and binds the
        /// grid to this item's Data[0].
        /// </summary>
        private void GridResultsR1Initial()
        {
            Helpers.GridCatalogDefaults.EnsureLoaded();            
            vdruresultsR1VM.SetColumns(AllItems, "vdru");
            VdruResultsGridR1.SetData(vdruresultsR1VM.Rows, new[] { this.currentItem.Data[0] });
        }
        
        /// <summary>
        /// The rows show Data[2], Data[1109], Data[1111] and Data[1112] (the name, operating
        /// pressure and the two densities in display units). Clearing first keeps repeated
        /// refreshes from duplicating rows.
        /// </summary>
        private void GridResultsR1AddRows()
        {
            vdruresultsR1VM.Rows.Clear();

            vdruresultsR1VM.AddRow("vdru", 2, AllItems);
            vdruresultsR1VM.AddRow("vdru", 1109, AllItems);
            vdruresultsR1VM.AddRow("vdru", 1111, AllItems);
            vdruresultsR1VM.AddRow("vdru", 1112, AllItems);
            

        }

        /// <summary>
        /// Shared by the condition and nozzle grids. Numeric columns reject non-numeric text, and
        /// combo columns reject a changed value missing from their ItemsSource. Blank and
        /// "&lt;empty&gt;" pass both checks.
        /// </summary>
        private void InputGrid_CellEditCommitting(object sender, ShapeWinGridCellEditEventArgs e)
        {

            if (e.Column.IsNumeric && !string.IsNullOrWhiteSpace(e.NewValue)
                                   && e.NewValue != "<empty>" && !double.TryParse(e.NewValue, out _))
            {
                e.Cancel = true;
                MessageBox.Show($"The input value '{e.NewValue}' is not a number. Restoring the previous value.",
                                "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (e.Column.EditorType == ShapeWinGridType.ComboBox
                && !string.Equals(e.NewValue, e.OldValue, StringComparison.Ordinal)
                && e.NewValue != "<empty>" && e.Column.ItemsSource != null
                && !e.Column.ItemsSource.Contains(e.NewValue))
            {
                e.Cancel = true;
                MessageBox.Show($"The input value '{e.NewValue}' is not a valid selection.",
                                "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Removes the 3D items tagged with the shape tag or the tag plus "_liquid", and the
        /// overlay labels whose tags are the shape tag prefixed with "t", "l" or "n". The ToList
        /// snapshot lets items be removed without changing the sequence being enumerated.
        /// </summary>
        public void RemoveSigleShape3D(string tag)
        {
            string liquidTag = tag + "_liquid";

            var toRemove = view1.Items
                .Where(m => {
                    string t = (m.Tag ?? "").ToString();
                    return string.Equals(t, tag, StringComparison.Ordinal)
                        || string.Equals(t, liquidTag, StringComparison.Ordinal);
                })
                .ToList();

            foreach (var m in toRemove)
                view1.Items.Remove(m);

            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + tag); // Remove Stream2D2 name
        }

        /// <summary>
        /// Removes and redraws only this shape. Items whose Data[1] does not start with "vdru" are
        /// only cleared and get flange labels, not a body.
        /// </summary>
        public void RerenderSigleShape3D(DrawingItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Data[2]))
                return;

            string tag = item.Data[2];

            // 1. Delete only this shape's existing 3D elements from the window
            RemoveSigleShape3D(tag);

            // 2. Re-render
            if (item.Data[1].StartsWith("vdru"))
                Shape3DRenderer.RenderVdru(view1, OverlayCanvas, item, AllItems, true);
            
            
            Shape3DRenderer.AddFlangeStreamLabels(view1, OverlayCanvas, item);
        }

        // When the shape 3D drawing tab is opened, fit the view to that shape.
        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Acts only when the geometry tab is the one selected.
            if (!GeometryTab.IsSelected) return;

            // Render GroundPaved
            Shape3DRenderer.AddGroundPaved(view1);

            // The window layout has not been finalized immediately after initialization, so it uses the actual rendering area once if available, and refits it once after the next large layout change is done.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A size under 2 pixels means layout has not run yet, so the fit waits for the
                // first real size.
                if (view1.ActualWidth < 2 || view1.ActualHeight < 2)
                {
                    view1.SizeChanged += View1_SizeChanged;
                return;
            }

            ZoomFitSingleShape3D("South");
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Runs once: the handler detaches itself before fitting, so later resizes do not refit the
        /// view.
        /// </summary>
        private void View1_SizeChanged(object s, SizeChangedEventArgs args)
        {
            if (view1.ActualWidth >= 2 && view1.ActualHeight >= 2)
            {
                view1.SizeChanged -= View1_SizeChanged; // One-time fit once the layout has a real size
                ZoomFitSingleShape3D("South");
            }
        }

        /// <summary>
        /// Re-renders the shape first so that the fit measures its current geometry. A margin of
        /// 1.25 leaves room around it.
        /// </summary>
        public void ZoomFitSingleShape3D(string view, double margin = 1.25)
        {
            if (currentItem?.Data == null || view1 == null) return;
            RerenderSigleShape3D(currentItem);
            Shape3DZoomHelper.ZoomFitSingleShape3D( view1, currentItem, view, margin);
        }       

        /// <summary>
        /// Each face button stores its face and refits the view through ApplyFaceView.
        /// </summary>
        private void SouthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("South");
        private void NorthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("North");
        private void WestView_Click(object s, RoutedEventArgs e) => ApplyFaceView("West");
        private void EastView_Click(object s, RoutedEventArgs e) => ApplyFaceView("East");
        private void TopView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Top");
        private void BottomView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Bottom");
        /// <summary>
        /// Storing the face first means the view cube's getCurrentFace callback reports it. The
        /// projection buttons are then refreshed from the new camera.
        /// </summary>
        private void ApplyFaceView(string face)
        {
            _currentViewFace = face;
            ZoomFitSingleShape3D(face);
            _projectionModeController?.RefreshFromCamera();
        }
        /// <summary>
        /// Swaps the camera type and keeps its position and directions. Width and field of view are
        /// converted through the look distance so that the visible extent stays about the same.
        /// </summary>
        private void SwitchProjectionKeepCamera(bool toOrthographic)
        {
            if (view1?.Camera == null) return;

            // ⭐ Orthographic Width is a length, perspective FieldOfView is in degrees:
            // convert between them from the camera distance so the visible extent stays the same.
            double aspect = Math.Max(1, view1.ActualWidth) / Math.Max(1, view1.ActualHeight);
            // For example, distance 10, field of view 45° and aspect 1.5 give width 2 × 10 ×
            // tan(22.5°) × 1.5 ≈ 12.43, with a floor of 0.1.
            if (view1.Camera is PerspectiveCamera p && toOrthographic)
            {
                double dist = p.LookDirection.Length;                                 // Distance between camera and focus
                double fovYRad = p.FieldOfView * Math.PI / 180.0;                          // Perspective = vertical angle
                double width = 2.0 * dist * Math.Tan(fovYRad / 2.0) * aspect;         // Width that matches visible width on the horizontal axis
                view1.Camera = new OrthographicCamera
                {
                    Position = p.Position, LookDirection = p.LookDirection, UpDirection = p.UpDirection,
                    Width = Math.Max(width, 0.1), NearPlaneDistance = p.NearPlaneDistance, FarPlaneDistance = p.FarPlaneDistance
                };
            }
            else if (view1.Camera is OrthographicCamera o && !toOrthographic)
            {
                double dist = o.LookDirection.Length;
                // The reverse of the width formula: width 12.43 at aspect 1.5 and distance 10
                // gives 2 × atan(0.414) ≈ 45°. The result is clamped to 1..120°, and the distance
                // has a floor of 1e-6 so the division stays finite.
                double fovVRad = 2.0 * Math.Atan((o.Width / aspect) * 0.5 / Math.Max(dist, 1e-6));
                view1.Camera = new PerspectiveCamera
                {
                    Position = o.Position, LookDirection = o.LookDirection, UpDirection = o.UpDirection,
                    FieldOfView = Math.Max(1.0, Math.Min(120.0, fovVRad * 180.0 / Math.PI)),
                    NearPlaneDistance = o.NearPlaneDistance, FarPlaneDistance = o.FarPlaneDistance
                };
            }
            // ⭐ Clear dynamic FOV update so that Viewport3DX will render the new now Camera instead of retaining the FOV of the previous type.
            view1.IsChangeFieldOfViewEnabled = false;
            // A redraw is requested explicitly, and the view cube is updated at once rather than
            // waiting for the next timer tick.
            view1.InvalidateRender();
            _viewCubeController?.UpdateOrientation();
        }
    }
}
