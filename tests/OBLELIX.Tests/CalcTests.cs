/*
 * Checks the numeric helpers, the line-run rules and the pipe-data helpers against hand-traced
 * values, fixed equations and the shipped JSON data. Most tests build a DrawingItem through Item,
 * which pads Data so that far slots such as 1091 or 1209 can be set by index. RepoFile walks up
 * from the test binary to the folder that holds src/OBLELIX.csproj, so the schedule tests read the
 * real pipedata.json. Iterative solvers are checked by putting the returned root back into its
 * equation rather than by pinning a number. Several tests set shared static state (CurrentCulture,
 * AppSettings.PipeNPSList) before they call the code.
 */
using System.Globalization;
using System.Text.Json;
using OBLELIX.Models;
using OBLELIX.Utils;
using Xunit;

namespace OBLELIX.Tests;

/// <summary>
/// Calculations: the pipe-sizing formulas of CalculationHelper, the static rules of LineCalculation
/// and the pipe schedule / HMB helpers of AppSettings. Expected values follow each method's own
/// formula.
/// </summary>
public class CalcTests
{
    /// <summary>
    /// Builds an item with 1300 empty strings in Data and then writes each (index, value) pair; an
    /// index of 1300 or more would throw from the list indexer, so every slot the tests set must
    /// stay below that.
    /// </summary>
    internal static DrawingItem Item(string id, params (int Index, string Value)[] data)
    {
        var item = new DrawingItem { Id = id, Data = Enumerable.Repeat("", 1300).ToList() };
        foreach (var (index, value) in data)
            item.Data[index] = value;
        return item;
    }

    // --- CalculationHelper ---

    [Theory]
    [InlineData("12.5", 12.5)]
    [InlineData("=INDEX(A1:A9,2)", 0.0)]
    [InlineData("abc", 0.0)]
    [InlineData(null, 0.0)]
    public void ToDouble_ParsesNumbers_AndTreatsFormulasAndTextAsZero(string? input, double expected)
    {
        // Setting the invariant culture makes the '.' in "12.5" the decimal separator for any
        // culture-dependent parse; the assignment stays on the test thread after the test ends.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, CalculationHelper.ToDouble(input!));
    }

