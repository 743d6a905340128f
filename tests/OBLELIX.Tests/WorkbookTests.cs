/*
 * Seeds a shared user-settings item before the grid catalog loads, then checks catalog lookups,
 * matrix column selection, a cell write through a row, and the precision lookup against that
 * seeded data. Every test here relies on the global settings the static constructor stores.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using Xunit;

namespace OBLELIX.Tests;

/// <summary>
/// Workbooks: the per-type field catalog, the column set of a matrix grid, a cell write through a
/// matrix row, and the display precision of the [Format] rows.
/// </summary>
public class WorkbookTests
{
    static WorkbookTests()
    {
        // The list is indexed directly up to slot 1104, so it needs 1300 empty entries; a shorter
        // list would throw on assignment.
        var settings = new DrawingItem { Data = Enumerable.Repeat("", 1300).ToList() };
        settings.Data[1002] = "kg/cm2";
        settings.Data[1005] = "m";
        settings.Data[1006] = "kg/m3";
        settings.Data[1101] = "Length";             // no digits: skipped
        settings.Data[1102] = " length , 3";
        settings.Data[1103] = "Length,5";           // later duplicate: ignored
        settings.Data[1104] = "Density,x";
        // The settings are assigned before EnsureLoaded so the loaded catalog can see units such
        // as kg/m3, which the first theory case expects.
        AppSettings.GlobalProjectData.UserSetItem = settings;
        GridCatalogDefaults.EnsureLoaded();
    }

    [Theory]
    [InlineData("PRLI", 22, true, "Liquid Density", "Density", "kg/m3")]       // unit from the user settings slot
    [InlineData("prli", 21, true, "Liquid Mass Flow Rate Design Margin", "Design Margin", "%")]
    [InlineData("prli", 33, true, null, null, "kg/cm2 / 100 m")]               // drop per 100 length
    [InlineData("prli", 987654, true, "V987654", "", "")]                       // known type, unknown key
    [InlineData("zz-none", 22, false, "V22", "", "")]                           // unknown type
    public void Catalog_TryResolve(string type, int key, bool found, string? label, string? quantity, string unit)
    {
        // The out address must equal the key whether the lookup succeeds or not, and LabelOf must
        // agree with the out label.
        Assert.Equal(found, GridCatalog.TryResolve(type, key, out int addr, out string l, out string q, out string u));
        Assert.Equal(key, addr);
        // A null expectation skips the label or quantity check, but the unit is always compared.
        if (label != null) Assert.Equal(label, l);
        if (quantity != null) Assert.Equal(quantity, q);
        Assert.Equal(unit, u);
        Assert.Equal(l, GridCatalog.LabelOf(type, key));
    }

    /// <summary>
    /// Slot 0 is the column name, slot 1 the type and slot 2 the sort token.
    /// </summary>
    private static DrawingItem Item(string key, string type, string sort)
        => new() { Data = new List<string> { key, type, sort } };

    [Fact]
    public void SetColumns_KeepsTheTypeAndSortsByTheThirdToken()
    {
        var vm = new MatrixViewModel();
        vm.SetColumns(new List<DrawingItem>
        {
            Item("CON3", "prli01", "L-20"), Item("CON1", "PRLI02", "l-10"), Item("SHP1", "pump", "A"),
            new() { Data = new List<string> { "CON9", "prli" } }, null!, Item("CON2", "prnn", "L-00")
        }, "prli");

        // Only prli-prefixed types with a third token, in any case, are expected to survive, and
        // l-10 sorts before L-20.
        Assert.Equal(new[] { "CON1", "CON3" }, vm.ColumnNames);

        // A second call replaces the earlier columns instead of adding to them.
        vm.SetColumns(new List<DrawingItem> { Item("SHP1", "pump", "A") }, "prli");
        Assert.Empty(vm.ColumnNames);
    }

    [Fact]
    public void MatrixRow_CellWriteGoesToTheItemsDataSlot()
    {
        var item = Item("CON1", "prli01", "L-10");
        var row = new MatrixRow("prli", 22, new List<DrawingItem> { item, Item("CON2", "prli01", "L-20") });

        // The row was built for key 22, so writing by column name lands in Data[22] of the
        // matching item.
        row["CON1"] = "850";

        Assert.Equal("850", item.Data[22]);
        // The unwritten CON2 column reads back as an empty string.
        Assert.Equal(("850", "", "Liquid Density", "kg/m3"), (row["CON1"], row["CON2"], row.Label, row.Unit));
    }

    [Theory]
    [InlineData("LENGTH", 3)]
    [InlineData("Density", 2)]     // the only matching row does not parse
    [InlineData(" ", 0)]
    public void PrecisionLookup_FirstParseableFormatRow(string quantity, int digits)
    {
        // LENGTH matches the trimmed, case-folded " length , 3" row; the digitless row comes first
        // and is skipped, and the later 5 is ignored.
        Assert.Equal(digits, PrecisionLookup.GetPrecisionByQuantity(quantity));
    }
}
