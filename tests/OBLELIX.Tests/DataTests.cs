using System.Text.Json;
using OBLELIX.Models;
using Xunit;

namespace OBLELIX.Tests;

/// <summary>
/// Data shipped with the code: the shape list that the palette, the main window and the AI catalogue
/// read through ShapeDefinition.LoadFromJson.
/// </summary>
public class DataTests
{
    [Fact]
    public void ShapesJson_GivesEveryPalettePrefixAShapeWithItsConnectorCount()
    {
        // The options and the keying of ShapeDefinition.LoadFromJson; its resource read needs WPF.
        var shapes = JsonSerializer.Deserialize<List<ShapeDefinition>>(
                File.ReadAllText(CalcTests.RepoFile("src", "Data", "shapes.json")),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!
            .ToDictionary(s => s.Name, s => s);

        // Connector counts as the symbol editor enforces them: (prefix, fewest, most).
        var counts = new[] { "batl", "opcc", "pump", "comp", "hets", "redu", "cvlv", "mvlv", "flow", "chek", "stra" }
            .Select(p => (p, 2, 2))
            .Concat(new[] { "vdru", "hdru", "tank", "colu", "bran" }.Select(p => (p, 2, 20)))
            .Append(("hexr", 4, 4));
        foreach (var (prefix, min, max) in counts)
        {
            var ofPrefix = shapes.Values.Where(s => s.Name.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            Assert.True(ofPrefix.Count > 0, prefix);
            foreach (var s in ofPrefix)
            {
                Assert.InRange(s.Connectors.Count, min, max);
                Assert.Equal(Enumerable.Range(1, s.Connectors.Count).Select(i => $"elli{i:00}"), s.Connectors.Select(c => c.Name));
            }
        }
        Assert.All(new[] { "redu01", "redu02", "stra01", "stra02", "tank01", "tank02", "tank03", "tank04" },
            name => Assert.True(shapes.ContainsKey(name), name));
    }
}
