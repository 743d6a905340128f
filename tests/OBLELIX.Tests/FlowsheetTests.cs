/*
 * Exercises the off-page connector pairing and connector-creation rules of OffPageConnectionCore
 * and DrawingItem's tag-prefix handling. New builds items with 500 blank Data slots, the key in
 * slot 0, the module type in 1 and the tag in 2, all on sheet S1; OpcItem adds a role and a pair
 * id. Net holds a Sender/Receiver pair that shares pair id P1, plus a pump and a vessel. AddMaster
 * appends the Sender-side master pipe, so each connector test works on one fresh Net and
 * re-evaluates after adding pipes or changing roles.
 */
using OBLELIX.Helpers;
using OBLELIX.Models;
using Xunit;
using Opc = OBLELIX.Helpers.OffPageConnectionCore;

namespace OBLELIX.Tests;

/// <summary>
/// Main flowsheet: the off-page connector (OPC) rules for which ellipse a connector may use, how
/// OPCs find their partner, and which connectors may be drawn to and from them; and the tag
/// prefixes of new items.
/// </summary>
public class FlowsheetTests
{
    private static DrawingItem New(string id, string key, string type, string tag)
    {
        var item = new DrawingItem { Id = id, Data = Enumerable.Repeat("", 500).ToList() };
        item.Data[0] = key;
        item.Data[1] = type;
        item.Data[2] = tag;
        item.SheetId = "S1";
        return item;
    }

    private static DrawingItem OpcItem(string id, string tag, string role = "", string pair = "")
    {
        // The "opcc01" type in slot 1 marks the item as an OPC; the key is "SHP" plus the id.
        var opc = New(id, "SHP" + id, "opcc01", tag);
        opc.OpcRole = role;
        opc.OpcPairId = pair;
        return opc;
    }

    [Theory]
    [InlineData("", "elli02", true, true)]
    [InlineData("", "elli01", true, false)]
    [InlineData("sender", "elli01", false, true)]    // a Sender is only ever an end, on elli01
    [InlineData("Sender", "elli01", true, false)]
    [InlineData("Receiver", "ELLI02", true, true)]   // a Receiver is only ever a start, on elli02
    [InlineData("Receiver", "elli02", false, false)]
    public void CanUseOpcEllipse_FollowsTheRole(string role, string ellipse, bool start, bool expected)
    {
        // Role and ellipse names match case-insensitively ("sender", "ELLI02"). With a blank role,
        // elli02 may start a connector but elli01 may not. A non-OPC pump passes every row.
        Assert.Equal(expected, Opc.CanUseOpcEllipse(OpcItem("1", "OPC-1", role), ellipse, start));
        Assert.True(Opc.CanUseOpcEllipse(New("2", "SHP2", "pump", "P-1"), ellipse, start));
    }

    [Fact]
    public void GetPairedOpc_ByPairIdThenByPartnerTag()
    {
        var a = OpcItem("1", "OPC-1", "Sender", "pair-7");
        var b = OpcItem("2", "OPC-2", "Receiver", "PAIR-7");
        var c = OpcItem("3", "OPC-3");
        var pump = New("4", "SHP4", "pump", "OPC-9");
        var d = OpcItem("5", "OPC-5");
        var all = new List<DrawingItem> { pump, a, b, c, d };

        // Pair ids match ignoring case ("pair-7" and "PAIR-7"), and the lookup works from either
        // side.
        Assert.Same(b, Opc.GetPairedOpc(all, a));
        Assert.Same(a, Opc.GetPairedOpc(all, b));

        c.Data[11] = " opc-5 ";                 // partner tag in slot 11
        // Slot 11 is trimmed and compared ignoring case, so " opc-5 " finds OPC-5.
        Assert.Same(d, Opc.GetPairedOpc(all, c));
        d.Data[11] = "OPC-9";                   // a non-OPC with that tag is no partner
        Assert.Null(Opc.GetPairedOpc(all, d));
        d.Data[11] = "<empty>";
        Assert.Null(Opc.GetPairedOpc(all, d));
        // An item that is not an OPC has no partner, even though its tag OPC-9 appears in d's slot
        // 11 above.
        Assert.Null(Opc.GetPairedOpc(all, pump));
    }

