/*
 * Hosts the editor window for one pipe item, whose settings live in a string list `Data` at fixed
 * indices. It fills grids, text boxes and a bound view model from that list, checks each edit, and
 * writes the result back to its index. After a write it runs the line calculation and error check
 * and refreshes the other open views. The pipe's waypoints are separate drawing items kept in step
 * with an editable grid: each save matches items to rows by position, creating or deleting items
 * as needed, then re-renders the pipe in the embedded 3D viewport. Error ids are rebuilt into
 * `Data[212]` by `CheckPrnnErrors` and turned into status text and colours by the UI methods and
 * `ApplyPrnnState`. While the static `SkipPipeWayPointGridRefresh` flag is set,
 * `prnnRefreshFromData` reloads everything except the waypoint rows.
 */
using HelixToolkit.Wpf.SharpDX;
using Microsoft.Web.WebView2.Core;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using static OBLELIX.Helpers.Shape3DRenderer;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using System.Windows.Threading;
using System.Threading;

namespace OBLELIX
{
    public partial class prnnWindow : Window
    {
        /// <summary>
        /// Row of the stream-condition grid. `Unit` and `Value` raise `PropertyChanged` only when
        /// the text really changes, so setting the same text again causes no grid update. The label
        /// is a plain property that never notifies.
        /// </summary>
        public class StreamConditionRow : IGridEditableRow , INotifyPropertyChanged
        {
            public string StreamCondition { get; set; }

            private string _unit;
            public string Unit { get => _unit; set { if (_unit != value) { _unit = value; OnPropertyChanged(nameof(Unit)); } } }

            private string _value;
            public string Value { get => _value; set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } } }
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Maps a (row, column) cell of the stream-condition grid to the `Data` index an edit is
        /// written to. Column 2 is the value column, and an edit in any cell not listed here is
        /// cancelled in `ConditionGrid_CellEditCommitting`.
        /// </summary>
        private static readonly Dictionary<(int row, int col), int> streamConditionMap = new()
        {
            { (0,2), 7 }, //"Temperature"
            { (1,2), 8 }, //"Pressure"
            { (2,2), 9 }, //"Quality"
            { (3,2), 5 }, //"Stream No in Heat and Material Balance"
        };
        /// <summary>
        /// Row of the liquid-condition grid; it has the same change-only notification as
        /// `StreamConditionRow`.
        /// </summary>
        public class LiquidConditionRow : IGridEditableRow, INotifyPropertyChanged

        {
            public string LiquidCondition { get; set; }

            private string _unit;
            public string Unit { get => _unit; set { if (_unit != value) { _unit = value; OnPropertyChanged(nameof(Unit)); } } }

