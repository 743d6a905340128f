using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;
using OBLELIX.Models;
using Xceed.Wpf.AvalonDock.Layout;

namespace OBLELIX
{
    /// <summary>
    /// Everything that belongs to one flowsheet tab: its saved info, its view (the canvases), its
    /// docking document, and the per-sheet routing maps and zoom that MainWindow forwards to
    /// through CurrentFlowSheetContext.
    /// </summary>
    internal sealed class FlowSheetDocumentContext
    {
        public FlowSheetDocumentContext(FlowSheetInfo info)
        {
            Info = info;
            View = new FlowSheetView(info.Id);
            CurrentZoom = info.Zoom > 0 ? info.Zoom : 1.0;
            PreviousZoom = CurrentZoom;
        }

        public FlowSheetInfo Info { get; }
        public FlowSheetView View { get; }
        public LayoutDocument Document { get; set; }

        // Set while the sheet floats in its own window, so the key hooks can be removed again.
        public Window HostWindow { get; set; }
        public KeyEventHandler HostPreviewKeyDownHandler { get; set; }
        public KeyEventHandler HostPreviewKeyUpHandler { get; set; }

        public List<UIElement> GridLines { get; } = new();
        public bool[,] ShapeObstacleMap { get; set; }
        public Dictionary<string, HashSet<(int x1, int y1, int x2, int y2)>> ConnectorSegmentsByName { get; } = new();
        public Dictionary<string, HashSet<(int x, int y)>> ConnectorCornersByName { get; } = new();
        public HashSet<(int x1, int y1, int x2, int y2)> ConnectorSegmentsAll { get; } = new();
        public HashSet<(int x, int y)> ConnectorCornersAll { get; } = new();
        public List<Rectangle> ObstacleRects { get; } = new();

        public double CurrentZoom { get; set; }
        public double PreviousZoom { get; set; }
    }
}
