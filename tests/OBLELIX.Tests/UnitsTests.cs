/*
 * Tests unit conversion and the checks on typed values. UnitTable.Factor runs against unitset.json
 * read from the repository, and each default unit AppSettings writes must exist in that table.
 * Every ValidationHelper rule takes the typed text, a slot index, a field label, a reader for the
 * slot's old value and a warning sink. It returns the text to store: the cleaned value, "<empty>",
 * or the old value after one warning.
 */
using System.Globalization;
using System.Text.Json;
using OBLELIX.Helpers;
using OBLELIX.Models;
using Xunit;

namespace OBLELIX.Tests;

/// <summary>
/// Units: the factor lookup of UnitTable on the shipped units table, and the number rules of
/// TextBoxHelper.ValidationHelper that the data windows apply to typed values.
/// </summary>
public class UnitsTests
{
    /// <summary>
    /// Read once for the class and nested as quantity, then unit name, then named numbers, the form
    /// Factor takes.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Dictionary<string, double>>> Table =
        JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Dictionary<string, double>>>>(
            File.ReadAllText(CalcTests.RepoFile("src", "Data", "unitset.json")))!;

    /// <summary>
    /// Factor returns a pair (a, b): Temp in F gives (1.8, 32), and an unknown unit or quantity
    /// falls back to the base unit's (1, 0).
    /// </summary>
    [Theory]
    [InlineData("Presg", " PSIG ", 14.223343307120308, 0.0)]  // trimmed, then matched ignoring case
    [InlineData("Temp", "F", 1.8, 32.0)]
    [InlineData("Presg", "furlong", 1.0, 0.0)]               // unknown unit: base unit
    [InlineData("Nothing", "psig", 1.0, 0.0)]                // unknown quantity: base unit
    public void Factor_LooksUpFactorAndOffset(string kind, string? unit, double a, double b)
    {
        var (fa, fb) = UnitTable.Factor(Table, kind, unit!);
        Assert.Equal(a, fa, 12);
        Assert.Equal(b, fb, 12);
    }

    [Fact]
    public void DefaultUnitOfEverySettingsSlotIsInTheShippedTable()
    {
        var items = new List<DrawingItem>();
        // EnsureUserAppSettings fills the empty list so that items[0] holds the defaults; each
        // Quantities entry names a slot and the quantity whose table must hold that slot's unit.
        AppSettings.EnsureUserAppSettings(items);
        foreach (var (slot, kind, _) in UnitTable.Quantities)
            Assert.True(Table[kind].ContainsKey(items[0].Data[slot]), $"{slot} {kind} {items[0].Data[slot]}");
    }

    /// <summary>
    /// Calls a rule with slot 7 and label "Size". The reader returns the old value only for slot 7,
    /// so a rule that reads another slot gets "wrong slot" and the test fails.
    /// </summary>
    private static string Run(Func<string, int, string, Func<int, string>, Action<string>, string> rule, string text, string old, List<string> warnings)
        => rule(text, 7, "Size", i => i == 7 ? old : "wrong slot", warnings.Add);

    /// <summary>
    /// Input is trimmed, and blank text or "&lt;empty&gt;" in any casing becomes "&lt;empty&gt;".
    /// Text that is not a number gives one warning and the old value, or "&lt;empty&gt;" when the
    /// old value is blank; negative numbers pass.
    /// </summary>
    [Theory]
    [InlineData("  3 ", "1", "3", false)]
    [InlineData("", "1", "<empty>", false)]
    [InlineData("<EMPTY>", "1", "<empty>", false)]
    [InlineData("abc", "9", "9", true)]      // refused: the old value comes back
    [InlineData("abc", " ", "<empty>", true)] // refused with no old value
    [InlineData("-1", "9", "-1", false)]
    public void NumericOrEmpty_AcceptsNumbersAndBlank(string text, string old, string expected, bool warned)
    {
        // The culture is set to invariant so the expected number strings hold on any machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var warnings = new List<string>();
        Assert.Equal(expected, Run(TextBoxHelper.ValidationHelper.NumericOrEmpty, text, old, warnings));
        Assert.Equal(warned, warnings.Count == 1);
    }

    /// <summary>
    /// Zero passes, but -0.5 is refused and the old value 4 comes back.
    /// </summary>
    [Theory]
    [InlineData("0", "0", "4")]
    [InlineData("-0.5", "4", "4")]
    public void NumericPositiveOrEmpty_AllowsZero(string text, string expected, string old)
    {
        var warnings = new List<string>();
        Assert.Equal(expected, Run(TextBoxHelper.ValidationHelper.NumericPositiveOrEmpty, text, old, warnings));
    }

    [Theory]
    [InlineData("0", "4")]
    [InlineData("0.001", "0.001")]
    public void NumericPositiveOrEmptyNot0_RefusesZero(string text, string expected)
    {
        var warnings = new List<string>();
        Assert.Equal(expected, Run(TextBoxHelper.ValidationHelper.NumericPositiveOrEmptyNot0, text, "4", warnings));
    }

    [Theory]
    [InlineData("0", "0")]
    [InlineData("100", "100")]
    [InlineData("100.01", "50")]
    [InlineData("", "50")]           // blank is refused here
    [InlineData("Infinity", "50")]
    public void NumericBetween_BoundsInclusiveBlankRefused(string text, string expected)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var warnings = new List<string>();
        // The bounds 0 and 100 are inclusive; 100.01, blank text and "Infinity" each give one
        // warning and the old value 50.
        string result = TextBoxHelper.ValidationHelper.NumericBetween(text, 1, "Angle", _ => "50", 0, 100, warnings.Add);
        Assert.Equal(expected, result);
        Assert.Equal(expected != text, warnings.Count == 1);
    }

    [Theory]
    [InlineData("", "<empty>")]
    [InlineData("-1", "5")]
    public void NumericBetweenInclusiveOrEmpty_AllowsBlank(string text, string expected)
    {
        // Unlike NumericBetween, blank text is accepted as "<empty>"; -1 is below 0, so the old
        // value 5 comes back.
        var result = TextBoxHelper.ValidationHelper.NumericBetweenInclusiveOrEmpty(text, 1, "Angle", _ => "5", 0, 10, null!);
        Assert.Equal(expected, result);
    }

    [Theory]
    [InlineData("3", "3")]
    [InlineData("2.5", "1")]
    [InlineData("6", "1")]
    public void IntegerBetweenInclusiveOrEmpty_RefusesFractionsAndOutOfRange(string text, string expected)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var warnings = new List<string>();
        // 2.5 is refused as a fraction and 6 as above 5; each gives one warning and the old value
        // 1.
        Assert.Equal(expected, TextBoxHelper.ValidationHelper.IntegerBetweenInclusiveOrEmpty(text, 1, "Count", _ => "1", 1, 5, warnings.Add));
        Assert.Equal(expected != text, warnings.Count == 1);
    }
}
