/*
 * Converts stored quantity values into the units the project has chosen and lets the user change
 * that choice. LoadUnits reads the chosen unit string for each quantity from the project settings
 * and turns it into a factor and offset pair, looked up in a unit table read once. GetA and GetB
 * serve those pairs and return 1 and 0 for any quantity not yet loaded. The dialog shows one unit
 * list per quantity. On OK it writes the changed choices back, reloads the factors, and only then
 * converts and recalculates every item and open view, so each conversion sees the new factors.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OBLELIX
{
    /// <summary>
    /// The unit settings dialog, and the unit factors every window uses: a stored value v of a
    /// quantity is shown as v * GetA(quantity) + GetB(quantity) in the unit the project chose.
    /// </summary>
    public partial class UnitSettingWindow : Window
    {
        /// <summary>
        /// Keyed by quantity kind and then by unit name. It is read on first use through Table and
        /// kept for the life of the process.
        /// </summary>
        private static Dictionary<string, Dictionary<string, Dictionary<string, double>>> _table;
        /// <summary>
        /// Ordinal keys make kind lookups case-sensitive. The dictionary stays empty until
        /// LoadUnits runs, so conversions are identity until then.
        /// </summary>
        private static readonly Dictionary<string, (double A, double B)> _factors = new(StringComparer.Ordinal);

        private readonly List<DrawingItem> _allItems;
        /// <summary>
        /// Each combo box is paired with its settings slot, so OK writes the choice back to the
        /// same index it was read from.
        /// </summary>
        private readonly List<(int Slot, ComboBox Box)> _boxes = new();

        /// <summary>Factor from the stored unit to the chosen unit; 1 before units are loaded.</summary>
        public static double GetA(string kind)
            => kind != null && _factors.TryGetValue(kind, out var f) ? f.A : 1.0;

        /// <summary>Offset added after the factor (temperature only); 0 before units are loaded.</summary>
        public static double GetB(string kind)
            => kind != null && _factors.TryGetValue(kind, out var f) ? f.B : 0.0;

        private static Dictionary<string, Dictionary<string, Dictionary<string, double>>> Table
            => _table ??= AppSettings.ReadUnitSetResource();

        /// <summary>Reads the project's chosen units (settings slots 1001..1018) into the factors.</summary>
        public static void LoadUnits()
        {
            var data = AppSettings.GlobalProjectData.UserSetItem?.Data;
            // Clearing first leaves only factors computed from the current settings.
            _factors.Clear();
            foreach (var q in UnitTable.Quantities)
            {
                // A missing or too-short settings list passes a null unit to UnitTable.Factor,
                // which decides the result.
                string unit = data != null && data.Count > q.Slot ? data[q.Slot] : null;
                _factors[q.Kind] = UnitTable.Factor(Table, q.Kind, unit);
            }
        }

        /// <summary>
        /// Recomputes the item's displayed values from its stored ones with the current factors.
        /// With <paramref name="refreshViews"/> the item's label grid and the windows showing it
        /// are refreshed as well.
        /// </summary>
        public static void ApplyFlowsheetItemUnitChange(DrawingItem item, bool refreshViews)
        {
            // Index 1 holds the type code, so items with fewer than two entries are skipped.
            if (item?.Data == null || item.Data.Count < 2) return;
            string type = (item.Data[1] ?? "").Trim().ToLowerInvariant();
            // Only the first four characters are compared, so " PUMP-01" becomes "pump". Shorter
            // codes are compared whole and fall to default.
            string head = type.Length >= 4 ? type.Substring(0, 4) : type;
            // Each equipment and line type converts first and then recalculates, so derived values
            // are built from converted inputs. The 3D types are only converted.
            switch (head)
            {
                case "batl": batlWindow.batlApplyUnitChange(item); batlWindow.batlCalculations3(item); break;
                case "bran": branWindow.branApplyUnitChange(item); branWindow.branCalculations3(item); break;
                case "chek": chekWindow.chekApplyUnitChange(item); chekWindow.chekCalculations3(item); break;
                case "comp": compWindow.compApplyUnitChange(item); compWindow.compCalculations3(item); break;
                case "hets": hetsWindow.hetsApplyUnitChange(item); hetsWindow.hetsCalculations3(item); break;
                case "hexr": hexrWindow.hexrApplyUnitChange(item); hexrWindow.hexrCalculations3(item); break;
                case "mvlv": mvlvWindow.mvlvApplyUnitChange(item); mvlvWindow.mvlvCalculations3(item); break;
                case "pump": pumpWindow.pumpApplyUnitChange(item); pumpWindow.pumpCalculations3(item); break;
                case "stra": straWindow.straApplyUnitChange(item); straWindow.straCalculations3(item); break;
                case "tank": tankWindow.tankApplyUnitChange(item); tankWindow.tankCalculations3(item); break;
                case "vdru": vdruWindow.vdruApplyUnitChange(item); vdruWindow.vdruCalculations3(item); break;
                case "colu": coluWindow.coluApplyUnitChange(item); coluWindow.coluCalculations3(item); break;
                case "hdru": hdruWindow.hdruApplyUnitChange(item); hdruWindow.hdruCalculations3(item); break;
                case "cvlv": cvlvWindow.cvlvApplyUnitChange(item); cvlvWindow.cvlvCalculations3(item); break;
                case "redu": reduWindow.reduApplyUnitChange(item); reduWindow.reduCalculations3(item); break;
                case "flow": flowWindow.flowApplyUnitChange(item); flowWindow.flowCalculations3(item); break;
                case "pits": a3dsWindows.pitsApplyUnitChange(item); break;
                case "floo": a3dsWindows.flooApplyUnitChange(item); break;
                case "tlor": a3dsWindows.tlorApplyUnitChange(item); break;
                case "rack": a3dsWindows.rackApplyUnitChange(item); break;
                case "wayp": a3dsWindows.waypApplyUnitChange(item); break;
                case "prli": new LineCalculation().prliApplyUnitChange(item); new LineCalculation().prliCalculations3(item); break;
                case "prnn": new LineCalculation().prnnApplyUnitChange(item); new LineCalculation().prnnCalculations3(item); break;
                // Unknown types return here, so no view is refreshed for them.
                default: return;
            }

            if (!refreshViews) return;
            // Index 2 is the item's tag. The label grid is refreshed only when the tag is present.
            if (item.Data.Count > 2 && !string.IsNullOrWhiteSpace(item.Data[2]))
                WinHelper.MainWin?.RefreshDataGrid(item.Data[2], true, false);
            LineCalculation.RefreshOpenWindowByItem(item);
        }

        public UnitSettingWindow(List<DrawingItem> allItems)
        {
            InitializeComponent();
            _allItems = allItems ?? new List<DrawingItem>();
            WinHelper.SetGlobalWindowOpenPosition(Application.Current.MainWindow, this, 402);

            var data = AppSettings.GlobalProjectData.UserSetItem?.Data;
            foreach (var q in UnitTable.Quantities)
            {
                // Rows go after any rows already defined in the grid, so the new row's index is
                // the current row count.
                int row = UnitGrid.RowDefinitions.Count;
                UnitGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var label = new TextBlock { Text = q.Label, Margin = new Thickness(0, 3, 12, 3), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(label, row);
                UnitGrid.Children.Add(label);

                // A kind missing from the table gets an empty list, so only a stored unit can
                // appear in it.
                List<string> units = Table.TryGetValue(q.Kind, out var u) ? u.Keys.ToList() : new List<string>();
                string current = data != null && data.Count > q.Slot ? (data[q.Slot] ?? "").Trim() : "";
                // A stored unit that differs only in case, such as "KPA" against "kPa", is mapped
                // to the table spelling so the list can select it.
                if (current.Length > 0 && !units.Contains(current))
                    current = units.FirstOrDefault(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase)) ?? current;
                // A stored unit that is not in the table is inserted first, so it stays selected
                // and is not shown as blank.
                if (current.Length > 0 && !units.Contains(current)) units.Insert(0, current);

                // With no stored unit nothing is selected, and OK then skips this slot.
                var box = new ComboBox { ItemsSource = units, SelectedItem = current.Length > 0 ? current : null, Margin = new Thickness(0, 3, 0, 3) };
                Grid.SetRow(box, row);
                Grid.SetColumn(box, 1);
                UnitGrid.Children.Add(box);
                _boxes.Add((q.Slot, box));
            }
        }

        /// <summary>
        /// Stores the chosen units and, when any changed, converts every displayed value of the
        /// project to them.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var data = AppSettings.GlobalProjectData.UserSetItem?.Data;
            bool changed = false;
            if (data != null)
            {
                foreach (var (slot, box) in _boxes)
                {
                    // Slots past the end of the settings list are skipped, because the list is
                    // never extended here.
                    if (box.SelectedItem is not string unit || data.Count <= slot) continue;
                    // The comparison is ordinal, so a change of case alone counts as a change.
                    if (string.Equals(data[slot], unit, StringComparison.Ordinal)) continue;
                    data[slot] = unit;
                    changed = true;
                }
            }

            // When nothing changed, nothing is converted and the project is not marked dirty, but
            // the dialog still closes with true.
            if (changed)
            {
                // Factors are reloaded before any conversion, because every refresh below reads
                // GetA and GetB.
                LoadUnits();
                // Iterating a copy keeps the loop valid even if the item list changes during the
                // refreshes.
                foreach (var item in _allItems.ToList())
                    ApplyFlowsheetItemUnitChange(item, true);
                settingsWindow.settingsApplyUnitChange();
                Win3DRender.Render3DApplyUnitChange();
                LineCalculation.RefreshAllPressureLockGrids();
                PipeWorkbookView.Active?.PipeworkRefreshFromData();
                EquipmentWorkbookView.Active?.EquipmentworkRefreshFromData();
                InstrumentWorkbookView.Active?.InstrumentworkRefreshFromData();
                foreach (var render in Application.Current.Windows.OfType<Win3DRender>())
                    render.Render3DRefreshFromData();
                WinHelper.MarkDirty("UnitSettingWindow OK");
            }

            DialogResult = true;
        }
    }
}
