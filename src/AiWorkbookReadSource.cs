/*
 * Gives an editable workbook grid, and a result grid with its view model, one shape: the element,
 * its rows, the item ids and a cell reader.
 */
using System.Windows;
using OBLELIX.Helpers;

namespace OBLELIX;

internal sealed record AiWorkbookReadSource(FrameworkElement Grid, IList<MatrixRow> Rows,
    string[] ItemIds, Func<int, string, string> Read)
{
    internal static AiWorkbookReadSource FromEditable(WorkbookGrid grid) =>
        new(grid, grid.Rows, grid.GetItemKeys().ToArray(),
            (r, id) => grid.ReadAiWorkbookCell(r, id));
    internal static AiWorkbookReadSource FromResult(WorkBookGridResult grid, MatrixViewModel vm) =>
        new(grid, vm.Rows, vm.ColumnNames.ToArray(), (r, id) => vm.Rows[r][id] ?? "");
    internal static string TsvCell(string? value)
    {
        var text = value ?? "";
        // A field with a tab, line break or quote is wrapped in quotes, with inner quotes doubled,
        // so a"b becomes "a""b".
        return text.IndexOfAny(new[] { '\t', '\r', '\n', '"' }) < 0 ? text
            : "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
