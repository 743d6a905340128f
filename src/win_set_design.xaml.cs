/*
 * Builds the column layout of the six result summary grids (non-Newtonian pipe, flowmeter, control
 * valve, heat exchanger, heater, pump) and manages the user-chosen extra columns for each. Each
 * saved choice is a JSON list of ints in AppSettings.GlobalProjectData.UserSetItem.Data, at a slot
 * given by a per-type storage constant. Each grid builder filters the shared item list by a type
 * prefix, clears its fields, adds fixed columns, then adds the saved extras, with duplicates
 * skipped through a local set. The extra-column dialog loads the saved list, offers options taken
 * from that type's property address list, and saves the filtered result. It then marks the project
 * dirty and rebuilds the grids. Closing the window commits pending grid edits and asks whether to
 * save any changed design criteria.
 */
using HelixToolkit.Wpf.SharpDX.Model.Scene;
using HelixToolkit.Wpf.SharpDX.Model;
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBLELIX
{
    public partial class designSetWindow : Window
    {
        /// <summary>
        /// SetItems binds the rows to the items whose data index 1 starts with "prnn", and
        /// ClearFields drops the previous columns. The method can therefore be called again to
        /// rebuild the grid without piling up columns. Fixed columns are registered before the
        /// saved extras so that they keep their set widths and take precedence.
        /// </summary>
        private void PrnnResultSummaryGridAddRows()
        {
            prnnResultSummaryVM.SetItems(_allItems, IsPrnnItem);
            prnnResultSummaryVM.ClearFields();

            var addedDataIndices = new HashSet<int>();
            // HashSet.Add returns false for an index already seen, so a second request for the
            // same data index adds no second column and the first call's width and visibility win.
            // For example, if the saved extras hold 11, the loop below skips it because
            // AddPrnn(11) already added it.
            void AddPrnn(int dataIndex, double width = 80, bool isVisible = true)
            {
                if (addedDataIndices.Add(dataIndex))
                    prnnResultSummaryVM.AddDataIndex("prnn", dataIndex, null, null, width, 0d, isVisible, true);
            }

            // Shared information first.
            AddPrnn(2, 160, true);
            AddPrnn(4, 100, true);
            AddPrnn(5, 80, true);
            AddPrnn(381, 80, true);
            AddPrnn(382, 80, true);

            // Pipe columns.
            prnnResultSummaryVM.AddFieldRaw("Line Type", item => DesignBasisGridHelper.SafeGet(item, PIPE_TYPE_INDEX), key: "LineType", width: 240, minWidth: 240);
            // The "Line Type" column above is a raw field keyed by name, not a data index. It is
            // not tracked in addedDataIndices, so an extra column for PIPE_TYPE_INDEX would not be
            // blocked by it.
            AddPrnn(11, 80, true);
            AddPrnn(12, 80, true);
            AddPrnn(17, 80, true);
            AddPrnn(27, 80, true);
            AddPrnn(33, 80, true);

            // User-selected non-Newtonian pipe summary properties.
            foreach (int dataIndex in LoadPipeSummaryExtraColumnIndices(PRNN_SUMMARY_PROPERTIES_DATA_INDEX, "prnn"))
                if (addedDataIndices.Add(dataIndex))
                    prnnResultSummaryVM.AddDataIndex("prnn", dataIndex, null, null, 80, 0, true, true);

            // The null-conditional call skips the refresh while the helper does not exist yet. The
            // view model's fields are still rebuilt, so a helper created later finds them in
            // place.
            _prnnResultSummaryHelper?.RefreshColumnsAndRows();
        }

        /// <summary>
        /// Follows the same pattern as the non-Newtonian pipe grid, filtering items whose data
        /// index 1 starts with "flow". The type column reads raw data index 991 instead of a named
        /// constant.
        /// </summary>
        private void FlowResultSummaryGridAddRows()
        {
            flowResultSummaryVM.SetItems(_allItems, IsFlowItem);
            flowResultSummaryVM.ClearFields();

            var addedDataIndices = new HashSet<int>();
            void AddFlow(int dataIndex, double width = 80, bool isVisible = true)
            {
                if (addedDataIndices.Add(dataIndex))
                    flowResultSummaryVM.AddDataIndex("flow", dataIndex, null, null, width, 0d, isVisible, true);
            }

            // Shared information first.
            AddFlow(2, 160, true);
            AddFlow(201, 160, true);

            // Flowmeter columns
            flowResultSummaryVM.AddFieldRaw("Flowmeter Type", item => DesignBasisGridHelper.SafeGet(item, 991), key: "FlowmeterType", width: 180, minWidth: 180);
            // Data indices 1104 to 1106 appear in the same order in the flowmeter, control valve,
            // heater and pump grids, always with width 90.
            AddFlow(1104, 90, true);
            AddFlow(1105, 90, true);
            AddFlow(1106, 90, true);

            // User-selected Flowmeter summary properties.
            foreach (int dataIndex in LoadPipeSummaryExtraColumnIndices(FLOW_SUMMARY_PROPERTIES_DATA_INDEX, "flow"))
                if (addedDataIndices.Add(dataIndex))
                    flowResultSummaryVM.AddDataIndex("flow", dataIndex, null, null, 80, 0, true, true);

            _flowResultSummaryHelper?.RefreshColumnsAndRows();
        }

        /// <summary>
        /// Follows the same steps as the flowmeter grid for items whose data index 1 starts with
        /// "cvlv", with its own storage slot and its own set of valid extra indices.
        /// </summary>
        private void CvlvResultSummaryGridAddRows()
        {
            cvlvResultSummaryVM.SetItems(_allItems, IsCvlvItem);
            cvlvResultSummaryVM.ClearFields();

            var addedDataIndices = new HashSet<int>();
            void AddCvlv(int dataIndex, double width = 80, bool isVisible = true)
            {
                if (addedDataIndices.Add(dataIndex))
                    cvlvResultSummaryVM.AddDataIndex("cvlv", dataIndex, null, null, width, 0, isVisible, true);
            }

            // Shared information first.
            AddCvlv(2, 160, true);
            AddCvlv(201, 160, true);

            // Control valve columns
            cvlvResultSummaryVM.AddFieldRaw("Control Valve Type", item => DesignBasisGridHelper.SafeGet(item, 991), key: "ControlValveType", width: 180, minWidth: 180);
            AddCvlv(1104, 90, true);
            AddCvlv(1105, 90, true);
            AddCvlv(1106, 90, true);

            // User-selected Control Valve summary properties.
            foreach (int dataIndex in LoadPipeSummaryExtraColumnIndices(CVLV_SUMMARY_PROPERTIES_DATA_INDEX, "cvlv"))
                if (addedDataIndices.Add(dataIndex))
                    cvlvResultSummaryVM.AddDataIndex("cvlv", dataIndex, null, null, 80, 0, true, true);

            _cvlvResultSummaryHelper?.RefreshColumnsAndRows();
        }

        /// <summary>
        /// Heat exchanger items get two raw type columns (shell and tube) and two fixed triples:
        /// 1104 to 1106, then 1204 to 1206. All six are registered before the saved extras, so none
        /// of them is duplicated by a saved choice.
        /// </summary>
        private void HexrResultSummaryGridAddRows()
        {
            hexrResultSummaryVM.SetItems(_allItems, IsHexrItem);
            hexrResultSummaryVM.ClearFields();

            var addedDataIndices = new HashSet<int>();
            void AddHexr(int dataIndex, double width = 80, bool isVisible = true)
            {
                if (addedDataIndices.Add(dataIndex))
                    hexrResultSummaryVM.AddDataIndex("hexr", dataIndex, null, null, width, 0, isVisible, true);
            }

            // Shared information first.
            AddHexr(2, 160, true);
            AddHexr(201, 160, true);

            // Heat exchanger columns
            hexrResultSummaryVM.AddFieldRaw("Shell Service Type", item => DesignBasisGridHelper.SafeGet(item, HEXR_SHELL_TYPE_INDEX), key: "ShellServiceType", width: 180, minWidth: 180);
            hexrResultSummaryVM.AddFieldRaw("Tube Service Type", item => DesignBasisGridHelper.SafeGet(item, HEXR_TUBE_TYPE_INDEX), key: "TubeServiceType", width: 180, minWidth: 180);
            AddHexr(1104, 90, true);
            AddHexr(1105, 90, true);
            AddHexr(1106, 90, true);
            AddHexr(1204, 90, true);
            AddHexr(1205, 90, true);
            AddHexr(1206, 90, true);

            // User-selected Heat Exchanger summary properties.
            foreach (int dataIndex in LoadPipeSummaryExtraColumnIndices(HEXR_SUMMARY_PROPERTIES_DATA_INDEX, "hexr"))
                if (addedDataIndices.Add(dataIndex))
                    hexrResultSummaryVM.AddDataIndex("hexr", dataIndex, null, null, 80, 0, true, true);

            _hexrResultSummaryHelper?.RefreshColumnsAndRows();
        }

        /// <summary>
        /// Heater grid for items whose data index 1 starts with "hets". It has the same fixed
        /// layout as the flowmeter grid, with 991 as a raw "Heater Type" field.
        /// </summary>
        private void HetsResultSummaryGridAddRows()
        {
            hetsResultSummaryVM.SetItems(_allItems, IsHetsItem);
            hetsResultSummaryVM.ClearFields();

            var addedDataIndices = new HashSet<int>();
            void AddHets(int dataIndex, double width = 80, bool isVisible = true)
            {
                if (addedDataIndices.Add(dataIndex))
                    hetsResultSummaryVM.AddDataIndex("hets", dataIndex, null, null, width, 0, isVisible, true);
            }

            // Shared information first.
            AddHets(2, 160, true);
            AddHets(201, 160, true);

            // Heater columns
            hetsResultSummaryVM.AddFieldRaw("Heater Type", item => DesignBasisGridHelper.SafeGet(item, 991), key: "HeaterType", width: 180, minWidth: 180);
            AddHets(1104, 90, true);
            AddHets(1105, 90, true);
            AddHets(1106, 90, true);

            // User-selected Heater summary properties.
            foreach (int dataIndex in LoadPipeSummaryExtraColumnIndices(HETS_SUMMARY_PROPERTIES_DATA_INDEX, "hets"))
                if (addedDataIndices.Add(dataIndex))
                    hetsResultSummaryVM.AddDataIndex("hets", dataIndex, null, null, 80, 0, true, true);

            _hetsResultSummaryHelper?.RefreshColumnsAndRows();
        }

        /// <summary>
        /// The pump grid shows the type as data index 991 through AddPump with isVisible false, not
        /// as a raw field. Because 991 is added to the set, a saved extra 991 will not create a
        /// second, visible copy.
        /// </summary>
        private void PumpResultSummaryGridAddRows()
        {
            pumpResultSummaryVM.SetItems(_allItems, IsPumpItem);
            pumpResultSummaryVM.ClearFields();

            var addedDataIndices = new HashSet<int>();
            void AddPump(int dataIndex, double width = 80, bool isVisible = true)
            {
                if (addedDataIndices.Add(dataIndex))
                    pumpResultSummaryVM.AddDataIndex("pump", dataIndex, null, null, width, 0, isVisible, true);
            }

            // Shared/default information first.
            AddPump(2, 160, true);
            AddPump(201, 160, true);

            // Pump type before head data. Intentionally hidden by default.
            AddPump(991, 100, false);
            // These head columns come after the hidden type column, so the pump type keeps its
            // place ahead of them in the column order.
            AddPump(1104, 90, true);
            AddPump(1105, 90, true);
            AddPump(1106, 90, true);

            // User-selected Pump summary properties.
            foreach (int dataIndex in LoadPipeSummaryExtraColumnIndices(PUMP_SUMMARY_PROPERTIES_DATA_INDEX, "pump"))
                if (addedDataIndices.Add(dataIndex))
                    pumpResultSummaryVM.AddDataIndex("pump", dataIndex, null, null, 80, 0, true, true);

            _pumpResultSummaryHelper?.RefreshColumnsAndRows();
        }

        /// <summary>
        /// Returns the saved extra-column indices for one grid type, or an empty list in any of
        /// these cases: the slot is blank, the slot equals EMPTY_VALUE in any letter case, the JSON
        /// fails to parse, or the JSON is the literal null. For example, with 5 and 7 in the type's
        /// address list and 999 not, a stored "[7,999,5,7]" loads as [7,5].
        /// </summary>
        private List<int> LoadPipeSummaryExtraColumnIndices(int storageIndex, string sourceType)
        {
            // Pads Data first so the indexer below cannot run past the end of the list for a slot
            // that was never written.
            EnsureGlobalProjectDataIndex(storageIndex);
            string raw = AppSettings.GlobalProjectData.UserSetItem.Data[storageIndex];
            if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, EMPTY_VALUE, StringComparison.OrdinalIgnoreCase))
                return [];

            try
            {
                var indices = System.Text.Json.JsonSerializer.Deserialize<List<int>>(raw) ?? [];
                return SanitizePipeSummaryExtraColumnIndices(indices, sourceType);
            }
            catch
            {
                return [];
            }
        }

        /// <summary>
        /// The selection is filtered the same way as on load before it is serialized, so the stored
        /// slot holds only distinct indices that are valid for the type. The dirty label
        /// upper-cases the type, giving for example "Win_Set_Design HEXR Summary Extra Columns".
        /// </summary>
        private void SaveSummaryExtraColumnIndices(int storageIndex, string sourceType, IEnumerable<int> indices)
        {
            EnsureGlobalProjectDataIndex(storageIndex);
            var values = SanitizePipeSummaryExtraColumnIndices(indices, sourceType);
            AppSettings.GlobalProjectData.UserSetItem.Data[storageIndex] = System.Text.Json.JsonSerializer.Serialize(values);
            WinHelper.MarkDirty($"Win_Set_Design {sourceType.ToUpper()} Summary Extra Columns");
        }

        /// <summary>
        /// Negative entries in the address list are excluded from the valid set, so a negative
        /// index never survives. Distinct keeps the first occurrence of each index, so the user's
        /// order is preserved.
        /// </summary>
        private static List<int> SanitizePipeSummaryExtraColumnIndices(IEnumerable<int> indices, string sourceType)
        {
            var validIndices = GetPipeSummaryPropertyAddresses(sourceType).Where(x => x >= 0).ToHashSet();
            return indices
                .Where(validIndices.Contains)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// The comparisons ignore case, so "FLOW" and "flow" return the same array. The array is
        /// returned as is, and callers only read from it.
        /// </summary>
        private static int[] GetPipeSummaryPropertyAddresses(string sourceType)
        {
            if (string.Equals(sourceType, "flow", StringComparison.OrdinalIgnoreCase)) return tableSetWindow.FlowPropertyAddresses;
            if (string.Equals(sourceType, "cvlv", StringComparison.OrdinalIgnoreCase)) return tableSetWindow.CvlvPropertyAddresses;
            if (string.Equals(sourceType, "hexr", StringComparison.OrdinalIgnoreCase)) return tableSetWindow.HexrPropertyAddresses;
            if (string.Equals(sourceType, "hets", StringComparison.OrdinalIgnoreCase)) return tableSetWindow.HetsPropertyAddresses;
            if (string.Equals(sourceType, "prnn", StringComparison.OrdinalIgnoreCase)) return tableSetWindow.PrnnPropertyAddresses;
            if (string.Equals(sourceType, "pump", StringComparison.OrdinalIgnoreCase)) return tableSetWindow.PumpPropertyAddresses;
            // Any type not matched above uses the Prli address list. This includes "prli" and
            // unknown strings.
            return tableSetWindow.PrliPropertyAddresses;
        }

        /// <summary>
        /// The result is passed to the extra-column dialog as the summary's display name. Matching
        /// ignores case, as in the address lookup above.
        /// </summary>
        private static string GetSummaryName(string sourceType)
        {
            if (string.Equals(sourceType, "flow", StringComparison.OrdinalIgnoreCase)) return "Flowmeter Summary";
            if (string.Equals(sourceType, "cvlv", StringComparison.OrdinalIgnoreCase)) return "Control Valve Summary";
            if (string.Equals(sourceType, "prnn", StringComparison.OrdinalIgnoreCase)) return "Pipe Summary - Non-newtonian";
            if (string.Equals(sourceType, "hexr", StringComparison.OrdinalIgnoreCase)) return "Heat Exchanger Summary";
            if (string.Equals(sourceType, "hets", StringComparison.OrdinalIgnoreCase)) return "Heater Summary";
            if (string.Equals(sourceType, "pump", StringComparison.OrdinalIgnoreCase)) return "Pump Summary";
            // Any type not matched above gets the Newtonian pipe name.
            return "Pipe Summary - Newtonian";
        }

        /// <summary>
        /// This handler and the six after it differ only in the type string, the storage slot and
        /// the dialog title passed to OpenSummaryExtraColumnWindow.
        /// </summary>
        private void PrliSummaryExtraColumns_Click(object sender, RoutedEventArgs e)
        {
            OpenSummaryExtraColumnWindow("prli", PRLI_SUMMARY_PROPERTIES_DATA_INDEX, "Pipe Summary Extra Columns - Newtonian");
        }

        private void PrnnSummaryExtraColumns_Click(object sender, RoutedEventArgs e)
        {
            OpenSummaryExtraColumnWindow("prnn", PRNN_SUMMARY_PROPERTIES_DATA_INDEX, "Pipe Summary Extra Columns - Non-newtonian");
        }

        private void FlowSummaryExtraColumns_Click(object sender, RoutedEventArgs e)
        {
            OpenSummaryExtraColumnWindow("flow", FLOW_SUMMARY_PROPERTIES_DATA_INDEX, "Flowmeter Summary Extra Columns");
        }

        private void CvlvSummaryExtraColumns_Click(object sender, RoutedEventArgs e)
        {
            OpenSummaryExtraColumnWindow("cvlv", CVLV_SUMMARY_PROPERTIES_DATA_INDEX, "Control Valve Summary Extra Columns");
        }

        private void HexrSummaryExtraColumns_Click(object sender, RoutedEventArgs e)
        {
            OpenSummaryExtraColumnWindow("hexr", HEXR_SUMMARY_PROPERTIES_DATA_INDEX, "Heat Exchanger Summary Extra Columns");
        }

        private void HetsSummaryExtraColumns_Click(object sender, RoutedEventArgs e)
        {
            OpenSummaryExtraColumnWindow("hets", HETS_SUMMARY_PROPERTIES_DATA_INDEX, "Heater Summary Extra Columns");
        }

        private void PumpSummaryExtraColumns_Click(object sender, RoutedEventArgs e)
        {
            OpenSummaryExtraColumnWindow("pump", PUMP_SUMMARY_PROPERTIES_DATA_INDEX, "Pump Summary Extra Columns");
        }

        /// <summary>
        /// Rebuilds the result summary rows on demand, without changing any saved extra-column
        /// choice.
        /// </summary>
        private void UpdateSummaryRows_Click(object sender, RoutedEventArgs e)
        {
            RefreshResultSummaryRows();
        }

        /// <summary>
        /// The dialog opens with the currently saved selection and the label-filtered options. Only
        /// a dialog result of true saves; false or null leaves the stored list and the grids
        /// untouched.
        /// </summary>
        private void OpenSummaryExtraColumnWindow(string sourceType, int storageIndex, string title)
        {
            GridCatalogDefaults.EnsureLoaded();
            var items = BuildSummaryPropertyOptions(sourceType);

            var wnd = new PipeSummaryExtraColumnSettingWindow(
                LoadPipeSummaryExtraColumnIndices(storageIndex, sourceType),
                items,
                GetSummaryName(sourceType))
            {
                Owner = this,
                Title = title,
            };

            if (WinHelper.ShowDialogWithShake(wnd) != true)
                return;

            SaveSummaryExtraColumnIndices(storageIndex, sourceType, wnd.SelectedDataIndices);
            // Flowmeter, control valve, heat exchanger and heater have their own refresh methods.
            // Every other type, including prli, prnn and pump, falls through to
            // RefreshPipeResultSummaryRows at the end.
            if (string.Equals(sourceType, "flow", StringComparison.OrdinalIgnoreCase))
            {
                RefreshFlowResultSummaryRows();
                return;
            }

            if (string.Equals(sourceType, "cvlv", StringComparison.OrdinalIgnoreCase))
            {
                RefreshCvlvResultSummaryRows();
                return;
            }

            if (string.Equals(sourceType, "hexr", StringComparison.OrdinalIgnoreCase))
            {
                RefreshHexrResultSummaryRows();
                return;
            }

            if (string.Equals(sourceType, "hets", StringComparison.OrdinalIgnoreCase))
            {
                RefreshHetsResultSummaryRows();
                return;
            }

            RefreshPipeResultSummaryRows();
        }

        /// <summary>
        /// Builds the option list from the type's address list and labels each entry with
        /// GridCatalog.LabelOf. Addresses whose label is blank are dropped, repeated addresses
        /// collapse to their first entry, and the list is sorted by label. Because saving filters
        /// against the address list rather than this option list, a saved index with a blank label
        /// stays valid even though the dialog does not show it.
        /// </summary>
        private List<PipeSummaryPropertyOption> BuildSummaryPropertyOptions(string sourceType)
        {
            GridCatalogDefaults.EnsureLoaded();
            return GetPipeSummaryPropertyAddresses(sourceType)
                .Select(index => new PipeSummaryPropertyOption
                {
                    Index = index,
                    Name = GridCatalog.LabelOf(sourceType, index)
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                .GroupBy(x => x.Index)
                .Select(g => g.First())
                .OrderBy(x => x.Name)
                .ToList();
        }

        /// <summary>
        /// Appends empty strings until Count exceeds index. For example, with Count 3 and index 5,
        /// three entries are added and Count becomes 6. A padded empty slot then loads as an empty
        /// selection.
        /// </summary>
        private static void EnsureGlobalProjectDataIndex(int index)
        {
            while (AppSettings.GlobalProjectData.UserSetItem.Data.Count <= index)
                AppSettings.GlobalProjectData.UserSetItem.Data.Add("");
        }

        /// <summary>
        /// Each predicate reads data index 1 and checks for a four-letter type prefix, ignoring
        /// case. SetItems uses them to decide which items each grid shows.
        /// </summary>
        private bool IsPrliItem(DrawingItem item) => DesignBasisGridHelper.SafeGet(item, 1).StartsWith("prli", StringComparison.OrdinalIgnoreCase);
        private bool IsPrnnItem(DrawingItem item) => DesignBasisGridHelper.SafeGet(item, 1).StartsWith("prnn", StringComparison.OrdinalIgnoreCase);
        private bool IsFlowItem(DrawingItem item) => DesignBasisGridHelper.SafeGet(item, 1).StartsWith("flow", StringComparison.OrdinalIgnoreCase);
        private bool IsCvlvItem(DrawingItem item) => DesignBasisGridHelper.SafeGet(item, 1).StartsWith("cvlv", StringComparison.OrdinalIgnoreCase);
        private bool IsHexrItem(DrawingItem item) => DesignBasisGridHelper.SafeGet(item, 1).StartsWith("hexr", StringComparison.OrdinalIgnoreCase);
        private bool IsHetsItem(DrawingItem item) => DesignBasisGridHelper.SafeGet(item, 1).StartsWith("hets", StringComparison.OrdinalIgnoreCase);
        private bool IsPumpItem(DrawingItem item) => DesignBasisGridHelper.SafeGet(item, 1).StartsWith("pump", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// These public methods let other code bring this window to a given design tab.
        /// </summary>
        public void SelectPipeDesignTab() => MainTabControl.SelectedItem = PipeDesignTab;
        public void SelectFlowDesignTab() => MainTabControl.SelectedItem = FlowDesignTab;
        public void SelectCvlvDesignTab() => MainTabControl.SelectedItem = CvlvDesignTab;
        public void SelectHexrDesignTab() => MainTabControl.SelectedItem = HexrDesignTab;
        public void SelectHetsDesignTab() => MainTabControl.SelectedItem = HetsDesignTab;
        public void SelectPumpDesignTab() => MainTabControl.SelectedItem = PumpDesignTab;


        /// <summary>
        /// A click on the window background moves keyboard focus to the tab control, taking it from
        /// whichever control held it.
        /// </summary>
        private void SettingWindow_MouseDown(object sender, MouseButtonEventArgs e) { Keyboard.Focus(MainTabControl); }

        /// <summary>
        /// Pending cell edits are committed first, so the unsaved-change checks below see values
        /// that are still being typed. Each check result is kept, so only categories that changed
        /// are saved.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            PipeCriteriaGrid.CommitPendingEdit();
            FlowCriteriaGrid.CommitPendingEdit();
            CvlvCriteriaGrid.CommitPendingEdit();
            HexrCriteriaGrid.CommitPendingEdit();
            HetsCriteriaGrid.CommitPendingEdit();
            PumpCriteriaGrid.CommitPendingEdit();

            var hasPipeChanges = HasUnsavedPipeCriteriaChanges();
            var hasFlowChanges = HasUnsavedFlowCriteriaChanges();
            var hasCvlvChanges = HasUnsavedCvlvCriteriaChanges();
            var hasHexrChanges = HasUnsavedHexrCriteriaChanges();
            var hasHetsChanges = HasUnsavedHetsCriteriaChanges();
            var hasPumpChanges = HasUnsavedPumpCriteriaChanges();

            // With no changes in any of the six categories, the window closes without a prompt.
            if (!hasPipeChanges && !hasFlowChanges && !hasCvlvChanges && !hasHexrChanges && !hasHetsChanges && !hasPumpChanges) { base.OnClosing(e); return; }

            var result = MessageBox.Show("Design criteria data has been changed.\nDo you want to save before closing ? ", "Design Criteria", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Cancel keeps the window open. No falls through to close and discards the changes.
            if (result == MessageBoxResult.Cancel) { e.Cancel = true; return; }

            if (result == MessageBoxResult.Yes)
            {
                if (hasPipeChanges) SavePipeCriteriaChanges(false);
                if (hasFlowChanges) SaveFlowCriteriaChanges(false);
                if (hasCvlvChanges) SaveCvlvCriteriaChanges(false);
                if (hasHexrChanges) SaveHexrCriteriaChanges(false);
                if (hasHetsChanges) SaveHetsCriteriaChanges(false);
                if (hasPumpChanges) SavePumpCriteriaChanges(false);

                // The checks run again after saving. If any category still reports unsaved
                // changes, closing is cancelled so the data is not lost.
                if (HasUnsavedPipeCriteriaChanges() || HasUnsavedFlowCriteriaChanges() || HasUnsavedCvlvCriteriaChanges() || HasUnsavedHexrCriteriaChanges() || HasUnsavedHetsCriteriaChanges() || HasUnsavedPumpCriteriaChanges()) { e.Cancel = true; return; }
            }

            base.OnClosing(e);
        }
    }
}