    /// <summary>
    /// True means blank: null, whitespace, formula text and plain text all count as blank, while
    /// "0" counts as filled, so zero and empty are kept apart.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("   ", true)]
    [InlineData("INDEX(A1)", true)]
    [InlineData("n/a", true)]
    [InlineData("0", false)]
    public void ToBlank_OnlyAParseableNumberCountsAsFilled(string? input, bool expected)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, CalculationHelper.ToBlank(input!));
    }

    /// <summary>
    /// Traced: 2 × 1000 × 0.1 = 200, and 1 cP / 1000 = 0.001, so 200 / 0.001 = 200000; the VAPOR
    /// case gets 0 instead of a Reynolds number.
    /// </summary>
    [Theory]
    [InlineData("LIQUID", 200000.0)]
    [InlineData("VAPOR", 0.0)]
    public void Reynold_IsComputedForLiquidAndTwoPhaseOnly(string phase, double expected)
    {
        // 2 m/s x 1000 kg/m3 x 0.1 m / (1 cP / 1000)
        Assert.Equal(expected, CalculationHelper.Reynold(phase, 0.1, 2.0, 1000.0, 1.0), 6);
    }

    /// <summary>
    /// Laminar rows expect 64/Re, e.g. 64/1000 = 0.064 for 2PH. Vapour, zero diameter, negative Re
    /// and NaN roughness all give 0. The NaN row has a laminar Re, so roughness is checked even
    /// where 64/Re would not use it.
    /// </summary>
    [Theory]
    [InlineData("LIQUID", 0.045, 0.1, 4000.0, 64.0 / 4000.0)] // laminar up to and including 4000
    [InlineData("2PH", 0.045, 0.1, 1000.0, 0.064)]
    [InlineData("VAPOR", 0.045, 0.1, 1000.0, 0.0)]
    [InlineData("LIQUID", 0.045, 0.0, 1000.0, 0.0)]
    [InlineData("LIQUID", 0.045, 0.1, -5.0, 0.0)]
    [InlineData("LIQUID", double.NaN, 0.1, 1000.0, 0.0)]
    public void Lffactor_LaminarAndInvalidCases(string phase, double roughness, double dia, double re, double expected)
    {
        Assert.Equal(expected, CalculationHelper.Lffactor(phase, roughness, dia, re), 12);
    }

    [Theory]
    [InlineData(1e5, 0.045, 0.1)]
    [InlineData(4001, 0.0, 0.05)]
    public void Lffactor_TurbulentSolvesColebrook(double re, double roughnessMm, double dia)
    {
        // Roughness is passed in mm; the check divides it by 1000 to get metres. Re = 4001 with
        // zero roughness tests a smooth pipe just above the laminar limit.
        double f = CalculationHelper.Lffactor("LIQUID", roughnessMm, dia, re);
        // This is the right side of the Colebrook equation, 1/√f = −2·log10(ε/(3.7D) +
        // 2.51/(Re√f)); the returned f must satisfy it to six places.
        double rhs = -2 * Math.Log10(roughnessMm / 1000.0 / (3.7 * dia) + 2.51 / (re * Math.Sqrt(f)));
        Assert.True(f > 0);
        Assert.Equal(1 / Math.Sqrt(f), rhs, 6);
    }

    [Fact]
    public void Vffactor_UsesTheLowerLaminarCutOff()
    {
        // Vapour uses 2300 as its laminar limit, including 2300 itself. At 3000 the result must
        // differ from 64/3000, so the turbulent branch is taken there. A liquid phase gives 0.
        Assert.Equal(64.0 / 2300.0, CalculationHelper.Vffactor("VAPOR", 0.045, 0.1, 2300.0), 12);
        Assert.NotEqual(64.0 / 3000.0, CalculationHelper.Vffactor("VAPOR", 0.045, 0.1, 3000.0), 6);
        Assert.Equal(0.0, CalculationHelper.Vffactor("LIQUID", 0.045, 0.1, 3000.0));
    }

    [Fact]
    public void Voutpres_ConvergesToTheIsothermalResidualRoot()
    {
        double pin = 5.0, dns = 8.0, vel = 20.0, length = 100.0, dia = 0.1, f = 0.02;
        double pout = CalculationHelper.Voutpres("VAPOR", pin, dns, vel, length, dia, f);
        // Gauge pressures get 1.033 added and are scaled by 0.9806 × 10^5; for pin = 5 this gives
        // p1 ≈ 0.9806 × 6.033 × 10^5 ≈ 591600.
        double p1 = 0.9806 * (pin + 1.033) * 100000, p2 = (pout + 1.033) * 0.9806 * 100000;
        // The isothermal compressible-flow residual; its root must fall below the inlet pressure.
        // The tolerance is relative to p1² because the terms are of that size.
        double residual = p2 * p2 - p1 * p1 + 2.0 * p1 * (f * length / dia + 2 * Math.Log(p1 / p2)) * dns * vel * vel / 2.0;
        Assert.True(pout < pin);
        Assert.True(Math.Abs(residual) / (p1 * p1) < 1e-8);
    }

    [Fact]
    public void Voutpres_NoFlowKeepsInletPressure_AndLiquidGivesZero()
    {
        // With zero velocity the 2PH outlet equals the inlet pressure 3.0; the liquid phase
        // returns 0 instead of a pressure.
        Assert.Equal(3.0, CalculationHelper.Voutpres("2PH", 3.0, 5.0, 0.0, 50.0, 0.1, 0.02), 9);
        Assert.Equal(0.0, CalculationHelper.Voutpres("LIQUID", 3.0, 5.0, 10.0, 50.0, 0.1, 0.02));
    }

    [Theory]
    [InlineData("2PH", 0.1, 0.4, 2.0, 0.9)]   // (b4 + 4 b4 + 2 * 2 b4) / b4 * 0.1
    [InlineData("LIQUID", 0.1, 0.4, 2.0, 0.0)]
    public void Mphdp_CombinesPhaseDrops(string phase, double ldp, double vdp, double c, double expected)
    {
        // The expected 0.9 equals 0.1 + 0.4 + 2 × √(0.1 × 0.4) = 0.1 + 0.4 + 0.4; the liquid phase
        // gives 0.
        Assert.Equal(expected, CalculationHelper.Mphdp(phase, ldp, vdp, c), 9);
    }

    [Theory]
    [InlineData(10, 1000, "Stratified")]
    [InlineData(10, 3162, "Wave")]
    [InlineData(10, 4467, "Slug")]
    [InlineData(10, 12589, "Annular")]
    [InlineData(10, 50119, "Dispersed")]
    [InlineData(9000, 150, "Plug")]
    [InlineData(9000, 1000, "Bubble or Froth")]
    [InlineData(0.05, 1000, "Out of Range")]
    [InlineData(10, 200000, "Out of Range")]
    public void Baker_ClassifiesTheFlowRegime(double x, double y, string expected)
    {
        // At x = 10 rising y moves the regime through Stratified, Wave, Slug, Annular and
        // Dispersed. At x = 9000, low y is Plug and higher y is Bubble or Froth. Points left of or
        // above the map give "Out of Range".
        Assert.Equal(expected, CalculationHelper.Baker(x, y));
    }

    [Theory]
    [InlineData(10.0, "Wavy")]        // X = 1, F = 0.1 lies below Kc3; K above the Kc6 curve (about 5.7)
    [InlineData(1.0, "Stratified")]
    public void DuklerH_KDecidesWavyAgainstStratified(double k, string expected)
    {
        // The first three arguments stay fixed, so only K changes between the rows; K = 1 falls
        // below the boundary and gives Stratified.
        Assert.Equal(expected, CalculationHelper.DuklerH(1.0, 0.1, 1.0, k));
    }

    [Fact]
    public void DuklerV_BelowX2Of40_ChurnIsTheKaCurve()
    {
        // X2 = 10 puts Ka1·Ka2 near 0.965, so Y2 = 0.99 is Churn; the Kb3 curve of X3 = 1 is about 2.4.
        Assert.Equal("Churn", CalculationHelper.DuklerV(1, 0.1, 10, 0.99, 0, 1, 1));
    }

    [Theory]
    [InlineData(30, 2.484662832984199)]   // 0.8 sin15 (1 - 0.25) / 0.0625
    [InlineData(60, 4.242640687119286)]   // 0.5 sqrt(sin30) (1 - 0.25) / 0.0625
    public void ReducerK_SwitchesFormulaAbove45Degrees(double theta, double expected)
    {
        // Inlet 0.1 and outlet 0.05 give a diameter ratio of 0.5, so 0.25 and 0.0625 are its
        // square and fourth power. Traced for 30°: 0.8 × 0.2588 × 0.75 / 0.0625 ≈ 2.4847.
        Assert.Equal(expected, CalculationHelper.ReducerK(0.1, 0.05, theta), 9);
    }

    [Theory]
    [InlineData(30, 0.3785228534624366)]  // 2.6 sin15 (1 - 0.25)^2
    [InlineData(60, 0.5625)]              // sudden expansion (1 - 0.25)^2
    public void EnlargerK_SwitchesToSuddenExpansionAbove45Degrees(double theta, double expected)
    {
        // Here the smaller diameter comes first. Traced for 30°: 2.6 × 0.2588 × 0.5625 ≈ 0.3785;
        // at 60° only the (1 − β²)² term is left.
        Assert.Equal(expected, CalculationHelper.EnlargerK(0.05, 0.1, theta), 9);
    }

    [Theory]
    [InlineData(double.NaN, "")]
    [InlineData(double.PositiveInfinity, "")]
    [InlineData(-1e-16, "0")]
    [InlineData(-1234.5, "-1234.5")]
    public void ToCleanDoubleString15_CleansNoiseAndNonFiniteValues(double value, string expected)
    {
        // Non-finite values become an empty string, a noise-sized −1e-16 becomes "0", and an
        // ordinary negative value keeps its digits.
        Assert.Equal(expected, CalculationHelper.ToCleanDoubleString15(value));
    }

    [Theory]
    [InlineData(0.5, 0.2, 0.3)]       // absolute below 1
    [InlineData(200.0, 100.0, 0.5)]   // relative above 1
    [InlineData(-4.0, 2.0, 1.5)]
    [InlineData(double.NaN, 1.0, double.PositiveInfinity)]
    [InlineData(1.0, double.NegativeInfinity, double.PositiveInfinity)]
    public void GetNormalizedDifference_RelativeAboveOneAbsoluteBelow(double current, double previous, double expected)
    {
        // Traced: 0.5 against 0.2 gives the plain gap 0.3. 200 against 100 gives 100/200 = 0.5,
        // and −4 against 2 gives 6/4 = 1.5. NaN or infinite input gives +∞, which is above any
        // finite tolerance.
        Assert.Equal(expected, CalculationHelper.GetNormalizedDifference(current, previous), 12);
    }

    // --- LineCalculation ---

    [Theory]
    [InlineData(1.0, 1e5)]
    public void SolveDmEquation_ReturnsTheRootOfTheDodgeMetznerEquation(double n, double re)
    {
        // The root is checked by substitution, with the same n and Re, into the equation as
        // written on the next line.
        double y = LineCalculation.SolveDmEquation(n, re);
        double rhs = 4.0 / Math.Pow(n, 0.75) * Math.Log10(Math.Pow(y, 1.0 - n) * re / 2.0) - 0.4 / Math.Pow(n, 1.2);
        Assert.Equal(1.0 / Math.Sqrt(y), rhs, 6);
        // For n = 1 the power term is y⁰ = 1, so 1/√y = 4·log10(50000) − 0.4 ≈ 18.396 and y ≈
        // 1/338.4 ≈ 0.0029550, the pinned value.
        if (n == 1.0)
            Assert.Equal(0.0029550093769391984, y, 9);
    }

    [Theory]
    [InlineData(0.0, 1e5)]
    [InlineData(1.0, 0.0)]
    public void SolveDmEquation_NonPositiveInputsGiveNaN(double n, double re)
    {
        // A zero flow index or a zero Reynolds number gives NaN rather than throwing.
        Assert.True(double.IsNaN(LineCalculation.SolveDmEquation(n, re)));
    }

    [Theory]
    [InlineData("P-101", true)]
    [InlineData("anc-3", false)]
    [InlineData("<EMPTY>", false)]
    [InlineData(" ", false)]
    public void IsValidEndpointTag_RejectsBlankEmptyAndAnchors(string? tag, bool expected)
    {
        // Tags starting with "anc", the "<EMPTY>" marker and whitespace-only tags are not valid
        // endpoints.
        Assert.Equal(expected, LineCalculation.IsValidEndpointTag(tag!));
    }

    /// <summary>
    /// Slot 0 holds the key, slot 1 the module type and slot 2 the tag that pipes use to refer to
    /// the shape.
    /// </summary>
    private static DrawingItem Shape(string key, string tag) => Item(key, (0, key), (1, "pump"), (2, tag));

    /// <summary>
    /// A pipe names its from and to tags in slots 381 and 382; slot 1 sets its kind, which is
    /// "prli" by default.
    /// </summary>
    private static DrawingItem Pipe(string key, string from, string to, string kind = "prli")
        => Item(key, (0, key), (1, kind), (381, from), (382, to));

    [Fact]
    public void CollectAffectedItems_WalksThroughSharedEndpointTags()
    {
        var a = Shape("SHP1", "A");
        var b = Shape("SHP2", "B");
        var c = Shape("SHP3", "C");
        var lone = Shape("SHP4", "D");
        var ab = Pipe("CON1", "A", "B");
        var bc = Pipe("CON2", "B", "C", "prnn");
        var toAnchor = Pipe("CON3", "C", "ANC9");
        var other = Pipe("CON4", "D", "E", "cvlv");  // not a prli/prnn pipe: never followed
        var all = new List<DrawingItem> { a, b, c, lone, ab, bc, toAnchor, other };

        var fromShape = LineCalculation.CollectAffectedItems(all, a);
        // The ordered comparison fixes the discovery order, start shape first: A, its pipe, B, the
        // prnn pipe, C, then the pipe to ANC9. Shape D is never reached because only the cvlv item
        // touches it.
        Assert.Equal(new[] { "SHP1", "CON1", "SHP2", "CON2", "SHP3", "CON3" }, fromShape.Select(i => i.Id));

        var fromPipe = LineCalculation.CollectAffectedItems(all, bc);
        // Starting from a pipe reaches the same six items, but only as a set, since the order is
        // not asserted here.
        Assert.Equal(new HashSet<string> { "SHP1", "SHP2", "SHP3", "CON1", "CON2", "CON3" }, fromPipe.Select(i => i.Id).ToHashSet());

        // An item of another kind returns only itself, and a null list returns an empty result
        // instead of throwing.
        Assert.Equal(new[] { "CON4" }, LineCalculation.CollectAffectedItems(all, other).Select(i => i.Id));
        Assert.Empty(LineCalculation.CollectAffectedItems(null!, a));
    }

    /// <summary>
    /// The shape status is read from slot 1091 and the pipe status from slot 212; each is a
    /// comma-separated list of codes.
    /// </summary>
    private static DrawingItem StatusShape(string id, string raw) => Item(id, (0, "SHP" + id), (1, "vdru"), (1091, raw));
    private static DrawingItem StatusPipe(string id, string raw) => Item(id, (0, "CON" + id), (1, "prli"), (212, raw));

    [Theory]
    [InlineData("ABC,R101", "ABC,R101", true, "ready")]
    [InlineData("ABC,W101", "ABC,R101", true, "ready")]      // W101 passes for shapes
    [InlineData("ABC,R101", "ABC,W101", false, "blocked_by_item_status")] // but not for pipes
    [InlineData("ABC,X102", "ABC,R101", false, "blocked_by_item_status")] // X102 passes only for pipes
    [InlineData("ABC,C101", "ABC,X102", false, "no_ready_items")]
    [InlineData("", "R10", false, "no_ready_items")]         // blank and short statuses are ignored
    public void GetRunStatusReport_AppliesTheShapeAndPipeRunRules(string shapeStatus, string pipeStatus, bool canRun, string reason)
    {
        // The TXT note item is not reported, so the report lists exactly the shape and the pipe.
        // The C101/X102 row ends as no_ready_items rather than blocked: nothing blocks, yet
        // nothing counts as ready.
        var report = LineCalculation.GetRunStatusReport(new List<DrawingItem>
        {
            StatusShape("1", shapeStatus), StatusPipe("2", pipeStatus), Item("3", (0, "TXT"), (1, "note"))
        }, includeDefinitions: false);

        Assert.Equal(canRun, report.can_run);
        Assert.Equal(reason, report.reason);
        Assert.Equal(2, report.items.Count);
    }

    [Fact]
    public void GetRunStatusReport_EmptyListCannotRun_AndUnknownCodesAreReported()
    {
        // An empty list cannot run, and its reason is no_ready_items.
        var empty = LineCalculation.GetRunStatusReport(new List<DrawingItem>());
        Assert.False(empty.can_run);
        Assert.Equal("no_ready_items", empty.reason);

        var report = LineCalculation.GetRunStatusReport(new List<DrawingItem> { StatusPipe("1", "ZZ99,QQ77") });
        // blocking_count is 1 even though the item carries two unknown codes. The codes are
        // reported in their comma order with definition_found false.
        Assert.Equal(1, report.blocking_count);
        Assert.All(report.items[0].codes, c => Assert.False(c.definition_found));
        Assert.Equal(new[] { "ZZ99", "QQ77" }, report.items[0].codes.Select(c => c.code));
    }

    [Theory]
    [InlineData("pump", "", "", "", false, true)]
    [InlineData("pump", "", "", "Head", false, false)]
    [InlineData("comp", "", "", "Curve", false, false)]
    [InlineData("flow", "", "", "true", false, false)]
    [InlineData("flow", "", "", "", false, true)]
    [InlineData("vdru", "", "", "", false, false)]
    [InlineData("pump", "lock_pd", "", "", false, false)]      // LOCK_PD is compared ignoring case
    [InlineData("pump", "", "LOCK_OUT_PD", "", false, false)]
    [InlineData("pump", "", "", "", true, false)]              // tube side only on heat exchangers
    public void CanInputPressureDrop_FollowsLocksAndCalculationMode(string module, string outputLock, string targetLock, string selection, bool tubeSide, bool expected)
    {
        // Data starts with only 20 slots.
        var item = new DrawingItem { Id = "1", Data = Enumerable.Repeat("", 20).ToList() };
        item.Data[1] = module;
        // EnsureDataIndex must grow Data to include index 1209; without it the writes to 1096,
        // 1097 and 1109 below would throw ArgumentOutOfRangeException.
        LineCalculation.EnsureDataIndex(item, 1209);
        item.Data[1096] = outputLock;
        item.Data[1097] = targetLock;
        // A non-empty selection such as "Head", "Curve" or "true" refuses input for pump, comp and
        // flow. vdru is refused even when all three slots are blank.
        item.Data[1109] = selection;

        Assert.Equal(expected, LineCalculation.CanInputPressureDrop(item, tubeSide));
    }

    [Theory]
    [InlineData("", "", "", true)]
    [InlineData("LOCK_PD", "", "", false)]
    [InlineData("", "LOCK_IN_PD", "", false)]
    [InlineData("", "", "TRUE", false)]
    public void CanInputPressureDrop_TubeSideOfHeatExchanger(string outputLock, string targetLock, string flag, bool expected)
    {
        // The exchanger's tube side reads slots 1196, 1197 and 1209, each 100 above the shell-side
        // slots. LOCK_PD, LOCK_IN_PD or a "TRUE" flag refuses input.
        var item = Item("1", (1, "hexr01"), (1196, outputLock), (1197, targetLock), (1209, flag));
        Assert.Equal(expected, LineCalculation.CanInputPressureDrop(item, tubeSide: true));
    }

    [Fact]
    public void CanInputPressureDrop_ShortItemIsRefused()
    {
        // A one-slot item returns false instead of throwing.
        Assert.False(LineCalculation.CanInputPressureDrop(new DrawingItem { Data = new List<string> { "SHP1" } }));
    }

    // --- AppSettings ---

    [Theory]
    [InlineData("1 1/2\"", 1.5)]
    [InlineData("3/4", 0.75)]
    [InlineData("24", 24.0)]
    [InlineData("1/0", 0.0)]
    [InlineData("2 1/2/3", 2.0)]
    [InlineData("", double.MaxValue)]
    public void NpsSortKey_ParsesWholeAndFractionalParts(string nps, double expected)
    {
        // Traced: "1 1/2\"" gives 1 + 1/2 = 1.5 with the inch mark ignored. "1/0" gives 0, "2
        // 1/2/3" keeps only the whole part 2, and an empty string gives double.MaxValue.
        Assert.Equal(expected, AppSettings.NpsSortKey(nps), 12);
    }

    internal static string RepoFile(params string[] parts)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binary directory until a folder holds src/OBLELIX.csproj; if it
        // reaches the file-system root, dir becomes null and the NotNull assert fails the test.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "OBLELIX.csproj")))
            dir = dir.Parent;
        Assert.NotNull(dir);
        return Path.Combine(new[] { dir!.FullName }.Concat(parts).ToArray());
    }

    [Fact]
    public void LookupInsideDiameter_FindsTheShippedScheduleTable()
    {
        var json = File.ReadAllText(RepoFile("src", "Data", "pipedata.json"));
        // Both catalogue tests assign this static list before reading it, so neither depends on
        // the other running first.
        AppSettings.PipeNPSList = JsonSerializer.Deserialize<List<AppSettings.PipeInsideDiameterEntry>>(json)!;

        // Surrounding spaces on NPS and schedule are trimmed. The "1-1/2" dash form and an unknown
        // schedule both return null.
        Assert.Equal(0.052502, double.Parse(AppSettings.LookupInsideDiameter(" 2 ", "40 ")!), 9);
        Assert.Equal(0.0381, double.Parse(AppSettings.LookupInsideDiameter("1 1/2", "XS")!), 9);
        Assert.Null(AppSettings.LookupInsideDiameter("1-1/2", "40"));
        Assert.Null(AppSettings.LookupInsideDiameter("2", "999"));
    }

    [Fact]
    public void ApplyPipeCatalogDataToItem_WritesScheduleDiameterRoughness()
    {
        var json = File.ReadAllText(RepoFile("src", "Data", "pipedata.json"));
        AppSettings.PipeNPSList = JsonSerializer.Deserialize<List<AppSettings.PipeInsideDiameterEntry>>(json)!;
        var item = Item("1");

        Assert.True(PipeCatalogHelper.ApplyPipeCatalogDataToItem(item, "2", "40", "0.045"));
        // Slot 12 gets the schedule, 123 the roughness, 122 the inside diameter, and 361 gets 0.08
        // times the diameter (0.00420016 here).
        Assert.Equal(("40", "0.045"), (item.Data[12], item.Data[123]));
        Assert.Equal(0.052502, double.Parse(item.Data[122]), 9);
        Assert.Equal(0.052502 * 0.08, double.Parse(item.Data[361]), 12);

        // An unknown schedule still returns true and stores "999", but it clears the diameter,
        // roughness and slot 361; a null item returns false.
        Assert.True(PipeCatalogHelper.ApplyPipeCatalogDataToItem(item, "2", "999", null!));
        Assert.Equal(("999", "", "", ""), (item.Data[12], item.Data[122], item.Data[123], item.Data[361]));
        Assert.False(PipeCatalogHelper.ApplyPipeCatalogDataToItem(null!, "2", "40", ""));
    }

    [Fact]
    public void NormalizeHmbFile_RepairsCapacitiesCasesAndStreams()
    {
        var file = new AppSettings.HmbFile { Version = 0, CaseCapacity = 2, StreamCapacity = 0, PropertyCapacity = -1 };
        file.Cases = new List<AppSettings.HmbCase>
        {
            new() { CaseId = "", CaseName = null, Streams = null },
            null!,
            new() { CaseId = "dropped" }
        };

        AppSettings.NormalizeHmbFile(file);

        // Version 0 becomes 1, a capacity of 2 is kept, and the zero and negative capacities
        // become 1000 and 400.
        Assert.Equal((1, 2, 1000, 400), (file.Version, file.CaseCapacity, file.StreamCapacity, file.PropertyCapacity));
        // Three entries, one of them null, come back as exactly two cases named case01/Case 1 and
        // case02/Case 2; none keeps the id "dropped".
        Assert.Equal(new[] { "case01", "case02" }, file.Cases.Select(c => c.CaseId));
        Assert.Equal(new[] { "Case 1", "Case 2" }, file.Cases.Select(c => c.CaseName));
        Assert.All(file.Cases, c => Assert.NotNull(c.Streams));

        var stream = new AppSettings.HmbStream { StreamNo = 5, UserValues = null!, AbsoluteValues = null! };
        var small = new AppSettings.HmbFile { Cases = new() };
        // Normalizing an empty case list creates Cases[0]. A second pass fills the null value maps
        // of a stream added after the first, so the method can be run again on a file.
        AppSettings.NormalizeHmbFile(small);
        small.Cases[0].Streams.Add(stream);
        AppSettings.NormalizeHmbFile(small);
        Assert.NotNull(stream.UserValues);
        Assert.NotNull(stream.AbsoluteValues);
    }

    // The lock codes that the line run writes (single 1096, multi 1097) decide which pressures
    // an equipment item window leaves open; KV mode locks the drop, LOCK_OPER a vessel's pressure.
    [Theory]
    [InlineData("LOCK_IN", "<empty>", "false", true, false, false, false)]
    [InlineData("LOCK_IN", "LOCK_OUT_PD", "false", false, true, true, false)]
    [InlineData("<empty>", "LOCK_IN_OUT", "True", true, true, true, false)]
    [InlineData("<empty>", "LOCK_OPER", "-", false, false, false, true)]
    public void IsPressureLocked_ReadsTheLockCodesOfTheRun(string single, string multi, string kvMode, bool inlet, bool outlet, bool drop, bool operating)
    {
        var item = Item("SHP1", (1096, single), (1097, multi), (1109, kvMode));
        // In the second row a LOCK_OUT_PD in 1097 overrides LOCK_IN in 1096, which no longer locks
        // the inlet. In the third row the KV flag "True" also locks the drop.
        Assert.Equal((inlet, outlet, drop, operating),
            (EquipCalc.IsPressureLocked(item, 1101), EquipCalc.IsPressureLocked(item, 1102),
             EquipCalc.IsPressureLocked(item, 1103), EquipCalc.IsPressureLocked(item, 1108)));
    }

    // A blank structure slot 1090, as the padding of a short data list leaves it, adds no code.
    [Fact]
    public void StartErrorCheck_AddsNoCodeForABlankStructureSlot()
    {
        var item = Item("SHP1", (3, "i01"), (4, "o02"));
        Assert.Empty(EquipCalc.StartErrorCheck(item, "colu"));
    }
}
