using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Point = System.Windows.Point;

namespace OBLELIX
{
    public partial class FlowSheetView : UserControl
    {
        public string SheetId { get; }
        
        public ScrollViewer MainScrollViewer => SheetScrollViewer;
        public Canvas OverallSheet => OverallCanvas;
        public Canvas FlowSheet => FlowCanvas;
        public Canvas AnnotationSheet => AnnotationCanvas;
        public Viewbox PreviewImage => PreviewImageControl;
        /// <summary>
        /// Lies outside the scroll viewer, so it stays fixed while the sheet layers scroll.
        /// </summary>
        public Rectangle PreviewBox => PreviewBoxControl;

        public FlowSheetView(string sheetId)
        {
            SheetId = sheetId;
            // The exposed layer properties return null until this call creates the named elements.
            InitializeComponent();
        }
    }
}
