/*
 * Holds a named connector point with X and Y coordinates; Name must be assigned after
 * construction.
 */
namespace OBLELIX.Models;

public class ConnectorDefinition
{
    public string Name { get; set; } = null!;
    public double X { get; set; }
    public double Y { get; set; }
}
