/*
 * Builds per-item detail pages for a printed report and appends them to the caller's FlowDocument.
 * Each item whose Data[1] starts with "hdru" or "tank" gets its own page: a bold title, then one
 * grid. The grid holds a data table, inlet and outlet condition tables, an off-screen 3D capture
 * or a failure notice, and a note box. Both page builders walk AllItems, stop on the shared
 * _buildCts, and step the shared progress tracker once per item. The static helpers classify items
 * and read raw values from fixed Data indices, and TryCreateOverall3DMaterial chooses an item's 3D
 * material, borrowing a parent pipe's material for "wayp" items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps.Packaging;
using OBLELIX.Helpers;
using OBLELIX.Models;
using ReportWindowMessageBox = System.Windows.MessageBox;
using ReportWindowPoint = System.Windows.Point;
using Thw = HelixToolkit.Wpf.SharpDX;

namespace OBLELIX
{
    public partial class reportWindow : Window
    {
        void AddHdruDetailPage(FlowDocument doc, AppProgressTracker prog)
        {
            // The Count > 2 filter guarantees that Data[0], Data[1] and Data[2] exist for every
            // item used below. The StartsWith call here is case-sensitive, unlike the
            // OrdinalIgnoreCase checks in the helpers further down.
            var hdruItems = AllItems
                .Where(i => i.Data.Count > 2 && i.Data[1].StartsWith("hdru"))
                .ToList();

            // total and idx feed only the progress text. idx is reported before it is incremented,
            // so with 3 items the messages read (0/3), (1/3) and (2/3), never (3/3).
            int total = hdruItems.Count;
            int idx = 0;
            foreach (var hdruItem in hdruItems)
            {
                var hdruName = hdruItem.Data[2];
                // Cancellation is checked once per item, before any work on it. The exception
                // leaves doc holding the pages already added for earlier items. When _buildCts is
                // null, the build cannot be cancelled here.
                if (_buildCts?.IsCancellationRequested == true) throw new OperationCanceledException();
                // Each item advances the tracker by exactly one step, so the steps used equal
                // hdruItems.Count.
                prog.ReportTask($"Capturing Horizontal Drum 3D preview... ({idx}/{total})");
                prog.StepTask("Generating Horizontal Drum Detail: " + hdruName, 1);

                // BreakPageBefore puts every item's title at the top of a new page, including the
                // first item's.
                var titlePara = new Paragraph(
                    new Run("Drum Name : " + hdruName))
                {
                    FontSize = 12,
                    FontFamily = new FontFamily("Arial"),
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, MmToDip(3)),
                    BreakPageBefore = true
                };
                doc.Blocks.Add(titlePara);

                // The grid below gets exactly this width. The image and note boxes are sized at
                // 99% of it, and the two columns take 50% and 49% of what remains after the gap.
                // For example, with a printable width of 700 and a gap of 8, the left column is
                // 346 and the right column is 339.08. The three columns then total 693.08, about
                // 1% short of the grid width.
                double printableWidthDip = A4Width - MmToDip(10);
                double leftSectionHeightDip = MmToDip(95);

                double gapDip = MmToDip(2);
                double leftColumnWidthDip = (printableWidthDip - gapDip) * 0.50;
                double rightColumnWidthDip = (printableWidthDip - gapDip) * 0.49;  // sisa

                // The drum page reads its data table from hdruR1VM (the tank page from tankR1VM).
                // When the item's id is not one of its columns, the first column is shown instead, so
                // a page for an unknown id still shows data rather than an empty table. An empty
                // ColumnNames gives an empty name list.
                var vm = hdruR1VM;
                var namesForMatrixTables = vm.ColumnNames.Contains(hdruItem.Data[0])
               ? new List<string> { hdruItem.Data[0] }
               : vm.ColumnNames.Take(1).ToList();

                double labelWidthDip = 220;
                double valueWidthDip = 60;
                double unitWidthDip = 90;

                // The label, value and unit widths are passed straight through, so the table's own
                // layout depends on them and not on leftColumnWidthDip. The margin is zeroed so
                // the table sits flush inside its viewer.
                var matrixSection = MakeMatrixTable(
                    vm,
                    namesForMatrixTables,
                    labelWidthDip,
                    valueWidthDip,
                    unitWidthDip);

                matrixSection.Margin = new Thickness(0);

                // Creates the two row lists that ConditionGridsAddRows then fills from this item.
                // They must be created first because they are out parameters. An empty list later
                // suppresses its whole inlet or outlet table.
                ConditionGridsInitial(out var rowsFromIndex25, out var rowsFromIndex29);

                ConditionGridsAddRows(hdruItem, rowsFromIndex25, rowsFromIndex29);


                // PagePadding 0 removes the FlowDocument's default padding. An infinite
                // ColumnWidth keeps the content in one column instead of letting the document
                // split it into several columns across the viewer width.
                var matrixDoc = new FlowDocument
                {
                    PagePadding = new Thickness(0),
                    ColumnWidth = double.PositiveInfinity,
                    Background = Brushes.Transparent
                };

                matrixDoc.Blocks.Add(matrixSection);

                var conditionDoc = new FlowDocument
                {
                    PagePadding = new Thickness(0),
                    ColumnWidth = double.PositiveInfinity,
                    Background = Brushes.Transparent
                };

                // The inlet table is added only when it has rows, so an item with no inlet rows
                // shows just the outlet table, or nothing.
                if (rowsFromIndex25.Count > 0)
                {
                    var inletSection = MakeNozzleConditionTable(
                        "Inlet Conditions",
                        rowsFromIndex25,
                        rightColumnWidthDip);

                    conditionDoc.Blocks.Add(inletSection);

                }

                if (rowsFromIndex29.Count > 0)
                {
                    // An empty spacer paragraph separates the outlet table from the inlet table.
                    // It is added even when no inlet table precedes it.
                    conditionDoc.Blocks.Add(new Paragraph(new Run(""))
                    {
                        Margin = new Thickness(0, MmToDip(0), 0, 0)
                    });
                    var outletSection = MakeNozzleConditionTable(
                        "Outlet Conditions",
                        rowsFromIndex29,
                        rightColumnWidthDip);

                    // OUTLET right col
                    conditionDoc.Blocks.Add(outletSection);

                }

                // Each FlowDocument is shown through a scroll viewer so it can sit in a Grid cell.
                // Hiding the scroll bars and turning off hit testing make it behave as static
                // printed content.
                FlowDocumentScrollViewer matrixViewer = new FlowDocumentScrollViewer
                {
                    Document = matrixDoc,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    IsHitTestVisible = false,
                    // Ubah lebar menjadi kolom kiri
                    Width = leftColumnWidthDip,
                    Background = Brushes.Transparent,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };
                // A NaN height is WPF's Auto, so the viewer takes its height from its content and
                // the row.
                matrixViewer.Height = double.NaN;

                FlowDocumentScrollViewer conditionViewer = new FlowDocumentScrollViewer
                {
                    Document = conditionDoc,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    IsHitTestVisible = false,
                    Width = leftColumnWidthDip,
                    Background = Brushes.Transparent,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };
                conditionViewer.Height = double.NaN;

                // The requested display size goes through GetReport3DCaptureSize, and the returned
                // w and h are used only for the capture. The Image element below is still sized to
                // the display box.
                var (w, h) = GetReport3DCaptureSize((A4Width - MmToDip(10)) * 0.99, leftSectionHeightDip);
                // Capture3D_Offscreen_Blocking runs once per item, with the same "South" argument
                // for both drums and tanks. A null result is the only case that leads to the
                // failure notice.
                var cap = Capture3D_Offscreen_Blocking(hdruItem, w, h,"South");
                System.Windows.Controls.Image img;

                UIElement imageOrPlaceholder;

                // Stretch.Uniform fits the capture inside the box without changing its aspect
                // ratio. Any leftover space stays empty inside the gray border.
                if (cap != null)
                {
                    img = new System.Windows.Controls.Image
                    {
                        Source = cap,
                        Width = (A4Width - MmToDip(10)) * 0.99,
                        Height = leftSectionHeightDip,
                        Stretch = Stretch.Uniform,
                        SnapsToDevicePixels = true
                    };

                    var imgContainer = new Border
                    {
                        Width = (A4Width - MmToDip(10)) * 0.99,
                        Height = leftSectionHeightDip,
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(0.5),
                        Padding = new Thickness(0),
                        Margin = new Thickness(0),
                        Child = img
                    };

                    imageOrPlaceholder = imgContainer;
                }
                else
                {
                    // The failure notice takes the same width and height as the image box, so a
                    // failed capture does not shift the note box or change the page layout.
                    var errorText = new TextBlock
                    {
                        Text = "3D Preview capture failed. Please try again.",
                        FontFamily = new FontFamily("Arial"),
                        FontSize = 9,
                        Foreground = Brushes.Gray,
                        TextWrapping = TextWrapping.Wrap
                    };

                    var errorContainer = new Border
                    {
                        Width = (A4Width - MmToDip(10)) * 0.99,
                        Height = leftSectionHeightDip,
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(0.5),
                        Padding = new Thickness(4),
                        Margin = new Thickness(0),
                        Child = errorText
                    };

                    imageOrPlaceholder = errorContainer;
                }

                // ===== Catatan / remark box di bawah =====
                string noteText = "Note\n" + (hdruItem.Data.Count > 202 ? hdruItem.Data[202] : "");

                // The note body comes from Data[202] only when Data has at least 203 entries.
                // Otherwise the box shows just the "Note" heading. The height is fixed, so a long
                // note wraps and may not fit the box.
                var noteBox = new Border
                {
                    Width = (A4Width - MmToDip(10)) * 0.99,
                    Height = MmToDip(60),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(5),
                    Margin = new Thickness(0, MmToDip(2), 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = noteText,
                        FontFamily = new FontFamily("Arial"),
                        FontSize = 10,
                        TextWrapping = TextWrapping.Wrap
                    }
                };

                // The grid width is set explicitly and not stretched, so the column widths
                // computed above are what the page actually gets.
                var detailGrid = new Grid
                {
                    Width = printableWidthDip,
                    Margin = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };

                // ROW definitions: number and height must match images + notes
                detailGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(400) });
                // Row 0 is fixed for the tables, while rows 1 and 2 size to the image box and the
                // note box. Both boxes have explicit heights, so those rows do too.
                detailGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                detailGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // COLUMN definitions:
                //  0 = left column (matrix table)
                //  1 = gap
                //  2 = right column (condition tables)
                detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftColumnWidthDip) });
                detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gapDip) });
                detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rightColumnWidthDip) });

                // LEFT column: matrix table — row 0, col 0
                Grid.SetRow(matrixViewer, 0);
                Grid.SetColumn(matrixViewer, 0);
                // The condition viewer goes in column 2, with column 1 left empty as the gap. It
                // is given the left column's width, not rightColumnWidthDip.
                detailGrid.Children.Add(matrixViewer);

                Grid.SetRow(conditionViewer, 0);
                Grid.SetColumn(conditionViewer, 2);
                detailGrid.Children.Add(conditionViewer);

                // 3D image — row 1, spanning all columns
                Grid.SetRow(imageOrPlaceholder, 1);
                Grid.SetColumn(imageOrPlaceholder, 0);
                // A span of 3 makes the image and the note stretch across both columns and the
                // gap.
                Grid.SetColumnSpan(imageOrPlaceholder, 3);
                detailGrid.Children.Add(imageOrPlaceholder);

                // NOTE box below, row 2
                Grid.SetRow(noteBox, 2);
                Grid.SetColumn(noteBox, 0);
                Grid.SetColumnSpan(noteBox, 3);
                detailGrid.Children.Add(noteBox);

                // A BlockUIContainer places the grid into the document's block flow right after
                // this item's title paragraph. That keeps the title and the grid on the same page
                // start.
                doc.Blocks.Add(new BlockUIContainer(detailGrid)
                {
                    Margin = new Thickness(0)
                });

                // Incremented only after the page is fully added, so the next progress message
                // counts completed items.
                idx++;
            }

        }


        void AddTankDetailPage(FlowDocument doc, AppProgressTracker prog)
        {
            // Follows the same steps and layout as AddHdruDetailPage, selecting items whose
            // Data[1] starts with "tank".
            var tankItems = AllItems
                .Where(i => i.Data.Count > 2 && i.Data[1].StartsWith("tank"))
                .ToList();

            int total1 = tankItems.Count;
            int idx1 = 0;
            foreach (var tankItem in tankItems)
            {
                var tankName = tankItem.Data[2];
                // As on the drum pages, cancellation is checked before each tank's page and
                // discards no page that was already added.
                if (_buildCts?.IsCancellationRequested == true) throw new OperationCanceledException();
                prog.ReportTask($"Capturing Tank 3D preview... ({idx1}/{total1})");
                prog.StepTask("Generating Tank Detail: " + tankName, 1);

                var titlePara = new Paragraph(
                    new Run("Tank Name : " + tankName))
                {
                    FontSize = 12,
                    FontFamily = new FontFamily("Arial"),
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, MmToDip(3)),
                    BreakPageBefore = true                       // ⬅️ pindah halaman di sini
                };
                doc.Blocks.Add(titlePara);
                double printableWidthDip = A4Width - MmToDip(10);
                double leftSectionHeightDip = MmToDip(95);
                double gapDip = MmToDip(2);
                double leftColumnWidthDip = (printableWidthDip - gapDip) * 0.50;
                double rightColumnWidthDip = (printableWidthDip - gapDip) * 0.49;  // sisa

                // The data table reads from tankR1VM. When the item's id is not one of its
                // columns, the first column is used. An empty ColumnNames leaves the name list
                // empty.
                var vm = tankR1VM;
                var namesForMatrixTables = vm.ColumnNames.Contains(tankItem.Data[0])
               ? new List<string> { tankItem.Data[0] }
               : vm.ColumnNames.Take(1).ToList();

                double labelWidthDip = 220;
                double valueWidthDip = 60;
                double unitWidthDip = 90;

                var matrixSection = MakeMatrixTable(
                    vm,
                    namesForMatrixTables,
                    labelWidthDip,
                    valueWidthDip,
                    unitWidthDip);

                matrixSection.Margin = new Thickness(0);

                // Row lists are created fresh for each tank, so conditions never carry over from
                // one item to the next.
                ConditionGridsInitial(out var rowsFromIndex25, out var rowsFromIndex29);

                ConditionGridsAddRows(tankItem, rowsFromIndex25, rowsFromIndex29);


                var matrixDoc = new FlowDocument
                {
                    PagePadding = new Thickness(0),
                    ColumnWidth = double.PositiveInfinity,
                    Background = Brushes.Transparent
                };

                matrixDoc.Blocks.Add(matrixSection);

                var conditionDoc = new FlowDocument
                {
                    PagePadding = new Thickness(0),
                    ColumnWidth = double.PositiveInfinity,
                    Background = Brushes.Transparent
                };

                // INLET
                if (rowsFromIndex25.Count > 0)
                {
                    var inletSection = MakeNozzleConditionTable(
                        "Inlet Conditions",
                        rowsFromIndex25,
                        rightColumnWidthDip);

                    conditionDoc.Blocks.Add(inletSection);
                }

                // OUTLET
                if (rowsFromIndex29.Count > 0)
                {
                    conditionDoc.Blocks.Add(new Paragraph(new Run(""))
                    {
                        Margin = new Thickness(0, MmToDip(0), 0, 0)
                    });
                    var outletSection = MakeNozzleConditionTable(
                        "Outlet Conditions",
                        rowsFromIndex29,
                        rightColumnWidthDip);

                    conditionDoc.Blocks.Add(outletSection);
                }

                FlowDocumentScrollViewer matrixViewer = new FlowDocumentScrollViewer
                {
                    Document = matrixDoc,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    IsHitTestVisible = false,
                    Width = leftColumnWidthDip,
                    Background = Brushes.Transparent,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };
                matrixViewer.Height = double.NaN;

                FlowDocumentScrollViewer conditionViewer = new FlowDocumentScrollViewer
                {
                    Document = conditionDoc,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    IsHitTestVisible = false,
                    Width = leftColumnWidthDip,
                    Background = Brushes.Transparent,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                };

                conditionViewer.Height = double.NaN;
                // The capture uses the same size, view argument and null handling as the drum
                // pages.
                var (w, h) = GetReport3DCaptureSize((A4Width - MmToDip(10)) * 0.99, leftSectionHeightDip);
                var cap = Capture3D_Offscreen_Blocking(tankItem, w, h,"South");
                System.Windows.Controls.Image img;

                UIElement imageOrPlaceholder;

                if (cap != null)
                {
                    img = new System.Windows.Controls.Image
                    {
                        Source = cap,
                        Width = (A4Width - MmToDip(10)) * 0.99,
                        Height = leftSectionHeightDip,
                        Stretch = Stretch.Uniform,
                        SnapsToDevicePixels = true
                    };

                    var imgContainer = new Border
                    {
                        Width = (A4Width - MmToDip(10)) * 0.99,
                        Height = leftSectionHeightDip,
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(0.5),
                        Padding = new Thickness(0),
                        Margin = new Thickness(0),
                        Child = img
                    };

                    imageOrPlaceholder = imgContainer;
                }
                else
                {
                    var errorText = new TextBlock
                    {
                        Text = "3D Preview capture failed. Please try again.",
                        FontFamily = new FontFamily("Arial"),
                        FontSize = 9,
                        Foreground = Brushes.Gray,
                        TextWrapping = TextWrapping.Wrap
                    };

                    var errorContainer = new Border
                    {
                        Width = (A4Width - MmToDip(10)) * 0.99,
                        Height = leftSectionHeightDip,
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(0.5),
                        Padding = new Thickness(4),
                        Margin = new Thickness(0),
                        Child = errorText
                    };

                    imageOrPlaceholder = errorContainer;
                }
                // ===== Catatan / remark box di bawah =====
                string noteText = "Note\n" + (tankItem.Data.Count > 202 ? tankItem.Data[202] : "");

                // As on the drum pages, Data[202] is read only when Data holds at least 203
                // entries.
                var noteBox = new Border
                {
                    Width = (A4Width - MmToDip(10)) * 0.99,
                    Height = MmToDip(60),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(5),
                    Margin = new Thickness(0, MmToDip(2), 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = noteText,
                        FontFamily = new FontFamily("Arial"),
                        FontSize = 10,
                        TextWrapping = TextWrapping.Wrap
                    }
                };

                var detailGrid = new Grid
                {
                    Width = printableWidthDip,
                    Margin = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };

                // ROW definitions: number and height must match images + notes
                detailGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(400) });
                detailGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                detailGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // COLUMN definitions:
                //  0 = left column (matrix table)
                //  1 = gap
                //  2 = right column (condition tables)
                detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftColumnWidthDip) });
                detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gapDip) });
                detailGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rightColumnWidthDip) });

                // LEFT column: matrix table — row 0, col 0
                Grid.SetRow(matrixViewer, 0);
                Grid.SetColumn(matrixViewer, 0);
                detailGrid.Children.Add(matrixViewer);

                Grid.SetRow(conditionViewer, 0);
                Grid.SetColumn(conditionViewer, 2);
                detailGrid.Children.Add(conditionViewer);

                // 3D image — row 1, spanning all columns
                Grid.SetRow(imageOrPlaceholder, 1);
                Grid.SetColumn(imageOrPlaceholder, 0);
                Grid.SetColumnSpan(imageOrPlaceholder, 3);
                detailGrid.Children.Add(imageOrPlaceholder);

                // NOTE box below, row 2
                Grid.SetRow(noteBox, 2);
                Grid.SetColumn(noteBox, 0);
                Grid.SetColumnSpan(noteBox, 3);
                detailGrid.Children.Add(noteBox);

                doc.Blocks.Add(new BlockUIContainer(detailGrid)
                {
                    Margin = new Thickness(0)
                });

                // Counts completed tank pages for the next progress message.
                idx1++;
            }

        }

        /// <summary>
        /// Returns true for an item whose Data[0] starts with "SHP" or "3DA", in any case. For
        /// example, "shp_01" passes and "CON_01" does not.
        /// </summary>
        private static bool IsReport3DShapeItem(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 2) return false;
            // Items that OffPageConnectionCore.IsOpc accepts are excluded before the type prefix
            // is checked, even if their Data[0] would match.
            if (OffPageConnectionCore.IsOpc(item)) return false;

            // A null Data[0] becomes an empty string and fails both prefixes, so it returns false
            // instead of throwing.
            var t = item.Data[0] ?? "";
            return t.StartsWith("SHP", StringComparison.OrdinalIgnoreCase)
                || t.StartsWith("3DA", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An item counts as a connector only when both parts match. Data[0] must start with "CON",
        /// and Data[1] must start with "prli" or "prnn", with case ignored in both.
        /// </summary>
        private static bool IsReport3DConnectorItem(DrawingItem item)
        {
            // Items with 382 or fewer Data entries are rejected outright, even though only Data[0]
            // and Data[1] are read.
            if (item?.Data == null || item.Data.Count <= 382) return false;
            var itemType = item.Data[0] ?? "";
            var typeCode = item.Data[1] ?? "";
            return itemType.StartsWith("CON", StringComparison.OrdinalIgnoreCase)
                && (typeCode.StartsWith("prli", StringComparison.OrdinalIgnoreCase)
                    || typeCode.StartsWith("prnn", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns 0 when the value at Data[122] is missing, blank, "&lt;empty&gt;" or unparseable.
        /// A stored zero therefore looks the same as a missing value.
        /// </summary>
        private static double GetReport3DPipeDiameter(DrawingItem item)
        {
            if (item?.Data == null || item.Data.Count <= 122) return 0;

            var raw = item.Data[122]?.Trim() ?? "";
            // Data[122] is trimmed before this check, so "  <empty> " also counts as empty.
            if (string.IsNullOrWhiteSpace(raw) || raw == "<empty>")
                return 0;

            // The invariant culture is tried first, so "12.5" gives 12.5 on any machine.
            // NumberStyles.Float does not allow thousands separators, so "12,5" fails this
            // attempt.
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                return parsed;

            // The current culture is the fallback. Under a culture with a comma decimal separator,
            // "12,5" then parses as 12.5.
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
                return parsed;

            return 0;
        }

        /// <summary>
        /// Checks the same two prefixes, case-insensitively, as the Data[1] part of
        /// IsReport3DConnectorItem.
        /// </summary>
        private static bool IsReportConnectorStylePipe(string typeCode)
        {
            return typeCode.StartsWith("prli", StringComparison.OrdinalIgnoreCase)
                || typeCode.StartsWith("prnn", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns whatever the chosen renderer returns. False with a null material and
        /// isTransparent false means no material could be made.
        /// </summary>
        private bool TryCreateOverall3DMaterial(DrawingItem item, out Thw.Material? material, out bool isTransparent)
        {
            // Both out values are reset first, so the early return below leaves them null and
            // false.
            material = null;
            isTransparent = false;
            // Data must have at least two entries, because Data[1] holds the type code that
            // decides which renderer is used.
            if (item?.Data == null || item.Data.Count <= 1) return false;

            var typeCode = item.Data[1] ?? "";
            // Pipe-style items get their material straight from Connector3DRenderer and never
            // reach the shape renderer.
            if (IsReportConnectorStylePipe(typeCode))
                return Connector3DRenderer.TryCreatePipeDisplayMaterial(item, out material, out isTransparent);

            // A "wayp" item tries to take the material of the pipe it belongs to. When no such
            // pipe is found, it falls through to the shape material.
            if (typeCode.StartsWith("wayp", StringComparison.OrdinalIgnoreCase))
            {
                // Data[91] holds the parent's id. When Data has 91 or fewer entries, the id is an
                // empty string.
                var parentPipeId = item.Data.Count > 91 ? (item.Data[91] ?? "") : "";
                // Picks the first item in AllItems whose Data[0] equals the parent id, ignoring
                // case, and whose Data[1] is pipe-style. Null items, and items with three or fewer
                // Data entries, are skipped.
                var parentPipe = AllItems.FirstOrDefault(x =>
                    x?.Data != null && x.Data.Count > 2
                    && string.Equals(x.Data[0], parentPipeId, StringComparison.OrdinalIgnoreCase)
                    && IsReportConnectorStylePipe(x.Data[1]));

                if (parentPipe != null)
                    return Connector3DRenderer.TryCreatePipeDisplayMaterial(parentPipe, out material, out isTransparent);
            }

            // Every item that is neither pipe-style nor resolved through a parent pipe, including
            // a "wayp" item without one, gets the shape renderer's material.
            return Shape3DRenderer.TryCreateShapeDisplayMaterial(item, out material, out isTransparent);
        }
    }
}
