/*
 * Builds and drives the compressor performance chart for the item being edited.
 * UpdateCompCurvePlot reads up to ten flow, head and efficiency rows and two sets of cubic
 * coefficients from currentItem.Data, picks axis ranges from the data or from the view model, and
 * replaces the plot model with scatter points, sampled polynomial lines and, when a matching
 * connector exists, an operating-point marker. The chosen capacity and head ranges are kept in the
 * xAbs/yAbs fields, which the axis-changed handlers read to size and place the scrollbars. The
 * other methods copy curve rows into the view model, fit and solve a least-squares polynomial, and
 * switch the item between head and curve entry.
 */
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AxisPos = OxyPlot.Axes.AxisPosition;
using LA = OxyPlot.Annotations.LineAnnotation;
using LinearAxis = OxyPlot.Axes.LinearAxis;
using LS = OxyPlot.Series.LineSeries;
using MkType = OxyPlot.MarkerType;
using PA = OxyPlot.Annotations.PointAnnotation;
using PlotM = OxyPlot.PlotModel;
using ScS = OxyPlot.Series.ScatterSeries;
using SPt = OxyPlot.Series.ScatterPoint;


namespace OBLELIX
{
    public partial class compWindow : Window
    {
        #region ---------------------------- Data Curve ----------------------------
        /// <summary>
        /// Rebuilds the whole plot model from scratch on each call rather than editing the existing
        /// one, then hands it to CompCurvePlot and queues a scrollbar sync.
        /// </summary>
        private void UpdateCompCurvePlot()
        {
            // Holds the flow values of the rows whose flow cell parses; the head and efficiency
            // lists stay index-aligned with it.
            var xList = new List<double>();
            var yList = new List<double>();     // [1230-1239] Efficiency
            var hList = new List<double>();     // [1220-1229] Head

            // A row is kept only when its flow at 1210+i parses. Head or efficiency that fail to
            // parse become NaN, so the three lists keep the same length and the scatter loop can
            // index them together.
            for (int i = 0; i < 10; i++)
            {
                if (double.TryParse(currentItem.Data[1210 + i], out double Q))
                {
                    xList.Add(Q);

                    // Ambil Head dan Efficiency (bisa NaN)
                    double h = double.TryParse(currentItem.Data[1220 + i], out double h_val) ? h_val : double.NaN;
                    double u = double.TryParse(currentItem.Data[1230 + i], out double u_val) ? u_val : double.NaN;

                    hList.Add(h);
                    yList.Add(u);
                }
            }

            // Only parseable head values take part in the data-driven head axis range.
            var hListValid = hList.Where(h => !double.IsNaN(h)).ToList();

            var NewPlotModel = new PlotM
            {
                Title = "Compressor Performance Curve",
                TitleFont = "Segoe UI Semibold",
                TitleFontSize = 18
            };

            // Unit labels come from the project-wide user settings item and are only used in axis
            // titles and operating-point text.
            var capacityUnit = OBLELIX.Models.AppSettings.GlobalProjectData.UserSetItem.Data[1011];
            var headUnit = OBLELIX.Models.AppSettings.GlobalProjectData.UserSetItem.Data[1016];

            // Finds the first connector whose Data[382] names this item (Data[2]); the Count check
            // keeps shorter rows from throwing. The match only decides whether the operating point
            // is drawn.
            var connData = AllItems.FirstOrDefault(conn =>
                                            conn.Data[0].StartsWith("CON") &&
                                            (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn"))
                                            && (conn.Data.Count > 382 && conn.Data[382] == currentItem.Data[2]));


            // Stay NaN when the item has no usable flow or head, and NaN compares false everywhere
            // below, so the axis and curve ranges then ignore the operating point.
            double opX = double.NaN, opY = double.NaN;

            // The fallback string is passed when the row is too short for index 2144. The flow is
            // scaled by the GVflow factor so it lines up with the capacity axis.
            double flowRate = CalculationHelper.ToDouble(currentItem.Data.Count > 2144 ? currentItem.Data[2144] : "-");
            if (!double.IsNaN(flowRate))
            {
                opX = flowRate * UnitSettingWindow.GetA("GVflow");
            }

            // Head at 1108 is used unscaled as the operating-point y value.
            double headAct = CalculationHelper.ToDouble(currentItem.Data.Count > 1108 ? currentItem.Data[1108] : "<empty>");
            if (!double.IsNaN(headAct))
            {
                opY = headAct;
            }

            double xMin, xMax;
            // Data-driven range: span of the flow points and the operating point, widened by 5%
            // each side. Example: flows 10..50 and opX 60 give 10..60, dx 2.5, axis 7.5..62.5. A
            // single distinct flow gets a width of 1 before padding.
            if (viewModel.UseDataAxisX && xList.Count > 0)
            {
                xMin = xList.Min();
                xMax = xList.Max();
                if (opX < xMin) xMin = opX;
                if (opX > xMax) xMax = opX;
                if (xMax <= xMin) xMax = xMin + 1;
                double dx = (xMax - xMin) * 0.05;
                xMin -= dx;
                xMax += dx;
            }
            else
            {
                // Manual range defaults to 0..100. A failed TryParse writes 0 into the out
                // variable, so unparseable text becomes 0 rather than the default, and an inverted
                // or equal pair is widened to 10.
                xMin = 0;
                xMax = 100;
                if (!string.IsNullOrWhiteSpace(viewModel.XMin)) double.TryParse(viewModel.XMin, out xMin);
                if (!string.IsNullOrWhiteSpace(viewModel.XMax)) double.TryParse(viewModel.XMax, out xMax);
                if (xMax <= xMin) xMax = xMin + 10;
            }

            double yMin, yMax;
            // Head follows the same rule as capacity but uses only the valid head values.
            if (viewModel.UseDataAxisY && hListValid.Count > 0)
            {
                yMin = hListValid.Min();
                yMax = hListValid.Max();
                if (opY < yMin) yMin = opY;
                if (opY > yMax) yMax = opY;
                if (yMax <= yMin) yMax = yMin + 1;
                double dy = (yMax - yMin) * 0.05;
                yMin -= dy;
                yMax += dy;
            }
            else
            {
                // NaN is left when a manual bound is blank, which OxyPlot treats as automatic
                // scaling for that end.
                yMin = double.NaN;
                yMax = double.NaN;
                if (!string.IsNullOrWhiteSpace(viewModel.YMin)) double.TryParse(viewModel.YMin, out yMin);
                if (!string.IsNullOrWhiteSpace(viewModel.YMax)) double.TryParse(viewModel.YMax, out yMax);
                if (!double.IsNaN(yMin) && !double.IsNaN(yMax) && yMax <= yMin) yMax = yMin + 10;
            }

            // The efficiency axis is always manual, defaulting to 0..100 percent.
            double y2Min = 0.0;
            double y2Max = 100.0;
            if (!string.IsNullOrWhiteSpace(viewModel.EffMin)) double.TryParse(viewModel.EffMin, out y2Min);
            if (!string.IsNullOrWhiteSpace(viewModel.EffMax)) double.TryParse(viewModel.EffMax, out y2Max);
            if (!double.IsNaN(y2Min) && !double.IsNaN(y2Max) && y2Max <= y2Min) y2Max = y2Min + 10;

            // ==============================================
            // CALCULATE POLYNOMIAL CURVE RANGE
            // ==============================================

            // Span of the measured flow points and the operating point
            double polyXMin = double.PositiveInfinity;
            // Starts at opposite infinities so the first value seen sets both ends; NaN values are
            // skipped.
            double polyXMax = double.NegativeInfinity;

            if (xList != null)
            {
                foreach (double qVal in xList)
                {
                    if (double.IsNaN(qVal)) continue;
                    if (qVal < polyXMin) polyXMin = qVal;
                    if (qVal > polyXMax) polyXMax = qVal;
                }
            }
            if (!double.IsNaN(opX))
            {
                if (opX < polyXMin) polyXMin = opX;
                if (opX > polyXMax) polyXMax = opX;
            }
            // No flow points and no operating point leave the infinities in place, so the curve
            // range falls back to the full axis range.
            if (double.IsInfinity(polyXMin) || double.IsInfinity(polyXMax))
            {
                polyXMin = xMin;
                polyXMax = xMax;
            }

            // Pad by 5% and keep inside the axis range
            double polyPad = (polyXMax - polyXMin) * 0.05;
            // Example: span 10..60 gives polyPad 2.5 and 7.5..62.5, then the result is clamped to
            // the axis and forced to a positive width.
            polyXMin -= polyPad;
            polyXMax += polyPad;
            if (polyXMin < xMin) polyXMin = xMin;
            if (polyXMax > xMax) polyXMax = xMax;
            if (polyXMax <= polyXMin) polyXMax = polyXMin + Math.Max(1e-6, (xMax - xMin) * 0.1);

            // Stores the ranges for the axis-changed handlers, which use them as the outer limits
            // of scrolling.
            xAbsMin = xMin;
            xAbsMax = xMax;
            yAbsMin = yMin;
            yAbsMax = yMax;

            // The single & evaluates every TryParse, so all four coefficients are always assigned;
            // the flag is true only when all four parse. Cells 1193..1196 hold the efficiency
            // cubic, 1197..1200 the head cubic.
            bool hasEffData = double.TryParse(currentItem.Data[1193], out double effA) &
                               double.TryParse(currentItem.Data[1194], out double effB) &
                               double.TryParse(currentItem.Data[1195], out double effC) &
                               double.TryParse(currentItem.Data[1196], out double effD);

            bool hasHeadData = double.TryParse(currentItem.Data[1197], out double headA) &
                              double.TryParse(currentItem.Data[1198], out double headB) &
                              double.TryParse(currentItem.Data[1199], out double headC) &
                              double.TryParse(currentItem.Data[1200], out double headD);


            // Keyed so the head series and scatter points bind to this axis instead of the default
            // left axis.
            var HeadAxis = new LinearAxis
            {
                Position = AxisPos.Left,
                Title = $"Head ({headUnit})",
                Key = "HeadAxis",
                Minimum = yMin,
                Maximum = yMax,
                IsZoomEnabled = true,
                IsPanEnabled = false,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.None

            };


            var CapacityAxis = new LinearAxis
            {
                Position = AxisPos.Bottom,
                Title = $"Capacity ({capacityUnit})",
                Minimum = xMin,
                Maximum = xMax,
                IsZoomEnabled = true,
                IsPanEnabled = false,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.None
            };
            // Zoom is disabled here so zooming only changes the capacity and head axes that the
            // scrollbars track.
            var EffAxis = new LinearAxis
            {
                Position = AxisPos.Right,
                Title = "Efficiency [%]",
                Key = "EffAxis",
                Minimum = y2Min,
                Maximum = y2Max,
                MajorGridlineStyle = LineStyle.Dash,
                MinorGridlineStyle = LineStyle.None,
                IsZoomEnabled = false,
                IsPanEnabled = false
            };

            // Absolute limits stop zoom from going past the computed range; head gets none when
            // either manual bound was blank (NaN).
            bool rangeExplicitX = !double.IsNaN(xMin) && !double.IsNaN(xMax);
            bool rangeExplicitY = !double.IsNaN(yMin) && !double.IsNaN(yMax);

            if (rangeExplicitX) { CapacityAxis.AbsoluteMinimum = xAbsMin; CapacityAxis.AbsoluteMaximum = xAbsMax; }
            if (rangeExplicitY) { HeadAxis.AbsoluteMinimum = yAbsMin; HeadAxis.AbsoluteMaximum = yAbsMax; }

            // After axes created
            CapacityAxis.AxisChanged += OnXAxisChanged;
            // These handlers fire on zoom and keep the scrollbars matched to the visible range.
            HeadAxis.AxisChanged += OnYAxisChanged;

            NewPlotModel.Axes.Add(CapacityAxis);
            NewPlotModel.Axes.Add(HeadAxis);
            NewPlotModel.Axes.Add(EffAxis);

            // Scatter Point Plot
            var scatterHead = new ScS
            {
                Title = "Head (Input)",
                YAxisKey = "HeadAxis",
                MarkerType = MkType.Circle,
                MarkerFill = OxyColors.Blue,
                MarkerSize = 3
            };
            // Plotted against the efficiency axis on the right, so the values are read in percent.
            var scatterEff = new ScS
            {
                Title = "Efficiency (Input)",
                YAxisKey = "EffAxis",
                MarkerType = MkType.Circle,
                MarkerFill = OxyColors.Red,
                MarkerSize = 3
            };

            // LINE SeriesPolynomial Curve

            var polyStyleFillHead_L = new LS
            {
                Title = "Head (a·Q³ + b·Q² + c·Q + d)",
                YAxisKey = "HeadAxis",
                MarkerType = MkType.None,
                LineStyle = LineStyle.Solid,
                Color = OxyColors.DarkBlue
            };

            // Dashed and keyed to EffAxis so it is told apart from the solid head curve.
            var polyStyleFillEff_L = new LS
            {
                Title = "Efficiency (a·Q³ + b·Q² + c·Q + d)",
                YAxisKey = "EffAxis",
                MarkerType = MkType.None,
                LineStyle = OxyPlot.LineStyle.Dash,
                Color = OxyColors.DarkRed
            };

            // Points whose head or efficiency is NaN are left out of that series only; the other
            // value of the row is still plotted.
            for (int i = 0; i < xList.Count; i++)
            {
                if (!double.IsNaN(hList[i])) scatterHead.Points.Add(new SPt(xList[i], hList[i]));
                if (!double.IsNaN(yList[i])) scatterEff.Points.Add(new SPt(xList[i], yList[i]));
            }


            // ==============================================
            int shortSteps = 100;

            // Curves are drawn only when at least one coefficient set is complete and there are
            // two or more flow points.
            if ((hasHeadData || hasEffData) && xList.Count >= 2)
            {
                // Re-check the range against the data and operating point, then pad again
                if (xList != null)
                {
                    // The range already covers these points, so this pass mostly confirms it; the
                    // subtraction below then widens it by polyPad a second time before clamping to
                    // the axis.
                    foreach (double qVal in xList)
                    {
                        if (double.IsNaN(qVal)) continue;
                        if (qVal < polyXMin) polyXMin = qVal;
                        if (qVal > polyXMax) polyXMax = qVal;
                    }
                }
                if (!double.IsNaN(opX))
                {
                    if (opX < polyXMin) polyXMin = opX;
                    if (opX > polyXMax) polyXMax = opX;
                }
                if (double.IsInfinity(polyXMin) || double.IsInfinity(polyXMax))
                {
                    polyXMin = xMin;
                    polyXMax = xMax;
                }
                polyXMin -= polyPad;
                polyXMax += polyPad;

                // Clamped to the axis; a collapsed range gets 10% of the axis width, or 1e-6 at
                // least.
                double startX = polyXMin < xMin ? xMin : polyXMin;
                double endX = polyXMax > xMax ? xMax : polyXMax;
                if (endX <= startX) endX = startX + Math.Max(1e-6, (xMax - xMin) * 0.1);

                int count = shortSteps;
                if (count < 2) count = 2; // minimal 2 sample
                // 100 samples give 99 intervals. Example: startX 0 and endX 99 give stepX 1 and
                // samples at 0, 1, …, 99.
                double stepX = (endX - startX) / (count - 1);
                for (int i = 0; i < count; i++)
                {
                    double qStandard = startX + stepX * i;
                    // Snaps values within 1e-12 of zero to exactly zero.
                    if (Math.Abs(qStandard) < 1e-12) qStandard = 0.0;
                    // Divides by the GVflow factor, reversing the scaling applied to opX, so the
                    // cubic receives flow in the unit its coefficients use.
                    double qGV = qStandard / UnitSettingWindow.GetA("GVflow");

                    if (hasEffData)
                    {
                        // Efficiency is plotted as computed, with no unit factor.
                        double efficiency = effA * Math.Pow(qGV, 3) + effB * Math.Pow(qGV, 2) + effC * qGV + effD;
                        polyStyleFillEff_L.Points.Add(new DataPoint(qStandard, efficiency));
                    }

                    if (hasHeadData)
                    {
                        // Head is multiplied by the Elevation factor to bring it into the
                        // displayed head unit.
                        double head = (headA * Math.Pow(qGV, 3) + headB * Math.Pow(qGV, 2) + headC * qGV + headD) * UnitSettingWindow.GetA("Elevation");
                        polyStyleFillHead_L.Points.Add(new DataPoint(qStandard, head));
                    }
                }
            }

            // Series draw in insertion order, so the curves added after the scatter points are
            // painted over them.
            NewPlotModel.Series.Add(scatterHead);
            NewPlotModel.Series.Add(scatterEff);

            NewPlotModel.Series.Add(polyStyleFillEff_L);
            NewPlotModel.Series.Add(polyStyleFillHead_L);

            // The marker is drawn only when a matching connector exists; opX or opY may still be
            // NaN at this point.
            if (connData != null)
            {
                // Marker OP
                var opMarker = new ScS
                {
                    MarkerType = MkType.Circle,
                    MarkerFill = OxyColors.Red,
                    MarkerSize = 5,
                    TrackerFormatString = $"Operating Point\n" +
                      $"Capacity : {{2:F1}} {capacityUnit}\n" +
                      $"Head : {{4:F1}} {headUnit}"
                };
                // {2} and {4} in the tracker format are the x and y placeholders of the scatter
                // tracker.
                opMarker.Points.Add(new SPt(opX, opY));
                NewPlotModel.Series.Add(opMarker);

                // Label OP (Circle with red fill)
                var opLabel = new PA
                {
                    X = opX,
                    Y = opY,
                    Shape = MkType.Circle,
                    Size = 6,
                    Fill = OxyColors.Red,
                    Stroke= OxyColors.Red,
                    StrokeThickness= 1,
                    Text = $"Q = {opX:F1} {capacityUnit}\nH = {opY:F1} {headUnit}",

                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom,
                    TextColor = OxyColors.DarkRed,
                    Layer = OxyPlot.Annotations.AnnotationLayer.AboveSeries,
                    Tag = "OP"
                };
                // Tagged "OP" so the annotation can be found by that tag.
                NewPlotModel.Annotations.Add(opLabel);

                // Custom Horizontal Line
                var lineHorizontal = new LA
                {
                    Type = OxyPlot.Annotations.LineAnnotationType.Horizontal,
                    Y = opY,
                    MaximumX = opX,
                    Color = OxyColors.Black,
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1,
                    Layer = OxyPlot.Annotations.AnnotationLayer.AboveSeries
                };

                // Custom Vertical Line
                var lineVertical = new LA
                {
                    Type = OxyPlot.Annotations.LineAnnotationType.Vertical,
                    X = opX,
                    MaximumY = opY,  
                    Color = OxyColors.Black,
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1,
                    Layer = OxyPlot.Annotations.AnnotationLayer.AboveSeries
                };

                // The horizontal line runs to the point at opX and the vertical line up to opY,
                // giving dashed guides from each axis to the operating point.
                NewPlotModel.Annotations.Add(lineHorizontal);
                NewPlotModel.Annotations.Add(lineVertical);

            }

            // InvalidatePlot(true) makes OxyPlot recompute the data, not just repaint.
            CompCurvePlot.Model = NewPlotModel;
            CompCurvePlot.InvalidatePlot(true);

            // Perform synchronization after the plot has rendered to get ActualMinimum/ActualMaximum
            Dispatcher.BeginInvoke(new Action(UpdateScrollBarsFromAxes), System.Windows.Threading.DispatcherPriority.Background);
        }
        #endregion

        #region ---------------------------- ScrollBar Sync ----------------------------
        /// <summary>
        /// Recomputes the horizontal scrollbar from the bottom axis after zoom. The axis-driven
        /// writes are bracketed by _updatingFromAxis, and changes that come from the scrollbar are
        /// ignored to stop a feedback loop.
        /// </summary>
        private void OnXAxisChanged(object sender, OxyPlot.Axes.AxisChangedEventArgs e)
        {
            if (_updatingFromScroll) return; // ignore changes triggered by scrollbar itself

            var axis = CompCurvePlot.Model?.Axes?.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom) as OxyPlot.Axes.LinearAxis;
            if (axis == null) return;

            _updatingFromAxis = true;

            // Width of the visible capacity window, never below 1e-9.
            xViewSize = Math.Max(1e-9, axis.ActualMaximum - axis.ActualMinimum);

            // Keep scrollbar range tied to absolute bounds at the current zoom width
            XScrollBar.Minimum = xAbsMin;
            // Value stands for the left edge, so its maximum is the absolute end minus the view
            // width. Example: limits 0..100 and view 20..40 give width 20, Maximum 80 and Value
            // 20.
            XScrollBar.Maximum = Math.Max(xAbsMin, xAbsMax - xViewSize);

            // Make the thumb size equal to the visible width
            XScrollBar.ViewportSize = xViewSize;

            // Reflect current left edge into scrollbar Value (no viewport math here)
            double newVal = Math.Max(xAbsMin, Math.Min(axis.ActualMinimum, XScrollBar.Maximum));
            XScrollBar.Value = newVal;

            // Show scrollbar only if there is room to scroll
            bool canScroll = xViewSize < (xAbsMax - xAbsMin - 1e-9);
            // When the view covers the whole absolute range (width 100 of 0..100) there is nothing
            // to scroll and the bar is collapsed.
            XScrollBar.Visibility = canScroll ? Visibility.Visible : Visibility.Collapsed;

            _updatingFromAxis = false;

            // Zooming counts as a change to the project.
            WinHelper.MarkDirty($"OnXAxisChanged ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Same sync for the head axis, with the scrollbar value mirrored because the vertical bar
        /// runs top to bottom.
        /// </summary>
        private void OnYAxisChanged(object sender, OxyPlot.Axes.AxisChangedEventArgs e)
        {
            if (_updatingFromScroll) return;

            // Use left-side head axis because that's the one we sync with the scrollbar
            var axis = CompCurvePlot.Model?.Axes?.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Left) as OxyPlot.Axes.LinearAxis;
            if (axis == null) return;
            // Head limits are NaN when the manual range was left blank; with no outer limits there
            // is nothing to scroll against.
            if (double.IsNaN(yAbsMin) || double.IsNaN(yAbsMax)) { YScrollBar.Visibility = Visibility.Collapsed; return; }

            _updatingFromAxis = true;

            yViewSize = Math.Max(1e-9, axis.ActualMaximum - axis.ActualMinimum);

            // Value ranges from yAbsMin up to yAbsMax - yViewSize, the mirrored axis minimum
            YScrollBar.Minimum = yAbsMin;
            // Maximum is the absolute top minus the view height, so Value spans exactly the
            // scrollable distance.
            YScrollBar.Maximum = Math.Max(yAbsMin, yAbsMax - yViewSize);
            YScrollBar.ViewportSize = yViewSize;

            // Compute visible bottom distance from yAbsMin
            double range = yAbsMax - yAbsMin;
            double actualMin = axis.ActualMinimum;
            double distFromYMin = actualMin - yAbsMin;

            // thumbValue increases upward: compute value so that thumb bottom == distFromYMin
            double newVal = yAbsMin + (range - distFromYMin - yViewSize);

            // Clamp within scrollbar range
            newVal = Math.Max(YScrollBar.Minimum, Math.Min(newVal, YScrollBar.Maximum));

            YScrollBar.Value = newVal;

            bool canScroll = yViewSize < (yAbsMax - yAbsMin - 1e-9);
            // Hidden when the full head range is already visible.
            YScrollBar.Visibility = canScroll ? Visibility.Visible : Visibility.Collapsed;

            _updatingFromAxis = false;

            WinHelper.MarkDirty($"OnYAxisChanged ({currentItem.Data[2]})");
        }

        #endregion

        #region ---------------------------- Data Loading & Unit Conversion ----------------------------
        /// <summary>
        /// Pads Data with "&lt;empty&gt;" until index 1239 exists, so all ten flow, head and
        /// efficiency cells can be read. It then copies them into at most ten view-model rows,
        /// stopping early if fewer rows exist.
        /// </summary>
        private void LoadCurveDataFromCurrentItem()
        {
            for (int i = 0; i < 10; i++)
            {
                while (currentItem.Data.Count <= 1230 + i) currentItem.Data.Add("<empty>");
            }
            for (int i = 0; i < viewModel.CurveRows.Count && i < 10; i++)
            {
                var T = viewModel.CurveRows[i];
                T.Flowrate = currentItem.Data[1210 + i];
                T.Head = currentItem.Data[1220 + i];
                T.Efficiency = currentItem.Data[1230 + i];
            }
        }
        #endregion

        #region ---------------------------- Polynomial Fit (Least Squares, Degree<=3) ----------------------------
        /// <summary>
        /// Least-squares fit by normal equations: A[row,col] sums x^(row+col) and B[row] sums
        /// y·x^row. The degree falls to n−1 below four points. Example: (0,1),(1,3) give
        /// A=[[2,1],[1,1]], B=[4,3], solution [1,2].
        /// </summary>
        private double[] FitCubicPoly(List<double> xList, List<double> yList)
        {
            int n = xList.Count;
            int degree = 3;
            if (n < 4) degree = n - 1;
            if (degree < 0) degree = 0;

            double[,] A = new double[degree + 1, degree + 1];
            double[] B = new double[degree + 1];

            for (int i = 0; i < n; i++)
            {
                double x = xList[i];
                double yVal = yList[i];
                double xPow = 1.0;
                for (int row = 0; row <= degree; row++)
                {
                    double xPowRow = xPow;
                    for (int col = 0; col <= degree; col++)
                    {
                        A[row, col] += xPowRow;
                        xPowRow *= x;
                    }
                    B[row] += yVal * xPow;
                    xPow *= x;
                }
            }

            double[] sol = SolveLinearSystem(A, B);
            // The solver returns ascending powers; reversing gives highest power first, matching
            // the a·Q³+b·Q²+c·Q+d order used by the plot.
            Array.Reverse(sol);

            double[] result = new double[4];
            // Lower-degree results are right-aligned so missing high powers stay 0; the example
            // above becomes [0,0,2,1], that is y=2x+1.
            int offset = 4 - sol.Length;
            for (int i = 0; i < sol.Length && i < 4; i++) result[offset + i] = sol[i];
            return result;
        }

        /// <summary>
        /// Gauss-Jordan elimination on the augmented matrix [A|B]; the last column ends up holding
        /// the solution. A and B are copied into A2, so the inputs are left unchanged.
        /// </summary>
        private double[] SolveLinearSystem(double[,] A, double[] B)
        {
            int n = B.Length;
            double[,] A2 = new double[n, n + 1];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++) A2[i, j] = A[i, j];
                A2[i, n] = B[i];
            }

