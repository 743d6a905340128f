using OBLELIX.Helpers;
using OBLELIX.Models;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace OBLELIX.Services
{
    /// <summary>
    /// What the AI workbook layout reads of one key of the workbook grid last shown
    /// (PesWorkbookPaste.Shown): a property row (its data index as text) or an item column
    /// (the item id in Data[0]). Get returns null for a key the grid does not hold.
    /// </summary>
    internal sealed class PropertyMaster
    {
        private readonly MatrixRow _row;

        private PropertyMaster(WorkbookGrid grid, MatrixRow row, string label)
        {
            _row = row;
            Label = label;
            // Section grids are named after their tab, e.g. WorkPrliGridW1.
            Section = Regex.Match(grid.Name ?? "", "(W[1-3]|R1)$").Value;
            // Rows name their kind in either case ("hets", "HETS"); a row without one applies to all.
            string prefix = row != null ? row.TypePrefix : grid.Rows.Select(r => r.TypePrefix).FirstOrDefault(t => !string.IsNullOrEmpty(t));
            AppliesTo = string.IsNullOrEmpty(prefix) ? null : prefix.ToLowerInvariant();
            HmbBasis = row == null ? null : PesWorkbookPaste.AbsoluteHmb(row.ItemKey);
            HasClassPath = row != null && grid.GetItemKeys().Any(id => grid.IsClassPasteDependentChoice(row.ItemKey, id, ""));
            IsCritical = row != null && ResultCriteriaHighlightHelper.IsTargetRow(row.TypePrefix, row.DataIndex);
        }

        public string Label { get; }
        public string Section { get; }
        /// <summary>The kind (type prefix) the row or item belongs to.</summary>
        public object AppliesTo { get; }
        public char? HmbBasis { get; }
        public bool IsAiHmbPropertyTable => HmbBasis.HasValue;
        public bool HasClassPath { get; }
        /// <summary>A result row checked against the design criteria.</summary>
        public bool IsCritical { get; }

        public bool IsAiWorkbookVisible(WorkbookGrid grid) => grid.IsVisible && (_row == null || grid.Rows.Contains(_row));

        public bool IsEditable(WorkbookGrid grid) => !grid.IsReadOnly && _row != null && !_row.Locked && grid.Rows.Contains(_row);

        public static PropertyMaster Get(string key)
        {
            var grid = PesWorkbookPaste.Shown;
            if (grid == null || key == null) return null;
            if (grid.Rows.FirstOrDefault(r => r.ItemKey == key) is MatrixRow row)
                return new PropertyMaster(grid, row, row.Label);
            if (!grid.GetItemKeys().Contains(key)) return null;
            // An item is labelled by its tag (Data[2]).
            var item = grid.Rows.Select(r => r.GetMappedItem(key)).FirstOrDefault(i => i != null);
            return new PropertyMaster(grid, null, item != null && item.Data.Count > 2 ? item.Data[2] : key);
        }
    }

    /// <summary>Display units of the workbook grid last shown.</summary>
    internal static class DisplayUnitConverter
    {
        /// <summary>True when the row's value is a quantity shown in a unit that the unit settings can change.</summary>
        public static bool Kind(string rowKey) =>
            PesWorkbookPaste.Shown?.Rows.FirstOrDefault(r => r.ItemKey == rowKey) is MatrixRow row
            && (GridCatalog.UnitKeyOf(row.TypePrefix, row.DataIndex) >= 0 || !string.IsNullOrEmpty(row.QuantityKey));
    }
}
