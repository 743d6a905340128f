using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Utils;
using OBLELIX.ViewModels; // For the ViewModels
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using System.Windows.Shapes;



using OxyPlot;
using FontWeights = System.Windows.FontWeights;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

using SharpVectors.Converters;

namespace OBLELIX
{
    public partial class reportWindow : Window
    {


    #region ========== Adding Pump Operation Page ==========

        // Adds one page per pump (table + 3D view + curve)
        private void AddPumpDetailPage(FlowDocument doc, AppProgressTracker prog)
        {
            // ======================================================================
            // MAIN LOOP: Iterate pump items and build the pump detail page
            // ======================================================================
            var pumpItems = AllItems.Where(item =>
                item.Data.Count > 2 &&
                item.Data[1].StartsWith("pump")
            ).ToList();

            // Only items whose Data[1] starts with "pump" and that have more than two fields get a
            // page, so Data[2] (the pump name) is always present here.
            foreach (var pumpItem in pumpItems)
            {
                string pumpName = pumpItem.Data[2];

                // Cancellation is checked before each pump, so a cancelled build stops between
                // pages and never leaves a half-built pump page behind.
                if (_buildCts?.IsCancellationRequested == true)
                    throw new OperationCanceledException();

                prog.StepTask($"Generating Pump Detail: {pumpName}", 1);

                // Pump Name - bold header
                var p = new Paragraph(new Run($"Pump Name : {pumpName}"))
                {
                    FontSize = 12,
                    FontFamily = new FontFamily("Arial"),
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, MmToDip(3)),
                    BreakPageBefore = true      // Each Pump starts new page
                };
                doc.Blocks.Add(p);

                // layout sizes
                double totalWidthDip = A4Width - MmToDip(10);           // same as other tables on page
                // The table and the right-hand column share this height, so the 3D box and the
                // note box together must fit inside 128 mm.
                double heightDip = MmToDip(128);          // match size/stroke tables’ height
                double gapDip = MmToDip(2);
                // Width left after the gap is split 50/49, so one percent of the width stays
                // unused at the right edge. The grid columns below use these same values.
                double colWidthDip = (totalWidthDip - gapDip) * 0.50;  // 50% for the table box

                // reduce 3D capture area (it is being cut)
                double colWidthDip3D = (totalWidthDip - gapDip) * 0.49;  // 49% for the 3D view box

                // ---- Left: table (DataGrid) as FlowDocumentScrollViewer ----
                var pumpR1VM = this.pumpR1VM;                            // pump table model
                // If the table has no column for this pump, the first column is shown instead, so
                // the page never gets an empty table; with no columns at all the key list is
                // empty.
                var activeKeys = pumpR1VM.ColumnNames.Contains(pumpItem.Data[0])
                    ? new List<string> { pumpItem.Data[0] }
                    : pumpR1VM.ColumnNames.Take(1).ToList();

                double nameColWidth = 220;
                double sizeColWidth = 60;
                double dataColWidth = 90;

                var tableSection = MakeMatrixTable(pumpR1VM, activeKeys, nameColWidth, sizeColWidth, dataColWidth);

                tableSection.Margin = new Thickness(0);

                var tableDoc = new FlowDocument
                {
                    PagePadding = new Thickness(0),   // 0 so it does not break table's Width/Size
                    ColumnWidth = double.PositiveInfinity,
                    Background = Brushes.Transparent
                };
                tableDoc.Blocks.Add(tableSection);

                // Grid (Table) location within page
                var datagridScrollViewer = new FlowDocumentScrollViewer
                {
                    Document = tableDoc,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    IsHitTestVisible = false,
                    Width = colWidthDip,
                    Height = heightDip,
                    Background = Brushes.Transparent,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0)
                };

                // ---- right column heights: 3D box on top, note box below ----
                double threeDHeightDip = MmToDip(82);
                // The note box gets whatever height remains below the 3D box and its 2 mm gap, but
                // never less than 30 mm. With the current sizes that is 128 - 82 - 2 = 44 mm.
                double noteHeightDip = Math.Max(MmToDip(30), heightDip - threeDHeightDip - MmToDip(2));

                // ---- off-screen 3D capture sized to match the 3D box ----
                double dpi = 2.0;    // capture scale

