using System.Text.Json;
using OBLELIX.Models;
using Xunit;

namespace OBLELIX.Tests;

/// <summary>
/// Symbols: when an imported user symbol counts as the same fixed geometry as the project's, and
/// what of a user symbol its JSON keeps. Main shell: how a backup row names its project.
/// </summary>
public class SymbolsAndShellTests
{
    private static ProjectUserShape Shape(string baseType = "pump", double width = 40, params (string Name, double X, double Y)[] connectors)
        => new()
        {
            SymbolId = "U1", BaseType = baseType, Width = width, Height = 30, DisplayName = "Mine",
            Connectors = connectors.Select(c => new ProjectUserShapeConnector { Name = c.Name, X = c.X, Y = c.Y }).ToList()
        };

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
        b.Connectors = null!;
        Assert.True(new UserShapeConflictInfo(a, b).HasSameFixedGeometry);
        Assert.Throws<ArgumentNullException>(() => new UserShapeConflictInfo(a, null!));
    }

    [Fact]
    public void ProjectUserShape_JsonKeepsAllButXamlAndDesign()
    {
        var shape = Shape("vdru", 12.5, ("elli01", 1, 2));
        shape.ImagePath = "img/u1.png";
        shape.XamlText = "<Canvas/>";
        shape.Design = new ProjectUserShapeDesign { GridColumns = 4, Components = { new ProjectUserShapeComponent { InstanceId = "c1" } } };

        string json = JsonSerializer.Serialize(shape);
        var back = JsonSerializer.Deserialize<ProjectUserShape>(json)!;

        Assert.DoesNotContain("XamlText", json);
        Assert.DoesNotContain("Design\"", json);
        Assert.Equal(("U1", "vdru", 12.5, 30.0, "img/u1.png"), (back.SymbolId, back.BaseType, back.Width, back.Height, back.ImagePath));
        Assert.Equal(("elli01", 1.0, 2.0), (back.Connectors[0].Name, back.Connectors[0].X, back.Connectors[0].Y));
        Assert.Equal("", back.XamlText);
        Assert.Empty(back.Design.Components);
    }

    [Theory]
    [InlineData("/data/projects/Plant A.pes", "ignored__20260101.pes", "Plant A")]
    [InlineData("", "Plant B__20260101-120000.pes", "Plant B")]
    [InlineData(null, "NoStamp.pes", "NoStamp")]
    public void BackupProjectItem_NamesTheProject(string? original, string backupFile, string expected)
    {
        var created = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        var item = new BackupProjectItem(new BackupIndexItem { OriginalFilePath = original!, BackupFileName = backupFile, CreatedUtc = created });

        Assert.Equal(expected, item.ProjectName);
        Assert.Equal(created.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), item.BackupTime);
    }
}
