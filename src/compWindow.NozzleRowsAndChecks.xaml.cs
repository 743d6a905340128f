/*
 * Part of the compWindow window that holds grid row models for inlet and outlet nozzles, shared
 * checks for empty or numeric input, and handlers for the curve plot and the 3D view. Row setters
 * raise PropertyChanged only when a value really changes, so bound cells refresh. The validation
 * wrappers pass each value, index and label to ValidationHelper, together with a SafeGet-based
 * lookup and a message-box callback. UpdateScrollBarsFromAxes copies the plot's visible axis
 * window and full data bounds onto the X and Y scroll bars. View1_SizeChanged fits the 3D view
 * once, as soon as the view first has a usable size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf.SharpDX;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using OBLELIX.Helpers;
using static OBLELIX.Helpers.TextBoxHelper;
using SharpDX;
using Color = System.Windows.Media.Color;
using PLine = OxyPlot.Series.LineSeries;
using POut = OxyPlot.Series.ScatterSeries;
using Vector3 = SharpDX.Vector3;

namespace OBLELIX
{
    public partial class compWindow : Window
    {
        /// <summary>
        /// Static, so one flag is shared by every compWindow instance.
        /// </summary>
        public static bool
            SkipNozzleRefresh = false;
       /// <summary>
       /// Static readonly fixes only the reference; the six entries can still be changed at run
       /// time.
       /// </summary>
       public static readonly List<string> AllocationOptions1 =
            new List<string> { "Top", "Bottom", "Front", "Back", "Right", "Left" };
        /// <summary>
        /// Each Value setter compares with the stored string first, so PropertyChanged fires only
        /// on a real change; ComboValue1 is a plain auto-property and raises no notification.
        /// </summary>
        public class InletNozzleRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string ComboValue1 { get; set; }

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

            private string _value;
            public string Value
            {
                // Reads drop the first character when the stored text is longer than one: "A12"
                // reads as "12" and "5" reads as "5". Null or empty reads as "". The setter
                // compares and stores the raw, untrimmed string.
                get => !string.IsNullOrEmpty(_value) ? (_value.Length > 1 ? _value.Substring(1) : _value) : "";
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
            /// With no subscribers the event is null and the call does nothing.
            /// </summary>
            protected void OnPropertyChanged(string name) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        public partial class OutletNozzleRow : IGridEditableRow, INotifyPropertyChanged
        {
            public string ComboValue1 { get; set; }

            private string _value2;

            /// <summary>
            /// Same change-only notification pattern as the inlet row.
            /// </summary>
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
        }

        private static readonly Dictionary<int, int> pressdropMap = new Dictionary<int, int> { { 0, 1101 }, { 1, 1102 }, { 2, 1103 } };

        /// <summary>
        /// IsEmptyValue, IsBlankValue and IsMissingValue give the same result: true for null,
        /// whitespace or the literal "&lt;empty&gt;".
        /// </summary>
        internal static bool IsEmptyValue(string value) => string.IsNullOrWhiteSpace(value) ||value == "<empty>";
        /// <summary>
        /// Also true for any text that double.TryParse accepts under the current culture, so "3.5"
        /// and "-1e3" pass.
        /// </summary>
        internal static bool IsEmptyOrNumeric(string value) => string.IsNullOrWhiteSpace(value) ||value == "<empty>" || double.TryParse(value, out _);
        internal static bool IsBlankValue(string value) => string.IsNullOrWhiteSpace(value) ||value == "<empty>";
        internal static void ShowInputError(string m) => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        /// <summary>
        /// ValidateRange and ValidateRangeOrEmpty call the same helper and differ only in the
        /// callback, and both callbacks show an identical warning box.
        /// </summary>
        string ValidateRange(string v, int idx, string label, double min, double max) =>
            ValidationHelper.NumericBetweenInclusiveOrEmpty(v, idx, label, id => SafeGet(id, "-"), min, max, ShowInputError);
        internal static void ShowInputWarning(string m) => MessageBox.Show(m, "Input Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        string ValidatePositive(string value, int idx, string label) =>
            ValidationHelper.NumericPositiveOrEmpty(value, idx, label, id => SafeGet(id, "-"), ShowInputWarning);
        /// <summary>
        /// Uses NumericBetween instead of the inclusive-or-empty variant that the range wrappers
        /// use.
        /// </summary>
        string ValidateBetween(string v, int idx, string label, double min, double max) =>
            ValidationHelper.NumericBetween(v, idx, label, id => SafeGet(id, "-"), min, max, ShowInputWarning);
        string ValidateRangeOrEmpty(string v, int idx, string label, double min, double max) =>
            ValidationHelper.NumericBetweenInclusiveOrEmpty(v, idx, label, id => SafeGet(id, "-"), min, max, ShowInputWarning);

        
        internal static bool IsMissingValue(string value) => string.IsNullOrWhiteSpace(value) || value == "<empty>";
        
        #region AxisPlot
        void UpdateScrollBarsFromAxes()
        {
            var xAxis = CompCurvePlot.Model?.Axes?.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
            var yAxis = CompCurvePlot.Model?.Axes?.FirstOrDefault(a => a.Position == AxisPosition.Left);
            // Leaves the scroll bars untouched when the plot has no model or lacks a bottom or
            // left axis.
            if (xAxis == null || yAxis == null) return;

            // The span is floored at 1e-9 so the viewport size is never zero or negative.
            xViewSize = Math.Max(1e-9, xAxis.ActualMaximum - xAxis.ActualMinimum);
            yViewSize = Math.Max(1e-9, yAxis.ActualMaximum - yAxis.ActualMinimum);

            // Clamp view size so it never exceeds the full data range (prevents negative thumb)
            var xRange = xAbsMax - xAbsMin;
            var yRange = yAbsMax - yAbsMin;
            // Example: data 0..100 with the axis showing -5..110 gives a view of 115, which is
            // clamped to 100 - 1e-9, so Maximum becomes max(0, 1e-9).
            if (!double.IsNaN(xRange) && xRange > 1e-9)
                xViewSize = Math.Min(xViewSize, Math.Max(1e-9, xRange - 1e-9));
            if (!double.IsNaN(yRange) && yRange > 1e-9)
                yViewSize = Math.Min(yViewSize, Math.Max(1e-9, yRange - 1e-9));

            // Stays true across every scroll-bar assignment below and is cleared after the last
            // one.
            _updatingFromAxis = true;
            XScrollBar.Minimum = xAbsMin;
            XScrollBar.Maximum = Math.Max(xAbsMin, xAbsMax - xViewSize);
            XScrollBar.ViewportSize = xViewSize;
            // The axis minimum is clamped into [Minimum, Maximum]. Example: data 0..100, view 20,
            // axis minimum 90 gives Maximum 80 and Value 80.
            XScrollBar.Value = Math.Max(XScrollBar.Minimum, Math.Min(xAxis.ActualMinimum, XScrollBar.Maximum));

            // Y: Maximum is yAbsMax - viewSize. Thumb top = yAbsMax - viewSize - offsetFromBottom.
            // A blank head bound leaves the range NaN, which the scroll bar rejects.
            if (!double.IsNaN(yRange))
            {
                YScrollBar.Minimum = yAbsMin;
                YScrollBar.Maximum = Math.Max(yAbsMin, yAbsMax - yViewSize);
                YScrollBar.ViewportSize = yViewSize;
                var viewOffset = yAxis.ActualMinimum - yAbsMin;
                // Y is inverted. Example: data 0..100, view 20, axis minimum 30 gives an offset of
                // 30 and a Value of 0 + (100 - 30 - 20) = 50.
                YScrollBar.Value = yAbsMin + (yRange - viewOffset - yViewSize);
            }
            _updatingFromAxis = false;

            // A bar shows only when the view is narrower than the full range by more than 1e-9. A
            // NaN range makes the comparison false, so that bar collapses.
            XScrollBar.Visibility = xViewSize < xAbsMax - xAbsMin - 1e-9 ? Visibility.Visible : Visibility.Collapsed;
            YScrollBar.Visibility = yViewSize < yAbsMax - yAbsMin - 1e-9 ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion
        
        #region CurveScrolling!!!
        void View1_SizeChanged(object s, SizeChangedEventArgs args)
        {
            // Waits for at least 2 by 2 pixels, then unsubscribes, so the fit runs only once.
            if (view1.ActualWidth >= 2 && view1.ActualHeight >= 2)
            {
                view1.SizeChanged -= View1_SizeChanged;
                ZoomFitSingleShape3D("South", 1.12);
            }
        }
        #endregion Curve Scrolling
    }

}
