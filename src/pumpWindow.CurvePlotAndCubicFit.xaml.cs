/*
 * Builds the pump performance chart from the item's curve table, its stored polynomial
 * coefficients and its operating point, and keeps the chart's X and Y scrollbars in step with axis
 * zoom. UpdatePumpCurvePlot reads rows from currentItem.Data and sizes the axes either from the
 * data or from the view model's manual limits. It stores the absolute limits in xAbsMin, xAbsMax,
 * yAbsMin and yAbsMax and hooks OnXAxisChanged and OnYAxisChanged, which read those fields to size
 * the scrollbars. LoadCurveDataFromCurrentItem pads the item's data list and copies the table
 * slots into the view model's rows, and FitCubicPoly with SolveLinearSystem computes least-squares
 * coefficients in a, b, c, d order. The two checkbox handlers set the head or curve mode in
 * Data[1109] and Data[1100], then rerun the connector direction calculation and refresh the open
 * workbook views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;

namespace OBLELIX
{
    public partial class pumpWindow : Window
    {
        // Metode untuk memperbarui PumpCurvePlot
        private void UpdatePumpCurvePlot()
        {
            // Each of the 10 table rows comes from three parallel slot blocks: flow at 1210+i,
            // head at 1220+i and efficiency at 1230+i. A row is kept only when its flow parses,
            // and its head or efficiency falls back to NaN, so the three lists stay the same
            // length and index-aligned.
            var flows = new List<double>();
            var heads = new List<double>();
            var effs = new List<double>();
            for (int i = 0; i < 10; i++)
            {
                if (double.TryParse(currentItem.Data[1210 + i], out double flow))
                {
                    flows.Add(flow);
                    heads.Add(double.TryParse(currentItem.Data[1220 + i], out double head) ? head : double.NaN);
                    effs.Add(double.TryParse(currentItem.Data[1230 + i], out double eff) ? eff : double.NaN);
                }
            }

            // Only parsed heads feed the automatic head range, while a row with a flow but no head
            // still counts toward the X range.
            var validHeads = heads.Where(h => !double.IsNaN(h)).ToList();

            var model = new PlotModel
            {
                Title = "Pump Performance Curve",
                TitleFont = "Segoe UI Semibold",
                TitleFontSize = 18
            };

            // Manage DATA //
            string varQ = AppSettings.GlobalProjectData.UserSetItem.Data[1010];
            // varQ and varH serve only as unit text in the axis titles, the tracker format and the
            // operating-point label.
            string varH = AppSettings.GlobalProjectData.UserSetItem.Data[1016];

            // The operating point is drawn only if some item has Data[0] starting with "CON",
            // Data[1] starting with "prli" or "prnn", and Data[382] equal to this item's Data[2].
            // The Count check comes before the index, so shorter lists are skipped instead of
            // being read out of range.
            DrawingItem? drawCurveDataImported = AllItems.FirstOrDefault(conn => conn.Data[0].StartsWith("CON") && (conn.Data[1].StartsWith("prli") || conn.Data[1].StartsWith("prnn")) && conn.Data.Count > 382 && conn.Data[382] == currentItem.Data[2]);


            // Nilai operating point dari Data ke-1144 dan 1108
            double opCapacity = double.NaN;
            double opHead = double.NaN;
            // Each operating-point value stays NaN unless its slot exists and converts to a
            // number. A NaN then drops out of every range comparison below, because any comparison
            // with NaN is false.
            double valOpInputFlowrateIssue = CalculationHelper.ToDouble(currentItem.Data.Count > 1144 ? currentItem.Data[1144] : "-");
            if (!double.IsNaN(valOpInputFlowrateIssue))
                opCapacity = valOpInputFlowrateIssue;

            double valOpInputHeadHorizontal = CalculationHelper.ToDouble(currentItem.Data.Count > 1108 ? currentItem.Data[1108] : "<empty>");
            if (!double.IsNaN(valOpInputHeadHorizontal))
                opHead = valOpInputHeadHorizontal;

            // Axis Capacity (X) dan Head (Y)
            double xMin, xMax;
            // In data mode the X range spans the table flows plus the operating capacity, then
            // gets a 5% margin on each side. Example: flows 10 to 50 and capacity 60 give 10..60,
            // range 50, so the axis becomes 7.5..62.5. Equal ends are first widened by 1.
            if (viewModel.UseDataAxisX && flows.Count > 0)
            {
                xMin = flows.Min();
                xMax = flows.Max();

                if (opCapacity < xMin) xMin = opCapacity;
                if (opCapacity > xMax) xMax = opCapacity;

                if (xMax <= xMin) xMax = xMin + 1;

                // Jarak margin dibuat tetap 5%
                double xRange = xMax - xMin;
                xMin -= xRange * 0.05;
                xMax += xRange * 0.05;
            }
            else
            {
                // fallback manual
                xMin = 0;
                xMax = 100;
                // Manual mode starts from 0..100. A non-blank limit that fails to parse becomes 0,
                // because TryParse writes 0 to its out value on failure. An inverted or equal pair
                // is repaired by putting the maximum 10 above the minimum.
                if (!string.IsNullOrWhiteSpace(viewModel.XMin))
                    double.TryParse(viewModel.XMin, out xMin);

                if (!string.IsNullOrWhiteSpace(viewModel.XMax))
                    double.TryParse(viewModel.XMax, out xMax);

                if (xMax <= xMin) xMax = xMin + 10;
            }

            double yMin, yMax;
            // Same scheme as X, applied to the parsed heads and the operating head.
            if (viewModel.UseDataAxisY && validHeads.Count > 0)
            {
                yMin = validHeads.Min();
                yMax = validHeads.Max();

                if (opHead < yMin) yMin = opHead;
                if (opHead > yMax) yMax = opHead;

                if (yMax <= yMin) yMax = yMin + 1;

                // Jarak margin dibuat tetap 5%
                double yRange = yMax - yMin;
                yMin -= yRange * 0.05;
                yMax += yRange * 0.05;
            }
            else
            {
                // fallback manual
                yMin = double.NaN;
                yMax = double.NaN;
                // Manual head limits default to NaN instead of numbers, so a blank box leaves that
                // end of the head axis to OxyPlot's automatic range. It also leaves yAbsMin or
                // yAbsMax NaN, which later skips the absolute head limits and hides the Y
                // scrollbar.
                if (!string.IsNullOrWhiteSpace(viewModel.YMin))
                    double.TryParse(viewModel.YMin, out yMin);

                if (!string.IsNullOrWhiteSpace(viewModel.YMax))
                    double.TryParse(viewModel.YMax, out yMax);

                // Safety net  
                if (!double.IsNaN(yMin) && !double.IsNaN(yMax) && yMax <= yMin)
                    yMax = yMin + 10;
            }

            // Axis Efficiency (Y2)
            double effMin = 0;
            double effMax = 100;
            // The efficiency axis always uses manual limits, defaulting to 0..100, and the same
            // TryParse rule applies.
            if (!string.IsNullOrWhiteSpace(viewModel.EffMin))
                double.TryParse(viewModel.EffMin, out effMin);

            if (!string.IsNullOrWhiteSpace(viewModel.EffMax))
                double.TryParse(viewModel.EffMax, out effMax);

            // Auto reset jika effMax <= effMin
            if (!double.IsNaN(effMin) && !double.IsNaN(effMax) && effMax <= effMin)
                effMax = effMin + 10;

            // ==== Hitung rentang dari data ukur dan titik operasi ====
            double tMin = double.PositiveInfinity;
            // tMin/tMax is the flow interval over which the fitted curves are sampled. It is built
            // from the data flows and the operating capacity, given a 5% margin of its own span,
            // then clipped to the X axis. In the example above, 10..60 widens by 2.5 to 7.5..62.5,
            // which matches the axis.
            double tMax = double.NegativeInfinity;

            if (flows != null)
            {
                for (int _i = 0; _i < flows.Count; _i++)
                {
                    var vx = flows[_i];
                    if (!double.IsNaN(vx))
                    {
                        if (vx < tMin) 
                            tMin = vx;
                        if (vx > tMax) 
                            tMax = vx;
                    }
                }
            }

            if (!double.IsNaN(opCapacity))
            {
                if (opCapacity < tMin) 
                    tMin = opCapacity;
                if (opCapacity > tMax) 
                    tMax = opCapacity;
            }

            // kalau belum ada data sama sekali → fallback ke batas axis    
            if (double.IsInfinity(tMin) || double.IsInfinity(tMax))
            {
                // With no flows and no capacity, the infinities fall back to the axis range so the
                // margin below works on finite numbers.
                tMin = xMin;
                tMax = xMax;
            }

            // margin proporsional (buat visual lebih lega, tapi tetap relatif ke range data)    
            var mxF = (tMax - tMin) * 0.05;
            // mxF is kept in a variable because the sampling block below applies the same margin
            // again.
            tMin -= mxF;
            tMax += mxF;

            // guard: jangan keluar batas user    
            if (tMin < xMin) 
                tMin = xMin;
            if (tMax > xMax) 
                tMax = xMax;

            // guard: safety net    
            if (tMax <= tMin) 
                tMax = tMin + Math.Max(1e-6, (xMax - xMin) * 0.1);

            // Nilai minimum dan maksimum absolute
            xAbsMin = xMin;
            // These fields are shared with OnXAxisChanged and OnYAxisChanged, which size the
            // scrollbars from them. They are set here, before the axes and handlers are attached.
            xAbsMax = xMax;

            yAbsMin = yMin;
            yAbsMax = yMax;

            // ==== Axis X1 (bawah) ====
            var xAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Capacity (" + varQ + ")",
                Minimum = xMin,
                Maximum = xMax,
                IsZoomEnabled = true,
                IsPanEnabled = false,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.None
            };

            // Axis Y1 (kiri)
            var yAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "Head (" + varH + ")",
                Key = "HeadAxis",
                Minimum = yMin,
                Maximum = yMax,
                IsZoomEnabled = true,
                IsPanEnabled = false,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.None
            };

            // Axis Y2 (kanan – Efficiency)
            var y2Axis = new LinearAxis
            {
                Position = AxisPosition.Right,
                Title = "Efficiency [%]",
                Key = "EffAxis",
                Minimum = effMin,
                Maximum = effMax,
                MajorGridlineStyle = LineStyle.Dash,
                MinorGridlineStyle = LineStyle.None,
                IsZoomEnabled = false,
                IsPanEnabled = false
            };

            // yValid is false when a manual head limit was left blank, and then no absolute head
            // limits are set, so zoom on that axis is not bounded.
            bool xValid = !double.IsNaN(xMin) && !double.IsNaN(xMax);
            bool yValid = !double.IsNaN(yMin) && !double.IsNaN(yMax);

            if (xValid)
            {
                xAxis.AbsoluteMinimum = xAbsMin;
                xAxis.AbsoluteMaximum = xAbsMax;
            }

            if (yValid)
            {
                yAxis.AbsoluteMinimum = yAbsMin;
                yAxis.AbsoluteMaximum = yAbsMax;
            }

            // Pasang event
            xAxis.AxisChanged += OnXAxisChanged;
            // Each change of these axes goes to the matching handler below to resync its
            // scrollbar. The efficiency axis has no handler and zoom disabled.
            yAxis.AxisChanged += OnYAxisChanged;

            model.Axes.Add(xAxis);
            model.Axes.Add(yAxis);
            model.Axes.Add(y2Axis);

            // Points pada sumbu Head (X) dan Efficiency (Y), + dibuat dalam satuan ASLI yang diinput Soerang User
            var scatterHead = new ScatterSeries { Title = "Head (Input)", YAxisKey = "HeadAxis", MarkerType = MarkerType.Circle, MarkerFill = OxyColors.Blue, MarkerSize = 3 };
            var scatterEff = new ScatterSeries { Title = "Efficiency (Input)", YAxisKey = "EffAxis", MarkerType = MarkerType.Circle, MarkerFill = OxyColors.Red, MarkerSize = 3 };

            // Input points are plotted in the units stored in the table. A missing head or
            // efficiency drops only that one marker.
            for (int i = 0; i < flows.Count; i++)
            {
                if (!double.IsNaN(heads[i]))
                    scatterHead.Points.Add(new ScatterPoint(flows[i], heads[i]));
                if (!double.IsNaN(effs[i]))
                    scatterEff.Points.Add(new ScatterPoint(flows[i], effs[i]));
            }

            // The non-short-circuit & runs all four TryParse calls, so every out coefficient is
            // definitely assigned even when an earlier one fails, and each flag is true only when
            // all four parse. Efficiency uses slots 1193–1196 and head uses 1197–1200, each in a,
            // b, c, d order.
            bool hasEffCoeffs = double.TryParse(currentItem.Data[1193], out double a1) & double.TryParse(currentItem.Data[1194], out double b1) & double.TryParse(currentItem.Data[1195], out double c1) & double.TryParse(currentItem.Data[1196], out double d1);
            bool hasHeadCoeffs = double.TryParse(currentItem.Data[1197], out double a2) & double.TryParse(currentItem.Data[1198], out double b2) & double.TryParse(currentItem.Data[1199], out double c2) & double.TryParse(currentItem.Data[1200], out double d2);

            var headFit = new LineSeries
            {
                Title = "Head (a·Q³ + b·Q² + c·Q + d)",
                YAxisKey = "HeadAxis",
                MarkerType = MarkerType.None,
                LineStyle = LineStyle.Solid,
                Color = OxyColors.DarkBlue
            };

            var effFit = new LineSeries
            {
                Title = "Efficiency (a·Q³ + b·Q² + c·Q + d)",
                YAxisKey = "EffAxis",
                MarkerType = MarkerType.None,
                LineStyle = LineStyle.Dash,
                Color = OxyColors.DarkRed
            };

            /* REVISI - START */
            if ((hasHeadCoeffs || hasEffCoeffs) && flows.Count >= 2)
            {
                // Fitted curves are drawn only when at least one coefficient set parsed and the
                // table has at least two flows. 100 evenly spaced samples cover the sampling
                // interval.
                int samples = 100;

                // Selalu hitung tMin/tMax agar konsisten dengan yg ada di Axis X
                if (flows != null)
                {
                    // This scan widens the already margined and clipped tMin/tMax by any flow or
                    // capacity outside it, then mxF is subtracted and added once more. The clip
                    // below keeps fitMinX..fitMaxX inside xMin..xMax. In the example, 7.5..62.5
                    // becomes 5..65 and is clipped back to 7.5..62.5.
                    for (int _i = 0; _i < flows.Count; _i++)
                    {
                        var vx = flows[_i];
                        if (!double.IsNaN(vx))
                        {
                            if (vx < tMin) tMin = vx;
                            if (vx > tMax) tMax = vx;
                        }
                    }
                }

                if (!double.IsNaN(opCapacity))
                {
                    if (opCapacity < tMin) tMin = opCapacity;
                    if (opCapacity > tMax) tMax = opCapacity;
                }

                if (double.IsInfinity(tMin) || double.IsInfinity(tMax))
                {
                    tMin = xMin;
                    tMax = xMax;
                }

                tMin -= mxF;
                tMax += mxF;

                double fitMinX = (tMin < xMin) ? xMin : tMin;
                double fitMaxX = (tMax > xMax) ? xMax : tMax;

                // Guards against a zero or inverted interval so that step stays positive.
                if (fitMaxX <= fitMinX) fitMaxX = fitMinX + Math.Max(1e-6, (xMax - xMin) * 0.1);

                if (samples < 2) samples = 2;
                // Example: 7.5..62.5 with 100 samples gives a step of 55/99, about 0.556.
                double step = (fitMaxX - fitMinX) / (samples - 1);

                for (int i = 0; i < samples; i++)
                {
                    double qRaw = fitMinX + step * i;
                    // Sample positions within 1e-12 of zero are snapped to exactly 0.
                    if (Math.Abs(qRaw) < 1e-12) qRaw = 0.0;

                    // Coefficients are evaluated at q, the plotted flow divided by the "LVflow"
                    // factor from UnitSettingWindow.GetA. The point itself is placed at qRaw so it
                    // lines up with the axis. Head results are then multiplied by the "Elevation"
                    // factor, and efficiency is not rescaled.
                    double q = qRaw / UnitSettingWindow.GetA("LVflow");

                    if (hasHeadCoeffs)
                    {
                        double headY = (a2 * Math.Pow(q, 3)) + (b2 * Math.Pow(q, 2)) + (c2 * q) + d2;
                        // Terapkan faktor satuan Elevation pada Head
                        headY = headY * UnitSettingWindow.GetA("Elevation");
                        headFit.Points.Add(new DataPoint(qRaw, headY));
                    }

                    if (hasEffCoeffs)
                    {
                        double effY = (a1 * Math.Pow(q, 3)) + (b1 * Math.Pow(q, 2)) + (c1 * q) + d1;
                        effFit.Points.Add(new DataPoint(qRaw, effY));
                    }
                }
            }
            /* REVISI - END */

            model.Series.Add(scatterHead);
            // Series render in the order they are added, so the head fit is drawn over the
            // efficiency fit. The fit series are added even when they hold no points.
            model.Series.Add(scatterEff);
            model.Series.Add(effFit);
            model.Series.Add(headFit);

            // Only an item matched by such a connector gets the operating-point marker, label and
            // guide lines. opCapacity or opHead can still be NaN at this point.
            if (drawCurveDataImported != null)
            {
                // Titik operating point
                var opScatter = new ScatterSeries
                {
                    MarkerType = MarkerType.Circle,
                    MarkerFill = OxyColors.Red,
                    MarkerSize = 5,
                    TrackerFormatString = $"Operating Point\nCapacity : {{2:F1}} {varQ}\nHead : {{4:F1}} {varH}"
                };
                // The tracker text above uses {2} and {4}, which are the X and Y value arguments
                // of OxyPlot's scatter tracker. The braces are doubled so that C# interpolation
                // leaves them alone.
                opScatter.Points.Add(new ScatterPoint(opCapacity, opHead));

                // Garis pada sumbu Head (Y) dan Capacity (X)
                var opAnnotation = new PointAnnotation
                {
                    X = opCapacity,
                    Y = opHead,
                    Shape = MarkerType.Circle,
                    Size = 6,
                    Fill = OxyColors.Red,
                    Stroke = OxyColors.Red,
                    StrokeThickness = 1,

                    Text = $"Q = {opCapacity:F1} {varQ}\nH = {opHead:F1} {varH}",
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left, // teks dimulai dari titik ke arah kanan  
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom,   // agar teks tidak menutupi titik  
                    TextColor = OxyColors.DarkRed,
                    Layer = AnnotationLayer.AboveSeries,
                    Tag = "OP"   // 👈 ini supaya bisa dilewati di hasil looping
                };

                // Dashed guides run from the operating point to the axes. The horizontal line at
                // the head stops at the capacity through MaximumX, and the vertical line at the
                // capacity stops at the head through MaximumY.
                var lineX = new LineAnnotation
                {
                    Type = LineAnnotationType.Horizontal,
                    Y = opHead,
                    MaximumX = opCapacity,
                    Color = OxyColors.Black,
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1,
                    Layer = AnnotationLayer.AboveSeries
                };

                var lineY = new LineAnnotation
                {
                    Type = LineAnnotationType.Vertical,
                    X = opCapacity,
                    MaximumY = opHead,
                    Color = OxyColors.Black,
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1,
                    Layer = AnnotationLayer.AboveSeries
                };

                model.Series.Add(opScatter);
                model.Annotations.Add(opAnnotation);
                model.Annotations.Add(lineX);
                model.Annotations.Add(lineY);
            }

            // The new model replaces the previous one entirely, and InvalidatePlot(true) makes
            // OxyPlot update its data before redrawing.
            PumpCurvePlot.Model = model;
            PumpCurvePlot.InvalidatePlot(true);

            // Queued at Background priority, so InitScrollBars runs after the new model has been handled by
            // higher-priority dispatcher work.
            Dispatcher.BeginInvoke((Action)InitScrollBars, DispatcherPriority.Background);
        }

        private void OnXAxisChanged(object sender, AxisChangedEventArgs e)
        {
            // Returns early while a scrollbar is moving the axis, so the axis change it causes
            // does not write back to the scrollbar.
            if (_updatingFromScroll) return;

            var axis = PumpCurvePlot.Model?.Axes.FirstOrDefault(a => a.Position == AxisPosition.Bottom);
            if (axis == null) return;

            // _updatingFromAxis is raised only while the scrollbar properties below are written.
            // It is the counterpart of the _updatingFromScroll check above.
            _updatingFromAxis = true;

            // The 1e-9 floor keeps the viewport size positive even at an extreme zoom.
            xViewSize = Math.Max(1e-9, axis.ActualMaximum - axis.ActualMinimum);

            XScrollBar.Minimum = xAbsMin;
            // The scrollbar value stands for the visible left edge, so its maximum is the absolute
            // maximum minus the view width. Example: absolute 0..100 and a view of 20..50 give
            // xViewSize 30, Maximum 70 and Value 20.
            XScrollBar.Maximum = Math.Max(xAbsMin, xAbsMax - xViewSize);
            XScrollBar.ViewportSize = xViewSize;

            double newScrollValue = Math.Max(xAbsMin, Math.Min(axis.ActualMinimum, XScrollBar.Maximum));
            XScrollBar.Value = newScrollValue;

            // The scrollbar is shown only when the view is narrower than the full absolute range,
            // with a 1e-9 tolerance for rounding.
            bool dataAreaSmallerThanView = xViewSize < (xAbsMax - xAbsMin) - 1e-9;
            XScrollBar.Visibility = (dataAreaSmallerThanView) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            _updatingFromAxis = false;

            // Every processed axis change marks the project dirty, tagged with this item's
            // Data[2].
            WinHelper.MarkDirty($"OnXAxisChanged ({currentItem.Data[2]})");
        }

        private void OnYAxisChanged(object sender, AxisChangedEventArgs e)
        {
            if (_updatingFromScroll) return;

            var axis = PumpCurvePlot.Model?.Axes.FirstOrDefault(a => a.Position == AxisPosition.Left);
            if (axis == null) return;

            // Without a defined absolute head range there is nothing for the scrollbar to track.
            if (double.IsNaN(yAbsMin) || double.IsNaN(yAbsMax))
            {
                YScrollBar.Visibility = System.Windows.Visibility.Collapsed;
                WinHelper.MarkDirty($"OnYAxisChanged ({currentItem.Data[2]})");
                return;
            }

            _updatingFromAxis = true;

            // Same viewport sizing as for X, using the head axis.
            yViewSize = Math.Max(1e-9, axis.ActualMaximum - axis.ActualMinimum);

            YScrollBar.Minimum = yAbsMin;
            // As for X, the maximum is reduced by the view size; the value is mirrored below.
            YScrollBar.Maximum = Math.Max(yAbsMin, yAbsMax - yViewSize);
            YScrollBar.ViewportSize = yViewSize;

            // Posisi thumb sesuai axis.ActualMinimum  
            // Semakin besar viewport → thumb turun  
            // Bawah selalu menyentuh bawah  
            double dataSpan = yAbsMax - yAbsMin;
            // A WPF vertical scrollbar has its Minimum at the top, so the value is mirrored and
            // measures how far the view top lies below yAbsMax. Example: absolute 0..100 and a
            // view of 60..90 give yViewSize 30, Maximum 70, and newVal = 0 + (100 − 60 − 30) = 10,
            // which is the gap between 90 and 100.
            double topMinusBottom = axis.ActualMinimum - yAbsMin;

            double newVal = yAbsMin + (dataSpan - topMinusBottom - yViewSize);
            newVal = Math.Max(YScrollBar.Minimum, Math.Min(newVal, YScrollBar.Maximum));
            YScrollBar.Value = newVal;

            bool dataAreaSmallerThanView = yViewSize < (yAbsMax - yAbsMin) - 1e-9;
            YScrollBar.Visibility = (dataAreaSmallerThanView) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            _updatingFromAxis = false;

            WinHelper.MarkDirty($"OnYAxisChanged ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Grows currentItem.Data with "&lt;empty&gt;" entries until index 1239 exists, which
        /// covers the table slots 1210–1239 that UpdatePumpCurvePlot reads. Then copies each slot
        /// into the view model's first 10 curve rows, or fewer if fewer rows exist.
        /// </summary>
        private void LoadCurveDataFromCurrentItem()
        {
            // Pastikan data item memiliki kolom untuk 10 Flowrate, 10 Head, dan 10 Efficiency
            for (int i = 0; i < 10; i++)
            {
                // Jika collumn kurang dari yang dibutuhkan, tambahkan string kosong
                while (currentItem.Data.Count <= 1230 + i)
                {
                    // Only the last pass, i = 9, sets the final length: the list ends with at
                    // least 1240 entries.
                    currentItem.Data.Add("<empty>");
                }
            }

            // Loop untuk mengisi data ke dalam ViewModel
            for (int i = 0; i < viewModel.CurveRows.Count && i < 10; i++)
            {
                CurveData row = viewModel.CurveRows[i];
                row.Flowrate = currentItem.Data[1210 + i];
                row.Head = currentItem.Data[1220 + i];
                row.Efficiency = currentItem.Data[1230 + i];
            }
        }

        /// <summary>
        /// Least-squares polynomial fit of yList against xList. Returns four coefficients a, b, c,
        /// d for a·x³ + b·x² + c·x + d, the same order the stored coefficient slots use. yList must
        /// have at least as many entries as xList.
        /// </summary>
        private double[] FitCubicPoly(List<double> xList, List<double> yList)
        {
            int n = xList.Count;

            // Derajat polinomial yang akan di-fit:  
            // - jika ada ≥ 4 titik → cubic (derajat 3)  
            // - jika data sedikit → gunakan derajat lebih rendah dulu  
            int degree = 3;
            // The degree drops to n − 1 when there are fewer than 4 points: 3 points give a
            // quadratic and 2 points give a line.
            if (n < 4)
                degree = n - 1;

            // Fallback: jika cuma 1 titik, tidak bisa fit polynomial  
            // Kita bisa kembalikan koefisien tetap atau handle di pemanggil  
            if (degree < 0)
                degree = 0;

            // Matriks augmented untuk sistem normal  
            double[,] A = new double[degree + 1, degree + 1];
            double[] B = new double[degree + 1];

            // Le ast-squares untuk polynomial derajat 'degree'  
            for (int i = 0; i < n; i++)
            {
                double x = xList[i];
                double y = yList[i];

                // Bangun matrix berdasarkan derajat dinamis  
                double pow = 1;
                // These loops build the normal equations. A[row, col] accumulates Σx^(row+col) and
                // B[row] accumulates Σy·x^row, with row and col taken as powers from 0 to degree.
                // pow tracks x^row, and rowPow steps from x^row up to x^(row+degree).
                for (int row = 0; row <= degree; row++)
                {
                    double rowPow = pow;
                    for (int col = 0; col <= degree; col++)
                    {
                        A[row, col] += rowPow;
                        rowPow *= x;
                    }

                    B[row] += y * pow;
                    pow *= x;
                }
            }

            // Solve SPL (outputnya derajat rendah di depan)  
            double[] coeffRev = SolveLinearSystem(A, B);

            // Jika datanya hanya 2 titik → derajat 1 → ubah jadi format 4 angka agar semua kompatibel  
            // Kita reverse agar hasilnya:  
            // [a, b, c, d] → a = cubic (0 jika degree < 3)  
            // dst.

            Array.Reverse(coeffRev);

            // Sisipkan nol di depan agar tetap 4 koefisien (a,b,c,d)  
            double[] coeff = new double[4];

            // Copy hasil bawaan dan padding nol untuk derajat kecil  
            int shift = 4 - coeffRev.Length;
            // Example: 2 points give degree 1, and coeffRev [c0, c1] is reversed to [c1, c0] with
            // shift 2. The result is [0, 0, c1, c0], so the slope lands in c and the intercept in
            // d.
            for (int i = 0; i < coeffRev.Length && i < 4; i++)
                coeff[shift + i] = coeffRev[i];

            return coeff;
        }


        /// <summary>
        /// Solves A·x = B by Gauss-Jordan elimination on an augmented copy, leaving A and B
        /// unchanged. The system size is taken from B.Length.
        /// </summary>
        private double[] SolveLinearSystem(double[,] A, double[] B)
        {
            int n = B.Length;

            // matriks augmented  
            double[,] aug = new double[n, n + 1];

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                    aug[i, j] = A[i, j];

                aug[i, n] = B[i];
            }

            // Gaussian elimination  
            for (int col = 0; col < n; col++)
            {
                // partial pivoting  
                if (Math.Abs(aug[col, col]) < 1e-10)
                {
                    // Rows are swapped only when the diagonal is within 1e-10 of zero. Each later
                    // row with a larger entry in this column is swapped in turn, so the row that
                    // ends on the diagonal holds the largest magnitude among rows col onward.
                    for (int swap = col + 1; swap < n; swap++)
                    {
                        if (Math.Abs(aug[swap, col]) > Math.Abs(aug[col, col]))
                        {
                            for (int j = 0; j <= n; j++)
                            {
                                double tmp = aug[col, j];
                                aug[col, j] = aug[swap, j];
                                aug[swap, j] = tmp;
                            }
                        }
                    }
                }

                // normalize  
                double diag = aug[col, col];
                // The pivot row is divided by its diagonal and the column is removed from every
                // other row, so the left block becomes the identity. The last column then holds
                // the solution in order of increasing power, as FitCubicPoly expects.
                for (int j = 0; j <= n; j++)
                    aug[col, j] /= diag;

                // eliminate  
                for (int row = 0; row < n; row++)
                {
                    if (row != col)
                    {
                        double factor = aug[row, col];

                        for (int j = 0; j <= n; j++)
                            aug[row, j] -= factor * aug[col, j];
                    }
                }
            }

            // hasil akhir berada di kolom terakhir  
            double[] X = new double[n];

            for (int i = 0; i < n; i++)
                X[i] = aug[i, n];

            return X;
        }


        /// <summary>
        /// The sender must be a CheckBox. Checking it stores "Head" in Data[1109] and marks
        /// Data[1100] as entered. Unchecking it clears 1109 and keeps 1100 marked only if
        /// PressureDropBox holds something other than "&lt;empty&gt;".
        /// </summary>
        private void HeadCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Jika CheckBox dicentang maka Item Data[1109] = "Head" dan Item Data[1100] = "PRESSDROP_ENTERED"
            if (((CheckBox)sender).IsChecked == true && currentItem != null)
            {
                currentItem.Data[1109] = "Head";
                currentItem.Data[1100] = "PRESSDROP_ENTERED";
            }
            else if (currentItem != null) // Jika CheckBox tidak dicentang maka Item Data[1109] = "<empty>" 
            {
                currentItem.Data[1109] = "<empty>";
                currentItem.Data[1100] = PressureDropBox.Text == "<empty>" ? "<empty>" : "PRESSDROP_ENTERED";
            }

            // The item's data is updated before the connector direction is recomputed over
            // AllItems, so that calculation sees the new mode. The open workbook views are
            // refreshed afterward and the project is marked dirty.
            LineCalculation cekDirection = new();
            cekDirection.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
            WinHelper.MarkDirty($"HeadCheckBox_Click ({currentItem.Data[2]})");
        }

        /// <summary>
        /// Works like HeadCheckBox_Click but stores "Curve". Both handlers write Data[1109], so
        /// HeadCheckBox is disabled while Curve is checked and enabled again when it is unchecked.
        /// </summary>
        private void CurveCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Jika CheckBox dicentang maka Item Data[1109] = "Curve" dan Item Data[1100] = "PRESSDROP_ENTERED" dan HeadCheckBox tidak dapat dipilih (Disabled)
            if (((CheckBox)sender).IsChecked == true && currentItem != null)
            {
                currentItem.Data[1109] = "Curve";
                currentItem.Data[1100] = "PRESSDROP_ENTERED";
                HeadCheckBox.IsEnabled = false;
            }
            else if (currentItem != null) // Jika CheckBox tidak dicentang maka Item Data[1109] = "<empty>" dan HeadCheckBox dapat dipilih (Enabled)
            {
                currentItem.Data[1109] = "<empty>";
                currentItem.Data[1100] = PressureDropBox.Text == "<empty>" ? "<empty>" : "PRESSDROP_ENTERED";
                HeadCheckBox.IsEnabled = true;
            }

            // Same order as in HeadCheckBox_Click: recompute the direction, then refresh the views
            // and mark the project dirty.
            LineCalculation cekDirection = new();
            cekDirection.SelectConnectorCalculationDirectionLocal(AllItems, currentItem);

            EquipmentWorkbookView.Active?.EquipmentworkRefreshByItem(currentItem.Data[0]);
            PipeWorkbookView.Active?.PipeworkRefreshLockPressGridAll();
            EquipmentWorkbookView.Active?.EquipmentworkRefreshLockPressGridAll();
            InstrumentWorkbookView.Active?.InstrumentworkRefreshLockPressGridAll();
            WinHelper.MarkDirty($"CurveCheckBox_Click ({currentItem.Data[2]})");
        }
    }
}
