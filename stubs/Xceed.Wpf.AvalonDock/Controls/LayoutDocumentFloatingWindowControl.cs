// Stand-in for AvalonDock's floating document window (Controls namespace): the stand-in never floats documents, so none is made.
using System.Windows;

namespace Xceed.Wpf.AvalonDock.Controls
{
    public class LayoutDocumentFloatingWindowControl : Window
    {
    }
}
