using OBLELIX.Helpers;
using OBLELIX.Models;
using Xunit;
using static OBLELIX.Helpers.Shape3DRenderer;
using V = SharpDX.Vector3;

namespace OBLELIX.Tests;

/// <summary>
/// 3D helpers: box geometry of cylinders and turned blocks, the flange slot text, the obstacle and
/// bounds registries keyed by tag, the placement of racks and of a vessel's nozzles, the colour the
/// 3D colour modes take, and the paved ground cells around pits.
/// </summary>
[Collection("ObstacleManager")]
public class Geometry3DTests
{
    private static void Near(V expected, V actual)
    {
        Assert.Equal(expected.X, actual.X, 4);
        Assert.Equal(expected.Y, actual.Y, 4);
        Assert.Equal(expected.Z, actual.Z, 4);
    }

    public static TheoryData<V, V, float, V, V> Cylinders => new()
    {
        { new V(0, 0, 0), new V(0, 2, 0), 1f, new V(-0.5f, 0, -0.5f), new V(0.5f, 2, 0.5f) },   // vertical
        { new V(4, 1, 1), new V(1, 1, 1), 2f, new V(1, 0, 0), new V(4, 2, 2) },                   // along X, ends swapped
        { new V(0, 0, 0), new V(3, 0, 4), 1f, new V(-0.4f, -0.5f, -0.3f), new V(3.4f, 0.5f, 4.3f) }, // slanted in plan
        { new V(1, 1, 1), new V(1, 1, 1), 2f, new V(0, 1, 0), new V(2, 1, 2) },                   // zero length: axis +Y
    };

    [Theory]
    [MemberData(nameof(Cylinders))]
    public void CylinderAabb_GrowsTheEndsByTheRadiusAcrossTheAxis(V p1, V p2, float d, V min, V max)
    {
        var box = CylinderAabb(p1, p2, d);
        Near(min, box.Min);
        Near(max, box.Max);
    }

    [Theory]
    [InlineData(0f, 2f, 1f)]
    [InlineData(90f, 1f, 2f)]
    [InlineData(180f, 2f, 1f)]
    [InlineData(45f, 2.1213203f, 2.1213203f)]
    public void RotatedBoxAabb_TurnsAboutY(float rotation, float halfX, float halfZ)
    {
        var box = RotatedBoxAabb(new V(10, 5, -3), 4f, 6f, 2f, rotation);
        Near(new V(10 - halfX, 2, -3 - halfZ), box.Min);
        Near(new V(10 + halfX, 8, -3 + halfZ), box.Max);
    }

    [Fact]
    public void CombineAndIntersects()
    {
        var a = new AabbBox(new V(0, 0, 0), new V(1, 1, 1));
        var b = new AabbBox(new V(1, 0, 0), new V(2, 1, 1));       // touches a face only
        var c = new AabbBox(new V(0.5f, -3, 0.5f), new V(0.6f, 0.1f, 9));

        Assert.False(Intersects(a, b));
        Assert.True(Intersects(a, c));
        Assert.True(Intersects(c, a));
        var all = Combine(new[] { a, b, c });
        Near(new V(0, -3, 0), all.Min);
        Near(new V(2, 1, 9), all.Max);
    }

    [Fact]
    public void FlangeSlot_RoundTripsThroughItsText()
    {
        var pos = new V(1.5f, -2f, 0.1f);
        var dir = new V(0f, 0f, -1f);
        string text = FormatFlangePosition(pos, dir);

        Assert.Equal("1.5,-2,0.1,0,0,-1", text);
        Assert.True(TryParseFlangeSlot(text, out var p, out var d));
        Assert.Equal((pos, dir), (p, d));
        Assert.Equal(pos, Connector3DRenderer.ParseFlangePosition(text));

        Assert.True(TryParseFlangeSlot(" 1 , 2 ,3", out p, out d));   // direction may be left out
        Assert.Equal((new V(1, 2, 3), V.Zero), (p, d));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("<empty>")]
    [InlineData("1,2")]
    [InlineData("1,x,3")]
    [InlineData("1,2,3,0,0,y")]
    public void FlangeSlot_BlankOrMalformedTextIsRefused(string? text)
    {
        Assert.False(TryParseFlangeSlot(text!, out _, out _));
        Assert.Null(Connector3DRenderer.ParseFlangePosition(text!));
    }

    private static AabbBox Box(float x) => new(new V(x, 0, 0), new V(x + 1, 1, 1));