                // Max pixel area for offscreen 3D render (adjust if needed)
                (int w3d, int h3d) = GetReport3DCaptureSize(
                    colWidthDip3D,
                    threeDHeightDip,
                    dpi,
                    1000);      // 1000OK,bigger may cause more 3D object movement

                // cameraview of 3D object on Report's pump part
                var bmp = Capture3D_Offscreen_Blocking(pumpItem, w3d, h3d, "South");

                // Holds either the captured image or the fallback text, so the bordered box keeps
                // the same size in both cases.
                FrameworkElement rightContent;
                if (bmp != null)
                {
                    var imgCtrl = new Image
                    {
                        Source = bmp,
                        Stretch = Stretch.Uniform,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                    rightContent = imgCtrl;
                }
                else
                {
                    // Fallback if capture fails
                    rightContent = new TextBlock
                    {
                        Text = "3D Preview capture failed. Please try again.",
                        FontFamily = new FontFamily("Arial"),
                        FontSize = 10,
                        Foreground = Brushes.Gray,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        TextAlignment = System.Windows.TextAlignment.Center
                    };
                }

                var threeDBorder = new Border
                {
                    Width = colWidthDip3D,
                    Height = threeDHeightDip,
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0.5),
                    Background = Brushes.White,
                    Child = rightContent   // image if it succedded, text fallback if failed (the rightContent)
                };

                // Field 202 holds the free-text note. A short Data list or a null entry gives a
                // note with only the "Note" heading.
                string styleNote = "Note\n" + ((pumpItem.Data.Count > 202 ? pumpItem.Data[202] : "") ?? "");

                // Right: bordered memo text block below the 3D image
                var noteBorder = new Border
                {
                    Width = colWidthDip3D,
                    Height = noteHeightDip,
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(5),
                    Margin = new Thickness(0, MmToDip(2), 0, 0),  // 2mm gap
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = styleNote,
                        FontFamily = new FontFamily("Arial"),
                        FontSize = 10,
                        TextWrapping = System.Windows.TextWrapping.Wrap
                    }
                };

                // Right: 3D view and memo stacked in one fixed-size column,
                // so up/down nudges can't push it sideways.
                var threeDStack = new StackPanel
                {
                    Width = colWidthDip3D,
                    Height = heightDip,
                    Orientation = System.Windows.Controls.Orientation.Vertical
                };

                // ADD WRAPPERS
                threeDStack.Children.Add(threeDBorder);   // prevent #3D object shifting
                threeDStack.Children.Add(noteBorder);

                // first table and 3d view
                // 2 columns page for pump page
                var rowGrid = new Grid
                {
                    Width = totalWidthDip,
                    Height = heightDip,
                    Margin = new Thickness(0)
                };
                // Column order matters: 0 is the table, 1 is the empty gap, 2 is the 3D and note
                // stack. The SetColumn calls below rely on these indexes.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(colWidthDip) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gapDip) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(colWidthDip3D) });

                Grid.SetColumn(datagridScrollViewer, 0);
                rowGrid.Children.Add(datagridScrollViewer);

                Grid.SetColumn(threeDStack, 2);
                rowGrid.Children.Add(threeDStack);

                doc.Blocks.Add(new BlockUIContainer(rowGrid)
                {
                    Margin = new Thickness(0, 0, 0, MmToDip(2))
                });

                // Curve - directly on FlowDocument (FlowDocument) page
                var pumpCurveModel = BuildPumpCurveModel(pumpItem);

                double plotWidthDip = totalWidthDip;          // same width as other blocks
                double plotHeightDip = MmToDip(120);     // 120 mm height

                var curvePlotView = CreatePlotView(pumpCurveModel, plotWidthDip, plotHeightDip);

