/*
 * Tests UserShapeConflictInfo.HasSameFixedGeometry, which compares an existing project symbol with
 * an incoming one. Base type, width and the connectors' names and positions decide the result,
 * while the display name may differ. Shape builds both sides with the same id, height and name, so
 * each case changes one field.
 */
using OBLELIX.Models;
using Xunit;

namespace OBLELIX.Tests;

/// <summary>
/// Symbols: when an imported user symbol counts as the same fixed geometry as the project's.
/// </summary>
public class SymbolsAndShellTests
{
    private static ProjectUserShape Shape(string baseType = "pump", double width = 40, params (string Name, double X, double Y)[] connectors)
        => new()
        {
            SymbolId = "U1", BaseType = baseType, Width = width, Height = 30, DisplayName = "Mine",
            Connectors = connectors.Select(c => new ProjectUserShapeConnector { Name = c.Name, X = c.X, Y = c.Y }).ToList()
        };

    /// <summary>
    /// The rows show the rules. Base type and connector names match ignoring case, connectors pair
    /// by name in any order, and widths within 1e-6 count as equal. A different type, a width of
    /// 41, a missing or renamed connector, or a Y moved by 0.1 each break the match.
    /// </summary>
    public static TheoryData<ProjectUserShape, bool> Incoming => new()
    {
        { Shape("PUMP", 40, ("elli02", 40, 15), ("ELLI01", 0, 15)), true },   // names ignore case, order does not matter
        { Shape("pump", 40.0000005, ("elli01", 0, 15), ("elli02", 40, 15)), true }, // within 1e-6
        { Shape("tank", 40, ("elli01", 0, 15), ("elli02", 40, 15)), false },
        { Shape("pump", 41, ("elli01", 0, 15), ("elli02", 40, 15)), false },
        { Shape("pump", 40, ("elli01", 0, 15)), false },
        { Shape("pump", 40, ("elli01", 0, 15), ("elli03", 40, 15)), false },
        { Shape("pump", 40, ("elli01", 0, 15), ("elli02", 40, 15.1)), false },
    };

    [Theory]
    [MemberData(nameof(Incoming))]
    public void UserShapeConflict_SameFixedGeometry(ProjectUserShape incoming, bool same)
    {
        var existing = Shape("pump", 40, ("elli01", 0, 15), ("elli02", 40, 15));
        incoming.DisplayName = "Other name";   // names and looks are free to differ
        Assert.Equal(same, new UserShapeConflictInfo(existing, incoming).HasSameFixedGeometry);
    }

    [Fact]
    public void UserShapeConflict_NoConnectorsOnEitherSideMatch()
    {
        var a = Shape();
        var b = Shape();
        // A null connector list on one side and an empty list on the other still count as the same
        // geometry.
        b.Connectors = null!;
        Assert.True(new UserShapeConflictInfo(a, b).HasSameFixedGeometry);
    }
}