    private sealed class Net
    {
        public DrawingItem Sender = OpcItem("s", "OPC-S", "Sender", "P1");
        public DrawingItem Receiver = OpcItem("r", "OPC-R", "Receiver", "P1");
        public DrawingItem Pump = New("p", "SHPp", "pump", "P-101");
        public DrawingItem Vessel = New("v", "SHPv", "vdru", "D-101");
        public List<DrawingItem> All;
        public Net() => All = new() { Sender, Receiver, Pump, Vessel };

        /// <summary>
        /// The master pipe carries pair id P1 and points at the Sender through ConnectedOpcId;
        /// adding it to All is what later evaluations see.
        /// </summary>
        public DrawingItem AddMaster()
        {
            var pipe = New("m", "CONm", "prli", "L-1");
            pipe.OpcPairId = "P1";
            pipe.ConnectedOpcId = Sender.Id;
            All.Add(pipe);
            return pipe;
        }
    }

    private static (bool Ok, bool Psed, string Message) Evaluate(Net net, DrawingItem from, DrawingItem to)
    {
        // The three out values (sender, receiver, found pipe) are discarded; tests that need them
        // call the method directly.
        bool ok = Opc.TryEvaluateConnectorCreation(net.All, from, to, out bool psed, out _, out _, out _, out string message);
        return (ok, psed, message);
    }

    [Fact]
    public void ConnectorCreation_ContinuationLeavesAPairedReceiverWithAMasterPipe()
    {
        var net = new Net();
        // Before any master pipe exists, a Receiver start is refused with psed false.
        Assert.Equal((false, false, "Create the sender-side master pipe first."), Evaluate(net, net.Receiver, net.Vessel));

        var master = net.AddMaster();
        Assert.True(Opc.TryEvaluateConnectorCreation(net.All, net.Receiver, net.Vessel,
            out bool psed, out var opcs, out var opcr, out var found, out _));
        // With the master pipe present the new connector counts as a continuation, and the method
        // returns the Sender, the Receiver and that master pipe.
        Assert.True(psed);
        Assert.Equal((net.Sender, net.Receiver, master), (opcs, opcr, found));

        var continuation = New("c", "CONc", "psed", "L-1");
        // The lower-case "p1" still matches P1, so this "psed" pipe blocks a second continuation.
        continuation.OpcPairId = "p1";
        net.All.Add(continuation);
        Assert.Equal((false, false, "A continuation segment already exists for this OPC pair."), Evaluate(net, net.Receiver, net.Vessel));
    }

    [Fact]
    public void ConnectorCreation_RefusesWrongEndsAndUnpairedReceivers()
    {
        var net = new Net();
        Assert.False(Evaluate(net, net.Sender, net.Receiver).Ok);
        Assert.Equal("An OPC Sender can only be selected as the end point of a connector.", Evaluate(net, net.Sender, net.Pump).Message);
        Assert.Equal("An OPC Receiver can only be selected as the start point of a connector.", Evaluate(net, net.Pump, net.Receiver).Message);

        var loose = OpcItem("x", "OPC-X");
        net.All.Add(loose);
        // A blank-role OPC with no pair and a Receiver with no Sender get different messages.
        Assert.Equal("Pair this OPC with a Sender before creating the continuation segment.", Evaluate(net, loose, net.Pump).Message);
        loose.OpcRole = "Receiver";
        Assert.Equal("Pair the OPC Receiver with an OPC Sender first.", Evaluate(net, loose, net.Pump).Message);

        // A plain connector and a master pipe into an unpaired OPC are both allowed.
        Assert.Equal((true, false, ""), Evaluate(net, net.Pump, net.Vessel));
        loose.OpcRole = "";
        Assert.Equal((true, false, ""), Evaluate(net, net.Pump, loose));
    }

