/*
 * Defines the rows, view model and plot helpers for the pump window, as nested types and methods
 * of the pumpWindow class. InletNozzleRow and OutletNozzleRow are grid rows that hold two strings.
 * PressDropViewModel holds the header, unit, axis and mode fields as change-notifying strings,
 * plus ten CurveData rows that its collections share. InitScrollBars reads the plot's current
 * bottom and left axes and sizes the X and Y scroll bars against the absolute range fields the
 * class keeps. OnTemporarySizeChanged waits until view1 has a usable size, then zooms it once.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using OxyPlot.Axes;
using OBLELIX.Helpers;

namespace OBLELIX
{
    /// <summary>
    /// Interaction logic for pumpWindow.xaml
    /// </summary>
    public partial class pumpWindow : Window
    {
        #region === ViewModel untuk Header Plot ===

        /// <summary>
        /// Grid row with two notifying strings; a setter raises PropertyChanged only when the new
        /// string differs from the stored one, so setting the same text again fires nothing.
        /// </summary>
        public class InletNozzleRow : IGridEditableRow, INotifyPropertyChanged
        {
            private string _value2;
            public string Value2 { get => _value2; set { if (_value2 != value) { _value2 = value; OnPropertyChanged(nameof(Value2)); } } }

            private string _value;
            public string Value
            {
                // The getter drops the first character of the stored text: "A12" reads back as
                // "12", a one-character "X" stays "X", and null or "" reads as "". The setter
                // stores the raw text, so the value read back is shorter than the value written.
                get => string.IsNullOrEmpty(_value) ? "" : _value.Length > 1 ? _value.Substring(1) : _value;
                set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new(name));
        }

        /// <summary>
        /// Same shape and rules as InletNozzleRow, including the getter that drops the first
        /// character of Value.
        /// </summary>
        public class OutletNozzleRow : IGridEditableRow, INotifyPropertyChanged
        {
            private string _value2;
            public string Value2 { get => _value2; set { if (_value2 != value) { _value2 = value; OnPropertyChanged(nameof(Value2)); } } }

            private string _value;
            public string Value
            {
                get => string.IsNullOrEmpty(_value) ? "" : _value.Length > 1 ? _value.Substring(1) : _value;
                set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new(name));
        }

        /// <summary>
        /// Header, unit and plot-range fields for the pump window, all kept as strings. Most
        /// setters raise PropertyChanged even when the value is unchanged; EffMin, EffMax,
        /// UseDataAxisX, UseDataAxisY, IsHeadMode and IsCurveMode return early when the value is
        /// the same.
        /// </summary>
        public class PressDropViewModel : INotifyPropertyChanged
        {
            private string _service;
            public string Service
            {
                get => _service;
                set { _service = value; OnPropertyChanged(nameof(Service)); }
            }

            private string _note;
            public string Note
            {
                get => _note;
                set { _note = value; OnPropertyChanged(nameof(Note)); }
            }

            private string _memo;
            public string Memo
            {
                get => _memo;
                set { _memo = value; OnPropertyChanged(nameof(Memo)); }
            }

            private string _inlet;
            public string InletPressure
            {
                get => _inlet;
                set
                {
                    _inlet = value; OnPropertyChanged(nameof(InletPressure));
                }
            }

            private string _pressureunit;
            public string PressureUnit
            {
                get => _pressureunit;
                set { _pressureunit = value; OnPropertyChanged(nameof(PressureUnit)); }
            }

            private string _outlet;
            public string OutletPressure
            {
                get => _outlet;
                set { _outlet = value; OnPropertyChanged(nameof(OutletPressure)); }
            }

            private string _drop;
            public string PressureDrop
            {
                get => _drop;
                set { _drop = value; OnPropertyChanged(nameof(PressureDrop)); }
            }

            private string _pressuredropunit;
            public string PressureDropUnit
            {
                get => _pressuredropunit;
                set { _pressuredropunit = value; OnPropertyChanged(nameof(PressureDropUnit)); }
            }

            private string _lengthUnit;
            /// <summary>
            /// This property is backed by the field _lengthUnit, not by a field of its own name.
            /// </summary>
            public string HeadUnit
            {
                get => _lengthUnit;
                set { _lengthUnit = value; OnPropertyChanged(nameof(HeadUnit)); }
            }

            private string _npshAvailable;
            public string NpshAvailable
            {
                get => _npshAvailable;
                set { _npshAvailable = value; OnPropertyChanged(nameof(NpshAvailable)); }
            }

            private string _designPressure;
            public string DesignPressure
            {
                get => _designPressure;
                set { _designPressure = value; OnPropertyChanged(nameof(DesignPressure)); }
            }

            private string _operatingPressure;
            public string OperatingPressure
            {
                get => _operatingPressure;
                set { _operatingPressure = value; OnPropertyChanged(nameof(OperatingPressure)); }
            }

            private string _vaporPressure;
            public string VaporPressure
            {
                get => _vaporPressure;
                set { _vaporPressure = value; OnPropertyChanged(nameof(VaporPressure)); }
            }

            private string _npshAllowance;
            public string NpshAllowance
            {
                get => _npshAllowance;
                set { _npshAllowance = value; OnPropertyChanged(nameof(NpshAllowance)); }
            }

            private string _maxStatichead;
            public string MaxStaticHead
            {
                get => _maxStatichead;
                set { _maxStatichead = value; OnPropertyChanged(nameof(MaxStaticHead)); }
            }

            private string _xMin;
            public string XMin
            {
                get => _xMin;
                set { _xMin = value; OnPropertyChanged(nameof(XMin)); }
            }

            private string _xMax;
            public string XMax
            {
                get => _xMax;
                set { _xMax = value; OnPropertyChanged(nameof(XMax)); }
            }

            private string _yMin;
            public string YMin
            {
                get => _yMin;
                set { _yMin = value; OnPropertyChanged(nameof(YMin)); }
            }

            private string _yMax;
            public string YMax
            {
                get => _yMax;
                set { _yMax = value; OnPropertyChanged(nameof(YMax)); }
            }

            private string _effMin;
            public string EffMin
            {
                get => _effMin;
                // This guard means rebinding the same text raises no event, unlike the plain
                // setters above.
                set { if (_effMin == value) return; _effMin = value; OnPropertyChanged(nameof(EffMin)); }
            }

            private string _effMax;
            public string EffMax
            {
                get => _effMax;
                set { if (_effMax == value) return; _effMax = value; OnPropertyChanged(nameof(EffMax)); }
            }

            private string _volFlowUnit;
            public string VolFlowUnit
            {
                get => _volFlowUnit;
                set { _volFlowUnit = value; OnPropertyChanged(nameof(VolFlowUnit)); }
            }

            private string _designMargin;
            public string DesignMargin
            {
                get => _designMargin;
                set { _designMargin = value; OnPropertyChanged(nameof(DesignMargin)); }
            }

            private string _elev;
            public string Elevation
            {
                get => _elev;
                set { _elev = value; OnPropertyChanged(nameof(Elevation)); }
            }

            private string _shftlevel;
            public string ShaftLevel
            {
                get => _shftlevel;
                set { _shftlevel = value; OnPropertyChanged(nameof(ShaftLevel)); }
            }

            private string _elevationunit;
            public string ElevationUnit
            {
                get => _elevationunit;
                set { _elevationunit = value; OnPropertyChanged(nameof(ElevationUnit)); }
            }

            private string _plotx;
            public string PlotX
            {
                get => _plotx;
                set { _plotx = value; OnPropertyChanged(nameof(PlotX)); }
            }

            private string _ploty;
            public string PlotY
            {
                get => _ploty;
                set { _ploty = value; OnPropertyChanged(nameof(PlotY)); }
            }

            private string _plotunit;
            public string PlotUnit
            {
                get => _plotunit;
                set { _plotunit = value; OnPropertyChanged(nameof(PlotUnit)); }
            }

            private string _pumpdiameter;
            public string PumpDiameter
            {
                get => _pumpdiameter;
                set { _pumpdiameter = value; OnPropertyChanged(nameof(PumpDiameter)); }
            }

            private string _pumplength;
            public string PumpLength
            {
                get => _pumplength;
                set { _pumplength = value; OnPropertyChanged(nameof(PumpLength)); }
            }
            /// <summary>
            /// Starts false, and raises a change only when the flag flips.
            /// </summary>
            private bool _useDataAxisX = false;
            public bool UseDataAxisX
            {
                get => _useDataAxisX;
                set
                {
                    if (_useDataAxisX != value)
                    {
                        _useDataAxisX = value;
                        OnPropertyChanged(nameof(UseDataAxisX));
                    }
                }
            }

            private bool _useDataAxisY = false;
            public bool UseDataAxisY
            {
                get => _useDataAxisY;
                set
                {
                    if (_useDataAxisY != value)
                    {
                        _useDataAxisY = value;
                        OnPropertyChanged(nameof(UseDataAxisY));
                    }
                }
            }

            private string _rotation;
            public string Rotation
            {
                get => _rotation;
                set { _rotation = value; OnPropertyChanged(nameof(Rotation)); }
            }

            private string _rotationunit;
            public string RotationUnit
            {
                get => _rotationunit;
                set { _rotationunit = value; OnPropertyChanged(nameof(RotationUnit)); }
            }

            private string _sizeunit;
            public string SizeUnit
            {
                get => _sizeunit;
                set { _sizeunit = value; OnPropertyChanged(nameof(SizeUnit)); }
            }

            private string _efficiency;
            public string Efficiency
            {
                get => _efficiency;
                set { _efficiency = value; OnPropertyChanged(nameof(Efficiency)); }
            }

            /// <summary>
            /// These collections are filled by the constructor with the same CurveData instances as
            /// CurveRows, so they are views onto one set of rows rather than separate lists.
            /// </summary>
            public ObservableCollection<CurveData> FlowrateList { get; set; } = new ObservableCollection<CurveData>();
            public ObservableCollection<CurveData> HeadList { get; set; } = new ObservableCollection<CurveData>();
            public ObservableCollection<CurveData> EfficiencyList { get; set; } = new ObservableCollection<CurveData>();

            public PressDropViewModel()
            {
                // Creates ten rows. Each CurveData object is added to all four collections, so an
                // edit to a row through any one grid shows up in the others; adding or removing a
                // row later in only one collection breaks that sharing.
                for (int i = 0; i < 10; i++)
                {
                    var Data = new CurveData();
                    CurveRows.Add(Data);
                    FlowrateList.Add(Data);
                    HeadList.Add(Data);
                    EfficiencyList.Add(Data);
                }
            }

            /// <summary>
            /// Although it is declared after the constructor, this initializer runs before the
            /// constructor body, as all field initializers do, so CurveRows is not null when the
            /// loop adds to it.
            /// </summary>
            public ObservableCollection<CurveData> CurveRows { get; set; } = new ObservableCollection<CurveData>();
            // === PROPERTI BARU UNTUK BINDING ===
            private bool _isHeadMode;
            /// <summary>
            /// Also notifies ModeValue, because ModeValue's getter reads this flag.
            /// </summary>
            public bool IsHeadMode
            {
                get => _isHeadMode;
                set
                {
                    if (_isHeadMode == value) return;
                    _isHeadMode = value;
                    OnPropertyChanged(nameof(IsHeadMode));
                    OnPropertyChanged(nameof(ModeValue));
                }
            }

            private bool _isCurveMode;
            public bool IsCurveMode
            {
                get => _isCurveMode;
                set
                {
                    if (_isCurveMode == value) return;
                    _isCurveMode = value;
                    OnPropertyChanged(nameof(IsCurveMode));
                    OnPropertyChanged(nameof(ModeValue));
                }
            }

            // Simpan nilai masing-masing mode secara terpisah
            private string headValue;
            public string HeadValue
            {
                get => headValue;
                set { headValue = value; OnPropertyChanged(nameof(HeadValue)); }
            }

            private string curveValue;
            public string CurveValue
            {
                get => curveValue;
                set { curveValue = value; OnPropertyChanged(nameof(CurveValue)); }
            }

            // Value di textbox tergantung mode aktif
            public string ModeValue
            {
                get
                {
                    // If both flags are true, head mode wins. If neither is set, the getter
                    // returns "" and the setter drops the value it is given.
                    if (IsHeadMode) return HeadValue;
                    if (IsCurveMode) return CurveValue;
                    return string.Empty;
                }
                set
                {
                    if (IsHeadMode) HeadValue = value;
                    else if (IsCurveMode) CurveValue = value;
                    // ModeValue is notified here. When IsHeadMode or IsCurveMode flips, their
                    // setters also raise a change for ModeValue, so a binding to it follows the
                    // active mode's value.
                    OnPropertyChanged(nameof(ModeValue));
                }
            }

            // === BATAS PROPERTI BARU ===
            // === BATAS KELAS PLOT HEADER ===
            // === AKHIR VIEWMODEL ===

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Uses a target-typed new for PropertyChangedEventArgs; the null-conditional call
            /// skips the raise when there are no subscribers.
            /// </summary>
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new(name));
            #endregion
        }

        public class CurveData : IGridEditableRow, INotifyPropertyChanged
        {
            private string flowrate;
            /// <summary>
            /// These setters raise on every assignment, even when the value is unchanged.
            /// </summary>
            public string Flowrate { get => flowrate; set { flowrate = value; OnPropertyChanged(nameof(Flowrate)); } }
            private string head;
            public string Head { get => head; set { head = value; OnPropertyChanged(nameof(Head)); } }
            private string efficiency;
            public string Efficiency { get => efficiency; set { efficiency = value; OnPropertyChanged(nameof(Efficiency)); } }

            private string _value;
            /// <summary>
            /// Unlike the nozzle rows, this Value is returned exactly as stored, without dropping a
            /// character.
            /// </summary>
            public string Value
            {
                get => _value;
                set { if (_value != value) { _value = value; OnPropertyChanged(nameof(Value)); } }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new(name));
        }
        // Fungsi untuk mengatur ukuran dan posisi Scrollbar sesuai data plot

        private void InitScrollBars()
        {
            // Sizes both scroll bars from the plot's current bottom and left axes and the absolute
            // range fields. It returns early if either axis is missing or the plot model is null.
            var plotModel = PumpCurvePlot.Model;
            var xAxis = plotModel?.Axes?.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
            var yAxis = plotModel?.Axes?.FirstOrDefault(a => a.Position == AxisPosition.Left);

            if (xAxis == null || yAxis == null)
                return;

            // Without a defined absolute head range the Y bar has nothing to track, and a new plot
            // shows the whole X range, so neither bar is needed until an axis changes.
            if (double.IsNaN(yAbsMin) || double.IsNaN(yAbsMax))
            {
                // Both bars are collapsed, and no scroll bar value is changed.
                XScrollBar.Visibility = YScrollBar.Visibility = Visibility.Collapsed;
                return;
            }

            // The visible span is never smaller than 1e-9, so a zero-width axis does not produce a
            // zero or negative viewport size.
            xViewSize = Math.Max(1e-9, xAxis.ActualMaximum - xAxis.ActualMinimum);
            yViewSize = Math.Max(1e-9, yAxis.ActualMaximum - yAxis.ActualMinimum);

            double xTotal = xAbsMax - xAbsMin;
            double yTotal = yAbsMax - yAbsMin;

            // This keeps the visible span just under the full span. For example, with xAbsMin 0,
            // xAbsMax 50 and the axis showing 0 to 60, the view of 60 is cut to 50 minus 1e-9.
            if (!double.IsNaN(xTotal) && xTotal > 1e-9)
                xViewSize = Math.Min(xViewSize, Math.Max(1e-9, xTotal - 1e-9));
            if (!double.IsNaN(yTotal) && yTotal > 1e-9)
                yViewSize = Math.Min(yViewSize, Math.Max(1e-9, yTotal - 1e-9));


            // 🔹 Supaya tidak memicu event DataLimit
            _updatingFromAxis = true;

            XScrollBar.Minimum = xAbsMin;
            // The maximum is the last start position at which the thumb still ends at xAbsMax. For
            // example, with an absolute range of 0 to 50 and a view of 20, the maximum is 30; the
            // Math.Max stops it falling below the minimum.
            XScrollBar.Maximum = Math.Max(xAbsMin, xAbsMax - xViewSize);
            XScrollBar.ViewportSize = xViewSize;
            // The value is the axis start, clamped into the bar's range. For example, an axis
            // showing 10 to 30 gives a value of 10.
            XScrollBar.Value = Math.Max(XScrollBar.Minimum, Math.Min(xAxis.ActualMinimum, XScrollBar.Maximum));

            YScrollBar.Minimum = yAbsMin;
            YScrollBar.Maximum = Math.Max(yAbsMin, yAbsMax - yViewSize);
            YScrollBar.ViewportSize = yViewSize;

            // 🔹 Balikkan posisinya agar Y muncul dari atas
            double yShift = yAxis.ActualMinimum - yAbsMin;
            // A vertical bar puts its minimum at the top, so the position is mirrored. For
            // example, with an absolute range of 0 to 100 and the axis showing 20 to 60: the view
            // is 40, the maximum is 60, the shift is 20, and the value is 100 - 20 - 40 = 40. An
            // axis that starts at 0 gives a value of 60, which puts the thumb at the bottom.
            double yRange = yAbsMax - yAbsMin;
            YScrollBar.Value = yAbsMin + (yRange - yShift - yViewSize);

            // The flag is cleared before the visibility changes; only the Minimum, Maximum,
            // ViewportSize and Value assignments happen while it is set.
            _updatingFromAxis = false;

            // 🔸 Visibilitas scrollbar
            XScrollBar.Visibility = (xViewSize < (xAbsMax - xAbsMin - 1e-9)) ?
                Visibility.Visible : Visibility.Collapsed;
            // As with X above, a bar is shown only when its view is smaller than the full span by
            // more than 1e-9; a view clamped to exactly the span minus 1e-9 fails the test and
            // stays collapsed.
            YScrollBar.Visibility = (yViewSize < (yAbsMax - yAbsMin - 1e-9)) ?
                Visibility.Visible : Visibility.Collapsed;
        }

        #region SizeChanged SafeGuard 
        /// <summary>
        /// Handles view1's SizeChanged event. Sizes under 2 pixels in either direction are ignored,
        /// so the zoom waits until the view has a real size.
        /// </summary>
        private void OnTemporarySizeChanged(object sender, SizeChangedEventArgs args)
        {
            if (view1.ActualWidth >= 2 && view1.ActualHeight >= 2)
            {
                // The handler removes itself before zooming, so ZoomFitSingleShape3D("South", 1.3)
                // runs only once, on the first size change that is large enough.
                view1.SizeChanged -= OnTemporarySizeChanged;
                ZoomFitSingleShape3D("South", 1.3);
            }
        }
        #endregion
    }
}
