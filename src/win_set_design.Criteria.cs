/*
 * Keeps one criteria table for each kind (pipe, pump, flow, cvlv, hexr, hets), each bound to a
 * grid and a project settings slot, and a result summary grid for each kind built from the
 * project's items. The constructor loads every criteria table from its slot, then creates the
 * summary helpers and fills all summaries. Saving commits the grid's open edit, writes the table's
 * JSON back to its slot, asks an open workbook to reapply the type list, and marks the project
 * dirty. A pipe save also rebuilds the prli, prnn and pump summaries. Unsaved edits are found by
 * comparing the current serialization with the JSON last loaded or saved.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace OBLELIX
{
    /// <summary>
    /// Design basis window: per kind a criteria grid, stored as a JSON array in the project
    /// settings item, and the result summaries of the project's items.
    /// </summary>
    public partial class designSetWindow : Window
    {
        /// <summary>
        /// A stored slot whose trimmed text equals this marker, in any letter case, loads as an
        /// empty grid, the same as blank text.
        /// </summary>
        const string EMPTY_VALUE = "<empty>";

        // Item slots holding the criteria type an item picks.
        const int PIPE_TYPE_INDEX = 216;
        const int HEXR_SHELL_TYPE_INDEX = 1993;
        const int HEXR_TUBE_TYPE_INDEX = 1994;

        // Project settings slots of the criteria (pipe at 3001 is also read by
        // ResultCriteriaHighlightHelper; WinHelper.GetCriteriaTypes reads all six).
        const int PIPE_CRITERIA_DATA_INDEX = 3001;
        const int PUMP_CRITERIA_DATA_INDEX = 3002;
        const int FLOW_CRITERIA_DATA_INDEX = 3003;
        const int CVLV_CRITERIA_DATA_INDEX = 3004;
        const int HEXR_CRITERIA_DATA_INDEX = 3005;
        const int HETS_CRITERIA_DATA_INDEX = 3006;

        // Project settings slots of the extra summary columns (JSON array of data indices).
        const int PRLI_SUMMARY_PROPERTIES_DATA_INDEX = 3011;
        const int PRNN_SUMMARY_PROPERTIES_DATA_INDEX = 3012;
        const int FLOW_SUMMARY_PROPERTIES_DATA_INDEX = 3013;
        const int CVLV_SUMMARY_PROPERTIES_DATA_INDEX = 3014;
        const int HEXR_SUMMARY_PROPERTIES_DATA_INDEX = 3015;
        const int HETS_SUMMARY_PROPERTIES_DATA_INDEX = 3016;
        const int PUMP_SUMMARY_PROPERTIES_DATA_INDEX = 3017;

        /// <summary>
        /// Never null after construction: a null argument becomes an empty list, so the summaries
        /// show no rows.
        /// </summary>
        private readonly List<DrawingItem> _allItems;

        private readonly DesignBasisSummaryViewModel prliResultSummaryVM = new();
        private readonly DesignBasisSummaryViewModel prnnResultSummaryVM = new();
        private readonly DesignBasisSummaryViewModel flowResultSummaryVM = new();
        private readonly DesignBasisSummaryViewModel cvlvResultSummaryVM = new();
        private readonly DesignBasisSummaryViewModel hexrResultSummaryVM = new();
        private readonly DesignBasisSummaryViewModel hetsResultSummaryVM = new();
        private readonly DesignBasisSummaryViewModel pumpResultSummaryVM = new();

        private DesignBasisGridHelper _prliResultSummaryHelper;
        private DesignBasisGridHelper _prnnResultSummaryHelper;
        private DesignBasisGridHelper _flowResultSummaryHelper;
        private DesignBasisGridHelper _cvlvResultSummaryHelper;
        private DesignBasisGridHelper _hexrResultSummaryHelper;
        private DesignBasisGridHelper _hetsResultSummaryHelper;
        private DesignBasisGridHelper _pumpResultSummaryHelper;

        /// <summary>
        /// Keys match regardless of case, so a button Tag of "Pipe" finds the "pipe" table. An
        /// unknown kind throws KeyNotFoundException from the indexer.
        /// </summary>
        private readonly Dictionary<string, CriteriaTable> _criteria = new(StringComparer.OrdinalIgnoreCase);

        public designSetWindow(List<DrawingItem> allItems)
        {
            InitializeComponent();
            _allItems = allItems ?? new List<DrawingItem>();
            WinHelper.SetGlobalWindowOpenPosition(Application.Current.MainWindow, this, 404);

            // Pipe criteria carry the property names ResultCriteriaHighlightHelper reads.
            _criteria["pipe"] = new CriteriaTable(PipeCriteriaGrid, PIPE_CRITERIA_DATA_INDEX,
                new[] { "LineType", "State", "MinVelocityLimit", "MaxVelocityLimit", "MinPressureDrop", "MaxPressureDrop" });
            // These kinds have a single "Type" column. Each CriteriaTable loads its slot in its
            // constructor, so the grids hold the stored rows before any summary is filled.
            _criteria["pump"] = new CriteriaTable(PumpCriteriaGrid, PUMP_CRITERIA_DATA_INDEX, new[] { "Type" });
            _criteria["flow"] = new CriteriaTable(FlowCriteriaGrid, FLOW_CRITERIA_DATA_INDEX, new[] { "Type" });
            _criteria["cvlv"] = new CriteriaTable(CvlvCriteriaGrid, CVLV_CRITERIA_DATA_INDEX, new[] { "Type" });
            _criteria["hexr"] = new CriteriaTable(HexrCriteriaGrid, HEXR_CRITERIA_DATA_INDEX, new[] { "Type" });
            _criteria["hets"] = new CriteriaTable(HetsCriteriaGrid, HETS_CRITERIA_DATA_INDEX, new[] { "Type" });

            // The helpers must exist before RefreshResultSummaryRows. Otherwise the
            // null-conditional call in the prli builder would skip refreshing that grid.
            _prliResultSummaryHelper = CreateSummaryHelper(PrliSummaryGrid, prliResultSummaryVM);
            _prnnResultSummaryHelper = CreateSummaryHelper(PrnnSummaryGrid, prnnResultSummaryVM);
            _flowResultSummaryHelper = CreateSummaryHelper(FlowSummaryGrid, flowResultSummaryVM);
            _cvlvResultSummaryHelper = CreateSummaryHelper(CvlvSummaryGrid, cvlvResultSummaryVM);
            _hexrResultSummaryHelper = CreateSummaryHelper(HexrSummaryGrid, hexrResultSummaryVM);
            _hetsResultSummaryHelper = CreateSummaryHelper(HetsSummaryGrid, hetsResultSummaryVM);
            _pumpResultSummaryHelper = CreateSummaryHelper(PumpSummaryGrid, pumpResultSummaryVM);
            // Fills all seven summaries. The pipe refresh covers prli, prnn and pump.
            RefreshResultSummaryRows();
        }

        /// <summary>
        /// Initial runs once for each helper, before any rows are added to it.
        /// </summary>
        private static DesignBasisGridHelper CreateSummaryHelper(DataGrid grid, DesignBasisSummaryViewModel vm)
        {
            var helper = new DesignBasisGridHelper(grid, vm);
            helper.Initial();
            return helper;
        }

        private void PrliResultSummaryGridAddRows()
        {
            // The item filter is set and the fields are cleared before any column is added. The
            // columns below are then added in display order.
            prliResultSummaryVM.SetItems(_allItems, IsPrliItem);
            prliResultSummaryVM.ClearFields();

            // Stops a data index from being added twice. A repeat keeps its first position and its
            // first width. For example, if the settings list 5 and 400, 5 is skipped because it
            // was already added with width 80, and 400 is appended with width 80.
            var addedDataIndices = new HashSet<int>();
            void AddPrli(int dataIndex, double width = 80)
            {
                if (addedDataIndices.Add(dataIndex))
                    prliResultSummaryVM.AddDataIndex("prli", dataIndex, null, null, width, 0d, false, true);
            }

            // Index 2 gets width 160 and index 4 gets 100. Every other column uses the default of
            // 80.
            AddPrli(2, 160);
            AddPrli(4, 100);
            AddPrli(5);
            AddPrli(381);
            AddPrli(382);

            // Line type, then the rows the pipe criteria check for each state.
            prliResultSummaryVM.AddFieldRaw("Line Type", item => DesignBasisGridHelper.SafeGet(item, PIPE_TYPE_INDEX), key: "LineType", width: 240, minWidth: 240);
            // Line Type is a raw field, not a data index, so it does not enter addedDataIndices.
            // It sits after column 382 and before these fixed criteria columns.
            foreach (int dataIndex in new[] { 11, 12, 17, 27, 33, 48, 53, 69, 325 })
                AddPrli(dataIndex);

            // Extra columns read from slot 3011 come after the fixed ones. Any index already shown
            // is dropped.
            foreach (int dataIndex in LoadPipeSummaryExtraColumnIndices(PRLI_SUMMARY_PROPERTIES_DATA_INDEX, "prli"))
                AddPrli(dataIndex);

            // The helper is assigned in the constructor before the first call, so this refresh
            // runs then and on every later rebuild.
            _prliResultSummaryHelper?.RefreshColumnsAndRows();
        }

        private void RefreshResultSummaryRows()
        {
            // Pipe comes first and also rebuilds pump. Flow, cvlv, hexr and hets each rebuild only
            // their own grid.
            RefreshPipeResultSummaryRows();
            RefreshFlowResultSummaryRows();
            RefreshCvlvResultSummaryRows();
            RefreshHexrResultSummaryRows();
            RefreshHetsResultSummaryRows();
        }

        /// <summary>Both pipe summaries and the pump summary.</summary>
        private void RefreshPipeResultSummaryRows()
        {
            PrliResultSummaryGridAddRows();
            PrnnResultSummaryGridAddRows();
            PumpResultSummaryGridAddRows();
        }

        private void RefreshFlowResultSummaryRows() => FlowResultSummaryGridAddRows();
        private void RefreshCvlvResultSummaryRows() => CvlvResultSummaryGridAddRows();
        private void RefreshHexrResultSummaryRows() => HexrResultSummaryGridAddRows();
        private void RefreshHetsResultSummaryRows() => HetsResultSummaryGridAddRows();

        /// <summary>
        /// Each check compares the table's current serialization with the JSON it last loaded or
        /// saved.
        /// </summary>
        private bool HasUnsavedPipeCriteriaChanges() => _criteria["pipe"].HasUnsavedChanges;
        private bool HasUnsavedFlowCriteriaChanges() => _criteria["flow"].HasUnsavedChanges;
        private bool HasUnsavedCvlvCriteriaChanges() => _criteria["cvlv"].HasUnsavedChanges;
        private bool HasUnsavedHexrCriteriaChanges() => _criteria["hexr"].HasUnsavedChanges;
        private bool HasUnsavedHetsCriteriaChanges() => _criteria["hets"].HasUnsavedChanges;
        private bool HasUnsavedPumpCriteriaChanges() => _criteria["pump"].HasUnsavedChanges;

        private void SavePipeCriteriaChanges(bool showMessage)
        {
            SaveCriteria("pipe", showMessage);
            // The pipe summaries colour their cells by the pipe criteria.
            RefreshPipeResultSummaryRows();
        }

        private void SaveFlowCriteriaChanges(bool showMessage) => SaveCriteria("flow", showMessage);
        private void SaveCvlvCriteriaChanges(bool showMessage) => SaveCriteria("cvlv", showMessage);
        private void SaveHexrCriteriaChanges(bool showMessage) => SaveCriteria("hexr", showMessage);
        private void SaveHetsCriteriaChanges(bool showMessage) => SaveCriteria("hets", showMessage);
        private void SavePumpCriteriaChanges(bool showMessage) => SaveCriteria("pump", showMessage);

        private void SaveCriteria(string kind, bool showMessage)
        {
            CriteriaTable table = _criteria[kind];
            // Called before Save, so the serialized rows include the value still being edited in a
            // cell.
            table.Grid.CommitPendingEdit();
            table.Save();
            // An open workbook reapplies the saved type list to its Criteria Type rows.
            switch (kind)
            {
                // A null Active means no workbook is open, and nothing is refreshed. There is no
                // pump case, so a pump save refreshes no workbook.
                case "pipe": PipeWorkbookView.Active?.RefreshWorkPipeCriteriaAfterSave(); break;
                case "hexr": EquipmentWorkbookView.Active?.RefreshWorkHexrCriteriaTypeRows(); break;
                case "hets": EquipmentWorkbookView.Active?.RefreshWorkHetsCriteriaTypeRows(); break;
                case "cvlv": InstrumentWorkbookView.Active?.RefreshWorkCvlvCriteriaTypeRows(); break;
                case "flow": InstrumentWorkbookView.Active?.RefreshWorkFlowCriteriaTypeRows(); break;
            }
            // For example, kind "hexr" gives "Win_Set_Design HEXR Criteria".
            WinHelper.MarkDirty($"Win_Set_Design {kind.ToUpper()} Criteria");
            if (showMessage)
                MessageBox.Show("Design criteria saved.", "Design Criteria", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CriteriaAddRow_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the kind key, which must match a key in _criteria.
            CriteriaTable table = _criteria[(string)((FrameworkElement)sender).Tag];
            table.Grid.CommitPendingEdit();
            table.Rows.Add(new CriteriaRow());
            table.Grid.RefreshAll();
            // Selects the first cell of the new last row. With three rows, that is row 2, column
            // 0.
            table.Grid.SelectCell(table.Rows.Count - 1, 0);
        }

        private void CriteriaDelRow_Click(object sender, RoutedEventArgs e)
        {
            CriteriaTable table = _criteria[(string)((FrameworkElement)sender).Tag];
            table.Grid.CommitPendingEdit();
            // Indices at or past Rows.Count are dropped, and removal runs from the highest index
            // down so earlier removals do not shift later ones. With {1, 3} selected, row 3 goes
            // first and then row 1. In ascending order, the second removal would hit the old row
            // 4.
            foreach (int index in table.Grid.GetSelectedRowIndices().Where(i => i < table.Rows.Count).OrderByDescending(i => i))
                table.Rows.RemoveAt(index);
            table.Grid.RefreshAll();
        }

        private void CriteriaSave_Click(object sender, RoutedEventArgs e)
        {
            string kind = (string)((FrameworkElement)sender).Tag;
            // Pipe goes through SavePipeCriteriaChanges so the pipe summaries are rebuilt as well.
            // Other kinds only save.
            if (kind == "pipe") SavePipeCriteriaChanges(true);
            else SaveCriteria(kind, true);
        }

        /// <summary>One criteria entry: property name to text, as stored in the JSON array.</summary>
        private sealed class CriteriaRow
        {
            /// <summary>
            /// Lookups ignore case, so a stored key "linetype" fills the "LineType" column.
            /// </summary>
            public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The rows of one kind's criteria grid and the JSON last loaded or saved, which tells
        /// whether the grid holds unsaved edits.
        /// </summary>
        private sealed class CriteriaTable
        {
            private readonly int _dataIndex;
            private readonly string[] _properties;
            /// <summary>
            /// The serialization as of the last Load or Save, used as the baseline for
            /// HasUnsavedChanges.
            /// </summary>
            private string _savedJson;

            public ShapeWinGrid Grid { get; }
            public ObservableCollection<CriteriaRow> Rows { get; } = new();

            public CriteriaTable(ShapeWinGrid grid, int dataIndex, string[] properties)
            {
                Grid = grid;
                _dataIndex = dataIndex;
                _properties = properties;
                // Load fills Rows before SetData binds them to the grid.
                Load();
                // The first column is 200 wide, left-aligned text. Other columns are 120 wide.
                // "State" is a left-aligned, non-numeric combo box, and the rest are numeric and
                // right-aligned. The setter trims its text and stores null as "".
                Grid.SetData(Rows, properties.Select((p, i) => new ShapeWinGridColumn
                {
                    Header = p,
                    Width = i == 0 ? 200 : 120,
                    UseEmptyMarker = false,
                    IsNumeric = i > 0 && p != "State",
                    TextAlignment = i == 0 || p == "State" ? TextAlignment.Left : TextAlignment.Right,
                    EditorType = p == "State" ? ShapeWinGridType.ComboBox : ShapeWinGridType.Text,
                    ItemsSource = p == "State" ? new[] { "Liquid", "Vapor", "Two-Phase" } : null,
                    ValueGetter = row => ((CriteriaRow)row).Values.TryGetValue(p, out string v) ? v : "",
                    ValueSetter = (row, text) => ((CriteriaRow)row).Values[p] = (text ?? "").Trim(),
                }).ToList());
            }

            /// <summary>
            /// Reverting an edit back to its old text counts as no change. Keys outside _properties
            /// are not serialized, so they never count.
            /// </summary>
            public bool HasUnsavedChanges => Serialize() != _savedJson;

            private void Load()
            {
                Rows.Clear();
                var data = AppSettings.GlobalProjectData.UserSetItem.Data;
                // A slot past the end of the list reads as empty.
                string raw = data.Count > _dataIndex ? data[_dataIndex] : "";
                if (!string.IsNullOrWhiteSpace(raw) && !string.Equals(raw.Trim(), EMPTY_VALUE, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using JsonDocument doc = JsonDocument.Parse(raw);
                        // A root that is not an array, and entries that are not objects, are
                        // skipped without error.
                        if (doc.RootElement.ValueKind == JsonValueKind.Array)
                            foreach (JsonElement entry in doc.RootElement.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object))
                            {
                                var row = new CriteriaRow();
                                // String values are kept as text. Other kinds keep their raw JSON
                                // text, so 1.5 becomes "1.5" and true becomes "true".
                                foreach (JsonProperty p in entry.EnumerateObject())
                                    row.Values[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText();
                                Rows.Add(row);
                            }
                    }
                    catch (JsonException)
                    {
                        // Unreadable criteria open as an empty grid.
                    }
                }
                // The baseline is taken from Serialize rather than from raw. Stored JSON that
                // differs only in spacing, key order or missing properties therefore does not show
                // as unsaved. An entry without "State" serializes with "State": "".
                _savedJson = Serialize();
            }

            /// <summary>Every entry holds all of the grid's properties, in the grid's order.</summary>
            private string Serialize() => JsonSerializer.Serialize(Rows.Select(r =>
                _properties.ToDictionary(p => p, p => r.Values.TryGetValue(p, out string v) ? v : "")).ToList());

            public void Save()
            {
                var data = AppSettings.GlobalProjectData.UserSetItem.Data;
                // Pads the list with blanks until the slot exists. With 3000 entries and index
                // 3005, six blanks are added, for indices 3000 to 3005.
                while (data.Count <= _dataIndex)
                    data.Add("");
                // The baseline is updated along with the slot, so HasUnsavedChanges is false right
                // after a save.
                _savedJson = Serialize();
                data[_dataIndex] = _savedJson;
            }
        }
    }
}
