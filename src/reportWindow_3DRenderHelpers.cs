/*
 * Builds the report window's nozzle condition tables and its overall 3D view images. Nozzle rows
 * are read from fixed slots in DrawingItem.Data, where each user-entered slot takes precedence
 * over a matching raw slot. For the 3D view, the code restores a saved camera or fits one to the
 * union of the shape bounding boxes. It then polls an offscreen viewport until it shows a stable
 * frame that is not black, and composes a 2D overlay on top of that frame. The preview scope lives
 * in a lock-guarded field, and it is disposed when the report build is cancelled or the scope is
 * replaced.
 */
using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Helpers;
using static OBLELIX.Helpers.Shape3DRenderer;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace OBLELIX
{
    public partial class reportWindow : Window
    {
        // 조건표용
        private static string SafeGet(DrawingItem item, int idx)
        {
            // Returns the "<empty>" text for a null item, null Data, an out-of-range index or a
            // null element. A real empty string is returned unchanged, so callers must check for
            // both.
            if (item?.Data == null) return "<empty>";
            if (idx < 0 || idx >= item.Data.Count) return "<empty>";
            return item.Data[idx] ?? "<empty>";
        }

        /// <summary>
        /// Falls back to the raw slot when the user slot is blank, whitespace or "&lt;empty&gt;".
        /// For example, user "  " and raw "1.5" gives "1.5".
        /// </summary>
        private static string PickUserThenRaw(DrawingItem item, int userIdx, int rawIdx)
        {
            var u = SafeGet(item, userIdx);
            if (!string.IsNullOrWhiteSpace(u) && u != "<empty>") return u;

            return SafeGet(item, rawIdx);
        }

        /// <summary>
        /// Looks up each mesh's Tag in an index of items keyed by Data[2] and applies that item's
        /// material. Meshes with no tag, no matching item or a failed material keep their current
        /// material.
        /// </summary>
        private void ApplyOverall3DMaterials(Viewport3DX view)
        {
            // GroupBy then First keeps the first item for tags that differ only in case, so
            // ToDictionary never throws on duplicate keys.
            var itemsByTag = AllItems
                .Where(x => x?.Data != null && x.Data.Count > 2 && !string.IsNullOrWhiteSpace(x.Data[2]))
                .GroupBy(x => x.Data[2], StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var m in view.Items.OfType<MeshGeometryModel3D>())
            {
                // The Tag may be a string or any other object; non-string tags fall back to
                // ToString().
                var tag = (m.Tag as string) ?? m.Tag?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(tag)) continue;
                if (!itemsByTag.TryGetValue(tag, out var item)) continue;

                if (!TryCreateOverall3DMaterial(item, out var material, out var isTransparent)) continue;

                m.Material = material;
                m.IsTransparent = isTransparent;
            }

            view.InvalidateRender();
        }

        /// <summary>
        /// Unions the combined AABB of every 3D shape item that has a tag in Data[2]. Returns
        /// false, with all bounds left at their defaults, when no box is found.
        /// </summary>
        private bool TryGetOverall3DBounds(out Report3DBounds bounds)
        {
            bounds = new Report3DBounds();
            bool first = false;

            foreach (var item in AllItems.Where(IsReport3DShapeItem))
            {
                string tag = item.Data.Count > 2 ? item.Data[2] ?? "" : "";
                if (string.IsNullOrWhiteSpace(tag)) continue;

                if (!ShapeBoundsManager.TryGetCombinedAabb(tag, out var box)) continue;

                // The first box seeds the bounds directly, so the default zeros never pull the
                // origin into the union.
                if (!first)
                {
                    bounds.MinX = box.Min.X; bounds.MaxX = box.Max.X;
                    bounds.MinY = box.Min.Y; bounds.MaxY = box.Max.Y;
                    bounds.MinZ = box.Min.Z; bounds.MaxZ = box.Max.Z;
                    first = true;
                    continue;
                }

                bounds.MinX = Math.Min(bounds.MinX, box.Min.X);
                bounds.MaxX = Math.Max(bounds.MaxX, box.Max.X);
                bounds.MinY = Math.Min(bounds.MinY, box.Min.Y);
                bounds.MaxY = Math.Max(bounds.MaxY, box.Max.Y);
                bounds.MinZ = Math.Min(bounds.MinZ, box.Min.Z);
                bounds.MaxZ = Math.Max(bounds.MaxZ, box.Max.Z);
            }

            return first;
        }

        /// <summary>
        /// Finds the first saved view whose trimmed name matches, ignoring case. It rebuilds the
        /// camera from that view, keeping the saved pose and widening the far plane. It returns
        /// false and leaves the camera unchanged when there is no match or the look vector is
        /// degenerate.
        /// </summary>
        private bool TryApplySavedOverall3DCamera(Viewport3DX view, string savedViewName)
        {
            if (view == null || string.IsNullOrWhiteSpace(savedViewName))
                return false;

            var views = reportsetWindow.LoadSavedCameraViews();
            var saved = views.FirstOrDefault(x =>
                string.Equals(x.Name?.Trim(), savedViewName.Trim(), StringComparison.OrdinalIgnoreCase));

            if (saved == null)
                return false;

            var position = new Point3D(saved.PositionX, saved.PositionY, saved.PositionZ);
            var look = new Vector3D(saved.LookX, saved.LookY, saved.LookZ);
            var up = new Vector3D(saved.UpX, saved.UpY, saved.UpZ);

            // 구버전 저장값 방어:
            // LookX/Y/Z가 0이면 PivotX/Y/Z로 재계산
            if (look.Length <= 1e-6 && saved.HasPivot)
            {
                // The pivot-derived look vector's length is the camera-to-pivot distance, and that
                // distance later drives the far-plane size.
                look = new Point3D(saved.PivotX, saved.PivotY, saved.PivotZ) - position;
            }

            if (look.Length <= 1e-6)
                return false;

            // A zero-length up vector falls back to +Y so the camera still has a defined roll.
            if (up.Length <= 1e-6)
                up = new Vector3D(0, 1, 0);

            // 세이브 저장된지 한참된 카메라는 나중에 만든 도면 일부가 보이지 않는 문제가 있어
            // 리포트 출력용 카메라는 저장된 위치/방향은 따르되, 최신 도면 전체 길이 기준으로
            // Far Plane만 넉넉하게 보정합니다.
            double reportFarPlaneDistance = GetOverall3DReportFarPlaneDistance(look.Length);
            // The near plane is floored at 0.001. If it is not below the far plane, it becomes
            // 0.1% of far. For example, far 1000 and a saved near of 5000 gives near 1.
            double reportNearPlaneDistance = Math.Max(saved.NearPlaneDistance, 0.001);
            if (reportNearPlaneDistance >= reportFarPlaneDistance)
            {
                reportNearPlaneDistance = Math.Max(0.001, reportFarPlaneDistance * 0.001);
            }

            // Any Projection other than "Orthographic", including null, produces a perspective
            // camera. The orthographic width is floored at 0.1 and the field of view is clamped to
            // 1–120 degrees.
            if (string.Equals(saved.Projection, "Orthographic", StringComparison.OrdinalIgnoreCase))
            {
                view.Camera = new OrthographicCamera
                {
                    Position = position,
                    LookDirection = look,
                    UpDirection = up,
                    Width = Math.Max(saved.OrthographicWidth, 0.1),
                    NearPlaneDistance = reportNearPlaneDistance,
                    FarPlaneDistance = reportFarPlaneDistance
                };
            }
            else
            {
                view.Camera = new PerspectiveCamera
                {
                    Position = position,
                    LookDirection = look,
                    UpDirection = up,
                    FieldOfView = Math.Max(1.0, Math.Min(120.0, saved.FieldOfView)),
                    NearPlaneDistance = reportNearPlaneDistance,
                    FarPlaneDistance = reportFarPlaneDistance
                };
            }

            // Uses the same field-of-view lock and zoom limits as ZoomFitOverall3D.
            view.IsChangeFieldOfViewEnabled = false;
            view.ZoomDistanceLimitNear = 0;
            view.ZoomDistanceLimitFar = 100000;

            // The layout is updated before the render is invalidated, so the next frame uses the
            // new camera at its current size.
            view.UpdateLayout();
            view.InvalidateRender();
            return true;
        }

        /// <summary>
        /// Far plane is the largest of 1000, the project setting in UserSetItem.Data[621], and 20
        /// times the camera distance. For example, a distance of 80 with the setting at 1000 gives
        /// max(1000, 1000, 1600) = 1600.
        /// </summary>
        private static double GetOverall3DReportFarPlaneDistance(double cameraDistance)
        {
            double detailReportFarPlane = 1000.0;
            if (AppSettings.GlobalProjectData.UserSetItem.Data.Count > 621)
            {
                string farPlaneText = AppSettings.GlobalProjectData.UserSetItem.Data[621]?.Trim() ?? "";
                // Parses with the invariant culture first, then with the current culture, so both
                // "1500.5" and a locale-formatted number are accepted.
                if (!double.TryParse(farPlaneText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out detailReportFarPlane) &&
                    !double.TryParse(farPlaneText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out detailReportFarPlane))
                {
                    // A failed TryParse sets its out value to 0, so the default must be restored
                    // here.
                    detailReportFarPlane = 1000.0;
                }
            }

            // 세이브 저장된지 오래된 카메라도 신규 도면 전체가 보이도록 항상 넉넉하게 보정합니다.
            return Math.Max(1000.0, Math.Max(detailReportFarPlane, cameraDistance * 20.0));
        }

        /// <summary>
        /// Places a perspective camera along a fixed direction for the named view, at a distance
        /// where the bounding sphere fits the narrower of the two fields of view. An unknown name
        /// gives a diagonal view. Nothing happens when there are no bounds.
        /// </summary>
        private void ZoomFitOverall3D(Viewport3DX view, string viewName, double margin = 1.15)
        {
            if (view == null) return;
            if (!TryGetOverall3DBounds(out var bounds)) return;

            double extX = bounds.ExtX;
            double extY = bounds.ExtY;
            double extZ = bounds.ExtZ;
            var center = bounds.Center;

            double viewW = Math.Max(1, view.ActualWidth);
            double viewH = Math.Max(1, view.ActualHeight);
            double aspect = viewW / viewH;

            // Uses a 20-degree vertical field of view when the current camera is not perspective.
            double verticalFovDeg = (view.Camera as PerspectiveCamera)?.FieldOfView ?? 20.0;
            double fovRad = verticalFovDeg * Math.PI / 180.0;
            // Derives the horizontal field of view from the vertical one and the aspect ratio.
            // With 20 degrees vertical and aspect 2: tan 10° ≈ 0.176, times 2 gives 0.353, atan
            // gives ≈19.4°, so about 38.9° horizontal.
            double horizontalFovRad = 2.0 * Math.Atan(Math.Tan(fovRad * 0.5) * aspect);

            Vector3D dir;
            Vector3D up;

            switch (viewName)
            {
                case "South":
                    dir = new Vector3D(0, 0, -1);
                    up = new Vector3D(0, 1, 0);
                    break;
                case "North":
                    dir = new Vector3D(0, 0, 1);
                    up = new Vector3D(0, 1, 0);
                    break;
                case "West":
                    dir = new Vector3D(1, 0, 0);
                    up = new Vector3D(0, 1, 0);
                    break;
                case "East":
                    dir = new Vector3D(-1, 0, 0);
                    up = new Vector3D(0, 1, 0);
                    break;
                case "Top":
                    dir = new Vector3D(0, -1, 0);
                    up = new Vector3D(0, 0, -1);
                    break;
                default:
                    dir = new Vector3D(-1.0, -0.75, -1.0);
                    dir.Normalize();
                    up = new Vector3D(0, 1, 0);
                    break;
            }

            // The radius is half the box diagonal, floored at 0.25 so a flat or point-sized model
            // still gets a nonzero distance.
            double radius = 0.5 * Math.Sqrt(extX * extX + extY * extY + extZ * extZ);
            radius = Math.Max(radius, 0.25);

            // Takes the smaller of the full vertical and horizontal angles, and the next line
            // halves it. For example, radius 10 with 20° usable: 10 / sin 10° ≈ 57.6, and times
            // 1.15 gives ≈ 66.2.
            double usableHalfAngle = Math.Min(fovRad, horizontalFovRad);
            double distance = radius / Math.Sin(usableHalfAngle * 0.5) * margin;

            // Moves back from the center against the view direction, so the look vector below
            // equals dir × distance and points at the center.
            var position = new Point3D(
                center.X - dir.X * distance,
                center.Y - dir.Y * distance,
                center.Z - dir.Z * distance);

            var lookDir = new Vector3D(
                center.X - position.X,
                center.Y - position.Y,
                center.Z - position.Z);

            // Near is 1% of the distance, at least 0.01. Far is at least 1000. For distance 66.2
            // and radius 10: near ≈ 0.66, far = max(1000, 266.2) = 1000.
            view.Camera = new PerspectiveCamera
            {
                Position = position,
                LookDirection = lookDir,
                UpDirection = up,
                FieldOfView = verticalFovDeg,
                NearPlaneDistance = Math.Max(0.01, distance * 0.01),
                FarPlaneDistance = Math.Max(1000.0, distance + radius * 20.0)
            };

            // 마우스 휠 사용할 때 Ortho Camera로 바뀌지 않게 하기 위함
            view.IsChangeFieldOfViewEnabled = false;
            view.ZoomDistanceLimitNear = 0;
            view.ZoomDistanceLimitFar = 100000;

            view.UpdateLayout();
            view.InvalidateRender();
        }

        /// <summary>
        /// Starts the async export on the dispatcher at Render priority, then pumps a nested
        /// DispatcherFrame. The caller waits here while the export's awaits keep running. Any
        /// exception yields null.
        /// </summary>
        private BitmapSource Capture3D_Offscreen_Blocking(DrawingItem vdruItem, int pixelW, int pixelH, string viewName = "South")
        {
            BitmapSource result = null;
            var frame = new DispatcherFrame();

            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    result = await ExportShapeRenderedImage3DCore(vdruItem, viewName, pixelW, pixelH);
                }
                catch
                {
                    result = null;
                }
                finally
                {
                    // Clearing Continue in finally ends PushFrame on both success and failure;
                    // without it the caller would never return.
                    frame.Continue = false;
                }
            }, DispatcherPriority.Render);

            Dispatcher.PushFrame(frame);
            return result;
        }

        /// <summary>
        /// Measures and arranges the element at the target size, then renders it at 96 DPI so one
        /// DIP equals one pixel. The result is frozen so it can cross threads.
        /// </summary>
        private static BitmapSource RenderElementToBitmap(FrameworkElement element, int w, int h)
        {
            element.Measure(new Size(w, h));
            element.Arrange(new Rect(0, 0, w, h));
            element.UpdateLayout();

            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(element);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// The output takes the base bitmap's pixel size, and the overlay is stretched to that same
        /// rectangle. It is drawn second, so it sits on top.
        /// </summary>
        private static BitmapSource ComposeBitmaps(BitmapSource baseBmp, BitmapSource overlayBmp)
        {
            int w = baseBmp.PixelWidth;
            int h = baseBmp.PixelHeight;

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawImage(baseBmp, new Rect(0, 0, w, h));
                dc.DrawImage(overlayBmp, new Rect(0, 0, w, h));
            }

            var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Samples five pixels: the center, and the points halfway to each edge. Each one counts as
        /// black-like when fully transparent, when all BGRA channels are below 8, or when reading
        /// it fails.
        /// </summary>
        private static bool LooksMostlyBlack(BitmapSource bmp)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight;

            var pts = new (int x, int y)[]
            {
                (w/2, h/2), (w/2, h/4), (w/2, 3*h/4), (w/4, h/2), (3*w/4, h/2)
            };

            int blackLikeCount = 0;

            foreach (var (x, y) in pts)
            {
                var px = new byte[4];
                try
                {
                    bmp.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);

                    // Pixel format is Pbgra32 (BGRA order)
                    byte b = px[0];
                    byte g = px[1];
                    byte r = px[2];
                    byte a = px[3];

                    // "All transparent" and "near-black" should BOTH count as black-like.
                    if (a == 0 || (r < 8 && g < 8 && b < 8))
                        blackLikeCount++;
                }
                catch
                {
                    blackLikeCount++;
                }
            }

            // Four of five samples are needed. For example, three dark samples and two colored
            // ones returns false.
            return blackLikeCount >= 4;
        }

        // 렌더 준비(UI 비지 않는 폴링) + 슬림 서명 재사용
        private async Task<BitmapSource> CaptureWhenReadyAsync(Viewport3DX view, Canvas overlay, int pixelW, int pixelH, int timeoutMs = 4000, int maxTries = 240, CancellationToken cancellationToken = default)
        {
            // 1) 강제 한 번 그림 요청
            try { view.InvalidateRender(); } catch { }

            // Each try yields to the dispatcher, waits about one 60 Hz frame, then renders the
            // viewport. Polling stops at maxTries or timeoutMs, whichever comes first.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            byte[] lastSig = null;
            int stableCount = 0;
            BitmapSource lastGoodBmp = null;

            for (int attempt = 0; attempt < maxTries && sw.ElapsedMilliseconds < timeoutMs; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // 2) UI에 숨 돌릴 시간
                await Dispatcher.Yield(DispatcherPriority.Render);

                // 3) 프레임 간 간격
                await Task.Delay(16);

                // 4) 다음 턱 Dispatcher: 3D 캡처
                BitmapSource bmp3d = null;

                // 렌더 핸들 준비만으로는 black frame이 잡히므로 WPF visual tree의 pixel sample을 확인한다.
                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // A viewport that is unloaded, has no render context or has zero size
                        // leaves bmp3d null, so the try is skipped without changing the stability
                        // state.
                        if (view == null || !view.IsLoaded) return;

                        var rh = view.RenderHost;
                        if (rh == null || rh.RenderContext == null) return;
                        if (view.ActualWidth <= 0 || view.ActualHeight <= 0) return;

                        bmp3d = view.RenderBitmap(); // VisualTreeHelper.RenderBitmap 안됨

                        // CrossThread 가드/향후 UI 이송 대비
                        bmp3d?.Freeze();
                    }
                    catch (Exception)
                    {
                        bmp3d = null;
                    }
                }, DispatcherPriority.Render);

                // 여기부터는 현재 프레임의 bmp3d만 사용(타이밍 클로저 문제 방지)
                if (bmp3d != null)
                {
                    // Black frames reset the signature history, so a viewport that is still black
                    // can never be reported as stable.
                    if (LooksMostlyBlack(bmp3d))
                    {
                        // 검정은 안정화로 인정하지 않고 계속 폴링
                        lastSig = null;
                        stableCount = 0;
                    }
                    else
                    {
                        // Stored before the signature check, so the timeout fallback uses the
                        // newest non-black frame even if it never settled.
                        lastGoodBmp = bmp3d;

                        // 5) 슬림 시그니처 계산 (전체 스캔 금지)
                        byte[] sig;
                        try
                        {
                            sig = SampleSignature(bmp3d);
                        }
                        catch
                        {
                            // A failed signature skips this frame and leaves stableCount and
                            // lastSig as they were.
                            continue;
                        }

                        // 6) 변화 없으면 안정화 카운터 증가
                        if (SignatureEquals(sig, lastSig))
                        {
                            // Since lastSig starts null, three identical non-black frames in a row
                            // are needed: the first sets lastSig, the next two raise the count to
                            // 2.
                            stableCount++;
                        }
                        else
                        {
                            stableCount = 0;
                        }
                        lastSig = sig;

                        // 2프레임 연속 변화 없으면 안정화로 간주(조정 가능)
                        if (stableCount >= 2)
                        {
                            // The overlay is rendered at the requested pixel size, and
                            // ComposeBitmaps then stretches it onto the 3D frame's own size.
                            var overlayBmp = RenderElementToBitmap(overlay, pixelW, pixelH);
                            return ComposeBitmaps(bmp3d, overlayBmp);
                        }
                    }
                }
            }

            // Cancellation after the loop throws instead of returning the fallback frame.
            cancellationToken.ThrowIfCancellationRequested();

            // 타임아웃 시 마지막 좋은 프레임이라도 반환 (프리뷰에서 검정 방지)
            if (lastGoodBmp != null)
            {
                var overlayBmp = RenderElementToBitmap(overlay, pixelW, pixelH);
                return ComposeBitmaps(lastGoodBmp, overlayBmp);
            }

            // Null means no non-black frame was captured before the tries or the time ran out.
            return null;
        }

        // 전체 픽셀 스캔 대신 "표본(Sampling)"으로 시그니처 생성
        private static byte[] SampleSignature(BitmapSource bmp)
        {
            // Thirteen sample points spread over the center, the thirds, the quarters and the
            // eighths give a 52-byte signature without a full-image scan.
            int w = bmp.PixelWidth, h = bmp.PixelHeight;

            var pts = new (int x, int y)[]
            {
                (w/2, h/2),   // 중앙
                (w/2, h/3),   // 상중앙
                (w/2, 2*h/3), // 하중앙
                (w/3, h/2),   // 좌중앙
                (2*w/3, h/2), // 우중앙

                (w/4, h/4), (3*w/4, h/4), // 상단쪽 좌우
                (w/4, 3*h/4), (3*w/4, 3*h/4), // 하단쪽 좌우
                (w/8, h/2),   // 더 가로로
                (7*w/8, h/2),
                (w/2, h/8),   // 더 세로로
                (w/2, 7*h/8),
            };

            // 픽셀 포맷: Pbgra32 (4바이트)
            var signature = new byte[pts.Length * 4];
            var buf = new byte[4];

            for (int i = 0; i < pts.Length; i++)
            {
                // Clamping keeps points like 7w/8 in range on tiny images. A zero-width or
                // zero-height bitmap makes Clamp throw, and the caller's catch handles that.
                int x = System.Math.Clamp(pts[i].x, 0, w - 1);
                int y = System.Math.Clamp(pts[i].y, 0, h - 1);

                bmp.CopyPixels(new Int32Rect(x, y, 1, 1), buf, 4, 0);

                // 슬라이스 합칠 때 unsafe 없이 안전한 방식
                Buffer.BlockCopy(buf, 0, signature, i * 4, 4);
            }

            return signature;
        }

        // 슬라이스 비교
        private static bool SignatureEquals(byte[] a, byte[] b)
        {
            // A null side never matches, so the first frame after a reset always starts the count
            // at zero.
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        private void ConditionGridsInitial(
            out System.Collections.ObjectModel.ObservableCollection<NozzleConditionRow> inletRows,
            out System.Collections.ObjectModel.ObservableCollection<NozzleConditionRow> outletRows)
        {
            inletRows = new System.Collections.ObjectModel.ObservableCollection<NozzleConditionRow>();
            outletRows = new System.Collections.ObjectModel.ObservableCollection<NozzleConditionRow>();
        }
        
        /// <summary>
        /// Slots 3 to 22 hold nozzle tags. A leading "i" means inlet and "o" means outlet,
        /// case-sensitive; any other tag is skipped. For idx 3, height comes from 2013 or else
        /// 1013, pressure drop from 2113 or else 1113, and base level from 1033.
        /// </summary>
        private void ConditionGridsAddRows(
            DrawingItem item,
            System.Collections.ObjectModel.ObservableCollection<NozzleConditionRow> inletRows,
            System.Collections.ObjectModel.ObservableCollection<NozzleConditionRow> outletRows)
        {
            for (int idx = 3; idx <= 22; idx++)
            {
                string nozTag = SafeGet(item, idx);
                if (string.IsNullOrWhiteSpace(nozTag) || nozTag == "<empty>") continue;

                bool isI = nozTag.StartsWith("i");
                bool isO = nozTag.StartsWith("o");
                if (!isI && !isO) continue;

                // Drops the one-letter prefix, so "iFEED" becomes "FEED"; a bare "i" gives an
                // empty name.
                string varName = nozTag.Length > 1 ? nozTag.Substring(1).Trim() : "";
                string height = PickUserThenRaw(item, idx + 2010, idx + 1010);
                string dp = PickUserThenRaw(item, idx + 2110, idx + 1110);
                // Base level has no user fallback, so a missing slot puts the "<empty>" text into
                // the row.
                string baseLevel = SafeGet(item, idx + 1030);

                var row = new NozzleConditionRow
                {
                    NozzleTag = varName,
                    NozzleHeight = height,
                    NozzlePressureDrop = dp,
                    BaseLiquidLevel = baseLevel
                };

                if (isI) inletRows.Add(row);
                else outletRows.Add(row);
            }
        }

        // Nozzle 조건표
        private Section MakeNozzleConditionTable(
            string sectionTitle,
            IEnumerable<NozzleConditionRow> rows,
            double totalWidth)
        {
            // Column weights 39, 20, 20 and 20 add up to 99, so the four widths fill totalWidth
            // exactly.
            double[] widths = {
                totalWidth * 39.0 / 99.0,
                totalWidth * 20.0 / 99.0,
                totalWidth * 20.0 / 99.0,
                totalWidth * 20.0 / 99.0
            };

            // A title row spans the full width above the column headings. The unit labels are read
            // directly from UserSetItem.Data[1017] and [1002], so that list must be longer than
            // 1017.
            var header = new List<ReportGridRow>
            {
                new ReportGridRow(new[] { totalWidth }, new[] { sectionTitle }, isHeader: true, verticalPadding: 3),
                new ReportGridRow(
                    widths,
                    new[] { "Stream Name", $"Nozzle \nHeight [{AppSettings.GlobalProjectData.UserSetItem.Data[1017]}]", $"Nozzle Press. \nDrop [{AppSettings.GlobalProjectData.UserSetItem.Data[1002]}]", "Base Liquid \nLevel" },
                    isHeader: true)
            };

            // Null row fields render as empty cells.
            var bodyRows = rows.Select(row =>
                new ReportGridRow(
                    widths,
                    new[] { row.NozzleTag ?? "", row.NozzleHeight ?? "", row.NozzlePressureDrop ?? "", row.BaseLiquidLevel ?? "" })
            ).ToList();

            return MakeReportGridSection(header, bodyRows);
        }

        // 유형별 포트폴리오용
        private int CountByPrefix(string prefix)
        {
            // Counts items whose Data[1] starts with the prefix. The match is case-sensitive and
            // only items with more than two Data entries are considered.
            return AllItems.Count(i => i.Data.Count > 2 && !string.IsNullOrEmpty(i.Data[1]) && i.Data[1].StartsWith(prefix));
        }

        /// <summary>
        /// Returns at least 1, so zero matching items still yields 1.
        /// </summary>
        private int CountOrOne(string prefix) => Math.Max(1, CountByPrefix(prefix));

        /// <summary>
        /// Disposes the previous scope under the lock before storing the new one, so two scopes are
        /// never held at once.
        /// </summary>
        private void SetActivePreviewScope(ReportBuildScope scope)
        {
            lock (_previewScopeLock)
            {
                _activePreviewScope?.Dispose();
                _activePreviewScope = scope;
            }
        }

        /// <summary>
        /// Takes the scope out under the lock but disposes it outside, so a slow or failing Dispose
        /// neither holds the lock nor propagates.
        /// </summary>
        private void DisposeActivePreviewScope()
        {
            ReportBuildScope scopeToDispose = null;
            lock (_previewScopeLock)
            {
                scopeToDispose = _activePreviewScope;
                _activePreviewScope = null;
            }

            try { scopeToDispose?.Dispose(); } catch { }
        }

        /// <summary>
        /// Clears items and detaches the data context and effects manager before Dispose. Each step
        /// swallows its own exception so the later steps still run.
        /// </summary>
        private static void DisposeOffscreenViewport(Viewport3DX view)
        {
            if (view == null) return;

            try { view.Items.Clear(); } catch { }

            try { view.DataContext = null; } catch { }
            try { view.EffectsManager = null; } catch { }

            try
            {
                view.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Cancels the build token, the preview token and the preview writer, then disposes the
        /// active scope. Each call is isolated, so one failure does not stop the rest.
        /// </summary>
        private void CancelReportBuild()
        {
            try { _buildCts?.Cancel(); } catch { }
            try { _previewCts?.Cancel(); } catch { }
            try { _previewWriter?.CancelAsync(); } catch { }

            DisposeActivePreviewScope();
        }

        private void CancelReportBuildAndClose()
        {
            // The flag is set before cancelling, so it is already true by the time the
            // cancellation is observed.
            _closeOnCancel = true;
            CancelReportBuild();
        }


    /// <summary>
    /// Page sizes in DIPs: A4 is 210×297 mm and A3 is 297×420 mm.
    /// </summary>
    private static readonly Size A4Portrait = new Size(MmToDip(210), MmToDip(297));
    private static readonly Size A3Portrait = new Size(MmToDip(297), MmToDip(420));

        // 3D 이미지뿐 아니라, 포트폴리오 이미지 등 "대형 BitmapSource" 생성 경로에서
        // 압축률/메모리 사용량을 공통 정책으로 제어

        private static (int pixelW, int pixelH) GetReport3DCaptureSize(
    double displayW,
    double displayH,
    double scale = 2.0,
    int maxSide = 1000)
        {
            // Sizes are floored at 1 and scaled, and the long side is capped at maxSide with the
            // aspect kept, never going below 10 pixels. For example, 600×400 at scale 2 gives
            // 1200×800; the ratio 1000/1200 then gives 1000×667.
            displayW = Math.Max(1, displayW);
            displayH = Math.Max(1, displayH);

            int pixelW = (int)Math.Ceiling(displayW * scale);
            int pixelH = (int)Math.Ceiling(displayH * scale);

            int longSide = Math.Max(pixelW, pixelH);
            if (longSide > maxSide)
            {
                double ratio = (double)maxSide / longSide;
                pixelW = Math.Max(10, (int)Math.Round(pixelW * ratio));
                pixelH = Math.Max(10, (int)Math.Round(pixelH * ratio));
            }

            return (pixelW, pixelH);
        }

        /// <summary>
        /// Static, so these lists are shared by every reportWindow instance and keep their entries
        /// across windows.
        /// </summary>
        private static readonly List<IDisposable> _pumpCurveXpsKeep = new();
        private static readonly List<Uri> _pumpCurveXpsKeepUris = new();
    }
}
