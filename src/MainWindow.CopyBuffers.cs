using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// The copy buffers: what a copy or cut takes from the current sheet, and how a copy is
    /// found again by the id of the item it was made from (slot 0 keeps the source id until the
    /// paste gives the copy its own).
    /// </summary>
    public partial class MainWindow
    {
        private static string GetCopySourceId(DrawingItem item) => item?.Data?.ElementAtOrDefault(0) ?? "";

        private DrawingItem FindCopiedShapeBySourceId(string sourceId) =>
            copiedShapes.FirstOrDefault(copy => string.Equals(GetCopySourceId(copy), sourceId, StringComparison.OrdinalIgnoreCase));

        private DrawingItem FindCopiedConnectorBySourceId(string sourceId) =>
            copiedConnectors.FirstOrDefault(copy => string.Equals(GetCopySourceId(copy), sourceId, StringComparison.OrdinalIgnoreCase));

        private void ClearCopiedItemBuffers()
        {
            copiedShapes.Clear();
            copiedShapeDefs.Clear();
            copiedConnectors.Clear();
            copiedWayPoints.Clear();
            copiedAnnotations.Clear();
            copiedNameMap.Clear();
        }

        /// <summary>
        /// A group selection wins over the single selection, for shapes and connectors alike;
        /// annotations follow GetSelectedAnnotationGrids. The lists are copies.
        /// </summary>
        private void GetCurrentFlowSheetSelectionTargets(out List<Grid> shapeTargets, out List<DrawingItem> connectorTargets, out List<Grid> annotationTargets)
        {
            shapeTargets = groupedGrids.Count > 0
                ? groupedGrids.ToList()
                : selectedElement is Grid grid ? new List<Grid> { grid } : new List<Grid>();
            connectorTargets = groupedConnectors.Count > 0
                ? groupedConnectors.ToList()
                : selectedConnector is FrameworkElement { Tag: DrawingItem connector } ? new List<DrawingItem> { connector } : new List<DrawingItem>();
            annotationTargets = GetSelectedAnnotationGrids();
        }
    }
}
