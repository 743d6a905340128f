using System.Reflection;
using OBLELIX.Helpers;
using OBLELIX.Models;
using Xunit;
using static OBLELIX.Helpers.Shape3DRenderer;
using V = SharpDX.Vector3;

namespace OBLELIX.Tests;

/// <summary>
/// 3D pipe routing: a pipe from a vessel to a pump is led around the wall that stands between
/// them, by the leg solver the pipe route runs for each leg; a pipe whose saved route crashes gets
/// the collision status and its colour.
/// </summary>
[Collection("ObstacleManager")]
public class RoutingTests
{
    private static DrawingItem Item(string kind, string code, string tag)
    {
        var item = new DrawingItem { Data = Enumerable.Repeat("", 2600).ToList() };
        item.Data[0] = kind;
        item.Data[1] = code;
        item.Data[2] = tag;
        return item;
    }

    [Fact]
    public void PipeLeg_GoesAroundAWallBetweenVesselAndPump()
    {
        ObstacleManager.InvalidateAll();
        var pipe = Item("CON", "prli01", "L-1");
        pipe.Data[122] = "0.3";
        pipe.Data[361] = "0.01";
        pipe.Data[381] = "V-101";
        pipe.Data[382] = "P-101";

        // A vessel 2 m across and 6 m tall standing 3 m up, its outlet 1 m above its bottom facing
        // +X (an inlet on top, another outlet facing +Z); a pump 12 m on and 3 m aside, turned a
        // quarter, its suction facing back along -Z and its discharge up.
        var vessel = Item("SHP", "vdru01", "V-101");
        vessel.Data[3] = "oL-1";
        vessel.Data[4] = "iL-3";
        vessel.Data[1944] = "Top";
        vessel.Data[5] = "oL-4";
        vessel.Data[1945] = "Middle";
        vessel.Data[905] = "90";
        vessel.Data[1999] = "2";
        vessel.Data[2000] = "6";
        vessel.Data[2001] = "3";
        vessel.Data[1943] = "Middle";
        vessel.Data[2013] = "1";
        var pump = Item("SHP", "pump01", "P-101");
        pump.Data[3] = "iL-1";
        pump.Data[4] = "oL-2";
        pump.Data[1997] = "12";
        pump.Data[1998] = "3";
        pump.Data[996] = "90";
        pump.Data[1999] = "0.5";
        pump.Data[2000] = "1";
        var all = new List<DrawingItem> { vessel, pump, pipe, Item("CON", "prli01", "L-2"), Item("CON", "prli01", "L-3"), Item("CON", "prli01", "L-4") };
        Assert.True(LayoutShape(vessel, all, out _, out _));
        Assert.True(LayoutShape(pump, all, out _, out _));

        // Between them a wall 0.6 m thick, 9 m high and 12 m long.
        var wall = new AabbBox(new V(6.7f, 0f, -6f), new V(7.3f, 9f, 6f));
        ObstacleManager.ReplaceAabbTag("WALL-1", new[] { wall });

        // The leg as RecalculatePipeRoute solves it (the rest of that method saves through the
        // unit window, a WPF type): flange to flange among every box but the pipe's own.
        Assert.True(TryParseFlangeSlot(vessel.Data[2513], out V startPos, out V startDir));
        Assert.True(TryParseFlangeSlot(pump.Data[2513], out V endPos, out V endDir));
        var boxes = ObstacleManager.GetAabbsExcept("L-1");
        float outer = 0.32f, tangent = outer * 1.5f;
        var args = new object?[]
        {
            startPos, startDir, true, endPos, endDir, true, boxes, new List<AabbBox>(boxes), ObstacleManager.CellSize,
            0.3f, outer, 0.01f, tangent + outer, tangent * 2f + outer, null, null, "",
        };
        bool solved = (bool)typeof(Connector3DRenderer)
            .GetMethod("TrySolvePipeLeg", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, args)!;
        var path = (List<V>)args[14]!;
        Console.WriteLine($"{args[15]} {string.Join(" -> ", path)}");

        // The graph search finds the detour within its budget; a budget stop leaves the crash
        // fallback straight through the wall ("case3crash").
        Assert.True(solved);
        Assert.Equal("astar3", args[15]);
        for (int i = 0; i + 1 < path.Count; i++)
        {
            var seg = new AabbBox(V.Min(path[i], path[i + 1]) - new V(outer / 2f), V.Max(path[i], path[i + 1]) + new V(outer / 2f));
            Assert.False(Intersects(seg, wall), $"segment {i} crosses the wall");
        }
    }

    [Fact]
    public void RenderingStatus_WritesTheCodesColourForTheFlowsheet()
    {
        // A pipe whose saved route runs straight through a wall (the "case3crash" fallback): 533
        // takes the collision code, 534 its render colour.
        Geometry3DTests.Load3DErrorList();
        var pipe = Item("CON", "prli01", "L-9");
        pipe.Data[521] = "[{\"x\":0,\"y\":1,\"z\":0},{\"x\":6,\"y\":1,\"z\":0}]";
        pipe.Data[513] = "[{\"SegNo\":1,\"Kind\":\"case3crash\"}]";
        Connector3DRenderer.RefreshConnectorRenderingStatusOnly(pipe);
        Assert.Equal(Connector3DRenderer.PipeCrashStatusId, pipe.Data[533]);
        Assert.Equal("#FFCC00", pipe.Data[534]);
    }
}
