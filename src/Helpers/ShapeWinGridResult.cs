using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using OBLELIX.Models;

namespace OBLELIX.Helpers;

/// <summary>
/// Result tables of the equipment windows: the streams (prli or prnn pipes) whose start or end
/// (Data[381], Data[382]) is the shape's tag (Data[2]), one column per stream.
/// </summary>
public static class ShapeWinGridResult
{
    /// <summary>Name, service, phase, temperature, inlet and outlet pressure, and lengths.</summary>
    private static readonly int[] StreamRows = [2, 4, 5, 7, 8, 9, 13, 16];
    private static readonly ConditionalWeakTable<Expander, string> BaseHeaders = new();

    /// <summary>
    /// Fills the grid with the streams of the given type connected to the item. With updateHeader
    /// the expander around the grid shows the stream count after its own header.
    /// </summary>
    public static void BindConnectedStreamResultsGrid(WorkBookGridResult grid, DrawingItem currentItem,
        List<DrawingItem> allItems, string typePrefix, bool updateHeader = false)
    {
        if (grid == null || currentItem?.Data == null || currentItem.Data.Count < 3)
            return;

        var streams = GetConnectedStreams(currentItem, allItems, typePrefix);
        var vm = new MatrixViewModel();
        vm.SetColumns(streams, typePrefix);
        foreach (var address in StreamRows)
            vm.AddRow(typePrefix, address, streams);
        grid.SetData(vm.Rows, vm.ColumnNames);

        if (updateHeader && grid.Parent is Expander expander)
        {
            var baseHeader = BaseHeaders.GetValue(expander, e => e.Header?.ToString() ?? "");
            expander.Header = $"{baseHeader} ({streams.Count})";
        }
    }

    private static List<DrawingItem> GetConnectedStreams(DrawingItem currentItem, List<DrawingItem> allItems, string typePrefix)
    {
        var tag = currentItem.Data[2];
        if (string.IsNullOrWhiteSpace(tag) || tag == "<empty>")
            return [];
        return (allItems ?? [])
            .Where(x => x?.Data != null && x.Data.Count > 382 &&
                        x.Data[1].StartsWith(typePrefix, StringComparison.OrdinalIgnoreCase) &&
                        (x.Data[381] == tag || x.Data[382] == tag))
            .ToList();
    }
}