            for (int i = 0; i < n; i++)
            {
                // Rows are swapped only when the diagonal is near zero. Each later row with a
                // larger entry in this column is swapped up, so the largest one ends on the
                // diagonal; if all are zero, the division yields infinities or NaN.
                if (Math.Abs(A2[i, i]) < 1e-10)
                {
                    for (int k = i + 1; k < n; k++)
                    {
                        if (Math.Abs(A2[k, i]) > Math.Abs(A2[i, i]))
                        {
                            for (int j = 0; j <= n; j++)
                            {
                                double tmp = A2[i, j];
                                A2[i, j] = A2[k, j];
                                A2[k, j] = tmp;
                            }
                        }
                    }
                }

                double pivot = A2[i, i];
                // Normalises the pivot row so the diagonal becomes 1, then clears this column from
                // every other row, above and below.
                for (int j = 0; j <= n; j++) A2[i, j] /= pivot;

                for (int k = 0; k < n; k++)
                {
                    if (k != i)
                    {
                        double factor = A2[k, i];
                        for (int j = 0; j <= n; j++) A2[k, j] -= factor * A2[i, j];
                    }
                }
            }

            var sol = new double[n];
            for (int i = 0; i < n; i++) sol[i] = A2[i, n];
            return sol;
        }
        #endregion

