/*
 * Backs the WPF window that edits one tank drawing item. It loads the item's string Data list into
 * a view model, four grid row collections and a level table, writes cell and text box edits back
 * to fixed Data indexes, and reruns the tank calculations, the 3D view and the status display.
 * Grid rows are built only for stream slots 3..22 whose tag starts with "i" or "o". Per-grid (row,
 * column) to Data index maps record where each cell writes back, so the maps must be cleared and
 * rebuilt together with the rows. The static tankCalculations1/2/3 and tankApplyUnitChange methods
 * move values between entered indexes and working indexes shifted by 1000, and derive density,
 * operating pressure and nozzle pressures; they need no open window. The static Skip flags let a
 * grid edit keep its rows while tankRefreshFromData runs, and the geometry tab code rerenders the
 * tank in view1 and swaps camera types without losing the framing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using OrthographicCamera = HelixToolkit.Wpf.SharpDX.OrthographicCamera;
using PerspectiveCamera = HelixToolkit.Wpf.SharpDX.PerspectiveCamera;

namespace OBLELIX
{
    public partial class tankWindow : Window
    {
        // Tank level table row.
        public class LevelRow : IGridEditableRow, INotifyPropertyChanged
        {
            /// <summary>
            /// Unit and Value raise PropertyChanged only when the new string differs, so
            /// tankRefreshFromData can reassign all nine rows on every refresh and only changed
            /// cells repaint.
            /// </summary>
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

            /// <summary>
            /// Plain auto-property with no change notification: it is the read-only "Level Name"
            /// column and is set once when LevelRows is built in the constructor.
            /// </summary>
            public string Level { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // Grid-bind rows
        public class InletConditionRow : IGridEditableRow, INotifyPropertyChanged
        {
            /// <summary>
            /// ComboValue1..3 are plain auto-properties without notification; the grid writes them
            /// on commit, and ApplyConditionHeightRO reads ComboValue1 and ComboValue2 afterwards
            /// to decide whether the height cell is computed and locked.
            /// </summary>
            public string ComboValue1 { get; set; }
            public string ComboValue2 { get; set; }
            public string ComboValue3 { get; set; }
            private string _value4;
            public string Value4
            {
                get => _value4;
                set
                {
                    if (_value4 != value)
                    {
                        _value4 = value;
                        OnPropertyChanged(nameof(Value4));
                    }
                }
            }

            private string _value3;
            public string Value3
            {
                get => _value3;
                set
                {
                    if (_value3 != value)
                    {
                        _value3 = value;
                        OnPropertyChanged(nameof(Value3));
                    }
                }
            }

            private string _value2;
            public string Value2
            {
                get => _value2;
                set
                {
                    if (_value2 != value)
                    {
                        _value2 = value;
                        OnPropertyChanged(nameof(Value2));
                    }
                }
            }

            private string _value;
            public string Value
            {
                // Shows the stored stream tag without its first character, while the setter
                // compares and stores the raw string, so the prefix stays available. Example:
                // "iFeed" shows "Feed", a one-character "i" is shown unchanged, and null or ""
                // shows "".
                get => string.IsNullOrEmpty(_value) ? "" : (_value.Length > 1 ? _value.Substring(1) : _value);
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
            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Same members and display rule as InletConditionRow, bound to TankOutletConditionGrid;
        /// the row is filled from slots whose tag starts with "o".
        /// </summary>
        public class OutletConditionRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string ComboValue1 { get; set; }
            public string ComboValue2 { get; set; }
            public string ComboValue3 { get; set; }
            private string _value4;
            public string Value4
            {
                get => _value4;
                set
                {
                    if (_value4 != value)
                    {
                        _value4 = value;
                        OnPropertyChanged(nameof(Value4));
                    }
                }
            }

            private string _value3;
            public string Value3
            {
                get => _value3;
                set
                {
                    if (_value3 != value)
                    {
                        _value3 = value;
                        OnPropertyChanged(nameof(Value3));
                    }
                }
            }

            private string _value2;
            public string Value2
            {
                get => _value2;
                set
                {
                    if (_value2 != value)
                    {
                        _value2 = value;
                        OnPropertyChanged(nameof(Value2));
                    }
                }
            }

            private string _value;
            public string Value
            {
                get => string.IsNullOrEmpty(_value) ? "" : (_value.Length > 1 ? _value.Substring(1) : _value);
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
            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Value1..Value7 bind to nozzle grid columns 3..9 in CreateNozzleColumns order (angle,
        /// first height, second height, depth, width, radial, length), and Value strips the first
        /// character of the slot tag as in the condition rows.
        /// </summary>
        public class InletNozzleRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string ComboValue1 { get; set; }
            public string ComboValue2 { get; set; }
            private string _value1;
            public string Value1
            {
                get => _value1;
                set
                {
                    if (_value1 != value)
                    {
                        _value1 = value;
                        OnPropertyChanged(nameof(Value1));
                    }
                }
            }

            private string _value2;
            public string Value2
            {
                get => _value2;
                set
                {
                    if (_value2 != value)
                    {
                        _value2 = value;
                        OnPropertyChanged(nameof(Value2));
                    }
                }
            }

            private string _value3;
            public string Value3
            {
                get => _value3;
                set
                {
                    if (_value3 != value)
                    {
                        _value3 = value;
                        OnPropertyChanged(nameof(Value3));
                    }
                }
            }

            private string _value4;
            public string Value4
            {
                get => _value4;
                set
                {
                    if (_value4 != value)
                    {
                        _value4 = value;
                        OnPropertyChanged(nameof(Value4));
                    }
                }
            }

            private string _value5;
            public string Value5
            {
                get => _value5;
                set
                {
                    if (_value5 != value)
                    {
                        _value5 = value;
                        OnPropertyChanged(nameof(Value5));
                    }
                }
            }

            private string _value6;
            public string Value6
            {
                get => _value6;
                set
                {
                    if (_value6 != value)
                    {
                        _value6 = value;
                        OnPropertyChanged(nameof(Value6));
                    }
                }
            }

            private string _value7;
            public string Value7
            {
                get => _value7;
                set
                {
                    if (_value7 != value)
                    {
                        _value7 = value;
                        OnPropertyChanged(nameof(Value7));
                    }
                }
            }

            private string _value;
            public string Value
            {
                get => string.IsNullOrEmpty(_value) ? "" : (_value.Length > 1 ? _value.Substring(1) : _value);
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
            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        public class OutletNozzleRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string ComboValue1 { get; set; }
            public string ComboValue2 { get; set; }
            private string _value1;
            public string Value1
            {
                get => _value1;
                set
                {
                    if (_value1 != value)
                    {
                        _value1 = value;
                        OnPropertyChanged(nameof(Value1));
                    }
                }
            }

            private string _value2;
            public string Value2
            {
                get => _value2;
                set
                {
                    if (_value2 != value)
                    {
                        _value2 = value;
                        OnPropertyChanged(nameof(Value2));
                    }
                }
            }

            private string _value3;
            public string Value3
            {
                get => _value3;
                set
                {
                    if (_value3 != value)
                    {
                        _value3 = value;
                        OnPropertyChanged(nameof(Value3));
                    }
                }
            }

            private string _value4;
            public string Value4
            {
                get => _value4;
                set
                {
                    if (_value4 != value)
                    {
                        _value4 = value;
                        OnPropertyChanged(nameof(Value4));
                    }
                }
            }

            private string _value5;
            public string Value5
            {
                get => _value5;
                set
                {
                    if (_value5 != value)
                    {
                        _value5 = value;
                        OnPropertyChanged(nameof(Value5));
                    }
                }
            }

            private string _value6;
            public string Value6
            {
                get => _value6;
                set
                {
                    if (_value6 != value)
                    {
                        _value6 = value;
                        OnPropertyChanged(nameof(Value6));
                    }
                }
            }

            private string _value7;
            public string Value7
            {
                get => _value7;
                set
                {
                    if (_value7 != value)
                    {
                        _value7 = value;
                        OnPropertyChanged(nameof(Value7));
                    }
                }
            }

            private string _value;
            public string Value
            {
                get => string.IsNullOrEmpty(_value) ? "" : (_value.Length > 1 ? _value.Substring(1) : _value);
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
            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Same shape as LevelRow with PressResults as the label column; unlike the other row types
        /// its OnPropertyChanged is internal rather than protected.
        /// </summary>
        public class PressResultsRow : IGridEditableRow, INotifyPropertyChanged
        {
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

            public string PressResults { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            internal void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Serves as the window's DataContext. Every setter except SelectedType raises
        /// PropertyChanged even when the value is unchanged, and all values are kept as strings so
        /// validation and storage into Data happen in the Save methods rather than in the view
        /// model.
        /// </summary>
        public class PressDropViewModel : INotifyPropertyChanged
        {
            private string _service;
            public string Service
            {
                get => _service;
                set
                {
                    _service = value;
                    OnPropertyChanged(nameof(Service));
                }
            }

            private string _note;
            public string Note
            {
                get => _note;
                set
                {
                    _note = value;
                    OnPropertyChanged(nameof(Note));
                }
            }

            private string _memo;
            public string Memo
            {
                get => _memo;
                set
                {
                    _memo = value;
                    OnPropertyChanged(nameof(Memo));
                }
            }

            private string _operating;
            public string OperatingPressure
            {
                get => _operating;
                set
                {
                    _operating = value;
                    OnPropertyChanged(nameof(OperatingPressure));
                }
            }

            private string _pressureunit;
            public string PressureUnit
            {
                get => _pressureunit;
                set
                {
                    _pressureunit = value;
                    OnPropertyChanged(nameof(PressureUnit));
                }
            }

            private string _pressdropunit;
            public string PressDropUnit
            {
                get => _pressdropunit;
                set
                {
                    _pressdropunit = value;
                    OnPropertyChanged(nameof(PressDropUnit));
                }
            }

            private string _heightunit;
            public string HeightUnit
            {
                get => _heightunit;
                set
                {
                    _heightunit = value;
                    OnPropertyChanged(nameof(HeightUnit));
                }
            }


            private string _elev;
            public string Elevation
            {
                get => _elev;
                set
                {
                    _elev = value;
                    OnPropertyChanged(nameof(Elevation));
                }
            }

            private string _elevationunit;
            public string ElevationUnit
            {
                get => _elevationunit;
                set
                {
                    _elevationunit = value;
                    OnPropertyChanged(nameof(ElevationUnit));
                }
            }

            private string _plotx;
            public string PlotX
            {
                get => _plotx;
                set
                {
                    _plotx = value;
                    OnPropertyChanged(nameof(PlotX));
                }
            }

            private string _ploty;
            public string PlotY
            {
                get => _ploty;
                set
                {
                    _ploty = value;
                    OnPropertyChanged(nameof(PlotY));
                }
            }

            private string _plotunit;
            public string PlotUnit
            {
                get => _plotunit;
                set
                {
                    _plotunit = value;
                    OnPropertyChanged(nameof(PlotUnit));
                }
            }

            private string _drumdiameter;
            public string DrumDiameter
            {
                get => _drumdiameter;
                set
                {
                    _drumdiameter = value;
                    OnPropertyChanged(nameof(DrumDiameter));
                }
            }

            private string _drumlength;
            public string DrumLength
            {
                get => _drumlength;
                set
                {
                    _drumlength = value;
                    OnPropertyChanged(nameof(DrumLength));
                }
            }

            private string _tankdepth;
            public string TankDepth
            {
                get => _tankdepth;
                set
                {
                    _tankdepth = value;
                    OnPropertyChanged(nameof(TankDepth));
                }
            }

            private string _tankwidth;
            public string TankWidth
            {
                get => _tankwidth;
                set
                {
                    _tankwidth = value;
                    OnPropertyChanged(nameof(TankWidth));
                }
            }

            private string _tankheight;
            public string TankHeight
            {
                get => _tankheight;
                set
                {
                    _tankheight = value;
                    OnPropertyChanged(nameof(TankHeight));
                }
            }

            private string _sizeunit;
            public string SizeUnit
            {
                get => _sizeunit;
                set
                {
                    _sizeunit = value;
                    OnPropertyChanged(nameof(SizeUnit));
                }
            }

            /// <summary>
            /// The five tank types offered in the type combo box; only "Rectangular" changes
            /// IsRectVisible, so every other entry is treated alike by the visibility properties
            /// and by the column visibility methods.
            /// </summary>
            public ObservableCollection<string> Types { get; } = new()
            {
                "Cone Roof","Dome Roof","Flat Roof","Floating Roof","Rectangular"
            };

            /// <summary>
            /// Holds "Cone Roof" until RefreshViewModelFromData assigns the stored Data[994] value
            /// through SafeGet.
            /// </summary>
            private string _selectedType = "Cone Roof";
            public string SelectedType
            {
                get => _selectedType;
                set
                {
                    // The equality check prevents repeated notifications, and the two derived
                    // visibility properties are raised as well, because they are computed from
                    // _selectedType and have no setters of their own.
                    if (_selectedType == value) return;
                    _selectedType = value;
                    OnPropertyChanged(nameof(SelectedType));
                    OnPropertyChanged(nameof(IsRectVisible));
                    OnPropertyChanged(nameof(IsCylnVisible));
                }
            }

            private string _rotation;
            public string Rotation
            {
                get => _rotation;
                set
                {
                    _rotation = value;
                    OnPropertyChanged(nameof(Rotation));
                }
            }

            private string _rotationunit;
            public string RotationUnit
            {
                get => _rotationunit;
                set
                {
                    _rotationunit = value;
                    OnPropertyChanged(nameof(RotationUnit));
                }
            }

            /// <summary>
            /// Trims the type and compares it case-insensitively, so " rectangular " counts as
            /// rectangular; a null type is not rectangular, which makes IsCylnVisible true. The two
            /// properties are always opposites.
            /// </summary>
            public bool IsRectVisible => string.Equals(_selectedType?.Trim(), "Rectangular", StringComparison.OrdinalIgnoreCase);
            public bool IsCylnVisible => !string.Equals(_selectedType?.Trim(), "Rectangular", StringComparison.OrdinalIgnoreCase);

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The tank whose Data list every handler reads and writes; tankRefreshFromData replaces it
        /// with the item it is given.
        /// </summary>
        private DrawingItem currentItem;
        /// <summary>
        /// Every drawing item, passed on to rendering, connection lookups, result grids and error
        /// checks; NameUpdate also passes it to the rename check.
        /// </summary>
        public List<DrawingItem> AllItems;
        /// <summary>
        /// Set by NameBox_KeyDown before it clears focus, so the LostKeyboardFocus raised by that
        /// clearing is consumed once instead of running NameUpdate a second time.
        /// </summary>
        private bool skipNextLostKeyboardFocus;
        /// <summary>
        /// Created in the constructor before RefreshViewModelFromData fills it;
        /// RefreshViewModelFromData also creates one if it is still null.
        /// </summary>
        private PressDropViewModel viewModel;
        private Viewport3DCommonHelper.ViewCubeController _viewCubeController;
        private Viewport3DCommonHelper.ProjectionModeController _projectionModeController;

        public ObservableCollection<PressResultsRow> PressResultsRows { get; set; }
        public ObservableCollection<InletConditionRow> InletConditionRows { get; set; }
        public ObservableCollection<OutletConditionRow> OutletConditionRows { get; set; }
        public ObservableCollection<InletNozzleRow> InletNozzleRows { get; set; }
        public ObservableCollection<OutletNozzleRow> OutletNozzleRows { get; set; }
        public ObservableCollection<LevelRow> LevelRows { get; set; }
        /// <summary>
        /// Backs TankResultsGridR1; GridResultsR1Initial binds its Rows and sets its columns, and
        /// GridResultsR1AddRows clears and refills those rows.
        /// </summary>
        private readonly MatrixViewModel tankresultsR1VM = new();
        private readonly MatrixViewModel tankresultsR2VM = new();

        // Inlet/Outlet condition rows can change while editing, so we keep a
        // (rowIndex, columnIndex) => Data index mapping for write-back.
        private readonly Dictionary<(int Row, int Col), int> inletConditionMap = new();
        /// <summary>
        /// Keyed the same way as inletConditionMap. In all four maps, column 0 holds the stream
        /// slot index 3..22, which GetNozzleNumberFromMap turns into a nozzle number for the height
        /// lookup.
        /// </summary>
        private readonly Dictionary<(int Row, int Col), int> outletConditionMap = new();
        private readonly Dictionary<(int Row, int Col), int> inletNozzleMap = new();
        private readonly Dictionary<(int Row, int Col), int> outletNozzleMap = new();

        /// <summary>
        /// Face last applied by ApplyFaceView; the view cube controller reads it through the
        /// getCurrentFace callback given in the constructor.
        /// </summary>
        private string _currentViewFace = "South";
        /// <summary>
        /// Ticks every 50 ms to keep the view cube orientation in step with the main camera; it is
        /// handed to HookDispose3DResources together with the other 3D resources.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _cameraPosTimer = new();

        // Shared blank checks for table input values.
        private static bool IsBlankDataValue(string value) =>
            string.IsNullOrWhiteSpace(value) || value == "<empty>";

        /// <summary>
        /// Returns true for blank text, "&lt;empty&gt;" or anything double.TryParse accepts under
        /// the current culture. Example: "1.5" and "  " pass, "abc" fails.
        /// </summary>
        private static bool IsBlankOrNumberDataValue(string value) =>
            string.IsNullOrWhiteSpace(value)
            || value == "<empty>"
            || double.TryParse(value, out _);

        /// <summary>
        /// Applies the same blank test as IsBlankDataValue and IsBlankTableValue: whitespace, null
        /// or the literal "&lt;empty&gt;".
        /// </summary>
        private static bool TextBoxBlank(string value) =>
            string.IsNullOrWhiteSpace(value) || value == "<empty>";

        /// <summary>
        /// Wrappers around TextBoxHelper.ValidationHelper that supply SafeGet as the way to read
        /// the stored value at Data index idx and a warning box for messages; each caller stores
        /// whatever string the helper returns.
        /// </summary>
        private string ValidateNumericBetweenInclusiveOrEmpty(string v, int idx, string label, double min, double max)
            => TextBoxHelper.ValidationHelper.NumericBetweenInclusiveOrEmpty(
            v, idx, label, id => SafeGet(id),
            min, max,
            m => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning));

        private static void ShowSaveErrorMessageBox(string m) =>
        MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);

        /// <summary>
        /// Used for PlotX and PlotY with the range 0..grid size from SaveOtherData; the helper
        /// receives SafeGet so it can fall back to the stored value.
        /// </summary>
        private string ValidateNumericBetween(string v, int idx, string label, double min, double max) =>
            TextBoxHelper.ValidationHelper.NumericBetween(
                v, idx, label,
                id => SafeGet(id),
                min, max,
                m => MessageBox.Show(m, "Input Error",
                            MessageBoxButton.OK, MessageBoxImage.Warning))!;
        // Shared numeric validation for table input values.

        private static void ShowSaveErrorMessageBox2(string m) =>
        MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);

        /// <summary>
        /// Used for the operating pressure and the elevation; messages go through
        /// ShowSaveErrorMessageBox2 as a warning box titled "Input Error".
        /// </summary>
        private string ValidateNumericOrEmpty(string value, int idx, string label)
        => TextBoxHelper.ValidationHelper.NumericOrEmpty(
            value, idx, label,
            idx2 => SafeGet(idx2),
            msg => ShowSaveErrorMessageBox2(msg));

        /// <summary>
        /// Used for rotation and the tank and drum dimensions in SaveOtherData.
        /// </summary>
        private string ValidateNumericPositiveOrEmpty(string value, int idx, string label)
            => TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty(
                value, idx, label,
                id => SafeGet(id),
                msg => ShowSaveErrorMessageBox2(msg));

        // Keep blank table values blank for Data writes.
        private string ValidateNumericBetweenInclusiveOrEmpty2(string v, int idx, string label, double min, double max)
            => TextBoxHelper.ValidationHelper.NumericBetweenInclusiveOrEmpty(
                v, idx, label,
                id => SafeGet(id),
                min, max,
                msg => ShowSaveErrorMessageBox2(msg));

        // Shared blank checks for table input values.
        private static bool IsBlankTableValue(string value) =>
            string.IsNullOrWhiteSpace(value) || value == "<empty>";

        private List<TextBlock> allLabels = new List<TextBlock>();

        /// <summary>
        /// Static, so the flag is shared by every open tankWindow. While it is true,
        /// tankRefreshFromData only reapplies the nozzle height lock state instead of clearing and
        /// rebuilding the nozzle rows and maps, so a grid in the middle of an edit keeps its rows.
        /// </summary>
        public static bool SkipNozzleRefresh = false;
        /// <summary>
        /// Same rule as SkipNozzleRefresh for the condition grids; CompleteConditionGridEdit sets
        /// it and resets it in a finally block.
        /// </summary>
        public static bool SkipConditionRefresh = false;
        /// <summary>
        /// Combo items for the "Base Liquid Level" column; they are the same keys that
        /// GetOperatingPressure maps to Data 2003..2011, so a value outside this list copies
        /// nothing.
        /// </summary>
        public static readonly List<string> LevelOptions = new()
        {
            "HHHH","HHH","HH","H","N","L","LL","LLL","LLLL"
        };
        /// <summary>
        /// Items of the first allocation combo (ComboValue1); of these only "Top" and "Bottom" make
        /// GetFixedNozzleHeight return a height, so "Middle" leaves the height cell editable.
        /// </summary>
        public static readonly List<string> AllocationOptions1 = new()
        {
            "Top","Middle","Bottom"
        };
        /// <summary>
        /// Items of the second allocation combo (ComboValue2), shown for rectangular tanks; again
        /// only "Top" and "Bottom" produce a computed, locked height.
        /// </summary>
        public static readonly List<string> AllocationOptions2 = new()
        {
            "Top","Bottom","Front","Back","Right","Left"
        };
        // Data indexes used by the tank level table.
        private static readonly Dictionary<(int Row, int Col), int> levelMap = new ()
        {
            // Row 0 = HHHH
            [(0, 2)] = 1003,
            // Row 1 = HHH
            [(1, 2)] = 1004,
            // Row 2 = HH
            [(2, 2)] = 1005,
            // Row 3 = H
            [(3, 2)] = 1006,
            // Row 4 = N
            [(4, 2)] = 1007,
            // Row 5 = L
            [(5, 2)] = 1008,
            // Row 6 = LL
            [(6, 2)] = 1009,
            // Row 7 = LLL
            [(7, 2)] = 1010,
            // Row 8 = LLLL
            [(8, 2)] = 1011,
        };
        /// <summary>
        /// Builds the window for one item. The order matters: controls exist only after
        /// InitializeComponent, the view model is filled before it becomes the DataContext, and row
        /// collections are created before the grids bind them and before the rows are filled. The
        /// view cube controllers are created last, then handed to the disposal hook.
        /// </summary>
        public tankWindow(DrawingItem item, List<DrawingItem> AllItems)
        {
            // Creates the named controls (NameBox, view1, the grids) that every later step of the
            // constructor uses.
            InitializeComponent();

            // Save item.

            this.currentItem = item;

            this.AllItems = AllItems;
            // Tag holds the item; tankRefreshFromData relies on a DrawingItem Tag to pick the tank
            // windows whose lock state it refreshes.
            Tag = item;

            Title = DrawingItem.GetWindowTitle(item);

            // Key down bind.
            PreviewKeyDown += Window_PreviewKeyDown;      // Requested close key binding.
            WinHelper.HookSaveForItemWindow(this, currentItem);

            // Update ViewCube.
            _cameraPosTimer.Interval = TimeSpan.FromMilliseconds(50);
            // _viewCubeController is assigned only near the end of the constructor, so the tick
            // handler uses a null-conditional call.
            _cameraPosTimer.Tick += (_, __) => _viewCubeController?.UpdateOrientation();
            _cameraPosTimer.Start();

            // Activate shape window controls.
            WinHelper.SetupViewportInputBindingsOnLoaded(this, view1);

            // Set dataTable 1
            viewModel = new PressDropViewModel();
            // Besides filling the view model and NameBox, this writes "-" into any blank Data slot
            // it reads, because SafeGet stores its default.
            RefreshViewModelFromData(currentItem);
            DataContext = viewModel;

            // Display condition by dataTable.
            InletConditionRows = new ObservableCollection<InletConditionRow>();
            OutletConditionRows = new ObservableCollection<OutletConditionRow>();

            // Hooks the edit events and binds the still empty collections with their column
            // definitions; RefreshConditionRows then adds the rows, fills inletConditionMap and
            // outletConditionMap and applies the height locks.
            InitializeConditionGrids();
            RefreshConditionRows();

            // Display nozzle by dataTable.
            InletNozzleRows = new ObservableCollection<InletNozzleRow>();
            OutletNozzleRows = new ObservableCollection<OutletNozzleRow>();

            // Same sequence for the nozzle grids: bind columns and empty collections first, then
            // fill rows and maps.
            InitializeNozzleGrids();
            RefreshNozzleRows();

            // Nine rows in the order of levelMap rows 0..8 and Data 1003..1011, so an edit in row
            // r, column 2 writes back to Data[1003 + r]. Blank stored values show as "-" through
            // SafeGet, and every row takes its unit label from UserSetItem.Data[1017].
            LevelRows = new ObservableCollection<LevelRow>
            {
                new() { Level = "HHHH (High Extra)",
                        Value = SafeGet(1003, "-"),
                        Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },

                new() { Level = "HHH (High High High)",
                        Value = SafeGet(1004, "-"),
                        Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },

                new() { Level = "HH (High High)",
                        Value = SafeGet(1005, "-"),
                        Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },

                new() { Level = "H (High)",
                        Value = SafeGet(1006, "-"),
                        Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },

                new() { Level = "N (Normal)",
                        Value = SafeGet(1007, "-"),
                        Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },

                new() { Level = "L (Low)",
                        Value = SafeGet(1008, "-"),
                        Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },

                new() { Level = "LL (Low Low)",
                        Value = SafeGet(1009, "-"),
                        Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },

                new() { Level = "LLL (Low Low Low)",
                        Value = SafeGet(1010, "-"),
                        Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },

                new() { Level = "LLLL (Low Extra)",
                        Value = SafeGet(1011, "-"),
                        Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017] },
            };

            // Must follow the creation of LevelRows, because SetData binds that collection and
            // hooks the level edit handlers.
            InitializeLevelGrid();

            //Render table
            GridResultsR1Initial();
            // GridResultsR1Initial sets the columns and binds Rows; this call then fills the four
            // result rows for Data 2, 1109, 1111 and 1112.
            GridResultsR1AddRows();

            // Binds the two connected-stream result grids for this item, one with the key "prli"
            // and one with "prnn"; tankRefreshFromData repeats both calls.
            ShapeWinGridResult.BindConnectedStreamResultsGrid(
                StreamResultsGridR2Prli, currentItem, AllItems, "prli", true);
            ShapeWinGridResult.BindConnectedStreamResultsGrid(
                StreamResultsGridR2Prnn, currentItem, AllItems, "prnn", true);

            // Keep condition and nozzle table options in sync with tank type.
            UpdateConditionColumnVisibility();
            // Shows the allocation, height and size columns that match the tank type in Data[994];
            // it runs after the rows exist so the grids apply it to filled tables.
            UpdateNozzleColumnVisibility();

            // Enables or disables OperatingPressureBox according to Data[1097].
            TextBoxLockState();
            // The error message tables must be loaded before ShowTankErrorUI and
            // ShowTankRenderingErrorUI look tags up in them.
            AppSettings.LoadErrorMessages();
            // Cache error message before tank errors.

            ShowTankErrorUI(currentItem);
            ShowTankRenderingErrorUI(currentItem);

            // View Cube. Projection Mode
            var (viewCubeController, projectionModeController) = WinHelper.CreateViewCubeAndProjection(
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

            _viewCubeController = viewCubeController;
            _projectionModeController = projectionModeController;

            // 3D resource cleanup when the window closes.
            WinHelper.HookDispose3DResources(this,
                view1: view1,
                viewCubeView: ViewCubeView,
                viewCubeController: _viewCubeController,
                projectionModeController: _projectionModeController,
                overlayCanvas: OverlayCanvas,
                cameraPosTimer: _cameraPosTimer,
                effectsManagerFieldName: "effectsManager");
        }


        // Name & Update
        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {

            // Enter commits through NameUpdate and Escape restores the stored name. Both set
            // skipNextLostKeyboardFocus before Keyboard.ClearFocus, because clearing focus raises
            // LostKeyboardFocus, which would otherwise handle the name a second time.
            if (e.Key == Key.Enter)
            {
                skipNextLostKeyboardFocus = true;

                NameUpdate();

                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Escape)
            {
                skipNextLostKeyboardFocus = true;

                // Escape discards the typed text and puts back Data[2]; the caret is collapsed to
                // the start.
                NameBox.Text = currentItem.Data[2];
                NameBox.Select(0, 0);

                Keyboard.ClearFocus();
                e.Handled = true;
                return;
            }
        }

        private void NameBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The flag is consumed by exactly one focus loss, so a later normal focus loss saves
            // as usual.
            if (skipNextLostKeyboardFocus)
            {
                skipNextLostKeyboardFocus = false;  // reset flag
                return;                              // skip
            }

            // Compares the trimmed text ordinally with the stored name; an unchanged name does not
            // call NameUpdate.
            var currentText = NameBox.Text?.Trim() ?? "";
            var savedText = currentItem.Data[2];

            if (string.Equals(currentText, savedText, System.StringComparison.Ordinal))
                return;
            
            NameUpdate();
        }

        /// <summary>
        /// DrawingItem.NameUpdateShape decides whether the rename is accepted and applies it; on
        /// false the box shows the previous name again. The untrimmed NameBox text is passed on.
        /// </summary>
        private void NameUpdate()
        {
            string newName = NameBox.Text;
            string prevName = currentItem.Data[2];

            if (!DrawingItem.NameUpdateShape(AllItems, prevName, newName))
            {
                // Invalid name or other validation failure.
                NameBox.Text = prevName;
                return;
            }
        }

        /// <summary>
        /// For one condition row, when the changed allocation combo is "Top" or "Bottom" and a
        /// flange height can be found, the height is written into the row and into Data through the
        /// map, and the cell is locked; otherwise the cell is unlocked for typing. ComboValue1
        /// pairs with column 3 (Value2) and ComboValue2 with column 4 (Value3). Negative or too
        /// large row indexes and other property names do nothing.
        /// </summary>
        private void ApplyConditionHeightRO(bool isInlet, int rowIndex, string changedPropertyName)
        {
            if (rowIndex < 0)
                return;

            if (isInlet)
            {
                if (rowIndex >= InletConditionRows.Count)
                    return;

                var row = InletConditionRows[rowIndex];
                // Column 0 of the map holds the stream slot; GetNozzleNumberFromMap turns slot
                // 3..22 into nozzle 1..20, or into -1, which makes the height lookup return null
                // and leaves the cell editable.
                int number = GetNozzleNumberFromMap(inletConditionMap, rowIndex);

                if (changedPropertyName == nameof(InletConditionRow.ComboValue1))
                {
                    // A null combo value becomes "", which is neither "Top" nor "Bottom", so the
                    // height cell is unlocked.
                    string h = GetFixedNozzleHeight(currentItem, row.ComboValue1 ?? "", number);

                    if (h != null)
                    {
                        row.Value2 = h;
                        // The height is written into Data at once, so the calculations that follow
                        // see it without a separate cell commit; a row without a map entry for
                        // column 3 only updates the displayed value.
                        if (inletConditionMap.TryGetValue((rowIndex, 3), out int idx))
                            currentItem.Data[idx] = h;

                        TankInletConditionGrid.SetCellReadOnly(rowIndex, 3, true);
                    }
                    else
                    {
                        TankInletConditionGrid.SetCellReadOnly(rowIndex, 3, false);
                    }
                    return;
                }

                // Second allocation combo: its computed height goes to Value3 and to the Data
                // index mapped for column 4.
                if (changedPropertyName == nameof(InletConditionRow.ComboValue2))
                {
                    string h2 = GetFixedNozzleHeight(currentItem, row.ComboValue2 ?? "", number, isHeight2: true);

                    if (h2 != null)
                    {
                        row.Value3 = h2;
                        if (inletConditionMap.TryGetValue((rowIndex, 4), out int idx))
                            currentItem.Data[idx] = h2;

                        TankInletConditionGrid.SetCellReadOnly(rowIndex, 4, true);
                    }
                    else
                    {
                        TankInletConditionGrid.SetCellReadOnly(rowIndex, 4, false);
                    }
                    return;
                }
            }
            else
            {
                // Outlet rows follow the same rules against OutletConditionRows,
                // outletConditionMap and TankOutletConditionGrid.
                if (rowIndex >= OutletConditionRows.Count)
                    return;

                var row = OutletConditionRows[rowIndex];
                int number = GetNozzleNumberFromMap(outletConditionMap, rowIndex);

                if (changedPropertyName == nameof(OutletConditionRow.ComboValue1))
                {
                    string h = GetFixedNozzleHeight(currentItem, row.ComboValue1 ?? "", number);

                    if (h != null)
                    {
                        row.Value2 = h;
                        if (outletConditionMap.TryGetValue((rowIndex, 3), out int idx))
                            currentItem.Data[idx] = h;

                        TankOutletConditionGrid.SetCellReadOnly(rowIndex, 3, true);
                    }
                    else
                    {
                        TankOutletConditionGrid.SetCellReadOnly(rowIndex, 3, false);
                    }
                    return;
                }

                if (changedPropertyName == nameof(OutletConditionRow.ComboValue2))
                {
                    string h2 = GetFixedNozzleHeight(currentItem, row.ComboValue2 ?? "", number, isHeight2: true);

                    if (h2 != null)
                    {
                        row.Value3 = h2;
                        if (outletConditionMap.TryGetValue((rowIndex, 4), out int idx))
                            currentItem.Data[idx] = h2;

                        TankOutletConditionGrid.SetCellReadOnly(rowIndex, 4, true);
                    }
                    else
                    {
                        TankOutletConditionGrid.SetCellReadOnly(rowIndex, 4, false);
                    }
                }
            }
        }
        /// <summary>
        /// Same rule as ApplyConditionHeightRO for the nozzle grids, but there column 3 is the
        /// angle, so the two computed heights sit in columns 4 (Value2) and 5 (Value3).
        /// </summary>
        private void ApplyNozzleHeightRO(bool isInlet, int rowIndex, string changedPropertyName)
        {
            if (rowIndex < 0)
                return;

            if (isInlet)
            {
                if (rowIndex >= InletNozzleRows.Count)
                    return;

                var row = InletNozzleRows[rowIndex];
                int number = GetNozzleNumberFromMap(inletNozzleMap, rowIndex);

                // ComboValue1 drives the first height column: a "Top" or "Bottom" allocation with
                // a known flange position locks column 4 and stores the height at the mapped Data
                // index.
                if (changedPropertyName == nameof(InletNozzleRow.ComboValue1))
                {
                    string h1 = GetFixedNozzleHeight(currentItem, row.ComboValue1 ?? "", number);

                    if (h1 != null)
                    {
                        row.Value2 = h1;
                        if (inletNozzleMap.TryGetValue((rowIndex, 4), out int idx))
                            currentItem.Data[idx] = h1;

                        TankInletNozzleGrid.SetCellReadOnly(rowIndex, 4, true);
                    }
                    else
                    {
                        TankInletNozzleGrid.SetCellReadOnly(rowIndex, 4, false);
                    }
                    return;
                }

                if (changedPropertyName == nameof(InletNozzleRow.ComboValue2))
                {
                    string h2 = GetFixedNozzleHeight(currentItem, row.ComboValue2 ?? "", number, isHeight2: true);

                    if (h2 != null)
                    {
                        row.Value3 = h2;
                        if (inletNozzleMap.TryGetValue((rowIndex, 5), out int idx))
                            currentItem.Data[idx] = h2;

                        TankInletNozzleGrid.SetCellReadOnly(rowIndex, 5, true);
                    }
                    else
                    {
                        TankInletNozzleGrid.SetCellReadOnly(rowIndex, 5, false);
                    }
                    return;
                }
            }
            else
            {
                if (rowIndex >= OutletNozzleRows.Count)
                    return;

                var row = OutletNozzleRows[rowIndex];
                int number = GetNozzleNumberFromMap(outletNozzleMap, rowIndex);

                if (changedPropertyName == nameof(OutletNozzleRow.ComboValue1))
                {
                    string h1 = GetFixedNozzleHeight(currentItem, row.ComboValue1 ?? "", number);

                    if (h1 != null)
                    {
                        row.Value2 = h1;
                        if (outletNozzleMap.TryGetValue((rowIndex, 4), out int idx))
                            currentItem.Data[idx] = h1;

                        TankOutletNozzleGrid.SetCellReadOnly(rowIndex, 4, true);
                    }
                    else
                    {
                        TankOutletNozzleGrid.SetCellReadOnly(rowIndex, 4, false);
                    }
                    return;
                }

                if (changedPropertyName == nameof(OutletNozzleRow.ComboValue2))
                {
                    string h2 = GetFixedNozzleHeight(currentItem, row.ComboValue2 ?? "", number, isHeight2: true);

                    if (h2 != null)
                    {
                        row.Value3 = h2;
                        if (outletNozzleMap.TryGetValue((rowIndex, 5), out int idx))
                            currentItem.Data[idx] = h2;

                        TankOutletNozzleGrid.SetCellReadOnly(rowIndex, 5, true);
                    }
                    else
                    {
                        TankOutletNozzleGrid.SetCellReadOnly(rowIndex, 5, false);
                    }
                }
            }
        }

        /// <summary>
        /// Reapplies the lock state for every row and both combos of both condition grids; it is
        /// called after rows are rebuilt and after recalculation, since flange positions can change
        /// when the 3D shape is refreshed.
        /// </summary>
        private void ApplyConditionHeightRO()
        {
            for (int i = 0; i < InletConditionRows.Count; i++)
            {
                ApplyConditionHeightRO(true, i, nameof(InletConditionRow.ComboValue1));
                ApplyConditionHeightRO(true, i, nameof(InletConditionRow.ComboValue2));
            }

            for (int i = 0; i < OutletConditionRows.Count; i++)
            {
                ApplyConditionHeightRO(false, i, nameof(OutletConditionRow.ComboValue1));
                ApplyConditionHeightRO(false, i, nameof(OutletConditionRow.ComboValue2));
            }
        }
        /// <summary>
        /// Nozzle grid counterpart of the method above, run over both inlet and outlet nozzle rows.
        /// </summary>
        private void ApplyNozzleHeightRO()
        {
            for (int i = 0; i < InletNozzleRows.Count; i++)
            {
                ApplyNozzleHeightRO(true, i, nameof(InletNozzleRow.ComboValue1));
                ApplyNozzleHeightRO(true, i, nameof(InletNozzleRow.ComboValue2));
            }

            for (int i = 0; i < OutletNozzleRows.Count; i++)
            {
                ApplyNozzleHeightRO(false, i, nameof(OutletNozzleRow.ComboValue1));
                ApplyNozzleHeightRO(false, i, nameof(OutletNozzleRow.ComboValue2));
            }
        }
        /// <summary>
        /// Only "Top" and "Bottom", compared case-insensitively, lead to a computed height; any
        /// other allocation, including blank or "-", returns null so the entered height is kept.
        /// </summary>
        private static string GetFixedNozzleHeight(DrawingItem item, string allocation, int nozzleNumber, bool isHeight2 = false)
        {
            bool isTop = string.Equals(allocation, "Top", StringComparison.OrdinalIgnoreCase);
            bool isBottom = string.Equals(allocation, "Bottom", StringComparison.OrdinalIgnoreCase);

            // Middle and side allocations return here, before any flange lookup.
            if (!isTop && !isBottom)
                return null;

            // Top/Bottom nozzles use the actual flange height.
            string actualHeightFromBottom = GetActualNozzleFlangeHeightFromBottom(item, nozzleNumber);
            if (actualHeightFromBottom != null)
                return actualHeightFromBottom;

            return null;
        }

        /// <summary>
        /// Returns null when the item has no Data, the nozzle number is outside 1..20, or the
        /// renderer knows no flange Y for that nozzle; otherwise it returns the flange height
        /// measured from the tank base as a string.
        /// </summary>
        private static string GetActualNozzleFlangeHeightFromBottom(DrawingItem item, int nozzleNumber)
        {
            if (item?.Data == null)
                return null;

            if (nozzleNumber < 1 || nozzleNumber > 20)
                return null;

            // The flange Y comes from Shape3DRenderer, so the result depends on the state of the
            // shape's 3D geometry.
            double? flangeY = Shape3DRenderer.GetNozzleFlangeY(item, nozzleNumber);
            if (!flangeY.HasValue)
                return null;

            // Flange Y minus tank elevation gives the height from tank bottom.
            double zero = CalculationHelper.ToDouble(item.Data[2001]);
            // Data[2001] is the working elevation that tankCalculations1 derives from Data[1001].
            // Multiplying by the "Level" factor gives the same scale that tankApplyUnitChange uses
            // to produce the entered heights. Example: flange Y 12.5, Data[2001] "10" and factor
            // 1000 give 2500.
            double h = (flangeY.Value - zero) * UnitSettingWindow.GetA("Level");

            // G6 keeps six significant digits, so 1234.56789 becomes "1234.57".
            return h.ToString("G6");
        }

        /// <summary>
        /// Returns -1 when the row has no column 0 entry or the derived number falls outside 1..20.
        /// </summary>
        private static int GetNozzleNumberFromMap(Dictionary<(int Row, int Col), int> map, int rowIndex)
        {
            if (!map.TryGetValue((rowIndex, 0), out int dataIndex))
                return -1;

            // Stream slots start at Data[3], so slot 5 gives nozzle 3 and slot 22 gives nozzle 20.
            int number = dataIndex - 2; // Nozzle.1 = Data[3]
            if (number < 1 || number > 20)
                return -1;

            return number;
        }

        // Data[index0]
        private string SafeGet(int index, string defaultIfEmpty = "-")
        {
            // Returns the stored value when it exists and is not whitespace; "<empty>" counts as a
            // value and is returned unchanged. Otherwise reading has a side effect: the default
            // (normally "-") is written into Data.
            if (currentItem.Data.Count > index && !string.IsNullOrWhiteSpace(currentItem.Data[index]))
                return currentItem.Data[index];

            // Grows Data with "" entries until the index exists. Example: with 1000 entries,
            // SafeGet(1003) adds four entries and then sets Data[1003] to "-".
            while (currentItem.Data.Count <= index)
                currentItem.Data.Add("");

            currentItem.Data[index] = defaultIfEmpty;
            return defaultIfEmpty;
        }

        /// <summary>
        /// Stores the chosen type in Data[994] and updates the nozzle column visibility at once;
        /// recalculation and rendering wait for DropDownClosed_TypeBoxCombo.
        /// </summary>
        private void SelectionChanged_TypeComboBox(object sender, SelectionChangedEventArgs e)
        {
            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(currentItem.Data[2]);
            if (viewModel == null || currentItem == null) return;

            // Data[994] is the value that the column visibility methods and
            // GetTankNozzleHeightBaseIndex test for "Rectangular".
            currentItem.Data[994] = viewModel.SelectedType;
            UpdateNozzleColumnVisibility();

            WinHelper.MarkDirty($"SelectionChanged_TypeComboBox ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Applies a type change: converts the inputs, refreshes the 3D shape, converts again,
        /// relocks the nozzle height cells, checks errors and refreshes the open windows and the
        /// equipment workbook.
        /// </summary>
        private void DropDownClosed_TypeBoxCombo(object sender, EventArgs e)
        {
            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(currentItem.Data[2]);

            // While set, a tankRefreshFromData run during this sequence keeps the nozzle rows and
            // only reapplies the lock state; the flag is cleared after the work is done.
            SkipNozzleRefresh = true;

            var calc = new LineCalculation();

            // Apply type change throughout.
            tankCalculations1(currentItem);
            // The first tankCalculations1 gives the renderer the converted dimensions.
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
            // The second pass reruns nozzleHeightInput, which takes Top/Bottom heights from
            // Shape3DRenderer flange positions, so positions changed by the refresh are stored
            // before the error check.
            tankCalculations1(currentItem);
            ApplyNozzleHeightRO();
            calc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

            SkipNozzleRefresh = false;

            WinHelper.MarkDirty($"DropDownClosed_TypeBoxCombo ({currentItem.Data[2]})");
        }

        /// <summary>
        /// First moves keyboard focus to MainTabControl, so an edited TextBox loses focus and its
        /// LostFocus handler can save. Then, if the click landed inside view1, focus is given back
        /// to the viewport.
        /// </summary>
        private void tankWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject hit)
                return;

            // 1. Move focus away from any TextBox immediately,
            //    regardless of which element was clicked.


            Keyboard.Focus(MainTabControl);

            // 2. Restore Viewport3D focus if click landed on it.


            DependencyObject current = hit;
            bool clickedOnViewport = false;

            // Walks up the visual parents of the clicked element until it reaches view1 or the
            // root.
            while (current != null)
            {
                if (current == view1) { clickedOnViewport = true; break; }
                current = VisualTreeHelper.GetParent(current);
            }

            // Refocusing is queued at Input priority so it runs after the current mouse handling,
            // instead of being overridden by the focus move above.
            if (clickedOnViewport)
            {
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        view1.Focus();
                        Keyboard.Focus(view1);
                    }),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Escape closes the window unless a TextBox has focus; in that case the key reaches the
        /// box, so Escape in NameBox reverts the name instead of closing.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // Returning without setting Handled lets the tunnelled key continue to the focused
            // TextBox.
            if (Keyboard.FocusedElement is TextBox) return;

            e.Handled = true;
            Close();
        }
        /// <summary>
        /// For rectangular tanks it shows the second allocation (column 2) and second height
        /// (column 4) and hides columns 1 and 3; every other type shows the reverse. Pressure drop
        /// (5) and base liquid level (6) are always shown, and column 0 is not touched.
        /// </summary>
        private void UpdateConditionColumnVisibility()
        {
            var item = currentItem;

            // Both flags test Data[994] exactly against "Rectangular", ignoring case but not
            // surrounding spaces, so exactly one of them is true.
            bool isRect = string.Equals(item.Data[994], "Rectangular", StringComparison.OrdinalIgnoreCase);
            bool isCyOrDo = !string.Equals(item.Data[994], "Rectangular", StringComparison.OrdinalIgnoreCase);

            bool show1OR2 = isCyOrDo;
            bool show2OR1 = isRect;
            bool show34 = isCyOrDo;

            bool showAlways5 = true;
            bool showAlways6 = true;

            SetColumnVisibility(TankInletConditionGrid, 1, show1OR2);
            SetColumnVisibility(TankInletConditionGrid, 2, show2OR1);
            SetColumnVisibility(TankInletConditionGrid, 3, show34);
            SetColumnVisibility(TankInletConditionGrid, 4, show2OR1);
            SetColumnVisibility(TankInletConditionGrid, 5, showAlways5);
            SetColumnVisibility(TankInletConditionGrid, 6, showAlways6);

            SetColumnVisibility(TankOutletConditionGrid, 1, show1OR2);
            SetColumnVisibility(TankOutletConditionGrid, 2, show2OR1);
            SetColumnVisibility(TankOutletConditionGrid, 3, show34);
            SetColumnVisibility(TankOutletConditionGrid, 4, show2OR1);
            SetColumnVisibility(TankOutletConditionGrid, 5, showAlways5);
            SetColumnVisibility(TankOutletConditionGrid, 6, showAlways6);
        }

        /// <summary>
        /// Non-rectangular tanks show the first allocation, angle, first height and radial (columns
        /// 1, 3, 4, 8). Rectangular tanks show the second allocation, second height, depth and
        /// width (columns 2, 5, 6, 7). Length (column 9) is always shown.
        /// </summary>
        private void UpdateNozzleColumnVisibility()
        {
            var item = currentItem;

            bool isRect = string.Equals(item.Data[994], "Rectangular", StringComparison.OrdinalIgnoreCase);
            bool isCyOrDo = !string.Equals(item.Data[994], "Rectangular", StringComparison.OrdinalIgnoreCase);

            bool show1 = isCyOrDo;
            bool show2 = isRect;
            bool show34 = isCyOrDo;
            bool show56 = isCyOrDo;

            // Column 9 is the nozzle length, shown for every tank type.
            bool showAlways78910 = true;

            SetColumnVisibility(TankInletNozzleGrid, 1, show1);
            SetColumnVisibility(TankInletNozzleGrid, 2, show2);
            SetColumnVisibility(TankInletNozzleGrid, 3, show34);
            SetColumnVisibility(TankInletNozzleGrid, 4, show34);
            SetColumnVisibility(TankInletNozzleGrid, 5, show2);
            SetColumnVisibility(TankInletNozzleGrid, 6, show2);
            SetColumnVisibility(TankInletNozzleGrid, 7, show2);
            SetColumnVisibility(TankInletNozzleGrid, 8, show56);
            SetColumnVisibility(TankInletNozzleGrid, 9, showAlways78910);

            SetColumnVisibility(TankOutletNozzleGrid, 1, show1);
            SetColumnVisibility(TankOutletNozzleGrid, 2, show2);
            SetColumnVisibility(TankOutletNozzleGrid, 3, show34);
            SetColumnVisibility(TankOutletNozzleGrid, 4, show34);
            SetColumnVisibility(TankOutletNozzleGrid, 5, show2);
            SetColumnVisibility(TankOutletNozzleGrid, 6, show2);
            SetColumnVisibility(TankOutletNozzleGrid, 7, show2);
            SetColumnVisibility(TankOutletNozzleGrid, 8, show56);
            SetColumnVisibility(TankOutletNozzleGrid, 9, showAlways78910);
        }

        private static void SetColumnVisibility(ShapeWinGrid grid, int index, bool visible)
        {
            grid.SetColumnVisible(index, visible);
        }

        /// <summary>
        /// For each entered value at index k, writes value divided by the factor GetA returns for
        /// its category into k + 1000, passing the literal "&lt;empty&gt;" through unchanged.
        /// Example: Data[983] "1500" with a "Size" factor of 1000 gives Data[1983] "1.5".
        /// tankApplyUnitChange performs the inverse.
        /// </summary>
        public static void tankCalculations1(DrawingItem item)
        {
            item.Data[1981] = item.Data[981] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[981]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1982] = item.Data[982] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[982]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1983] = item.Data[983] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[983]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1997] = item.Data[997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[997]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1998] = item.Data[998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[998]) / UnitSettingWindow.GetA("Length")).ToString();
            item.Data[1999] = item.Data[999] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[999]) / UnitSettingWindow.GetA("Size")).ToString();
            item.Data[2000] = item.Data[1000] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1000]) / UnitSettingWindow.GetA("Size")).ToString();
            // Data[2001] must be set before nozzleHeightInput, because the flange height it
            // computes subtracts this working elevation.
            item.Data[2001] = item.Data[1001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1001]) / UnitSettingWindow.GetA("Elevation")).ToString();
            item.Data[2108] = item.Data[1108] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1108]) / UnitSettingWindow.GetA("Presg")).ToString();
            // Overwrites the entered heights of Top/Bottom nozzles (1013+i, 1053+i) before the
            // loop below converts them, so the working copies 2013+n and 2053+n follow the flange
            // positions.
            nozzleHeightInput(item);
            // Twenty nozzle slots. Slot s stores its radial, length, width and depth at s+820,
            // s+840, s+880 and s+920, its heights at s+1010 and s+1050, and its pressure drop at
            // s+1110, so the bases 823, 843, 883, 923, 1013, 1053 and 1113 cover slots 3..22. The
            // angle at s+900 is not converted.
            for (int n = 0; n < 20; n++)
            {
                item.Data[1823 + n] = item.Data[823 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[823 + n]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1843 + n] = item.Data[843 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[843 + n]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1883 + n] = item.Data[883 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[883 + n]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1923 + n] = item.Data[923 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[923 + n]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[2013 + n] = item.Data[1013 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1013 + n]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[2053 + n] = item.Data[1053 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1053 + n]) / UnitSettingWindow.GetA("Level")).ToString();
                item.Data[2113 + n] = item.Data[1113 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1113 + n]) / UnitSettingWindow.GetA("Presa")).ToString();
            }
            // Converts the nine liquid levels 1003..1011 into 2003..2011, which are the indexes
            // GetOperatingPressure copies by level name.
            for (int i = 0; i < 9; i++)
                item.Data[2003 + i] = item.Data[1003 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1003 + i]) / UnitSettingWindow.GetA("Level")).ToString();
        }

        /// <summary>
        /// Reads the working operating pressure Data[2109] before and after recomputing density,
        /// operating pressure and nozzle pressures, and compares the normalized change with the
        /// tolerance. The order is required: GetOperatingPressure reads the densities from
        /// GetDensity, and GetNozzlePressure reads the 2109 that GetOperatingPressure writes.
        /// </summary>
        public static void tankCalculations2(DrawingItem shp, List<DrawingItem> allItems)
        {
            // A value that does not parse becomes NaN; if the resulting difference is NaN, the <
            // test below is false and the item is marked as not converged.
            double p1 = double.TryParse(shp.Data[2109], out double v) ? v : double.NaN;

            GetDensity(shp, allItems);
            GetOperatingPressure(shp, allItems);
            GetNozzlePressure(shp);

            double p2 = double.TryParse(shp.Data[2109], out v) ? v : double.NaN;
            // CalculationHelper.GetNormalizedDifference gives the change between the new and old
            // pressure in the form compared with the tolerance.
            double diff = CalculationHelper.GetNormalizedDifference(p2, p1);

            // The tolerance comes from UserSetItem.Data[52] and falls back to 0.001 when that
            // value does not parse.
            double operConvergeVal = double.TryParse(AppSettings.GlobalProjectData.UserSetItem.Data[52], out v) ? v : 0.001;
            bool isConverged = diff < operConvergeVal;

            // Writes a single status tag into Data[1091], where ShowTankErrorUI and ApplyTankState
            // look it up, and keeps the raw difference in Data[1092].
            shp.Data[1091] = isConverged ? "tankC101" : "tankX101";
            shp.Data[1092] = diff.ToString();
            (System.Windows.Application.Current.MainWindow as MainWindow)?.PrintConvergenceMessage(shp);
        }

        /// <summary>
        /// Converts the working results back to display values: the two densities (2111 to 1111,
        /// 2112 to 1112) with the "Density" factor and the operating pressure (2109 to 1109) with
        /// "Presg". These are the result rows that GridResultsR1AddRows shows.
        /// </summary>
        public static void tankCalculations3(DrawingItem item)
        {
            item.Data[1111] = CalculationHelper.ToBlank(item.Data[2111]) ? "-" : (CalculationHelper.ToDouble(item.Data[2111]) * UnitSettingWindow.GetA("Density")).ToString();
            item.Data[1112] = CalculationHelper.ToBlank(item.Data[2112]) ? "-" : (CalculationHelper.ToDouble(item.Data[2112]) * UnitSettingWindow.GetA("Density")).ToString();
            item.Data[1109] = item.Data[2109] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2109]) * UnitSettingWindow.GetA("Presg")).ToString();
        }

        /// <summary>
        /// Inverse of tankCalculations1: each display value becomes the working value times the
        /// current factor, so after a unit setting change the display strings are rebuilt from
        /// unchanged working values. Example: Data[1983] "1.5" with a "Size" factor of 1000 gives
        /// Data[983] "1500".
        /// </summary>
        public static void tankApplyUnitChange(DrawingItem item)
        {
            item.Data[981] = item.Data[1981] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1981]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[982] = item.Data[1982] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1982]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[983] = item.Data[1983] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1983]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[997] = item.Data[1997] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1997]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[998] = item.Data[1998] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1998]) * UnitSettingWindow.GetA("Length")).ToString();
            item.Data[999] = item.Data[1999] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1999]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1000] = item.Data[2000] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2000]) * UnitSettingWindow.GetA("Size")).ToString();
            item.Data[1001] = item.Data[2001] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2001]) * UnitSettingWindow.GetA("Elevation")).ToString();
            // Only the operating pressure goes through CalculationHelper.ToCleanDoubleString15
            // instead of the default double.ToString() used on the other lines.
            item.Data[1108] = item.Data[2108] == "<empty>" ? "<empty>" : CalculationHelper.ToCleanDoubleString15(CalculationHelper.ToDouble(item.Data[2108]) * UnitSettingWindow.GetA("Presg"));
            for (int n = 0; n < 20; n++)
            {
                item.Data[823 + n] = item.Data[1823 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1823 + n]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[843 + n] = item.Data[1843 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1843 + n]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[883 + n] = item.Data[1883 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1883 + n]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[923 + n] = item.Data[1923 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[1923 + n]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1013 + n] = item.Data[2013 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2013 + n]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1053 + n] = item.Data[2053 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2053 + n]) * UnitSettingWindow.GetA("Level")).ToString();
                item.Data[1113 + n] = item.Data[2113 + n] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2113 + n]) * UnitSettingWindow.GetA("Presa")).ToString();
            }
            for (int i = 0; i < 9; i++)
                item.Data[1003 + i] = item.Data[2003 + i] == "<empty>" ? "<empty>" : (CalculationHelper.ToDouble(item.Data[2003 + i]) * UnitSettingWindow.GetA("Level")).ToString();
        }

        /// <summary>
        /// For each of the twenty nozzles it reads the first allocation from 1943+i and the second
        /// from 943+i. A Top/Bottom allocation with a known flange replaces the entered height at
        /// 1013+i or 1053+i; any other allocation leaves the typed height as it is. This is why
        /// those grid cells are locked.
        /// </summary>
        private static void nozzleHeightInput(DrawingItem item)
        {
            for (int i = 0; i < 20; i++)
            {
                int nozzleNumber = i + 1;

                string allocation1 = item.Data[1943 + i] ?? "";
                string allocation2 = item.Data[943 + i] ?? "";

                // Nozzle i+1 corresponds to slot i+3, matching GetNozzleNumberFromMap.
                string fixedHeight1 = GetFixedNozzleHeight(item, allocation1, nozzleNumber);
                string fixedHeight2 = GetFixedNozzleHeight(item, allocation2, nozzleNumber, isHeight2: true);

                if (fixedHeight1 != null)
                    item.Data[1013 + i] = fixedHeight1;

                if (fixedHeight2 != null)
                    item.Data[1053 + i] = fixedHeight2;
            }
        }

        /// <summary>
        /// Computes flow-weighted mean densities over the distinct physical pipes that feed inlet
        /// slots. Flows and densities read from Data[130] and [127] give Data[2112]; those from
        /// Data[146] and [152] give Data[2111]. Example: flows 2 and 3 with densities 800 and 1000
        /// give (1600 + 3000) / 5 = 920.
        /// </summary>
        private static void GetDensity(DrawingItem shp, List<DrawingItem> allItems)
        {
            double totalWeightedDensity = 0.0;
            double totalFlow = 0.0;
            double totalWeightedDensityOut = 0.0;
            double totalFlowOut = 0.0;

            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 3; i <= 22; i++)
            {
                var dataTag = shp.Data[i] ?? "";
                // Only slots whose tag starts with "i" (ignoring case) contribute; outlet and
                // blank slots are skipped.
                if (!dataTag.StartsWith("i", StringComparison.OrdinalIgnoreCase))
                    continue;

                DrawingItem connPhysicalConn = OffPageConnectionCore.ResolvePhysicalPipeFromConnection(allItems, dataTag);
                // Pipes that cannot be resolved, or whose Data has 152 or fewer entries, are left
                // out of both sums.
                if (connPhysicalConn?.Data == null || connPhysicalConn.Data.Count <= 152)
                    continue;

                // The same physical pipe reached through two slots is counted once, with Id
                // compared case-insensitively.
                if (!seenIds.Add(connPhysicalConn.Id))
                    continue;

                // A flow that does not parse or is zero or negative skips that pipe for this
                // sum. The other sum is still tried on its own.
                if (double.TryParse(connPhysicalConn.Data[130], out double flow)
                 && double.TryParse(connPhysicalConn.Data[127], out double density)
                 && flow > 0.0)
                {
                    totalFlow += flow;
                    totalWeightedDensity += flow * density;
                }

                if (double.TryParse(connPhysicalConn.Data[146], out double flowOut)
                 && double.TryParse(connPhysicalConn.Data[152], out double densityOut)
                 && flowOut > 0.0)
                {
                    totalFlowOut += flowOut;
                    totalWeightedDensityOut += flowOut * densityOut;
                }

            }

            // Without any positive flow the result is "<empty>" instead of a division by zero.
            shp.Data[2111] = totalFlowOut > 0.0 ? (totalWeightedDensityOut / totalFlowOut).ToString() : "<empty>";
            shp.Data[2112] = totalFlow > 0.0 ? (totalWeightedDensity / totalFlow).ToString() : "<empty>";
        }

        /// <summary>
        /// First copies each nozzle's chosen base liquid level from 2003..2011 into 2033+n. Then,
        /// when Data[1108] holds an entered pressure, the working value 2109 simply takes 2108.
        /// Otherwise 2109 is computed from the connection named in Data[1101] and then from the one
        /// in Data[1102]; when both are set, the second result replaces the first.
        /// </summary>
        private static void GetOperatingPressure(DrawingItem shp, List<DrawingItem> allItems)
        {
            var levelDataIndexMap = new Dictionary<string, int>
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

            // The level name is looked up exactly (case-sensitive, after trimming). Example:
            // Data[1035] "N" copies Data[2007] into Data[2035]; an unknown or blank name leaves
            // 2033+n unchanged.
            for (int n = 0; n < 20; n++)
            {
                int level1Index = 1033 + n;
                int outputIndex = 2033 + n;

                string level1 = shp.Data[level1Index]?.Trim() ?? "";

                if (!string.IsNullOrWhiteSpace(level1) && levelDataIndexMap.TryGetValue(level1, out int sourceIndex))
                {
                    shp.Data[outputIndex] = shp.Data[sourceIndex];
                }
            }

            // An entered operating pressure takes priority over the computed one, and the method
            // ends without touching the connections.
            if (!string.IsNullOrWhiteSpace(shp.Data[1108]) && shp.Data[1108] != "<empty>")
            {
                shp.Data[2109] = shp.Data[2108];
                return;
            }

            // Reset first, so any early return below leaves "<empty>" rather than an older value.
            shp.Data[2109] = "<empty>";

            // First connection: source pressure from the pipe's Data[114], with the slot's
            // pressure drop subtracted.
            if (!string.IsNullOrWhiteSpace(shp.Data[1101]) && shp.Data[1101] != "<empty>")
            {
                DrawingItem conn1PhysicalConn = OffPageConnectionCore.ResolvePhysicalPipeFromConnection(allItems, shp.Data[1101]);
                int conn1Slot = OffPageConnectionCore.FindConnectedSlotForPhysicalPipe(shp, allItems, conn1PhysicalConn);

                // Slots start at 3, so a slot below 3 means the pipe was not matched to a nozzle,
                // and the pressure is left as "<empty>".
                if (conn1PhysicalConn?.Data == null || conn1PhysicalConn.Data.Count <= 114 || conn1Slot < 3)
                {
                    shp.Data[2109] = "<empty>";
                    return;
                }

                // A source pressure that does not parse also ends the method with "<empty>",
                // before the second connection is tried.
                if (!double.TryParse(conn1PhysicalConn.Data[114], out double pressSource))
                {
                    shp.Data[2109] = "<empty>";
                    return;
                }

                // Offsets from the slot: the nozzle height base of GetTankNozzleHeightBaseIndex
                // (slot 3 → 2013, 2053 when rectangular), +2110 the pressure drop (2113), +2030 the
                // base liquid location (2033). Each one falls back to 0 when it does not parse.
                double levelInputValue = double.TryParse(shp.Data[GetTankNozzleHeightBaseIndex(shp) + conn1Slot], out double level) ? level : 0;
                double pressDropValue = double.TryParse(shp.Data[conn1Slot + 2110], out double pressDrop) ? pressDrop : 0;
                double nozzleLocationValue = double.TryParse(shp.Data[conn1Slot + 2030], out double nozzleLocation) ? nozzleLocation : 0;
                double inputDensity = double.TryParse(shp.Data[2111], out double dens) ? dens : 0;
                double outputDensity = double.TryParse(shp.Data[2112], out double outdens) ? outdens : 0;
                double inputHead = double.TryParse(shp.Data[2000], out double inhead) ? inhead : 0;
                double outputHead = double.TryParse(shp.Data[2001], out double outhead) ? outhead : 0;
                double diffLiquidLevelValue;
                // Flange positions are stored at 2510 + slot, so slot 3 reads Data[2513], the same
                // index GetNozzlePressure uses for nozzle 1.
                double? nozzleFlangeY1 = GetNozzleFlangeElevation(shp, 2510 + conn1Slot);

                // With a flange position, the level difference is Data[2001] minus the flange Y;
                // without one it falls back to the negative entered nozzle height.
                if (nozzleFlangeY1.HasValue)
                {
                    diffLiquidLevelValue = outputHead - nozzleFlangeY1.Value;
                }
                else
                {
                    diffLiquidLevelValue = -levelInputValue;
                }



                double operatingPressure;

                // Chooses between two formulas by comparing the nozzle height with the base level
                // value. Example: source 5, drop 0.2, input density 1000, input head 10, base
                // level 4, nozzle height 3, output density 900 and difference -3 give 5 - 0.2 -
                // 1000·6/10000 - 900·1/10000 = 4.11.
                if (levelInputValue <= nozzleLocationValue)
                {
                    operatingPressure = pressSource - pressDropValue - inputDensity * (inputHead - nozzleLocationValue) / 10000
                        - outputDensity * (nozzleLocationValue + diffLiquidLevelValue) / 10000;
                }
                else
                {
                    operatingPressure = pressSource - pressDropValue - inputDensity * (inputHead + diffLiquidLevelValue) / 10000;
                }

                shp.Data[2109] = operatingPressure.ToString();
            }

            // Second connection: source pressure from the pipe's Data[113], with the pressure drop
            // added instead of subtracted. Its result overwrites 2109, and a failure here resets
            // 2109 to "<empty>" even when the first connection succeeded.
            if (!string.IsNullOrWhiteSpace(shp.Data[1102]) && shp.Data[1102] != "<empty>")
            {
                DrawingItem conn2PhysicalConn = OffPageConnectionCore.ResolvePhysicalPipeFromConnection(allItems, shp.Data[1102]);
                int conn2Slot = OffPageConnectionCore.FindConnectedSlotForPhysicalPipe(shp, allItems, conn2PhysicalConn);

                // The pipe needs more than 113 Data entries for Data[113] to exist.
                if (conn2PhysicalConn?.Data == null || conn2PhysicalConn.Data.Count <= 113 || conn2Slot < 3)
                {
                    shp.Data[2109] = "<empty>";
                    return;
                }

                if (!double.TryParse(conn2PhysicalConn.Data[113], out double pressSource))
                {
                    shp.Data[2109] = "<empty>";
                    return;
                }

                double levelInputValue = double.TryParse(shp.Data[GetTankNozzleHeightBaseIndex(shp) + conn2Slot], out double level) ? level : 0;
                double pressDropValue = double.TryParse(shp.Data[conn2Slot + 2110], out double pressDrop) ? pressDrop : 0;
                double nozzleLocationValue = double.TryParse(shp.Data[conn2Slot + 2030], out double nozzleLocation) ? nozzleLocation : 0;
                double inputDensity = double.TryParse(shp.Data[2111], out double dens) ? dens : 0;
                double outputDensity = double.TryParse(shp.Data[2112], out double outdens) ? outdens : 0;
                double inputHead = double.TryParse(shp.Data[2000], out double inhead) ? inhead : 0;
                double outputHead = double.TryParse(shp.Data[2001], out double outhead) ? outhead : 0;
                double diffLiquidLevelValue;
                double? nozzleFlangeY2 = GetNozzleFlangeElevation(shp, 2510 + conn2Slot);

                if (nozzleFlangeY2.HasValue)
                {
                    diffLiquidLevelValue = outputHead - nozzleFlangeY2.Value;
                }
                else
                {
                    diffLiquidLevelValue = -levelInputValue;
                }

                double operatingPressure2;

                // Same two-branch formula as the first connection, apart from the sign of the
                // pressure drop.
                if (levelInputValue <= nozzleLocationValue)
                {
                    operatingPressure2 = pressSource + pressDropValue - inputDensity * (inputHead - nozzleLocationValue) / 10000
                        - outputDensity * (nozzleLocationValue + diffLiquidLevelValue) / 10000;
                }
                else
                {
                    operatingPressure2 = pressSource + pressDropValue - inputDensity * (inputHead + diffLiquidLevelValue) / 10000;
                }

                shp.Data[2109] = operatingPressure2.ToString();
            }
        }

        /// <summary>
        /// For each of the twenty slots it writes a pressure into Data[2133+j], starting from the
        /// working operating pressure (0 if it does not parse). Inlet slots add the pressure drop
        /// and outlet slots subtract it; slots that are neither get 0. With the numbers from
        /// GetOperatingPressure, an inlet gives 4.11 + 0.2 + 0.6 + 0.09 = 5.0, back at the source
        /// pressure.
        /// </summary>
        private static void GetNozzlePressure(DrawingItem shp)
        {
            double inputDensity = double.TryParse(shp.Data[2111], out double dens) ? dens : 0;
            double outputDensity = double.TryParse(shp.Data[2112], out double outdens) ? outdens : 0;
            double inputHead = double.TryParse(shp.Data[2000], out double inhead) ? inhead : 0;
            double oper = double.TryParse(shp.Data[2109], out double ope) ? ope : 0;
            double outputHead = double.TryParse(shp.Data[2001], out double outhead) ? outhead : 0;
            double diffLiquidLevelValue;
            // 2010 or 2050 depending on the tank type, so slot 3 + j reads the first or the second
            // height column.
            int heightBase = GetTankNozzleHeightBaseIndex(shp);

            for (int j = 0; j < 20; j++)
            {
                double pressOut;
                // Heights, pressure drops (2113+j) and base level values (2033+j) that do not
                // parse count as 0.
                double nozzleHeightValue = double.TryParse(shp.Data[heightBase + 3 + j], out double nozzleHeight) ? nozzleHeight : 0;
                double? nozzleFlangeY = GetNozzleFlangeElevation(shp, 2513 + j);
                double pressDropValue = double.TryParse(shp.Data[2113 + j], out double pressDrop) ? pressDrop : 0;
                double nozzleLocationValue = double.TryParse(shp.Data[2033 + j], out double nozzleLocation) ? nozzleLocation : 0;

                if (nozzleFlangeY.HasValue)
                {
                    diffLiquidLevelValue = outputHead - nozzleFlangeY.Value;
                }
                else
                {
                    diffLiquidLevelValue = -nozzleHeightValue;
                }

                // The direction test is a case-sensitive "i" or "o" prefix on the slot tag, unlike
                // the case-insensitive test in GetDensity.
                if (shp.Data[3 + j]?.StartsWith("i") ?? false)
                {
                    if (nozzleHeightValue <= nozzleLocationValue)
                    {
                        pressOut = oper + pressDropValue + inputDensity * (inputHead - nozzleLocationValue) / 10000
                            + outputDensity * (nozzleLocationValue + diffLiquidLevelValue) / 10000;
                    }
                    else
                    {
                        pressOut = oper + pressDropValue + inputDensity * (inputHead + diffLiquidLevelValue) / 10000;
                    }
                }
                else if (shp.Data[3 + j]?.StartsWith("o") ?? false)
                {
                    if (nozzleHeightValue <= nozzleLocationValue)
                    {
                        pressOut = oper - pressDropValue + inputDensity * (inputHead - nozzleLocationValue) / 10000
                            + outputDensity * (nozzleLocationValue + diffLiquidLevelValue) / 10000;
                    }
                    else
                    {
                        pressOut = oper - pressDropValue + inputDensity * (inputHead + diffLiquidLevelValue) / 10000;
                    }
                }
                else
                {
                    // Empty or unrecognised slots still get an entry, "0", so all twenty outputs
                    // are rewritten on each run.
                    pressOut = 0;
                }

                shp.Data[2133 + j] = pressOut.ToString();
            }
        }

        /// <summary>
        /// Returns null when the index is past the end, the stored text is not a flange position
        /// Connector3DRenderer can parse, or its Y is NaN or infinite; otherwise it returns that Y
        /// as a double.
        /// </summary>
        private static double? GetNozzleFlangeElevation(DrawingItem shp, int dataIndex)
        {
            if (shp?.Data == null || shp.Data.Count <= dataIndex)
                return null;

            var flangePos = Connector3DRenderer.ParseFlangePosition(shp.Data[dataIndex]);
            if (!flangePos.HasValue)
                return null;

            // Rejecting non-finite values keeps NaN or Infinity out of the level difference in the
            // pressure formulas.
            if (float.IsNaN(flangePos.Value.Y) || float.IsInfinity(flangePos.Value.Y))
                return null;

            return flangePos.Value.Y;
        }

        /// <summary>
        /// Returns 2050 for items whose Data[1] starts with "tank" and whose Data[994] starts with
        /// "Rectangular" (both ignoring case), else 2010; a null Data list also gives 2010. Adding
        /// slot 3..22 gives 2013..2032 or 2053..2072, the working copies of the first or second
        /// height column.
        /// </summary>
        private static int GetTankNozzleHeightBaseIndex(DrawingItem shp)
        {
            if (shp?.Data == null)
                return 2010;

            bool isTankShape =
                shp.Data.Count > 1 &&
                (shp.Data[1] ?? "").StartsWith("tank", StringComparison.OrdinalIgnoreCase);

            bool isRectangular =
                shp.Data.Count > 994 &&
                (shp.Data[994] ?? "").StartsWith("Rectangular", StringComparison.OrdinalIgnoreCase);

            // Rectangular tanks show only the second height column, so their pressures use those
            // heights.
            return (isTankShape && isRectangular) ? 2050 : 2010;
        }

        /// <summary>
        /// Reloads the whole window from the given item: the view model, the grids (unless a Skip
        /// flag is set), the level values, the result grids, column visibility, lock states, status
        /// panels and the 3D shape.
        /// </summary>
        public void tankRefreshFromData(DrawingItem item)
        {
            if (item == null || item.Data == null)
                return;

            // currentItem must be replaced before RefreshViewModelFromData, because SafeGet reads
            // currentItem, not the parameter.
            currentItem = item;

            (System.Windows.Application.Current.MainWindow as MainWindow)?.LogAutoCaller(item.Data[2]);
            RefreshViewModelFromData(item);

            // During a condition grid edit only the lock state is reapplied, so the rows being
            // edited stay in place.
            if (SkipConditionRefresh)
                ApplyConditionHeightRO();
            else
            {
                // The maps are cleared together with the rows, because RefreshConditionRows
                // numbers rows from 0 again; keys left from a longer previous list would otherwise
                // send edits to old slots.
                inletConditionMap.Clear();
                outletConditionMap.Clear();
                InletConditionRows.Clear();
                OutletConditionRows.Clear();

                RefreshConditionRows();

            }
            // Same choice for the nozzle grids, driven by SkipNozzleRefresh.
            if (SkipNozzleRefresh)
                ApplyNozzleHeightRO();
            else
            {
                inletNozzleMap.Clear();
                outletNozzleMap.Clear();
                InletNozzleRows.Clear();
                OutletNozzleRows.Clear();

                RefreshNozzleRows();

            }
            // Update level table values.
            for (int i = 0; i < LevelRows.Count && i < 9; i++)
            {
                // Level rows are updated in place rather than recreated, and the bound of 9
                // matches levelMap and Data 1003..1011.
                LevelRows[i].Value = SafeGet(1003 + i, "-");
                LevelRows[i].Unit = AppSettings.GlobalProjectData.UserSetItem.Data[1017];
            }

            // Rebuild connected stream result tables.
            GridResultsR1Initial();
            GridResultsR1AddRows();

            ShapeWinGridResult.BindConnectedStreamResultsGrid(
                StreamResultsGridR2Prli, item, AllItems, "prli", true);
            ShapeWinGridResult.BindConnectedStreamResultsGrid(
                StreamResultsGridR2Prnn, item, AllItems, "prnn", true);

            UpdateConditionColumnVisibility();
            UpdateNozzleColumnVisibility();

            // Runs TextBoxLockState on every open tank window; each window reads its own
            // currentItem.Data[1097].
            foreach (var w in Application.Current.Windows.OfType<tankWindow>())
                if (w.Tag is DrawingItem)
                    w.TextBoxLockState();

            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);

            AppSettings.LoadErrorMessages();
            ShowTankErrorUI(item);
            ShowTankRenderingErrorUI(item);

            // Removes and redraws this tank in view1, so changes to size or nozzle heights show
            // without switching tabs.
            RerenderSigleShape3D(item);
        }

        /// <summary>
        /// Scans slots 3..22 twice, inlets first and then outlets, appending rows in slot order and
        /// recording each cell's Data index. Example: slots 3 "iA", 4 "oB", 5 "iC" give inlet rows
        /// for slots 3 and 5 and an outlet row for slot 4, and inletConditionMap[(1, 3)] becomes
        /// 1015. Rows are appended, so callers clear the collections and maps first.
        /// </summary>
        private void RefreshConditionRows()
        {
            int inletRow = 0;
            for (int i = 3; i <= 22; i++)
            {
                string val = SafeGet(i);
                // SafeGet turns an empty slot into "-", which starts with neither "i" nor "o", so
                // empty slots produce no row; the prefix test is case-sensitive.
                if (!string.IsNullOrEmpty(val) && val.StartsWith("i"))
                {
                    InletConditionRows.Add(new InletConditionRow
                    {
                        Value = val,
                        ComboValue1 = SafeGet(i + 1940),
                        ComboValue2 = SafeGet(i + 940),
                        Value2 = SafeGet(i + 1010),
                        Value3 = SafeGet(i + 1050),
                        Value4 = SafeGet(i + 1110),
                        ComboValue3 = SafeGet(i + 1030),
                    });

                    // Map displayed rows back to Data indexes.
                    inletConditionMap[(inletRow, 0)] = i;   // i = stream index (3..22)
                    // The offsets must stay in step with CreateConditionColumns: 1 first
                    // allocation, 2 second allocation, 3 first height, 4 second height, 5 pressure
                    // drop, 6 base liquid level.
                    inletConditionMap[(inletRow, 1)] = i + 1940;
                    inletConditionMap[(inletRow, 2)] = i + 940;
                    inletConditionMap[(inletRow, 3)] = i + 1010;
                    inletConditionMap[(inletRow, 4)] = i + 1050;
                    inletConditionMap[(inletRow, 5)] = i + 1110;
                    inletConditionMap[(inletRow, 6)] = i + 1030;

                    inletRow++;
                }
            }

            int outletRow = 0;
            for (int i = 3; i <= 22; i++)
            {
                string val = SafeGet(i);
                if (!string.IsNullOrEmpty(val) && val.StartsWith("o"))
                {
                    OutletConditionRows.Add(new OutletConditionRow
                    {
                        Value = val,
                        ComboValue1 = SafeGet(i + 1940),
                        ComboValue2 = SafeGet(i + 940),
                        Value2 = SafeGet(i + 1010),
                        Value3 = SafeGet(i + 1050),
                        Value4 = SafeGet(i + 1110),
                        ComboValue3 = SafeGet(i + 1030)
                    });

                    // Map displayed rows back to Data indexes.
                    outletConditionMap[(outletRow, 0)] = i;   // i = stream index (3..22)
                    outletConditionMap[(outletRow, 1)] = i + 1940;
                    outletConditionMap[(outletRow, 2)] = i + 940;
                    outletConditionMap[(outletRow, 3)] = i + 1010;
                    outletConditionMap[(outletRow, 4)] = i + 1050;
                    outletConditionMap[(outletRow, 5)] = i + 1110;
                    outletConditionMap[(outletRow, 6)] = i + 1030;

                    outletRow++;
                }
            }

            // Headers are set again on each rebuild, because the unit labels from UserSetItem may
            // have changed since the columns were created.
            TankInletConditionGrid.SetColumnHeader(0, "Stream Name");
            TankInletConditionGrid.SetColumnHeader(1, "Allocation");
            TankInletConditionGrid.SetColumnHeader(2, "Allocation");
            TankInletConditionGrid.SetColumnHeader(3, $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]", "Nozzle centerline elevation from tank bottom.");
            TankInletConditionGrid.SetColumnHeader(4, $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]", "Nozzle centerline elevation from tank bottom.");
            TankInletConditionGrid.SetColumnHeader(5, $"Pressure\nDrop\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1002]}]");
            TankInletConditionGrid.SetColumnHeader(6, "Base Liquid \nLevel");
            TankOutletConditionGrid.SetColumnHeader(0, "Stream Name");
            TankOutletConditionGrid.SetColumnHeader(1, "Allocation");
            TankOutletConditionGrid.SetColumnHeader(2, "Allocation");
            TankOutletConditionGrid.SetColumnHeader(3, $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]", "Nozzle centerline elevation from tank bottom.");
            TankOutletConditionGrid.SetColumnHeader(4, $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]", "Nozzle centerline elevation from tank bottom.");
            TankOutletConditionGrid.SetColumnHeader(5, $"Pressure\nDrop\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1002]}]");
            TankOutletConditionGrid.SetColumnHeader(6, "Base Liquid \nLevel");

            // Rows must be in the grids before ApplyConditionHeightRO locks individual cells.
            TankInletConditionGrid.SetRows(InletConditionRows);
            TankOutletConditionGrid.SetRows(OutletConditionRows);
            ApplyConditionHeightRO();
        }

        /// <summary>
        /// Same scan as RefreshConditionRows, filling the nozzle rows and maps from slots 3..22.
        /// </summary>
        private void RefreshNozzleRows()
        {
            int inletRow = 0;
            for (int i = 3; i <= 22; i++)
            {
                string val = SafeGet(i);
                if (!string.IsNullOrEmpty(val) && val.StartsWith("i"))
                {
                    InletNozzleRows.Add(new InletNozzleRow
                    {
                        Value = val,
                        ComboValue1 = SafeGet(i + 1940),
                        ComboValue2 = SafeGet(i + 940),
                        Value1 = SafeGet(i + 900),
                        Value2 = SafeGet(i + 1010),
                        Value3 = SafeGet(i + 1050),
                        Value4 = SafeGet(i + 920),
                        Value5 = SafeGet(i + 880),
                        Value6 = SafeGet(i + 820),
                        Value7 = SafeGet(i + 840)
                    });

                    // Map displayed rows back to Data indexes.
                    inletNozzleMap[(inletRow, 0)] = i;   // i = stream index (3..22)
                    inletNozzleMap[(inletRow, 1)] = i + 1940;
                    inletNozzleMap[(inletRow, 2)] = i + 940;
                    // Nozzle offsets: 3 angle (+900), 4 and 5 heights (+1010, +1050), 6 depth
                    // (+920), 7 width (+880), 8 radial (+820), 9 length (+840). The allocation and
                    // height indexes are the same ones the condition grid uses, so both grids edit
                    // the same Data entries.
                    inletNozzleMap[(inletRow, 3)] = i + 900;
                    inletNozzleMap[(inletRow, 4)] = i + 1010;
                    inletNozzleMap[(inletRow, 5)] = i + 1050;
                    inletNozzleMap[(inletRow, 6)] = i + 920;
                    inletNozzleMap[(inletRow, 7)] = i + 880;
                    inletNozzleMap[(inletRow, 8)] = i + 820;
                    inletNozzleMap[(inletRow, 9)] = i + 840;

                    inletRow++;
                }
            }

            int outletRow = 0;
            for (int i = 3; i <= 22; i++)
            {
                string val = SafeGet(i);
                if (!string.IsNullOrEmpty(val) && val.StartsWith("o"))
                {
                    OutletNozzleRows.Add(new OutletNozzleRow
                    {
                        Value = val,
                        ComboValue1 = SafeGet(i + 1940),
                        ComboValue2 = SafeGet(i + 940),
                        Value1 = SafeGet(i + 900),
                        Value2 = SafeGet(i + 1010),
                        Value3 = SafeGet(i + 1050),
                        Value4 = SafeGet(i + 920),
                        Value5 = SafeGet(i + 880),
                        Value6 = SafeGet(i + 820),
                        Value7 = SafeGet(i + 840)
                    });

                    // Map displayed rows back to Data indexes.
                    outletNozzleMap[(outletRow, 0)] = i;   // i = stream index (3..22)
                    outletNozzleMap[(outletRow, 1)] = i + 1940;
                    outletNozzleMap[(outletRow, 2)] = i + 940;
                    outletNozzleMap[(outletRow, 3)] = i + 900;
                    outletNozzleMap[(outletRow, 4)] = i + 1010;
                    outletNozzleMap[(outletRow, 5)] = i + 1050;
                    outletNozzleMap[(outletRow, 6)] = i + 920;
                    outletNozzleMap[(outletRow, 7)] = i + 880;
                    outletNozzleMap[(outletRow, 8)] = i + 820;
                    outletNozzleMap[(outletRow, 9)] = i + 840;

                    outletRow++;
                }
            }

            // Headers repeat the unit label from UserSetItem.Data[1017] for every length-type
            // column.
            TankInletNozzleGrid.SetColumnHeader(0, "Stream Name");
            TankInletNozzleGrid.SetColumnHeader(1, "Allocation");
            TankInletNozzleGrid.SetColumnHeader(2, "Allocation");
            TankInletNozzleGrid.SetColumnHeader(3, "Angle \n[º]");
            TankInletNozzleGrid.SetColumnHeader(4, $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]", "Nozzle centerline elevation from tank bottom.");
            TankInletNozzleGrid.SetColumnHeader(5, $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]", "Nozzle centerline elevation from tank bottom.");
            TankInletNozzleGrid.SetColumnHeader(6, $"Nozzle\nDepth\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]");
            TankInletNozzleGrid.SetColumnHeader(7, $"Nozzle\nWidth\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]");
            TankInletNozzleGrid.SetColumnHeader(8, $"Nozzle\nRadial\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]");
            TankInletNozzleGrid.SetColumnHeader(9, $"Nozzle\nLength\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]");
            TankOutletNozzleGrid.SetColumnHeader(0, "Stream Name");
            TankOutletNozzleGrid.SetColumnHeader(1, "Allocation");
            TankOutletNozzleGrid.SetColumnHeader(2, "Allocation");
            TankOutletNozzleGrid.SetColumnHeader(3, "Angle \n[º]");
            TankOutletNozzleGrid.SetColumnHeader(4, $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]", "Nozzle centerline elevation from tank bottom.");
            TankOutletNozzleGrid.SetColumnHeader(5, $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]", "Nozzle centerline elevation from tank bottom.");
            TankOutletNozzleGrid.SetColumnHeader(6, $"Nozzle\nDepth\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]");
            TankOutletNozzleGrid.SetColumnHeader(7, $"Nozzle\nWidth\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]");
            TankOutletNozzleGrid.SetColumnHeader(8, $"Nozzle\nRadial\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]");
            TankOutletNozzleGrid.SetColumnHeader(9, $"Nozzle\nLength\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]");

            TankInletNozzleGrid.SetRows(InletNozzleRows);
            TankOutletNozzleGrid.SetRows(OutletNozzleRows);
            // Applied after SetRows, so the cells to be locked exist.
            ApplyNozzleHeightRO();
        }

        /// <summary>
        /// Copies the stored fields into the view model through SafeGet, which reads currentItem;
        /// the caller must set currentItem to this item first, as tankRefreshFromData does. Blank
        /// stored values come back as "-" and are also written into Data.
        /// </summary>
        private void RefreshViewModelFromData(DrawingItem item)
        {
            if (viewModel == null)
                viewModel = new PressDropViewModel();

            // The name is read directly from item.Data[2] without a default.
            NameBox.Text = item.Data[2];
            viewModel.Service = SafeGet(201);
            viewModel.Note = SafeGet(202);
            viewModel.Memo = SafeGet(203);
            viewModel.OperatingPressure = SafeGet(1108);
            // Unit labels come from the project's UserSetItem, not from the tank, so they are the
            // same for every tank.
            viewModel.PressureUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1003];
            viewModel.TankDepth = SafeGet(981);
            viewModel.TankWidth = SafeGet(982);
            viewModel.TankHeight = SafeGet(983);
            viewModel.DrumDiameter = SafeGet(999);
            viewModel.DrumLength = SafeGet(1000);
            viewModel.SizeUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1018];
            viewModel.SelectedType = SafeGet(994);
            viewModel.Rotation = SafeGet(996);
            viewModel.RotationUnit = "º";
            viewModel.PlotX = SafeGet(997);
            viewModel.PlotY = SafeGet(998);
            viewModel.PlotUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1005];
            viewModel.Elevation = SafeGet(1001);
            viewModel.ElevationUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1016];
            viewModel.PressDropUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1002];
            viewModel.HeightUnit = AppSettings.GlobalProjectData.UserSetItem.Data[1017];
        }

        // Shared TextBox behavior.
        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBoxHelper.HandleMouseDown(sender, e);
        }

        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBoxHelper.HandleSelectAll(sender);
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves focus to the next control, which raises LostFocus and so triggers the
            // save handler; the three KeyDown variants behave alike.
            if (e.Key == Key.Enter)
            {
                (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Saves only when the trimmed text differs from the stored value; this avoids a
        /// recalculation each time focus merely passes through the box.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                var currentText = tb.Text?.Trim() ?? "";
                var savedText = "";
                // Only OperatingPressureBox has a stored value to compare against; any other
                // sender compares with "", so any non-blank text leads to a save.
                if (tb.Name == "OperatingPressureBox") savedText = currentItem.Data[1108] ?? "";

                if (currentText == savedText) return;
            }

            SavePressuresData();
        }

        private void TextBox_KeyDown2(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Maps each geometry box name to its Data index; a box not in the list compares with "".
        /// </summary>
        private void TextBox_LostFocus2(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                var currentText = tb.Text?.Trim() ?? "";
                var savedText = "";
                switch (tb.Name)
                {
                    case "TankDepth": savedText = currentItem.Data[981]; break;
                    case "TankWidth": savedText = currentItem.Data[982]; break;
                    case "TankHeight": savedText = currentItem.Data[983]; break;
                    case "DrumDiameter": savedText = currentItem.Data[999]; break;
                    case "DrumLength": savedText = currentItem.Data[1000]; break;
                    case "ElevationBox": savedText = currentItem.Data[1001]; break;
                    case "PlotXBox": savedText = currentItem.Data[997]; break;
                    case "PlotYBox": savedText = currentItem.Data[998]; break;
                    case "RotationBox": savedText = currentItem.Data[996]; break;
                }
                // A null stored value is treated as "".
                if (currentText == (savedText ?? "")) return;
            }

            SaveOtherData();
        }

        private void TextBox_KeyDown3(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
        /// <summary>
        /// Service, note and memo boxes; a change leads to SaveMinorData, which does not
        /// recalculate.
        /// </summary>
        private void TextBox_LostFocus3(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                var currentText = tb.Text?.Trim() ?? "";
                var savedText = "";
                switch (tb.Name)
                {
                    case "ServiceBox": savedText = currentItem.Data[201]; break;
                    case "NoteBox": savedText = currentItem.Data[202]; break;
                    case "MemoBox": savedText = currentItem.Data[203]; break;
                }
                if (currentText == (savedText ?? "")) return;
            }

            SaveMinorData();
        }

        /// <summary>
        /// Validates the operating pressure, stores it, updates the status flag, converts the
        /// inputs, reruns connector direction selection, refreshes the workbooks and finally
        /// reloads this window.
        /// </summary>
        private void SavePressuresData()
        {
            ((System.Windows.Application.Current.MainWindow as MainWindow)).LogAutoCaller(currentItem.Data[2]);

            // The validated string is written back to the view model so the box shows what is
            // stored.
            viewModel.OperatingPressure = ValidateNumericOrEmpty(viewModel.OperatingPressure, 1108, "OperatingPressure");
            currentItem.Data[1108] = viewModel.OperatingPressure;
            // Must follow the write to Data[1108], because the status is derived from it.
            SavePressuresStatus(currentItem);

            // Produces the working value 2108 that GetOperatingPressure copies into 2109 when a
            // pressure has been entered.
            tankCalculations1(currentItem);

            var calc = new LineCalculation();
            calc.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            // Simple cross-refresh.
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
            // Reloads the grids, lock state and status panels from the updated Data.
            tankRefreshFromData(currentItem);

            WinHelper.MarkDirty($"SavePressuresData ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Sets Data[1107] to "OPER_ENTERED" when Data[1108] holds a value and to "&lt;empty&gt;"
        /// when it is blank or "&lt;empty&gt;". The parameter shadows the field of the same name.
        /// </summary>
        public void SavePressuresStatus(DrawingItem currentItem)
        {
            bool IsEmpty(string value)
                => string.IsNullOrWhiteSpace(value) || value == "<empty>";

            currentItem.Data[1107] = IsEmpty(currentItem.Data[1108]) ? "<empty>" : "OPER_ENTERED";
        }

        /// <summary>
        /// Validates all nine geometry and position fields, stores them, then converts, refreshes
        /// the 3D shape and converts again before the error check, as in
        /// DropDownClosed_TypeBoxCombo.
        /// </summary>
        private void SaveOtherData()
        {
            MainWindow mw = (System.Windows.Application.Current.MainWindow as MainWindow);
            mw.LogAutoCaller(currentItem.Data[2]);

            // Grid X/Y max definition
            double gridXsize = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            // Grid size limits from UserSetItem.Data[501] and [502] bound the plot location.
            double gridYsize = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            viewModel.Elevation = ValidateNumericOrEmpty(viewModel.Elevation, 1001, "Elevation");
            viewModel.Rotation = ValidateNumericPositiveOrEmpty(viewModel.Rotation, 996, "Rotation");
            // Example: with a grid X size of 100, a PlotX of "120" lies outside 0..100 and the
            // helper shows a warning; the box then shows whatever string the helper returns.
            viewModel.PlotX = ValidateNumericBetween(viewModel.PlotX, 997, "Location", 0, gridXsize);
            viewModel.PlotY = ValidateNumericBetween(viewModel.PlotY, 998, "Location", 0, gridYsize);
            viewModel.TankDepth = ValidateNumericPositiveOrEmpty(viewModel.TankDepth, 981, "Tank Depth");
            viewModel.TankWidth = ValidateNumericPositiveOrEmpty(viewModel.TankWidth, 982, "Tank Width");
            viewModel.TankHeight = ValidateNumericPositiveOrEmpty(viewModel.TankHeight, 983, "Tank Height");
            viewModel.DrumDiameter = ValidateNumericPositiveOrEmpty(viewModel.DrumDiameter, 999, "Diameter");
            viewModel.DrumLength = ValidateNumericPositiveOrEmpty(viewModel.DrumLength, 1000, "Length");
            // All fields are written only after every validation has run, so a warning for one
            // field does not stop the others from being stored.
            currentItem.Data[996] = viewModel.Rotation;
            currentItem.Data[997] = viewModel.PlotX;
            currentItem.Data[998] = viewModel.PlotY;
            currentItem.Data[981] = viewModel.TankDepth;
            currentItem.Data[982] = viewModel.TankWidth;
            currentItem.Data[983] = viewModel.TankHeight;
            currentItem.Data[999] = viewModel.DrumDiameter;
            currentItem.Data[1000] = viewModel.DrumLength;
            currentItem.Data[1001] = viewModel.Elevation;

            var calc = new LineCalculation();
            // The second tankCalculations1 after RefreshShape3D picks up flange-derived nozzle
            // heights from the refreshed shape.
            tankCalculations1(currentItem);
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
            tankCalculations1(currentItem);
            calc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[2]);

            mw.RefreshDataGrid(currentItem.Data[2], true);

            WinHelper.MarkDirty($"SaveOtherData ({currentItem.Data[2]})");
        }
        /// <summary>
        /// Copies the free-text fields without validation or recalculation and refreshes only the
        /// workbook, the 3D grid selection and the main data grid.
        /// </summary>
        private void SaveMinorData()
        {
            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(currentItem.Data[2]);

            double gridXsize = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[501]);
            double gridYsize = CalculationHelper.ToDouble(AppSettings.GlobalProjectData.UserSetItem.Data[502]);

            // These three strings are stored exactly as the view model holds them, including empty
            // text.
            currentItem.Data[201] = viewModel.Service;
            currentItem.Data[202] = viewModel.Note;
            currentItem.Data[203] = viewModel.Memo;

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.Active?.RefreshSelectedGridByItem(currentItem.Data[0]);
            ((System.Windows.Application.Current.MainWindow as MainWindow)).RefreshDataGrid(currentItem.Data[2], true);

            WinHelper.MarkDirty($"SaveMinorData ({currentItem.Data[2]})");
        }

        // Shared ReadOnly argument.
        private void TextBoxLockState()
        {
            // Locking also disables the box and switches it to the read-only style, so it cannot
            // take focus; unlocking restores the blue input style.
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

            // Only "<empty>" unlocks and only "LOCK_OPER" locks; any other value in Data[1097]
            // leaves the box as it is.
            string state = currentItem.Data[1097];
            if (state == "<empty>")
                Unlock(OperatingPressureBox);
            if (state == "LOCK_OPER")
                Lock(OperatingPressureBox);
        }

        // Shared tag-based error.
        public static void CheckTankErrors(DrawingItem item)
        {
            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(item.Data[2]);

            // Builds a comma-separated list of status tags in Data[1091]; the order sets priority,
            // since ShowTankErrorUI and ApplyTankState style from the first tag. Example: slots
            // "iA" and "iB" with Data[1098] blank give "tankN101,tankE101".
            if (item == null) return;

            // Extend the list.
            while (item.Data.Count <= 1091)
                item.Data.Add("");

            // Error tag
            item.Data[1091] = "";
            // Data[1091] is cleared first so tags from an earlier check never remain.
            var errors = new List<string>();

            // Shared validation helpers.
            string Trim(int index)
            {
                // Indexes past the end read as "", which the blank test then treats as missing.
                if (index >= item.Data.Count) return "";
                return item.Data[index]?.Trim() ?? "";
            }

            // Read nozzle direction tags.
            var nozzleChars = Enumerable.Range(3, 20)
                .Select(i => Trim(i))
                .Where(s => !IsBlankDataValue(s))
                .Select(s => s.Trim())
                .Select(s => s.Length == 0 ? '\0' : char.ToLowerInvariant(s[0]))
                .Where(c => c == 'i' || c == 'o')
                .ToList();

            // Both inlet and outlet nozzles are required.
            if (nozzleChars.Count == 0 ||
            (nozzleChars.All(c => c == 'i') || nozzleChars.All(c => c == 'o')))
            {
                // Raised when there are no direction tags at all or when all of them point the
                // same way: the tank needs at least one inlet and one outlet.
                errors.Add("tankN101");
            }

            // Copy non-empty error text from Data[1090].
            if (!IsBlankDataValue(item.Data[1090]))
                errors.Add("tank" + item.Data[1090]);

            // Report missing pressure values.
            bool blank1098 = IsBlankDataValue(Trim(1098));
            bool blank1099 = IsBlankDataValue(Trim(1099));
            // Either missing value raises the same single tag.
            var noPress = blank1098 || blank1099;
            if (noPress)
                errors.Add("tankE101");

            // Ready if no errors were found.
            if (errors.Count == 0)
                errors.Add("tankR101");

            // Save errors, e.g. "tankN107,tankC101".
            item.Data[1091] = string.Join(",", errors);

            // Pushes the state of the first tag into Data[122] and redraws the shape.
            ApplyTankState(item);
        }
        
        // Show the highest priority error tag in the UI.
        public void ShowTankErrorUI(DrawingItem item)
        {
            // Acts only for the item this window shows. Each tag is looked up in
            // AppSettings.ErrorMessages, whose entries are split on commas: part 0 is the
            // description, 1 the background, 2 the foreground and 4 the status text. Tags without
            // an entry or with fewer than three parts are skipped.
            if (currentItem != item) return;

            var errorTags = item.Data[1091].Split(',', StringSplitOptions.RemoveEmptyEntries);
            // No tags shows "Unknown Status" on a light green background with an empty
            // description.
            if (errorTags.Length == 0)
            {
                StatusTextBlock.Text = "Unknown Status";
                StatusTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                StatusTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescriptionBox.Text = "";
                ApplyTankState(item);
                return;
            }

            var fullDescriptions = new List<string>();
            string status = null;

            SolidColorBrush bg = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
            Brush fg = Brushes.Black;

            foreach (var tag in errorTags)
            {
                // Each recognised tag adds one bullet line; colours and status come from the first
                // tag only.
                if (AppSettings.ErrorMessages.TryGetValue(tag, out var raw))
                {
                    var parts = raw.Split(',');
                    if (parts.Length >= 3)
                    {
                        fullDescriptions.Add("• " + parts[0].Trim());

                        // Colours are converted from the entry's text; a text BrushConverter
                        // cannot read is ignored and the default red tint and black text stay.
                        if (tag == errorTags[0]) // Use style from the highest-priority error.
                        {
                            try
                            {
                                bg = (SolidColorBrush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                fg = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                // With fewer than five parts the status stays null and the status
                                // text is left blank.
                                status = parts.Length >= 5 ? parts[4].Trim() : status;
                            }
                            catch { }
                        }
                    }
                }
            }

            ErrorDescriptionBox.Text = string.Join("\n", fullDescriptions);
            StatusTextBlock.Text = status;
            StatusTextBlock.Background = bg;
            StatusTextBlock.Foreground = fg;

            ApplyTankState(item);
        }

        /// <summary>
        /// Same display scheme for 3D rendering errors, looked up in AppSettings.ErrorMessages3D;
        /// the tags come from Data[439] for items whose Data[0] starts with "SHP" and from
        /// Data[533] for "CON" items.
        /// </summary>
        public void ShowTankRenderingErrorUI(DrawingItem item)
        {
            string tag = item?.Data?[0] ?? "";

            string renderErrorData;

            // Items with any other prefix return without changing the 3D status controls.
            if (tag.StartsWith("SHP", StringComparison.OrdinalIgnoreCase))
                renderErrorData = item.Data.Count > 439 ? item.Data[439] ?? "" : "";
            else if (tag.StartsWith("CON", StringComparison.OrdinalIgnoreCase))
                renderErrorData = item.Data.Count > 533 ? item.Data[533] ?? "" : "";
            else
                return;

            // A blank or "<empty>" source gives no tags and the "Unknown Status" display below.
            var errorTags = string.IsNullOrWhiteSpace(renderErrorData) || renderErrorData == "<empty>"
                ? Array.Empty<string>()
                : renderErrorData.Split(',', StringSplitOptions.RemoveEmptyEntries);

            if (errorTags.Length == 0)
            {
                Status3DTextBlock.Text = "Unknown Status";
                Status3DTextBlock.Background = new SolidColorBrush(Color.FromArgb(30, 0, 255, 0));
                Status3DTextBlock.Foreground = Brushes.DarkGreen;
                ErrorDescription3DBox.Text = "";
                return;
            }

            var fullDescriptions = new List<string>();
            string status = null;

            SolidColorBrush bg = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
            Brush fg = Brushes.Black;

            foreach (var errorTag in errorTags)
            {
                if (AppSettings.ErrorMessages3D.TryGetValue(errorTag, out var raw))
                {
                    var parts = raw.Split(',');
                    if (parts.Length >= 3)
                    {
                        // W101 errors list the colliding 3D items.
                        string itemText = "• " + parts[0].Trim();

                        // For shape items, tags ending in "W101" get an extra line listing the
                        // colliding items from Data[441].
                        if (tag.StartsWith("SHP", StringComparison.OrdinalIgnoreCase) &&
                            errorTag.EndsWith("W101", StringComparison.OrdinalIgnoreCase))
                        {
                            var crashTags = GetShapeAabbCrashItemTags(item);

                            if (crashTags.Count > 0)
                            {
                                itemText += "\n  → Collision item : " + string.Join(", ", crashTags);
                            }
                        }

                        fullDescriptions.Add(itemText);

                        if (errorTag == errorTags[0]) // Use the first 3D error style and status.
                        {
                            try
                            {
                                bg = (SolidColorBrush)new BrushConverter().ConvertFromString(parts[1].Trim());
                                fg = (Brush)new BrushConverter().ConvertFromString(parts[2].Trim());
                                status = parts.Length >= 5 ? parts[4].Trim() : status;
                            }
                            catch { }
                        }
                    }
                }
            }

            ErrorDescription3DBox.Text = string.Join("\n", fullDescriptions);
            Status3DTextBlock.Text = status;
            Status3DTextBlock.Background = bg;
            Status3DTextBlock.Foreground = fg;
        }


        /// <summary>
        /// Reads the colliding item tags from Data[441], first as a JSON string array and, when
        /// that fails, as a comma-separated list. Blanks are dropped, duplicates removed ignoring
        /// case, and the rest sorted. Example: "CON101, tank101,con101" gives CON101 and tank101.
        /// </summary>
        private static List<string> GetShapeAabbCrashItemTags(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 441)
                return new List<string>();

            string raw = item.Data[441] ?? "";
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>")
                return new List<string>();

            try
            {
                // Current format: ["tank101","CON101","NOZ101"]
                var list = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);

                // JSON input gets the same filtering and sorting as the fallback; a JSON null
                // gives an empty list.
                return list?
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList()
                    ?? new List<string>();
            }
            catch
            {
                // Fallback: plain comma-separated list, e.g. tank101,CON101,NOZ101.
                return raw
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToList();
            }
        }

        // Apply the state of the first error tag to the shape.
        public static void ApplyTankState(DrawingItem item)
        {
            (System.Windows.Application.Current.MainWindow as MainWindow).LogAutoCaller(item.Data[2]);

            // Sets Data[122] from part 3 of the first tag's message entry when the entry has at
            // least four parts, then asks the main window to redraw the shape by name. With no
            // tags it returns before redrawing.
            if (item == null) return;

            var errorTags = item.Data[1091].Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (errorTags.Length == 0) return;

            // Only the first tag matters here, which is why CheckTankErrors puts the most
            // important tags first.
            if (AppSettings.ErrorMessages.TryGetValue(errorTags[0], out var raw))
            {
                var parts = raw.Split(',');
                if (parts.Length >= 4)
                {
                    item.Data[122] = parts[3].Trim(); // 122 = state.
                }
            }

            // The redraw runs even when the tag has no entry or too few parts, so the shape is
            // redrawn with its current Data[122].
            MainWindow mw = System.Windows.Application.Current.MainWindow as MainWindow;
            mw?.DrawShapeByName(item.Data[2]);
        }

        /// <summary>
        /// Three columns, of which only column 2 (Value) is editable and numeric; levelMap is keyed
        /// on column 2 for that reason.
        /// </summary>
        private void InitializeLevelGrid()
        {
            TankLevelGrid.CellEditCommitting += LevelGrid_CellEditCommitting;
            TankLevelGrid.CellEditCommitted += LevelGrid_CellEditCommitted;
            TankLevelGrid.BulkEditCompleted += LevelGrid_BulkEditCompleted;

            TankLevelGrid.SetData(LevelRows, new ShapeWinGridColumn[]
            {
                new()
                {
                    Header = "Level Name",
                    PropertyName = "Level",
                    Width = 160,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                new()
                {
                    Header = "Unit",
                    PropertyName = "Unit",
                    Width = 80,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },
                new()
                {
                    Header = "Level",
                    PropertyName = "Value",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    Background = Application.Current.TryFindResource("WinContentBackgroundBrush") as System.Windows.Media.Brush ?? Brushes.White
                },
            });
        }

        /// <summary>
        /// Rejects text that is not a number, but lets blank text and "&lt;empty&gt;" through;
        /// cancelling keeps the previous value, as the message says.
        /// </summary>
        private void LevelGrid_CellEditCommitting(object sender, ShapeWinGridCellEditEventArgs e)
        {
            // Reject non-numeric input in numeric columns.
            if (e.Column.IsNumeric && !string.IsNullOrWhiteSpace(e.NewValue) && e.NewValue != "<empty>" && !double.TryParse(e.NewValue, out _))
            {
                e.Cancel = true;
                MessageBox.Show(
                    $"The input value '{e.NewValue}' is not a number. Restoring the previous value.",
                    "Invalid Input",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Writes the committed value through levelMap. A single edit finishes at once, while a
        /// bulk edit waits for BulkEditCompleted so the recalculation runs once for the whole
        /// batch.
        /// </summary>
        private void LevelGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            if (levelMap.TryGetValue((e.RowIndex, e.ColumnIndex), out int dataIndex))
                currentItem.Data[dataIndex] = e.NewValue;

            // Bulk edits call this handler once per cell; the follow-up work happens in
            // LevelGrid_BulkEditCompleted.
            if (!e.IsBulkEdit)
                CompleteLevelGridEdit();
        }

        /// <summary>
        /// An empty batch changes nothing and triggers no recalculation.
        /// </summary>
        private void LevelGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            if (e.Cells.Count > 0)
                CompleteLevelGridEdit();
        }

        /// <summary>
        /// Converts the levels into 2003..2011 through tankCalculations1, checks errors, updates
        /// the run button and the workbook, and refreshes the 3D shape.
        /// </summary>
        private void CompleteLevelGridEdit()
        {
            var calc = new LineCalculation();
            tankCalculations1(currentItem);
            calc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);

            LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);

            WinHelper.MarkDirty($"TankLevelGrid edit ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Both condition grids share the same handlers; ConditionGrid_CellEditCommitted tells them
        /// apart by sender to pick the map.
        /// </summary>
        private void InitializeConditionGrids()
        {
            TankInletConditionGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            TankInletConditionGrid.CellEditCommitted += ConditionGrid_CellEditCommitted;
            TankInletConditionGrid.BulkEditCompleted += ConditionGrid_BulkEditCompleted;

            TankOutletConditionGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            TankOutletConditionGrid.CellEditCommitted += ConditionGrid_CellEditCommitted;
            TankOutletConditionGrid.BulkEditCompleted += ConditionGrid_BulkEditCompleted;

            TankInletConditionGrid.SetData(InletConditionRows, CreateConditionColumns());
            TankOutletConditionGrid.SetData(OutletConditionRows, CreateConditionColumns());
        }

        /// <summary>
        /// Writes the committed cell through the matching map, updates the lock state when an
        /// allocation column changed, and finishes single edits at once; edits from any other
        /// sender are ignored.
        /// </summary>
        private void ConditionGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            bool isInlet;
            Dictionary<(int Row, int Col), int> map;

            if (sender == TankInletConditionGrid)
            {
                isInlet = true;
                map = inletConditionMap;
            }
            else if (sender == TankOutletConditionGrid)
            {
                isInlet = false;
                map = outletConditionMap;
            }
            else
            {
                return;
            }

            if (map.TryGetValue((e.RowIndex, e.ColumnIndex), out int dataIndex))
                currentItem.Data[dataIndex] = e.NewValue;

            // Columns 1 and 2 are the allocation combos, whose PropertyName ("ComboValue1" or
            // "ComboValue2") is exactly what ApplyConditionHeightRO compares against.
            if (e.ColumnIndex == 1 || e.ColumnIndex == 2)
            {
                ApplyConditionHeightRO(isInlet, e.RowIndex, e.Column.PropertyName);
            }

            if (!e.IsBulkEdit)
                CompleteConditionGridEdit();
        }

        private void ConditionGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            if (e.Cells.Count > 0)
                CompleteConditionGridEdit();
        }

        /// <summary>
        /// The column order must match the map offsets in RefreshConditionRows. A new array is
        /// built on each call, so the two grids never share column objects.
        /// </summary>
        private ShapeWinGridColumn[] CreateConditionColumns()
        {
            return new ShapeWinGridColumn[]
            {
                new()
                {
                    Header = "Stream Name",
                    PropertyName = "Value",
                    Width = 160,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },

                new()
                {
                    Header = "Allocation",
                    PropertyName = "ComboValue1",
                    Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions1,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new()
                {
                    Header = "Allocation",
                    PropertyName = "ComboValue2",
                    Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions2,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new()
                {
                    Header = $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                    PropertyName = "Value2",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    ToolTip = "Nozzle centerline elevation from tank bottom."
                },

                new()
                {
                    Header = $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                    PropertyName = "Value3",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    ToolTip = "Nozzle centerline elevation from tank bottom."
                },

                new()
                {
                    Header = $"Pressure\nDrop\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1002]}]",
                    PropertyName = "Value4",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new()
                {
                    Header = $"Base Liquid \nLevel",
                    PropertyName = "ComboValue3",
                    Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = LevelOptions,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                }
            };
        }

        /// <summary>
        /// Runs the recalculation with SkipConditionRefresh set, so a tankRefreshFromData reached
        /// during this work keeps the condition rows; the finally block clears the flag even if a
        /// step throws.
        /// </summary>
        private void CompleteConditionGridEdit()
        {
            SkipConditionRefresh = true;
            try
            {
                var calc = new LineCalculation();
                tankCalculations1(currentItem);
                Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
                tankCalculations1(currentItem);
                // Both tables are relocked because the condition and nozzle grids edit the same
                // allocation and height Data indexes.
                ApplyConditionHeightRO();
                ApplyNozzleHeightRO();
                calc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);

                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
                EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

                WinHelper.MarkDirty($"TankConditionGrid edit ({currentItem.Data[2]})");
            }
            finally
            {
                // Cleared here rather than after MarkDirty, so an exception cannot leave the
                // shared static flag set.
                SkipConditionRefresh = false;
            }
        }

        /// <summary>
        /// Wiring for the nozzle grids; they share InputGrid_CellEditCommitting with the condition
        /// grids for input checks.
        /// </summary>
        private void InitializeNozzleGrids()
        {
            TankInletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            TankInletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
            TankInletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;

            TankOutletNozzleGrid.CellEditCommitting += InputGrid_CellEditCommitting;
            TankOutletNozzleGrid.CellEditCommitted += NozzleGrid_CellEditCommitted;
            TankOutletNozzleGrid.BulkEditCompleted += NozzleGrid_BulkEditCompleted;

            TankInletNozzleGrid.SetData(InletNozzleRows, CreateNozzleColumns());
            TankOutletNozzleGrid.SetData(OutletNozzleRows, CreateNozzleColumns());
        }

        /// <summary>
        /// Same commit flow as ConditionGrid_CellEditCommitted, using the nozzle maps and
        /// ApplyNozzleHeightRO.
        /// </summary>
        private void NozzleGrid_CellEditCommitted(object sender, ShapeWinGridCellEditEventArgs e)
        {
            bool isInlet;
            Dictionary<(int Row, int Col), int> map;

            if (sender == TankInletNozzleGrid)
            {
                isInlet = true;
                map = inletNozzleMap;
            }
            else if (sender == TankOutletNozzleGrid)
            {
                isInlet = false;
                map = outletNozzleMap;
            }
            else
            {
                return;
            }

            if (map.TryGetValue((e.RowIndex, e.ColumnIndex), out int dataIndex))
                currentItem.Data[dataIndex] = e.NewValue;

            // As in the condition grids, columns 1 and 2 hold the allocation combos.
            if (e.ColumnIndex == 1 || e.ColumnIndex == 2)
            {
                ApplyNozzleHeightRO(isInlet, e.RowIndex, e.Column.PropertyName);
            }

            if (!e.IsBulkEdit)
                CompleteNozzleGridEdit();
        }

        private void NozzleGrid_BulkEditCompleted(object sender, ShapeWinGridBulkEditEventArgs e)
        {
            if (e.Cells.Count > 0)
                CompleteNozzleGridEdit();
        }

        /// <summary>
        /// Same sequence as CompleteConditionGridEdit, guarded by SkipNozzleRefresh.
        /// </summary>
        private void CompleteNozzleGridEdit()
        {
            SkipNozzleRefresh = true;
            try
            {
                var calc = new LineCalculation();
                tankCalculations1(currentItem);
                Win3DRender.RefreshShape3D(AllItems, currentItem, true, true);
                tankCalculations1(currentItem);
                ApplyConditionHeightRO();
                ApplyNozzleHeightRO();
                calc.CheckAllErrorsAndRefreshOpenWindowsLocal(AllItems, currentItem);

                LineCalculation.UpdateRunButtonEnabledStatus(AllItems);
                EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);

                WinHelper.MarkDirty($"TankNozzleGrid edit ({currentItem.Data[2]})");
            }
            finally
            {
                SkipNozzleRefresh = false;
            }
        }

        /// <summary>
        /// The column order must match the offsets in RefreshNozzleRows: Value1 angle, Value2 and
        /// Value3 heights, then depth, width, radial and length.
        /// </summary>
        private ShapeWinGridColumn[] CreateNozzleColumns()
        {
            return new ShapeWinGridColumn[]
            {
                new()
                {
                    Header = "Stream Name",
                    PropertyName = "Value",
                    Width = 160,
                    IsReadOnly = true,
                    TextAlignment = TextAlignment.Left
                },

                new()
                {
                    Header = "Allocation",
                    PropertyName = "ComboValue1",
                    Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions1,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new()
                {
                    Header = "Allocation",
                    PropertyName = "ComboValue2",
                    Width = 80,
                    EditorType = ShapeWinGridType.ComboBox,
                    ItemsSource = AllocationOptions2,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new()
                {
                    Header = "Angle \n[º]",
                    PropertyName = "Value1",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new()
                {
                    Header = $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                    PropertyName = "Value2",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    ToolTip = "Nozzle centerline elevation from tank bottom."
                },

                new()
                {
                    Header = $"Nozzle\nHeight\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                    PropertyName = "Value3",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold,
                    ToolTip = "Nozzle centerline elevation from tank bottom."
                },

                new()
                {
                    Header = $"Nozzle\nDepth\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                    PropertyName = "Value4",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new()
                {
                    Header = $"Nozzle\nWidth\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                    PropertyName = "Value5",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new()
                {
                    Header = $"Nozzle\nRadial\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                    PropertyName = "Value6",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                },

                new()
                {
                    Header = $"Nozzle\nLength\n[{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]",
                    PropertyName = "Value7",
                    Width = 80,
                    IsNumeric = true,
                    TextAlignment = TextAlignment.Right,
                    FontWeight = FontWeights.Bold
                }
            };
        }

        /// <summary>
        /// Loads the grid catalog defaults before the columns are built and binds the view model's
        /// rows, passing this item's Data[0] as the only entry of the array argument.
        /// </summary>
        private void GridResultsR1Initial()
        {
            GridCatalogDefaults.EnsureLoaded();
            tankresultsR1VM.SetColumns(AllItems, "tank");
            TankResultsGridR1.SetData(tankresultsR1VM.Rows, new[] { currentItem.Data[0] });
        }

        /// <summary>
        /// Clears the rows first so a refresh does not append duplicates, then adds the name (Data
        /// 2) and the values tankCalculations3 derives from 2109, 2111 and 2112.
        /// </summary>
        private void GridResultsR1AddRows()
        {
            tankresultsR1VM.Rows.Clear();

            tankresultsR1VM.AddRow("tank", 2, AllItems);
            tankresultsR1VM.AddRow("tank", 1109, AllItems);
            tankresultsR1VM.AddRow("tank", 1111, AllItems);
            tankresultsR1VM.AddRow("tank", 1112, AllItems);
        }

        /// <summary>
        /// Two checks. A numeric column rejects text that does not parse, except blank and
        /// "&lt;empty&gt;". A combo column rejects a changed value that is not in its options list,
        /// so a stored value such as "-" that the commit leaves unchanged is still accepted.
        /// </summary>
        private void InputGrid_CellEditCommitting(object sender, ShapeWinGridCellEditEventArgs e)
        {
            // Reject non-numeric input in numeric columns.
            if (e.Column.IsNumeric &&
                !string.IsNullOrWhiteSpace(e.NewValue) &&
                e.NewValue != "<empty>" &&
                !double.TryParse(e.NewValue, out _))
            {
                e.Cancel = true;
                MessageBox.Show(
                    $"The input value '{e.NewValue}' is not a number. Restoring the previous value.",
                    "Invalid Input",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Reject invalid combo selections.
            if (e.Column.EditorType == ShapeWinGridType.ComboBox &&
                !string.Equals(e.NewValue, e.OldValue, StringComparison.Ordinal) &&
                e.NewValue != "<empty>" &&
                e.Column.ItemsSource != null &&
                !e.Column.ItemsSource.Contains(e.NewValue))
            {
                e.Cancel = true;
                MessageBox.Show(
                    $"The input value '{e.NewValue}' is not a valid selection.",
                    "Invalid Input",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        // Remove the Element3D items and labels of this shape.
        public void RemoveSigleShape3D(string tag)
        {
            // Removes every viewport item whose Tag is exactly the shape tag or the tag plus
            // "_liquid" (ordinal), then removes the overlay labels stored under the prefixes "t",
            // "l" and "n".
            string liquidTag = tag + "_liquid";
            // The matches are copied into a list first, because removing from view1.Items while
            // enumerating it would break the enumeration.
            var toRemove = view1.Items
                .Where(m =>
                {
                    string itemTag = ((m as System.Windows.FrameworkContentElement)?.Tag)?.ToString() ?? "";
                    return string.Equals(itemTag, tag, StringComparison.Ordinal)
                        || string.Equals(itemTag, liquidTag, StringComparison.Ordinal);
                })
                .ToList();

            foreach (var m in toRemove)
                view1.Items.Remove(m);

            // Labels live on OverlayCanvas, separate from the 3D items, so they have to be removed
            // separately.
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "t" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "l" + tag);
            Shape3DRenderer.RemoveLabelsByTag(OverlayCanvas, "n" + tag);
        }

        public void RerenderSigleShape3D(DrawingItem item)
        {
            // The name in Data[2] is the tag that rendered items carry; without a name nothing is
            // removed or drawn.
            if (item == null || string.IsNullOrEmpty(item.Data[2]))
                return;

            // Removing before rendering keeps repeated calls from stacking copies of the tank in
            // view1.
            var tag = item.Data[2];

            // Remove the previous 3D object for this tag.
            RemoveSigleShape3D(tag);

            // Render Tank.
            if (item.Data[1].StartsWith("tank"))
                Shape3DRenderer.RenderTank(view1, OverlayCanvas, item, AllItems, true);

            // Re-render nozzle flange and stream labels so nozzle-height
            // changes are reflected immediately in the tank 3D view.
            Shape3DRenderer.AddFlangeStreamLabels(view1, OverlayCanvas, item);
        }

        /// <summary>
        /// Runs for every selection change of the tab control but only acts while GeometryTab is
        /// selected.
        /// </summary>
        private void MainTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only for the geometry tab.
            if (!GeometryTab.IsSelected) return;
            

            // Adds the paved ground to view1 each time the geometry tab is shown.
            Shape3DRenderer.AddGroundPaved(view1, null, true);

            // Queued at Render priority so layout has run; if view1 still has no size, the fit
            // waits for GeometryTab_SizeChanged.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Wait until the viewport has a size.
                if (view1.ActualWidth < 2 || view1.ActualHeight < 2)
                {
                    // View still not stabilized
                    view1.SizeChanged += GeometryTab_SizeChanged;
                    return;
                }

                ZoomFitSingleShape3D("South");
            }),
            System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Unsubscribes itself on the first usable size, so the fit runs once per wait.
        /// </summary>
        private void GeometryTab_SizeChanged(object s, SizeChangedEventArgs args)
        {
            if (view1.ActualWidth >= 2 && view1.ActualHeight >= 2)
            {
                view1.SizeChanged -= GeometryTab_SizeChanged;
                ZoomFitSingleShape3D("South");
            }
        }

        // Shared ZoomFit.
        public void ZoomFitSingleShape3D(string view, double margin = 1.12)
        {
            // Rerenders the tank before fitting, so the fit uses the current geometry; margin 1.12
            // is the default handed to Shape3DZoomHelper.
            if (currentItem?.Data == null || view1 == null)
                return;

            // Re-render the tank before fitting.
            RerenderSigleShape3D(currentItem);

            // Shape3DZoomHelper frames this item from the given face with the requested margin.
            Shape3DZoomHelper.ZoomFitSingleShape3D(view1, currentItem, view, margin);
        }

        // ViewCube & Orthographic/Perspective view.
        private void SouthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("South");
        private void NorthView_Click(object s, RoutedEventArgs e) => ApplyFaceView("North");
        private void WestView_Click(object s, RoutedEventArgs e) => ApplyFaceView("West");
        private void EastView_Click(object s, RoutedEventArgs e) => ApplyFaceView("East");
        private void TopView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Top");
        private void BottomView_Click(object s, RoutedEventArgs e) => ApplyFaceView("Bottom");


        /// <summary>
        /// Stores the face for the view cube, refits the camera from that face and lets the
        /// projection controller update its buttons from the new camera.
        /// </summary>
        private void ApplyFaceView(string face)
        {
            _currentViewFace = face;
            ZoomFitSingleShape3D(face);
            _projectionModeController?.RefreshFromCamera();
        }

        /// <summary>
        /// Swaps the camera type while keeping position and directions. Perspective to orthographic
        /// sets width = 2·d·tan(fov/2)·aspect; the reverse sets fov = 2·atan(width/aspect/2/d).
        /// Example: d 10, fov 45°, aspect 1.5 gives width 2·10·0.4142·1.5 = 12.43, and converting
        /// back gives 45° again.
        /// </summary>
        private void SwitchProjectionKeepCamera(bool toOrthographic)
        {
            if (view1?.Camera == null) return;

            // Both sizes are floored at 1 so the aspect stays finite before the viewport has been
            // laid out.
            double aspect = Math.Max(1.0, view1.ActualWidth) / Math.Max(1.0, view1.ActualHeight);

            switch (view1.Camera)
            {
                // The when clauses mean that asking for the projection already in use replaces
                // nothing.
                case PerspectiveCamera p when toOrthographic:
                    double dist = p.LookDirection.Length;
                    double vfovRad = p.FieldOfView * Math.PI / 180.0;
                    double orthoWidth = 2.0 * dist * Math.Tan(vfovRad * 0.5) * aspect;

                    view1.Camera = new OrthographicCamera
                    {
                        Position = p.Position,
                        LookDirection = p.LookDirection,
                        UpDirection = p.UpDirection,
                        Width = Math.Max(orthoWidth, 0.1),
                        NearPlaneDistance = p.NearPlaneDistance,
                        FarPlaneDistance = p.FarPlaneDistance
                    };
                    break;

                // The distance is floored at 1e-6 and the resulting field of view is clamped to
                // 1..120 degrees.
                case OrthographicCamera o when !toOrthographic:
                    double ldist = o.LookDirection.Length;
                    double vHeight = o.Width / aspect;
                    double fovDeg = 2.0 * Math.Atan(vHeight * 0.5 / Math.Max(ldist, 1e-6)) * 180.0 / Math.PI;

                    view1.Camera = new PerspectiveCamera
                    {
                        Position = o.Position,
                        LookDirection = o.LookDirection,
                        UpDirection = o.UpDirection,
                        FieldOfView = Math.Max(1.0, Math.Min(120.0, fovDeg)),
                        NearPlaneDistance = o.NearPlaneDistance,
                        FarPlaneDistance = o.FarPlaneDistance
                    };
                    break;
            }

            // Disables field-of-view changes on the viewport, redraws with the new camera and
            // realigns the view cube to it.
            view1.IsChangeFieldOfViewEnabled = false;
            view1.InvalidateRender();
            _viewCubeController?.UpdateOrientation();
        }

    }
}
