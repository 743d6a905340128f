// Stand-in for AvalonDock's floating document window (Controls namespace, which src/Helpers/ShapeWinGrid.cs names in a
// using line): the stand-in never floats documents, so none is made.
using System.Windows;

namespace Xceed.Wpf.AvalonDock.Controls
{
    public class LayoutDocumentFloatingWindowControl : Window
    {
    }
}
