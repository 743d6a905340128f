/*
 * Builds the full report when the auto button is clicked. For each enabled print flag, it first
 * prepares that section and fills its grid rows. It then counts progress steps and opens a
 * cancellable progress tracker. After that it can capture an overall 3D image, builds the cover
 * and body documents, and renders a merged preview. State in _buildCts, _isBuildingReport and
 * _closeOnCancel is shared with CancelReportBuild and the progress window's cancel callback.
 * Cancellation is checked after each await, and when it happens the preview is cleared and the
 * window may be closed.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using HelixToolkit.Wpf.SharpDX;
using Media3D = System.Windows.Media.Media3D;
using SharpDX;

namespace OBLELIX
{
    public partial class reportWindow : Window
    {
        /// <summary>
        /// Runs as an async void event handler. Only OperationCanceledException is handled here;
        /// any other exception leaves the handler after the finally block resets the build state.
        /// </summary>
        private async void BtnAuto_Click(object sender, RoutedEventArgs e)
        {
            // Each await hands control back to the UI, so a second click during a build would
            // otherwise start a build that overlaps the first.
            if (_isBuildingReport) return;

            _isBuildingReport = true;

            // Cancels and disposes any earlier token source before creating this build's source.
            // ct is captured once, so later checks use this build's token even after _buildCts is
            // replaced or set to null.
            _buildCts?.Cancel();
            _buildCts?.Dispose();
            _buildCts = new CancellationTokenSource();
            var ct = _buildCts.Token;

            try
            {
                // Section setup runs synchronously, before the progress window exists, so these
                // steps cannot be cancelled. Where two flags share one section, that section is
                // built once.
                if (IsPrintOn(1205))
                {
                    PrliReportInitial();
                    PrliGridR1AddRows();
                }
                if (IsPrintOn(1207))
                {
                    PrnnReportInitial();
                    PrnnGridR1AddRows();
                }

                if (IsPrintOn(1209))
                {
                    BatlReportInitial();
                    BatlGridR1AddRows();
                }

                if (IsPrintOn(1211) || IsPrintOn(1212))
                {
                    PumpReportInitial();
                    PumpGridR1AddRows();
                }

                if (IsPrintOn(1213))
                {
                    BranReportInitial();
                    BranGridR1AddRows();
                }

                if (IsPrintOn(1215) || IsPrintOn(1216))
                {
                    VdruReportInitial();
                    VdruGridR1AddRows();
                }

                if (IsPrintOn(1217) || IsPrintOn(1218))
                {
                    HdruReportInitial();
                    HdruGridR1AddRows();
                }

                if (IsPrintOn(1219) || IsPrintOn(1220))
                {
                    ColuReportInitial();
                    ColuGridR1AddRows();
                }

                if (IsPrintOn(1221))
                {
                    CompReportInitial();
                    CompGridR1AddRows();
                }

                if (IsPrintOn(1223))
                {
                    HetsReportInitial();
                    HetsGridR1AddRows();
                }

                if (IsPrintOn(1225))
                {
                    HexrReportInitial();
                    HexrGridR1AddRows();
                }

                if (IsPrintOn(1227) || IsPrintOn(1228))
                {
                    TankReportInitial();
                    TankGridR1AddRows();
                }

                if (IsPrintOn(1229))
                {
                    CvlvReportInitial();
                    CvlvGridR1AddRows();
                }
                if (IsPrintOn(1231))
                {
                    FlowReportInitial();
                    FlowGridR1AddRows();
                }

                if (IsPrintOn(1233))
                {
                    MvlvReportInitial();
                    MvlvGridR1AddRows();
                }

                if (IsPrintOn(1235))
                {
                    ChekReportInitial();
                    ChekGridR1AddRows();
                }

                if (IsPrintOn(1237))
                {
                    StraReportInitial();
                    StraGridR1AddRows();
                }

                if (IsPrintOn(1239))
                {
                    ReduReportInitial();
                    ReduGridR1AddRows();
                }

                bool includeCover = IsPrintOn(1201);
                var overall3DOptions = reportsetWindow.LoadOverall3DReportOptions();

                // Counts one step per optional cover, one fixed step for the preview, one per
                // optional 3D view, and the CountOrOne result per enabled flag. For example, cover
                // on, 3D on and only flag 1205 with CountOrOne returning 3 gives 1 + 1 + 1 + 3 =
                // 6.
                int totalSteps =
                    (includeCover ? 1 : 0) +
                    1 +
                    (overall3DOptions.Print ? 1 : 0) +
                    (IsPrintOn(1205) ? CountOrOne("prli") : 0) +
                    (IsPrintOn(1207) ? CountOrOne("prnn") : 0) +
                    (IsPrintOn(1209) ? CountOrOne("batl") : 0) +
                    (IsPrintOn(1211) ? CountOrOne("pump") : 0) + (IsPrintOn(1212) ? CountOrOne("pump") : 0) +
                    (IsPrintOn(1213) ? CountOrOne("bran") : 0) +
                    (IsPrintOn(1215) ? CountOrOne("vdru") : 0) + (IsPrintOn(1216) ? CountOrOne("vdru") : 0) +
                    (IsPrintOn(1217) ? CountOrOne("hdru") : 0) + (IsPrintOn(1218) ? CountOrOne("hdru") : 0) +
                    (IsPrintOn(1219) ? CountOrOne("colu") : 0) + (IsPrintOn(1220) ? CountOrOne("colu") : 0) +
                    (IsPrintOn(1221) ? CountOrOne("comp") : 0) + (IsPrintOn(1222) ? CountOrOne("comp") : 0) +
                    (IsPrintOn(1223) ? CountOrOne("hets") : 0) +
                    (IsPrintOn(1225) ? CountOrOne("hexr") : 0) +
                    (IsPrintOn(1227) ? CountOrOne("tank") : 0) + (IsPrintOn(1228) ? CountOrOne("tank") : 0) +
                    (IsPrintOn(1229) ? CountOrOne("cvlv") : 0) +
                    (IsPrintOn(1231) ? CountOrOne("flow") : 0) +
                    (IsPrintOn(1233) ? CountOrOne("mvlv") : 0) +
                    (IsPrintOn(1235) ? CountOrOne("chek") : 0) +
                    (IsPrintOn(1237) ? CountOrOne("stra") : 0) +
                    (IsPrintOn(1239) ? CountOrOne("redu") : 0);

                // A using declaration inside the try block disposes the tracker when the try block
                // ends, before the catch or finally block runs.
                using var tracker = new Helpers.AppProgressTracker(
                    owner: this,
                    totalSteps: totalSteps,
                    title: "Printing",
                    initialMessage: "Generating report...",
                    onCancelRequested: () =>
                    {
                        // Set before cancelling so the catch block knows this cancellation came
                        // from the progress window and should close the window.
                        _closeOnCancel = true;
                        CancelReportBuild();
                    });

                // The cover document is built even when the cover flag is off; that flag only
                // decides whether a progress step is reported.
                _coverDoc = BuildCoverDocument();

                if (includeCover)
                {
                    tracker.StepTask("Generating Cover...", 1);
                    await tracker.YieldUI();
                    ct.ThrowIfCancellationRequested();
                }

                if (overall3DOptions.Print)
                {
                    tracker.ReportTask("Generating Overall 3D View...");

                    // The capture size comes from the chosen paper size and orientation.
                    var pageSize = GetReportPageSize(overall3DOptions.PaperSize, overall3DOptions.Orientation);

                    var (capture3DWidth, capture3DHeight) =
                        GetReport3DCaptureSize(pageSize.Width, pageSize.Height, 2.0, 2200);

                    try
                    {
                        _overall3DBitmap = await ExportOverallRenderedImage3DCore(
                            overall3DOptions,
                            capture3DWidth,
                            capture3DHeight,
                            overall3DOptions.IncludeLabels,
                            ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so that the general catch below does not swallow cancellation
                        // and let the build continue.
                        throw;
                    }
                    catch (Exception)
                    {
                        // Any other capture failure drops the image, and the report continues
                        // without an overall 3D view.
                        _overall3DBitmap = null;
                    }

                    tracker.StepTask("Overall 3D View completed", 1);
                    await tracker.YieldUI();
                    ct.ThrowIfCancellationRequested();
                }
                else
                {
                    // Clears a bitmap left over from an earlier build so that it does not appear
                    // in this report.
                    _overall3DBitmap = null;
                }

                // The body builder receives the tracker directly; its per-section steps are not
                // reported from this method.
                _bodyDoc = BuildBodyDocument(tracker);
                await tracker.YieldUI();
                ct.ThrowIfCancellationRequested();

                // Consumes the fixed single step that was counted for the preview.
                tracker.StepTask("Rendering preview...", 1);

                await RebuildPreviewFromMergedPaginatorAsync(ct);
                ct.ThrowIfCancellationRequested();

                // An empty synchronous call at Render priority returns only after queued work of
                // higher priority, including layout and rendering, has been processed.
                Dispatcher.Invoke(() =>
                {

                }, System.Windows.Threading.DispatcherPriority.Render);
            }
            catch (OperationCanceledException)
            {
                // Drops any partial preview and its temporary XPS data so the viewer does not show
                // an incomplete report.
                ReportViewer.Document = null;
                CleanupPreviewXps();

                if (_closeOnCancel)
                {
                    // Queued at Background priority so the close runs after this handler unwinds.
                    // The IsLoaded check skips windows that are already closed.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (IsLoaded) Close();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            finally
            {
                _isBuildingReport = false;
                // Dispose errors are ignored so that the build flag and _buildCts are always
                // reset.
                try { _buildCts?.Dispose(); } catch { }
                _buildCts = null;
            }
        }
    }
}