    [Fact]
    public void ObstacleManager_KeepsBoxesPerTag()
    {
        ObstacleManager.InvalidateAll();
        ObstacleManager.ReplaceAabbTag("V-1", new[] { Box(0), null!, Box(2) });
        ObstacleManager.ReplaceAabbTag("V-2", new[] { Box(5) });

        Assert.Single(ObstacleManager.GetAabbsExcept("V-1"));
        Assert.Equal(2, ObstacleManager.GetAabbsExcept("V-2").Count);
        Assert.Equal(3, ObstacleManager.GetAabbsExcept("v-1").Count);   // tags are case-sensitive

        ObstacleManager.RenameTag("V-1", "V-9");
        Assert.Equal(3, ObstacleManager.GetAabbsExcept("V-1").Count);
        Assert.Single(ObstacleManager.GetAabbsExcept("V-9"));

        ObstacleManager.RenameTag("V-9", "V-2");   // the renamed boxes replace the target's
        Assert.Equal(2, ObstacleManager.GetAabbsExcept("none").Count);

        ObstacleManager.ReplaceAabbTag("V-2", Array.Empty<AabbBox>());
        ObstacleManager.ReplaceAabbTag("V-3", new[] { Box(7) });
        ObstacleManager.RemoveTag("V-3");
        Assert.Empty(ObstacleManager.GetAabbsExcept("none"));
    }

    [Fact]
    public void ShapeBoundsManager_CombinesAndFindsOverlappingTags()
    {
        ShapeBoundsManager.InvalidateAll();
        ShapeBoundsManager.ReplaceAabbTag("b-tank", new[] { Box(0), Box(3) });
        ShapeBoundsManager.ReplaceAabbTag("A-pump", new[] { Box(0.5f) });
        ShapeBoundsManager.ReplaceAabbTag("C-far", new[] { Box(50) });

        Assert.True(ShapeBoundsManager.TryGetCombinedAabb("b-tank", out var combined));
        Near(new V(0, 0, 0), combined.Min);
        Near(new V(4, 1, 1), combined.Max);
        Assert.False(ShapeBoundsManager.TryGetCombinedAabb("missing", out _));

        var probe = new[] { new AabbBox(new V(0.8f, 0, 0), new V(0.9f, 1, 1)) };
        Assert.Equal(new[] { "A-pump", "b-tank" }, ShapeBoundsManager.FindIntersectingTags(probe, null!));
        Assert.Equal(new[] { "b-tank" }, ShapeBoundsManager.FindIntersectingTags(probe, new[] { "A-pump" }));

        ShapeBoundsManager.RenameTag("b-tank", "B-TANK");
        ShapeBoundsManager.RemoveTag("A-pump");
        Assert.Equal(new[] { "B-TANK" }, ShapeBoundsManager.FindIntersectingTags(probe, null!));
    }

    private static DrawingItem Placed(string code, float x, float z, float width = 2, float depth = 2)
    {
        var item = new DrawingItem { Data = Enumerable.Repeat("", 2100).ToList() };
        item.Data[1] = code;
        item.Data[1997] = x.ToString(System.Globalization.CultureInfo.InvariantCulture);
        item.Data[1998] = z.ToString(System.Globalization.CultureInfo.InvariantCulture);
        item.Data[1981] = width.ToString(System.Globalization.CultureInfo.InvariantCulture);
        item.Data[1982] = depth.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return item;
    }

    [Fact]
    public void BuildShapeBody_RackStandsCentredOnItsPoint()
    {
        // As the drop preview and the selection bounds place it: 12 deep along X, 6 wide, 8 high.
        var box = Combine(BuildShapeBody(Placed("rack01", 10, 20, 6, 12)).Select(p => p.Bounds));
        Near(new V(4, 0, 17), box.Min);
        Near(new V(16, 8, 23), box.Max);
    }

    [Fact]
    public void BuildNozzles_TakeTheAllocationItsWindowWritesOnTheMatchingFace()
    {
        // The hdru window keeps the allocation in 940 + slot; turned 90 degrees, Left is the drum's
        // head at -Z (diameter 1, length 2 by default).
        var drum = Placed("hdru01", 0, 0);
        drum.Data[996] = "90";
        drum.Data[3] = "iL-1";
        drum.Data[943] = "Top";
        drum.Data[4] = "oL-2";
        drum.Data[944] = "Left";
        var nozzles = BuildNozzles(drum, new List<DrawingItem> { drum });
        Near(V.UnitY, nozzles[0].Dir);
        Near(-V.UnitZ, nozzles[1].Dir);
        Near(new V(0, 0.5f, -1), nozzles[1].Base);

        // A vertical shell-and-tube exchanger's window writes the allocation in 1940 + slot.
        var hexr = Placed("hexr01", 0, 0);
        hexr.Data[994] = "Shell and Tube";
        hexr.Data[995] = "Vertical";
        hexr.Data[3] = "iL-1";
        hexr.Data[1943] = "Top";
        Near(V.UnitY, Assert.Single(BuildNozzles(hexr, new List<DrawingItem> { hexr })).Dir);
    }

