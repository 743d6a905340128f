/*
 * Nested helpers for the report window's paged output. The DocumentPaginator subclasses each
 * produce pages in different ways: from one visual, from one bitmap, by chaining several
 * paginators into one page sequence, or by wrapping another paginator to add per-page header and
 * footer visuals. ReportGridRow draws one table row as a fixed drawing that scales down to fit.
 * FlowPageBuildScope, ReportBuildScope and VisualDetachToken hold a paginator together with the
 * state needed to undo visual moves and transform changes; disposing them restores the live tree.
 * Report3DBounds and NozzleConditionRow are small value holders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OBLELIX
{
    public partial class reportWindow : Window
    {
        private void eko()
        {
            // Close is requested only once the window has been loaded; otherwise the call does
            // nothing.
            if (base.IsLoaded)
            {
                Close();
            }
        }

        /// <summary>
        /// Produces a one-page document from a visual supplied by the caller, using the page size
        /// and content box fixed at construction.
        /// </summary>
        private sealed class SingleVisualPaginator : System.Windows.Documents.DocumentPaginator
        {
            private readonly Visual _visual;
            private readonly Size _pageSize;
            private readonly Rect _contentBox;

            public SingleVisualPaginator(Visual visual, Size pageSize, Rect contentBox)
            {
                _visual = visual;
                _pageSize = pageSize;
                _contentBox = contentBox;
            }

            public override System.Windows.Documents.DocumentPage GetPage(int pageNumber)
            {
                // Only page 0 exists; any other index, including negatives, yields the Missing
                // sentinel.
                if (pageNumber != 0) return System.Windows.Documents.DocumentPage.Missing;

                // A new ContainerVisual is created on every call and the same _visual is added as
                // its child.
                var host = new ContainerVisual();
                host.Children.Add(_visual);
                // The same rectangle is passed as both bleed box and content box, so nothing is
                // reported as outside the content area.
                return new System.Windows.Documents.DocumentPage(host, _pageSize, _contentBox, _contentBox);
            }

            public override bool IsPageCountValid => true;
            public override int PageCount => 1;
            /// <summary>
            /// The setter discards its value, so the page size never changes after construction.
            /// </summary>
            public override Size PageSize { get => _pageSize; set { } }
            public override System.Windows.Documents.IDocumentPaginatorSource Source => null;
        }

        /// <summary>
        /// Renders a single page with a bitmap scaled to fit a margin box on a white sheet, or
        /// centered gray fallback text when no bitmap is supplied.
        /// </summary>
        private sealed class BitmapPagePaginator : System.Windows.Documents.DocumentPaginator
        {
            private readonly System.Windows.Media.Imaging.BitmapSource _bitmap;
            private readonly Size _pageSize;
            private readonly string _fallbackText;

            public BitmapPagePaginator(System.Windows.Media.Imaging.BitmapSource bitmap, Size pageSize, string fallbackText)
            {
                _bitmap = bitmap;
                _pageSize = pageSize;
                _fallbackText = fallbackText;
            }

            public override System.Windows.Documents.DocumentPage GetPage(int pageNumber)
            {
                if (pageNumber != 0) return System.Windows.Documents.DocumentPage.Missing;

                var dv = new DrawingVisual();

                using (var dc = dv.RenderOpen())
                {
                    // The white fill covers the whole page so the image sits on an opaque
                    // background.
                    dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, _pageSize.Width, _pageSize.Height));

                    // Each of these distances is passed through MmToDip. Toolbar and surface
                    // heights are subtracted from the usable height below, so that strip stays
                    // empty.
                    double margin = MmToDip(5);
                    double toolbarH = MmToDip(18);
                    double surfaceWF = MmToDip(10);

                    double x0 = margin;
                    double y0 = margin;

                    // The Max(1, …) floors keep both content dimensions positive, so the scale
                    // divisions below stay finite even for tiny pages.
                    double contentW = Math.Max(1, _pageSize.Width - margin * 2.0);
                    double contentH = Math.Max(1, _pageSize.Height - toolbarH - surfaceWF - margin * 2.0);

                    if (_bitmap != null)
                    {
                        // Uniform fit that keeps the aspect ratio and is based on pixel counts.
                        // Example: content 700×900 and bitmap 1400×1000 give scale = min(0.5, 0.9)
                        // = 0.5, so the drawn size is 700×500.
                        double scale = Math.Min(contentW / _bitmap.PixelWidth, contentH / _bitmap.PixelHeight);
                        double w = _bitmap.PixelWidth * scale;
                        double h = _bitmap.PixelHeight * scale;

                        // The leftover space is split evenly on both sides to center the image.
                        // Continuing the example, ix = margin + 0 and iy = margin + (900 − 500) /
                        // 2 = margin + 200.
                        double ix = x0 + (contentW - w) / 2.0;
                        double iy = y0 + (contentH - h) / 2.0;

                        dc.DrawImage(_bitmap, new Rect(ix, iy, w, h));
                    }
                    else
                    {
                        var ft = new FormattedText(
                            _fallbackText,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Windows.FlowDirection.LeftToRight,
                            new Typeface("Arial"),
                            12,
                            Brushes.Gray,
                            1.0);

                        // The text is centered horizontally across the full page width and
                        // vertically within contentH.
                        double x = (_pageSize.Width - ft.Width) / 2.0;
                        double y = (contentH - ft.Height) / 2.0;
                        dc.DrawText(ft, new Point(x, y));
                    }
                }

                // The bleed box and content box both cover the whole page.
                var box = new Rect(0, 0, _pageSize.Width, _pageSize.Height);
                return new System.Windows.Documents.DocumentPage(dv, _pageSize, box, box);
            }

            public override bool IsPageCountValid => true;
            public override int PageCount => 1;
            public override Size PageSize { get => _pageSize; set { } }
            public override System.Windows.Documents.IDocumentPaginatorSource Source => null;
        }

        /// <summary>
        /// Non-interactive element that draws one table row: a background fill, wrapped cell text,
        /// column dividers and a border. Everything is built into a frozen drawing in the
        /// constructor, and layout only scales that drawing down.
        /// </summary>
        private sealed class ReportGridRow : FrameworkElement
        {
            private static readonly Typeface BodyTypeface = new Typeface(
                new FontFamily("Arial"),
                FontStyles.Normal,
                FontWeights.Normal,
                FontStretches.Normal);
            private static readonly Typeface HeaderTypeface = new Typeface(
                new FontFamily("Arial"),
                FontStyles.Normal,
                FontWeights.Bold,
                FontStretches.Normal);
            /// <summary>
            /// The initializer can read GridLineThickness because it is a const.
            /// </summary>
            private static readonly Pen GridLinePen = CreateGridLinePen();
            private const double GridLineThickness = 0.5;
            private const double ReportFontSize = 10.0;
            private readonly DrawingGroup _drawing;
            private readonly double _width;
            private readonly double _height;

            public ReportGridRow(double[] widths, string[] cells, bool isHeader = false, double? verticalPadding = null)
            {
                // Rejects an empty row, a cell count that differs from the width count, and any
                // width that is NaN, infinite, zero or negative.
                if (widths.Length == 0 || widths.Length != cells.Length || widths.Any(w => !double.IsFinite(w) || w <= 0))
                    throw new ArgumentException("Report column widths and cells must match and have positive widths.");

                // Focus and hit testing are turned off, so the row never takes input.
                Focusable = false;
                IsHitTestVisible = false;
                HorizontalAlignment = HorizontalAlignment.Left;
                VerticalAlignment = VerticalAlignment.Top;
                // The row's natural width is the sum of the column widths; measure and render
                // scale against it.
                _width = widths.Sum();

                // Header rows get 4 units of padding and body rows get 2. An explicit
                // verticalPadding overrides only the vertical amount.
                double horizontalPadding = isHeader ? 4.0 : 2.0;
                double resolvedVerticalPadding = verticalPadding ?? (isHeader ? 4.0 : 2.0);
                var textCells = new FormattedText[cells.Length];
                double maxTextHeight = 0.0;

                for (int i = 0; i < cells.Length; i++)
                {
                    // Null or empty cells are drawn as a single space, so a blank cell still has
                    // one line of text height.
                    var text = new FormattedText(
                        string.IsNullOrEmpty(cells[i]) ? " " : cells[i],
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        isHeader ? HeaderTypeface : BodyTypeface,
                        ReportFontSize,
                        System.Windows.Media.Brushes.Black,
                        1.0)
                    {
                        MaxTextWidth = Math.Max(1.0, widths[i] - horizontalPadding * 2.0 - GridLineThickness),
                        TextAlignment = TextAlignment.Left,
                        Trimming = TextTrimming.None
                    };
                    textCells[i] = text;
                    // The tallest wrapped cell sets the height for the whole row.
                    maxTextHeight = Math.Max(maxTextHeight, text.Height);
                }

                // Example: the tallest text is 11.5 high with body padding 2, so the height is
                // 11.5 + 4 + 0.5 = 16.
                _height = maxTextHeight + resolvedVerticalPadding * 2.0 + GridLineThickness;
                _drawing = new DrawingGroup();

                using (var dc = _drawing.Open())
                {
                    dc.DrawRectangle(
                        isHeader ? System.Windows.Media.Brushes.LightGray : System.Windows.Media.Brushes.White,
                        null,
                        new Rect(0, 0, _width, _height));

                    double x = 0.0;
                    // x advances by each column width. A divider is drawn after every column
                    // except the last, because the outer border covers the right edge.
                    for (int i = 0; i < cells.Length; i++)
                    {
                        // Text is offset by the padding plus half the line thickness, so it clears
                        // the stroke.
                        dc.DrawText(textCells[i], new Point(x + horizontalPadding + GridLineThickness / 2.0, resolvedVerticalPadding + GridLineThickness / 2.0));
                        x += widths[i];
                        if (i < cells.Length - 1)
                        {
                            dc.DrawLine(GridLinePen, new Point(x, 0), new Point(x, _height));
                        }
                    }

                    double inset = GridLineThickness / 2.0;
                    // The border is inset by half a line width so the whole stroke stays inside
                    // the row's bounds.
                    dc.DrawRectangle(null, GridLinePen, new Rect(inset, inset, _width - GridLineThickness, _height - GridLineThickness));
                }

                // Freezing is skipped if the drawing cannot be frozen. The drawing is never
                // changed after this point.
                if (_drawing.CanFreeze)
                    _drawing.Freeze();
            }

            private static Pen CreateGridLinePen()
            {
                var pen = new Pen(System.Windows.Media.Brushes.Gray, GridLineThickness);
                // The pen is frozen so the single static instance can be shared by every row.
                pen.Freeze();
                return pen;
            }

            protected override Size MeasureOverride(Size availableSize)
            {
                // Unbounded width gives the natural width. Otherwise the width is clamped to [0,
                // _width], so the row can shrink but never grow.
                double width = double.IsInfinity(availableSize.Width)
                    ? _width
                    : Math.Min(_width, Math.Max(0.0, availableSize.Width));
                // Height scales in proportion to keep the drawing's aspect ratio. Example: _width
                // 400, available 300 gives 300 × 16 × 300 / 400 = 300 × 12.
                return new Size(width, _height * width / _width);
            }

            protected override void OnRender(DrawingContext dc)
            {
                base.OnRender(dc);
                // The scale is capped at 1, so a wider render slot leaves the drawing at natural
                // size. A zero width gives scale 0, and nothing is drawn.
                double renderScale = Math.Min(1.0, RenderSize.Width / _width);
                if (renderScale <= 0)
                {
                    return;
                }

                dc.PushTransform(new ScaleTransform(renderScale, renderScale));
                dc.DrawDrawing(_drawing);
                dc.Pop();
            }
        }

        /// <summary>
        /// Holds a page paginator together with the overlay host's original transforms and the
        /// detach tokens for visuals moved for that page. Dispose puts them back.
        /// </summary>
        private sealed class FlowPageBuildScope : IDisposable
        {
            private readonly Grid _overlayHost;
            private readonly VisualDetachToken _detachFlow;
            private readonly VisualDetachToken _detachAnno;
            private readonly Transform _oldLayout;
            private readonly Transform _oldRender;
            private readonly Point _oldOrigin;
            public System.Windows.Documents.DocumentPaginator Paginator { get; }
            public FlowPageBuildScope(
                System.Windows.Documents.DocumentPaginator paginator,
                Grid overlayHost,
                VisualDetachToken detachFlow,
                VisualDetachToken detachAnno,
                Transform oldLayout,
                Transform oldRender,
                Point oldOrigin)
            {
                Paginator = paginator;
                _overlayHost = overlayHost;
                _detachFlow = detachFlow;
                _detachAnno = detachAnno;
                _oldLayout = oldLayout;
                _oldRender = oldRender;
                _oldOrigin = oldOrigin;
            }

            public void Dispose()
            {
                // Transform restore is inside try so the finally block still clears the overlay
                // and runs both tokens if restoring fails.
                try
                {
                    _overlayHost.LayoutTransform = _oldLayout;
                    _overlayHost.RenderTransform = _oldRender;
                    _overlayHost.RenderTransformOrigin = _oldOrigin;
                    _overlayHost.UpdateLayout();
                }
                finally
                {
                    // The overlay children are removed before the tokens run. _detachAnno may be
                    // null, while _detachFlow is disposed without a null check.
                    _overlayHost.Children.Clear();
                    _detachAnno?.Dispose();
                    _detachFlow.Dispose();
                }
            }
        }

        /// <summary>
        /// Owns a list of page scopes for a built report and undoes them all on dispose.
        /// </summary>
        private sealed class ReportBuildScope : IDisposable
        {
            private readonly List<FlowPageBuildScope> _flowPages;
            public System.Windows.Documents.DocumentPaginator Paginator { get; }
            public ReportBuildScope(System.Windows.Documents.DocumentPaginator paginator, List<FlowPageBuildScope> flowPages)
            {
                Paginator = paginator;
                _flowPages = flowPages;
            }

            public void Dispose()
            {
                // Pages are disposed last-first. Each failure is swallowed so the remaining pages
                // are still restored.
                for (int i = _flowPages.Count - 1; i >= 0; i--)
                {
                    try { _flowPages[i].Dispose(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Records where a FrameworkElement sat (parent, index, Canvas position, z-index) so
        /// Dispose can take it out of its current host and put it back there.
        /// </summary>
        private sealed class VisualDetachToken : IDisposable
        {
            private readonly FrameworkElement _child;
            private readonly DependencyObject _parent;
            private readonly int _index;
            private readonly object _contentBackup;
            private readonly double _canvasLeft;
            private readonly double _canvasTop;
            private readonly int _z;

            public bool IsDetached { get; }
            public VisualDetachToken(FrameworkElement child, DependencyObject parent, int index, object contentBackup, double canvasLeft, double canvasTop, int z, bool isDetached)
            {
                _child = child; _parent = parent; _index = index; _contentBackup = contentBackup; _canvasLeft = canvasLeft; _canvasTop = canvasTop; _z = z; IsDetached = isDetached;
            }

            public void Dispose()
            {
                // A token created for an element that was not detached, or with no element, does
                // nothing.
                if (!IsDetached) return;
                if (_child == null) return;

                // Step one removes the child from whatever currently hosts it. Each host type has
                // its own removal API, and Decorator and content hosts are cleared only if they
                // still hold this exact child.
                var currentParent = VisualTreeHelper.GetParent(_child);

                if (currentParent is System.Windows.Media.ContainerVisual cv)
                {
                    cv.Children.Remove(_child);
                }
                else if (currentParent is Panel panel)
                {
                    panel.Children.Remove(_child);
                    panel.UpdateLayout();
                }
                else if (currentParent is Decorator dec)
                {
                    if (ReferenceEquals(dec.Child, _child))
                    {
                        dec.Child = null;
                        dec.UpdateLayout();
                    }
                }
                else if (currentParent is ContentPresenter cp)
                {
                    if (ReferenceEquals(cp.Content, _child))
                    {
                        cp.Content = null;
                        cp.UpdateLayout();
                    }
                }
                else if (currentParent is ContentControl cc)
                {
                    if (ReferenceEquals(cc.Content, _child))
                    {
                        cc.Content = null;
                        cc.UpdateLayout();
                    }
                }

                // With no recorded parent, the child ends up detached from its current host and is
                // not reinserted.
                if (_parent == null) return;

                if (_parent is Panel p2)
                {
                    // The stored index is clamped to [0, Count], since the panel may now hold
                    // fewer children. Example: index 5 with 3 children inserts at 3.
                    int idx = Math.Max(0, Math.Min(_index, p2.Children.Count));
                    p2.Children.Insert(idx, _child);
                    // The stored Canvas offsets and z-index are written back on every panel type.
                    // Only a Canvas reads the offsets.
                    Canvas.SetLeft(_child, _canvasLeft);
                    Canvas.SetTop(_child, _canvasTop);
                    Panel.SetZIndex(_child, _z);
                    p2.UpdateLayout();
                }
                else if (_parent is Decorator d2)
                {
                    d2.Child = _child;
                    d2.UpdateLayout();
                }
                else if (_parent is ContentControl c2)
                {
                    c2.Content = _child;
                    c2.UpdateLayout();
                }
                else if (_parent is ContentPresenter cp2)
                {
                    cp2.Content = _child;
                    cp2.UpdateLayout();
                }
            }

        }

        /// <summary>
        /// Chains several paginators into one page sequence by mapping a global page number onto
        /// the part that contains it.
        /// </summary>
        private sealed class CompositeDocumentPaginator : System.Windows.Documents.DocumentPaginator
        {
            private readonly System.Windows.Documents.DocumentPaginator[] _parts;
            private readonly Size _pageSize;

            public CompositeDocumentPaginator(params System.Windows.Documents.DocumentPaginator[] parts)
            {
                // A null parts array becomes empty, and null entries are skipped throughout.
                _parts = parts ?? Array.Empty<System.Windows.Documents.DocumentPaginator>();

                // Prime part page counts before composing.
                foreach (var p in _parts)
                {
                    try
                    {
                        // ComputePageCount errors are ignored, so a failing part still takes part
                        // with whatever PageCount it then reports.
                        p?.ComputePageCount();
                    }
                    catch
                    {
                    }
                }
            }

            public override System.Windows.Documents.DocumentPage GetPage(int pageNumber)
            {
                if (pageNumber < 0) return System.Windows.Documents.DocumentPage.Missing;

                // Walks the parts and subtracts each part's count. Example: counts 3 and 2 with
                // pageNumber 4 leave remaining = 1 in the second part, which returns its page 1. A
                // number past the total falls through to Missing.
                int remaining = pageNumber;
                foreach (var p in _parts)
                {
                    if (p == null) continue;

                    int count = p.PageCount;
                    if (remaining < count)
                        return p.GetPage(remaining);

                    remaining -= count;
                }

                return System.Windows.Documents.DocumentPage.Missing;
            }

            public override bool IsPageCountValid => true;

            public override int PageCount
            {
                get
                {
                    // Recomputed on every read as the sum over non-null parts.
                    return _parts.Where(p => p != null).Sum(p => p.PageCount);
                }
            }

            /// <summary>
            /// No single size is reported (Size.Empty). Each page carries its own size from its
            /// part, and the setter is ignored.
            /// </summary>
            public override Size PageSize { get => Size.Empty; set { } }

            public override System.Windows.Documents.IDocumentPaginatorSource Source => null;
        }

        /// <summary>
        /// Wraps another paginator and places a caller-built header visual at the top of each page,
        /// shifting the inner page's content down by a per-page header height.
        /// </summary>
        private class HeaderDecoratorPaginator : System.Windows.Documents.DocumentPaginator
        {
            private readonly System.Windows.Documents.DocumentPaginator _inner;
            private readonly Func<int, Size, Visual> _buildHeader;
            private readonly Func<int, double> _headerHeightSelector;

            public HeaderDecoratorPaginator(
                System.Windows.Documents.DocumentPaginator inner,
                Func<int, double> headerHeightSelector,
                Func<int, Size, Visual> buildHeader)
            {
                _inner = inner;
                _headerHeightSelector = headerHeightSelector;
                _buildHeader = buildHeader;

                // Page counting is primed once at construction, and failures are ignored.
                try { _inner?.ComputePageCount(); }
                catch { }
            }

            public override System.Windows.Documents.DocumentPage GetPage(int pageNumber)
            {
                var basePage = _inner.GetPage(pageNumber);
                // Missing pages from the inner paginator are passed through unchanged.
                if (basePage == System.Windows.Documents.DocumentPage.Missing) return basePage;

                Size pageSize = basePage.Size;
                // A page with zero or negative size falls back to the inner paginator's PageSize.
                if (pageSize.Width <= 0 || pageSize.Height <= 0) pageSize = _inner.PageSize;

                // A null selector means a header height of 0, and a null builder or a null result
                // means no header visual. Height and visual come from separate callbacks, so they
                // should agree.
                double headerH = _headerHeightSelector?.Invoke(pageNumber) ?? 0.0;
                Visual headerVisual = _buildHeader?.Invoke(pageNumber, pageSize);

                var host = new ContainerVisual();
                if (headerVisual != null) host.Children.Add(headerVisual);

                // Only a downward translation is applied; content is not clipped.
                var contentContainer = new ContainerVisual
                {
                    Transform = new TranslateTransform(0, headerH)
                };
                var baseVisual = basePage.Visual;
                if (baseVisual != null) contentContainer.Children.Add(baseVisual);
                host.Children.Add(contentContainer);

                // Example: a 816×1056 page with headerH 40 gives contentBox (0, 40, 816, 1016).
                // Height is floored at 0 if the header is taller than the page.
                Rect contentBox = new Rect(0, headerH, pageSize.Width, Math.Max(0.0, pageSize.Height - headerH));
                Rect bleed = new Rect(0, 0, pageSize.Width, pageSize.Height);

                return new System.Windows.Documents.DocumentPage(host, pageSize, bleed, contentBox);
            }

            public override bool IsPageCountValid => _inner.IsPageCountValid;
            public override int PageCount => _inner.PageCount;
            /// <summary>
            /// The setter forwards to the inner paginator, so resizing changes how the inner
            /// content is paged.
            /// </summary>
            public override Size PageSize { get => _inner.PageSize; set => _inner.PageSize = value; }
            public override System.Windows.Documents.IDocumentPaginatorSource Source => _inner.Source;
        }

        /// <summary>
        /// Same as HeaderDecoratorPaginator but also reserves a footer band. The shifted inner
        /// content is clipped so it cannot run into the footer.
        /// </summary>
        private class HeaderFooterDecoratorPaginator : System.Windows.Documents.DocumentPaginator
        {
            private readonly System.Windows.Documents.DocumentPaginator _inner;
            private readonly Func<int, Size, Visual> _buildHeader;
            private readonly Func<int, Size, Visual> _buildFooter;
            private readonly Func<int, double> _headerHeightSelector;
            private readonly Func<int, double> _footerHeightSelector;

            public HeaderFooterDecoratorPaginator(
                System.Windows.Documents.DocumentPaginator inner,
                Func<int, double> headerHeightSelector,
                Func<int, double> footerHeightSelector,
                Func<int, Size, Visual> buildHeader,
                Func<int, Size, Visual> buildFooter)
            {
                _inner = inner;
                _headerHeightSelector = headerHeightSelector;
                _footerHeightSelector = footerHeightSelector;
                _buildHeader = buildHeader;
                _buildFooter = buildFooter;

                try { _inner?.ComputePageCount(); }
                catch { }
            }

            public override System.Windows.Documents.DocumentPage GetPage(int pageNumber)
            {
                var basePage = _inner.GetPage(pageNumber);
                if (basePage == System.Windows.Documents.DocumentPage.Missing) return basePage;

                Size pageSize = basePage.Size;
                if (pageSize.Width <= 0 || pageSize.Height <= 0) pageSize = _inner.PageSize;

                double headerH = _headerHeightSelector?.Invoke(pageNumber) ?? 0.0;
                double footerH = _footerHeightSelector?.Invoke(pageNumber) ?? 0.0;

                Visual headerVisual = _buildHeader?.Invoke(pageNumber, pageSize);
                Visual footerVisual = _buildFooter?.Invoke(pageNumber, pageSize);

                var host = new ContainerVisual();
                if (headerVisual != null) host.Children.Add(headerVisual);

                // The clip is in the container's own coordinates, before the translation, so it
                // cuts the inner page at height − header − footer. Example: 1056 − 40 − 30 = 986.
                var contentContainer = new ContainerVisual
                {
                    Transform = new TranslateTransform(0, headerH),
                    Clip = new System.Windows.Media.RectangleGeometry(
                        new Rect(0, 0, pageSize.Width, Math.Max(0.0, pageSize.Height - headerH - footerH)))
                };
                var baseVisual = basePage.Visual;
                if (baseVisual != null) contentContainer.Children.Add(baseVisual);
                host.Children.Add(contentContainer);

                // The footer is added last, so it draws above the content. It gets no transform
                // here, so the builder must position it at the page bottom itself.
                if (footerVisual != null) host.Children.Add(footerVisual);

                // The content box matches the clipped band: with the example numbers, (0, 40,
                // width, 986).
                Rect contentBox = new Rect(0, headerH, pageSize.Width, Math.Max(0.0, pageSize.Height - headerH - footerH));
                Rect bleed = new Rect(0, 0, pageSize.Width, pageSize.Height);

                return new System.Windows.Documents.DocumentPage(host, pageSize, bleed, contentBox);
            }

            public override bool IsPageCountValid => _inner.IsPageCountValid;
            public override int PageCount => _inner.PageCount;
            public override Size PageSize { get => _inner.PageSize; set => _inner.PageSize = value; }
            public override System.Windows.Documents.IDocumentPaginatorSource Source => _inner.Source;
        }

        /// <summary>
        /// Axis-aligned box in 3D space; the fields are plain and start at zero.
        /// </summary>
        private struct Report3DBounds
        {
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
            public double MinZ;
            public double MaxZ;

            /// <summary>
            /// Each extent is floored at 0.25, so a flat or single-point box still has usable size.
            /// Example: MinX = MaxX = 2 gives ExtX 0.25. A default instance has all extents 0.25
            /// and its center at the origin.
            /// </summary>
            public double ExtX => Math.Max(MaxX - MinX, 0.25);
            public double ExtY => Math.Max(MaxY - MinY, 0.25);
            public double ExtZ => Math.Max(MaxZ - MinZ, 0.25);

            /// <summary>
            /// The center is the midpoint on each axis and ignores the extent floor.
            /// </summary>
            public System.Windows.Media.Media3D.Point3D Center =>
                new System.Windows.Media.Media3D.Point3D((MinX + MaxX) * 0.5, (MinY + MaxY) * 0.5, (MinZ + MaxZ) * 0.5);
        }

        /// <summary>
        /// Four text columns for one nozzle row. Each starts as an empty string, so none reads as
        /// null before being set.
        /// </summary>
        private sealed class NozzleConditionRow
        {
            public string NozzleTag { get; set; } = "";
            public string NozzleHeight { get; set; } = "";
            public string NozzlePressureDrop { get; set; } = "";
            public string BaseLiquidLevel { get; set; } = "";
        }
    }
}
