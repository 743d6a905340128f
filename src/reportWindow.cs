/*
 * Renders 3D report images off screen and rebuilds the report preview. Both image exports build
 * the same hidden setup. An HwndSource is placed off screen and hosts a Grid that stacks a
 * Viewport3DX under a transparent label Canvas. The setup is laid out at the requested pixel size,
 * filled through Shape3DRenderer and Connector3DRenderer, given a camera fit, and handed to
 * CaptureWhenReadyAsync for the bitmap. Their finally blocks take that setup apart in the same
 * order whether capture succeeds, throws or is cancelled. The preview rebuild releases the
 * previous XPS preview and its package, cancels any earlier rebuild, and builds a new preview from
 * a merged paginator scope.
 */
namespace OBLELIX
{
    using System;
    using System.Collections.Generic;
    using System.IO.Packaging;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using HelixToolkit.Wpf.SharpDX;
    using OBLELIX.Helpers;
    using OBLELIX.Models;

    public partial class reportWindow : Window, IComponentConnector
    {
        /// <summary>
        /// Builds the whole drawing as one scene and captures it at pixelW by pixelH. The order is
        /// paved ground for all items, every item IsReport3DShapeItem accepts, every connector,
        /// then materials. The token is checked before the window exists, after layout, and before
        /// each shape and connector. A cancel therefore stops the build between items, and the
        /// finally block still releases whatever was created.
        /// </summary>
        private async Task<BitmapSource> ExportOverallRenderedImage3DCore(
                    reportsetWindow.Overall3DReportOptions options,
                    int pixelW,
                    int pixelH,
                    bool includeLabels,
                    CancellationToken token = default)
        {
            // Declared outside the try so the finally block can release them; each stays null
            // until its constructor succeeds, which is why the teardown tests for null.
            HwndSource hwndSource = null;
            Viewport3DX offscreenViewport = null;
            Grid graphic3DHost = null;

            try
            {
                token.ThrowIfCancellationRequested();

                // The native window is clamped to at least 10 pixels per side, while the Grid and
                // viewport below take pixelW and pixelH unchanged. A 4 by 4 request therefore
                // gives a 10 by 10 window holding a 4 by 4 scene. The position of -10000, -10000
                // puts the window far outside the usual screen area.
                var parameters = new HwndSourceParameters("OffscreenOverall3D")
                {
                    Width = Math.Max(10, pixelW),
                    Height = Math.Max(10, pixelH),
                    PositionX = -10000,
                    PositionY = -10000,
                    WindowStyle = unchecked((int)0x80000000)
                };

                hwndSource = new HwndSource(parameters);

                graphic3DHost = new Grid
                {
                    Width = pixelW,
                    Height = pixelH,
                    Background = Brushes.Transparent
                };

                // The starting camera sits at z = 10 looking down -Z with Y up, before a saved
                // view or ZoomFitOverall3D is applied below.
                offscreenViewport = new Viewport3DX
                {
                    Width = pixelW,
                    Height = pixelH,
                    EffectsManager = this.ReportEffectsManager,
                    Camera = new PerspectiveCamera
                    {
                        FieldOfView = 20,
                        Position = new System.Windows.Media.Media3D.Point3D(0, 0, 10),
                        LookDirection = new System.Windows.Media.Media3D.Vector3D(0, 0, -10),
                        UpDirection = new System.Windows.Media.Media3D.Vector3D(0, 1, 0)
                    },
                    BackgroundColor = Colors.SkyBlue,
                    ShowViewCube = false,
                    ShowCoordinateSystem = false,
                    FXAALevel = FXAALevel.High,
                    MSAA = MSAALevel.Maximum
                };

                // One white ambient light and one white directional light along (-1, -1, -1) light
                // the scene; the single-shape export uses the same pair, so both kinds of image
                // are lit alike.
                offscreenViewport.Items.Add(new AmbientLight3D
                {
                    Color = Colors.White
                });

                offscreenViewport.Items.Add(new DirectionalLight3D
                {
                    Color = Colors.White,
                    Direction = new System.Windows.Media.Media3D.Vector3D(-1, -1, -1)
                });

                // The shape renderers draw into this canvas; it is not hit-testable, and its Z
                // index of 10 keeps it drawn over the viewport inside the Grid.
                var SourceShapeCanvas3D = new Canvas
                {
                    Width = pixelW,
                    Height = pixelH,
                    IsHitTestVisible = false,
                    Background = Brushes.Transparent
                };

                Canvas.SetZIndex(SourceShapeCanvas3D, 10);

                graphic3DHost.Children.Add(offscreenViewport);
                graphic3DHost.Children.Add(SourceShapeCanvas3D);

                // Attaching the Grid as root and then running Measure, Arrange and UpdateLayout
                // gives the viewport and canvas their pixel size before any geometry, label or
                // camera fit is applied.
                hwndSource.RootVisual = graphic3DHost;

                graphic3DHost.Measure(
                    new System.Windows.Size(pixelW, pixelH));

                graphic3DHost.Arrange(
                    new Rect(0, 0, pixelW, pixelH));

                graphic3DHost.UpdateLayout();

                token.ThrowIfCancellationRequested();

                // Ground is paved with the full item list here, whereas the single-shape export
                // passes null.
                Shape3DRenderer.AddGroundPaved(
                    offscreenViewport,
                    this.AllItems,
                    true);

                List<DrawingItem> shape3DItems =
                    AllItems
                        .Where(IsReport3DShapeItem)
                        .ToList();

                foreach (DrawingItem item in shape3DItems)
                {
                    token.ThrowIfCancellationRequested();

                    Shape3DRenderer.RenderShapeGeometryAndObstacle(
                        offscreenViewport,
                        SourceShapeCanvas3D,
                        item,
                        this.AllItems,
                        true,
                        false);
                }

                // Connectors are rendered widest first by GetReport3DPipeDiameter. Ties are
                // ordered by the third Data entry, or by an empty string when Data has two or
                // fewer entries. For diameters 200, 100 and 100 whose third entries are "B" and
                // "A", the order is 200, then 100 "A", then 100 "B".
                List<DrawingItem> connector3DItems =
                    AllItems
                        .Where(IsReport3DConnectorItem)
                        .OrderByDescending(GetReport3DPipeDiameter)
                        .ThenBy(x => x.Data.Count > 2 ? x.Data[2] : "")
                        .ToList();

                foreach (DrawingItem item in connector3DItems)
                {
                    token.ThrowIfCancellationRequested();

                    // A pipe is first drawn from its saved path alone; only when that returns
                    // false is it drawn again through RenderPipe.
                    if (!Connector3DRenderer.RenderPipeFromSavedPathOnly(
                            offscreenViewport,
                            this.AllItems,
                            item,
                            true,
                            false))
                    {
                        Connector3DRenderer.RenderPipe(
                            offscreenViewport,
                            this.AllItems,
                            item,
                            true);
                    }
                }

                // Runs once, after every shape and pipe above has been added to the viewport.
                this.ApplyOverall3DMaterials(offscreenViewport);

                // The shape renderers were given the canvas regardless of includeLabels. Clearing
                // it here drops whatever they put there while leaving the viewport's models in
                // place.
                if (includeLabels == false)
                {
                    SourceShapeCanvas3D.Children.Clear();
                }

                // A non-blank SavedViewName is tried first. When it is blank, or
                // TryApplySavedOverall3DCamera returns false, the camera is fitted to options.View
                // with a factor of 1.15.
                bool restoredSavedCamera = false;

                if (!string.IsNullOrWhiteSpace(options.SavedViewName))
                {
                    restoredSavedCamera = TryApplySavedOverall3DCamera(
                        offscreenViewport,
                        options.SavedViewName);
                }

                if (!restoredSavedCamera)
                {
                    ZoomFitOverall3D(
                        offscreenViewport,
                        options.View.ToString(),
                        1.15);
                }

                // Capture takes both the viewport and the label canvas and honours the same token;
                // the two numeric arguments are larger here than the 4000 and 240 used for a
                // single shape.
                BitmapSource img = await this.CaptureWhenReadyAsync(
                    offscreenViewport,
                    SourceShapeCanvas3D,
                    pixelW,
                    pixelH,
                    12000,
                    600,
                    token);

                return img;
            }
            finally
            {
                // Teardown runs in a fixed order: detach the root visual, empty the Grid, release
                // the viewport, then dispose the window. Every step except the viewport release
                // sits in its own try, so a failure in one of them does not skip the next.
                try
                {
                    if (hwndSource != null)
                    {
                        hwndSource.RootVisual = null;
                    }
                }
                catch
                {
                }

                try
                {
                    graphic3DHost?.Children.Clear();
                }
                catch
                {
                }

                DisposeOffscreenViewport(offscreenViewport);

                try
                {
                    hwndSource?.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Renders one DrawingItem alone, using the same hidden window, lighting and teardown as
        /// the overall export. It differs in four ways: there is no cancellation token, ground is
        /// paved without the item list, flange stream labels are always added, and the named view
        /// is fitted with a tighter factor of 1.3.
        /// </summary>
        private async Task<BitmapSource> ExportShapeRenderedImage3DCore(
                    DrawingItem item,
                    string viewName,
                    int pixelW,
                    int pixelH)
        {
            HwndSource hwndSource = null;
            Viewport3DX offscreenViewport = null;
            Grid graphic3DHost = null;

            // These parameters are built before the try; the same 10 pixel minimum applies to the
            // window but not to the Grid or viewport.
            var parameters = new HwndSourceParameters("Offscreen3D")
            {
                Width = Math.Max(10, pixelW),
                Height = Math.Max(10, pixelH),
                PositionX = -10000,
                PositionY = -10000,
                WindowStyle = unchecked((int)0x80000000)
            };

            try
            {
                hwndSource = new HwndSource(parameters);

                graphic3DHost = new Grid
                {
                    Width = pixelW,
                    Height = pixelH,
                    Background = Brushes.Transparent
                };

                offscreenViewport = new Viewport3DX
                {
                    Width = pixelW,
                    Height = pixelH,
                    EffectsManager = this.ReportEffectsManager,
                    Camera = new PerspectiveCamera
                    {
                        FieldOfView = 20,
                        Position = new System.Windows.Media.Media3D.Point3D(0, 0, 10),
                        LookDirection = new System.Windows.Media.Media3D.Vector3D(0, 0, -10),
                        UpDirection = new System.Windows.Media.Media3D.Vector3D(0, 1, 0)
                    },
                    BackgroundColor = Colors.SkyBlue,
                    ShowViewCube = false,
                    ShowCoordinateSystem = false,
                    FXAALevel = FXAALevel.High,
                    MSAA = MSAALevel.Maximum
                };

                offscreenViewport.Items.Add(new AmbientLight3D
                {
                    Color = Colors.White
                });

                offscreenViewport.Items.Add(new DirectionalLight3D
                {
                    Color = Colors.White,
                    Direction = new System.Windows.Media.Media3D.Vector3D(-1, -1, -1)
                });

                var SourceShapeCanvas3D = new Canvas
                {
                    Width = pixelW,
                    Height = pixelH,
                    IsHitTestVisible = false,
                    Background = Brushes.Transparent
                };

                Canvas.SetZIndex(SourceShapeCanvas3D, 10);

                graphic3DHost.Children.Add(offscreenViewport);
                graphic3DHost.Children.Add(SourceShapeCanvas3D);

                hwndSource.RootVisual = graphic3DHost;

                graphic3DHost.Measure(
                    new System.Windows.Size(pixelW, pixelH));

                graphic3DHost.Arrange(
                    new Rect(0, 0, pixelW, pixelH));

                graphic3DHost.UpdateLayout();

                Shape3DRenderer.AddGroundPaved(
                    offscreenViewport,
                    null,
                    true);

                // The shape kind is read from Data[1]; a null item, null Data, fewer than two
                // entries or a null entry all give an empty string.
                string shapeType =
                    item?.Data == null || item.Data.Count <= 1
                        ? ""
                        : item.Data[1] ?? "";

                // Matching is by case-insensitive prefix, so "Pump-01" goes to RenderPump, while
                // an empty or unmatched type such as "xyz" falls through to RenderVdru.
                if (shapeType.StartsWith("vdru", StringComparison.OrdinalIgnoreCase))
                {
                    Shape3DRenderer.RenderVdru(offscreenViewport, SourceShapeCanvas3D, item, AllItems, true);
                }
                else if (shapeType.StartsWith("hdru", StringComparison.OrdinalIgnoreCase))
                {
                    Shape3DRenderer.RenderHdru(offscreenViewport, SourceShapeCanvas3D, item, AllItems, true);
                }
                else if (shapeType.StartsWith("colu", StringComparison.OrdinalIgnoreCase))
                {
                    Shape3DRenderer.RenderColu(offscreenViewport, SourceShapeCanvas3D, item, AllItems, true);
                }
                else if (shapeType.StartsWith("tank", StringComparison.OrdinalIgnoreCase))
                {
                    Shape3DRenderer.RenderTank(offscreenViewport, SourceShapeCanvas3D, item, AllItems, true);
                }
                else if (shapeType.StartsWith("pump", StringComparison.OrdinalIgnoreCase))
                {
                    Shape3DRenderer.RenderPump(offscreenViewport, SourceShapeCanvas3D, item, AllItems, true);
                }
                else
                {
                    Shape3DRenderer.RenderVdru(offscreenViewport, SourceShapeCanvas3D, item, AllItems, true);
                }

                // Labels are added after the shape is built and before the zoom fit, with no
                // option to leave them out.
                Shape3DRenderer.AddFlangeStreamLabels(offscreenViewport, SourceShapeCanvas3D, item);

                Shape3DZoomHelper.ZoomFitSingleShape3D(offscreenViewport, item, viewName, 1.3, true);

                // Passing default as the token means nothing outside this method can cancel the
                // capture.
                BitmapSource img = await this.CaptureWhenReadyAsync(
                    offscreenViewport,
                    SourceShapeCanvas3D,
                    pixelW,
                    pixelH,
                    4000,
                    240,
                    default);

                return img;
            }
            finally
            {
                // Same teardown as the overall export; if the HwndSource constructor throws, the
                // window and Grid references are still null and their steps are skipped by the
                // null checks.
                try
                {
                    if (hwndSource != null)
                    {
                        hwndSource.RootVisual = null;
                    }
                }
                catch
                {
                }

                try
                {
                    graphic3DHost?.Children.Clear();
                }
                catch
                {
                }

                DisposeOffscreenViewport(offscreenViewport);

                try
                {
                    hwndSource?.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Replaces the current preview. The old XPS document and its package are closed, and the
        /// package is unregistered from PackageStore. A new preview is then built from a freshly
        /// merged paginator. Starting a rebuild cancels the one before it through _previewCts.
        /// </summary>
        private async Task RebuildPreviewFromMergedPaginatorAsync(CancellationToken token)
        {
            // Everything the previous preview holds is released first, in this order: document,
            // store registration, package, then the earlier rebuild's cancellation source.
            _previewXps?.Close();

            if (_previewPackUri != null)
            {
                PackageStore.RemovePackage(_previewPackUri);
            }

            _previewPackage?.Close();
            _previewCts?.Cancel();
            // The linked source is cancelled when the caller's token is; the previous source is
            // cancelled here and disposed by the rebuild that created it.
            CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            _previewCts = cts;

            ReportBuildScope scope = this.BuildMergedPaginatorScope();
            // The scope is set as the active preview scope before the build, and the finally block
            // disposes it even if the build throws or is cancelled, unless a newer rebuild took over.
            this.SetActivePreviewScope(scope);

            try
            {
                await this.BuildPreviewXpsFromPaginatorAsync(scope.Paginator, cts.Token);
            }
            finally
            {
                // _previewCts changes only when another rebuild starts. A match therefore means no
                // newer rebuild replaced this one during the await, and this call still owns the
                // active scope.
                bool isCurrent = ReferenceEquals(_previewCts, cts);
                if (isCurrent)
                {
                    this.DisposeActivePreviewScope();
                }

                try
                {
                    // The source is disposed whether or not this rebuild is still current;
                    // isCurrent only decides whether the scope is disposed and the field cleared.
                    cts.Dispose();
                }
                catch
                {
                }

                // The field is cleared so the next rebuild does not cancel this source after it
                // is disposed.
                if (isCurrent)
                {
                    _previewCts = null;
                }
            }
        }
    }
}
