/*
 * Defines bindable row and view-model types nested in compWindow: a nozzle row with several text
 * values, a large view model of string-typed pressure, head, axis, size and rotation settings, and
 * a curve-point row. Each type raises PropertyChanged through its own OnPropertyChanged helper, so
 * WPF bindings refresh when a setter runs. PressDropViewModel's constructor creates ten CurveData
 * objects and puts each same instance into four collections, so a point edited through one list
 * shows through all of them. Some setters notify only when the value actually changes, while most
 * PressDropViewModel setters notify on every assignment.
 */
using OxyPlot;
using OxyPlot.Series;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System.CodeDom;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using Geometry3D = HelixToolkit.Wpf.SharpDX.Geometry3D;
using MeshGeometry3D = HelixToolkit.Wpf.SharpDX.MeshGeometry3D;
using GeometryModel3D = HelixToolkit.Wpf.SharpDX.GeometryModel3D;
using HelixToolkit.Wpf.SharpDX;
using SharpDX;
using System.ComponentModel;
namespace OBLELIX
{
    public partial class compWindow
    {
        public partial class OutletNozzleRow : IGridEditableRow, INotifyPropertyChanged
        {
            private string _value3;
            private string _value4;
            private string _value5;
            /// <summary>
            /// Holds the text exactly as assigned; the Value getter derives the displayed form from
            /// it on each read.
            /// </summary>
            private string _value;
            public string Value3
            {
                get { return _value3; }
                set
                {
                    if (_value3 != value)
                    {
                        _value3 = value;
                        OnPropertyChanged(nameof(Value3));
                    }
                }
            }

            public string Value4
            {
                get { return _value4; }
                set
                {
                    if (_value4 != value)
                    {
                        _value4 = value;
                        OnPropertyChanged(nameof(Value4));
                    }
                }
            }

            public string Value5
            {
                get { return _value5; }
                set
                {
                    if (_value5 != value)
                    {
                        _value5 = value;
                        OnPropertyChanged(nameof(Value5));
                    }
                }
            }