            private string _value;
            public string Value { get => _value; set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } } }
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Cell-to-index map for the liquid grid: rows 0 to 3 of the value column go to indices 20,
        /// 21, 22 and 24, in the same order as the rows built in the constructor.
        /// </summary>
        private static readonly Dictionary<(int row, int col), int> liquidConditionMap = new()
        {
            {(0,2), 20 }, // "Liquid Flow Rate"
            {(1,2), 21 }, // "Liquid Flow Rate Design Margin"
            {(2,2), 22 }, // "Density"
            {(3,2), 24 }, // "Surface Tension"
        };

        /// <summary>
        /// Row of the power-law grid; it has the same change-only notification as the other
        /// condition rows.
        /// </summary>
        public class NnConditionRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string NnCondition { get; set; }

            private string _unit;
            public string Unit { get => _unit; set { if (_unit != value) { _unit = value; OnPropertyChanged(nameof(Unit)); } } }

            private string _value;
            public string Value { get => _value; set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } } }
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Only two cells of the power-law grid are editable, and they map to indices 36 and 38.
        /// </summary>
        private static readonly Dictionary<(int row, int col), int> nnConditionMap = new()
        {
            { (0,2), 36 }, // "Power Law Index (n)" 
            { (1,2), 38 }, //"Consistency Index (K)", 
        };

        /// <summary>
        /// Row of the pipe-size grid. Unlike the condition rows, the `Value` setter raises
        /// `PropertyChanged` on every assignment, even when the text is unchanged.
        /// `AvailableOptions` is the list the ComboBox editor reads through `ItemsSourceGetter`; it
        /// is always replaced as a whole list, never changed in place.
        /// </summary>
        public class PipeSizesRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string PipeSizes { get; set; }
            private string _value;
            public string Value
            {
                get => _value;
                set
                {
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
            public string Unit { get; set; }
            private List<string> _availableOptions = new List<string>();
            public List<string> AvailableOptions
            {
                get => _availableOptions;
                set
                {
                    _availableOptions = value;
                    OnPropertyChanged(nameof(AvailableOptions));
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Row type with a label, a unit and a value, using the same change-only notification as
        /// the condition rows.
        /// </summary>
        public class PipingConditionRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string PipingCondition { get; set; }
            private string _unit;
            public string Unit
            {
                get => _unit;
                set
                {
                    if (_unit != value)
                    {
                        _unit = value;
                        OnPropertyChanged(nameof(Unit));
                    }
                }
            }
            private string _value;
            public string Value
            {
                get => _value;
                set
                {
                    if (_value != value)
                    {
                        _value = value;
                        OnPropertyChanged(nameof(Value));
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }


        /// <summary>
        /// The pipe item this window edits. Every read and write goes to its `Data` list, and
        /// `prnnRefreshFromData` can replace it with another item.
        /// </summary>
        DrawingItem currentItem;
        public ObservableCollection<StreamConditionRow> StreamConditionRows { get; set; }
        public ObservableCollection<LiquidConditionRow> LiquidConditionRows { get; set; }
        public ObservableCollection<NnConditionRow> NnConditionRows { get; set; }
        public ObservableCollection<PipeSizesRow> PipeSizesRows { get; set; }
        public ObservableCollection<PipingConditionRow> PipingConditionRows { get; set; }
        public ObservableCollection<PipeWayPointRow> PipeWayPointRows { get; set; }
        /// <summary>
        /// Static, so it is shared by every open instance of this window. Save paths set it around
        /// their own work so that a refresh running meanwhile does not reload the waypoint rows
        /// from items and drop the rows being edited.
        /// </summary>
        public static bool SkipPipeWayPointGridRefresh = false;
        /// <summary>
        /// The shared list of all drawing items. Waypoint items are added to it and removed from it
        /// directly by the save logic below.
        /// </summary>
        List<DrawingItem> AllItems;
        /// <summary>
        /// Set by Enter and Escape in `NameBox` so that the focus loss they cause does not run a
        /// second name update.
        /// </summary>
        bool skipNextLostKeyboardFocus = false;
        private Dictionary<(int row, int col), int> _prnnresultsCellToDataIndex;
        /// <summary>
        /// True while the line-type combo box is being filled from data, so that its
        /// `SelectionChanged` handler does not save that programmatic selection back.
        /// </summary>
        private bool _isLoadingLineTypeComboBox = false;
        /// <summary>
        /// Token source for the delayed error check after a pipe-size edit; it is cancelled and
        /// replaced on every new schedule, so only the latest check runs.
        /// </summary>
        CancellationTokenSource _pipeSizeErrorCheckCts;
        private Viewport3DCommonHelper.ViewCubeController _viewCubeController;
        private Viewport3DCommonHelper.ProjectionModeController _projectionModeController;
        /// <summary>
        /// The last face chosen through `ApplyFaceView`. The view cube controller reads it back
        /// through the getter passed in the constructor.
        /// </summary>
        private string _currentViewFace = "South";
        /// <summary>
        /// Ticks every 50 ms so the view cube follows camera changes. `HookDispose3DResources`
        /// receives it for cleanup.
        /// </summary>
        private readonly DispatcherTimer _cameraPosTimer = new DispatcherTimer();
        /// <summary>
        /// Choices of the fitting combo box. The chosen string is written as-is into `Data[14]` and
        /// later passed to `WinHelper.IsFittingMethod`.
        /// </summary>
        public static readonly List<string> fittingOptions = new()
        {
            "Fitting", "0", "0.25", "0.5", "1", "2", "4"
        };
        /// <summary>
        /// View models behind the two results grids and the fitting grid. Each is filled by its
        /// matching Initial/AddRows pair of methods.
        /// </summary>
        private readonly MatrixViewModel prnnresultsR0VM = new MatrixViewModel();
        private readonly MatrixViewModel prnnresultsR1VM = new MatrixViewModel();
        private readonly MatrixViewModel prnnfittingW3VM = new MatrixViewModel();
        /// <summary>
        /// Setup order matters here. The grids, the view model and the catalog must exist before
        /// data is loaded into them, and the error messages must be loaded before the status panels
        /// are built.
        /// </summary>
        public prnnWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            InitializeComponent();
            // Must run before `RefreshViewModelFromData`, because that calls
            // `RefreshPipeFittingsUi`, which sets rows on this grid.
            InitializeModeledElbowsGrid();
            currentItem = item;
            this.AllItems = AllItems;
            this.Tag = item;
            Title = DrawingItem.GetWindowTitle(item);
            PreviewKeyDown += Window_PreviewKeyDown;
            WinHelper.HookSaveForItemWindow(this, currentItem);

            // At 50 ms the view cube orientation is refreshed about twenty times a second,
            // whatever moved the camera.
            _cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);
            _cameraPosTimer.Tick += (_, __) => _viewCubeController?.UpdateOrientation();
            _cameraPosTimer.Start();

            WinHelper.SetupViewportInputBindingsOnLoaded(this, view1);

            // 2026.05.12: shared pipe-catalog JSON.
            PipeCatalogHelper.Load(AllItems);

            // The items source is set before the view model refresh, so that
            // `FittingComboBox.SelectedItem = SafeGet(14)` can match one of these strings.
            FittingComboBox.ItemsSource = fittingOptions;
            // The view model is created and bound first; `RefreshViewModelFromData` then fills it
            // and also sets controls such as `NameBox` and the combo boxes directly.
            viewModel = new PipeViewModel();
            this.DataContext = viewModel;
            RefreshViewModelFromData(currentItem);

            // StreamConditionRows
            StreamConditionRows = new ObservableCollection<StreamConditionRow>
            {
                new StreamConditionRow { StreamCondition = "Temperature", Value = SafeGet(7, "-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1001] },
            };
            // `SetData` receives the row collection, so the rows must be built before this call.
            InitializePrnnStreamConditionGrid();

            // LiquidConditionRows
            LiquidConditionRows = new ObservableCollection<LiquidConditionRow>
            {
                new LiquidConditionRow { LiquidCondition = "Flow Rate", Value = SafeGet(20, "-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1004] },
                new LiquidConditionRow { LiquidCondition = "Flow Rate Design Margin", Value = SafeGet(21, "-"), Unit = "%" },
                new LiquidConditionRow { LiquidCondition = "Density", Value = SafeGet(22, "-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1006] },
                new LiquidConditionRow { LiquidCondition = "Surface Tension", Value = SafeGet(24, "-"), Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1013] },
            };
            // Wires the liquid grid to the shared condition-grid handlers and binds
            // `LiquidConditionRows`.
            InitializePrnnLiquidConditionGrid();

            // NnConditionRows
            NnConditionRows = new ObservableCollection<NnConditionRow>
            {
                new NnConditionRow { NnCondition = "Power Law Index (n)", Value = SafeGet(36, "-"), Unit = "-" },
                new NnConditionRow { NnCondition = "Consistency Index (K)", Value = SafeGet(38, "-"), Unit = "Nsⁿ/m²" }
            };
            // Wires the power-law grid to the same shared handlers.
            InitializeNnConditionGrid();

            // The collection is created before the grid binds to it. `LoadPipeWayPointsFromItems`
            // then fills it in place and renumbers the matching items.
            PipeWayPointRows = new ObservableCollection<PipeWayPointRow>();
            InitializePipeWayPointGrid();
            LoadPipeWayPointsFromItems();

            // PipeSizesRows
            PipeSizesRows = new ObservableCollection<PipeSizesRow>
            {
                new PipeSizesRow { PipeSizes = "Piping Class", Value = SafeGet(10, "-"), Unit = "-", AvailableOptions = PipeCatalogHelper.PipeTotalDataEntries.Select(p => p.Class).Distinct().ToList() },
                new PipeSizesRow { PipeSizes = "Nominal Size", Value = SafeGet(11, "-"), Unit = "inch", AvailableOptions = new List<string>() }
            };
            // The class options were filled from the catalog loaded above. The NPS options are
            // filled just below, because they depend on the class already stored in `Data[10]`.
            InitializePipeSizesGrid();

            // `SafeGet` turns an empty `Data[10]` into `"-"`, which is not blank. In that case the
            // filter below simply finds no catalog sizes and the list stays empty.
            string initialClass = PipeSizesRows[0].Value?.Trim();
            if (!string.IsNullOrWhiteSpace(initialClass))
            {
                // Sizes are de-duplicated and sorted by `AppSettings.NpsSortKey`. For example, a
                // class listing sizes 2, 1 and 2 yields the options in that key's order with a
                // single 2.
                var initialNpsOptions = PipeCatalogHelper.PipeTotalDataEntries
                    .Where(p => p.Class == initialClass)
                    .Select(p => p.Size)
                    .Distinct()
                    .OrderBy(AppSettings.NpsSortKey)
                    .ToList();
                PipeSizesRows[1].AvailableOptions = initialNpsOptions;
            }

            // Each Initial call binds its grid to the view model rows, and the matching AddRows
            // call then refills those rows.
            GridFittingW3Initial();
            GridFittingW3AddRows();

            GridResultsR0Initial();
            GridResultsR0AddRows();

            GridResultsR1Initial();
            GridResultsR1AddRows();

            // The message table must be loaded first: both status methods look up every error id
            // in it.
            AppSettings.LoadErrorMessages();
            ShowPrnnErrorUI(currentItem);
            ShowPrnnRenderingErrorUI(currentItem);
            (_viewCubeController, _projectionModeController) = WinHelper.CreateViewCubeAndProjection(
                view1,
                ViewCubeView,
                BtnPerspectiveView,
                BtnOrthographicView,
                () => _currentViewFace,
                ApplyFaceView,
                () => currentItem,
                orthoDataIndex: 532,
                switchProjection: SwitchProjectionKeepCamera
                );
            // Hands the viewport, view cube, controllers, overlay and timer to one helper, so they
            // are all released together with the window.
            WinHelper.HookDispose3DResources(this, view1, ViewCubeView, _viewCubeController, _projectionModeController, OverlayCanvas, _cameraPosTimer, "effectsManager");
        }

        /// <summary>
        /// Enter commits the name and Escape restores the stored name from `Data[2]`. Both set the
        /// skip flag first, because `Keyboard.ClearFocus` raises `LostKeyboardFocus`, which would
        /// otherwise run the update logic a second time.
        /// </summary>
        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                skipNextLostKeyboardFocus = true;
                NameUpdate();
                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                skipNextLostKeyboardFocus = true;
                NameBox.Text = currentItem.Data[2];
                NameBox.Select(0, 0);
                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }
        }
        /// <summary>
        /// Saves on focus loss only when the trimmed text differs from `Data[2]`. For example, "
        /// P-1 " against a stored "P-1" does nothing.
        /// </summary>
        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (skipNextLostKeyboardFocus)
            {
                skipNextLostKeyboardFocus = false;
                return;
            }
            string curNew = NameBox.Text?.Trim() ?? "";
            string curOld = currentItem.Data[2];
            if (string.Equals(curNew, curOld, StringComparison.Ordinal))
                return;
            NameUpdate();
        }
        /// <summary>
        /// `DrawingItem.NameUpdateConnector` decides whether the rename is accepted. When it
        /// returns false the box shows the old name again, and this method writes nothing itself.
        /// </summary>
        private void NameUpdate()
        {
            string newValue = NameBox.Text;
            string oldValue = currentItem.Data[2];
            if (!DrawingItem.NameUpdateConnector(AllItems, oldValue, newValue))
            {
                NameBox.Text = oldValue;
                return;
            }
        }
        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e) => TextBoxHelper.HandleMouseDown(sender, e);
        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => TextBoxHelper.HandleSelectAll(sender);
        // LineLengthBox
        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            // Enter only moves focus to the next control; the value is saved by
            // `TextBox_LostFocus2` when focus leaves.
            if (e.Key == Key.Enter)
            {
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }
        }
        /// <summary>
        /// Only `LineLengthBox` is compared with its stored value (`Data[13]`). For any other box
        /// the comparison is with "", so any non-empty text leads to `SaveOtherData`.
        /// </summary>
        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string cur = tb.Text?.Trim() ?? "";
                string oldA = "";
                if (tb.Name == "LineLengthBox")
                    oldA = currentItem.Data[13];
                // A save is skipped only when the trimmed text equals the stored text exactly.
                if (cur == (oldA ?? ""))
                    return;
            }
            SaveOtherData();
        }
        // ServiceBox, NoteBox, MemoBox 
        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            // Enter moves focus on, and `TextBox_LostFocus3` then decides whether to save.
            if (e.Key == Key.Enter)
            {
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }
        }
        /// <summary>
        /// Each named box is compared with its own `Data` index (Service 4, StreamNo 3, Note 211,
        /// Memo 214). An unknown name compares with "", so any non-empty text triggers
        /// `SaveMinorData`.
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                string cur = tb.Text?.Trim() ?? "";
                string old = "";
                switch (tb.Name)
                {
                    case "ServiceBox": old = currentItem.Data[4]; break;
                    case "StreamNoBox": old = currentItem.Data[3]; break;
                    case "NoteBox": old = currentItem.Data[211]; break;
                    case "MemoBox": old = currentItem.Data[214]; break;
                }
                if (cur == (old ?? ""))
                    return;
            }
            SaveMinorData();
        }
        // 데이터저장----------------------------------------------------------------
        void SaveOtherData()
        {
            // Validates a positive number or empty text. On bad input the helper gets the stored
            // value through `SafeGet` as the fallback and shows the warning through the
            // message-box callback.
            string V2(string value, int idx, string label) => TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty(
                value, idx, label,
                idx2 => SafeGet(idx2, "-"),
                m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));

            // The line length is the only value saved here. Because it feeds the calculation, it
            // is followed by `prnnCalculations1`, the error check, and the workbook and main grid
            // refreshes.
            MainWindow mw = Application.Current.MainWindow as MainWindow;
            mw.LogAutoCaller(currentItem, "SaveOtherData");
            // The validated text is written back to the view model first, so the box shows the
            // corrected value, and then stored in `Data[13]`.
            viewModel.LineLength = V2(viewModel.LineLength, 13, "Line Length"); currentItem.Data[13] = viewModel.LineLength;

            // The calculation runs before the error check, so the check sees the results computed
            // from the new length.
            LineCalculation lineCalc = new LineCalculation();
            lineCalc.prnnCalculations1(currentItem);
            lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);

            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            mw.RefreshDataGrid(currentItem.Data[2], true, true);
            WinHelper.MarkDirty($"SaveOtherData ({currentItem.Data[2]})");
        }
        /// <summary>
        /// Saves descriptive text fields only, so no line calculation or error check is run, unlike
        /// `SaveOtherData`.
        /// </summary>
        void SaveMinorData()
        {
            MainWindow mw = Application.Current.MainWindow as MainWindow;
            mw.LogAutoCaller(currentItem, "SaveMinorData");
            var spec1Raw = AppSettings.GlobalProjectData.UserSetItem.Data[501];
            var spec2Raw = AppSettings.GlobalProjectData.UserSetItem.Data[502];
            double spec1 = CalculationHelper.ToDouble(spec1Raw);
            double spec2 = CalculationHelper.ToDouble(spec2Raw);
            // Values come from the bound view model rather than the boxes, so they match what the
            // bindings last pushed.
            currentItem.Data[4] = viewModel.Service;
            currentItem.Data[3] = viewModel.Stream;
            currentItem.Data[211] = viewModel.Note;
            currentItem.Data[214] = viewModel.Memo;
            // The workbook, the 3D render grid and the main data grid are refreshed so that every
            // open view shows the new text.
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            mw.RefreshDataGrid(currentItem.Data[2], true, true);
            WinHelper.MarkDirty($"SaveMinorData ({currentItem.Data[2]})");
        }


        /// <summary>
        /// Bound as the window's `DataContext`; it is filled by `RefreshViewModelFromData`.
        /// </summary>
        private PipeViewModel viewModel;
        /// <summary>
        /// Binding source for the text fields and the two estimate check boxes. The string
        /// properties notify on every set, while the two booleans notify only on a real change.
        /// </summary>
        public class PipeViewModel : INotifyPropertyChanged
        {
            private string _service;
            public string Service { get => _service; set { _service = value; OnPropertyChanged(nameof(Service)); } }
            private string _note;
            public string Note { get => _note; set { _note = value; OnPropertyChanged(nameof(Note)); } }
            private string _memo;
            public string Memo { get => _memo; set { _memo = value; OnPropertyChanged(nameof(Memo)); } }
            private string _stream;
            public string Stream { get => _stream; set { _stream = value; OnPropertyChanged(nameof(Stream)); } }
            private string _linelength;
            public string LineLength { get => _linelength; set { _linelength = value; OnPropertyChanged(nameof(LineLength)); } }
            private string _lengthunit;
            public string LengthUnit { get => _lengthunit; set { _lengthunit = value; OnPropertyChanged(nameof(LengthUnit)); } }

            private bool _isEstimateLength;
            /// <summary>
            /// The estimate flags mirror the "true"/"false" strings stored in `Data[316]` and
            /// `Data[315]`.
            /// </summary>
            public bool IsEstimateLength
            {
                get => _isEstimateLength;
                set
                {
                    if (_isEstimateLength == value) return;
                    _isEstimateLength = value;
                    OnPropertyChanged(nameof(IsEstimateLength));
                }
            }

            private bool _isEstimateElbowEqLength;
            public bool IsEstimateElbowEqLength
            {
                get => _isEstimateElbowEqLength;
                set
                {
                    if (_isEstimateElbowEqLength == value) return;
                    _isEstimateElbowEqLength = value;
                    OnPropertyChanged(nameof(IsEstimateElbowEqLength));
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Stores the check state in `Data[316]` as "true"/"false" and locks `LineLengthBox` while
        /// estimation is on. `CheckPrnnErrors` also reads this index: a missing line length is not
        /// reported while it is "true".
        /// </summary>
        private void EstimateLength_Click(object sender, RoutedEventArgs e)
        {
            bool isChecked = ((CheckBox)sender).IsChecked == true;
            if (currentItem?.Data != null)
                currentItem.Data[316] = isChecked ? "true" : "false";
            // The fittings panel is refreshed before the error check so the visible panels match
            // the new state.
            RefreshPipeFittingsUi(currentItem);
            if (string.Equals(currentItem.Data[316], "true", StringComparison.OrdinalIgnoreCase))
            {
                LineLengthBox.IsReadOnly = true;
                LineLengthBox.IsEnabled = false;
                LineLengthBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            else
            {
                LineLengthBox.IsReadOnly = false;
                LineLengthBox.IsEnabled = true;
                LineLengthBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }
            LineCalculation lineCalc = new LineCalculation();
            lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            WinHelper.MarkDirty($"EstimateLength_Click ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Stores the elbow estimate flag in `Data[315]`, first growing the list with empty strings
        /// until that index exists.
        /// </summary>
        private void EstimateElbowEqLength_Click(object sender, RoutedEventArgs e)
        {
            if (currentItem?.Data == null) return;
            bool isChecked = EstimateElbowEqLengthCheckBox.IsChecked == true;
            // For example, with 300 entries, 16 empty strings are appended so that index 315 can
            // be written.
            while (currentItem.Data.Count <= 315)
                currentItem.Data.Add("");
            currentItem.Data[315] = isChecked ? "true" : "false";
            if (viewModel != null)
                viewModel.IsEstimateElbowEqLength = isChecked;
            RefreshPipeFittingsUi(currentItem);
            LineCalculation lineCalc = new LineCalculation();
            lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            WinHelper.MarkDirty($"EstimateElbowEqLength_Click ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Reuses an already open design-set window, restoring it if minimised and switching it to
        /// the pipe-design tab. Only when none is open is a new one created, owned by the main
        /// window.
        /// </summary>
        private void DesignBasisSets_Click(object sender, RoutedEventArgs e)
        {
            var existing = Application.Current.Windows.OfType<designSetWindow>().FirstOrDefault();
            if (existing != null)
            {
                existing.SelectPipeDesignTab();
                if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
                existing.Activate();
                existing.Focus();
                return;
            }
            var win = new designSetWindow(AllItems) { Owner = Application.Current.MainWindow };
            win.SelectPipeDesignTab();
            win.Show();
        }

        /// <summary>
        /// One editable waypoint row. Coordinates are kept as text, so "&lt;empty&gt;" can stand
        /// for an unset coordinate; each setter notifies only on a real change.
        /// </summary>
        public class PipeWayPointRow : INotifyPropertyChanged
        {
            private int _pointNumber;
            public int PointNumber
            {
                get => _pointNumber;
                set
                {
                    if (_pointNumber == value) return;
                    _pointNumber = value;
                    OnPropertyChanged(nameof(PointNumber));
                }
            }
            /// <summary>
            /// The defaults here match the values `SavePipeWayPointsData` substitutes for blank
            /// cells.
            /// </summary>
            private string _orientation = "Horizontal";
            private string _flip = "Normal";
            private string _valueX;
            private string _valueY;
            private string _valueZ;
            private string _rotation = "0";

            public string ValueX
            {
                get => _valueX;
                set
                {
                    if (_valueX == value) return;
                    _valueX = value;
                    OnPropertyChanged(nameof(ValueX));
                }
            }

            public string ValueY
            {
                get => _valueY;
                set
                {
                    if (_valueY == value) return;
                    _valueY = value;
                    OnPropertyChanged(nameof(ValueY));
                }
            }

            public string ValueZ
            {
                get => _valueZ;
                set
                {
                    if (_valueZ == value) return;
                    _valueZ = value;
                    OnPropertyChanged(nameof(ValueZ));
                }
            }

            public string Orientation
            {
                get => _orientation;
                set
                {
                    if (_orientation == value) return;
                    _orientation = value;
                    OnPropertyChanged(nameof(Orientation));
                }
            }

            public string Flip
            {
                get => _flip;
                set
                {
                    if (_flip == value) return;
                    _flip = value;
                    OnPropertyChanged(nameof(Flip));
                }
            }
            /// <summary>
            /// Fixed choices offered by the Orientation and Flip combo box editors.
            /// `ValidateInputGridCell` rejects any text not in these lists.
            /// </summary>
            public ObservableCollection<string> Orientations { get; } = new ObservableCollection<string> { "Horizontal", "Vertical" };
            public ObservableCollection<string> Flips { get; } = new ObservableCollection<string> { "Normal", "Flipped" };

            public string Rotation
            {
                get => _rotation;
                set
                {
                    if (_rotation == value) return;
                    _rotation = value;
                    OnPropertyChanged(nameof(Rotation));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Per-waypoint values passed from the grid to the items. `x`, `y` and `z` are `object` so
        /// they can hold either a float or the string "&lt;empty&gt;"; `WayPointObjectToText` also
        /// accepts `JsonElement` values.
        /// </summary>
        public sealed class PipeWayPointDto
        {
            public object x { get; set; }
            public object y { get; set; }
            public object z { get; set; }
            public string orientation { get; set; } = "Horizontal";
            public string flip { get; set; } = "Normal";
            public float rotation { get; set; }
        }

        /// <summary>
        /// Updated from the grid's current row on every selection change.
        /// </summary>
        private int _selectedPipeWayPointIndex = -1;

        /// <summary>
        /// A waypoint of this pipe needs at least 93 `Data` entries, "3DA" and "wayp" prefixes in
        /// `Data[0]` and `Data[1]` (ignoring case), and `Data[91]` equal to this pipe's `Data[0]`.
        /// </summary>
        private bool IsWayPointItemOfCurrentPipe(DrawingItem item)
        {
            return item?.Data != null
                && item.Data.Count > 92
                && item.Data[0].StartsWith("3DA", StringComparison.OrdinalIgnoreCase)
                && item.Data[1].StartsWith("wayp", StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.Data[91], currentItem.Data[0], StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the point number from `Data[92]`. A missing or unparsable number gives
        /// `int.MaxValue`, so such items sort after every numbered one.
        /// </summary>
        private static int ReadWayPointNo(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 92) return int.MaxValue;
            if (int.TryParse(item.Data[92], NumberStyles.Integer, CultureInfo.InvariantCulture, out int no)) return no;
            return int.MaxValue;
        }

        /// <summary>
        /// Sorts by point number, then by `Data[0]` to break ties. For example, numbers "2", "1"
        /// and "x" give the order 1, 2, x.
        /// </summary>
        private List<DrawingItem> GetWayPointItemsOrdered()
        {
            return AllItems
                .Where(IsWayPointItemOfCurrentPipe)
                .OrderBy(ReadWayPointNo)
                .ThenBy(x => x.Data.Count > 0 ? x.Data[0] : "")
                .ToList();
        }

        /// <summary>
        /// Pads the list up to the index with the default value and replaces a null at the index.
        /// An existing non-null value, even an empty string, is left alone. For example, 900
        /// entries padded to index 1001 gain 102 "&lt;empty&gt;" strings.
        /// </summary>
        private static void EnsureItemDataIndex(DrawingItem item, int index, string defaultValue = "<empty>")
        {
            while (item.Data.Count <= index) item.Data.Add(defaultValue);
            if (item.Data[index] == null) item.Data[index] = defaultValue;
        }

        // Reads the stored value at rawIndex; falls back to the value at fallbackIndex when it is empty.
        private static string ReadWayPointDisplayValue(DrawingItem item, int rawIndex, int fallbackIndex)
        {
            string raw = item.Data.Count > rawIndex ? item.Data[rawIndex] : "";
            if (!string.IsNullOrWhiteSpace(raw) && !string.Equals(raw, "<empty>", StringComparison.OrdinalIgnoreCase))
                return raw.Trim();
            // Example: `Data[997]` = "<empty>" and `Data[1997]` = " 12.5 " gives "12.5". When both
            // are blank the result is "<empty>".
            return NormalizeWayPointCell(item.Data.Count > fallbackIndex ? item.Data[fallbackIndex] : "");
        }

        /// <summary>
        /// Blank text or "&lt;empty&gt;" (in any case) yields the given default; anything else is
        /// trimmed.
        /// </summary>
        private static string ReadWayPointText(DrawingItem item, int index, string defaultValue)
        {
            string text = item.Data.Count > index ? item.Data[index] : "";
            if (string.IsNullOrWhiteSpace(text) || string.Equals(text, "<empty>", StringComparison.OrdinalIgnoreCase))
                return defaultValue;
            return text.Trim();
        }

        /// <summary>
        /// Rebuilds the rows from the ordered waypoint items and rewrites each item's `Data[92]` as
        /// 1, 2, 3 and so on. Gaps or duplicates in the stored numbers are closed here.
        /// </summary>
        private void LoadPipeWayPointsFromItems()
        {
            PipeWayPointRows.Clear();
            var waypointItems = GetWayPointItemsOrdered();
            for (int i = 0; i < waypointItems.Count; i++)
            {
                DrawingItem item = waypointItems[i];
                // Padding to index 2001 keeps every index read below in range: 993–1001 for the
                // row values and 1997–2001 for the fallbacks.
                EnsureItemDataIndex(item, 1001);
                EnsureItemDataIndex(item, 1997, "<empty>");
                EnsureItemDataIndex(item, 1998, "<empty>");
                EnsureItemDataIndex(item, 2001, "<empty>");
                // The stored number is set to the list position, so the grid's No. column and the
                // items always agree after a load.
                item.Data[92] = (i + 1).ToString(CultureInfo.InvariantCulture);
                PipeWayPointRows.Add(new PipeWayPointRow
                {
                    PointNumber = i + 1,
                    ValueX = ReadWayPointDisplayValue(item, 997, 1997),
                    ValueY = ReadWayPointDisplayValue(item, 1001, 2001),
                    ValueZ = ReadWayPointDisplayValue(item, 998, 1998),
                    Orientation = ReadWayPointText(item, 995, "Horizontal"),
                    Rotation = ReadWayPointText(item, 996, "0"),
                    Flip = ReadWayPointText(item, 993, "Normal")
                });
            }
        }

        /// <summary>
        /// Creates a new waypoint item linked to this pipe through `Data[91]`, with default
        /// orientation, rotation and flip. It is added to `AllItems` and to the current 3D filter
        /// so that it is listed and rendered.
        /// </summary>
        private DrawingItem CreateWayPointItem()
        {
            var item = DrawingItem.CreateNew3D("wayp01", null, new System.Windows.Point(0, 0), AllItems);
            // `CreateNew3D` may return a shorter list, so it is padded before indices up to 2001
            // are written.
            EnsureItemDataIndex(item, 2001);
            item.Data[91] = currentItem.Data[0];
            // `Data[3]` gets "i" followed by the pipe's name from `Data[2]`.
            item.Data[3] = "i" + currentItem.Data[2];
            item.Data[995] = "Horizontal";
            item.Data[996] = "0";
            item.Data[993] = "Normal";
            AllItems.Add(item);
            Win3DRender.RegisterNew3DItemToCurrentFilter(item);
            return item;
        }

        /// <summary>
        /// Writes one DTO into a waypoint item at the given position. The link fields and point
        /// number are set again on every save, so a reused item always ends up pointing at this
        /// pipe with its current number.
        /// </summary>
        private void SyncWayPointItemFromDto(DrawingItem wp, int pointNo, PipeWayPointDto dto)
        {
            // The item must reach index 2001 before indices 993–1001 are written.
            EnsureItemDataIndex(wp, 2001);
            wp.Data[91] = currentItem.Data[0];
            wp.Data[3] = "i" + currentItem.Data[2];
            wp.Data[92] = pointNo.ToString(CultureInfo.InvariantCulture);
            string xText = WayPointObjectToText(dto.x);
            string yText = WayPointObjectToText(dto.y);
            string zText = WayPointObjectToText(dto.z);
            // 997=Left/Right, 1001=Up/Down, 998=Front/Back.
            wp.Data[997] = xText;
            wp.Data[998] = zText;
            wp.Data[1001] = yText;
            wp.Data[995] = string.IsNullOrWhiteSpace(dto.orientation) ? "Horizontal" : dto.orientation;
            wp.Data[996] = dto.rotation.ToString(CultureInfo.InvariantCulture);
            wp.Data[993] = string.IsNullOrWhiteSpace(dto.flip) ? "Normal" : dto.flip;
            // Runs the waypoint calculation on the item after its inputs are written.
            a3dsWindows.waypCalculations1(wp);
        }

        /// <summary>
        /// Point numbers follow grid order: the first row is 1, the next is 2, and so on.
        /// </summary>
        private void RenumberPipeWayPoints()
        {
            for (int i = 0; i < PipeWayPointRows.Count; i++) PipeWayPointRows[i].PointNumber = i + 1;
        }

        /// <summary>
        /// JSON shape of a saved point: nullable coordinates and a kind string, with lowercase
        /// property names.
        /// </summary>
        private sealed class SavedPipePointLite
        {
            [System.Text.Json.Serialization.JsonPropertyName("x")] public float? X { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("y")] public float? Y { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("z")] public float? Z { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("kind")] public string Kind { get; set; }
        }

        /// <summary>
        /// Validates every row, then matches the waypoint items to the rows by position. Missing
        /// items are created, surplus items are removed from the end, and each item is synced
        /// before the pipe is re-rendered and re-checked. Returns false on invalid input or on any
        /// exception, with a message only when `showMessage` is true.
        /// </summary>
        private bool SavePipeWayPointsData(bool showMessage = true)
        {
            try
            {
                var points = new List<PipeWayPointDto>();
                foreach (PipeWayPointRow row in PipeWayPointRows)
                {
                    string xText = NormalizeWayPointCell(row.ValueX);
                    string yText = NormalizeWayPointCell(row.ValueY);
                    string zText = NormalizeWayPointCell(row.ValueZ);
                    // A blank coordinate passes as "<empty>". Only text that neither the invariant
                    // culture nor the current culture can parse stops the save. Rows already
                    // processed have been normalised by then, but no item has been changed yet.
                    if (!TryParseWayPointFloat(xText, out float x) || !TryParseWayPointFloat(yText, out float y) || !TryParseWayPointFloat(zText, out float z))
                    {
                        if (showMessage) MessageBox.Show($"Waypoint {row.PointNumber} has invalid X/Y/Z value.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                    // Blank or "<empty>" rotation becomes 0. Other text is parsed with the
                    // invariant culture first, then the current culture.
                    string rotationText = row.Rotation?.Trim() ?? "";
                    float rotation;
                    if (string.IsNullOrWhiteSpace(rotationText) || string.Equals(rotationText, "<empty>", StringComparison.OrdinalIgnoreCase))
                    {
                        rotation = 0f;
                    }
                    else if (!float.TryParse(rotationText, NumberStyles.Float, CultureInfo.InvariantCulture, out rotation) &&
                             !float.TryParse(rotationText, out rotation))
                    {
                        if (showMessage) MessageBox.Show($"Waypoint {row.PointNumber} has invalid Rotation value.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                    string orientation = string.IsNullOrWhiteSpace(row.Orientation) || string.Equals(row.Orientation, "<empty>", StringComparison.OrdinalIgnoreCase)
                        ? "Horizontal"
                        : row.Orientation;
                    string flip = string.IsNullOrWhiteSpace(row.Flip) || string.Equals(row.Flip, "<empty>", StringComparison.OrdinalIgnoreCase)
                        ? "Normal"
                        : row.Flip;

                    // The row is written back normalised, so for example a rotation of "1.50"
                    // shows as "1.5".
                    row.ValueX = xText;
                    row.ValueY = yText;
                    row.ValueZ = zText;
                    row.Orientation = orientation;
                    row.Rotation = rotation.ToString(CultureInfo.InvariantCulture);
                    row.Flip = flip;

                    // Grid input stores raw <empty> when a coordinate is blank so
                    // the waypoint is treated as a coordinate that will be derived later.
                    points.Add(new PipeWayPointDto { x = xText == "<empty>" ? "<empty>" : x, y = yText == "<empty>" ? "<empty>" : y, z = zText == "<empty>" ? "<empty>" : z, orientation = orientation, rotation = rotation, flip = flip });
                }
                // Items are matched to rows by position, not by identity. Deleting a middle row
                // therefore shifts the later rows' values onto earlier items, and the
                // highest-numbered item is the one removed.
                var wayItems = GetWayPointItemsOrdered();
                while (wayItems.Count < points.Count)
                {
                    var newItem = CreateWayPointItem();
                    wayItems.Add(newItem);
                }
                // Surplus items are removed from the end of the ordered list. A removed item that
                // has a name is also cleared from the window's 3D view, the global 3D cache and
                // the saved filter presets before it leaves `AllItems`.
                while (wayItems.Count > points.Count)
                {
                    DrawingItem removed = wayItems[wayItems.Count - 1];
                    string removedTag = removed.Data.Count > 2 ? removed.Data[2] ?? "" : "";
                    if (!string.IsNullOrWhiteSpace(removedTag))
                    {
                        // The deleted waypoint is no longer part of the pipe.
                        // Remove it from 3D cache, map tag filters, and saved filter presets.
                        RemoveSigleShape3D(removedTag);
                        Win3DRender.RemoveShape3DGlobal(removedTag);
                        Win3DFilter.RemoveTagFromSavedFilterPresets(removedTag);
                    }
                    AllItems.Remove(removed);
                    wayItems.RemoveAt(wayItems.Count - 1);
                }
                // Item i gets point number i + 1, so the `Data[92]` values match the grid
                // numbering set just after.
                for (int i = 0; i < points.Count; i++) SyncWayPointItemFromDto(wayItems[i], i + 1, points[i]);
                RenumberPipeWayPoints();
                LineCalculation lineCalc = new LineCalculation();
                // The connector geometry is refreshed from the updated waypoints before this
                // window re-renders the pipe and runs the error check.
                Win3DRender.RefreshConnector3D(AllItems, currentItem, false, true, true);
                RerenderSigleShape3D(currentItem);
                lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
                Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
                WinHelper.MarkDirty($"PipeWayPoint_Save ({currentItem.Data[2]})");
                return true;
            }
            catch
            {
                // Any exception while saving is reported as one generic message, or silently when
                // `showMessage` is false.
                if (showMessage) MessageBox.Show("Failed to save waypoint data.", "Save Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// New rows start with all coordinates "&lt;empty&gt;" and the same orientation, rotation
        /// and flip defaults the save uses for blank cells. The number 0 is replaced when the rows
        /// are renumbered.
        /// </summary>
        private PipeWayPointRow CreateEmptyPipeWayPointRow()
        {
            return new PipeWayPointRow
            {
                PointNumber = 0,
                ValueX = "<empty>",
                ValueY = "<empty>",
                ValueZ = "<empty>",
                Orientation = "Horizontal",
                Rotation = "0",
                Flip = "Normal"
            };
        }

        /// <summary>
        /// Deletes every selected row and saves the new order. Focus then goes to the row that took
        /// the first deleted position, or to the last row if the deleted block was at the end.
        /// </summary>
        private void DeleteSelectedPipeWayPointRow_Click(object sender, RoutedEventArgs e)
        {
            // An edit still open in the grid is committed first, so it is not lost or applied to a
            // moved row.
            PipeWayPointGrid.CommitPendingEdit();
            var indices = GetSelectedPipeWayPointIndices();
            if (indices.Count == 0) return;
            int first = indices.Min();
            // Rows are removed from the highest index down, so the lower indices stay valid. For
            // example, selecting rows 1 and 3 of 5 removes 3 then 1, leaving 3 rows.
            foreach (int index in indices.OrderByDescending(i => i)) PipeWayPointRows.RemoveAt(index);
            SavePipeWayPointOrderAfterEdit();
            if (PipeWayPointRows.Count == 0)
            {
                _selectedPipeWayPointIndex = -1;
                PipeWayPointGrid.ClearSelectedCells();
                return;
            }
            // Example: deleting rows 3 and 4 of 5 leaves 3 rows; `first` becomes `Math.Min(3, 2)`
            // = 2, so the new last row is selected.
            first = Math.Min(first, PipeWayPointRows.Count - 1);
            SelectPipeWayPointCell(PipeWayPointRows[first]);
        }

        /// <summary>
        /// Moves the selected rows one step up for a negative direction or down for a positive one,
        /// as a block. A block touching the top or bottom edge in that direction does not move at
        /// all.
        /// </summary>
        private void MoveSelectedPipeWayPointRows(int direction)
        {
            PipeWayPointGrid.CommitPendingEdit();
            var rows = GetSelectedPipeWayPointRows();
            var indices = rows
                .Select(r => PipeWayPointRows.IndexOf(r))
                .Where(i => i >= 0)
                .Distinct()
                .OrderBy(i => i)
                .ToList();
            if (indices.Count == 0) return;
            if (direction < 0)
            {
                // Moving up goes from the lowest index, so adjacent selected rows keep their
                // order. For example, rows 2 and 3 become 1 and 2.
                if (indices.First() == 0) return;
                foreach (int index in indices) PipeWayPointRows.Move(index, index - 1);
            }
            else if (direction > 0)
            {
                if (indices.Last() == PipeWayPointRows.Count - 1) return;
                // Moving down goes from the highest index, for the same reason. For example, rows
                // 2 and 3 move 3→4 first, then 2→3.
                foreach (int index in indices.OrderByDescending(i => i)) PipeWayPointRows.Move(index, index + 1);
            }
            SavePipeWayPointOrderAfterEdit();
            // The same row objects are selected again at their new indices once the save has
            // finished.
            SelectPipeWayPointRows(rows);
        }

        private void MovePipeWayPointRowUp_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedPipeWayPointRows(-1);
        }

        private void MovePipeWayPointRowDown_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedPipeWayPointRows(1);
        }


        /// <summary>
        /// Inserts a blank row directly below the selected block, or at the end when nothing is
        /// selected. The new row is saved at once and without messages, so its item exists straight
        /// away.
        /// </summary>
        private void AddPipeWayPointRow_Click(object sender, RoutedEventArgs e)
        {
            PipeWayPointGrid.CommitPendingEdit();
            // Example: with rows 1 and 4 selected, the new row goes in at index 5.
            int insertIndex = GetPipeWayPointInsertIndexFromSelectedCells();
            var newRow = CreateEmptyPipeWayPointRow();
            PipeWayPointRows.Insert(insertIndex, newRow);
            // The flag is raised so that a refresh started during the save does not reload the
            // rows from items.
            SkipPipeWayPointGridRefresh = true;
            RenumberPipeWayPoints();
            SavePipeWayPointsData(false);
            SkipPipeWayPointGridRefresh = false;
            SelectPipeWayPointCell(newRow);
        }


        /// <summary>
        /// Indices of the selected rows, without duplicates and sorted ascending. Rows no longer in
        /// the collection are dropped.
        /// </summary>
        private List<int> GetSelectedPipeWayPointIndices()
        {
            return GetSelectedPipeWayPointRows()
                .Select(r => PipeWayPointRows.IndexOf(r))
                .Where(i => i >= 0)
                .Distinct()
                .OrderBy(i => i)
                .ToList();
        }


        /// <summary>
        /// Renumbers the rows and saves without messages while the waypoint reload is suppressed.
        /// Afterwards the flag is cleared to false rather than put back to its earlier value.
        /// </summary>
        private void SavePipeWayPointOrderAfterEdit()
        {
            SkipPipeWayPointGridRefresh = true;
            RenumberPipeWayPoints();
            SavePipeWayPointsData(false);
            SkipPipeWayPointGridRefresh = false;
        }

        /// <summary>
        /// Null, blank or "&lt;empty&gt;" in any case become the single form "&lt;empty&gt;"; all
        /// other text is trimmed.
        /// </summary>
        private static string NormalizeWayPointCell(string text)
        {
            string s = text?.Trim() ?? "";
            return string.IsNullOrWhiteSpace(s) || string.Equals(s, "<empty>", StringComparison.OrdinalIgnoreCase) ? "<empty>" : s;
        }

        /// <summary>
        /// "&lt;empty&gt;" counts as valid and yields 0. Other text is tried with the invariant
        /// culture, then with the current culture, so a local decimal separator may also be
        /// accepted.
        /// </summary>
        private static bool TryParseWayPointFloat(string text, out float value)
        {
            string normalized = NormalizeWayPointCell(text);
            if (normalized == "<empty>") { value = 0f; return true; }
            return float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                   float.TryParse(normalized, out value);
        }

        /// <summary>
        /// Turns a DTO coordinate into stored text. Null and JSON null become "&lt;empty&gt;", JSON
        /// numbers are written with the invariant culture, and JSON strings are normalised.
        /// Anything else, such as a boxed float, goes through `ToString` and normalisation.
        /// </summary>
        private static string WayPointObjectToText(object value)
        {
            if (value == null) return "<empty>";
            if (value is JsonElement je)
            {
                if (je.ValueKind == JsonValueKind.Number && je.TryGetSingle(out float number)) return number.ToString(CultureInfo.InvariantCulture);
                if (je.ValueKind == JsonValueKind.String) return NormalizeWayPointCell(je.GetString());
                if (je.ValueKind == JsonValueKind.Null) return "<empty>";
            }
            return NormalizeWayPointCell(value.ToString());
        }

        /// <summary>
        /// Debounces the error check after pipe-size edits: each call cancels the previous pending
        /// check. For example, three edits within one second lead to a single check, one second
        /// after the last edit.
        /// </summary>
        private void SchedulePipeSizeErrorCheck(DrawingItem targetItem)
        {
            _pipeSizeErrorCheckCts?.Cancel();
            _pipeSizeErrorCheckCts = new CancellationTokenSource();
            CancellationToken token = _pipeSizeErrorCheckCts.Token;

            // Runs on the window's dispatcher at background priority, so the check and the
            // run-button update happen on the UI thread.
            Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(async () =>
                {
                    try
                    {
                        // A cancel during the delay makes `Task.Delay` throw
                        // `TaskCanceledException`, which is caught below. The token check covers a
                        // cancel that arrives just as the delay ends.
                        await Task.Delay(1000, token);
                        if (token.IsCancellationRequested)
                            return;

                        var lineCalc = new LineCalculation();
                        lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, targetItem);
                        LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }));
        }

        /// <summary>
        /// Returns the stored value when it is non-blank. Otherwise it pads `Data` with empty
        /// strings and stores the default, so reading also fills the slot. For example, with 10
        /// entries, `SafeGet(13, "-")` grows the list to 14 and sets `Data[13]` to "-".
        /// </summary>
        string SafeGet(int index, string defaultIfEmpty = "-")
        {
            if (currentItem.Data.Count > index && !string.IsNullOrWhiteSpace(currentItem.Data[index]))
                return currentItem.Data[index];
            while (currentItem.Data.Count <= index) currentItem.Data.Add("");
            currentItem.Data[index] = defaultIfEmpty;
            return defaultIfEmpty;
        }
        /// <summary>
        /// The loading flag is always cleared in `finally`, even if the sync throws, so that later
        /// user selections are saved again.
        /// </summary>
        private void RefreshLineTypeComboBoxFromItem(DrawingItem item, bool markDirtyIfChanged)
        {
            _isLoadingLineTypeComboBox = true;
            try
            {
                WinHelper.SyncLineTypeComboBoxFromData(
                    item,
                    LineTypeComboBox,
                    markDirtyIfChanged,
                    $"LineTypeComboBox Sync ({item?.Data?[2]})");
            }
            finally
            {
                _isLoadingLineTypeComboBox = false;
            }
        }
        /// <summary>
        /// Marks mouse-wheel events as handled so they do not change the control they are attached
        /// to.
        /// </summary>
        private void BlockWheel(object sender, MouseWheelEventArgs e) => e.Handled = true;
        /// <summary>
        /// Stores the chosen fitting string in `Data[14]` and updates which fitting panels are
        /// visible. No calculation is run here.
        /// </summary>
        private void FittingComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (currentItem != null && FittingComboBox.SelectedItem is string s)
                currentItem.Data[14] = s;
            RefreshPipeFittingsUi(currentItem);
            WinHelper.MarkDirty($"FittingComboBox_SelectionChanged ({currentItem.Data[2]})");
        }
        private void FittingHelp_Click(object sender, RoutedEventArgs e)
        {
            manualWindow.OpenManualPage("md\\113_Pipe_Fittings.md", this);
        }
        /// <summary>
        /// Ignores selections made while the combo box is being filled from data. Other views are
        /// refreshed only when `WinHelper.SavePipeTypeFromComboBox` reports a real change.
        /// </summary>
        private void CriteriaComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingLineTypeComboBox)
                return;
            if (currentItem?.Data == null) return;
            bool changed = WinHelper.SavePipeTypeFromComboBox(
                currentItem,
                LineTypeComboBox,
                $"LineTypeComboBox_SelectionChanged ({currentItem.Data[2]})");
            if (!changed)
                return;
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            (Application.Current.MainWindow as MainWindow)?.RefreshDataGrid(currentItem.Data[2], true, true);
        }

        /// <summary>
        /// Re-syncs the list from the item each time it opens, and marks the project dirty if that
        /// sync changed anything.
        /// </summary>
        private void CriteriaComboBox_DropDownOpened(object sender, EventArgs e)
        {
            RefreshLineTypeComboBoxFromItem(currentItem, true);
        }

        /// <summary>
        /// The workbook and main grid are refreshed when the list closes, whether or not the
        /// selection changed.
        /// </summary>
        private void CriteriaComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (currentItem?.Data == null) return;
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            (Application.Current.MainWindow as MainWindow)?.RefreshDataGrid(currentItem.Data[2], true, true);
        }

        /// <summary>
        /// Shared drop-down close handler: runs the error check and refreshes the workbook and 3D
        /// grid, without running the line calculation.
        /// </summary>
        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            LineCalculation lineCalc = new LineCalculation();
            lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            WinHelper.MarkDirty($"ComboBox_DropDownClosed ({currentItem.Data[2]})");
        }
        /// <summary>
        /// A click anywhere first moves keyboard focus to the tab control, which takes it from any
        /// text box and triggers that box's lost-focus save. When the click falls inside `view1`,
        /// focus is then given back to the viewport.
        /// </summary>
        private void prnnWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject clickedObject = e.OriginalSource as DependencyObject;
            if (clickedObject == null) return;
            Keyboard.Focus(MainTabControl);
            DependencyObject p = clickedObject;
            bool isView1 = false;
            // Walks up the visual tree from the clicked element, so a click on any child of
            // `view1` counts as a click on the viewport.
            while (p != null)
            {
                if (p == view1)
                {
                    isView1 = true;
                    break;
                }
                p = VisualTreeHelper.GetParent(p);
            }
            if (isView1)
            {
                // Deferred to Input priority so that the viewport takes focus after the current
                // mouse handling has finished.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    view1.Focus();
                    Keyboard.Focus(view1);
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
        /// <summary>
        /// Escape closes the window unless a text box has focus; in that case the key is left to
        /// the box, for example to revert `NameBox`.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            if (Keyboard.FocusedElement is TextBox) return;
            e.Handled = true;
            Close();
        }

        /// <summary>
        /// Rebuilds the comma-separated error ids in `Data[212]` from the item's inputs, then
        /// applies the state of the first id. With nothing missing, `Data[391]` and `Data[392]`
        /// filled and not starting with "ANC-", and a complete master pipe, the result is
        /// "prnnR101".
        /// </summary>
        public static void CheckPrnnErrors(DrawingItem item)
        {
            string GetSafe(int index)
            {
                if (index >= item.Data.Count) return "";
                return item.Data[index]?.Trim() ?? "";
            }
            // Blank text, "<empty>" and "-" all count as missing, and `SafeGet` writes "-" as its
            // default.
            bool IsEmpty(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>" || value == "-";
            // A value starting with "ANC-" (ignoring case) counts as an anchor parent and is
            // treated like a missing value in the N101 check.
            bool IsAnchorParent(string value) => !IsEmpty(value) && value.StartsWith("ANC-", StringComparison.OrdinalIgnoreCase);
            if (item == null) return;
            while (item.Data.Count <= 212) item.Data.Add("");
            item.Data[212] = "";
            var errors = new List<string>();
            // N101 is listed first, so when it applies, its colours and state take priority over
            // the E codes.
            bool prnnWarn_MasterWaitingForPsedNps = IsEmpty(GetSafe(391)) || IsEmpty(GetSafe(392)) || IsAnchorParent(GetSafe(391)) || IsAnchorParent(GetSafe(392)) || OBLELIX.Helpers.OffPageConnectionCore.IsIncompleteMasterPipe(item);
            if (prnnWarn_MasterWaitingForPsedNps) errors.Add("prnnN101");
            bool prnnE_ShapeNpsMissing = IsEmpty(GetSafe(11));
            bool prnnE_FlowMarginMissing = !IsEmpty(GetSafe(20)) && IsEmpty(GetSafe(22));
            bool prnnE_NnMissing = IsEmpty(GetSafe(36)) || IsEmpty(GetSafe(38));
            bool prnnE_FlowRateMissing = IsEmpty(GetSafe(20));
            // A missing line length is ignored while `Data[316]` is "true", so length estimation
            // covers it.
            bool prnnE_LineLengthMissing = !string.Equals(GetSafe(316), "true", StringComparison.OrdinalIgnoreCase) && IsEmpty(GetSafe(13));
            bool prnnE_RhlMissing = IsEmpty(GetSafe(17)) || item.Data[17] == "-";
            if (prnnE_ShapeNpsMissing) errors.Add("prnnE101");
            if (prnnE_FlowMarginMissing) errors.Add("prnnE102");
            if (prnnE_NnMissing) errors.Add("prnnE103");
            if (prnnE_FlowRateMissing) errors.Add("prnnE104");
            if (prnnE_LineLengthMissing) errors.Add("prnnE105");
            if (prnnE_RhlMissing) errors.Add("prnnE106");
            // The ready id is added only when no other id was collected. For example, missing
            // values at 11 and 13 give "prnnE101,prnnE105" and no ready id.
            if (errors.Count == 0) errors.Add("prnnR101");
            item.Data[212] = string.Join(",", errors);
            ApplyPrnnState(item);
        }
        /// <summary>
        /// Does nothing unless the given object is this window's own item. The description lists
        /// every known id, while the colours and status text come only from the first id.
        /// </summary>
        public void ShowPrnnErrorUI(DrawingItem item)
        {
            // This is a reference comparison, so a different object with the same data is ignored.
            if (currentItem != item)
                return;
            string[] errorIds = item.Data[212].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (errorIds.Length > 0)
            {
                var statusLines = new List<string>();
                string statusText = null;
                // Used as the defaults when the first id is unknown or its colour text cannot be
                // converted.
                Brush statusBg = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                Brush statusFg = Brushes.Black;
                foreach (var id in errorIds)
                {
                    if (AppSettings.ErrorMessages.TryGetValue(id, out var line))
                    {
                        var parts = line.Split(',');
                        if (parts.Length >= 3)
                        {
                            statusLines.Add("• " + parts[0].Trim());
                            // A message line is expected as "description, background, foreground,
                            // state, status text". The fifth field is optional, and without it the
                            // status text stays null.
                            if (id == errorIds[0])
                            {
                                try
                                {
                                    statusBg = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                    statusFg = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                    // A bad colour string throws here and is swallowed, so any
                                    // defaults not yet replaced stay in use.
                                    statusText = parts.Length >= 5 ? parts[4].Trim() : statusText;
                                }
                                catch { }
                            }
                        }
                    }
                }
                ErrorDescriptionBox.Text = string.Join("\n", statusLines);
                StatusTextBlock.Text = statusText;
                StatusTextBlock.Background = statusBg;
                StatusTextBlock.Foreground = statusFg;
            }
            else
            {
                // An empty id list shows "Unknown Status" on a green tint.
                StatusTextBlock.Text = "Unknown Status";
                StatusTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                StatusTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescriptionBox.Text = "";
            }
            ApplyPrnnState(item);
        }
        /// <summary>
        /// Shows 3D rendering errors for items whose `Data[0]` starts with SHP (ids read from
        /// `Data[439]`) or CON (ids read from `Data[533]`). For any other prefix it returns and
        /// leaves the 3D status untouched.
        /// </summary>
        public void ShowPrnnRenderingErrorUI(DrawingItem item)
        {
            string tag = item?.Data?[0] ?? "";
            string renderingErrorsText = "";
            if (tag.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
                renderingErrorsText = item.Data.Count > 439 ? item.Data[439] ?? "" : "";
            else if (tag.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
                renderingErrorsText = item.Data.Count > 533 ? item.Data[533] ?? "" : "";
            else
                return;
            // "<empty>" or blank text means no ids, which leads to the "Unknown Status" branch.
            string[] errorIds = string.IsNullOrWhiteSpace(renderingErrorsText) || renderingErrorsText == "<empty>"
                ? Array.Empty<string>()
                : renderingErrorsText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (errorIds.Length > 0)
            {
                var statusLines = new List<string>();
                string statusText = null;
                Brush statusBg = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                Brush statusFg = Brushes.Black;
                foreach (var id in errorIds)
                {
                    if (AppSettings.ErrorMessages3D.TryGetValue(id, out var line))
                    {
                        var parts = line.Split(',');
                        if (parts.Length >= 3)
                        {
                            string usage = "• " + parts[0].Trim();
                            // CON W101: the collision target item tags are stored in Data[535];
                            // they are listed on a second line.
                            if (tag.StartsWith("CON", StringComparison.OrdinalIgnoreCase) &&
                                id.EndsWith("W101", StringComparison.OrdinalIgnoreCase))
                            {
                                // For a CON item's W101 id, the collision tags are added on an
                                // indented second line under that entry.
                                var collisionTags = GetConnectorAabbCrashItemTags(item);
                                if (collisionTags.Count > 0)
                                {
                                    usage += "\n  → Collision item : " + string.Join(", ", collisionTags);
                                }
                            }
                            statusLines.Add(usage);
                            if (id == errorIds[0])
                            {
                                try
                                {
                                    statusBg = (Brush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                    statusFg = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                    statusText = parts.Length >= 5 ? parts[4].Trim() : statusText;
                                }
                                catch { }
                            }
                        }
                    }
                }
                ErrorDescription3DBox.Text = string.Join("\n", statusLines);
                Status3DTextBlock.Text = statusText;
                Status3DTextBlock.Background = statusBg;
                Status3DTextBlock.Foreground = statusFg;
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
        /// Returns the tags of the items the connector collides with, read from `Data[535]`. The
        /// result is empty when the slot is missing, blank or "&lt;empty&gt;".
        /// </summary>
        private static List<string> GetConnectorAabbCrashItemTags(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 535) return new List<string>();

            string raw = item.Data[535] ?? "";
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>") return new List<string>();

            try
            {
                // A JSON string array is tried first. Blank entries are dropped, duplicates are
                // removed ignoring case, and the rest are sorted.
                var tags = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);
                return tags?
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList() ?? new List<string>();
            }
            catch
            {
                // Text that is not JSON is split on commas instead. For example, "B, a,b" gives
                // "a" and "B": the second "b" duplicates "B" ignoring case, and the first spelling
                // is kept.
                return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList();
            }
        }

        /// <summary>
        /// Copies the fourth field of the first id's message into `Data[424]`. It then recolours
        /// the pipe in the main window, together with its paired item when `GetPsedForMaster` finds
        /// one.
        /// </summary>
        public static void ApplyPrnnState(DrawingItem item)
        {
            if (item == null) return;
            string[] errorIds = item.Data[212].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (errorIds.Length == 0) return;
            if (AppSettings.ErrorMessages.TryGetValue(errorIds[0], out var lines))
            {
                var parts = lines.Split(',');
                // Messages with fewer than four fields leave `Data[424]` unchanged.
                if (parts.Length >= 4) item.Data[424] = parts[3].Trim();
            }
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.ChangePipeColor(item.Data[2]);
                // The paired item is recoloured as well, so both sides of the connection show the
                // same state.
                DrawingItem psed = OBLELIX.Helpers.OffPageConnectionCore.GetPsedForMaster(mw.AllItems, item);
                if (psed != null) mw.ChangePipeColor(psed.Data[2]);
            }
        }
        /// <summary>
        /// Reloads every control from the given item and makes it the current item. Other code can
        /// call this to push fresh data into an open window.
        /// </summary>
        public void prnnRefreshFromData(DrawingItem item)
        {
            if (item == null || item.Data == null) return;
            currentItem = item;
            (Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2], "prnnRefreshFromData");
            RefreshViewModelFromData(item);

            // 2026.05.12: shared pipe-catalog JSON.
            PipeCatalogHelper.Load(AllItems);

            {
                // Unlike the constructor, the class list here is sorted. The NPS list is filtered
                // by the class stored in `Data[10]`, and both values are set after their options.
                string currentClass = SafeGet(10, "-");
                PipeSizesRows[0].AvailableOptions = PipeCatalogHelper.PipeTotalDataEntries
                    .Select(p => p.Class)
                    .Distinct()
                    .OrderBy(c => c)
                    .ToList();
                PipeSizesRows[0].Value = currentClass;

                string currentNps = SafeGet(11, "-");
                PipeSizesRows[1].AvailableOptions = PipeCatalogHelper.PipeTotalDataEntries
                    .Where(p => p.Class == currentClass)
                    .Select(p => p.Size)
                    .Distinct()
                    .OrderBy(AppSettings.NpsSortKey)
                    .ToList();
                PipeSizesRows[1].Value = currentNps;
            }

            // Unit labels are re-read from the project settings, so a unit change elsewhere shows
            // up on refresh.
            StreamConditionRows[0].Value = SafeGet(7, "-"); StreamConditionRows[0].Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1001];
            LiquidConditionRows[0].Value = SafeGet(20, "-"); LiquidConditionRows[0].Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1004];
            LiquidConditionRows[1].Value = SafeGet(21, "-");
            LiquidConditionRows[2].Value = SafeGet(22, "-"); LiquidConditionRows[2].Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1006];
            LiquidConditionRows[3].Value = SafeGet(24, "-"); LiquidConditionRows[3].Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1013];
            NnConditionRows[0].Value = SafeGet(36, "-");
            NnConditionRows[1].Value = SafeGet(38, "-");
            
            // While the static flag is set, for example during a waypoint save, the rows are kept
            // as edited rather than reloaded from items.
            if (!SkipPipeWayPointGridRefresh) LoadPipeWayPointsFromItems();

            // Each grid is rebuilt, because its Initial call re-binds to `currentItem.Data[0]`,
            // which may have changed above.
            GridResultsR0Initial(); GridResultsR0AddRows();
            GridFittingW3Initial(); GridFittingW3AddRows();
            GridResultsR1Initial(); GridResultsR1AddRows();
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
            AppSettings.LoadErrorMessages();
            ShowPrnnErrorUI(item);
            ShowPrnnRenderingErrorUI(item);
            RerenderSigleShape3D(item);
        }
        /// <summary>
        /// Fills the view model and the directly bound controls from the item. Through `SafeGet`,
        /// any empty slot it reads is filled with "-", or with "false" for the two estimate flags.
        /// </summary>
        private void RefreshViewModelFromData(DrawingItem item)
        {
            if (viewModel == null) viewModel = new PipeViewModel();
            NameBox.Text = item.Data[2];
            viewModel.Service = SafeGet(4, "-");
            viewModel.Stream = SafeGet(3, "-");
            viewModel.Note = SafeGet(211, "-");
            viewModel.Memo = SafeGet(214, "-");
            viewModel.LineLength = SafeGet(13, "-");
            viewModel.LengthUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];
            // The flags count as on only for the text "true" (ignoring case); anything else,
            // including the default written here, means off.
            viewModel.IsEstimateLength = string.Equals(SafeGet(316, "false"), "true", StringComparison.OrdinalIgnoreCase);
            viewModel.IsEstimateElbowEqLength = string.Equals(SafeGet(315, "false"), "true", StringComparison.OrdinalIgnoreCase);
            // A stored value not in `fittingOptions`, such as the default "-", matches no entry,
            // so the combo box shows no selection.
            FittingComboBox.SelectedItem = SafeGet(14, "-");
            RefreshLineTypeComboBoxFromItem(item, false);
            RefreshPipeFittingsUi(item);
            if (viewModel.IsEstimateLength)
            {
                LineLengthBox.IsReadOnly = true;
                LineLengthBox.IsEnabled = false;
                LineLengthBox.Style = (Style)FindResource("TextBoxReadOnlyStyle");
            }
            else
            {
                LineLengthBox.IsReadOnly = false;
                LineLengthBox.IsEnabled = true;
                LineLengthBox.Style = (Style)FindResource("TextBoxBlueInputStyle");
            }
        }
        /// <summary>
        /// Binds the stream grid. The value column is numeric and editable, and the three cells set
        /// read-only below cannot be edited.
        /// </summary>
        private void InitializePrnnStreamConditionGrid()
        {
            PrnnStreamConditionGrid.CellEditCommitting += ConditionGrid_CellEditCommitting;
            PrnnStreamConditionGrid.CellEditCommitted += ConditionGrid_CellEditCommitted;
            PrnnStreamConditionGrid.BulkEditCompleted += ConditionGrid_BulkEditCompleted;
            PrnnStreamConditionGrid.SetData(StreamConditionRows, new[] {
                // Column 1: condition name - no visible header text, read-only
                new ShapeWinGridColumn
                {
                    Header = "",
                    PropertyName = "StreamCondition",
                    Width = 160,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                // Column 2: unit - no visible header text, read-only
                new ShapeWinGridColumn
                {
                    Header = "",
                    PropertyName = "Unit",
                    Width = 80,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                // Column 3: value editor
                new ShapeWinGridColumn
                {
                    Header = "",
                    PropertyName = "Value",
                    Width = 80,
                    IsReadOnly = false,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    IsNumeric = true,
                }
                });

            // Value cells of rows 1 to 3 are locked; only row 0, temperature, stays editable.
            PrnnStreamConditionGrid.SetCellReadOnly(1, 2, true);
            PrnnStreamConditionGrid.SetCellReadOnly(2, 2, true);
            PrnnStreamConditionGrid.SetCellReadOnly(3, 2, true);
        }
        /// <summary>
        /// Same three-column layout as the stream grid, with all liquid values editable.
        /// </summary>
        private void InitializePrnnLiquidConditionGrid()
        {
            PrnnLiquidConditionGrid.CellEditCommitting += ConditionGrid_CellEditCommitting;
            PrnnLiquidConditionGrid.CellEditCommitted += ConditionGrid_CellEditCommitted;
            PrnnLiquidConditionGrid.BulkEditCompleted += ConditionGrid_BulkEditCompleted;
            PrnnLiquidConditionGrid.SetData(LiquidConditionRows, new[] {
                // Column 1: condition name - no visible header text, read-only
                new ShapeWinGridColumn
                {
                    Header = "",
                    PropertyName = "LiquidCondition",
                    Width = 160,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                // Column 2: unit - no visible header text, read-only
                new ShapeWinGridColumn
                {
                    Header = "",
                    PropertyName = "Unit",
                    Width = 80,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                // Column 3: value editor
                new ShapeWinGridColumn
                {
                    Header = "",
                    PropertyName = "Value",
                    Width = 80,
                    IsReadOnly = false,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    IsNumeric = true,
                }
                });
        }
        /// <summary>
        /// Same layout again, used for the two power-law inputs.
        /// </summary>
        private void InitializeNnConditionGrid()
        {
            NnConditionGrid.CellEditCommitting += ConditionGrid_CellEditCommitting;
            NnConditionGrid.CellEditCommitted += ConditionGrid_CellEditCommitted;
            NnConditionGrid.BulkEditCompleted += ConditionGrid_BulkEditCompleted;
            NnConditionGrid.SetData(NnConditionRows, new[] {
                // Column 1: condition name - no visible header text, read-only
                new ShapeWinGridColumn
                {
                    Header = "",
                    PropertyName = "NnCondition",
                    Width = 160,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                // Column 2: unit - no visible header text, read-only
                new ShapeWinGridColumn
                {
                    Header = "",
                    PropertyName = "Unit",
                    Width = 80,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                // Column 3: value editor
                new ShapeWinGridColumn
                {
                    Header = "",
                    PropertyName = "Value",
                    Width = 80,
                    IsReadOnly = false,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    IsNumeric = true,
                }
                });
        }
        /// <summary>
        /// Picks the cell map by the grid that raised the event. An unknown sender gives null, and
        /// the commit handler then cancels the edit.
        /// </summary>
        private Dictionary<(int row, int col), int> GetConditionDataMap(object sender)
        {
            if (sender == PrnnStreamConditionGrid) return streamConditionMap;
            if (sender == PrnnLiquidConditionGrid) return liquidConditionMap;
            if (sender == NnConditionGrid) return nnConditionMap;
            return null;
        }
        /// <summary>
        /// Checks a condition value before it is committed, and may rewrite `e.NewValue`. Blank
        /// input becomes "&lt;empty&gt;" and is always accepted.
        /// </summary>
        private void ConditionGrid_CellEditCommitting(object sender, ShapeWinGridCellEditEventArgs e)
        {
            void Warn(string text) => MessageBox.Show(text, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Indices 3, 7 and 21 skip the positive, non-zero rule. For example, a temperature of
            // -10 is accepted while a flow rate of 0 goes through the stricter helper.
            bool UsePositiveNot0(int idx) =>
                idx != 3 && idx != 7 && idx != 21;
            bool UseDesignMarginLimit(int idx) => idx == 21;
            string Label(int idx) => idx switch
            {
                3  => "Stream No in Heat and Material Balance",
                7  => "Temperature",
                20 => "Liquid Flow Rate",
                21 => "Liquid Flow Rate Design Margin",
                22 => "Liquid Density",
                24 => "Liquid Surface Tension",
                36 => "Power Law Index (n)",
                38 => "Consistency Index (K)",
                _  => "Value"
            };
            var map = GetConditionDataMap(sender);
            // Cells outside the map, such as label or unit cells, are cancelled.
            if (map == null || !map.TryGetValue((e.RowIndex, e.ColumnIndex), out int idx))
            {
                e.Cancel = true;
                return;
            }
            // Input is trimmed before parsing and saving.
            string input = string.IsNullOrWhiteSpace(e.NewValue) ? "<empty>" : e.NewValue.Trim();
            if (input != "<empty>")
            {
                // Parsing uses the current culture. Text that does not parse, or parses to NaN or
                // infinity, is rejected.
                if (!double.TryParse(input, out double parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed))
                {
                    Warn($"The input value '{input}' is not a valid number.");
                    e.Cancel = true;
                    return;
                }
            }
            // The design margin must be greater than -100: -100 is rejected and -99.5 passes.
            if (UseDesignMarginLimit(idx) && input != "<empty>" &&
                double.TryParse(input, out double designMargin) && designMargin <= -100.0)
            {
                Warn($"{Label(idx)} must be greater than -100.");
                e.Cancel = true;
                return;
            }
            // The helper gets the cell's old value as the fallback and `Warn` for messages; its
            // result becomes the committed text.
            if (UsePositiveNot0(idx))
            {
                input = TextBoxHelper.ValidationHelper.NumericPositiveOrEmptyNot0(
                    input, idx, Label(idx),
                    _ => e.OldValue,
                    Warn);
            }
            e.NewValue = input;
        }
        /// <summary>
        /// Stores the committed text at the mapped `Data` index. A single edit runs the calculation
        /// straight away, while a bulk edit waits for `BulkEditCompleted`, so a multi-cell paste
        /// triggers one calculation.
        /// </summary>
        private void ConditionGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            var map = GetConditionDataMap(sender);
            if (map != null && map.TryGetValue((e.RowIndex, e.ColumnIndex), out int idx))
                currentItem.Data[idx] = e.NewValue;
            if (!e.IsBulkEdit)
                CompleteConditionGridEdit();
        }
        private void ConditionGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            CompleteConditionGridEdit();
        }
        /// <summary>
        /// The calculation runs before the error check, so the check sees the new results.
        /// </summary>
        private void CompleteConditionGridEdit()
        {
            var lineCalc = new LineCalculation();
            lineCalc.prnnCalculations1(currentItem);
            lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            WinHelper.MarkDirty($"ConditionGrid edit ({currentItem.Data[2]})");
        }
        /// <summary>
        /// Refills the options for the row being edited from a freshly loaded catalog: every class
        /// for row 0, and only the current class's sizes for row 1.
        /// </summary>
        private void PipeSizesGrid_CellEditBeginning(object sender, ShapeWinGridCellEditEventArgs e)
        {
            if (e.Cancel) return;
            if (e.Row is not PipeSizesRow row) return;
            int rowIndex = PipeSizesRows.IndexOf(row);
            PipeCatalogHelper.Load(AllItems);
            // Blank or "<empty>" class leaves the size list empty, so no size can be picked until
            // a class is chosen.
            if (rowIndex == 0) // Class
            {
                row.AvailableOptions = PipeCatalogHelper.PipeTotalDataEntries
                    .Select(p => p.Class)
                    .Distinct()
                    .OrderBy(c => c)
                    .ToList();
            }
            else if (rowIndex == 1) // Size (NPS)
            {
                string selectedClass = PipeSizesRows[0].Value?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(selectedClass) || selectedClass == "<empty>")
                {
                    row.AvailableOptions = new List<string>();
                    return;
                }
                row.AvailableOptions = PipeCatalogHelper.PipeTotalDataEntries
                    .Where(p => string.Equals(p.Class, selectedClass, StringComparison.Ordinal))
                    .Select(p => p.Size)
                    .Distinct()
                    .OrderBy(AppSettings.NpsSortKey)
                    .ToList();
            }
        }
        /// <summary>
        /// Binds the size grid. Its value column uses a ComboBox editor whose choices come from
        /// each row's `AvailableOptions`.
        /// </summary>
        private void InitializePipeSizesGrid()
        {
            PipeSizesGrid.CellEditBeginning += PipeSizesGrid_CellEditBeginning;
            PipeSizesGrid.CellEditCommitting += PipeSizesGrid_CellEditCommitting;
            PipeSizesGrid.CellEditCommitted += PipeSizesGrid_CellEditCommitted;
            PipeSizesGrid.BulkEditCompleted += PipeSizesGrid_BulkEditCompleted;
            PipeSizesGrid.SetData(PipeSizesRows, new[] {
                // Column 1: label - no visible header text
                new ShapeWinGridColumn
                {
                    Header = "",
                    PropertyName = "PipeSizes",
                    Width = 160,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                // Column 2: unit - no visible header text
                new ShapeWinGridColumn
                {
                    Header = "",
                    PropertyName = "Unit",
                    Width = 80,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                // Column 3: value editor - visible header
                new ShapeWinGridColumn
                {
                    Header = "Piping Class",
                    PropertyName = "Value",
                    Width = 80,
                    IsReadOnly = false,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSourceGetter = (row) => ((PipeSizesRow)row).AvailableOptions
                } });
        }
        /// <summary>
        /// Options are rebuilt first, so the validation checks the typed value against the current
        /// catalog.
        /// </summary>
        private void PipeSizesGrid_CellEditCommitting(object sender, ShapeWinGridCellEditEventArgs e)
        {
            PipeSizesGrid_CellEditBeginning(sender, e);
            ValidateInputGridCell(sender, e);
        }
        /// <summary>
        /// Writes the class or size into `Data[10]` or `Data[11]`. A blank selection returns before
        /// any write and before completion.
        /// </summary>
        private void PipeSizesGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            if (e.Row is not PipeSizesRow row) return;
            int rowIndex = e.RowIndex;
            if (rowIndex == 0)  // Class
            {
                string selectedClass = row.Value?.Trim();
                if (string.IsNullOrWhiteSpace(selectedClass))
                    return;
                currentItem.Data[10] = selectedClass;
                List<string> npsOptions = PipeCatalogHelper.PipeTotalDataEntries
                    .Where(p => p.Class == selectedClass)
                    .Select(p => p.Size)
                    .Distinct()
                    .OrderBy(AppSettings.NpsSortKey)
                    .ToList();
                PipeSizesRows[1].AvailableOptions = npsOptions;
                // keep current NPS if it exists in new class, otherwise clear Data[11]
                string currentNps = PipeSizesRows[1].Value?.Trim();
                // The size is kept only if the new class offers it. For example, if the new class
                // offers sizes 3 and 4, a current "4" is kept and a current "2" becomes "<empty>".
                if (!npsOptions.Contains(currentNps))
                {
                    if (currentItem != null)
                    {
                        currentItem.Data[11] = "<empty>";
                        PipeSizesRows[1].Value = "<empty>";
                    }
                }
                else
                {
                    currentItem.Data[11] = currentNps;
                }
            }
            else if (rowIndex == 1)  // NPS
            {
                string selectedNps = row.Value?.Trim();
                if (string.IsNullOrWhiteSpace(selectedNps))
                    return;
                currentItem.Data[11] = selectedNps;
            }
            // A bulk edit defers the completion to `PipeSizesGrid_BulkEditCompleted`.
            if (!e.IsBulkEdit)
                CompletePipeSizesGridEdit();
        }
        private void PipeSizesGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            CompletePipeSizesGridEdit();
        }
        /// <summary>
        /// Applies catalog data for the chosen class and size, recomputes units, schedules the
        /// delayed error check and refreshes the 3D and grid views.
        /// </summary>
        private void CompletePipeSizesGridEdit()
        {
            // Both class and size must match one catalog entry. Without a match, no catalog data
            // is applied and the other steps still run.
            var entry = PipeCatalogHelper.PipeTotalDataEntries
                .FirstOrDefault(p => p.Class == PipeSizesRows[0].Value?.Trim()
                                  && p.Size == PipeSizesRows[1].Value?.Trim());
            if (entry != null)
                PipeCatalogHelper.ApplyPipeCatalogDataToItem(currentItem, entry.Size, entry.Schedule, entry.Roughness);
            var lineCalc = new LineCalculation();
            var mw = Application.Current.MainWindow as MainWindow;
            // The unit recalculation runs right away, while the error check waits one second
            // through `SchedulePipeSizeErrorCheck`.
            lineCalc.prnnApplyUnitChange(currentItem);
            SchedulePipeSizeErrorCheck(currentItem);
            Win3DRender.RefreshPipeSizeChange3D(AllItems, currentItem);
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            mw?.RefreshDataGrid(currentItem.Data[2], true, true);
            WinHelper.MarkDirty($"PipeSizesGrid_CellEditEnding ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Can run many times, on every refresh. Handlers are removed before they are added so each
        /// fires only once.
        /// </summary>
        private void GridFittingW3Initial()
        {
            PrnnFittingGridW3.HighlightSelectedRowProperty = true;
            GridCatalogDefaults.EnsureLoaded();
            prnnfittingW3VM.SetColumns(AllItems, "prnn");
            PrnnFittingGridW3.CellEditCommitting -= ValidateInputGridCell;
            PrnnFittingGridW3.CellEditCommitted -= FittingGrid_CellEditCommitted;
            PrnnFittingGridW3.BulkEditCompleted -= FittingGrid_BulkEditCompleted;
            PrnnFittingGridW3.CellEditCommitting += ValidateInputGridCell;
            PrnnFittingGridW3.CellEditCommitted += FittingGrid_CellEditCommitted;
            PrnnFittingGridW3.BulkEditCompleted += FittingGrid_BulkEditCompleted;
            // The value column reads and writes the row under the key `currentItem.Data[0]`,
            // looked up on each call, so it follows a current-item switch.
            PrnnFittingGridW3.SetData(prnnfittingW3VM.Rows, new[] {
                new ShapeWinGridColumn
                {
                    PropertyName = "Label",
                    Width = 300,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                new ShapeWinGridColumn
                {
                    PropertyName = "Unit",
                    Width = 80,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                new ShapeWinGridColumn
                {
                    PropertyName = "Value",
                    Width = 80,
                    IsNumeric = true,
                    FontWeight = FontWeights.Bold,
                    ValueGetter = (row) => ((MatrixRow)row)[currentItem.Data[0]],
                    ValueSetter = (row, value) => ((MatrixRow)row)[currentItem.Data[0]] = value
                } });
        }
        /// <summary>
        /// Writes the value into `Data[row.DataIndex]`. A bulk edit defers the follow-up work to
        /// `FittingGrid_BulkEditCompleted`.
        /// </summary>
        private void FittingGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            if (e.Row is MatrixRow row)
                currentItem.Data[row.DataIndex] = e.NewValue;
            if (!e.IsBulkEdit)
                CompleteFittingGridEdit();
        }
        private void FittingGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            CompleteFittingGridEdit();
        }
        /// <summary>
        /// Uses the error-check variant that leaves out the current item, and runs no line
        /// calculation here.
        /// </summary>
        private void CompleteFittingGridEdit()
        {
            var lineCalc = new LineCalculation();
            lineCalc.CheckAllErrorsAndRefreshOpenWindowsLocalExceptCurrentItem(AllItems, currentItem);
            PipeWorkbookView.Active?.PipeworkRefreshByItem(currentItem.Data[0]);
            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
            WinHelper.MarkDirty($"FittingGrid edit ({currentItem.Data[2]})");
        }
        /// <summary>
        /// Adds the 39 fitting rows for indices 223 to 261 in order, after clearing the old rows.
        /// </summary>
        private void GridFittingW3AddRows()
        {
            prnnfittingW3VM.Rows.Clear();
            prnnfittingW3VM.AddRow("prnn", 223, AllItems);
            prnnfittingW3VM.AddRow("prnn", 224, AllItems);
            prnnfittingW3VM.AddRow("prnn", 225, AllItems);
            prnnfittingW3VM.AddRow("prnn", 226, AllItems);
            prnnfittingW3VM.AddRow("prnn", 227, AllItems);
            prnnfittingW3VM.AddRow("prnn", 228, AllItems);
            prnnfittingW3VM.AddRow("prnn", 229, AllItems);
            prnnfittingW3VM.AddRow("prnn", 230, AllItems);
            prnnfittingW3VM.AddRow("prnn", 231, AllItems);
            prnnfittingW3VM.AddRow("prnn", 232, AllItems);
            prnnfittingW3VM.AddRow("prnn", 233, AllItems);
            prnnfittingW3VM.AddRow("prnn", 234, AllItems);
            prnnfittingW3VM.AddRow("prnn", 235, AllItems);
            prnnfittingW3VM.AddRow("prnn", 236, AllItems);
            prnnfittingW3VM.AddRow("prnn", 237, AllItems);
            prnnfittingW3VM.AddRow("prnn", 238, AllItems);
            prnnfittingW3VM.AddRow("prnn", 239, AllItems);
            prnnfittingW3VM.AddRow("prnn", 240, AllItems);
            prnnfittingW3VM.AddRow("prnn", 241, AllItems);
            prnnfittingW3VM.AddRow("prnn", 242, AllItems);
            prnnfittingW3VM.AddRow("prnn", 243, AllItems);
            prnnfittingW3VM.AddRow("prnn", 244, AllItems);
            prnnfittingW3VM.AddRow("prnn", 245, AllItems);
            prnnfittingW3VM.AddRow("prnn", 246, AllItems);
            prnnfittingW3VM.AddRow("prnn", 247, AllItems);
            prnnfittingW3VM.AddRow("prnn", 248, AllItems);
            prnnfittingW3VM.AddRow("prnn", 249, AllItems);
            prnnfittingW3VM.AddRow("prnn", 250, AllItems);
            prnnfittingW3VM.AddRow("prnn", 251, AllItems);
            prnnfittingW3VM.AddRow("prnn", 252, AllItems);
            prnnfittingW3VM.AddRow("prnn", 253, AllItems);
            prnnfittingW3VM.AddRow("prnn", 254, AllItems);
            prnnfittingW3VM.AddRow("prnn", 255, AllItems);
            prnnfittingW3VM.AddRow("prnn", 256, AllItems);
            prnnfittingW3VM.AddRow("prnn", 257, AllItems);
            prnnfittingW3VM.AddRow("prnn", 258, AllItems);
            prnnfittingW3VM.AddRow("prnn", 259, AllItems);
            prnnfittingW3VM.AddRow("prnn", 260, AllItems);
            prnnfittingW3VM.AddRow("prnn", 261, AllItems);
        }
        /// <summary>
        /// Fixed read-only columns; the rows are set later by `RefreshPipeFittingsUi`.
        /// </summary>
        private void InitializeModeledElbowsGrid()
        {
            ModeledElbowsGrid.SetColumns(new[] {
                new ShapeWinGridColumn
                {
                    Header = "Fitting",
                    PropertyName = "Item",
                    Width = 300,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                new ShapeWinGridColumn
                {
                    Header = "Unit",
                    PropertyName = "Unit",
                    Width = 80,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                new ShapeWinGridColumn
                {
                    Header = "Qty",
                    PropertyName = "Quantity",
                    Width = 80,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                } });
        }
        // Hides and shows the Pipe Fittings panel and Modeled Elbow grid according to the fitting selection.
        private void RefreshPipeFittingsUi(DrawingItem item)
        {
            if (item?.Data == null) return;
            // The combo box selection wins; `Data[14]` is used only when nothing is selected.
            bool isFitting = WinHelper.IsFittingMethod(
                (FittingComboBox.SelectedItem as string) ?? (item.Data.Count > 14 ? item.Data[14] : ""));
            EstimateElbowEqLengthPanel.Visibility = isFitting ? Visibility.Visible : Visibility.Collapsed;
            PipeFittingsPanel.Visibility = isFitting ? Visibility.Visible : Visibility.Collapsed;
            // Modeled elbows show only for a fitting method with `Data[315]` equal to "true".
            // Otherwise the grid gets an empty row list and is hidden together with its title.
            bool showModeledElbows = isFitting && item.Data.Count > 315
                                     && string.Equals(item.Data[315], "true", StringComparison.OrdinalIgnoreCase);
            ModeledElbowsGrid.SetRows(showModeledElbows
                ? WinHelper.ReadModeledElbowSummaryRows317(item)
                : new List<WinHelper.ModeledElbow317SummaryRow>());
            ModeledElbowsGrid.Visibility = showModeledElbows ? Visibility.Visible : Visibility.Collapsed;
            ModeledElbowsTitleTextBlock.Visibility = ModeledElbowsGrid.Visibility;
            WinHelper.RefreshEqLengthDefineTextBlock(EqLengthDefine, item);
        }

        // ================= Pipe Waypoint grid (Geometry tab) =================

        private void InitializePipeWayPointGrid()
        {
            // Numeric cells go through `WayPointGrid_CellEditCommitting`, and every committed edit
            // leads to a full waypoint save.
            PipeWayPointGrid.CellEditCommitting += WayPointGrid_CellEditCommitting;
            PipeWayPointGrid.CellEditCommitted += WayPointGrid_CellEditCommitted;
            PipeWayPointGrid.BulkEditCompleted += WayPointGrid_BulkEditCompleted;
            PipeWayPointGrid.SelectionChanged += PipeWayPointGrid_SelectionChanged;
            // Disjoint selection lets several separate rows be chosen, which the delete and move
            // commands use.
            PipeWayPointGrid.AllowDisjointSelection = true;

            PipeWayPointGrid.SetData(
                PipeWayPointRows, new[] {

                new ShapeWinGridColumn
                {
                    Header = "No.",
                    PropertyName = "PointNumber",
                    Width = 40,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },

                new ShapeWinGridColumn
                {
                    Header = "X",
                    PropertyName = "ValueX",
                    Width = 40,
                    IsReadOnly = false,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    IsNumeric = true
                },

                new ShapeWinGridColumn
                {
                    Header = "Y",
                    PropertyName = "ValueY",
                    Width = 40,
                    IsReadOnly = false,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    IsNumeric = true
                },

                new ShapeWinGridColumn
                {
                    Header = "Z",
                    PropertyName = "ValueZ",
                    Width = 40,
                    IsReadOnly = false,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    IsNumeric = true
                },
                new ShapeWinGridColumn
                {
                    Header = "Rotation",
                    PropertyName = "Rotation",
                    Width = 80,
                    IsReadOnly = false,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    IsNumeric = true
                },
                new ShapeWinGridColumn
                {
                    Header = "Orientation",
                    PropertyName = "Orientation",
                    Width = 80,
                    IsReadOnly = false,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSourceGetter = row => ((PipeWayPointRow)row).Orientations
                },
                new ShapeWinGridColumn
                {
                    Header = "Flip",
                    PropertyName = "Flip",
                    Width = 80,
                    IsReadOnly = false,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSourceGetter = row => ((PipeWayPointRow)row).Flips
                }
            });
        }

        /// <summary>
        /// ComboBox cells get the generic check. Numeric cells accept blank as "&lt;empty&gt;" and
        /// otherwise need a finite number.
        /// </summary>
        private void WayPointGrid_CellEditCommitting(
            object sender,
            ShapeWinGridCellEditEventArgs e)
        {
            // Orientation and Flip must match one of the row's fixed choices.
            if (e.Column.EditorType == ShapeWinGridType.ComboBox)
            {
                ValidateInputGridCell(sender, e);
                return;
            }

            // Blank input becomes "<empty>", which parses as valid and marks the coordinate as
            // unset.
            string input = NormalizeWayPointCell(e.NewValue);

            if (!TryParseWayPointFloat(input, out float parsed) ||
                float.IsNaN(parsed) ||
                float.IsInfinity(parsed))
            {
                MessageBox.Show(
                    $"The input value '{e.NewValue}' is not a valid number.",
                    "Invalid Input",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                e.Cancel = true;
                return;
            }

            // The normalised text is what gets committed, so a blank cell shows "<empty>".
            e.NewValue = input;
        }

        /// <summary>
        /// A bulk edit waits for `BulkEditCompleted`, so a paste triggers only one save.
        /// </summary>
        private void WayPointGrid_CellEditCommitted(
            object sender,
            ShapeWinGridCellEditEventArgs e)
        {
            if (!e.IsBulkEdit)
                CompleteWayPointGridEdit();
        }

        private void WayPointGrid_BulkEditCompleted(
            object sender,
            ShapeWinGridBulkEditEventArgs e)
        {
            CompleteWayPointGridEdit();
        }

        /// <summary>
        /// Renumbers and saves with messages shown. Meanwhile the waypoint reload is suppressed, so
        /// the grid does not reload from items during its own save.
        /// </summary>
        private void CompleteWayPointGridEdit()
        {
            // The earlier flag value is put back in `finally`, so an outer operation that had
            // already set it keeps it set.
            bool oldSkipRefresh = SkipPipeWayPointGridRefresh;
            SkipPipeWayPointGridRefresh = true;

            try
            {
                RenumberPipeWayPoints();
                SavePipeWayPointsData(showMessage: true);
            }
            finally
            {
                SkipPipeWayPointGridRefresh = oldSkipRefresh;
            }
        }

        /// <summary>
        /// Stores the grid's current row index.
        /// </summary>
        private void PipeWayPointGrid_SelectionChanged(
            object sender,
            EventArgs e)
        {
            _selectedPipeWayPointIndex = PipeWayPointGrid.CurrentRowIndex;
        }

        /// <summary>
        /// Maps the grid's selected indices to row objects, so they still identify the same rows
        /// after a reorder.
        /// </summary>
        private List<PipeWayPointRow> GetSelectedPipeWayPointRows()
        {
            return PipeWayPointGrid.GetSelectedRowIndices()
                .Select(i => PipeWayPointRows[i])
                .ToList();
        }

        /// <summary>
        /// Example: with rows 1 and 4 selected, the insert index is 5; with nothing selected, the
        /// new row goes at the end.
        /// </summary>
        private int GetPipeWayPointInsertIndexFromSelectedCells()
        {
            var selectedIndices = GetSelectedPipeWayPointIndices();

            if (selectedIndices.Count <= 0)
                return PipeWayPointRows.Count;

            // Put the new waypoint directly below the currently selected block.
            return selectedIndices.Max() + 1;
        }

        /// <summary>
        /// Selects rows by their current indices, then focuses the grid.
        /// </summary>
        private void SelectPipeWayPointRows(List<PipeWayPointRow> rows)
        {
            PipeWayPointGrid.SelectRows(
                rows.Select(row => PipeWayPointRows.IndexOf(row)));

            PipeWayPointGrid.Focus();
        }

        /// <summary>
        /// Selects the row's first cell. A row no longer in the collection is ignored.
        /// </summary>
        private void SelectPipeWayPointCell(PipeWayPointRow row)
        {
            int rowIndex = PipeWayPointRows.IndexOf(row);

            if (rowIndex < 0)
                return;

            PipeWayPointGrid.SelectCell(rowIndex, 0);
            PipeWayPointGrid.Focus();
        }

        /// <summary>
        /// Generic cell check. Blank input becomes "&lt;empty&gt;" and passes. ComboBox cells must
        /// match an option exactly, and numeric cells must parse, in the current culture, to a
        /// finite double. Other columns accept any text.
        /// </summary>
        private void ValidateInputGridCell(
            object sender,
            ShapeWinGridCellEditEventArgs e)
        {
            string input = string.IsNullOrWhiteSpace(e.NewValue)
                ? "<empty>"
                : e.NewValue.Trim();

            bool isValid = true;

            if (input != "<empty>")
            {
                if (e.Column.EditorType == ShapeWinGridType.ComboBox)
                {
                    // The match is an exact, case-sensitive string match against the column's
                    // items source for this row.
                    isValid = e.Column.GetItemsSource(e.Row)?.Contains(input) == true;
                }
                else if (e.Column.IsNumeric)
                {
                    isValid = double.TryParse(input, out double parsed) &&
                              !double.IsNaN(parsed) &&
                              !double.IsInfinity(parsed);
                }
            }

            if (!isValid)
            {
                MessageBox.Show(
                    $"The input value '{input}' is not valid for this cell.",
                    "Invalid Input",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                e.Cancel = true;
                return;
            }

            e.NewValue = input;
        }

        /// <summary>
        /// Binds the first results grid to the values of `currentItem.Data[0]`, with the unit
        /// column hidden by width 0.
        /// </summary>
        private void GridResultsR0Initial()
        {
            GridCatalogDefaults.EnsureLoaded();
            prnnresultsR0VM.SetColumns(AllItems, "prnn");
            PrnnResultsGridR0.ConfigureWidths(labelWidth: 160, unitWidth: 0);
            PrnnResultsGridR0.SetData(prnnresultsR0VM.Rows, currentItem.Data[0]);
        }
        /// <summary>
        /// Rows appear in the order added here, not in index order.
        /// </summary>
        private void GridResultsR0AddRows()
        {
            prnnresultsR0VM.Rows.Clear();
            prnnresultsR0VM.AddRow("prnn", 12, AllItems);
            prnnresultsR0VM.AddRow("prnn", 17, AllItems);
            prnnresultsR0VM.AddRow("prnn", 18, AllItems);
            prnnresultsR0VM.AddRow("prnn", 352, AllItems);
            prnnresultsR0VM.AddRow("prnn", 353, AllItems);
            prnnresultsR0VM.AddRow("prnn", 15, AllItems);
            prnnresultsR0VM.AddRow("prnn", 16, AllItems);
        }
        /// <summary>
        /// Same binding as the first results grid, with a wider label column and the unit column
        /// hidden.
        /// </summary>
        private void GridResultsR1Initial()
        {
            GridCatalogDefaults.EnsureLoaded();
            prnnresultsR1VM.SetColumns(AllItems, "prnn");
            PrnnResultsGridR1.ConfigureWidths(labelWidth: 260, unitWidth: 0);
            PrnnResultsGridR1.SetData(prnnresultsR1VM.Rows, currentItem.Data[0]);
        }
        /// <summary>
        /// Adds 31 result rows in display order, not index order.
        /// </summary>
        private void GridResultsR1AddRows()
        {
            prnnresultsR1VM.Rows.Clear();
            prnnresultsR1VM.AddRow("prnn", 2, AllItems);
            prnnresultsR1VM.AddRow("prnn", 7, AllItems);
            prnnresultsR1VM.AddRow("prnn", 8, AllItems);
            prnnresultsR1VM.AddRow("prnn", 9, AllItems);
            prnnresultsR1VM.AddRow("prnn", 5, AllItems);
            prnnresultsR1VM.AddRow("prnn", 13, AllItems);
            prnnresultsR1VM.AddRow("prnn", 352, AllItems);
            prnnresultsR1VM.AddRow("prnn", 353, AllItems);
            prnnresultsR1VM.AddRow("prnn", 16, AllItems);
            prnnresultsR1VM.AddRow("prnn", 15, AllItems);
            prnnresultsR1VM.AddRow("prnn", 14, AllItems);
            prnnresultsR1VM.AddRow("prnn", 20, AllItems);
            prnnresultsR1VM.AddRow("prnn", 25, AllItems);
            prnnresultsR1VM.AddRow("prnn", 26, AllItems);
            prnnresultsR1VM.AddRow("prnn", 22, AllItems);
            prnnresultsR1VM.AddRow("prnn", 23, AllItems);
            prnnresultsR1VM.AddRow("prnn", 24, AllItems);
            prnnresultsR1VM.AddRow("prnn", 27, AllItems);
            prnnresultsR1VM.AddRow("prnn", 28, AllItems);
            prnnresultsR1VM.AddRow("prnn", 29, AllItems);
            prnnresultsR1VM.AddRow("prnn", 31, AllItems);
            prnnresultsR1VM.AddRow("prnn", 32, AllItems);
            prnnresultsR1VM.AddRow("prnn", 33, AllItems);
            prnnresultsR1VM.AddRow("prnn", 35, AllItems);
            prnnresultsR1VM.AddRow("prnn", 36, AllItems);
            prnnresultsR1VM.AddRow("prnn", 37, AllItems);
            prnnresultsR1VM.AddRow("prnn", 38, AllItems);
            prnnresultsR1VM.AddRow("prnn", 39, AllItems);
            prnnresultsR1VM.AddRow("prnn", 40, AllItems);
            prnnresultsR1VM.AddRow("prnn", 44, AllItems);
            prnnresultsR1VM.AddRow("prnn", 43, AllItems);
        }
        /// <summary>
        /// Removes everything drawn for one tag: viewport items, overlay labels with the "t", "l"
        /// and "n" prefixes, and obstacle entries.
        /// </summary>
        public void RemoveSigleShape3D(string tag)
        {
            foreach (var m in view1.Items.Where(m => m?.Tag?.ToString() == tag).ToList())
                view1.Items.Remove(m);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + tag); // Positional Information label
            Shape3DRenderer.ObstacleManager.RemoveTag(tag);
        }

        /// <summary>
        /// Clears the pipe and all its waypoints from the view, then renders the pipe again from
        /// its saved path. Flange and stream labels are added only when rendering succeeded.
        /// </summary>
        public void RerenderSigleShape3D(DrawingItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Data[2])) return;
            string tag = item.Data[2];
            RemoveSigleShape3D(tag);
            // Waypoint visuals are cleared as well, so moved or deleted waypoints leave nothing
            // behind.
            foreach (var wp in GetWayPointItemsOrdered())
                if (wp.Data.Count > 2 && !string.IsNullOrWhiteSpace(wp.Data[2])) RemoveSigleShape3D(wp.Data[2]);
            bool rendered = false;
            // Only items whose `Data[1]` starts with "prnn" are drawn again; for any other item
            // the view is just cleared.
            if (item.Data[1].StartsWith("prnn"))
                rendered = Connector3DRenderer.RenderPipeFromSavedPathOnly(view1, AllItems, item, true, false);
            if (rendered)
                Shape3DRenderer.AddFlangeStreamLabels(view1, OverlayCanvas, item);
        }
        /// <summary>
        /// Prepares the 3D view when the Geometry tab is selected: it adds the ground and fits the
        /// camera to the south view.
        /// </summary>
        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!GeometryTab.IsSelected)
                return;
            // `SelectionChanged` bubbles up from inner combo boxes and grids, so only events
            // raised by `MainTabControl` itself are handled.
            if (e.Source != MainTabControl) return;
            Shape3DRenderer.AddGroundPaved(view1);
            // Deferred to Render priority so that the tab's layout has a size before zooming.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A viewport not yet laid out waits for its first real size through
                // `View1_SizeChanged`, which unhooks itself after one fit.
                if (view1.ActualWidth < 2 || view1.ActualHeight < 2)
                {
                    view1.SizeChanged += View1_SizeChanged;
                    return;
                }
                ZoomFitSingleShape3D("South");
            }), System.Windows.Threading.DispatcherPriority.Render);
        }
        /// <summary>
        /// Fits once the viewport is at least 2×2 and unhooks itself so that later resizes do not
        /// refit.
        /// </summary>
        private void View1_SizeChanged(object s, SizeChangedEventArgs args)
        {
            if (view1.ActualWidth >= 2 && view1.ActualHeight >= 2)
            {
                view1.SizeChanged -= View1_SizeChanged;
                ZoomFitSingleShape3D("South");
            }
        }
        /// <summary>
        /// Skips the fit while the viewport is smaller than 2×2. Otherwise it re-renders the pipe
        /// so the fit uses current geometry.
        /// </summary>
        public void ZoomFitSingleShape3D(string view, double margin = 1.3)
        {
            if (currentItem?.Data == null || view1 == null) return;
            if (view1.ActualWidth < 2 || view1.ActualHeight < 2) return;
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
        /// Stores the face first, so the view cube's getter reports it, then fits and updates the
        /// projection buttons from the new camera.
        /// </summary>
        private void ApplyFaceView(string face)
        {
            _currentViewFace = face;
            ZoomFitSingleShape3D(face);
            _projectionModeController?.RefreshFromCamera();
        }
        /// <summary>
        /// Swaps the camera type but keeps position, direction, up vector and clip planes. Sizes
        /// are chosen so the visible height at the target distance stays about the same. A camera
        /// already in the requested mode is left as it is.
        /// </summary>
        private void SwitchProjectionKeepCamera(bool toOrthographic)
        {
            if (view1?.Camera == null) return;
            // `Math.Max(1, …)` keeps the aspect finite for a zero-size viewport; a 0×0 view gives
            // an aspect of 1.
            double aspect = Math.Max(1, view1.ActualWidth) / Math.Max(1, view1.ActualHeight);

            if (view1.Camera is PerspectiveCamera pc)
            {
                if (toOrthographic)
                {
                    // The visible height is 2·d·tan(fov/2). For example, d = 10 and fov = 60° give
                    // about 11.55, and an aspect of 1.5 gives a width of about 17.32.
                    double dist = pc.LookDirection.Length;
                    double fovRad = pc.FieldOfView * Math.PI / 180.0;
                    double worldH = 2.0 * dist * Math.Tan(fovRad * 0.5);
                    double orthoWidth = worldH * aspect;

                    view1.Camera = new OrthographicCamera
                    {
                        Position = pc.Position,
                        LookDirection = pc.LookDirection,
                        UpDirection = pc.UpDirection,
                        Width = Math.Max(orthoWidth, 0.1),
                        NearPlaneDistance = pc.NearPlaneDistance,
                        FarPlaneDistance = pc.FarPlaneDistance,
                    };
                }
            }
            else if (view1.Camera is OrthographicCamera oc)
            {
                if (!toOrthographic)
                {
                    // The reverse of the conversion above: a width of 17.32 at aspect 1.5 and d =
                    // 10 gives a height of 11.55 and a field of view of about 60°.
                    double dist = oc.LookDirection.Length;
                    double worldH = oc.Width / aspect;
                    // The distance is kept at least 1e-6 to avoid dividing by zero, and the result
                    // is clamped to 1–120 degrees.
                    double fovDeg = 2.0 * Math.Atan(worldH * 0.5 / Math.Max(dist, 1e-6)) * 180.0 / Math.PI;

                    view1.Camera = new PerspectiveCamera
                    {
                        Position = oc.Position,
                        LookDirection = oc.LookDirection,
                        UpDirection = oc.UpDirection,
                        FieldOfView = Math.Max(1, Math.Min(120, fovDeg)),
                        NearPlaneDistance = oc.NearPlaneDistance,
                        FarPlaneDistance = oc.FarPlaneDistance,
                    };
                }
            }

            // Turns off field-of-view changes on the viewport and requests a redraw; the view cube
            // is then updated for the new camera.
            view1.IsChangeFieldOfViewEnabled = false;
            view1.InvalidateRender();
            _viewCubeController?.UpdateOrientation();
        }
    }
}
