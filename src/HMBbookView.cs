using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// The HMB (heat and material balance) workbook: one case at a time, the HMB properties as
    /// rows and the case's streams as columns; a cell holds the stream's user value. Ctrl+V pastes
    /// a TSV block at the current cell, and the AI paste (paste_hmb_tsv) runs the same loop.
    /// </summary>
    public sealed class HMBbookView : UserControl
    {
        public static HMBbookView Active { get; private set; }
        public static void ClearActive() => Active = null;

        private readonly ComboBox _caseBox = new() { DisplayMemberPath = "CaseName", Width = 200, Margin = new Thickness(4) };
        private readonly DataGrid _grid = new()
        {
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionUnit = DataGridSelectionUnit.Cell,
            FrozenColumnCount = 2
        };
        private readonly List<AppSettings.HmbPropertyDefinition> _properties =
            AppSettings.HmbPropertyCatalog.OrderBy(p => p.DisplayOrder).ToList();
        private AppSettings.HmbCase _case;
        private string _aiLayoutId;
        private string _aiLayoutCaseId;

        public HMBbookView()
        {
            AppSettings.EnsureCurrentHmbFile();
            _caseBox.ItemsSource = AppSettings.GlobalProjectData.CurrentHmbFile.Cases;
            _caseBox.SelectionChanged += (_, _) => ShowCase(_caseBox.SelectedItem as AppSettings.HmbCase);
            _grid.PreviewKeyDown += Grid_PreviewKeyDown;

            var root = new DockPanel();
            DockPanel.SetDock(_caseBox, Dock.Top);
            root.Children.Add(_caseBox);
            root.Children.Add(_grid);
            Content = root;

            Loaded += (_, _) => Active = this;
            Unloaded += (_, _) => { if (ReferenceEquals(Active, this)) Active = null; };
            _caseBox.SelectedIndex = 0;
        }

        private sealed class HmbRow
        {
            private readonly AppSettings.HmbPropertyDefinition _definition;
            private readonly AppSettings.HmbCase _case;

            public HmbRow(AppSettings.HmbPropertyDefinition definition, AppSettings.HmbCase hmbCase)
            {
                _definition = definition;
                _case = hmbCase;
            }

            public string Label => _definition.Label;
            public string Unit => DisplayUnit(_definition.UnitKey);

            // Blank and "<empty>" clear the user value of that stream.
            public string this[int streamIndex]
            {
                get => _case.Streams[streamIndex].UserValues.TryGetValue(_definition.Address, out var value) ? value : "";
                set
                {
                    var values = _case.Streams[streamIndex].UserValues;
                    string text = value?.Trim() ?? "";
                    if (text.Length == 0 || text == "<empty>") values.Remove(_definition.Address);
                    else values[_definition.Address] = text;
                    WinHelper.MarkDirty("HMB value changed");
                }
            }
        }

        // The unit name the project chose for the quantity (settings slots 1001..1018), as the
        // workbook grids show it; "" for a row without a quantity.
        private static string DisplayUnit(string kind)
        {
            var data = AppSettings.GlobalProjectData.UserSetItem?.Data;
            int slot = UnitTable.Quantities.FirstOrDefault(q => q.Kind == kind).Slot;
            return slot > 0 && data != null && data.Count > slot ? data[slot] ?? "" : "";
        }

        private void ShowCase(AppSettings.HmbCase hmbCase)
        {
            _case = hmbCase;
            _grid.Columns.Clear();
            if (hmbCase == null)
            {
                _grid.ItemsSource = null;
                return;
            }
            _grid.Columns.Add(new DataGridTextColumn { Header = "Property", Binding = new Binding(nameof(HmbRow.Label)), IsReadOnly = true });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Unit", Binding = new Binding(nameof(HmbRow.Unit)), IsReadOnly = true });
            for (int i = 0; i < hmbCase.Streams.Count; i++)
                _grid.Columns.Add(new DataGridTextColumn { Header = hmbCase.Streams[i].StreamNo.ToString(), Binding = new Binding($"[{i}]") });
            _grid.ItemsSource = _properties.Select(p => new HmbRow(p, hmbCase)).ToList();
        }

        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control || !Clipboard.ContainsText()) return;
            var cell = _grid.CurrentCell;
            int row = cell.Item is HmbRow current ? ((List<HmbRow>)_grid.ItemsSource).IndexOf(current) : -1;
            int stream = cell.Column == null ? -1 : _grid.Columns.IndexOf(cell.Column) - 2;
            if (row < 0 || stream < 0) return;
            PasteBlock(row, stream, ParseTsv(Clipboard.GetText()));
            e.Handled = true;
        }

        // CRLF becomes LF and one trailing line break is dropped, so "a\tb\n" is one row.
        private static string[][] ParseTsv(string text)
        {
            string normalized = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            if (normalized.EndsWith('\n')) normalized = normalized[..^1];
            return normalized.Split('\n').Select(line => line.Split('\t')).ToArray();
        }

        /// <summary>
        /// Writes the block from the given property row and stream column on; cells beyond the
        /// last row or stream are left out. Returns the number of cells written.
        /// </summary>
        private int PasteBlock(int startRow, int startStream, string[][] block)
        {
            // Refresh below is refused while a cell is in edit, so the open edit is committed first.
            _grid.CommitEdit(DataGridEditingUnit.Cell, true);
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            var rows = (List<HmbRow>)_grid.ItemsSource;
            int written = 0;
            for (int r = 0; r < block.Length && startRow + r < rows.Count; r++)
            {
                for (int c = 0; c < block[r].Length && startStream + c < _case.Streams.Count; c++)
                {
                    rows[startRow + r][startStream + c] = block[r][c];
                    written++;
                }
            }
            _grid.Items.Refresh();
            return written;
        }

        public void ResetAiPasteLayoutForNewRun()
        {
            _aiLayoutId = null;
            _aiLayoutCaseId = null;
        }

        /// <summary>
        /// get_hmb_paste_layout: selects the requested case (the current one when case_id is
        /// null) and returns its row order, units and streams under a new single-use layout id.
        /// </summary>
        public object GetAiPasteLayout(JsonElement args)
        {
            string caseId = args.TryGetProperty("case_id", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            if (caseId != null)
            {
                var requested = AppSettings.GlobalProjectData.CurrentHmbFile.Cases.FirstOrDefault(x => x.CaseId == caseId)
                    ?? throw new PesHmbPasteValidationException("Unknown case_id: " + caseId);
                _caseBox.SelectedItem = requested;
            }
            _aiLayoutId = Guid.NewGuid().ToString("N");
            _aiLayoutCaseId = _case.CaseId;
            return new
            {
                status = "hmb_paste_layout",
                layout_id = _aiLayoutId,
                case_id = _case.CaseId,
                cases = AppSettings.GlobalProjectData.CurrentHmbFile.Cases.Select(x => new { case_id = x.CaseId, name = x.CaseName }).ToArray(),
                streams = _case.Streams.Select(s => s.StreamNo).ToArray(),
                rows = _properties.Select(p => new { property_id = p.Address, label = p.Label, unit = DisplayUnit(p.UnitKey), data_type = p.DataType }).ToArray()
            };
        }

        /// <summary>
        /// paste_hmb_tsv: the TSV goes in from start_property_id and start_stream (a stream
        /// number) on, after the layout, case and per-row units are checked. The layout is used up
        /// whether or not the paste is accepted.
        /// </summary>
        public object PasteAiHmb(JsonElement args)
        {
            string layoutId = args.GetProperty("layout_id").GetString();
            string caseId = args.GetProperty("case_id").GetString();
            bool valid = layoutId != null && layoutId == _aiLayoutId && caseId == _aiLayoutCaseId && _case?.CaseId == caseId;
            ResetAiPasteLayoutForNewRun();
            if (!valid) throw new PesHmbPasteValidationException("Stale layout or case. Get a fresh HMB paste layout.");

            int startRow = _properties.FindIndex(p => p.Address == args.GetProperty("start_property_id").GetInt32());
            int startStream = _case.Streams.FindIndex(s => s.StreamNo == args.GetProperty("start_stream").GetInt32());
            string[][] block = ParseTsv(args.GetProperty("tsv").GetString());
            string[] units = args.GetProperty("units").EnumerateArray().Select(u => u.GetString() ?? "").ToArray();
            if (startRow < 0 || startStream < 0)
                throw new PesHmbPasteValidationException("Unknown start_property_id or start_stream.");
            if (startRow + block.Length > _properties.Count || block.Any(r => startStream + r.Length > _case.Streams.Count))
                throw new PesHmbPasteValidationException("The TSV block does not fit the HMB rows and streams.");
            if (units.Length != block.Length || Enumerable.Range(0, block.Length).Any(r => units[r] != DisplayUnit(_properties[startRow + r].UnitKey)))
                throw new PesHmbPasteValidationException("Units do not match the HMB rows.");

            int cells = PasteBlock(startRow, startStream, block);
            return new { status = "hmb_pasted", case_id = caseId, committed_cells = cells };
        }
    }
}
