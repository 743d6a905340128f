/*
 * Builds the category tree for a left-hand palette by grouping drawing items on the lowercased
 * first four characters of Data[1], naming each item by Data[2]. Categories follow a fixed order,
 * take display labels from a case-insensitive dictionary, and can be limited to a set of visible
 * prefixes. Each setter changes this state and calls RebuildFromAllItems, which rebuilds
 * Categories from scratch while keeping which categories were expanded. Status icons are refreshed
 * on each item using two stored indexes, then summarised on its category.
 */
using OBLELIX.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System;

namespace OBLELIX.ViewModels;

public sealed class LeftPaletteViewModel
{
    private readonly List<DrawingItem> _allItems;
    /// <summary>
    /// Passed unchanged to PaletteItem.RefreshStatusIcon for every item.
    /// </summary>
    private readonly int _conStatusIndex;
    private readonly int _shpStatusIndex;

    public ObservableCollection<CategoryVM> Categories { get; } = new();
    /// <summary>
    /// Stored lowercased; an empty set means every category is shown.
    /// </summary>
    private readonly HashSet<string> _visiblePrefixes;
    private readonly Dictionary<string, string> _displayLabels =
    new(StringComparer.OrdinalIgnoreCase)
    {
        ["batl"] = "Battery Limit",
        ["opcc"] = "Off-Page Connector",
        ["prli"] = "Pipe Newtonian",
        ["prnn"] = "Pipe Non-newtonian",
        ["pump"] = "Pump",
        ["vdru"] = "Vertical Drum",
        ["colu"] = "Column",
        ["comp"] = "Compressor",
        ["hdru"] = "Horizontal Drum",
        ["cvlv"] = "Control Valve",
        ["hexr"] = "Heat Exchanger",
        ["hets"] = "Heater",
        ["tank"] = "Tank",
        ["bran"] = "Branch",
        ["flow"] = "Flowmeter",
        ["mvlv"] = "Manual Valve",
        ["stra"] = "Strainer",
        ["chek"] = "Check Valve",
        ["redu"] = "Reducder",
        ["pits"] = "Pit",
        ["floo"] = "Floor",
        ["rack"] = "Pipe Rack",
        ["tlor"] = "Vehicle",
    };
    public LeftPaletteViewModel(List<DrawingItem> allItems, IEnumerable<string>? visiblePrefixes = null,
    int conStatusIndex = 212,
    int shpStatusIndex = 1091)
    {
        _allItems = allItems;
        _conStatusIndex = conStatusIndex;
        _shpStatusIndex = shpStatusIndex;
        // Null entries become empty strings and everything is lowercased, matching the lowercased
        // group keys.
        _visiblePrefixes = new HashSet<string>((visiblePrefixes ?? Enumerable.Empty<string>())
    .Select(s => (s ?? "").ToLowerInvariant()));
        RebuildFromAllItems();
    }

    public void SetVisiblePrefixes(IEnumerable<string> prefixes)
    {
        _visiblePrefixes.Clear();
        foreach (var p in prefixes ?? Enumerable.Empty<string>())
        {
            _visiblePrefixes.Add((p ?? "").ToLowerInvariant());
        }

        RebuildFromAllItems();
    }
    public void SetDisplayLabel(string prefix, string display)
    {
        // A blank prefix or a null label is ignored without a rebuild.
        if (string.IsNullOrWhiteSpace(prefix) || display == null) return;
        _displayLabels[prefix] = display;
        RebuildFromAllItems();
    }
    public void SetDisplayLabels(IDictionary<string, string> labels)
    {
        if (labels == null) return;
        foreach (var kv in labels)
            if (!string.IsNullOrWhiteSpace(kv.Key)) _displayLabels[kv.Key] = kv.Value;
        RebuildFromAllItems();
    }
    public void UpdateStatusIcon(DrawingItem item)
    {
        if (item?.Data == null || item.Data.Count <= 2)
        {
            return;
        }

        // Items are matched by reference first, then by Data[2] ignoring case, so an equal copy of
        // the item still finds its palette entry; only the first match is refreshed.
        var key = item.Data[2];
        foreach (var c in Categories)
        {
            var hit = c.Items.FirstOrDefault(x =>
                ReferenceEquals(x.ItemRef, item) ||
                string.Equals(x.ItemRef?.Data?[2], key, StringComparison.OrdinalIgnoreCase));
            if (hit != null)
            {
                hit.RefreshStatusIcon(_conStatusIndex, _shpStatusIndex);
                // The category icon is recomputed from its children because one child's status has
                // just changed.
                c.RefreshStatusIconFromChildren();
                return;
            }
        }
    }
    public void RebuildFromAllItems()
    {
        // Expanded keys are saved before Clear so the rebuilt categories reopen in the same state.
        var expandedKeys = Categories
            .Where(c => c.IsExpanded)
            .Select(c => c.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        Categories.Clear();

        // Business-defined category order.
        var orderList = new List<string>
        {
            "prli",   // Pipe Newtonian
            "prnn",   // Pipe Non-newtonian
            "batl",   // Battery Limit
            "opcc",   // Off-Page Connector
            "pump",   // Pump
            "bran",   // Branch
            "vdru",   // Vertical Drum
            "hdru",   // Horizontal Drum
            "colu",   // Column
            "comp",   // Compressor
            "hets",   // Heater
            "hexr",   // Heat Exchanger
            "tank",   // Tank
            "cvlv",   // Control Valve
            "flow",   // Flowmeter
            "mvlv",   // Manual Valve
            "stra",   // Strainer
            "chek",   // Check Valve
            "redu",   // Reducder
            "pits",   // Pit
            "floo",   // Floor
            "rack",   // Pipe Rack
            "tlor",   // Vehicle
        };

        // Items need more than two Data entries and a non-empty Data[1]; for example "PUMP-01"
        // gives key "pump", while "abc" stays "abc".
        var groups = _allItems
    .Where(it => it?.Data?.Count > 2 && !string.IsNullOrEmpty(it.Data[1]))
    .Select(it =>
    {
        var raw = it.Data[1];
        var key = raw.Length >= 4
            ? raw.Substring(0, 4)                                   // 行列 → 类别
            : raw;                                                  // kind → 原样
        return new { Item = it, KeyLower = key.ToLowerInvariant(), KeyUpper = key.ToUpperInvariant() };
    })
    .Where(x => _visiblePrefixes.Count == 0 || _visiblePrefixes.Contains(x.KeyLower))
    .GroupBy(x => x.KeyLower, x => x.Item)
            .OrderBy(g =>
            {
                // Keys missing from orderList get int.MaxValue and go after all listed ones;
                // OrderBy is stable, so they keep the order in which they first appear in the
                // items.
                var idx = orderList.IndexOf(g.Key);
                return idx >= 0 ? idx : int.MaxValue;
            });

        foreach (var g in groups)
        {
            var cat = new CategoryVM
            {
                Key = g.Key,
                Display = _displayLabels.TryGetValue(g.Key, out var d) ? d : g.Key, // fallback: use code if no friendly name
                IsExpanded = expandedKeys.Contains(g.Key),
            };
            // Items within a category are sorted by Data[2] with the default culture-aware string
            // comparison.
            foreach (var it in g.OrderBy(i => i.Data[2]))
            {
                var item = new PaletteItem
                {
                    DisplayName = it.Data[2],
                    ItemRef = it
                };
                item.RefreshStatusIcon(_conStatusIndex, _shpStatusIndex);
                cat.Items.Add(item);
            }
            cat.RefreshStatusIconFromChildren();
            Categories.Add(cat);
        }
    }
}
