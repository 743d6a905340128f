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
        /// Lies in the overall canvas above both layers, so it is placed in flowsheet coordinates.
        /// The preview image is a child of the flowsheet canvas, which a refresh clears and
        /// refills.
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
