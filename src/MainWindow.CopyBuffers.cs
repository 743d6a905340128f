using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// The flowsheet clipboard payload (JSON under PesFlowsheetClipboardFormat): the unit
    /// settings it was copied with, the copied items, and the user symbols they use.
    /// </summary>
    internal sealed class PesFlowsheetClipboardData
    {
        public int SchemaVersion { get; set; }
        public List<string> Units { get; set; } = new();
        public List<PesClipboardItem> Shapes { get; set; } = new();
        public List<PesClipboardItem> Connectors { get; set; } = new();
        public List<PesClipboardItem> WayPoints { get; set; } = new();
        public List<PesClipboardItem> Annotations { get; set; } = new();
        public List<PesClipboardUserShape> UserShapes { get; set; } = new();
    }

    /// <summary>A copied item: its id, its Data length and the non-empty Data values by index.</summary>
    internal sealed class PesClipboardItem
    {
        public string Id { get; set; } = "";
        public int DataCount { get; set; }
        public Dictionary<int, string> Values { get; set; } = new();
    }

    /// <summary>
    /// A user symbol on the clipboard, XAML and design included (ProjectUserShape leaves those
    /// out of its own JSON).
    /// </summary>
    internal sealed class PesClipboardUserShape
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

    /// <summary>
    /// The copy buffers: what a copy or cut takes from the current sheet, and how a copy is
    /// found again by the id of the item it was made from (slot 0 keeps the source id until the
    /// paste gives the copy its own).
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// One off-page pair touched by a cut: its sender and receiver OPCs, the master pipe and
        /// the continuation segment (PSED), and which of them the user selected. Cutting the
        /// receiver takes its continuation segment with it.
        /// </summary>
        private sealed class OpcCutPlan
        {
            public string PairId = "";
            public DrawingItem Sender;
            public DrawingItem Receiver;
            public DrawingItem Master;
            public DrawingItem Psed;
            public bool SenderSelected;
            public bool ReceiverSelected;
            public bool MasterSelected;
            public bool PsedSelected;
            public bool DeletePsed => ReceiverSelected;
            // Cutting only one of the master pipe and the sender OPC separates them.
            public bool BreakMasterSender => SenderSelected != MasterSelected;
        }

        // The user symbols that the copied shapes use, each once.
        private List<ProjectUserShape> GetCopiedProjectUserShapes() =>
            copiedShapes.Select(item => TryGetDrawingItemUserShapeId(item, out string id) ? id : null)
                .Where(id => id != null)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(id => _projectUserShapes.TryGetValue(id, out var shape) ? shape : null)
                .Where(shape => shape != null)
                .ToList();

        private static PesClipboardUserShape CreatePesClipboardUserShape(ProjectUserShape shape) => new()
        {
            SymbolId = shape.SymbolId,
            BaseType = shape.BaseType,
            ShapeType = shape.ShapeType,
            DisplayName = shape.DisplayName,
            Width = shape.Width,
            Height = shape.Height,
            ImagePath = shape.ImagePath,
            DesignPath = shape.DesignPath,
            Connectors = shape.Connectors.Select(c => new ProjectUserShapeConnector { Name = c.Name, X = c.X, Y = c.Y }).ToList(),
            XamlText = shape.XamlText,
            Design = shape.Design
        };

        private static ProjectUserShape RestorePesClipboardUserShape(PesClipboardUserShape shape) => new()
        {
            SymbolId = shape.SymbolId?.Trim() ?? "",
            BaseType = shape.BaseType ?? "",
            ShapeType = shape.ShapeType ?? "",
            DisplayName = shape.DisplayName ?? "",
            Width = shape.Width,
            Height = shape.Height,
            ImagePath = shape.ImagePath ?? "",
            DesignPath = shape.DesignPath ?? "",
            Connectors = shape.Connectors ?? new List<ProjectUserShapeConnector>(),
            XamlText = shape.XamlText ?? "",
            Design = shape.Design ?? new ProjectUserShapeDesign()
        };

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
