/*
 * Describes a project's user-defined shape: its identifiers, size, image and design paths, and
 * named connector points. It also holds a design grid of positioned, layered components, each
 * carrying its own XAML text.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace OBLELIX.Models;

public sealed class ProjectUserShape
{
    public string SymbolId { get; set; } = "";
    public string BaseType { get; set; } = "";
    public string ShapeType { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public double Width { get; set; }
    public double Height { get; set; }
    public string ImagePath { get; set; } = "";
    public string DesignPath { get; set; } = "";
    public List<ProjectUserShapeConnector> Connectors { get; set; } = [];

    /// <summary>
    /// JsonIgnore keeps XamlText and Design out of JSON serialisation, so after deserialisation
    /// they hold their defaults, an empty string and a new design, until filled separately.
    /// </summary>
    [JsonIgnore]
    public string XamlText { get; set; } = "";

    [JsonIgnore]
    public ProjectUserShapeDesign Design { get; set; } = new();
}

public sealed class ProjectUserShapeConnector
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
}

public sealed class ProjectUserShapeDesign
{
    public int GridColumns { get; set; }
    public int GridRows { get; set; }
    public List<ProjectUserShapeComponent> Components { get; set; } = [];
}

public sealed class ProjectUserShapeComponent
{
    public string InstanceId { get; set; } = "";
    public string ComponentPath { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public int ZIndex { get; set; }
    public string XamlText { get; set; } = "";
}
