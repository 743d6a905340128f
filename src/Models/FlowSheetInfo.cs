using System.Collections.Generic;

namespace OBLELIX.Models;

/// <summary>
/// One flowsheet tab of a project: its id, tab name and colour, and the zoom and scroll position
/// restored when the sheet is shown again. Saved in data/flowsheets.json.
/// </summary>
public sealed class FlowSheetInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string TabColor { get; set; } = "";
    public double Zoom { get; set; } = 1.0;
    public double HorizontalOffset { get; set; }
    public double VerticalOffset { get; set; }
}

/// <summary>
/// The flowsheet list of a .pes file together with the sheet that was active when it was saved.
/// </summary>
public sealed class FlowSheetProjectData
{
    public string ActiveSheetId { get; set; } = "";
    public List<FlowSheetInfo> Sheets { get; set; } = new();
}
