/*
 * Assembles the report's printable page stream and its on-screen preview.
 * BuildMergedPaginatorScope chains the cover, flow-sheet, overall 3D bitmap and body paginators
 * into one composite paginator. It records the composite page indexes where flow and 3D sections
 * begin, then wraps the result in a decorator that calls BuildCommonHeaderVisual and
 * BuildCommonFooterVisual for each page. BuildPreviewXpsFromPaginatorAsync writes such a paginator
 * into an in-memory XPS package, reopens a copy read-only and gives it to ReportViewer.
 * CleanupPreviewXps tears those preview fields down again, and OnClosed calls it along with build
 * cancellation and the release of documents, tokens and effects resources.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Xps.Packaging;
using Fluent;
using HelixToolkit.Wpf.SharpDX;
using Microsoft.Win32;
using OxyPlot;
using FontWeights = System.Windows.FontWeights;
using OxyPlot.Axes;
using OxyPlot.Series;
using OBLELIX.Models;

namespace OBLELIX
{
    /// <summary>
    /// 사용자 지정 보고서 창
    /// </summary>
    public partial class reportWindow : Window
    {
        /// <summary>
        /// Returns a scope holding the decorated paginator together with the flow-page scopes it
        /// created, so the caller owns their disposal. Pages are ordered as the cover (only when
        /// IsPrintOn(1201)), then each flow sheet, then the overall 3D page, then the body.
        /// </summary>
        private ReportBuildScope BuildMergedPaginatorScope()
        {
            // Cover and body are forced onto this A4 size, while flow and 3D pages take their
            // paper size and orientation from their own saved options.
            var pageSize = new Size(A4Width, A4Height);

            bool printReportTitle = IsPrintOn(1201);

            // Flow Sheet Report Options
            var flowOptions = reportsetWindow.LoadFlowSheetOptions();
            var flowPageSize = GetReportPageSize(flowOptions.PaperSize, flowOptions.Orientation);

            // Overall 3D Report Options
            var overall3DOptions = reportsetWindow.LoadOverall3DReportOptions();
            var overall3DPageSize = GetReportPageSize(overall3DOptions.PaperSize, overall3DOptions.Orientation);

            bool doPrintFlow = flowOptions.Print;
            bool doPrintOverall3D = overall3DOptions.Print;

            // ComputePageCount runs before PageCount is read, so the index offsets counted below
            // rest on a finished pagination.
            var coverPaginator = ((IDocumentPaginatorSource)_coverDoc!).DocumentPaginator;
            coverPaginator.PageSize = pageSize;  // 지정된 크기로 강제 조정
            coverPaginator.ComputePageCount();

            var bodyStream = ((IDocumentPaginatorSource)_bodyDoc!).DocumentPaginator;
            bodyStream.PageSize = pageSize;  // 지정된 크기로 강제 조정
            bodyStream.ComputePageCount();

            // double.Parse throws on text that is not a number, so only parsed values that are
            // NaN, zero or negative fall back to 1600 and 1200.
            double zoomY = double.Parse(AppSettings.GlobalProjectData.UserSetItem!.Data[104], CultureInfo.InvariantCulture);
            double zoomZ = double.Parse(AppSettings.GlobalProjectData.UserSetItem!.Data[105], CultureInfo.InvariantCulture);

            if (double.IsNaN(zoomY) || zoomY <= 0) zoomY = 1600;
            if (double.IsNaN(zoomZ) || zoomZ <= 0) zoomZ = 1200;

            var flowScopes = new List<FlowPageBuildScope>();
            var paginators = new List<DocumentPaginator>();
            // Keys are zero-based composite page indexes of the first page of each flow sheet, and
            // the set holds the first index of the 3D section. Example: a 2-page cover followed by
            // two one-page sheets gives keys 2 and 3, and the 3D page lands at 4. Later pages of a
            // multi-page sheet have no key, so they get the section header height and no title.
            var flowPageNames = new Dictionary<int, string>();
            var overall3DPageIndexes = new HashSet<int>();
            int currentPageIndex = 0;

            if (printReportTitle)
            {
                paginators.Add(coverPaginator);
                currentPageIndex += coverPaginator.PageCount;
            }

            // If building any flow scope or paginator throws, the scopes made so far are disposed
            // and the exception is rethrown. The cover and body paginators are not disposed here.
            try
            {
                if (doPrintFlow)
                {
                    foreach (var source in _flowSheets)
                    {
                        var scope = BuildFlowPageScope(
                            source,
                            flowOptions.IncludeAnnotations,
                            flowPageSize,
                            zoomY,
                            zoomZ);

                        flowScopes.Add(scope);
                        paginators.Add(scope.Paginator);
                        // The index is recorded before currentPageIndex advances, so it marks the
                        // sheet's first page. Because entries are keyed by index, two sheets with
                        // the same name do not collide.
                        flowPageNames[currentPageIndex] = source.Name;
                        currentPageIndex += scope.Paginator.PageCount;
                    }
                }

                if (doPrintOverall3D)
                {
                    var overall3DPaginator = new BitmapPagePaginator(
                        _overall3DBitmap,
                        overall3DPageSize,
                        "Overall 3D View capture failed.");

                    paginators.Add(overall3DPaginator);
                    overall3DPageIndexes.Add(currentPageIndex);
                    currentPageIndex += overall3DPaginator.PageCount;
                }

                // The body is appended last, so its pages always follow every flow and 3D page,
                // whichever options are on.
                paginators.Add(bodyStream);

                var compositePaginator = new CompositeDocumentPaginator(paginators.ToArray());

                // Flow and 3D pages reserve 18 mm, room for the title line that
                // BuildCommonHeaderVisual draws 10 mm below its top margin. Other pages reserve 15
                // mm, and every page reserves a 10 mm footer.
                double headerHeightFlow = MmToDip(18);
                double headerHeightSection = MmToDip(15);
                double footerHeight = MmToDip(10);

                return new ReportBuildScope(
                    new HeaderFooterDecoratorPaginator(
                        compositePaginator,
                        pageNumber =>
                        {
                            // The lambdas capture the dictionary and the set, which are not
                            // changed after this point, so lookups made during later pagination
                            // see the final indexes.
                            bool isFlowPage = flowPageNames.ContainsKey(pageNumber) || overall3DPageIndexes.Contains(pageNumber);
                            return isFlowPage ? headerHeightFlow : headerHeightSection;
                        },
                        _ => footerHeight,
                        (pageNumber, pageSize) => BuildCommonHeaderVisual(pageNumber, pageSize, flowPageNames, overall3DPageIndexes),
                        (pageNumber, pageSize) => BuildCommonFooterVisual(pageNumber, pageSize)
                    ),
                    flowScopes
                );
            }
            catch
            {
                // Scopes are disposed in reverse creation order, each in its own try, so one
                // failing Dispose does not stop the rest or replace the original exception.
                for (int i = flowScopes.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        flowScopes[i].Dispose();
                    }
                    catch
                    {
                    }
                }
                // The bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// 요소의 LayoutTransform/RenderTransform을 초기화합니다.
        /// </summary>
        private static void ResetTransforms(System.Windows.FrameworkElement fe)
        {
            // Both transforms go back to identity and the origin to the top-left, so a visual that
            // was scaled or moved before is measured and arranged at its natural size.
            fe.LayoutTransform = System.Windows.Media.Transform.Identity;
            fe.RenderTransform = System.Windows.Media.Transform.Identity;
            fe.RenderTransformOrigin = new System.Windows.Point(0, 0);
        }

        /// <summary>
        /// 플로우 시트를 공통 여백 안에 맞추고 페이지 중앙에 배치합니다.
        /// </summary>
        private void ApplyFlowMarginAndScale(
            FrameworkElement flowVisual,
            Size flowSize,
            double contentW,
            double contentH,
            double headerH,
            double titleH,
            out Rect contentRect)
        {
            // The margins are in millimetres and are turned into device-independent units through
            // MmToDip. Example with usable width 700, usable height 400 and content 1400 by 500:
            // scale is min(0.5, 0.8) = 0.5, giving 700 by 250; the horizontal slack is 0, and the
            // 150 of vertical slack is split as 75 above, so translateY = titleH + topGap + 75.
            const double leftMargin = 3.0;
            const double rightMargin = 3.0;
            const double topGap = 6.0;
            const double bottomMargin = 3.0;

            double leftMarginDip = MmToDip(leftMargin);
            double topGapDip = MmToDip(topGap);
            double rightMarginDip = MmToDip(rightMargin);
            double bottomMarginDip = MmToDip(bottomMargin);

            // Math.Max(1, …) keeps the usable area positive when the margins and header bands
            // exceed the page, so the ratios below never divide a zero or negative size.
            double usableWidth = Math.Max(1, flowSize.Width - leftMarginDip - rightMarginDip);
            double usableHeight = Math.Max(1, flowSize.Height - headerH - titleH - topGapDip - bottomMarginDip);

            // Taking the smaller ratio keeps the aspect ratio and fits both axes. A zero content
            // dimension gives infinity on that axis, so the other axis decides. A NaN or
            // non-positive result falls back to 1.
            double scale = Math.Min(usableWidth / contentW, usableHeight / contentH);
            if (double.IsNaN(scale) || scale <= 0)
                scale = 1.0;

            double scaledW = contentW * scale;
            double scaledH = contentH * scale;

            double remainingW = Math.Max(0, usableWidth - scaledW);
            double remainingH = Math.Max(0, usableHeight - scaledH);

            double translateX = leftMarginDip + (remainingW / 2.0);
            // Horizontally the content starts after the left margin; vertically it starts below
            // the title band and top gap. Half of any leftover space is added on each axis to
            // centre the content.
            double translateY = titleH + topGapDip + (remainingH / 2.0);

            flowVisual.LayoutTransform = Transform.Identity;
            flowVisual.RenderTransformOrigin = new Point(0, 0);

            // Scaling comes before translation in the group, so the offsets are in page units and
            // are not themselves scaled.
            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform(scale, scale));
            group.Children.Add(new TranslateTransform(translateX, translateY));
            flowVisual.RenderTransform = group;

            // Forces a layout pass so the new transforms are in effect before the caller renders
            // or paginates the visual.
            flowVisual.UpdateLayout();

            // contentRect always covers the whole flow page, not just the scaled content area.
            contentRect = new Rect(0, 0, flowSize.Width, flowSize.Height);
        }

        /// <summary>
        /// Removes fe from its visual parent so it can be placed in another tree, since WPF rejects
        /// an element that already has a parent. The returned token records the former parent,
        /// child index, Canvas position and ZIndex, and its final flag is true only when a removal
        /// took place.
        /// </summary>
        private static VisualDetachToken DetachIfAttached(FrameworkElement fe)
        {
            if (fe == null)
                return new VisualDetachToken(null, null, 0, null, 0, 0, 0, false);

            DependencyObject? parent = VisualTreeHelper.GetParent(fe);

            if (parent == null)
                return new VisualDetachToken(fe, null, 0, null, 0, 0, 0, false);

            // The ContainerVisual branch records no parent or index in the token, unlike the Panel
            // branch.
            if (parent is System.Windows.Media.ContainerVisual container)
            {
                container.Children.Remove(fe);
                return new VisualDetachToken(fe, null, 0, null, 0, 0, 0, true);
            }

            if (parent is Panel panel)
            {
                int index = panel.Children.IndexOf(fe);
                // Canvas.GetLeft and GetTop return NaN when no position was set, so the token may
                // carry NaN.
                double left = Canvas.GetLeft(fe);
                double top = Canvas.GetTop(fe);
                int z = Panel.GetZIndex(fe);

                // If fe is not found in Children, control falls through to the Decorator and
                // content checks and may end with a token whose flag is false.
                if (index >= 0)
                {
                    panel.Children.RemoveAt(index);
                    panel.UpdateLayout();
                    return new VisualDetachToken(fe, panel, index, null, left, top, z, true);
                }
            }

            if (parent is Decorator decorator && decorator.Child == fe)
            {
                decorator.Child = null;
                decorator.UpdateLayout();
                return new VisualDetachToken(fe, decorator, 0, null, 0, 0, 0, true);
            }

            if (parent is ContentPresenter cp && cp.Content == fe)
            {
                cp.Content = null;
                cp.UpdateLayout();
                return new VisualDetachToken(fe, cp, 0, null, 0, 0, 0, true);
            }

            if (parent is ContentControl cc && cc.Content == fe)
            {
                cc.Content = null;
                cc.UpdateLayout();
                return new VisualDetachToken(fe, cc, 0, null, 0, 0, 0, true);
            }

            // For any other parent type fe stays attached, and the false flag tells the caller
            // that it could not be moved.
            return new VisualDetachToken(fe, parent, 0, null, 0, 0, 0, false);
        }



        /// <summary>
        /// 페이지 헤더 공통부
        /// </summary>


        private static ImageSource GetHeaderLogo()
        {

            // The logo is loaded once into a static cache from an application pack resource.
            // OnLoad reads the whole image during EndInit, and Freeze lets other threads use it.
            // There is no lock, so two threads on the first call may each load it, and the last
            // one assigned is kept.
            if (_headerLogo != null)
                return _headerLogo;

            Uri uri = new Uri(
                "pack://application:,,,/Icon/PhaserReportLogo.png",
                UriKind.Absolute);

            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = uri;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bmp.EndInit();
            bmp.Freeze(); // ★ 스레드 안전

            _headerLogo = bmp;
            return _headerLogo;
        }

        private Visual BuildCommonHeaderVisual(int pageNumber, Size pageSize, IReadOnlyDictionary<int, string> flowPageNames, IReadOnlySet<int> overall3DPageIndexes)
        {
            double margin = MmToDip(5);
            double rightMargin = MmToDip(5);
            double topMargin = MmToDip(5);
            double logoWidth = MmToDip(3.65);
            double logoHeight = MmToDip(3.2);
            double logoTextGap = MmToDip(2.0);

            var versionText = $"PHASER Engineering Suite  2.1.0";
            var rightText = " ";
            var infoParts = new List<string>();

            // Each info field is added only when its own print flag is on, and the fields are
            // joined with four spaces. When no flag is on, an empty string is drawn.
            if (IsPrintOn(372))
                infoParts.Add("Project Name : " + AppSettings.GlobalProjectData.UserSetItem!.Data[351]);

            if (IsPrintOn(373))
                infoParts.Add("Project No. : " + AppSettings.GlobalProjectData.UserSetItem!.Data[352]);

            if (IsPrintOn(374))
                infoParts.Add("Document No. : " + AppSettings.GlobalProjectData.UserSetItem!.Data[353]);

            if (IsPrintOn(375))
                infoParts.Add("Revision No. : " + AppSettings.GlobalProjectData.UserSetItem!.Data[355]);

            if (IsPrintOn(376))
                infoParts.Add("Date : " + AppSettings.GlobalProjectData.UserSetItem!.Data[356]);

            var infoText = string.Join("    ", infoParts);
            if (string.IsNullOrWhiteSpace(infoText))
                infoText = "";

            string pageTitle = "";
            // Titles appear only on the indexes recorded in BuildMergedPaginatorScope, so
            // continuation pages and body pages have none.
            if (flowPageNames.TryGetValue(pageNumber, out string? flowName))
            {
                pageTitle = $"Flow Sheet — {flowName}";
            }
            else if (overall3DPageIndexes.Contains(pageNumber))
            {
                pageTitle = "Overall 3D View";
            }

            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // The white band is always 18 mm tall, the flow header height, even on pages where
                // the decorator reserved 15 mm.
                dc.DrawRectangle(
                    System.Windows.Media.Brushes.White,
                    null,
                    new Rect(0, 0, pageSize.Width, MmToDip(18))
                );

                ImageSource logo = GetHeaderLogo();
                dc.DrawImage(logo, new Rect(margin, topMargin, logoWidth, logoHeight));

                var versionFT = new FormattedText(
                    versionText,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Arial"),
                    10,
                    Brushes.Gray,
                    1.0
                );

                double versionX = margin + logoWidth + logoTextGap;
                dc.DrawText(versionFT, new Point(versionX, topMargin));

                var rightFT = new FormattedText(
                    rightText,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Arial"),
                    10,
                    Brushes.Gray,
                    1.0
                );
                // Right alignment subtracts the measured text width from the right margin.
                double rightX = pageSize.Width - rightMargin - rightFT.Width;
                dc.DrawText(rightFT, new Point(rightX, topMargin));

                var infoFT = new FormattedText(
                    infoText,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                    11,
                    Brushes.Black,
                    1.0
                );

                dc.DrawText(infoFT, new Point(margin, topMargin + MmToDip(5)));

                if (!string.IsNullOrWhiteSpace(pageTitle))
                {
                    var titleFT = new FormattedText(
                        pageTitle,
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                        12,
                        Brushes.Black,
                        1.0
                    );
                    dc.DrawText(titleFT, new Point(margin, topMargin + MmToDip(10)));
                }
            }

            return visual;
        }

        /// <summary>
        /// Draws a 10 mm white band at the page bottom with a light rule along its top edge. The
        /// left, centre and right texts are each drawn only when their print flag is on. The page
        /// number is one-based and counts cover pages, so composite index 0 prints "Page : 1".
        /// </summary>
        private Visual BuildCommonFooterVisual(int pageNumber, Size pageSize)
        {
            double footerHeight = MmToDip(10);
            double left = MmToDip(5);
            double right = MmToDip(5);
            double y = pageSize.Height - footerHeight;

            // Both side texts come straight from project data with a leading space.
            string leftText = " " + AppSettings.GlobalProjectData.UserSetItem!.Data[361];
            string centerText = $"Page : {(pageNumber + 1)}";
            string rightText = " " + AppSettings.GlobalProjectData.UserSetItem!.Data[362];

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, y, pageSize.Width, footerHeight));
                dc.DrawLine(new Pen(Brushes.LightGray, 0.5), new Point(0, y), new Point(pageSize.Width, y));

                var leftFT = new FormattedText(
                    leftText,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                    12,
                    Brushes.Black,
                    1.0
                );

                var centerFT = new FormattedText(
                    centerText,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                    12,
                    Brushes.Black,
                    1.0
                );

                var rightFT = new FormattedText(
                    rightText,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                    12,
                    Brushes.Black,
                    1.0
                );

                // The vertical centring uses the left text's height; all three texts share the
                // same font and size.
                double textY = y + (footerHeight - leftFT.Height) / 2.0;

                if (IsPrintOn(381))
                    dc.DrawText(leftFT, new Point(left, textY));

                double centerX = (pageSize.Width - centerFT.Width) / 2.0;
                if (IsPrintOn(383))
                    dc.DrawText(centerFT, new Point(centerX, textY));

                double rightX = pageSize.Width - right - rightFT.Width;
                if (IsPrintOn(382))
                    dc.DrawText(rightFT, new Point(rightX, textY));
            }

            return visual;
        }

        /// <summary>
        /// Closing is cancelled while a report build is running, unless _closeOnCancel is set.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // 빌드 중에는 X 버튼 닫기 차단.
            // 프로그램적 닫기는 _closeOnCancel=true로 바이패스하여 창이 반드시 닫히도록 함.
            if (_isBuildingReport && !_closeOnCancel)
            {
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// 창이 닫힐 때 빌드를 취소하고 미리보기·문서·렌더링 자원을 해제한다.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // 자원 해제 전 이벤트를 먼저 뗀다.
            Loaded -= reportWindow_Loaded;

            // The build is cancelled first so that no running build keeps using the documents and
            // preview resources released below.
            CancelReportBuild();
            DisposeActivePreviewScope();

            // 미리보기 XPS 패키지는 DocumentViewer가 들고 있으므로 viewer 분리를 위해 먼저 정리
            CleanupPreviewXps();
            // pump curve 자원 해제
            ReleasePumpCurveXpsKeep();

            // 문서 플로우 블록을 깨끗이 비워 Paragraph/Section/TableCell 등의 참조 그래프 정리
            try { _coverDoc?.Blocks.Clear(); } catch { }
            try { _bodyDoc?.Blocks.Clear(); } catch { }

            // The document fields are set to null after clearing their blocks, so later handlers
            // see no documents.
            _coverDoc = null;
            _bodyDoc = null;

            _overall3DBitmap = null;
            _previewWriter = null;
            _previewWriteTcs = null;

            // The token sources are disposed only after CancelReportBuild has run, and each
            // Dispose is wrapped so one failure does not block the rest of the teardown.
            try { _previewCts?.Dispose(); } catch { }
            _previewCts = null;
            try { _buildCts?.Dispose(); } catch { }
            _buildCts = null;

            // DocumentViewer 바인딩/데이터컨텍스트 해제
            try
            {
                // Clearing command bindings and data contexts drops the references the viewer and
                // window hold into the report's objects.
                ReportViewer.CommandBindings.Clear();
                ReportViewer.DataContext = null;
                DataContext = null;
            }
            catch { }

            // 보고서용 EffectsManager(DX 리소스) 해제
            try
            {
                // The field is set to null only when Dispose does not throw.
                _reportEffectsManager?.Dispose();
                _reportEffectsManager = null;
            }
            catch (Exception)
            {
            }

            base.OnClosed(e);
        }

        /// <summary>
        /// The viewer is detached first so it no longer holds the document. Then the XpsDocument is
        /// closed, the pack URI removed from PackageStore, the package closed and the stream
        /// disposed. Each step checks its field for null and clears it, so the method can be called
        /// again.
        /// </summary>
        private void CleanupPreviewXps()
        {
            try
            {
                if (ReportViewer != null)
                    ReportViewer.Document = null;
            }
            catch { }

            try { _previewXps?.Close(); } catch { }
            _previewXps = null;

            if (_previewPackUri != null)
            {
                try { PackageStore.RemovePackage(_previewPackUri); } catch { }
                _previewPackUri = null;
            }

            try { _previewPackage?.Close(); } catch { }
            _previewPackage = null;

            try { _previewStream?.Dispose(); } catch { }
            _previewStream = null;
            _previewWriter = null;
            _previewWriteTcs = null;
        }


        private async Task BuildPreviewXpsFromPaginatorAsync(
    DocumentPaginator paginator,
    CancellationToken token)
        {
            // Clears any earlier preview first, so only one preview package is registered and
            // shown at a time.
            CleanupPreviewXps();

            using var writeStream = new MemoryStream();
            Uri? writeUri = null;
            try
            {
                using (var writePackage = Package.Open(
                    writeStream,
                    FileMode.Create,
                    FileAccess.ReadWrite))
                {
                    writeUri = new Uri(
                        $"pack://temp/{Guid.NewGuid():N}.xps",
                        UriKind.Absolute);

                    // The URI given to XpsDocument refers to this package through PackageStore, so
                    // it is registered before the document is created.
                    PackageStore.AddPackage(writeUri, writePackage);

                    using (var writeXps = new System.Windows.Xps.Packaging.XpsDocument(
                        writePackage,
                        CompressionOption.SuperFast,
                        writeUri.ToString()))
                    {
                        var writer = _previewWriter = System.Windows.Xps.Packaging.XpsDocument.CreateXpsDocumentWriter(writeXps);

                        // RunContinuationsAsynchronously keeps the code after the await from
                        // running inline inside the writer's event handler.
                        var tcs = new TaskCompletionSource<object?>(
                            TaskCreationOptions.RunContinuationsAsynchronously);

                        _previewWriteTcs = tcs;

                        // An error from the writer faults the task, so the await throws and the
                        // finally block still unregisters the temporary URI.
                        _previewWriter.WritingCompleted += (s, e) =>
                        {
                            if (e.Error != null)
                                tcs.TrySetException(e.Error);
                            else
                                tcs.TrySetResult(null);
                        };

                        _previewWriter.WritingCancelled += (s, e) =>
                        {
                            // A cancelled write cancels the task, so the await throws and the read
                            // phase is skipped.
                            tcs.TrySetCanceled(token);
                        };

                        // The registration lasts until the await finishes. If CancelAsync throws,
                        // the task is cancelled directly so the await cannot wait forever.
                        using var tokenRegistration = token.Register(() =>
                        {
                            try { writer.CancelAsync(); }
                            catch { try { tcs.TrySetCanceled(token); } catch { } }
                        });

                        // WriteAsync returns at once; completion is reported only through the
                        // events wired above.
                        _previewWriter.WriteAsync(paginator);

                        await tcs.Task;
                    }
                }

                // Covers cancellation that arrives after writing finished: nothing is assigned,
                // and the viewer keeps the null document set by CleanupPreviewXps.
                if (token.IsCancellationRequested)
                    return;

                // 페이지네이션 등록 해제 전 메모리로 복사해 둔 스트림
                _previewStream = new MemoryStream(writeStream.ToArray());
                // The read-only package and its stream stay open for as long as the viewer shows
                // the document; CleanupPreviewXps releases them.
                _previewPackage = Package.Open(
                    _previewStream,
                    FileMode.Open,
                    FileAccess.Read);

                _previewPackUri = new Uri(
                    $"pack://temp/{Guid.NewGuid():N}.xps",
                    UriKind.Absolute);

                PackageStore.AddPackage(_previewPackUri, _previewPackage);

                _previewXps = new System.Windows.Xps.Packaging.XpsDocument(
                    _previewPackage,
                    CompressionOption.NotCompressed,
                    _previewPackUri.ToString());

                ReportViewer.Document = _previewXps.GetFixedDocumentSequence();
            }
            finally
            {
                // Runs on success, error and cancellation: it clears the writer fields and
                // unregisters the temporary write URI. The using declaration then disposes
                // writeStream.
                _previewWriter = null;
                _previewWriteTcs = null;
                if (writeUri != null)
                {
                    try { PackageStore.RemovePackage(writeUri); } catch { }
                }
            }
        }

    }
}
