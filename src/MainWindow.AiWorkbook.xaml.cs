/*
 * Serves AI tool calls against the pipe, equipment and instrument workbook grids of the main
 * window, and supplies icons for the AI activity list. ExecuteAiWorkbookPasteAsync works in two
 * steps. get_workbook_paste_layout checks the requested items and rows, describes each row and
 * stores a single-use AiWorkbookLayout in _aiWorkbookLayout. paste_workbook_tsv then writes a
 * tab-separated block only while that stored layout, the document revision, the view object and
 * the grid signature all still match. ReadAiWorkbookDataAsync only reads: a catalog call returns a
 * schema_id hash, and a values call must send it back to receive TSV. Both methods open and focus
 * the workbook, then recheck AiDocumentRevision and call checkReady again after every await.
 */
using Fluent;
using Microsoft.Web.WebView2.Wpf;
using OBLELIX.Helpers;
using OBLELIX.Models;
using OBLELIX.Services;
using SharpVectors.Converters;
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Xceed.Wpf.AvalonDock.Layout;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using RadioButton = System.Windows.Controls.RadioButton;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using SharpVectors.Dom.Svg;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Threading.Channels;

namespace OBLELIX
{
    public partial class MainWindow : RibbonWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Must run on the UI thread. It returns an Err result, a catalog, a layout or the result
        /// of PasteAiWorkbookTsv. The layout tool and the paste tool share this body and differ
        /// only where the paste flag is tested.
        /// </summary>
        internal async Task<object> ExecuteAiWorkbookPasteAsync(
        string tool, JsonElement args, CancellationToken token, Action checkReady)
        {
            Dispatcher.VerifyAccess();
            checkReady();
            // Any tool name other than the two workbook tools fails here, before any state is read
            // or any workbook is opened.
            bool paste = tool == "paste_workbook_tsv";
            if (!paste && tool != "get_workbook_paste_layout")
                return Err("Unknown workbook tool.");
            // The stored layout is captured before any await. A paste needs the request's
            // layout_id to equal saved.Id and the document revision to be unchanged since the
            // layout was made.
            var saved = _aiWorkbookLayout;
            if (paste && (saved == null ||
                args.GetProperty("layout_id").GetString() != saved.Id
                || saved.Revision != AiDocumentRevision))
                return Err("Stale layout. Get a fresh workbook layout.");
            // For a paste, workbook, kind and section come from the stored layout rather than from
            // the arguments, so a paste can only target what its layout described.
            string workbook = paste ? saved.Workbook
                : args.GetProperty("workbook").GetString() ?? "";
            string kind = paste ? saved.Kind
                : args.GetProperty("kind").GetString() ?? "";
            string section = paste ? saved.Section
                : args.GetProperty("section").GetString() ?? "";
            // The revision is captured before opening the tab so that edits made while the open is
            // awaited can be detected afterwards.
            string revision = AiDocumentRevision;
            switch (workbook)
            {
                case "pipe": await OpenPipebookTabAsync(); break;
                case "equipment": await OpenEquipmentbookTabAsync(); break;
                case "instrument": await OpenInstrumentbookTabAsync(); break;
                default: return Err("workbook must be pipe, equipment or instrument.");
            }
            checkReady();
            if (revision != AiDocumentRevision)
                return Err("Document changed while opening workbook.");
            // Only names that passed the switch reach this point, so the default arm stands for
            // "instrument".
            string contentId = workbook switch
            {
                "pipe" => "PipeWorkbook",
                "equipment" => "EquipmentWorkbook",
                _ => "InstrumentWorkbook"
            };
            var document = DocumentsHost.Children.OfType<LayoutDocument>()
                .FirstOrDefault(x => x.ContentId == contentId);
            if (document == null) return Err("Workbook is unavailable.");
            // This is a reference comparison. If the workbook was closed and reopened, its Content
            // is a new view object and the saved layout is refused.
            if (paste && document.Content != saved.View)
                return Err("Workbook was reopened. Get a fresh layout.");
            // Each view type resolves its own grid from kind and section. A null result means the
            // combination is not supported.
            var grid = document.Content switch
            {
                PipeWorkbookView v => v.GetAiWorkbookGrid(kind, section),
                EquipmentWorkbookView v => v.GetAiWorkbookGrid(kind, section),
                InstrumentWorkbookView v => v.GetAiWorkbookGrid(kind, section),
                _ => null
            };
            if (grid == null) return Err("Unsupported kind/section. Use the tool schema and existing W1/W2/W3 grids.");
            // The document is activated and the grid shown first. The empty Background-priority
            // dispatcher call then lets queued work of higher priority, such as layout and
            // rendering, run before IsVisible is checked.
            document.IsActive = true;
            PesWorkbookPaste.ShowGrid(grid);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            checkReady();
            if (revision != AiDocumentRevision || !DocumentsHost.Children.Contains(document))
                return Err("Workbook/document changed.");
            // FinishAiPendingEdit comes last in the condition, so it is only called once the grid
            // is known to be visible, enabled and not read-only.
            if (!grid.IsVisible || !grid.IsEnabled || grid.IsReadOnly
                || !grid.FinishAiPendingEdit())
                return Err("Workbook grid is not visible/editable, or a pending edit could not be committed.");
            // The keys are used to validate item IDs both when a layout is built and again before
            // a paste.
            var keys = grid.GetItemKeys().ToArray();
            if (!paste)
            {
                // Clearing the stored layout at the start of every layout request makes any
                // earlier layout unusable, even if this request then fails validation.
                _aiWorkbookLayout = null;
                string[] ids = args.GetProperty("item_ids").EnumerateArray()
                    .Select(x => x.GetString() ?? "").ToArray();
                int[] requestedRows = args.GetProperty("row_indices").EnumerateArray()
                    .Select(x => x.GetInt32()).ToArray();
                // At most 100 IDs are allowed, with no duplicates, and each must be a key of the
                // grid. An empty list passes this check and returns the catalog instead.
                if (ids.Length > 100
                    || ids.Distinct().Count() != ids.Length || ids.Any(x => !keys.Contains(x)))
                    return Err("Unknown/duplicate item IDs or more than 100 targets. Query with empty item_ids to list targets.");
                // The catalog keeps keys other than ItemTagNo whose PropertyMaster exists, belongs
                // to this section and is AI-visible for this grid. AppliesTo must also be null or
                // equal to kind. Each label comes from the master, or otherwise from the matching
                // row.
                if (ids.Length == 0)
                    return new
                    {
                        status = "workbook_catalog",
                        workbook,
                        kind_id = kind,
                        section,
                        items = keys.Where(k =>
                        {
                            PropertyMaster p = PropertyMaster.Get(k);
                            return k != PesWorkbookPaste.ItemTagNo
                            && p != null
                                && p.Section == section
                                && p.IsAiWorkbookVisible(grid)
                                && !(p.AppliesTo is string applies && applies != kind);
                        }).Select(k =>
                        {
                            var master = PropertyMaster.Get(k);
                            var display = grid.Rows.FirstOrDefault(r => r.ItemKey == k);
                            return new
                            {
                                item_id = k,
                                label = master?.Label ?? display?.Label,
                            };
                        }).ToArray(),
                        note = "Call get_workbook_paste_layout with exact item_ids in the desired TSV column order; [] row_indices returns all property rows.",
                    };
                // An empty row_indices means every grid row. For example, a grid with 12 rows
                // gives rows 0 through 11.
                int[] rows = requestedRows.Length == 0
                    ? Enumerable.Range(0, grid.Rows.Count).ToArray() : requestedRows;
                // At most 200 distinct, in-range rows are allowed, and rows times IDs must not
                // exceed 5000. For example, 200 rows by 25 IDs is 5000 cells and passes, while 200
                // by 26 is 5200 and fails.
                if (rows.Length > 200
                    || rows.Distinct().Count() != rows.Length || rows.Any(r => r < 0 || r >= grid.Rows.Count)
                    || rows.Length * ids.Length > 5000)
                    return Err("Invalid row indices or layout exceeds 5000 cells. Request fewer rows/items.");
                var layoutRows = rows.Select(r =>
                {
                    var datum = grid.Rows[r];
                    string itemKey = datum.ItemKey;
                    var master = PropertyMaster.Get(itemKey);
                    // row_kind takes the first case that matches: a "Total" style gives
                    // total_calculated; an HMB property table gives hmb_ plus its basis; a class
                    // path gives class_path with no rule, or class_rule with one; no rule and not
                    // critical gives direct. Otherwise the writable flag chooses between writable
                    // and read_only.
                    bool totalRow = datum.Style == "Total";
                    // A row is writable only when its master is editable for this grid and none of
                    // its cells for the requested IDs is read-only. A row with no master is never
                    // writable and gets no choices.
                    bool writable = master?.IsEditable(grid) == true
                        && ids.All(id => !grid.IsReadOnlyCell(itemKey, id));
                    string kindText = totalRow ? "total_calculated"
                        : master?.IsAiHmbPropertyTable == true ? $"hmb_{master.HmbBasis}"
                        : master?.HasClassPath == true ? (datum.Rule == null ? "class_path" : "class_rule")
                        : datum.Rule == null && master?.IsCritical != true ? "direct"
                        : writable ? "writable" : writable ? "flagged" : "read_only";
                    object[] choices = writable ? grid.GetPasteChoices(itemKey, ids)
                        .Select(c =>
                        {
                            // allowed holds each choice's display text in ids order, so allowed[i]
                            // belongs to ids[i].
                            string[] allowed = ids.Select(id => c.Cells[id].Display).ToArray();
                            // For class_path rows every cell is marked dependent, and for
                            // class_rule rows the grid decides per cell. All other row kinds mark
                            // no cell as dependent.
                            bool[] paths = ids.Select(id =>
                                kindText != "class_rule"
                                    ? kindText == "class_path"
                                    : grid.IsClassPasteDependentChoice(itemKey, id, c.Cells[id].Display)).ToArray();
                            // If any display text is blank, every value is kept. Otherwise the
                            // filter's test does not depend on v, so it keeps either all of the
                            // values or none of them.
                            object[] values = allowed.Any(v => v.Length == 0)
                                ? [.. allowed]
                                : [.. allowed.Where(v => ids.Contains("EditGas")
                                    || PesWorkbookPaste.AbsoluteHmb(itemKey)
                                        is null and not 'H' && !PesWorkbookPaste.AbsoluteHmb(itemKey).HasValue
                                    || !DisplayUnitConverter.Kind(itemKey))];
                            // same_choice_in_all_singles is true when no cell is class-path
                            // dependent. per_item_values keeps only entries that are dependent,
                            // blank or pass the item-level test, so it can be empty.
                            return new { choice = c.Label, values, same_choice_in_all_singles = !paths.Any(),
                                per_item_values = ids.Select((id, i) => new { item_id = id, value = allowed[i], class_path_dependent = paths[i] })
                                .Where(x => x.class_path_dependent || x.value.Length == 0
                                    || ids.Contains("EditGas") || PesWorkbookPaste.AbsoluteHmb(itemKey)
                                        is (char basis and not 'H') || !DisplayUnitConverter.Kind(itemKey)).ToArray() };
                        }).ToArray() : Array.Empty<object>();
                    return new
                    {
                        row_index = r,
                        property = datum.Label,
                        display_unit = datum.Unit,
                        locked = datum.Locked,
                        row_kind = kindText,
                        choices
                    };
                }).ToArray();
                // The layout records the revision, view, grid, IDs, rows and a signature that the
                // paste step recomputes to detect changes. Each layout gets a fresh 32-hex-digit
                // Guid ("N" format, without hyphens) as its ID.
                _aiWorkbookLayout = new AiWorkbookLayout(
                    Guid.NewGuid().ToString("N"), revision, workbook, kind, section,
                    document.Content, grid, ids, rows, PesWorkbookPaste.Signature(grid, ids));
                // The current culture's name and decimal separator are returned so that numbers in
                // the TSV can be written to match the grid's parsing.
                return new
                {
                    status = "workbook_paste_layout",
                    layout_id = _aiWorkbookLayout.Id,
                    workbook,
                    kind_id = kind,
                    section,
                    item_ids = ids,
                    rows = layoutRows,
                    row_data_locale = CultureInfo.CurrentCulture.Name,
                    decimal_separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,
                    note = "Rows are property rows; columns follow item_ids exactly. Use consecutive row_index values, exact display units and choices. No headers. Blank/<empty> clears values. Do not fill unknown cells. Max 100 items/2000 cells per paste. Class first, then refresh layout for dependent Size choices. All layouts are single-use; inspect actual_tsv and cell_results. HMB uses its own tools. Not Apply HMB to Streams."
                };
            }
            // The paste requires the same grid instance, every saved ID still present among the
            // keys, and an unchanged signature. If any of these fail, nothing is written.
            if (!ReferenceEquals(grid, saved.Grid) || saved.ItemIds.Any(id => !keys.Contains(id))
                || saved.Signature != PesWorkbookPaste.Signature(grid, saved.ItemIds))
                return Err("Workbook values/order/units/locks changed. Get a fresh layout; nothing pasted.");
            string tsv = args.GetProperty("tsv").GetString() ?? "";
            if (tsv.Length == 0 || tsv.Length > 100_000) return Err("TSV must contain 1..100000 characters.");
            // Example: "1\t2\r\n3\t4\r\n" becomes "1\t2\n3\t4\n". The trailing LF is then dropped,
            // leaving two lines of two cells each. A lone CR is rejected.
            string normalized = tsv.Replace("\r\n", "\n");
            if (normalized.Contains('\r')) return Err("Use LF or CRLF line endings.");
            // Only one trailing LF is removed. "a\n\n" therefore keeps an empty last line with one
            // cell, which fails the width check unless the layout has a single item.
            if (normalized.EndsWith('\n')) normalized = normalized[..^1];
            string[][] block = [.. normalized.Split('\n').Select(line => line.Split('\t'))];
            int start = args.GetProperty("start_row").GetInt32();
            // One unit string is expected per TSV line, and each must equal that grid row's
            // display unit, with a null unit counted as "".
            string[] units = args.GetProperty("units").EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
            // The block must fit below start_row, each line must have exactly ItemIds.Length
            // cells, and the total must not exceed 2000 cells. For example, 3 items by 700 lines
            // is 2100 cells and is refused.
            if (start < 0 || start >= grid.Rows.Count || block.Length > grid.Rows.Count - start
                || block.Any(row => row.Length != saved.ItemIds.Length)
                || block.Sum(row => row.Length) > 2000
                || units.Length != block.Length || Enumerable.Range(start, block.Length)
                    .Any(r => units[r - start] != (grid.Rows[r].Unit ?? "")))
                return Err("TSV dimensions/rows do not match the layout (max 2000 cells).");
            for (int r = 0; r < block.Length; r++)
            {
                if (units[r] != (grid.Rows[start + r].Unit ?? ""))
                    return Err("Display units changed or do not match.");
                // If any target cell is read-only, the whole block is refused before anything is
                // written, rather than being pasted in part.
                if (saved.ItemIds.Any(id => grid.IsReadOnlyCell(grid.Rows[start + r].ItemKey, id)))
                    return Err("Block includes read-only cells. Split the input into editable blocks.");
            }
            checkReady();
            // Clearing the layout before pasting makes it single-use, even if the paste itself
            // then fails. checkReady is also passed into the paste.
            _aiWorkbookLayout = null;
            return grid.PasteAiWorkbookTsv(start, saved.ItemIds, block, checkReady);
        }
        /// <summary>
        /// Must run on the UI thread. The checks that follow allow only mode catalog or values,
        /// offset of 0 or more, page size 1 to 100, at most 100 IDs and 500 rows, and no
        /// duplicates. Catalog mode takes no IDs or rows, while values mode needs both plus a
        /// schema_id.
        /// </summary>
        internal async Task<object> ReadAiWorkbookDataAsync(
            JsonElement args, CancellationToken token, Action checkReady)
        {
            Dispatcher.VerifyAccess();
            checkReady();
            string mode = args.GetProperty("mode").GetString() ?? "";
            string workbook = args.GetProperty("workbook").GetString() ?? "";
            string kind = args.GetProperty("kind").GetString() ?? "";
            string section = args.GetProperty("section").GetString() ?? "";
            string requestedSchema = args.GetProperty("schema_id").GetString();
            string[] requestedIds = args.GetProperty("item_ids").EnumerateArray()
                .Select(v => v.GetString() ?? "").ToArray();
            int[] rows = args.GetProperty("row_indices").EnumerateArray()
                .Select(v => v.GetInt32()).ToArray();
            int offset = args.GetProperty("item_offset").GetInt32();
            int pageSize = args.GetProperty("page_size").GetInt32();
            if ((mode != "catalog" && mode != "values") || offset < 0 || pageSize < 1
                || pageSize > 100 || requestedIds.Length > 100
                || rows.Length > 500 || requestedIds.Distinct().Count() != requestedIds.Length
                || rows.Distinct().Count() != rows.Length)
                return Err("Invalid mode, paging or duplicate/oversized selection.");
            if (mode == "catalog" && (requestedIds.Length != 0 || rows.Length != 0))
                return Err("Catalog mode uses empty item_ids/row_indices. Use item_offset/page_size for paging.");
            if (mode == "values" && (requestedIds.Length == 0 || rows.Length == 0
                || string.IsNullOrWhiteSpace(requestedSchema)))
                return Err("Values mode requires catalog schema_id, explicit item_ids and row_indices. No implicit full-workbook export.");
            if (section is not ("W1" or "W2" or "W3" or "R1")) return Err("Invalid section.");
            string revision = AiDocumentRevision;
            switch (workbook)
            {
                case "pipe": await OpenPipebookTabAsync(); break;
                case "equipment": await OpenEquipmentbookTabAsync(); break;
                case "instrument": await OpenInstrumentbookTabAsync(); break;
                default: return Err("Use pipe, equipment or instrument. HMB uses separate tools.");
            }
            checkReady();
            if (revision != AiDocumentRevision) return Err("Document changed while opening workbook.");
            string contentId = workbook switch { "pipe" => "PipeWorkbook",
                "equipment" => "EquipmentWorkbook", _ => "InstrumentWorkbook" };
            var document = DocumentsHost.Children.OfType<LayoutDocument>()
                .FirstOrDefault(x => x.ContentId == contentId);
            if (document == null) return Err("Workbook is unavailable.");
            // GetSource runs once before and once after the background wait. Only the second
            // result is used and checked for visibility, because the view may rebuild its grid
            // while the grid is being shown.
            AiWorkbookReadSource source = GetSource();
            if (source == null) return Err("Unsupported workbook/kind/section combination.");
            document.IsActive = true;
            PesWorkbookPaste.ShowGrid(source.Grid);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            checkReady();
            if (revision != AiDocumentRevision || !DocumentsHost.Children.Contains(document))
                return Err("Document/workbook changed.");
            source = GetSource();
            if (source == null || !source.Grid.IsVisible) return Err("Workbook grid is not visible.");
            // Items are keyed by Data[0], and only items with more than two Data entries are
            // included. When keys repeat, the first item wins. ids keeps the source's order but
            // drops IDs that are not in this map.
            var items = AllItems.Where(x => x.Data.Count > 2).GroupBy(x => x.Data[0])
                .ToDictionary(g => g.Key, g => g.First());
            string[] ids = source.ItemIds.Where(items.ContainsKey).ToArray();
            if (ids.Distinct().Count() != ids.Length) return Err("Duplicate workbook item IDs.");
            var layout = source.Rows.Select((row, row_index) =>
                new
                {
                    row_index,
                    item_id = row.ItemKey,
                    label = row.Label,
                    display_unit = row.Unit,
                    kind = row.ItemKey == PesWorkbookPaste.ItemTagNo ? "tag" : "value"
                }).ToArray();
            // The schema ID is the SHA-256 hex digest of a JSON object built from the revision,
            // names, an identity hash of the view object, the row layout and each item's unit
            // (Data[3], or "" when absent). A change to any of these produces a different ID.
            string schemaId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(new { revision, workbook, kind, section,
                    layout_version = RuntimeHelpers.GetHashCode(document.Content),
                    layout, units = ids.Select(id => new
                    {
                        item_id = id,
                        unit = items[id].Data.Count > 3 ? items[id].Data[3] : ""
                    }).ToArray() }))));
            // A null schema_id, allowed only in catalog mode, skips this check. A mismatch returns
            // a status object with no values.
            if (requestedSchema != null && requestedSchema != schemaId)
                return new
                {
                    status = "workbook_schema_changed",
                    note = "Workbook layout/units/targets changed. Query catalog with schema_id=null before continuing. No values returned.",
                };
            if (mode == "catalog")
            {
                // An offset equal to the count is allowed and yields an empty page. Example: with
                // 230 IDs and a page size of 100, offset 100 gives next_item_offset 200, and
                // offset 200 returns 30 items with next_item_offset null.
                if (offset > ids.Length) return Err("item_offset exceeds target count.");
                var page = ids.Skip(offset).Take(pageSize).Select(id => new
                {
                    item_id = id,
                    label = items[id].Data[2]
                }).ToArray();
                return new
                {
                    status = "workbook_read_catalog",
                    workbook,
                    kind_id = kind,
                    section,
                    schema_id = schemaId,
                    layout,
                    items = page,
                    item_count = ids.Length,
                    item_offset = offset,
                    next_item_offset = offset + page.Length < ids.Length ? offset + page.Length : (int?)null,
                    note = "Select row_indices by label/unit, then mode=values with explicit item_ids and schema_id. IDs define column order; row_indices define row order. Max 100 items, 5000 value cells and 250000 TSV characters per call. Page catalog with same schema_id; re-query with null if schema changed. Export is workbook-bound values without extra display rounding. Does not run calculations or verify R1 freshness. Not a paste layout.",
                };
            }
            // Values mode checks requested IDs against the items map rather than against ids,
            // requires every row to be in range, and caps the request at 5000 cells.
            if (requestedIds.Any(id => !items.ContainsKey(id)) || rows.Any(r => r < 0
                || r >= source.Rows.Count) || rows.Length * requestedIds.Length > 5000)
                return Err("Unknown item/row or more than 5000 cells. Select smaller blocks.");
            // The header line is Property, Unit, then each item's Data[2] label. Each data line is
            // the row label, the unit and one value per ID, all passed through TsvCell.
            var tsv = new StringBuilder();
            tsv.Append("Property\tUnit");
            foreach (string id in requestedIds) tsv.Append('\t')
                .Append(AiWorkbookReadSource.TsvCell(items[id].Data[2]));
            foreach (int r in rows)
            {
                checkReady();
                tsv.Append('\n').Append(AiWorkbookReadSource.TsvCell(source.Rows[r].Label))
                    .Append('\t').Append(AiWorkbookReadSource.TsvCell(source.Rows[r].Unit));
                foreach (string id in requestedIds)
                    tsv.Append('\t').Append(AiWorkbookReadSource.TsvCell(source.Read(r, id)));
                // The size is checked after each complete row. Going over the limit returns an
                // error, so a truncated TSV is never returned.
                if (tsv.Length > 250_000)
                    return Err("TSV exceeds 250000 characters. Read a smaller block; no truncated data returned.");
            }
            // R1 is marked not_verified because its values are read as stored, with no calculation
            // run. The timestamp uses the invariant round-trip "O" format in UTC.
            return new
            {
                status = "workbook_data",
                workbook,
                kind_id = kind,
                section,
                schema_id = schemaId,
                captured_at_utc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                item_ids = requestedIds,
                row_indices = rows,
                value_rows = rows.Length,
                value_columns = requestedIds.Length,
                tsv = tsv.ToString(),
                row_data_locale = CultureInfo.CurrentCulture.Name,
                note = "Workbook-bound strings; no extra display rounding or unit conversion. Preserve blank/<empty> as missing, never interpret as zero. TSV uses double-quote escaping for embedded tabs/newlines/quotes.",
                paste_layout = false,
                verification = section == "R1" ? "not_verified" : "not_applicable",
                note2 = "Values read from the opened workbook. No paste or calculation command was issued. Opening/focusing a workbook may finish ordinary UI edits. R1 values may be from an earlier calculation. This TSV includes headers/labels/units; do not pass it unchanged to paste_workbook_tsv."
            };

            // The grid of the requested kind and section in the workbook view now in the document.
            AiWorkbookReadSource GetSource() => document.Content switch
            {
                PipeWorkbookView v => v.GetAiWorkbookReadSource(kind, section),
                EquipmentWorkbookView v => v.GetAiWorkbookReadSource(kind, section),
                InstrumentWorkbookView v => v.GetAiWorkbookReadSource(kind, section),
                _ => null
            };
        }
        /// <summary>
        /// Maps a category to one of three icon files and caches the loaded image per file name.
        /// </summary>
        private ImageSource GetAiActivityIcon(string category)
        {
            string fileName = category switch
            {
                "Answer" => "user.png",
                "Request" or "Question" or "DecisionResult" => "chatgpt.png",
                _ => "PhaserReportLogo.png"
            };
            // A failed load caches null, so later calls for that file return null without
            // retrying.
            if (_aiActivityIcons.TryGetValue(fileName, out var cached)) return cached;
            ImageSource image = null;
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(
                    $"pack://application:,,,/PHASER ES;component/Icon/{fileName}", UriKind.Absolute);
                // OnLoad reads the whole image during EndInit, and Freeze makes the image
                // unmodifiable so it can be shared between threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                image = bitmap;
            }
            catch { }
            _aiActivityIcons[fileName] = image;
            return image;
        }
    }
}
