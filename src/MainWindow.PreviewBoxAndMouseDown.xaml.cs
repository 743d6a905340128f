/*
 * Resets the canvas preview rectangle and highlights, and sends a mouse press on the FlowSheet
 * canvas to one of several interaction modes. UpdatePreviewBox first clears old highlights: it
 * hides the box, removes per-shape preview borders, recolours pipes and restores connector
 * opacity. When given a shape Grid or connector Path, it then highlights that item and wraps
 * PreviewBox around the TextBox whose Tag matches the item's Data[2]. FlowSheet_MouseDown checks,
 * in order: empty-canvas clicks, clicks outside the current group, paste confirmation, rubber-band
 * starts, deselection, palette placement, panning and connector points. Several branches return
 * early, so that order decides which mode handles a click.
 */
using Microsoft.Win32;
using OxyPlot;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Xml.Serialization;
using Markdig;
using Microsoft.Web.WebView2.Core;
using OBLELIX.Helpers;
using Web = System.Windows.Controls.WebBrowser;
using Point = System.Windows.Point;

using SharpVectors.Converters;
using System.IO;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Ellipse = System.Windows.Shapes.Ellipse;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using SvgConverter = SharpVectors.Converters.FileSvgReader;


namespace OBLELIX
{
    public partial class MainWindow : Fluent.RibbonWindow, INotifyPropertyChanged
    {
        #region "Updating Preview Box"
        /// <summary>
        /// With a null element only the reset part runs. Each call removes the
        /// "SinglePreviewBorder" rectangles before HighlightShapeSelectionVisual adds one with that
        /// tag, so at most the newest highlight per call survives.
        /// </summary>
        private void UpdatePreviewBox(UIElement element = null)
        {
            // The box is hidden up front so it stays hidden whenever no matching TextBox is found
            // below.
            PreviewBox.Visibility = System.Windows.Visibility.Hidden;
            ClearGroupedLabelPreviewBoxesOnly();
            ClearGroupedDataGridPreviewBoxesOnly();
            // Transforms are reset so that the Width, Height and Canvas.Left/Top set later map
            // one-to-one onto canvas coordinates, with no scale or rotation left over.
            PreviewBox.RenderTransform = System.Windows.Media.Transform.Identity;
            PreviewBox.RenderTransformOrigin = new System.Windows.Point(0, 0);
            PreviewBox.LayoutTransform = System.Windows.Media.Transform.Identity;
            // The matches are copied with ToList before removal, because removing from Children
            // while enumerating it would throw.
            foreach (var shapeGrid in FlowSheet.Children.OfType<Grid>())
            {
                var oldPreviewBorders = shapeGrid.Children
                    .OfType<System.Windows.Shapes.Rectangle>()
                    .Where(r => r.Tag?.ToString() == "SinglePreviewBorder")
                    .ToList();

                foreach (var border in oldPreviewBorders)
                    shapeGrid.Children.Remove(border);
            }
            // Several Path segments can share one connector name in Data[2], so the names are
            // deduplicated and ChangePipeColor runs once per name; paths with a blank name are
            // skipped.
            var allConnectorItems = FlowSheet.Children
                .OfType<Path>()
                .Select(p => p.Tag as DrawingItem)
                .Where(d => d != null && !string.IsNullOrWhiteSpace(d.Data[2]))
                .Distinct()
                .Select(d => d.Data[2])
                .Distinct()
                .ToList();

            foreach (var connectorName in allConnectorItems)
            {
                ChangePipeColor(connectorName);
            }

            // Connector paths accepted by IsDrawable2DConnector are returned to full opacity;
            // arrows need that test plus the "ConnectorArrow" Uid.
            foreach (var visual in FlowSheet.Children.OfType<Path>()
         .Where(p => p.Tag is DrawingItem d && IsDrawable2DConnector(d)))
            {
                visual.Opacity = 1;
            }

            foreach (var ann in FlowSheet.Children.OfType<Polygon>()
              .Where(a => a.Tag is DrawingItem d && IsDrawable2DConnector(d) && a.Uid == "ConnectorArrow"))
            {
                ann.Opacity = 1;
            }
            #region "Preview for Groups"
            // A null element means reset only: nothing is highlighted and PreviewBox stays hidden.
            if (element == null)
                return;

            // Usa l'elemento passato
            if (element is Grid grid)
            {
                // Usa HighlightShapeSelectionVisual per applicare il bordo visivo
                HighlightShapeSelectionVisual(grid, "SinglePreviewBorder");

                // The label is found by comparing each TextBox Tag's string form with the shape's
                // Data[2] name; only the first match is used.
                if (grid.Tag is DrawingItem drawing)
                {
                    var shapeName = drawing.Data[2];
                    var textBox = FlowSheet.Children.OfType<TextBox>()
                        .FirstOrDefault(tb => tb.Tag?.ToString() == shapeName);

                    if (textBox != null)
                    {
                        // The 10-unit offset here pairs with the +20 added to each size below,
                        // giving a 10-unit margin on every side. Example: a TextBox at (100, 50)
                        // sized 80x20 gives a box at (90, 40) sized 100x40.
                        double left = Canvas.GetLeft(textBox) - 10;
                        double top = Canvas.GetTop(textBox) - 10;

                        double width = textBox.ActualWidth;
                        double height = textBox.ActualHeight;

                        // Se ActualWidth/Height non sono pronti (es. è appena stato aggiunto),
                        // misurali forzatamente.
                        if (width <= 0 || height <= 0)
                        {
                            // Measuring with infinite space yields the label's natural size when
                            // no layout pass has set ActualWidth/ActualHeight yet.
                            textBox.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                            width = textBox.DesiredSize.Width;
                            height = textBox.DesiredSize.Height;
                        }

                        // Aggiungi un po' di padding attorno alla scritta nel rettangolo
                        width += 20;
                        height += 20;

                        PreviewBox.Width = width;
                        PreviewBox.Height = height;
                        System.Windows.Controls.Canvas.SetLeft(PreviewBox, left);
                        System.Windows.Controls.Canvas.SetTop(PreviewBox, top);
                        PreviewBox.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
            else if (element is Path path && path.Tag is DrawingItem dItem)
            {
                var connName = dItem.Data[2];
                
                HighlightConnectorSelectionVisual(dItem);
                
                var textBox = FlowSheet.Children.OfType<TextBox>()
                    .FirstOrDefault(tb => tb.Tag?.ToString() == connName);

                if (textBox != null)
                {
                    double left = Canvas.GetLeft(textBox) - 10;
                    double top = Canvas.GetTop(textBox) - 10;

                    double width = textBox.ActualWidth;
                    double height = textBox.ActualHeight;

                    // Se ActualWidth/Height non sono pronti (es. è appena stato aggiunto),
                    // misurali forzatamente.
                    if (width <= 0 || height <= 0)
                    {
                        textBox.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                        width = textBox.DesiredSize.Width;
                        height = textBox.DesiredSize.Height;
                    }

                    // Aggiungi un po' di padding attorno alla scritta nel rettangolo
                    width += 20;
                    height += 20;

                    PreviewBox.Width = width;
                    PreviewBox.Height = height;
                    System.Windows.Controls.Canvas.SetLeft(PreviewBox, left);
                    System.Windows.Controls.Canvas.SetTop(PreviewBox, top);
                    PreviewBox.Visibility = System.Windows.Visibility.Visible;
                }
            }
            #endregion
        }
        #endregion
        #region "Mouse Down Method"
        /// <summary>
        /// Left-click branches that start a rubber-band selection or handle the palette return
        /// early, so the later branches mostly see other clicks, or clicks while panning or
        /// connecting.
        /// </summary>
        private void FlowSheet_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LogAutoCaller(null);
            // ff is the application's main window cast to MainWindow; only the single-item
            // deselection branch uses it.
            MainWindow ff = (MainWindow)Application.Current.MainWindow;
            // --- Clear group on single click ---
            // 1. If the user clicked on an empty canvas (not on an element or label)
            if (e.OriginalSource == FlowSheet && e.LeftButton == MouseButtonState.Pressed && !isPastePreviewing)
            {
                ClearGroupedLabels();
                ClearGroupedDataGrids();

                // The label's display text is restored before its selection reference is dropped.
                if (selectedLabel != null)
                {
                    RestoreLabelDisplayText(selectedLabel);
                    selectedLabel = null;
                }

                selectedDataGrid = null;
                isDraggingGroupedLabels = false;
                isDraggingGroupedDataGrids = false;
                // Start positions are cleared so a later group drag does not move items from stale
                // offsets.
                groupedLabelStartPositions.Clear();
                groupedDataGridStartPositions.Clear();
            }
            // 2. Logica per forzare il reset della selezione gruppo se l'utente clicca all'esterno del box di anteprima.
            if (!isPastePreviewing) // Evitiamo di resettare durante l'incolla
            {
                // The check counts a click as inside when the source is a grouped Grid itself or
                // any descendant of one, so clicking a shape's inner parts keeps the group.
                if (groupedGrids.Count > 0 || groupedAnnotations.Count > 0)
                {
                    bool isClickInsideGroup = false;

                    // Controlliamo se il clic è DENTRO uno dei grid nel gruppo
                    foreach (Grid grid in groupedGrids)
                    {
                        if (grid == e.OriginalSource || grid.IsAncestorOf(e.OriginalSource as DependencyObject))
                        {
                            isClickInsideGroup = true;
                            break;
                        }
                    }

                    // Annotations are held as Grids and are tested the same way as grouped shapes.
                    foreach (Grid grid in groupedAnnotations)
                    {
                        if (grid == e.OriginalSource || grid.IsAncestorOf(e.OriginalSource as DependencyObject))
                        {
                            isClickInsideGroup = true;
                            break;
                        }
                    }

          
                    // A click outside every grouped shape and annotation cancels the whole group
                    // and clears the single selection too.
                    if (!isClickInsideGroup)
                    {
                        CancelGroupSelection();
                        selectedElement = null;
                    }
                }
            }
            // During paste preview, a left click either cancels the paste when the drop is not
            // allowed, or makes the preview grids opaque and commits them. No return follows
            // FinalizePaste, so the checks below still run for the same click.
            if (isPastePreviewing && e.LeftButton == MouseButtonState.Pressed)
            {
                if (!isDropAllowed)
                {
                    CancelGroupSelection();
                    return;
                }
                foreach (var grid in previewPasteGrids)
                {
                    grid.Opacity = 1.0;
                }

                FinalizePaste();
            }
            // In label, annotation or table select mode, a left click on bare canvas starts a
            // rubber-band box. The box is zero-sized at the click point and grows as the mouse
            // moves.
            if (isLabelSelectMode || isAnnotationSelectMode || isTableSelectMode)
            {
                
                if (e.LeftButton == MouseButtonState.Pressed
                    && e.OriginalSource == FlowSheet
                    && !isPanning
                    && !isConnecting
                    && !isPastePreviewing)
                {
                    ClearAllDragSelections();
                    groupStartPoint = e.GetPosition(FlowSheet);
                    // Capturing the mouse keeps move and up events coming to FlowSheet even when
                    // the pointer leaves it during the drag.
                    Mouse.Capture(FlowSheet);

                    Canvas.SetLeft(PreviewBox, groupStartPoint.Value.X);
                    Canvas.SetTop(PreviewBox, groupStartPoint.Value.Y);
                    PreviewBox.Width = 0;
                    PreviewBox.Height = 0;
                    PreviewBox.Visibility = Visibility.Visible;
                    return;
                }
            }

            // Default-mode rubber band: it drops the current element, connector and table
            // selection and ends annotation mode before starting the box.
            if (e.LeftButton == MouseButtonState.Pressed
                && !isLabelSelectMode
                && !isAnnotationSelectMode
                && !isTableSelectMode
                && !isPaletteClickMode
                && e.OriginalSource == FlowSheet
                && !isPanning
                && !isConnecting
                && !isPastePreviewing)
            {
                selectedElement = null;
                selectedConnector = null;
                selectedDataGrid = null;
                EndAnnotationMode();

                groupStartPoint = e.GetPosition(FlowSheet); // Start dragging
                Mouse.Capture(FlowSheet); // Capture mouse for drag

                Canvas.SetLeft(PreviewBox, groupStartPoint.Value.X);
                Canvas.SetTop(PreviewBox, groupStartPoint.Value.Y);
                PreviewBox.Width = 0;
                PreviewBox.Height = 0;
                PreviewBox.Visibility = Visibility.Visible;

                // Clear grouped elements only when starting a new drag
                groupedGrids.Clear();
                groupedConnectors.Clear();
                groupedAnnotations.Clear(); // Clear grouped annotations when starting a new drag
                return;
            }
            #region "Single Item Selection"
            // Grid, Path, Viewbox and Label all derive from FrameworkElement, so the second half
            // holds only for sources that are not FrameworkElements. Any other click on FlowSheet
            // itself also lands here, such as a right click on bare canvas.
            if (e.OriginalSource == FlowSheet || (!(e.OriginalSource is Grid) && !(e.OriginalSource is Path) && !(e.OriginalSource is Viewbox) && !(e.OriginalSource is FrameworkElement) && !(e.OriginalSource is System.Windows.Controls.Label)))
            {
                // UpdatePreviewBox(null) only resets highlights and hides the box.
                UpdatePreviewBox(null);
                ClearGroupedLabels();
                ClearGroupedDataGrids();
                ff.selectedElement = null;
                ff.selectedConnector = null;
                ff.selectedDataGrid = null;
                EndAnnotationMode();
                if (ff.selectedLabel != null)
                {
                    ff.RestoreLabelDisplayText(ff.selectedLabel);
                    ff.selectedLabel = null;
                }
                ff.selectedLabel = null;
            }

            #endregion
            #region "Palette Click Mode"
            // Palette placement resolves the shape definition, then asks GeneratePreviewInfo for a
            // grid-snapped point and an overlap flag. The shape is created only when the
            // definition exists and nothing overlaps.
            if (isPaletteClickMode && clickedShapeType != null && e.LeftButton == MouseButtonState.Pressed)
            {
                Point mousePos = e.GetPosition(FlowSheet);
                if (!TryResolveShapeDefinition(clickedShapeType, clickedUserShapeId, out ShapeDefinition def, out _))
                {
                    MessageBox.Show("The selected shape definition could not be found.",
                                    "Shape Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    var (snappedPt, bounds, overlaps) = GeneratePreviewInfo(clickedShapeType, mousePos, userShapeId: clickedUserShapeId);
                    if (overlaps)
                    {
                        MessageBox.Show("It overlaps with another block.", "Overlaps",
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        CreatePaletteShapeCore(clickedShapeType, clickedUserShapeId, def, snappedPt);
                    }
                }

                // Reset palette mode
                isPaletteClickMode = false;
                // The mode is reset whatever the outcome, so one click places at most one shape
                // and a failed placement needs a new palette pick.
                clickedShapeType = null;
                clickedUserShapeId = null;
                Mouse.OverrideCursor = null;
                PreviewImage.Visibility = Visibility.Hidden;
                // Canvas TextBoxes are re-enabled as part of leaving palette mode.
                foreach (var label in FlowSheet.Children.OfType<TextBox>())
                    label.IsEnabled = true;
                // Marking the event handled keeps parent elements from processing this click.
                e.Handled = true;
                return;
            }
            #endregion
            #region "Connection Drawing Mode"
            // The pan start is recorded in scroll-viewer coordinates. There is no return here, so
            // a pan click can also reach the connector branch.
            if (isPanning && e.LeftButton == MouseButtonState.Pressed)
            {
                scrollViewer = MainScrollViewer;
                if (scrollViewer == null) return;
                panStart = e.GetPosition(scrollViewer);
                FlowSheet.CaptureMouse();
            }
            // While a connector has its first endpoint and not its second, each left click adds a
            // bend point snapped to a 20-unit grid.
            if (selectedConnectorPoint1 != null && selectedConnectorPoint2 == null
               && e.LeftButton == MouseButtonState.Pressed)
            {
                Point rawPt = e.GetPosition(FlowSheet);
                // Math.Round uses banker's rounding: raw (47, 113) becomes (40, 120), while X = 10
                // gives 0.5 and rounds to 0, and X = 30 gives 1.5 and rounds to 40.
                double snappedX = Math.Round(rawPt.X / 20) * 20;
                double snappedY = Math.Round(rawPt.Y / 20) * 20;
                Point snappedPt = new Point(snappedX, snappedY);

                // Prevent duplicate points
                if (selectedConnectorPoints.Any(p =>
                        Math.Abs(p.X - snappedPt.X) < 1 &&
                        Math.Abs(p.Y - snappedPt.Y) < 1))
                {
                    // Same position — ignore this click entirely.
                    return;
                }

                // Duplicates are tested with a 1-unit tolerance; since points are already snapped,
                // this means the same grid point.
                selectedConnectorPoints.Add(snappedPt);

                // Preview fixed-point dot
                Ellipse fixedPt = new Ellipse()
                {
                    Width = 10,
                    Height = 10,
                    Fill = Brushes.Red,
                    Stroke = Brushes.Black,
                    StrokeThickness = 0,
                    Opacity = 0.7,
                    IsHitTestVisible = false
                };
                // The 10x10 dot is offset by half its size so it is centred on the point. ZIndex
                // 9000 draws it above other canvas items.
                Canvas.SetLeft(fixedPt, snappedPt.X - 5);
                Canvas.SetTop(fixedPt, snappedPt.Y - 5);
                Panel.SetZIndex(fixedPt, 9000);
                FlowSheet.Children.Add(fixedPt);
                // The dot is not hit-testable, so later clicks reach the canvas. It is also kept
                // in previewFixedConnectors, apart from the other canvas children.
                previewFixedConnectors.Add(fixedPt);

                e.Handled = true;
            }
            #endregion
        }
        #endregion
    }
}
