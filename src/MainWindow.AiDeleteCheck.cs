using OBLELIX.Models;
using System.Windows;
using System.Windows.Shapes;

namespace OBLELIX
{
    public partial class MainWindow
    {
        /// <summary>The item whose port holds a pipe end; null when the end is no port.</summary>
        private DrawingItem ConnectedAnchor(FrameworkElement end) =>
            end is Ellipse port ? GetShapeFromConnectorEllipse(port) : null;

        /// <summary>An anchor or off-page connector: the items a deletion may leave behind.</summary>
        private static bool IsOpcAnchorItem(DrawingItem item) =>
            IsAnchorItem(item) || Helpers.OffPageConnectionCore.IsOpc(item);
    }
}
