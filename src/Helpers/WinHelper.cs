using HelixToolkit.Wpf.SharpDX;
using OBLELIX.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using static OBLELIX.Helpers.Viewport3DCommonHelper;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// Window plumbing shared by the item windows, the workbooks and the main window: the
    /// project dirty flag, dialog display, window placement, 3D viewport set-up and teardown, and
    /// the design-criteria combo boxes.
    /// </summary>
    public static class WinHelper
    {
        private const string EmptyValue = "<empty>";

        public static MainWindow MainWin { get; set; }

        // ------------------------------------------------------------------
        // Dirty tracking
        // ------------------------------------------------------------------

        /// <summary>True once anything in the project changed after the last open or save.</summary>
        public static bool IsDirty { get; set; }

        /// <summary>The reason (the calling member when none is given) is written to the developer
        /// window's dirty log when it is open.</summary>
        public static void MarkDirty([CallerMemberName] string reason = "")
        {
            IsDirty = true;
            WriteDirtyLog("DIRTY", reason);
        }

        public static void MarkClean(string reason)
        {
            IsDirty = false;
            WriteDirtyLog("CLEAN", reason);
        }

        private static void WriteDirtyLog(string state, string reason)
        {
            var app = Application.Current;
            if (app == null || !app.Dispatcher.CheckAccess()) return;
            foreach (var dev in app.Windows.OfType<DeveloperWindow>())
                dev.AppendDirtyLog($"[{DateTime.Now:HH:mm:ss.fff}] {state} {reason}");
        }

        // ------------------------------------------------------------------
        // Dialogs
        // ------------------------------------------------------------------

        private const int WM_SETCURSOR = 0x0020;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int HTERROR = -2;

        /// <summary>
        /// Shows the window modally. A click on the disabled owner while it is open shakes the
        /// dialog instead of doing nothing.
        /// </summary>
        public static bool? ShowDialogWithShake(Window dialog)
        {
            if (dialog.Owner == null)
            {
                var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog)
                            ?? (Window)MainWin;
                if (owner != null && owner != dialog && owner.IsLoaded) dialog.Owner = owner;
            }

            HwndSource source = null;
            HwndSourceHook hook = (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                // A click on a window disabled by a modal dialog arrives as WM_SETCURSOR with the
                // HTERROR hit test and the mouse message in the high word.
                if (msg == WM_SETCURSOR)
                {
                    long lp = lParam.ToInt64();
                    if ((short)(lp & 0xFFFF) == HTERROR && ((lp >> 16) & 0xFFFF) == WM_LBUTTONDOWN && dialog.IsVisible)
                        ShakeWindow(dialog);
                }
                return IntPtr.Zero;
            };
            if (dialog.Owner != null)
            {
                source = PresentationSource.FromVisual(dialog.Owner) as HwndSource;
                source?.AddHook(hook);
            }
            try
            {
                return dialog.ShowDialog();
            }
            finally
            {
                source?.RemoveHook(hook);
            }
        }

        /// <summary>Moves the window left and right around its position and puts it back.</summary>
        public static void ShakeWindow(Window window, double amplitude = 10, int shakes = 4, int durationMs = 400)
        {
            if (window == null || shakes <= 0 || durationMs <= 0) return;
            double left = window.Left;
            if (double.IsNaN(left)) return;

            var anim = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(durationMs), FillBehavior = FillBehavior.Stop };
            double step = durationMs / (shakes * 2.0);
            for (int i = 0; i < shakes * 2; i++)
            {
                double offset = (i % 2 == 0 ? amplitude : -amplitude) * (1.0 - (double)i / (shakes * 2));
                anim.KeyFrames.Add(new LinearDoubleKeyFrame(left + offset, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(step * (i + 0.5)))));
            }
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(left, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(durationMs))));
            anim.Completed += (_, __) => window.Left = left;
            window.BeginAnimation(Window.LeftProperty, anim);
        }

        // ------------------------------------------------------------------
        // Window placement
        // ------------------------------------------------------------------

        /// <summary>Keys under which the position of a global (non-item) window is kept; the
        /// other windows pass their number directly (401 palette, 402 settings dialogs, 403 pipe
        /// settings, 405 table settings, 406 find, 407 3D view).</summary>
        public static class SaveKey
        {
            public const int WinPos3DPalette = 408;
        }

        // Positions live for the session: global windows by key, item windows by window type.
        private static readonly Dictionary<int, Point> _globalPositions = new();
        private static readonly Dictionary<string, Point> _itemWindowPositions = new(StringComparer.Ordinal);

        /// <summary>
        /// Puts the window where it was last closed under this key, or else centres it on the
        /// owner. Either way it is kept on the owner's screen.
        /// </summary>
        public static void SetGlobalWindowOpenPosition(Window owner, Window window, int key)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            Size size = EstimatedSize(window);
            Point pos;
            if (!_globalPositions.TryGetValue(key, out pos))
            {
                Rect o = OwnerBounds(owner);
                pos = new Point(o.Left + (o.Width - size.Width) / 2, o.Top + (o.Height - size.Height) / 2);
            }
            PlaceInWorkArea(window, pos, size);
        }

        /// <summary>Records the window position under the key whenever it moves or closes.</summary>
        public static void HookSaveForGlobalWindow(Window window, int key)
        {
            void Save()
            {
                if (window.WindowState == WindowState.Normal && !double.IsNaN(window.Left) && !double.IsNaN(window.Top))
                    _globalPositions[key] = new Point(window.Left, window.Top);
            }
            window.LocationChanged += (_, __) => Save();
            window.Closing += (_, __) => Save();
        }

        /// <summary>
        /// Item windows reopen where the last window of the same kind was left; the first one
        /// opens centred horizontally on the owner, <paramref name="topOffset"/> pixels below its
        /// top edge.
        /// </summary>
        public static void SetWindowOpenPosition(Window owner, Window window, DrawingItem item, double topOffset)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            Size size = EstimatedSize(window);
            if (!_itemWindowPositions.TryGetValue(window.GetType().Name, out Point pos))
            {
                Rect o = OwnerBounds(owner);
                pos = new Point(o.Left + (o.Width - size.Width) / 2, o.Top + topOffset);
            }
            PlaceInWorkArea(window, pos, size);
        }

        /// <summary>
        /// Saves the item window's position for its kind, at most once per
        /// <paramref name="debounceMs"/> while it is dragged, and once more when it closes.
        /// </summary>
        public static void HookSaveForItemWindow(Window window, DrawingItem item, int debounceMs = 120)
        {
            string key = window.GetType().Name;
            var timer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(Math.Max(1, debounceMs))
            };
            void Save()
            {
                timer.Stop();
                if (window.WindowState == WindowState.Normal && !double.IsNaN(window.Left) && !double.IsNaN(window.Top))
                    _itemWindowPositions[key] = new Point(window.Left, window.Top);
            }
            timer.Tick += (_, __) => Save();
            window.LocationChanged += (_, __) => { timer.Stop(); timer.Start(); };
            window.Closing += (_, __) => Save();
        }

        private static Size EstimatedSize(Window window)
        {
            double w = !double.IsNaN(window.Width) ? window.Width : window.ActualWidth > 0 ? window.ActualWidth : 400;
            double h = !double.IsNaN(window.Height) ? window.Height : window.ActualHeight > 0 ? window.ActualHeight : 300;
            return new Size(w, h);
        }

        private static Rect OwnerBounds(Window owner)
        {
            if (owner == null || double.IsNaN(owner.Left) || owner.ActualWidth <= 0)
                return SystemParameters.WorkArea;
            if (owner.WindowState == WindowState.Maximized)
                return SystemParameters.WorkArea;
            return new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
        }

        private static void PlaceInWorkArea(Window window, Point pos, Size size)
        {
            Rect area = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                 SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            window.Left = Math.Max(area.Left, Math.Min(pos.X, area.Right - Math.Min(size.Width, area.Width)));
            window.Top = Math.Max(area.Top, Math.Min(pos.Y, area.Bottom - Math.Min(size.Height, area.Height)));
        }

        // ------------------------------------------------------------------
        // AvalonDock
        // ------------------------------------------------------------------

        /// <summary>
        /// Calls <paramref name="onClosed"/> once when the document holding <paramref name="view"/>
        /// is closed. The returned action removes the subscription.
        /// </summary>
        public static Action HookAvalonDockDocumentClosed(Xceed.Wpf.AvalonDock.DockingManager dockingManager, FrameworkElement view, Action onClosed)
        {
            if (dockingManager == null || view == null) return () => { };

            EventHandler<Xceed.Wpf.AvalonDock.DocumentClosedEventArgs> handler = null;
            handler = (_, e) =>
            {
                object content = e?.Document?.Content;
                bool mine = ReferenceEquals(content, view)
                            || (content is DependencyObject d && view.IsDescendantOf(d));
                if (!mine) return;
                dockingManager.DocumentClosed -= handler;
                onClosed?.Invoke();
            };
            dockingManager.DocumentClosed += handler;
            return () => dockingManager.DocumentClosed -= handler;
        }

        // ------------------------------------------------------------------
        // 3D viewports of the item windows
        // ------------------------------------------------------------------

        /// <summary>The two controllers made for an item window's viewport.</summary>
        public sealed class ViewCubeAndProjection
        {
            public ViewCubeController ViewCubeController { get; init; }
            public ProjectionModeController ProjectionModeController { get; init; }
            public ViewCubeController ViewCube => ViewCubeController;
            public ProjectionModeController Projection => ProjectionModeController;

            public void Deconstruct(out ViewCubeController viewCube, out ProjectionModeController projection)
            {
                viewCube = ViewCubeController;
                projection = ProjectionModeController;
            }
        }

        /// <summary>
        /// Builds the view cube and the perspective/orthographic switch of an item window. The
        /// projection chosen is kept in the item at <paramref name="orthoDataIndex"/> ("true" for
        /// orthographic; 438 for equipment, 532 for pipes) and marks the project dirty.
        /// </summary>
        public static ViewCubeAndProjection CreateViewCubeAndProjection(
            Viewport3DX view1,
            Viewport3DX viewCubeView,
            ButtonBase btnPerspective,
            ButtonBase btnOrthographic,
            Func<string> getCurrentFace,
            Action<string> applyFaceView,
            Func<DrawingItem> getCurrentItem,
            int orthoDataIndex,
            Action<bool> switchProjection,
            string logTag = "ProjectionModeController_Click")
        {
            var viewCube = new ViewCubeController(view1, viewCubeView, face => applyFaceView?.Invoke(face),
                () => Viewport3DCommonHelper.TryGetActualHelixPivot(view1, out var pivot) ? pivot : (Point3D?)null);
            viewCube.Initialize();

            var projection = new ProjectionModeController(
                view1, btnPerspective, btnOrthographic, getCurrentFace, face => applyFaceView?.Invoke(face),
                isOrtho =>
                {
                    DrawingItem item = getCurrentItem?.Invoke();
                    if (item?.Data == null || item.Data.Count <= orthoDataIndex) return;
                    item.Data[orthoDataIndex] = isOrtho ? "true" : "false";
                    MarkDirty($"{logTag} ({(item.Data.Count > 2 ? item.Data[2] : "")})");
                },
                isOrtho => switchProjection?.Invoke(isOrtho));
            DrawingItem current = getCurrentItem?.Invoke();
            projection.Initialize(current?.Data != null && current.Data.Count > orthoDataIndex
                && string.Equals(current.Data[orthoDataIndex], "true", StringComparison.OrdinalIgnoreCase));

            return new ViewCubeAndProjection { ViewCubeController = viewCube, ProjectionModeController = projection };
        }

        /// <summary>
        /// Releases the 3D resources of a window when it closes: the camera timer, the two
        /// controllers, the overlay, the viewports' scenes and, when a key is given, the effects
        /// manager held in the window's resources under that key.
        /// </summary>
        public static void HookDispose3DResources(
            Window owner,
            Viewport3DX view1,
            Viewport3DX viewCubeView,
            ViewCubeController viewCubeController,
            ProjectionModeController projectionModeController,
            Canvas overlayCanvas,
            DispatcherTimer cameraPosTimer,
            string effectsManagerFieldName = null)
        {
            owner.Closed += (_, __) =>
            {
                cameraPosTimer?.Stop();
                viewCubeController?.Dispose();
                projectionModeController?.Dispose();
                overlayCanvas?.Children.Clear();
                foreach (var vp in new[] { view1, viewCubeView })
                {
                    if (vp == null) continue;
                    vp.Items.Clear();
                    vp.Dispose();
                }
                if (!string.IsNullOrEmpty(effectsManagerFieldName) && owner.Resources.Contains(effectsManagerFieldName))
                {
                    object em = owner.Resources[effectsManagerFieldName];
                    owner.Resources.Remove(effectsManagerFieldName);
                    (em as IDisposable)?.Dispose();
                }
            };
        }

        /// <summary>
        /// Once the window has loaded, gives the viewport the mouse bindings of the main 3D view
        /// (left drag rotates, middle or Shift+left drag pans, wheel zooms, double middle click
        /// zooms to extents) and then runs <paramref name="activateExistingWindow"/>.
        /// </summary>
        public static void SetupViewportInputBindingsOnLoaded(Window window, Viewport3DX viewport, Action activateExistingWindow = null)
        {
            void Setup()
            {
                viewport.InputBindings.Clear();
                viewport.InputBindings.Add(new MouseBinding(ViewportCommands.Rotate, new MouseGesture(MouseAction.LeftClick)));
                viewport.InputBindings.Add(new MouseBinding(ViewportCommands.Pan, new MouseGesture(MouseAction.MiddleClick)));
                viewport.InputBindings.Add(new MouseBinding(ViewportCommands.Pan, new MouseGesture(MouseAction.LeftClick, ModifierKeys.Shift)));
                viewport.InputBindings.Add(new MouseBinding(ViewportCommands.ZoomExtents, new MouseGesture(MouseAction.MiddleDoubleClick)));
                viewport.IsZoomEnabled = true;
                activateExistingWindow?.Invoke();
            }

            if (window.IsLoaded) { Setup(); return; }
            RoutedEventHandler onLoaded = null;
            onLoaded = (_, __) => { window.Loaded -= onLoaded; Setup(); };
            window.Loaded += onLoaded;
        }

        // ------------------------------------------------------------------
        // Combo sources
        // ------------------------------------------------------------------

        /// <summary>Head combinations of vertical drums and columns (Data[994]).</summary>
        public static readonly IReadOnlyList<string> DrumHeadTypes =
            (from top in new[] { "Ellip", "Hemi", "Flat" }
             from bottom in new[] { "Ellip", "Hemi", "Flat", "Cone" }
             select $"Top {top} Bottom {bottom}").ToList();

        public static void ApplyComboSource(MatrixRow row, IEnumerable<string> source)
        {
            if (row == null) return;
            row.UseCombo = true;
            row.ComboSource = (source ?? Enumerable.Empty<string>()).ToList();
        }

        // Design criteria: every kind keeps its criteria as a JSON array in the project settings
        // item; the entry property named here is the type an item picks. The pipe criteria are
        // read at 3001 by ResultCriteriaHighlightHelper as well.
        private static readonly Dictionary<string, (int DataIndex, string TypeProperty)> CriteriaSources = new(StringComparer.OrdinalIgnoreCase)
        {
            ["pipe"] = (3001, "LineType"),
            ["pump"] = (3002, "Type"),
            ["flow"] = (3003, "Type"),
            ["cvlv"] = (3004, "Type"),
            ["hexr"] = (3005, "Type"),
            ["hets"] = (3006, "Type"),
        };

        /// <summary>"&lt;empty&gt;" first, then the types of the kind's criteria in their order.</summary>
        public static List<string> GetCriteriaTypes(string kind)
        {
            var result = new List<string> { EmptyValue };
            if (!CriteriaSources.TryGetValue(kind, out var src)) return result;
            var data = AppSettings.GlobalProjectData.UserSetItem?.Data;
            string json = data != null && data.Count > src.DataIndex ? data[src.DataIndex] : null;
            if (string.IsNullOrWhiteSpace(json) || json.Trim() == EmptyValue) return result;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;
                foreach (var e in doc.RootElement.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Object) continue;
                    foreach (var p in e.EnumerateObject())
                    {
                        if (!string.Equals(p.Name, src.TypeProperty, StringComparison.OrdinalIgnoreCase)) continue;
                        string type = p.Value.ValueKind == JsonValueKind.String ? NormalizeCriteriaType(p.Value.GetString()) : EmptyValue;
                        if (type != EmptyValue && !result.Contains(type, StringComparer.OrdinalIgnoreCase)) result.Add(type);
                        break;
                    }
                }
            }
            catch (JsonException)
            {
            }
            return result;
        }

        /// <summary>Blank, null and "&lt;empty&gt;" give "&lt;empty&gt;"; anything else is trimmed.</summary>
        public static string NormalizeCriteriaType(string value)
        {
            string s = (value ?? "").Trim();
            return s.Length == 0 || string.Equals(s, EmptyValue, StringComparison.OrdinalIgnoreCase) ? EmptyValue : s;
        }

        public static void ApplyPipeTypeComboSource(MatrixRow row) => ApplyCriteriaComboSource(row, "pipe");
        public static void ApplyHetsTypeComboSource(MatrixRow row) => ApplyCriteriaComboSource(row, "hets");
        public static void ApplyHexrTypeComboSource(MatrixRow row) => ApplyCriteriaComboSource(row, "hexr");
        public static void ApplyCvlvTypeComboSource(MatrixRow row) => ApplyCriteriaComboSource(row, "cvlv");
        public static void ApplyFlowTypeComboSource(MatrixRow row) => ApplyCriteriaComboSource(row, "flow");

        private static void ApplyCriteriaComboSource(MatrixRow row, string kind)
        {
            ApplyComboSource(row, GetCriteriaTypes(kind));
            row?.ComboValueToDisplay?.Clear();
            row?.ComboDisplayToValue?.Clear();
        }

        public static void SyncLineTypeComboBoxFromData(DrawingItem item, ComboBox comboBox, bool markDirtyIfChanged, string reason)
            => SyncCriteriaComboBox("pipe", item, comboBox, 216, markDirtyIfChanged, reason);

        public static void SyncHetsTypeComboBoxFromData(DrawingItem item, ComboBox comboBox, bool markDirtyIfChanged, string reason)
            => SyncCriteriaComboBox("hets", item, comboBox, 991, markDirtyIfChanged, reason);

        public static void SyncHexrTypeComboBoxFromData(DrawingItem item, ComboBox comboBox, int dataIndex, bool markDirtyIfChanged, string reason)
            => SyncCriteriaComboBox("hexr", item, comboBox, dataIndex, markDirtyIfChanged, reason);

        public static bool SavePipeTypeFromComboBox(DrawingItem item, ComboBox comboBox, string reason)
            => SaveCriteriaComboBox(item, comboBox, 216, reason);

        public static bool SaveHetsTypeFromComboBox(DrawingItem item, ComboBox comboBox, string reason)
            => SaveCriteriaComboBox(item, comboBox, 991, reason);

        public static bool SaveHexrTypeFromComboBox(DrawingItem item, ComboBox comboBox, int dataIndex, string reason)
            => SaveCriteriaComboBox(item, comboBox, dataIndex, reason);

        /// <summary>
        /// Fills the combo box with the kind's criteria types and selects the item's type. A type
        /// whose criteria no longer exist is reset to "&lt;empty&gt;"; that change marks the
        /// project dirty when <paramref name="markDirtyIfChanged"/> is set.
        /// </summary>
        private static void SyncCriteriaComboBox(string kind, DrawingItem item, ComboBox comboBox, int dataIndex, bool markDirtyIfChanged, string reason)
        {
            if (comboBox == null) return;
            List<string> types = GetCriteriaTypes(kind);
            comboBox.ItemsSource = types;
            if (item?.Data == null || item.Data.Count <= dataIndex) { comboBox.SelectedItem = EmptyValue; return; }

            string stored = NormalizeCriteriaType(item.Data[dataIndex]);
            string match = types.FirstOrDefault(t => string.Equals(t, stored, StringComparison.OrdinalIgnoreCase)) ?? EmptyValue;
            if (!string.Equals(item.Data[dataIndex], match, StringComparison.Ordinal))
            {
                item.Data[dataIndex] = match;
                if (markDirtyIfChanged) MarkDirty(reason);
            }
            comboBox.SelectedItem = match;
        }

        /// <summary>Writes the selected type into the item; true when the stored type changed.</summary>
        private static bool SaveCriteriaComboBox(DrawingItem item, ComboBox comboBox, int dataIndex, string reason)
        {
            if (item?.Data == null || comboBox == null || item.Data.Count <= dataIndex) return false;
            string selected = NormalizeCriteriaType(comboBox.SelectedItem as string);
            if (string.Equals(NormalizeCriteriaType(item.Data[dataIndex]), selected, StringComparison.Ordinal)) return false;
            item.Data[dataIndex] = selected;
            MarkDirty(reason);
            return true;
        }

        // ------------------------------------------------------------------
        // Pipe fittings (prnn window)
        // ------------------------------------------------------------------

        /// <summary>True for the "Fitting" choice, where the fittings are listed one by one.</summary>
        public static bool IsFittingMethod(string method)
            => string.Equals((method ?? "").Trim(), "Fitting", StringComparison.OrdinalIgnoreCase);

        /// <summary>One line of the modeled-elbow list: elbows of one angle and r/D.</summary>
        public class ModeledElbow317SummaryRow
        {
            public string Item { get; set; }
            public string Unit { get; set; }
            public string Quantity { get; set; }
        }

        /// <summary>
        /// Counts the elbows that 3D routing saved in Data[317] by angle and r/D. Old entries that
        /// hold only an angle count with r/D 1.5, as in the line calculation.
        /// </summary>
        public static List<ModeledElbow317SummaryRow> ReadModeledElbowSummaryRows317(DrawingItem item)
        {
            var elbows = new List<(double Angle, double RD)>();
            string raw = item?.Data != null && item.Data.Count > 317 ? item.Data[317] : null;
            if (!string.IsNullOrWhiteSpace(raw) && raw.Trim() != EmptyValue)
            {
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var e in doc.RootElement.EnumerateArray())
                        {
                            if (e.ValueKind == JsonValueKind.Number) { elbows.Add((e.GetDouble(), 1.5)); continue; }
                            if (e.ValueKind != JsonValueKind.Object) continue;
                            double? angle = null, rd = null;
                            foreach (var p in e.EnumerateObject())
                            {
                                if (p.Value.ValueKind != JsonValueKind.Number) continue;
                                if (p.Name.Equals("Angle", StringComparison.OrdinalIgnoreCase)) angle = p.Value.GetDouble();
                                else if (p.Name.Equals("rD", StringComparison.OrdinalIgnoreCase) || p.Name.Equals("RadiusOverDiameter", StringComparison.OrdinalIgnoreCase)) rd = p.Value.GetDouble();
                            }
                            if (angle.HasValue) elbows.Add((angle.Value, rd is > 0 ? rd.Value : 1.5));
                        }
                    }
                }
                catch (JsonException)
                {
                }
            }

            return elbows
                .Where(e => e.Angle > 0.001)
                .GroupBy(e => (Angle: Math.Round(Math.Min(e.Angle, 180), 3), RD: Math.Round(e.RD, 3)))
                .OrderByDescending(g => g.Key.Angle).ThenBy(g => g.Key.RD)
                .Select(g => new ModeledElbow317SummaryRow
                {
                    Item = string.Format(CultureInfo.InvariantCulture, "Elbow {0:0.###}° (r/D {1:0.###})", g.Key.Angle, g.Key.RD),
                    Unit = "ea",
                    Quantity = g.Count().ToString(CultureInfo.InvariantCulture)
                })
                .ToList();
        }

        /// <summary>
        /// States how the equivalent length follows from the fittings choice (Data[14]): listed
        /// fittings, or the straight length scaled by the chosen factor F as in the line
        /// calculation.
        /// </summary>
        public static void RefreshEqLengthDefineTextBlock(TextBlock textBlock, DrawingItem item)
        {
            if (textBlock == null) return;
            string method = item?.Data != null && item.Data.Count > 14 ? (item.Data[14] ?? "").Trim() : "";
            if (IsFittingMethod(method))
                textBlock.Text = "Leq = L + Σ Leq(fittings)";
            else if (double.TryParse(method, NumberStyles.Float, CultureInfo.InvariantCulture, out double f))
                textBlock.Text = string.Format(CultureInfo.InvariantCulture, "Leq = L × (1 + (0.347·√D[in] + 0.216) × {0:0.###})", f);
            else
                textBlock.Text = "";
        }
    }
}
