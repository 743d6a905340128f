/*
 * Builds the report's printable content and prints it. Fixed row sets are loaded into several
 * matrix view models, and each enabled equipment type becomes a summary section in a body
 * FlowDocument, in a fixed order. Each summary is split into column chunks narrow enough for the
 * page width, and each chunk becomes a titled table. Building checks the shared `_buildCts`
 * between sections and throws `OperationCanceledException` to abandon the partial document.
 * Printing runs from either a button or a routed command and prints the paginator of a disposable
 * build scope. A separate helper moves the flow and annotation sheets into a sized grid and
 * returns a scope that owns their detach tokens.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;

namespace OBLELIX
{
    public partial class reportWindow : Window
    {
        #region add rows
        /// <summary>
        /// Clears the manual-valve model's rows first, so calling this again rebuilds the rows
        /// instead of appending duplicates. Each `AddRow` call adds one row for the "mvlv" prefix,
        /// keyed by the given number and resolved against `AllItems`. The order of the calls is the
        /// order of the rows in the printed table.
        /// </summary>
        void MvlvGridR1AddRows()
        {
            mvlvR1VM.Rows.Clear();
            mvlvR1VM.AddRow("mvlv", 2, AllItems);
            mvlvR1VM.AddRow("mvlv", 201, AllItems);

            mvlvR1VM.AddRow("mvlv", 1104, AllItems);
            mvlvR1VM.AddRow("mvlv", 1105, AllItems);
            mvlvR1VM.AddRow("mvlv", 1106, AllItems);
            mvlvR1VM.AddRow("mvlv", 1113, AllItems);
            mvlvR1VM.AddRow("mvlv", 1112, AllItems);
            mvlvR1VM.AddRow("mvlv", 1108, AllItems);
            mvlvR1VM.AddRow("mvlv", 1114, AllItems);
            mvlvR1VM.AddRow("mvlv", 1109, AllItems);
            mvlvR1VM.AddRow("mvlv", 1110, AllItems);
            mvlvR1VM.AddRow("mvlv", 1111, AllItems);
            mvlvR1VM.AddRow("mvlv", 1107, AllItems);
            mvlvR1VM.AddRow("mvlv", 1121, AllItems);
            mvlvR1VM.AddRow("mvlv", 1122, AllItems);
            mvlvR1VM.AddRow("mvlv", 1123, AllItems);
            mvlvR1VM.AddRow("mvlv", 1124, AllItems);
            mvlvR1VM.AddRow("mvlv", 1125, AllItems);

            mvlvR1VM.AddRow("mvlv", 997, AllItems);
            mvlvR1VM.AddRow("mvlv", 998, AllItems);
            mvlvR1VM.AddRow("mvlv", 1001, AllItems);
            mvlvR1VM.AddRow("mvlv", 999, AllItems);
            mvlvR1VM.AddRow("mvlv", 1000, AllItems);
            mvlvR1VM.AddRow("mvlv", 995, AllItems);
            mvlvR1VM.AddRow("mvlv", 996, AllItems);
            mvlvR1VM.AddRow("mvlv", 994, AllItems);
        }
        /// <summary>
        /// Same pattern as the manual-valve rows, but with the "flow" prefix and its own list of
        /// row keys. The list ends with 991.
        /// </summary>
        void FlowGridR1AddRows()
        {
            flowR1VM.Rows.Clear();
            flowR1VM.AddRow("flow", 2, AllItems);
            flowR1VM.AddRow("flow", 201, AllItems);

            flowR1VM.AddRow("flow", 1104, AllItems);
            flowR1VM.AddRow("flow", 1105, AllItems);
            flowR1VM.AddRow("flow", 1106, AllItems);
            flowR1VM.AddRow("flow", 1109, AllItems);
            flowR1VM.AddRow("flow", 1107, AllItems);
            flowR1VM.AddRow("flow", 1114, AllItems);
            flowR1VM.AddRow("flow", 1115, AllItems);

            flowR1VM.AddRow("flow", 997, AllItems);
            flowR1VM.AddRow("flow", 998, AllItems);
            flowR1VM.AddRow("flow", 1001, AllItems);
            flowR1VM.AddRow("flow", 999, AllItems);
            flowR1VM.AddRow("flow", 1000, AllItems);
            flowR1VM.AddRow("flow", 995, AllItems);
            flowR1VM.AddRow("flow", 996, AllItems);
            flowR1VM.AddRow("flow", 991, AllItems);
        }
        /// <summary>
        /// Uses the same key list as the flowmeter rows, without the final 991 row.
        /// </summary>
        void ChekGridR1AddRows()
        {
            chekR1VM.Rows.Clear();
            chekR1VM.AddRow("chek", 2, AllItems);
            chekR1VM.AddRow("chek", 201, AllItems);

            chekR1VM.AddRow("chek", 1104, AllItems);
            chekR1VM.AddRow("chek", 1105, AllItems);
            chekR1VM.AddRow("chek", 1106, AllItems);
            chekR1VM.AddRow("chek", 1109, AllItems);
            chekR1VM.AddRow("chek", 1107, AllItems);
            chekR1VM.AddRow("chek", 1114, AllItems);
            chekR1VM.AddRow("chek", 1115, AllItems);

            chekR1VM.AddRow("chek", 997, AllItems);
            chekR1VM.AddRow("chek", 998, AllItems);
            chekR1VM.AddRow("chek", 1001, AllItems);
            chekR1VM.AddRow("chek", 999, AllItems);
            chekR1VM.AddRow("chek", 1000, AllItems);
            chekR1VM.AddRow("chek", 995, AllItems);
            chekR1VM.AddRow("chek", 996, AllItems);
        }
        /// <summary>
        /// Uses the same key list as the flowmeter rows, including 991, under the "stra" prefix.
        /// </summary>
        void StraGridR1AddRows()
        {
            straR1VM.Rows.Clear();
            straR1VM.AddRow("stra", 2, AllItems);
            straR1VM.AddRow("stra", 201, AllItems);

            straR1VM.AddRow("stra", 1104, AllItems);
            straR1VM.AddRow("stra", 1105, AllItems);
            straR1VM.AddRow("stra", 1106, AllItems);
            straR1VM.AddRow("stra", 1109, AllItems);
            straR1VM.AddRow("stra", 1107, AllItems);
            straR1VM.AddRow("stra", 1114, AllItems);
            straR1VM.AddRow("stra", 1115, AllItems);

            straR1VM.AddRow("stra", 997, AllItems);
            straR1VM.AddRow("stra", 998, AllItems);
            straR1VM.AddRow("stra", 1001, AllItems);
            straR1VM.AddRow("stra", 999, AllItems);
            straR1VM.AddRow("stra", 1000, AllItems);
            straR1VM.AddRow("stra", 995, AllItems);
            straR1VM.AddRow("stra", 996, AllItems);
            straR1VM.AddRow("stra", 991, AllItems);
        }
        #endregion

        /// <summary>
        /// Reads one user setting and treats it as on only when its trimmed, upper-cased text
        /// starts with 'T'. So "true", " True " and "TRUE" are on, and so is any other text
        /// starting with t. A null entry becomes "" and is off, as are "false", "1" and blank text.
        /// </summary>
        static bool IsPrintOn(int dataIndex)
        {
            string s = (AppSettings.GlobalProjectData.UserSetItem.Data[dataIndex] ?? "").ToString().Trim().ToUpperInvariant();
            return s.Length > 0 && s[0] == 'T';
        }

        /// <summary>
        /// Converts millimetres to WPF device-independent units at 96 per inch and 25.4 mm per
        /// inch. For example, 10 mm gives about 37.8 and 18 mm gives about 68.0.
        /// </summary>
        private static double MmToDip(double mm) => mm * 96d / 25.4;

        /// <summary>
        /// Any paper size other than A3 uses the A4 portrait size. Any orientation other than
        /// Portrait swaps width and height, so an A3 landscape page is `A3Portrait` with its sides
        /// exchanged.
        /// </summary>
        private static Size GetReportPageSize(
            reportsetWindow.ReportPaperSize paperSize,
            reportsetWindow.ReportPageOrientation orientation)
        {
            Size basePage = paperSize == reportsetWindow.ReportPaperSize.A3 ? A3Portrait : A4Portrait;
            return orientation == reportsetWindow.ReportPageOrientation.Portrait
                ? basePage
                : new Size(basePage.Height, basePage.Width);
        }


        /// <summary>
        /// The button and the print command both go through `SafePrintReport`, so error handling is
        /// the same for both.
        /// </summary>
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            SafePrintReport();
        }
        /// <summary>
        /// Returns without building anything unless the dialog result is exactly true. Cancelling
        /// or closing the dialog yields false or null. Every catch shows a message box and returns,
        /// so a print failure never reaches the caller.
        /// </summary>
        private void SafePrintReport()
        {
            PrintDialog dlg = new PrintDialog();
            if (dlg.ShowDialog() != true) return;

            try
            {
                using ReportBuildScope printScope = BuildMergedPaginatorScope();
                // The build scope stays alive while `PrintDocument` consumes its paginator. The
                // `using` disposes the scope afterwards, including when printing throws into one
                // of the catches below.
                dlg.PrintDocument(printScope.Paginator, "PHASER ES Report");
            }
            catch (System.Runtime.CompilerServices.RuntimeWrappedException)
            {
                MessageBox.Show(
                    "The file may be in use (open), or there may be a permission/output path issue.",
                    "Print Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (PrintSystemException)
            {
                MessageBox.Show(
                    "Unable to print. The printer or printing system may have an issue.",
                    "Print Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show(
                    "You may not have permission to print, or the file may be read-only/locked.",
                    "Print Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (IOException)
            {
                MessageBox.Show(
                    "The file may be in use (open), or there may be an issue with the output path.",
                    "Print Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception)
            {
                // Catch clauses are matched top to bottom, so this general handler only receives
                // exceptions that none of the specific clauses above took.
                MessageBox.Show(
                    "Unable to print.",
                    "Print Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Print is enabled once the cover and body documents exist and no build is running.
        /// </summary>
        private void Report_PrintCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // `CanExecute` is re-queried by WPF, so print is disabled while a build is running and
            // enabled again when it finishes. Setting `Handled` stops the query from routing
            // further.
            e.CanExecute = _coverDoc != null && _bodyDoc != null && !_isBuildingReport;
            e.Handled = true;
        }

        private void Report_PrintCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Marks the command handled before printing, so the execution does not route on to
            // other handlers.
            e.Handled = true;
            SafePrintReport();
        }


        // ---------- helpers ----------

        private FlowDocument BuildCoverDocument()
        {
            // The cover always uses the A4 constants, whatever paper size or orientation is
            // selected elsewhere. An infinite `ColumnWidth` keeps the FlowDocument from splitting
            // text into several columns.
            var doc = new FlowDocument
            {
                PageWidth = A4Width,
                PageHeight = A4Height,
                PagePadding = new Thickness(20, 10, 20, 20),
                ColumnWidth = double.PositiveInfinity,
                Background = Brushes.White
            };

            // The title text comes from setting 350 and is centred, with a large bottom margin
            // that pushes the project block down the page.
            doc.Blocks.Add(new Paragraph(new Run(AppSettings.GlobalProjectData.UserSetItem.Data[350]))
            {
                FontSize = 25,
                FontWeight = FontWeights.Bold,
                FontFamily = new System.Windows.Media.FontFamily("Arial"),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 50, 0, 100)
            });

            // Five labelled values come from settings 351, 352, 353, 355 and 356; 354 is not read.
            // All five share one bold paragraph, indented 50 units from the left.
            doc.Blocks.Add(new Paragraph(new Run(
                $"Project Name : {AppSettings.GlobalProjectData.UserSetItem.Data[351]}\n" +
                $"Project No. : {AppSettings.GlobalProjectData.UserSetItem.Data[352]}\n" +
                $"Document No. : {AppSettings.GlobalProjectData.UserSetItem.Data[353]}\n" +
                $"Revision No. : {AppSettings.GlobalProjectData.UserSetItem.Data[355]}\n" +
                $"Date : {AppSettings.GlobalProjectData.UserSetItem.Data[356]}\n"
                ))
            {
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                FontFamily = new System.Windows.Media.FontFamily("Arial"),
                Margin = new Thickness(50, 0, 0, 0)
            });

            return doc;
        }

        /// <summary>
        /// Resets `_pageNo` to 2 before any section is added, because `BuildSectionTables`
        /// increments it once per column chunk. Summary sections are gated by odd setting indices
        /// from 1205 to 1239, and detail pages by 1212, 1216, 1218, 1220 and 1228. Every gate runs
        /// in fixed order, and a cancellation check follows each one.
        /// </summary>
        private FlowDocument BuildBodyDocument(AppProgressTracker prog)
        {
            _pageNo = 2;
            var doc = new FlowDocument
            {
                PageWidth = A4Width,
                PageHeight = A4Height,
                PagePadding = new Thickness(20, 0, 20, 20),
                ColumnWidth = double.PositiveInfinity,
                Background = Brushes.White
            };

            #region
            // Each summary gate announces the task, appends the section, then advances the tracker
            // by what `CountOrOne` returns for the same prefix. A disabled gate adds nothing and
            // does not step the tracker.
            if (IsPrintOn(1205))
            {
                prog.ReportTask("Creating Pipe (Newtonian) summary...");
                AddSection(doc, "Pipe Newtonian", prliR1VM);
                prog.StepTask("Pipe (Newtonian) summary completed", CountOrOne("prli"));
            }

            // When `_buildCts` is null, `?.` yields null, and null == true is false, so the build
            // continues. Throwing here discards the partially built document.
            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1207))
            {
                prog.ReportTask("Creating Pipe (Non-Newtonian) summary...");
                AddSection(doc, "Pipe Non-Newtonian", prnnR1VM);
                prog.StepTask("Pipe (Non-Newtonian) summary completed", CountOrOne("prnn"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1209))
            {
                prog.ReportTask("Creating Battery Limit summary...");
                AddSection(doc, "Battery Limit", batlR1VM);
                prog.StepTask("Battery Limit summary completed", CountOrOne("batl"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1211))
            {
                prog.ReportTask("Creating Pump summary...");
                AddSection(doc, "Pump", pumpR1VM);
                prog.StepTask("Pump summary completed", CountOrOne("pump"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1213))
            {
                prog.ReportTask("Creating Branch summary...");
                AddSection(doc, "Branch", branR1VM);
                prog.StepTask("Branch summary completed", CountOrOne("bran"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1215))
            {
                prog.ReportTask("Creating Vertical Drum summary...");
                AddSection(doc, "Vertical Drum", vdruR1VM);
                prog.StepTask("Vertical Drum summary completed", CountOrOne("vdru"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1217))
            {
                prog.ReportTask("Creating Horizontal Drum summary...");
                AddSection(doc, "Horizontal Drum", hdruR1VM);
                prog.StepTask("Horizontal Drum summary completed", CountOrOne("hdru"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1219))
            {
                prog.ReportTask("Creating Column summary...");
                AddSection(doc, "Column", coluR1VM);
                prog.StepTask("Column summary completed", CountOrOne("colu"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1221))
            {
                prog.ReportTask("Creating Compressor summary...");
                AddSection(doc, "Compressor", compR1VM);
                prog.StepTask("Compressor summary completed", CountOrOne("comp"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1223))
            {
                prog.ReportTask("Creating Heater summary...");
                AddSection(doc, "Heater", hetsR1VM);
                prog.StepTask("Heater summary completed", CountOrOne("hets"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1225))
            {
                prog.ReportTask("Creating Heat Exchanger summary...");
                AddSection(doc, "Heat Exchanger", hexrR1VM);
                prog.StepTask("Heat Exchanger summary completed", CountOrOne("hexr"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1227))
            {
                prog.ReportTask("Creating Tank summary...");
                AddSection(doc, "Tank", tankR1VM);
                prog.StepTask("Tank summary completed", CountOrOne("tank"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1229))
            {
                prog.ReportTask("Creating Control Valve summary...");
                AddSection(doc, "Control Valve", cvlvR1VM);
                prog.StepTask("Control Valve summary completed", CountOrOne("cvlv"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            // `flowR1VM` is the model whose rows `FlowGridR1AddRows` sets.
            if (IsPrintOn(1231))
            {
                prog.ReportTask("Creating Flowmeter summary...");
                AddSection(doc, "Flowmeter", flowR1VM);
                prog.StepTask("Flowmeter summary completed", CountOrOne("flow"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            // `mvlvR1VM` is the model whose rows `MvlvGridR1AddRows` sets.
            if (IsPrintOn(1233))
            {
                prog.ReportTask("Creating Manual Valve summary...");
                AddSection(doc, "Manual Valve", mvlvR1VM);
                prog.StepTask("Manual Valve summary completed", CountOrOne("mvlv"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            // `chekR1VM` is the model whose rows `ChekGridR1AddRows` sets.
            if (IsPrintOn(1235))
            {
                prog.ReportTask("Creating Check Valve summary...");
                AddSection(doc, "Check Valve", chekR1VM);
                prog.StepTask("Check Valve summary completed", CountOrOne("chek"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            // `straR1VM` is the model whose rows `StraGridR1AddRows` sets.
            if (IsPrintOn(1237))
            {
                prog.ReportTask("Creating Strainer summary...");
                AddSection(doc, "Strainer", straR1VM);
                prog.StepTask("Strainer summary completed", CountOrOne("stra"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1239))
            {
                prog.ReportTask("Creating Reducer summary...");
                AddSection(doc, "Reducer", reduR1VM);
                prog.StepTask("Reducer summary completed", CountOrOne("redu"));
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();
            #endregion


            #region Data Sheet
            // Detail pages depend on an item count rather than on a row model. With a count of
            // zero the tracker still moves by one step and nothing is added. Otherwise the tracker
            // is passed to the detail builder.
            if (IsPrintOn(1212))
            {
                int ct = CountByPrefix("pump");
                prog.ReportTask("Generating Pump details...");
                if (ct == 0)
                    prog.StepTask("Pump Detail (none)", 1);
                else
                    AddPumpDetailPage(doc, prog);
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1216))
            {
                int ct = CountByPrefix("vdru");
                prog.ReportTask("Generating Vertical Drum details...");
                if (ct == 0)
                    prog.StepTask("Vertical Drum Detail (none)", 1);
                else
                    AddVdruDetailPage(doc, prog);
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1218))
            {
                int ct = CountByPrefix("hdru");
                prog.ReportTask("Generating Horizontal Drum details...");
                if (ct == 0)
                    prog.StepTask("Horizontal Drum Detail (none)", 1);
                else
                    AddHdruDetailPage(doc, prog);
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1220))
            {
                int ct = CountByPrefix("colu");
                prog.ReportTask("Generating Column details...");
                if (ct == 0)
                    prog.StepTask("Column Detail (none)", 1);
                else
                    AddColuDetailPage(doc, prog);
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();

            if (IsPrintOn(1228))
            {
                int ct = CountByPrefix("tank");
                prog.ReportTask("Generating Tank details...");
                if (ct == 0)
                    prog.StepTask("Tank Detail (none)", 1);
                else
                    AddTankDetailPage(doc, prog);
            }

            if (_buildCts?.IsCancellationRequested == true)
                throw new OperationCanceledException();
            #endregion
            // If every gate is off, the returned document has no blocks.
            return doc;
        }

        /// <summary>
        /// Materialises the blocks so the first one can be modified. A model with no columns yields
        /// no blocks, so nothing is added and no page break is forced. By default the first title
        /// breaks the page, so each section starts on a new page; later chunk titles already carry
        /// their own breaks.
        /// </summary>
        private void AddSection(FlowDocument doc, string title, MatrixViewModel vm, bool breakBefore = true)
        {
            var blocks = BuildSectionTables(title, vm).ToList();
            if (blocks.Count == 0) return;
            if (breakBefore) blocks[0].BreakPageBefore = true;
            doc.Blocks.AddRange(blocks);
        }
        /// <summary>
        /// Worked example: `innerContentW` is the page width minus the 20+20 side padding. If
        /// `A4Width` were 794, then (754 − 220 − 60) / 90 = 5.27, which floors to 5 item columns
        /// per chunk. `Math.Max(1, …)` keeps `perCol` at least 1, so the loop below always advances
        /// even when the page is too narrow.
        /// </summary>
        private IEnumerable<Block> BuildSectionTables(string title, MatrixViewModel vm)
        {
            var list = new List<Block>();

            const double innerContentW = A4Width - 40;
            const double labelW = 220;
            const double unitW = 60;
            const double itemW = 90;
            int perCol = (int)Math.Max(1, Math.Floor((innerContentW - labelW - unitW) / itemW));

            var colNames = vm.ColumnNames.ToList();

            // For 12 columns and `perCol` 5, chunks start at 0, 5 and 10 and hold 5, 5 and 2
            // columns. No columns means no iterations and an empty list.
            for (int start = 0; start < colNames.Count; start += perCol)
            {
                var chunkCols = colNames.Skip(start).Take(perCol).ToList();

                // The title is repeated above every chunk. Only chunks after the first force a
                // page break; the first chunk's break is decided by `AddSection`.
                list.Add(new Paragraph(new Run(title))
                {
                    FontSize = 12,
                    FontFamily = new System.Windows.Media.FontFamily("Arial"),
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, MmToDip(3)),
                    BreakPageBefore = start > 0
                });

                var tbl = MakeMatrixTable(vm, chunkCols, labelW, unitW, itemW);
                tbl.Margin = new Thickness(0, 0, 0, MmToDip(3));
                list.Add(tbl);

                // The page counter advances once per chunk, whatever the number of rows in the
                // chunk.
                _pageNo++;
            }
            return list;
        }

        /// <summary>
        /// Column widths are label, unit, then one `itemW` per chunk column. For example, 3 chunk
        /// columns give [220, 60, 90, 90, 90]. The first row labelled "Name", compared
        /// case-insensitively, supplies the header cells and is left out of the body. If no such
        /// row exists there is no header.
        /// </summary>
        private Section MakeMatrixTable(
            MatrixViewModel vm,
            List<string> chunkCols,
            double labelW,
            double unitW,
            double itemW)
        {
            double[] widths = new[] { labelW, unitW }
                .Concat(chunkCols.Select(_ => itemW))
                .ToArray();

            var headerRows = new List<ReportGridRow>();
            var bodyRows = new List<ReportGridRow>();

            var nameRow = vm.Rows.FirstOrDefault(r =>
                string.Equals(r.Label, "Name", StringComparison.OrdinalIgnoreCase));

            if (nameRow != null)
            {
                // Header cells show the raw name values, with nulls as "", and skip numeric
                // formatting.
                string[] headerTexts = new[] { "Name", "Unit" }
                    .Concat(chunkCols.Select(key => nameRow[key] ?? ""))
                    .ToArray();

                headerRows.Add(new ReportGridRow(widths, headerTexts, isHeader: true));
            }

            foreach (var row in vm.Rows)
            {
                // The row is skipped by reference, so only the row chosen as header is dropped.
                // Another row that is also labelled "Name" still appears in the body.
                if (ReferenceEquals(row, nameRow))
                    continue;

                // Label and unit stay as text. Only the item cells go through
                // `FormatCellForReport`.
                string[] cellTexts = new[] { row.Label ?? "", row.Unit ?? "" }
                    .Concat(chunkCols.Select(key => FormatCellForReport(row, row[key] ?? "")))
                    .ToArray();

                bodyRows.Add(new ReportGridRow(widths, cellTexts));
            }

            return MakeReportGridSection(headerRows, bodyRows);
        }
        /// <summary>
        /// Header rows and the first body row share one `StackPanel` in one `BlockUIContainer`. The
        /// paginator moves a `BlockUIContainer` to the next page as a whole, so a header cannot be
        /// left at the bottom of a page without a data row. Every other body row gets its own
        /// container, so page breaks can fall between rows. With no headers, every row is placed
        /// individually from index 0.
        /// </summary>
        private static Section MakeReportGridSection(
            List<ReportGridRow> headers,
            List<ReportGridRow> rows)
        {
            var section = new Section
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0)
            };

            // Becomes 1 when the first body row has been moved into the header container, so the
            // loop below does not add it twice.
            int bodyStart = 0;

            if (headers.Count > 0)
            {
                var compoundHeaderBlock = new StackPanel
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                };

                foreach (var header in headers)
                    compoundHeaderBlock.Children.Add(header);

                // The first body row is kept in the same container as the header rows.
                if (rows.Count > 0)
                    compoundHeaderBlock.Children.Add(rows[bodyStart++]);

                section.Blocks.Add(new BlockUIContainer(compoundHeaderBlock)
                {
                    Margin = new Thickness(0),
                    Padding = new Thickness(0)
                });
            }

            for (int i = bodyStart; i < rows.Count; i++)
            {
                section.Blocks.Add(new BlockUIContainer(rows[i])
                {
                    Margin = new Thickness(0),
                    Padding = new Thickness(0)
                });
            }

            return section;
        }

        // Matrix 값 포맷(환경설정의 precision 사용) --------------------------
        private string FormatCellForReport(MatrixRow row, string raw)
        {
            if (raw == null) raw = "";
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return raw;

            int prec = PrecisionLookup.GetPrecisionByQuantity(row.QuantityKey);
            return v.ToString($"F{prec}", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The sheets must be detached before they can join the new grid. The grid gets the given
        /// content size and is laid out, then its transforms are read and `ApplyFlowMarginAndScale`
        /// is called. On success the paginator, grid, tokens and captured transforms all go into
        /// the returned scope.
        /// </summary>
        private FlowPageBuildScope BuildFlowPageScope(
            ReportFlowSheetSource source,
            bool includeAnnotations,
            Size flowSize,
            double contentWidth,
            double contentHeight)
        {
            // Detach the sheets from their current visual parent before adding
            // them to the report content. The scope releases the tokens on
            // Dispose; on failure they are released here.
            VisualDetachToken flowToken = DetachIfAttached(source.FlowSheet);
            // This stays null unless annotations are included, which is why the catch disposes it
            // with `?.`.
            VisualDetachToken annotationToken = null;
            var content = new Grid
            {
                Width = contentWidth,
                Height = contentHeight
            };

            try
            {
                // Detaching inside the `try` means `flowToken` is still released if this step
                // throws.
                if (includeAnnotations)
                    annotationToken = DetachIfAttached(source.AnnotationSheet);

                // Start from an unzoomed canvas.
                ResetTransforms(source.FlowSheet);
                content.Children.Add(source.FlowSheet);
                if (includeAnnotations)
                {
                    ResetTransforms(source.AnnotationSheet);
                    content.Children.Add(source.AnnotationSheet);
                }

                // `Measure`, `Arrange` and `UpdateLayout` give the sheets a completed layout at
                // the content size before margins and scale are worked out.
                content.Measure(new Size(contentWidth, contentHeight));
                content.Arrange(new Rect(0, 0, contentWidth, contentHeight));
                content.UpdateLayout();

                // The grid's layout transform, render transform and origin are captured at this
                // point and handed to the scope along with the tokens.
                Transform flowViewLayoutTransform = content.LayoutTransform;
                Transform flowViewRenderTransform = content.RenderTransform;
                Point flowViewRenderTransformOrigin = content.RenderTransformOrigin;

                // 18 mm side margin plus 10 mm top margin, no extra top offset.
                double reportSideMarginDip = MmToDip(18);
                double reportTopMarginDip = MmToDip(10);

                Rect flowDrawArea;
                // The combined margin is 18 mm + 10 mm = 28 mm, about 105.8 units, and the next
                // argument is 0.
                ApplyFlowMarginAndScale(
                    content,
                    flowSize,
                    contentWidth,
                    contentHeight,
                    reportSideMarginDip + reportTopMarginDip,
                    0,
                    out flowDrawArea);

                // From here the scope owns the tokens and the grid, and this method no longer
                // releases them.
                return new FlowPageBuildScope(
                    new SingleVisualPaginator(content, flowSize, flowDrawArea),
                    content,
                    flowToken,
                    annotationToken,
                    flowViewLayoutTransform,
                    flowViewRenderTransform,
                    flowViewRenderTransformOrigin);
            }
            catch
            {
                // A WPF element can have only one visual parent, so the sheets are removed from
                // the grid before their tokens are disposed. Tokens are released in reverse order
                // of acquisition, and `throw;` rethrows the original exception.
                content.Children.Clear();
                annotationToken?.Dispose();
                flowToken.Dispose();
                throw;
            }
        }
    }
}