    /// <summary>The shipped 3D error list, as the main window loads it: a collision renders in #FFCC00.</summary>
    internal static void Load3DErrorList()
        => typeof(AppSettings).GetProperty(nameof(AppSettings.ErrorMessages3D))!.SetValue(null, System.Text.Json.JsonSerializer
            .Deserialize<Dictionary<string, string>>(File.ReadAllText(CalcTests.RepoFile("src", "Data", "errorlist3D.json"))));

    [Fact]
    public void LayoutShape_PutsASideNozzleAtTheHeightItsWindowWritesBesideTheAllocation()
    {
        // A rectangular tank 4 m high: its window keeps the height beside the 940 + slot allocation
        // in 2050 + slot; the flange written to 2510 + slot, which tankCalculations2 prefers, follows it.
        var tank = Placed("tank01", 0, 0);
        tank.Data[2] = "T-1";
        tank.Data[994] = "Rectangular";
        tank.Data[1983] = "4";
        tank.Data[3] = "iL-1";
        tank.Data[943] = "Right";
        tank.Data[2053] = "0.5";
        Assert.True(LayoutShape(tank, new List<DrawingItem> { tank }, out _, out _));
        Assert.Equal(0.5, GetNozzleFlangeY(tank, 1)!.Value, 4);
    }

    [Fact]
    public void DisplayColor_StatusModesTakeTheRunStatusOrThe3DCodeColour()
    {
        Load3DErrorList();
        var shape = Placed("vdru01", 0, 0);
        shape.Data[122] = "#FF00FF00";
        shape.Data[439] = ShapeCrashStatusId;
        shape.Data[440] = "#FF808080";
        Assert.Equal("#FF00FF00", DisplayColor(shape, "Run Status", 121, 122, 439, 440));
        Assert.Equal("#FFCC00", DisplayColor(shape, "Rendering Status", 121, 122, 439, 440));
    }

    [Fact]
    public void CheckShapeRenderingStatus_WritesTheCodesColourForTheFlowsheet()
    {
        // Two drums 1 m across half a metre apart collide: 439 takes the code, 440 its colour.
        Load3DErrorList();
        ShapeBoundsManager.InvalidateAll();
        var drum = Placed("vdru01", 0, 0);
        var other = Placed("vdru01", 0.5f, 0);
        (drum.Data[2], other.Data[2]) = ("V-1", "V-2");
        var all = new List<DrawingItem> { drum, other };
        Assert.True(LayoutShape(drum, all, out _, out _) && LayoutShape(other, all, out _, out _));
        CheckShapeRenderingStatus(drum, all);
        Assert.Equal((ShapeCrashStatusId, "#FFCC00"), (drum.Data[439], drum.Data[440]));

        // Moved apart, the drum has no code and its creation grey.
        other.Data[1997] = "5";
        LayoutShape(other, all, out _, out _);
        CheckShapeRenderingStatus(drum, all);
        Assert.Equal(("<empty>", "#FF808080"), (drum.Data[439], drum.Data[440]));
    }

    private static float Area(IEnumerable<(float MinX, float MinZ, float MaxX, float MaxZ)> cells)
        => cells.Sum(c => (c.MaxX - c.MinX) * (c.MaxZ - c.MinZ));

    [Fact]
    public void GetGroundCells_LeavesOutThePits()
    {
        var plot = (0f, 0f, 10f, 10f);
        // A pit stands centred on its stored point: 2 x 2 from (4, 4) to (6, 6).
        var cells = GetGroundCells(plot, new List<DrawingItem> { Placed("pits01", 5, 5), Placed("vdru01", 8, 8) });
        Assert.Equal(8, cells.Count);
        Assert.Equal(96f, Area(cells), 3);
        Assert.Contains((6f, 6f, 10f, 10f), cells);
        Assert.DoesNotContain((4f, 4f, 6f, 6f), cells);

        // A pit reaching past the plot is clipped to it.
        Assert.Equal(99f, Area(GetGroundCells(plot, new List<DrawingItem> { Placed("PITS", 0, 0) })), 3);
        Assert.Equal(new[] { (0f, 0f, 10f, 10f) }, GetGroundCells(plot, null!));
    }
}