        #region ---------------------------- Head / Curve Calculation ----------------------------
        /// <summary>
        /// Checking marks the item as head-specified and its pressure drop as entered. Unchecking
        /// clears the mode, and the pressure drop stays entered only if the pressure-drop box holds
        /// a value. Either way the connector calculation direction is recomputed and the workbook
        /// views are refreshed.
        /// </summary>
        private void HeadCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked == true && currentItem != null)
            {
                currentItem.Data[1109] = "Head";
                currentItem.Data[1100] = "PRESSDROP_ENTERED";
            }
            else if (currentItem != null)
            {
                currentItem.Data[1109] = "<empty>";
                currentItem.Data[1100] = (PressureDropBox.Text == "<empty>") ? "<empty>" : "PRESSDROP_ENTERED";
            }

            var lCalc = new LineCalculation();
            lCalc.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            WinHelper.MarkDirty($"HeadCheckBox_Click ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Curve mode writes "Curve" into the same mode cell as head mode, and disables the head
        /// checkbox while it is checked so only one mode can be set at a time.
        /// </summary>
        private void CurveCheckBox_Click(object sender, RoutedEventArgs e)
        {

            if (((CheckBox)sender).IsChecked == true && currentItem != null)
            {
                currentItem.Data[1109] = "Curve";
                currentItem.Data[1100] = "PRESSDROP_ENTERED";
                HeadCheckBox.IsEnabled = false;
            }
            else if (currentItem != null)
            {
                currentItem.Data[1109] = "<empty>";
                currentItem.Data[1100] = (PressureDropBox.Text == "<empty>") ? "<empty>" : "PRESSDROP_ENTERED";
                HeadCheckBox.IsEnabled = true;
            }

            // Recalculation and refresh follow the same order as for the head checkbox: connector
            // direction first, then the item row, then the locked-pressure grid.
            var lCalc = new LineCalculation();
            lCalc.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            WinHelper.MarkDirty($"CurveCheckBox_Click ({currentItem.Data[2]})");
        }
        #endregion
    }
}
