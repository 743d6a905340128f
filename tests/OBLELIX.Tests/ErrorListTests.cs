using System.Text.Json;
using System.Text.RegularExpressions;
using OBLELIX.Helpers;
using Xunit;

namespace OBLELIX.Tests;

/// <summary>
/// The shipped error lists (Data/errorlist.json, Data/errorlist3D.json): every entry splits into
/// the fields that the status bars, the shape state and the pipe colours read, and every status
/// code that the checks write has an entry.
/// </summary>
public class ErrorListTests
{
    [Fact]
    public void ErrorLists_SplitIntoTheReadersFieldsAndCoverEveryEmittedCode()
    {
        // Read as AppSettings.ReadJsonResource reads them: JsonSerializer with its default options.
        Dictionary<string, string> Read(string name) => JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(CalcTests.RepoFile("src", "Data", name)))!;
        var list = Read("errorlist.json");
        var list3D = Read("errorlist3D.json");

        // Split on ',' as every reader does. 2D: text, background, foreground, state (a colour: it
        // replaces MainColor in the symbol XAML and colours the pipe), caption. 3D: text,
        // background, foreground, render colour, caption.
        var colour = new Regex("^#([0-9A-F]{6}|[0-9A-F]{8})$", RegexOptions.IgnoreCase);
        foreach (var (entries, count) in new[] { (list, 5), (list3D, 5) })
            foreach (var (code, value) in entries)
            {
                string[] f = value.Split(',').Select(x => x.Trim()).ToArray();
                Assert.True(f.Length == count && f[0] != "" && f[^1] != "", code);
                Assert.All(f[1..4], x => Assert.Matches(colour, x));
            }

        // The codes in the code: literal ones, and the structure codes (S1xx) that the direction
        // pass writes into 1090 (1190 on the exchanger's tube side) and each check prefixes with
        // its kind.
        string src = string.Join("\n", Directory.GetFiles(CalcTests.RepoFile("src"), "*.cs", SearchOption.AllDirectories)
            .Select(File.ReadAllText));
        IEnumerable<string> Find(string pattern) => Regex.Matches(src, pattern).Select(m => m.Groups[1].Value).Distinct();
        var codes = Find("\"([a-z]{4}[A-Z][0-9]{3})\"").ToHashSet();
        var structure = Find(@"Data\[1[01]90\] = ""([A-Z][0-9]{3})""").ToList();
        // EquipCalc builds its codes from the kind its callers pass: colu and hdru through the vessel
        // steps, redu and flow through the in-line steps, cvlv through the manual valve's step.
        var kinds = Find(@"""([a-z]{4})"" \+ [\w.]*(?:Data\[|GetSafe\()1[01]90").Concat(Find(@"\$""([a-z]{4})\{item\.Data\[1090\]\}"))
            .Concat(new[] { "colu", "hdru", "redu", "flow", "cvlv" }).ToList();
        Assert.NotEmpty(structure);
        codes.UnionWith(kinds.SelectMany(k => structure.Select(s => k + s)));
        codes.UnionWith(new[] { "colu", "hdru" }.SelectMany(k => new[] { "C101", "X101", "N101", "E101", "R101" }.Select(s => k + s)));
        codes.UnionWith(new[] { "redu", "flow", "cvlv" }.SelectMany(k => new[] { "C101", "X101", "W101", "N101", "R101" }.Select(s => k + s)));

        Assert.Empty(codes.Where(c => !list.ContainsKey(c)));
        Assert.Empty(new[] { Connector3DRenderer.PipeRouteFailStatusId, Connector3DRenderer.PipeCrashStatusId, Shape3DRenderer.ShapeCrashStatusId }
            .Where(c => !list3D.ContainsKey(c)));
    }
}
