using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using OBLELIX.Models;

namespace OBLELIX.Helpers;

/// <summary>
/// ViewModel for a Matrix grid  (Rows = data, Columns = schema).
/// Bind to <see cref="ColumnNames"/> to build the header row and to
/// <see cref="Rows"/> to supply the body.
/// </summary>
public sealed class MatrixViewModel
{
    /* ---------------- Observable properties ---------------- */

    /// <summary>Column headers (e.g. "Name", "Xloc", "Yloc").</summary>
    public IList<string> ColumnNames { get; } = new List<string>();

    /// <summary>Data rows; each row is indexable by 0-based column number.</summary>
    public BindingList<MatrixRow> Rows { get; } = new();

    /*--------------------------------Matrix Column Names-------------------*/
    /// <summary>
    /// Configures the logical column set.
    /// Call once per load / refresh, before the view renders.
    /// </summary>
    private List<DrawingItem> _targets = new();

    /// <summary>
    /// Items need at least three tokens: 0 is the header, 1 is the type matched case-insensitively
    /// against the prefix, and 2 is the sort key. Items that are null or too short are skipped.
    /// </summary>
    public void SetColumns(IEnumerable<DrawingItem> allItems, string gridTag)
    {
        // 1) keep only the items whose type token starts with the prefix
        _targets = allItems
            .Where(i => i?.Data != null
                     && i.Data.Count > 2
                     && i.Data[1].StartsWith(gridTag, StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => i.Data[2], StringComparer.OrdinalIgnoreCase)   // stable order
            .ToList();

        // 2) push headers
        ColumnNames.Clear();
        foreach (var t in _targets)
            ColumnNames.Add(t.Data[0]);          // token 0 is the full path
    }

    public void AddRow(string typePrefix, int addressKey, List<DrawingItem>targets)
    {
        // Every row is built from the same _targets that SetColumns set, so rows line up with
        // ColumnNames. Call SetColumns first.
        Rows.Add(new MatrixRow(typePrefix, addressKey, _targets));
    }
    /// <summary>Clears rows & columns (e.g. when project closes).</summary>
    public void Clear()
    {
        // Rows are cleared before columns so that no remaining row refers to columns that are
        // gone.
        Rows.Clear();
        ColumnNames.Clear();
        _targets.Clear();
    }
}