                doc.Blocks.Add(new BlockUIContainer(new Border
                {
                    Width = plotWidthDip,
                    Height = plotHeightDip,
                    Background = Brushes.White,
                    Child = curvePlotView
                })
                { Margin = new Thickness(0, 0, 0, MmToDip(2)) });
            }

        }

    #endregion


    #region ========== Memory management for PumpCurveXps ==========
        /// <summary>
        /// Builds a three-axis chart: flow on the bottom, head on the left, efficiency on the
        /// right. It shows the measured points, the fitted cubic curves and the normal operating
        /// point.
        /// </summary>
        private OxyPlot.PlotModel BuildPumpCurveModel(DrawingItem pumpItem)
        {
            // Read pump points (index 1210..1219 for flow, 1220..1229 for head, 1230..1239 for efficiency)
            var flowPoints = new List<double>();
            var headPoints = new List<double>();
            var effiPoints = new List<double>();

            // A point is used only when its flow parses. Head and efficiency that do not parse
            // become NaN placeholders, so the three lists stay index-aligned.
            for (int i = 0; i < 10; i++)
            {
                if (double.TryParse(pumpItem.Data[1210 + i], out double flow))
                {
                    flowPoints.Add(flow);
                    headPoints.Add(double.TryParse(pumpItem.Data[1220 + i], out double head) ? head : double.NaN);
                    effiPoints.Add(double.TryParse(pumpItem.Data[1230 + i], out double eff) ? eff : double.NaN);
                }
            }

            // HEAD axis range from actual data only
            var headValues = headPoints.Where(v => !double.IsNaN(v)).ToList();

            // One-point / operating point (normal/rated)
            var connectionItem = AllItems.FirstOrDefault(conn =>
                conn.Data[0].StartsWith("CON") &&
                conn.Data[1].StartsWith("prli") &&
                conn.Data.Count > 382 &&
                conn.Data[382] == pumpItem.Data[2]);

            // Caracteristic curve: axis hint + one-point first (so auto-fit includes it)
            double? qN_hint = null;
            double? hN_hint = null;

            // Pump Normal Flow => axis extent hint
            double normalFlow = CalculationHelper.ToDouble(
            connectionItem?.Data.Count > 26 ? connectionItem.Data[26] : "<empty>");
            // A missing connection or field falls back to "<empty>"; a NaN result is treated as
            // "no normal point" and neither widens the axis nor draws a marker.
            if (!double.IsNaN(normalFlow)) qN_hint = normalFlow;
            double normalHead = CalculationHelper.ToDouble(pumpItem.Data.Count > 1108 ? pumpItem.Data[1108] : "<empty>");
            if (!double.IsNaN(normalHead)) hN_hint = normalHead;

            // Axis Extent only from: pump's curve points + the one-point normal
            double qMin = flowPoints.Count > 0 ? flowPoints.Min() : 0;
            double qMax = flowPoints.Count > 0 ? flowPoints.Max() : 100;
            if (qN_hint.HasValue)
            {
                qMin = Math.Min(qMin, qN_hint.Value);
                qMax = Math.Max(qMax, qN_hint.Value);
            }
            // When all values are equal or absent, the range would have zero width, so it is
            // widened by 10. Example: a single flow of 50 gives 50..60, and after 5% padding
            // 49.5..60.5.
            if (qMax <= qMin) qMax = qMin + 10;           // safety (avoid 0-width range)
            // Each side is padded by 5% of the span. Example: flow 0..200 gives a 10 padding, so
            // the axis runs -10..210.
            double qPad = (qMax - qMin) * 0.05;    // 5% padding
            qMin -= qPad;
            qMax += qPad;

            double hMin = headValues.Count > 0 ? headValues.Min() : 0;
            double hMax = headValues.Count > 0 ? headValues.Max() : 100;
            if (hN_hint.HasValue)
            {
                hMin = Math.Min(hMin, hN_hint.Value);
                hMax = Math.Max(hMax, hN_hint.Value);
            }
            // Same zero-width guard as for flow. With no head data the axis falls back to 0..100
            // before padding.
            if (hMax <= hMin) hMax = hMin + 10;
            double hPad = (hMax - hMin) * 0.05;
            hMin -= hPad;
            hMax += hPad;

            // Axis labels (use user's units from settings)
            string unit_Q = AppSettings.GlobalProjectData.UserSetItem.Data[1010];
            string unit_DH = AppSettings.GlobalProjectData.UserSetItem.Data[1016];

            // Curve chart: chart window object (setting axis & data range, name, marking, font..)
            var model = new PlotModel
            {
                Title = $"Pump Performance Curve",
                TitleFont = "Segoe UI Semibold",
                TitleFontSize = 18,
            };

            // Curve chart: axes setting
            // Setting Chart Axis setting - AXIS 1 : BOTTOM; X, Q: Flow
            var xAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = $"Capacity ({unit_Q})",
                Minimum = qMin,
                Maximum = qMax,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.None
            };

            // Setting Chart Axis setting - AXIS 2 : LEFT; Y, dh : Head
            var yHeadAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = $"Head ({unit_DH})",
                Key = "HeadAxis",
                Minimum = hMin,
                Maximum = hMax,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.None
            };

            // Setting Chart Axis setting - AXIS 3 : RIGHT; Eff : Efficiency 
            var yEffAxis = new LinearAxis
            {
                Position = AxisPosition.Right,
                Title = "Efficiency [%]",
                Key = "EffAxis",
                Minimum = 0,
                Maximum = 100,
                MajorGridlineStyle = LineStyle.Dash,
                MinorGridlineStyle = LineStyle.None
            };

            // Curve chart: chart-axis setting: add up all chart setting 3 axies
            model.Axes.Add(xAxis);
            model.Axes.Add(yHeadAxis);
            model.Axes.Add(yEffAxis);

            // Curve chart: adding up data 4 lines (draw point : head, efficiency) * 2 (original/Fitted)
            // Original points: 1210~1239
            // Fitted curve parameters: 1193~1196 efficiency, 1197~1200 head
            var points_H = new ScatterSeries
            {
                Title = "Head (Input)",
                YAxisKey = "HeadAxis",
                MarkerType = MarkerType.Circle,
                MarkerFill = OxyColors.Blue,
                MarkerSize = 3
            };
            var points_Eff = new ScatterSeries
            {
                Title = "Efficiency (Input)",
                YAxisKey = "EffAxis",
                MarkerType = MarkerType.Circle,
                MarkerFill = OxyColors.Red,
                MarkerSize = 3
            };
            var curve_H = new LineSeries
            {
                Title = "Head (a·Q³ + b·Q² + c·Q + d)",
                YAxisKey = "HeadAxis",
                MarkerType = MarkerType.None,
                LineStyle = LineStyle.Solid,
                StrokeThickness = 2,
                Color = OxyColors.DarkBlue
            };
            var curve_Eff = new LineSeries
            {
                Title = "Efficiency (a·Q³ + b·Q² + c·Q + d)",
                YAxisKey = "EffAxis",
                MarkerType = MarkerType.None,
                LineStyle = LineStyle.Dash,
                StrokeThickness = 2,
                Color = OxyColors.DarkRed
            };

            // Curve chart: adding data into the loaded 4 lines
            // Curve chart: original data points
            for (int i = 0; i < flowPoints.Count; i++)
            {
                double X = flowPoints[i];
                if (!double.IsNaN(headPoints[i]))
                    points_H.Points.Add(new ScatterPoint
                        (X, headPoints[i]));
                if (!double.IsNaN(effiPoints[i]))
                    points_Eff.Points.Add(new ScatterPoint
                        (X, effiPoints[i]));
            }

            // Fit: load a,b,c,d -> calc y with given x(Q)
            bool eff_Ok = double.TryParse(pumpItem.Data[1193], out double Ea)
                            & double.TryParse(pumpItem.Data[1194], out double Eb)
                            & double.TryParse(pumpItem.Data[1195], out double Ec)
                            & double.TryParse(pumpItem.Data[1196], out double Ed);
            // The non-short-circuit & makes every TryParse run. This is needed because C# requires
            // all out variables to be definitely assigned, even when an earlier parse fails.
            bool head_Ok = double.TryParse(pumpItem.Data[1197], out double HDa)
                            & double.TryParse(pumpItem.Data[1198], out double HDb)
                            & double.TryParse(pumpItem.Data[1199], out double HDc)
                            & double.TryParse(pumpItem.Data[1200], out double HDd);
            // Curve chart: fitted curve adding (calculated with given Q - make fitted curve with Equations)
            if ((eff_Ok || head_Ok) && flowPoints.Count >= 2)
            {
                int steps = 100;
                double minQ = qMin;      
                double maxQ = qMax;      
                if (steps < 2) steps = 2;
                // The 100 samples cover the padded axis range, so the fitted lines run from edge
                // to edge of the plot. Example: an axis of -10..210 gives a step of 220/99 ≈ 2.22.
                double spanQ = (maxQ - minQ) / (steps - 1);

                for (int s = 0; s < steps; s++)
                {
                    double q = minQ + spanQ * s;
                    // Values that are almost zero are snapped to exactly 0, so the sample nearest
                    // the origin evaluates the polynomial at Q = 0.
                    if (Math.Abs(q) < 1e-12) q = 0;

                    // The coefficients work on flow in the base unit. Displayed Q is divided by
                    // the "LVflow" factor before evaluation, while the point is still plotted at
                    // the displayed q.
                    double X = q / UnitSettingWindow.GetA("LVflow");
                    //Fit-line adding - flow and efficiency
                    if (eff_Ok)
                    {
                        double effVal =
                            Ea * Math.Pow(X, 3) +
                            Eb * Math.Pow(X, 2) +
                            Ec * X + Ed;
                        curve_Eff.Points.Add(new DataPoint(q, effVal));
                    }
                    //Fit-line adding - flow and head
                    if (head_Ok)
                    {
                        // Head from the polynomial is in the base length unit and is scaled by the
                        // "Elevation" factor to match the head axis. Efficiency gets no scaling
                        // because its axis is a fixed 0..100 %.
                        double headVal =
                            (HDa * Math.Pow(X, 3) +
                             HDb * Math.Pow(X, 2) +
                             HDc * X + HDd) * UnitSettingWindow.GetA("Elevation");
                        curve_H.Points.Add(new DataPoint(q, headVal));
                    }
                }
            }

            // Curve chart: placing 4 lines added curve chart
            model.Series.Add(points_H);
            model.Series.Add(points_Eff);
            model.Series.Add(curve_Eff);
            model.Series.Add(curve_H);

            // Curve chart: Add Operation point setting (showing pointer + Values(Q, H...) + Dash lines
            if (!double.IsNaN(normalFlow) && !double.IsNaN(normalHead))
            {
                // The marker is drawn only when both normal flow and normal head are known,
                // because a point with one NaN coordinate cannot be placed.
                var pumpNormalPoint = new OxyPlot.Annotations.PointAnnotation
                {
                    X = normalFlow,
                    Y = normalHead,
                    Shape = MarkerType.Circle,
                    Size = 6,
                    Text = $"Q = {normalFlow:F1} {unit_Q}\nH = {normalHead:F1} {unit_DH}",
                    TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                    TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom,
                    Layer = OxyPlot.Annotations.AnnotationLayer.AboveSeries
                };
                model.Annotations.Add(pumpNormalPoint);

                // Operation point - horizontal line: on the operating point (from the axis to point)
                model.Annotations.Add(new OxyPlot.Annotations.LineAnnotation
                {
                    Type = OxyPlot.Annotations.LineAnnotationType.Horizontal,
                    Y = normalHead,
                    MaximumX = normalFlow,
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1,
                    Layer = OxyPlot.Annotations.AnnotationLayer.AboveSeries
                });

                // Operation point - vertical line: on the operating point (from the axis to point)
                model.Annotations.Add(new OxyPlot.Annotations.LineAnnotation
                {
                    Type = OxyPlot.Annotations.LineAnnotationType.Vertical,
                    X = normalFlow,
                    MaximumY = normalHead,
                    LineStyle = LineStyle.Dash,
                    StrokeThickness = 1,
                    Layer = OxyPlot.Annotations.AnnotationLayer.AboveSeries
                });
            }

            return model;
        }

        /// <summary>
        /// Also sets the model background to white, so the exported chart never shows through to
        /// the page colour.
        /// </summary>
        private static OxyPlot.Wpf.PlotView CreatePlotView(OxyPlot.PlotModel model, double widthDip, double heightDip)
        {
            model.Background = OxyColors.White;

            var pv = new OxyPlot.Wpf.PlotView
            {
                Model = model,
                Width = widthDip,
                Height = heightDip,
                Background = Brushes.White,
                IsHitTestVisible = false
            };

            // Measure/arrange so export/preview render correctly
            pv.Measure(new System.Windows.Size(widthDip, heightDip));
            pv.Arrange(new System.Windows.Rect(0, 0, widthDip, heightDip));
            pv.UpdateLayout();
            pv.InvalidatePlot(true);

            return pv;
        }

        // Call this when the report window is closed, to release the kept XPS packages
        static void ReleasePumpCurveXpsKeep()
        {
            // The packages are removed from PackageStore before the documents are disposed, so no
            // registered URI is left pointing to a closed package.
            foreach (var uri in _pumpCurveXpsKeepUris)
                System.IO.Packaging.PackageStore.RemovePackage(uri);
            _pumpCurveXpsKeepUris.Clear();

            foreach (var d in _pumpCurveXpsKeep)
                d.Dispose();
            _pumpCurveXpsKeep.Clear();
        }
    #endregion


    }
}