    [Fact]
    public void ConnectorCreation_OneMasterPipePerSender()
    {
        var net = new Net();
        // A first master pipe to a free Sender is allowed; after AddMaster the same request is
        // refused.
        Assert.True(Evaluate(net, net.Pump, net.Sender).Ok);

        net.AddMaster();
        Assert.Equal("A master pipe already exists for this OPC pair.", Evaluate(net, net.Pump, net.Sender).Message);

        var other = OpcItem("s2", "OPC-S2", "Sender", "P2");
        var drawn = New("d", "CONd", "prli", "L-9");
        other.Data[3] = "oL-9";                  // slot 3 names the connector drawn to the Sender
        net.All.AddRange(new[] { other, drawn });
        // The message names the Sender by its tag, OPC-S2.
        Assert.Equal("The OPC Sender 'OPC-S2' already has a master pipe.", Evaluate(net, net.Pump, other).Message);

        var twin = OpcItem("s3", "OPC-S3", "Sender", "P3");
        var twin2 = OpcItem("s4", "OPC-S4", "Sender", "P3");
        net.All.AddRange(new[] { twin, twin2 });
        // Two Senders sharing pair id P3 block a master pipe into either one.
        Assert.Equal("The paired OPC is already assigned as a Sender.", Evaluate(net, net.Pump, twin).Message);
    }

    [Theory]
    [InlineData(" cv- ", true)]
    [InlineData("C V", false)]
    [InlineData("", false)]
    [InlineData("ABCDEFGHIJ", true)]
    [InlineData("ABCDEFGHIJK", false)]
    [InlineData("P_1", true)]
    public void IsValidTagPrefix_OneToTenLettersDigitsUnderscoreOrDash(string prefix, bool expected)
    {
        // Surrounding spaces are trimmed before the check, but an inner space fails. Ten
        // characters pass and eleven fail.
        Assert.Equal(expected, DrawingItem.IsValidTagPrefix(prefix));
    }

    [Fact]
    public void TagPrefixes_SavedValuesOverrideOnlyKnownKeysWithValidPrefixes()
    {
        // Keys match ignoring case, and values are trimmed and upper-cased. An invalid value ("T
        // 1") leaves the default "T-". Unknown keys are dropped, so the count equals the
        // definition count. Malformed JSON falls back to the defaults.
        var loaded = DrawingItem.LoadTagPrefixes("{\"PUMP\":\" pp- \",\"tank\":\"T 1\",\"zzzz\":\"Z-\"}");
        Assert.Equal("PP-", loaded["pump"]);
        Assert.Equal("T-", loaded["tank"]);
        Assert.False(loaded.ContainsKey("zzzz"));
        Assert.Equal(DrawingItem.TagPrefixDefinitions.Count, loaded.Count);
        Assert.Equal("D-", DrawingItem.LoadTagPrefixes("{not json")["vdru"]);

        // Saved prefixes are matched against the module name, ignoring case ("CVLV3" gives CV-).
        // Unknown or blank modules give "X".
        Assert.Equal("PP-", DrawingItem.GetTagPrefix("pump01", "{\"pump\":\"pp-\"}"));
        Assert.Equal("CV-", DrawingItem.GetTagPrefix("CVLV3", ""));
        Assert.Equal("X", DrawingItem.GetTagPrefix("unknown", ""));
        Assert.Equal("X", DrawingItem.GetTagPrefix(" ", ""));

        var saved = DrawingItem.SerializeTagPrefixes(new Dictionary<string, string> { ["pump"] = "q-", ["tank"] = "bad prefix" });
        // Round trip: "q-" comes back as "Q-", the invalid tank value reverts to "T-", and the
        // unset opcc keeps its default "OPC-".
        var back = DrawingItem.LoadTagPrefixes(saved);
        Assert.Equal(("Q-", "T-", "OPC-"), (back["pump"], back["tank"], back["opcc"]));
    }
}
