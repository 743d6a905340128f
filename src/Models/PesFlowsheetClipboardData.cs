using System.Collections.Generic;

namespace OBLELIX.Models;

/// <summary>
/// The flowsheet items copied to the Windows clipboard as JSON, with the unit settings they were
/// written in and the user symbols their shapes use.
/// </summary>
public sealed class PesFlowsheetClipboardData
{
    public int SchemaVersion { get; set; }
    public List<string> Units { get; set; } = new();
    public List<PesClipboardItem> Shapes { get; set; } = new();
    public List<PesClipboardItem> Connectors { get; set; } = new();
    public List<PesClipboardItem> WayPoints { get; set; } = new();
    public List<PesClipboardItem> Annotations { get; set; } = new();
    public List<PesClipboardUserShape> UserShapes { get; set; } = new();
}

/// <summary>
/// One drawing item: only its non-empty Data slots, keyed by index, and the original slot count.
/// </summary>
public sealed class PesClipboardItem
{
    public string Id { get; set; } = "";
    public int DataCount { get; set; }
    public Dictionary<int, string> Values { get; set; } = new();
}

/// <summary>
/// A project user symbol as carried on the clipboard. Unlike ProjectUserShape, its XAML and design
/// are serialized, so a paste into another project gets the whole symbol.
/// </summary>
public sealed class PesClipboardUserShape
{
    public string SymbolId { get; set; } = "";
    public string BaseType { get; set; } = "";
    public string ShapeType { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public double Width { get; set; }
    public double Height { get; set; }
    public string ImagePath { get; set; } = "";
    public string DesignPath { get; set; } = "";
    public List<ProjectUserShapeConnector> Connectors { get; set; } = new();
    public string XamlText { get; set; } = "";
    public ProjectUserShapeDesign Design { get; set; } = new();
}
