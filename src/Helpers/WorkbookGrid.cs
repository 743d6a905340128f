using System.Windows.Controls;

namespace OBLELIX.Helpers;

/// <summary>Editable workbook grid.</summary>
public class WorkbookGrid : UserControl
{
}

/// <summary>Read-only result grid of a workbook.</summary>
public class WorkBookGridResult : UserControl
{
}
