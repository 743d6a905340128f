/*
 * Declares exception types and small data holders, plus a static helper for the workbook grid.
 * ShowGrid records the grid it is given as Shown, and AbsoluteHmb reads from Shown. AbsoluteHmb
 * therefore returns null until ShowGrid has been called with a WorkbookGrid. Signature reduces a
 * grid's layout and cell contents for the given ids to a single hex SHA-256 string, so two states
 * can be compared by string equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX;
internal sealed class PesHmbPasteValidationException(string message) : Exception(message);
/// <summary>
/// Status falls back to "connection_rejected" when the thrower passes none.
/// </summary>
internal sealed class PesPipeRejectedException(string message, string status = "connection_rejected") : Exception(message)
{ internal string Status { get; } = status; }
/// <summary>
/// The cause becomes InnerException, while the status and flag travel alongside it for the catching
/// code.
/// </summary>
internal sealed class PesPipeExecutionException(string status, string message, bool partialChangesPossible,
    Exception cause) : Exception(message, cause)
{
    internal string Status { get; } = status;
    internal bool PartialChangesPossible { get; } = partialChangesPossible;
}
/// <summary>
/// Plain mutable fields: until set they hold null, false or a default CancellationToken.
/// </summary>
internal sealed class NativePipeAttempt
{
    internal Point StartPoint;
    internal OBLELIX.Models.DrawingItem Candidate;
    internal bool Verified;
    internal Action<OBLELIX.Models.DrawingItem> Verify;
    internal CancellationToken Token;
}

internal sealed record PesAnchorReconnect(string AnchorId, string TargetItem, string TargetPort);
internal sealed record PesOpcPair(string SenderId, string ReceiverId);
internal sealed record PesPipePair(string FromItem, string FromPort, string ToItem, string ToPort);
internal sealed record PesPipePort(DrawingItem Item, Grid Grid, Ellipse Ellipse);
internal sealed class PesPipeSnapshot
{
    /// <summary>
    /// Each instance gets a new GUID written as 32 hex digits without hyphens.
    /// </summary>
    internal string Id { get; } = Guid.NewGuid().ToString("N");
    internal Canvas Canvas;
    internal List<DrawingItem> Items;
    /// <summary>
    /// Both start as empty strings rather than null.
    /// </summary>
    internal string DeleteFingerprint = "", SheetId = "";
    internal Dictionary<(string, string), DrawingItem> Ports = [];
    internal bool NonNewtonian;
}
internal sealed record PesMovePlan(PesPipeSnapshot Snapshot, DrawingItem Item, string Port, Rect Before, Rect Target,
    Dictionary<string, string> Topology);
internal static class PesWorkbookPaste
{
    /// <summary>Row key (data index) of the tag-number row; the tag names the item.</summary>
    internal const string ItemTagNo = "2";
    /// <summary>The workbook grid last shown; PropertyMaster and DisplayUnitConverter read its rows.</summary>
    internal static WorkbookGrid Shown { get; private set; }
    /// <summary>
    /// The category initial (C, L or V) of the HMB property with an absolute value whose label the
    /// shown grid's row carries; null for a row that takes no HMB value.
    /// </summary>
    internal static char? AbsoluteHmb(string rowKey) =>
        Shown?.Rows.FirstOrDefault(r => r.ItemKey == rowKey) is MatrixRow row
        && AppSettings.HmbPropertyCatalog.FirstOrDefault(p => p.HasAbsoluteValue && p.Label == row.Label) is { } hmb
            ? hmb.Category[0] : null;
    // Selects every enclosing tab, outermost first, so the grid becomes visible.
    internal static void ShowGrid(FrameworkElement grid)
    {
        // A non-WorkbookGrid argument makes the as-cast yield null, which clears Shown.
        Shown = grid as WorkbookGrid;
        List<TabItem> tabs = [];
        DependencyObject d = grid;
        // Tries the logical parent, then FrameworkElement.Parent, then the visual parent for
        // Visuals; the seen set ends the walk if a parent chain loops.
        for (HashSet<DependencyObject> seen = []; d != null && seen.Add(d); d = LogicalTreeHelper.GetParent(d) ??
                (d as FrameworkElement)?.Parent ?? (d as Visual != null ? VisualTreeHelper.GetParent(d) : null))
            if (d is TabItem tab)
                tabs.Add(tab);
        // The walk went from the grid upward, so index 0 holds the innermost tab and is selected
        // last.
        for (int i = tabs.Count - 1; i >= 0; i--)
            tabs[i].IsSelected = true;
    }
    /// <summary>
    /// Row order and id order both shape the JSON, so the same cells in another order hash
    /// differently; the result is 64 uppercase hex characters.
    /// </summary>
    internal static string Signature(WorkbookGrid grid, string[] ids) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            k = grid.GetItemKeys(), r = grid.IsReadOnly,
            rows = grid.Rows.Select((r, i) => new
            {
                idx = r.DataIndex, r.Label, r.Unit, r.UseCombo, r.UseCheck,
                cells = ids.Select(id => new { ro = r.IsReadOnlyFor(id), val = grid.ReadAiWorkbookCell(i, id) }).ToArray()
            }).ToArray()
        }))));
}