            public string Value
            {
                // Returns the stored text without its first character when it is longer than one
                // character. For example, "A12" gives "12" and "A" gives "A". Null or empty text
                // gives "", so bindings never receive null from this property.
                get
                {
                    if (!string.IsNullOrEmpty(_value))
                    {
                        if (_value.Length <= 1)
                            return _value;
                        return _value.Substring(1);
                    }
                    return "";
                }

                set
                {
                    // The comparison is against the raw stored text, not the trimmed form the
                    // getter shows. Setting "12" while "A12" is stored counts as a change and
                    // stores "12", after which the getter returns "2".
                    if (_value != value)
                    {
                        _value = value;
                        OnPropertyChanged(nameof(Value));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// The null-conditional call means raising with no subscribers does nothing and throws
            /// nothing; callers pass nameof so the name matches the property that bindings watch.
            /// </summary>
            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }


        /// <summary>
        /// View model that keeps every numeric setting, its unit, and its axis bound as a string or
        /// bool, so no parsing or range check happens here; any conversion must be done by whatever
        /// reads these properties.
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
            private string _lengthUnit;
            private string _npshAvailable;
            private string _designPressure;
            private string _operatingPressure;
            private string _vaporPressure;
            private string _npshAllowance;
            private string _maxStatichead;
            private string _xMin;
            private string _xMax;
            private string _yMin;
            private string _yMax;
            private string _effMin;
            private string _effMax;
            private string _volFlowUnit;
            private string _designMargin;
            private string _elev;
            private string _elevationunit;
            private string _plotx;
            private string _ploty;
            private string _plotunit;
            private string _compdepth;
            private string _compwidth;
            private string _compheight;
            private bool _useDataAxisX;
            private bool _useDataAxisY;
            private string _rotation;
            private string _rotationunit;
            private string _sizeunit;
            private string _efficiency;

            /// <summary>
            /// These plain setters raise PropertyChanged on every assignment, even when the new
            /// value equals the old one, so assigning the same value again still makes bound
            /// controls refresh.
            /// </summary>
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


            /// <summary>
            /// HeadUnit is backed by the field named _lengthUnit; renaming either one must keep
            /// them paired.
            /// </summary>
            public string HeadUnit
            {
                get => _lengthUnit;
                set { _lengthUnit = value; OnPropertyChanged(nameof(HeadUnit)); }
            }
            public string NpshAvailable
            {
                get => _npshAvailable;
                set { _npshAvailable = value; OnPropertyChanged(nameof(NpshAvailable)); }
            }
            public string DesignPressure
            {
                get => _designPressure;
                set { _designPressure = value; OnPropertyChanged(nameof(DesignPressure)); }
            }
            public string OperatingPressure
            {
                get => _operatingPressure;
                set { _operatingPressure = value; OnPropertyChanged(nameof(OperatingPressure)); }
            }
            public string VaporPressure
            {
                get => _vaporPressure;
                set { _vaporPressure = value; OnPropertyChanged(nameof(VaporPressure)); }
            }
            public string NpshAllowance
            {
                get => _npshAllowance;
                set { _npshAllowance = value; OnPropertyChanged(nameof(NpshAllowance)); }
            }
            public string MaxStaticHead
            {
                get => _maxStatichead;
                set { _maxStatichead = value; OnPropertyChanged(nameof(MaxStaticHead)); }
            }
            public string XMin
            {
                get => _xMin;
                set { _xMin = value; OnPropertyChanged(nameof(XMin)); }
            }
            public string XMax
            {
                get => _xMax;
                set { _xMax = value; OnPropertyChanged(nameof(XMax)); }
            }
            public string YMin
            {
                get => _yMin;
                set { _yMin = value; OnPropertyChanged(nameof(YMin)); }
            }
            public string YMax
            {
                get => _yMax;
                set { _yMax = value; OnPropertyChanged(nameof(YMax)); }
            }

            /// <summary>
            /// EffMin and EffMax, unlike the plain setters above, return early on an equal value,
            /// so re-assigning an unchanged bound text raises no event.
            /// </summary>
            public string EffMin
            {
                get => _effMin;
                set
                {
                    if (_effMin == value) return;
                    _effMin = value;
                    OnPropertyChanged(nameof(EffMin));
                }
            }

            public string EffMax
            {
                get => _effMax;
                set
                {
                    if (_effMax == value) return;
                    _effMax = value;
                    OnPropertyChanged(nameof(EffMax));
                }
            }
            public string VolFlowUnit
            {
                get => _volFlowUnit;
                set { _volFlowUnit = value; OnPropertyChanged(nameof(VolFlowUnit)); }
            }
            public string DesignMargin
            {
                get => _designMargin;
                set { _designMargin = value; OnPropertyChanged(nameof(DesignMargin)); }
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

            public string CompDepth
            {
                get => _compdepth;
                set { _compdepth = value; OnPropertyChanged(nameof(CompDepth)); }
            }
            public string CompWidth
            {
                get => _compwidth;
                set { _compwidth = value; OnPropertyChanged(nameof(CompWidth)); }
            }
            public string CompHeight
            {
                get => _compheight;
                set { _compheight = value; OnPropertyChanged(nameof(CompHeight)); }
            }
            /// <summary>
            /// Equality guard: toggling to the current value raises nothing, so a listener reacting
            /// to this flag runs only on a real switch.
            /// </summary>
            public bool UseDataAxisX
            {
                get => _useDataAxisX;
                set { if (_useDataAxisX != value) { _useDataAxisX = value; OnPropertyChanged(nameof(UseDataAxisX)); } }
            }

            public bool UseDataAxisY
            {
                get => _useDataAxisY;
                set { if (_useDataAxisY != value) { _useDataAxisY = value; OnPropertyChanged(nameof(UseDataAxisY)); } }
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
            public string Efficiency
            {
                get => _efficiency;
                set { _efficiency = value; OnPropertyChanged(nameof(Efficiency)); }
            }
            /// <summary>
            /// The four lists are created inline, so they are never null after construction. They
            /// are auto-properties with public setters, and replacing a list with a new instance
            /// raises no PropertyChanged, so a bound view keeps showing the old instance.
            /// </summary>
            public ObservableCollection<CurveData> FlowrateList { get; set; } = new ObservableCollection<CurveData>();
            public ObservableCollection<CurveData> HeadList { get; set; } = new ObservableCollection<CurveData>();
            public ObservableCollection<CurveData> EfficiencyList { get; set; } = new ObservableCollection<CurveData>();
            public ObservableCollection<CurveData> CurveRows { get; set; } = new ObservableCollection<CurveData>();

            /// <summary>
            /// Fills each list with ten rows. The same CurveData object is added to all four lists,
            /// so CurveRows[3], FlowrateList[3], HeadList[3] and EfficiencyList[3] are one object.
            /// Setting HeadList[3].Head to "40" makes CurveRows[3].Head read "40" as well. Adding
            /// or removing a row in one collection leaves the other three unchanged, so index
            /// alignment holds only while every list is changed the same way.
            /// </summary>
            public PressDropViewModel()
            {
                for (int i = 0; i < 10; i++)
                {
                    var row = new CurveData();

                    CurveRows.Add(row);
                    FlowrateList.Add(row);
                    HeadList.Add(row);
                    EfficiencyList.Add(row);
                }
            }


            private bool _isHeadMode;
            /// <summary>
            /// Raises PropertyChanged only when the flag actually flips, like IsCurveMode below.
            /// </summary>
            public bool IsHeadMode
            {
                get => _isHeadMode;
                set
                {
                    if (_isHeadMode == value) return;
                    _isHeadMode = value;
                    OnPropertyChanged(nameof(IsHeadMode));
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
                }
            }

            /// <summary>
            /// Text backing HeadValue. Unlike the mode flags, its setter notifies on every
            /// assignment.
            /// </summary>
            private string headValue;

            public string HeadValue
            {
                get => headValue;
                set { headValue = value; OnPropertyChanged(nameof(HeadValue)); }
            }


            /// <summary>
            /// Every property in this view model reports through this one event, with the property
            /// name from nameof as the argument.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// One curve point whose fields stay text, so a grid cell can hold partial or empty input
        /// without a parse error. The constructor above shares each instance across four
        /// collections, so a change here reaches every list that holds it.
        /// </summary>
        public class CurveData : IGridEditableRow, INotifyPropertyChanged
        {
            private string flowrate;
            private string head;
            private string efficiency;

            public string Flowrate
            {
                get => flowrate;
                // Flowrate, Head and Efficiency store and notify on every assignment, without an
                // equality check, so a repeated identical value still refreshes the grid cell.
                set
                {
                    flowrate = value;
                    OnPropertyChanged(nameof(Flowrate));
                }
            }

            public string Head
            {
                get => head;
                set
                {
                    head = value;
                    OnPropertyChanged(nameof(Head));
                }
            }

            public string Efficiency
            {
                get => efficiency;
                set
                {
                    efficiency = value;
                    OnPropertyChanged(nameof(Efficiency));
                }
            }

            private string _value;
            public string Value
            {
                get => _value;
                // Value, unlike the three point fields, notifies only when the text differs from
                // the stored one, and it returns the stored text unchanged, with no trimming as in
                // OutletNozzleRow.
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
            /// <summary>
            /// Same null-safe raise as the other two types: nothing happens when no handler is
            /// attached.
            /// </summary>
            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
