using OBLELIX.Models;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OBLELIX;

/// <summary>Bridges the sandboxed AI to one exact PES monitor and emits native pointer and keyboard input.</summary>
internal sealed class PesDesktopBridge
{
    internal sealed record ScreenFrame(string DataUrl, int Width, int Height);

    private static readonly object AiInputSync = new();
    /// <summary>
    /// Static, so held keys from every bridge instance are tracked and released together under the
    /// same lock.
    /// </summary>
    private static readonly Dictionary<(ushort VirtualKey, ushort Scan, uint Flags), Input> AiHeldKeys = new();
    private string? _runDocumentRevision;
    private readonly nint _owner;
    private readonly RectI _monitor;
    private readonly int _imageWidth;
    private readonly int _imageHeight;
    private Canvas? _placementCanvas;
    private static uint _aiHeldMouse;
    private PesPipeSnapshot? _pipeSnapshot;
    [DllImport("user32.dll")] private static extern nint GetLastActivePopup(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd); [DllImport("user32.dll")] private static extern bool IsWindowEnabled(nint hwnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd); [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId); [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags); [DllImport("user32.dll")] private static extern nint WindowFromPhysicalPoint(PointI point);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd); [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd); [DllImport("user32.dll", SetLastError = true)] private static extern bool SetPhysicalCursorPos(int x, int y);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", SetLastError = true)] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd); [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj); [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj); [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(nint dest, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);

    /// <summary>
    /// Clears any pipe snapshot from an earlier run. A state_id from another run can then never
    /// pass.
    /// </summary>
    internal (string Revision, string Name) BeginDocumentRun() => System.Windows.Application.Current.Dispatcher.Invoke(() =>
    {
        MainWindow main = (MainWindow)System.Windows.Application.Current.MainWindow!;
        main.BeginAiDocumentRun();
        _pipeSnapshot = null;
        _runDocumentRevision = main.AiDocumentRevision;
        return (_runDocumentRevision, main.AiDocumentName);
    });

    private void CheckRunDocument()
    {
        // Until a run or UI document is bound, the document check is skipped.
        if (_runDocumentRevision == null) return;
        if (System.Windows.Application.Current.Dispatcher.Invoke(() =>
            System.Windows.Application.Current.MainWindow is not MainWindow main || main.AiDocumentRevision != _runDocumentRevision))
            throw new InvalidOperationException("AI actions stopped because the active file changed. Submit your request again in the new file.");
    }
    private int Width => _monitor.Right - _monitor.Left;
    private int Height => _monitor.Bottom - _monitor.Top;
    private readonly uint _processId = (uint)Environment.ProcessId;
    private readonly Dictionary<string, (string Type, string? SymbolId)> _placementChoices = new(StringComparer.Ordinal);
    internal PesDesktopBridge(nint owner)
    {
        _owner = owner;
        using var dpi = new PhysicalDpiScope();
        _monitor = ReadMonitor();
        if (Width <= 0 || Height <= 0) throw new InvalidOperationException("Could not read the monitor dimensions.");
        // Shrinks the longest side to at most 1600 pixels and never upscales. For example,
        // 3840x2160 uses scale 0.41667 and gives 1600x900, while 1280x1024 keeps scale 1.
        double scale = Math.Min(1D, 1600D / Math.Max(Width, Height));
        _imageWidth = Math.Max(1, (int)Math.Round(Width * scale)); _imageHeight = Math.Max(1, (int)Math.Round(Height * scale));
        EnsureReady(CancellationToken.None, false);
    }

    internal async Task<JsonElement> ExecuteHmbPasteAsync(string tool, JsonElement call, CancellationToken token)
    {
        try
        {
            string raw = call.GetProperty("arguments").GetString() ?? "{}";
            using var doc = JsonDocument.Parse(raw); var args = doc.RootElement.Clone();
            // InvokeAsync yields a DispatcherOperation wrapping the paste Task. The first await
            // gets that Task and the second awaits the paste itself.
            return JsonSerializer.SerializeToElement(await await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                EnsureReady(token); if (System.Windows.Application.Current.MainWindow is not MainWindow main || new WindowInteropHelper(main).Handle != _owner || !main.IsEnabled)
                    throw new InvalidOperationException("The PES main window is unavailable.");
                // The readiness callback lets the paste recheck focus and document between its own
                // steps.
                return main.ExecuteAiHmbPasteAsync(tool, args, token, () => EnsureReady(token));
            }));
        }
        catch (PesHmbPasteValidationException ex) { return JsonSerializer.SerializeToElement(new { status = "hmb_paste_rejected", exit_code = 0, message = ex.Message }); }
        catch (JsonException) { return JsonSerializer.SerializeToElement(new { status = "hmb_paste_rejected", exit_code = 0, message = "Invalid JSON arguments." }); }
    }

    /// <summary>Returns a fresh read-only background-run snapshot after checking PES and document identity.</summary>
    internal async Task<JsonElement> ReadRunStatusAsync(CancellationToken token) => await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
    {
        EnsureReady(token);
        if (System.Windows.Application.Current.MainWindow is not MainWindow main || new WindowInteropHelper(main).Handle != _owner || !main.IsEnabled)
            throw new InvalidOperationException("The PES main window is unavailable.");
        return JsonSerializer.SerializeToElement(LineCalculation.GetRunStatusReport(main.AllItems, true));
    });

    /// <summary>Runs one workbook read/clear/paste tool and returns direct PES UI paste evidence.</summary>
    internal async Task<JsonElement> ExecuteWorkbookPasteAsync(string tool, JsonElement call, CancellationToken token)
    {
        string raw = call.GetProperty("arguments").GetString() ?? "{}";
        using var doc = JsonDocument.Parse(raw); var args = doc.RootElement.Clone();
        return JsonSerializer.SerializeToElement(await await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            EnsureReady(token); if (System.Windows.Application.Current.MainWindow is not MainWindow main || new WindowInteropHelper(main).Handle != _owner || !main.IsEnabled)
                throw new InvalidOperationException("The PES main window is unavailable.");
            if (tool == "get_workbook_data") return main.ReadAiWorkbookDataAsync(args, token, () => EnsureReady(token));
            return main.ExecuteAiWorkbookPasteAsync(tool, args, token, () => EnsureReady(token));
        }));
    }

    internal ScreenFrame Capture(CancellationToken token)
    {
        // Physical-pixel DPI mode keeps GetDC, BitBlt and _monitor in the same unscaled
        // coordinates.
        using var dpi = new PhysicalDpiScope();
        EnsureReady(token, true); nint screen = GetDC(0); if (screen == 0) throw new Win32Exception();
        nint memory = 0, bitmap = 0, old = 0;
        try
        {
            memory = CreateCompatibleDC(screen); bitmap = CreateCompatibleBitmap(screen, Width, Height);
            if (memory == 0 || bitmap == 0) throw new Win32Exception();
            // SelectObject reports failure as either null or HGDI_ERROR (-1), so both values are
            // treated as failure.
            old = SelectObject(memory, bitmap); if (old == 0 || old == new nint(-1)) throw new Win32Exception();
            // 0x40CC0020 is SRCCOPY combined with CAPTUREBLT, so layered windows are included in
            // the copy. The source offset selects just this monitor from the screen DC.
            if (!BitBlt(memory, 0, 0, Width, Height, screen, _monitor.Left, _monitor.Top, 0x40CC0020)) throw new Win32Exception();
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            var visual = new DrawingVisual(); using (var drawing = visual.RenderOpen())
                drawing.DrawImage(source, new Rect(0, 0, _imageWidth, _imageHeight));
            var scaled = new RenderTargetBitmap(_imageWidth, _imageHeight, 96, 96, PixelFormats.Pbgra32); scaled.Render(visual);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(scaled));
            using var stream = new MemoryStream(); encoder.Save(stream); token.ThrowIfCancellationRequested();
            return new ScreenFrame("data:image/png;base64," + Convert.ToBase64String(stream.ToArray()), _imageWidth, _imageHeight);
        }
        finally
        {
            // The original bitmap is put back before the DC and bitmap are deleted, because a
            // bitmap still selected into a DC cannot be freed.
            if (old != 0 && old != new nint(-1)) SelectObject(memory, old);
            if (bitmap != 0) DeleteObject(bitmap); if (memory != 0) DeleteDC(memory); ReleaseDC(0, screen);
        }
    }

    internal string[] GetPlacementChoices(CancellationToken token) => System.Windows.Application.Current.Dispatcher.Invoke(() =>
    {
        EnsureReady(token);
        if (System.Windows.Application.Current.MainWindow is not MainWindow main || new WindowInteropHelper(main).Handle != _owner || !main.IsEnabled)
            throw new InvalidOperationException("Could not read the PES shape placement catalog.");
        // Rebuilt on every call. Shape placement and begin_shape accept only keys from the most
        // recent catalog read, and are rejected before the first read.
        _placementChoices.Clear();
        string[] prefixes = ["batl", "opcc", "pump", "bran", "vdru", "hdru", "colu", "comp", "hets", "hexr", "tank", "cvlv", "flow", "mvlv", "chek", "stra", "redu"];
        Dictionary<string, ShapeDefinition> shapes = ShapeDefinition.LoadFromJson("Data/shapes.json");
        foreach (string prefix in prefixes)
        {
            var keys = shapes.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray();
            foreach (string key in keys) _placementChoices[key] = (key, null);
            // The bare prefix is an alias for the first key in case-insensitive order. It is only
            // added when at least one shape matches.
            if (keys.Length > 0) _placementChoices[prefix] = (keys[0], null);
        }
        foreach (var user in main.ProjectUserShapes.Values)
            if (prefixes.Contains(user.BaseType, StringComparer.OrdinalIgnoreCase))
                _placementChoices["user:" + user.SymbolId] = (user.ShapeType, user.SymbolId);
        if (_placementChoices.Count == 0) throw new InvalidOperationException("No shape definitions are available for placement.");
        return _placementChoices.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
    });

    private MainWindow PlacementWindow(CancellationToken token)
    {
        EnsureReady(token);
        if (System.Windows.Application.Current.MainWindow is not MainWindow main || new WindowInteropHelper(main).Handle != _owner || !main.IsEnabled)
            throw new InvalidOperationException("The PES main window is unavailable.");
        // The canvas is bound on first use. Any later canvas switch rejects the rest of the
        // request.
        _placementCanvas ??= main.AiPlacementCanvas;
        if (_placementCanvas != main.AiPlacementCanvas)
            throw new InvalidOperationException("The active Flowsheet changed. Start a new AI request.");
        return main;
    }

    internal object ReadPlacementState(CancellationToken token)
        => System.Windows.Application.Current.Dispatcher.Invoke(
            () => PlacementWindow(token).GetAiPlacementState());

    internal object[] ReadPlacementCatalog(CancellationToken token) => System.Windows.Application.Current.Dispatcher.Invoke(() =>
    {
        var main = PlacementWindow(token);
        return _placementChoices.Select(pair => main.GetAiPlacementDefinition(
            pair.Key, pair.Value.Type, pair.Value.SymbolId)).ToArray();
    });

    internal async Task<JsonElement> PlaceShapeAsync(JsonElement action, CancellationToken token)
    {
        string choice = action.GetProperty("shape").GetString() ?? "";
        if (!_placementChoices.TryGetValue(choice, out var selected)) throw new InvalidOperationException("Unknown placement shape: " + choice);
        double x = action.GetProperty("x").GetDouble(), y = action.GetProperty("y").GetDouble();
        string? requestedTag = action.TryGetProperty("tag", out var tagValue) && tagValue.ValueKind == JsonValueKind.String
            ? tagValue.GetString() : null;
        return await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => JsonSerializer.SerializeToElement(
            PlacementWindow(token).PlaceAiShapeDirect(choice, selected.Type, selected.SymbolId, x, y, requestedTag, token)));
    }

    internal void BindUiDocument(MainWindow main) => _runDocumentRevision = main.AiDocumentRevision;

    internal static nint ActivateUiWindow(MainWindow main)
    {
        PesAiInputControl.RequireDesktopControl();
        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
        nint target = new WindowInteropHelper(main).Handle;
        // Open PES dialogs and other owned visible windows disable the owner.
        // Move focus to the topmost eligible one while staying in the document.
        for (int depth = 0; depth < 16; depth++)
        {
            nint popup = GetLastActivePopup(target);
            // Follows the chain of last active popups to the topmost visible, non-minimized one.
            // The depth limit of 16 bounds the walk if the chain cycles.
            if (popup == nint.Zero || popup == target || !IsWindowVisible(popup) || IsIconic(popup)) break;
            target = popup;
        }
        // A disabled target means a modal is open. In that case the last visible, enabled WPF
        // window owned (directly or through owners) by main is used.
        if (!IsWindowEnabled(target))
        {
            Window? modal = System.Windows.Application.Current.Windows.OfType<Window>().LastOrDefault(w =>
                !ReferenceEquals(w, main) && w.IsVisible && w.IsEnabled && w.WindowState != WindowState.Minimized && UiOwnedBy(w, main));
            if (modal != null) target = new WindowInteropHelper(modal).Handle;
        }
        GetWindowThreadProcessId(target, out uint processId);
        // Focus is only ever given to an enabled window of this process.
        if (target == nint.Zero || (int)processId != Environment.ProcessId || !IsWindowEnabled(target))
            throw new InvalidOperationException("No available PES window could be activated.");
        SetForegroundWindow(target);
        return target;
    }

    private static bool UiOwnedBy(Window child, Window main)
    {
        for (var owner = child.Owner; owner != null; owner = owner.Owner)
            if (owner == main) return true;
        return false;
    }

    internal static nint ReadUiForeground() => GetForegroundWindow();

    internal void CheckUiWindow(nint expected, CancellationToken token)
    {
        EnsureReady(token, true);
        if (GetForegroundWindow() != expected)
            throw new InvalidOperationException("The active window changed after the screenshot was captured. Capture the screen again.");
    }

    internal async Task ExecuteAsync(JsonElement action, CancellationToken token)
    {
        EnsureReady(token, true);
        string type = action.GetProperty("type").GetString() ?? "";
        switch (type)
        {
            case "begin_shape":
                string label = action.GetProperty("shape").GetString() ?? "";
                if (!_placementChoices.TryGetValue(label, out var selected))
                    throw new InvalidOperationException("The shape is not in the current palette catalog: " + label);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    EnsureReady(token);
                    if (System.Windows.Application.Current.MainWindow is not MainWindow main
                        || new WindowInteropHelper(main).Handle != _owner || !main.IsEnabled)
                        throw new InvalidOperationException("Could not start placement mode in the PES main window.");
                    main.BeginAiShapeClickPlacement(selected.Type, selected.SymbolId);
                });
                break;
            case "wait": await Task.Delay(800, token); break;
            case "move": Move(action.GetProperty("x").GetInt32(), action.GetProperty("y").GetInt32(), token); break;
            case "click": case "double_click":
                string button = action.TryGetProperty("button", out var buttonProp) ? buttonProp.GetString() ?? "left" : "left";
                if (button is not ("left" or "right" or "middle")) throw new InvalidOperationException("This mouse button is not supported.");
                int x = action.GetProperty("x").GetInt32(), y = action.GetProperty("y").GetInt32();
                // The second click goes to the same point after a short pause. Move revalidates
                // it, so the double click stops if the target window changed in between.
                Move(x, y, token); await ClickAsync(button, token); if (type == "double_click") { await Task.Delay(65, token); Move(x, y, token); await ClickAsync(button, token); }
                break;
            case "keypress": await PressKeysAsync(action.GetProperty("keys").EnumerateArray().Select(k => k.GetString() ?? "").ToArray(), token); break;
            case "type":
                string text = action.GetProperty("text").GetString() ?? "";
                // The limit is checked before CRLF is folded to LF, so it counts the raw
                // characters.
                if (text.Length > 4000) throw new InvalidOperationException("The text exceeds the maximum number of characters per input.");
                string normalized = text.Replace("\r\n", "\n");
                for (int index = 0; index < normalized.Length; index++)
                {
                    // Readiness is rechecked before every character, so typing stops part-way if
                    // focus, file or monitor changes.
                    char character = normalized[index]; EnsureReady(token);
                    if (character is '\n' or '\r') await PressKeysAsync(["ENTER"], token);
                    else if (character == '\t') await PressKeysAsync(["TAB"], token);
                    else
                    {
                        // Flag 0x4 sends the UTF-16 unit as a Unicode character and 0x6 adds
                        // key-up. Characters outside the basic plane therefore go out as two
                        // separate surrogate units, and no layout-dependent virtual key is
                        // involved.
                        Send(new Input { Type = 1, Data = new InputUnion { Keyboard = new KeyInput { Scan = character, Flags = 0x4 } } });
                        Send(new Input { Type = 1, Data = new InputUnion { Keyboard = new KeyInput { Scan = character, Flags = 0x6 } } });
                        await Task.Delay(2, token);
                    }
                }
                break;
            case "scroll": Move(action.GetProperty("x").GetInt32(), action.GetProperty("y").GetInt32(), token); int sx = action.GetProperty("scroll_x").GetInt32(), sy = action.GetProperty("scroll_y").GetInt32(); Scroll(sx, true, token); Scroll(sy, false, token); break;
            case "drag":
                var path = action.GetProperty("path").EnumerateArray().ToArray();
                // Every point is validated before the button goes down. An invalid path therefore
                // never leaves a press behind.
                if (path.Length is < 2 or > 200) throw new InvalidOperationException("The drag path length is invalid.");
                foreach (var p in path) ValidatePoint(p.GetProperty("x").GetInt32(), p.GetProperty("y").GetInt32(), token);
                Move(path[0].GetProperty("x").GetInt32(), path[0].GetProperty("y").GetInt32(), token); Mouse(0x0002);
                try
                {
                    for (int i = 1; i < path.Length; i++)
                    {
                        int ax = path[i - 1].GetProperty("x").GetInt32(), ay = path[i - 1].GetProperty("y").GetInt32();
                        int bx = path[i].GetProperty("x").GetInt32(), by = path[i].GetProperty("y").GetInt32();
                        // Each segment is split into steps of about 12 pixels along its longer
                        // axis, with between 1 and 150 steps. For example, a move of 30 by 5
                        // pixels gives ceil(30 / 12) = 3 steps.
                        int steps = Math.Clamp((int)Math.Ceiling(Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay)) / 12.0), 1, 150);
                        for (int s = 1; s <= steps; s++) { Move(ax + (bx - ax) * s / steps, ay + (by - ay) * s / steps, token); await Task.Delay(12, token); }
                    }
                }
                finally { Mouse(0x0004); }
                break;
            case "screenshot": break;
            default: throw new InvalidOperationException("Unsupported Computer Use action: " + type);
        }
        // Settling pause after every action, including screenshot, before the next capture or
        // action.
        await Task.Delay(180, token);
    }

    internal async Task PressKeysAsync(string[] keys, CancellationToken token)
    {
        if (keys.Length is 0 or > 5) throw new InvalidOperationException("The key combination length is invalid.");
        // Aliases such as CTRL and CONTROL collapse to one code, so a key is never pressed twice.
        // The order given is kept as the press order.
        var codes = keys.Select(KeyCode).Distinct().ToArray();
        // Rejects the left and right Windows keys (0x5B, 0x5C), F10 (0x79), F11 (0x7A) and F12
        // (0x7B) in any combination.
        if (codes.Contains<ushort>(0x5B) || codes.Contains<ushort>(0x5C) || codes.Contains<ushort>(0x7A) || codes.Contains<ushort>(0x7B) || codes.Contains<ushort>(0x79))
            throw new InvalidOperationException("AI cannot execute developer or system shortcuts.");
        if (codes.Contains<ushort>(0x12)) // Alt
        {
            // With Alt held, this rejects Tab, F4, Escape and Space, which are the window
            // switching, closing and system-menu chords.
            if (codes.Contains<ushort>(0x09) || codes.Contains<ushort>(0x73) || codes.Contains<ushort>(0x1B) || codes.Contains<ushort>(0x20))
                throw new InvalidOperationException("Application switching or closing shortcuts are not supported.");
        }
        if (codes.Contains<ushort>(0x11))
        {
            // With Ctrl held, this rejects Escape and Ctrl+Alt+Delete.
            if (codes.Contains<ushort>(0x1B) || (codes.Contains<ushort>(0x12) && codes.Contains<ushort>(0x2E)))
                throw new InvalidOperationException("System switching key combinations are not supported.");
        }
        var held = new List<ushort>();
        try
        {
            // A key is added to held only after its down event was sent, so the finally block
            // releases exactly what went down.
            foreach (ushort code in codes) { EnsureReady(token); Key(code, false); held.Add(code); }
            await Task.Delay(45, token);
        }
        finally { foreach (ushort code in held.AsEnumerable().Reverse()) Key(code, true); }
        await Task.Delay(100, token);
    }

    private async Task ClickAsync(string button, CancellationToken token)
    { EnsureReady(token); uint down = button == "left" ? 0x2u : button == "right" ? 0x8u : 0x20u; Mouse(down); try { await Task.Delay(40, token); } finally { Mouse(down << 1); } }
    private void Scroll(int amount, bool horizontal, CancellationToken token)
    { if (amount == 0) return; EnsureReady(token); int clicks = Math.Clamp((int)Math.Ceiling(Math.Abs((double)amount) / 100.0), 1, 10); int delta = Math.Sign(amount) * clicks * 120 * (horizontal ? 1 : -1); Mouse(horizontal ? 0x1000u : 0x800u, (uint)delta); }

    private void Move(int x, int y, CancellationToken token)
    { var p = ValidatePoint(x, y, token); MovePhysicalInput(p.X, p.Y); }
    private PointI ValidatePoint(int x, int y, CancellationToken token)
    {
        EnsureReady(token);
        if (x < 0 || y < 0 || x >= _imageWidth || y >= _imageHeight) throw new InvalidOperationException("The AI coordinates are outside the captured screen.");
        // Scales a screenshot coordinate back to physical pixels on the captured monitor. The long
        // cast stops x * Width from overflowing. For example, a 3840x2160 monitor gives a 1600x900
        // image, and x = 800 maps to Left + 800 * 3840 / 1600 = Left + 1920.
        var p = new PointI { X = _monitor.Left + (int)((long)x * Width / _imageWidth), Y = _monitor.Top + (int)((long)y * Height / _imageHeight) };
        nint window = WindowFromPhysicalPoint(p); uint pid; GetWindowThreadProcessId(window, out pid);
        // Rejects points with no window under them and points whose window belongs to another
        // process, checked again on every move.
        if (window == 0 || pid != _processId) throw new InvalidOperationException("Execution stopped because an action targeted a window outside PES or an invalid window.");
        return p;
    }

    private void EnsureReady(CancellationToken token, bool requireDesktop = false)
    {
        PesAiInputControl.CheckBeforeInput(false);
        CheckRunDocument();
        token.ThrowIfCancellationRequested();
        if (!IsWindow(_owner)) throw new InvalidOperationException("The PES window has been closed.");
        // Background tasks only need the process, file and owner checks. Foreground, minimized and
        // monitor checks apply to desktop input or when not in the background.
        if (!requireDesktop && PesAiInputControl.IsBackgroundTask) return;
        if (requireDesktop) PesAiInputControl.RequireDesktopControl();
        if (IsIconic(_owner)) throw new InvalidOperationException("The PES window has been closed or minimized.");
        nint foreground = GetForegroundWindow(); GetWindowThreadProcessId(foreground, out uint pid);
        if (pid != _processId) throw new InvalidOperationException("Execution stopped because focus moved away from the PES work window.");
        // Read under physical DPI so the rectangle is in the same units as the one stored in the
        // constructor.
        using var dpi = new PhysicalDpiScope();
        var monitor = ReadMonitor();
        // Flag 2 is MONITOR_DEFAULTTONEAREST. A foreground PES window on another monitor would not
        // match the coordinates of the captured image.
        if (MonitorFromWindow(foreground, 2) != MonitorFromWindow(_owner, 2))
            throw new InvalidOperationException("Move the work window to the same monitor as PES, then try again.");
        // The monitor rectangle is compared field by field with the rectangle read at
        // construction. Any move or resolution change invalidates all earlier screenshot
        // coordinates.
        if (!monitor.Equals(_monitor)) throw new InvalidOperationException("The monitor position or resolution changed. Try again.");
    }

    private RectI ReadMonitor()
    { var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() }; if (!GetMonitorInfo(MonitorFromWindow(_owner, 2), ref info)) throw new Win32Exception(); return info.Monitor; }
    private static ushort KeyCode(string value)
    {
        string key = value.ToUpperInvariant();
        if (key.Length == 1 && ((key[0] is >= 'A' and <= 'Z') || (key[0] is >= '0' and <= '9'))) return key[0];
        if (key.StartsWith("F", StringComparison.Ordinal) && int.TryParse(key[1..], out int function) && function is >= 1 and <= 12) return (ushort)(0x6F + function);
        return key switch
        {
            "CTRL" or "CONTROL" => 0x11, "ALT" => 0x12, "SHIFT" => 0x10,
            "ENTER" or "RETURN" => 0x0D, "TAB" => 0x09, "ESC" or "ESCAPE" => 0x1B, "BACK" or "BACKSPACE" => 0x08,
            "DEL" or "DELETE" => 0x2E, "INSERT" => 0x2D, "LEFT" or "ARROWLEFT" => 0x25, "ARROWUP" or "UP" => 0x26, "RIGHT" or "ARROWRIGHT" => 0x27, "DOWN" or "ARROWDOWN" => 0x28,
            "HOME" => 0x24, "END" => 0x23, "PGUP" or "PAGEUP" => 0x21, "PGDN" or "PAGEDOWN" => 0x22, "SPACE" => 0x20,
            "META" or "WIN" or "CMD" or "SUPER" => 0x5B,
            _ => throw new InvalidOperationException("Unsupported key: " + value)
        };
    }
    /// <summary>
    /// Virtual keys 0x21..0x2E include the navigation keys (Page Up through Delete). These are sent
    /// with the extended-key flag so they are not read as their numeric-keypad twins.
    /// </summary>
    private static void Key(ushort code, bool up) { uint extended = code is >= 0x21 and <= 0x2E ? 0x1u : 0u; Send(new Input { Type = 1, Data = new InputUnion { Keyboard = new KeyInput { VirtualKey = code, Flags = extended | (up ? 0x2u : 0u) } } }); }
    private static void Mouse(uint flags, uint data = 0)
    {
        Send(new Input
        {
            Type = 0,
            Data = new InputUnion
            {
                Mouse = new MouseInput { Flags = flags, MouseData = data }
            }
        });
    }

    internal static void WithInputLock(Action action)
    {
        lock (AiInputSync) action();
    }

    private static void Send(Input input)
    {
        lock (AiInputSync)
        {
            // Only key-up and button-up events count as releases. Moves, wheel events and presses
            // all need full control.
            bool releaseKey = input.Type == 1
                ? (input.Data.Keyboard.Flags & 0x0002) != 0
                : input.Data.Mouse.Flags is 0x0004 or 0x0010 or 0x0040;
            PesAiInputControl.CheckBeforeInput(releaseKey);
            // Releases skip the desktop-control requirement, so a held key or button can still be
            // let go after control has been withdrawn.
            if (!releaseKey) PesAiInputControl.RequireDesktopControl();
            SendMarked(input);
            if (input.Type == 1)
            {
                var keyboard = input.Data.Keyboard;
                // The up bit is masked out of the key, so a press and its later release address
                // the same dictionary entry.
                var key = (keyboard.VirtualKey, keyboard.Scan, keyboard.Flags & ~0x0002u);
                if (releaseKey) AiHeldKeys.Remove(key);
                else AiHeldKeys[key] = input;
            }
            else
            {
                uint flags = input.Data.Mouse.Flags;
                // Left/right/middle button balance is tracked as a bit set.
                _aiHeldMouse |= flags & (0x0002u | 0x0008u | 0x0020u);
                // Up flags 0x0004, 0x0010 and 0x0040 shifted right by one are the matching down
                // bits 0x0002, 0x0008 and 0x0020. A release therefore clears exactly the button it
                // belongs to.
                _aiHeldMouse &= ~((flags & 0x0054u) >> 1);
            }
        }
    }

    private static void SendMarked(Input input)
    {
        if (input.Type == 1) input.Data.Keyboard.ExtraInfo = PesAiInputControl.InputMarker;
        else input.Data.Mouse.ExtraInfo = PesAiInputControl.InputMarker;
        if (SendInput(1, [input], Marshal.SizeOf<Input>()) != 1)
            throw new InvalidOperationException("Windows input injection failed. Check PES permissions.");
    }

    internal static void ReleaseAiHeldInputs()
    {
        lock (AiInputSync)
        {
            // Release the most recent key first.
            foreach (var pressed in AiHeldKeys.Values.ToArray().Reverse())
            {
                var release = pressed;
                release.Data.Keyboard.Flags |= 0x0002;
                // Errors are swallowed so every remaining key and button still gets a release
                // attempt. The tracking is cleared either way.
                try { SendMarked(release); } catch { }
            }
            AiHeldKeys.Clear();
            foreach (uint button in new[] { 0x0002u, 0x0008u, 0x0020u })
                if ((_aiHeldMouse & button) != 0)
                {
                    try { SendMarked(new Input { Type = 0, Data = new InputUnion { Mouse = new MouseInput { Flags = button << 1 } } }); }
                    catch { }
                }
            _aiHeldMouse = 0;
        }
    }

    private static void MovePhysicalInput(int x, int y)
    {
        using var dpi = new PhysicalDpiScope();
        int left = GetSystemMetrics(76), top = GetSystemMetrics(77), width = GetSystemMetrics(78), height = GetSystemMetrics(79);
        if (width <= 0 || height <= 0) throw new InvalidOperationException("Invalid virtual desktop size.");
        // Maps a physical pixel onto the 0..65535 absolute range that spans the whole virtual
        // desktop. The added 32768 / width term nudges the point toward the pixel centre. For
        // example, with left 0, width 3840 and x 1920: 1920 * 65536 / 3840 = 32768, plus 32768 /
        // 3840 = 8, gives 32776. The clamp keeps rounding at the far edge inside the valid range.
        int absoluteX = (int)Math.Clamp(((long)x - left) * 65536L / width + 32768 / width, 0, 65535);
        int absoluteY = (int)Math.Clamp(((long)y - top) * 65536L / height + 32768 / height, 0, 65535);
        // 0xC001 is MOVE | ABSOLUTE | VIRTUALDESK, so X and Y are read against the virtual desktop
        // rather than the primary monitor. This matches the metrics read above.
        Send(new Input { Type = 0, Data = new InputUnion { Mouse = new MouseInput { X = absoluteX, Y = absoluteY, Flags = 0xC001 } } });
    }

    private MainWindow PipeMain(CancellationToken token)
    {
        EnsureReady(token);
        if (System.Windows.Application.Current.MainWindow is not MainWindow main
            || new WindowInteropHelper(main).Handle != _owner || !main.IsEnabled)
            throw new PesPipeRejectedException("PES main window is unavailable or a modal window is open.", "connection_rejected");
        return main;
    }

    private static void PipeKeys(JsonElement root, params string[] keys)
    {
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != keys.Length ||
            keys.Any(k => !root.TryGetProperty(k, out _)))
            throw new PesPipeRejectedException("Invalid pipe tool arguments.", "connection_rejected");
    }

    private static string PipeString(JsonElement root, string key)
    {
        var value = root.GetProperty(key);
        if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()) || value.GetString()!.Length > 200)
            throw new PesPipeRejectedException("Invalid pipe ID field: " + key, "connection_rejected");
        return value.GetString()!;
    }

    internal static int PipeBatchActionCost(JsonElement call) => 0;

    internal async Task<JsonElement> ReadFreshPipeStateAsync(CancellationToken token)
    {
        return await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var (state, report) = PipeMain(token).GetAiPipeConnectionState();
            _pipeSnapshot = state;
            return JsonSerializer.SerializeToElement(report);
        });
    }

    private void MovePipePhysical(System.Windows.Point point, CancellationToken token)
    {
        EnsureReady(token);
        using var dpi = new PhysicalDpiScope();
        // The point is in physical pixels, and the monitor's right and bottom edges are exclusive.
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) || point.X < _monitor.Left || point.Y < _monitor.Top || point.X >= _monitor.Right || point.Y >= _monitor.Bottom)
            throw new PesPipeRejectedException("Port is outside the current monitor.", "connection_rejected");
        var physical = new PointI { X = (int)Math.Round(point.X), Y = (int)Math.Round(point.Y) };
        nint obscuring = WindowFromPhysicalPoint(physical);
        // This is stricter than ValidatePoint. The root ancestor must be the owner window itself,
        // so another PES window or a dialog over the port also blocks the move.
        if (obscuring == 0 || GetAncestor(obscuring, 2 /*GA_ROOT*/) != _owner)
            throw new PesPipeRejectedException("Port is obscured by another window. Close or move it before retrying.", "connection_rejected");
        MovePhysicalInput(physical.X, physical.Y);
    }

    private static double RecoveryNumber(JsonElement root, string key)
    {
        var value = root.GetProperty(key);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double number) || !double.IsFinite(number) || number is < 0 or > 10_000_000)
            throw new PesPipeRejectedException("Invalid recovery coordinate: " + key, "connection_rejected");
        return number;
    }

    internal static int MoveBatchActionCost(JsonElement call)
    {
        try
        {
            using var doc = JsonDocument.Parse(call.GetProperty("arguments").GetString() ?? "{}");
            // Costs two per requested move, and a missing moves array counts as two. For example,
            // 5 moves cost 10. Unparsable arguments cost 0 and are rejected later by the tool
            // itself.
            return doc.RootElement.TryGetProperty("moves", out var moves) && moves.ValueKind == JsonValueKind.Array
                ? checked(moves.GetArrayLength() * 2) : 2;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or OverflowException)
        {
            return 0;
        }
    }

    internal async Task<PesPipeToolReply> ExecuteRecoveryToolAsync(string tool, JsonElement call, Action<string, object?> log, CancellationToken token)
    {
        if (tool == "move_shape_group") return await ExecuteShapeGroupMoveAsync(call, log, token);
        if (tool is "get_routing_obstacles") return await ExecuteRecoveryAttemptAsync(tool, call, log, token);
        bool batch = tool == "move_shapes";
        JsonElement[] moves;
        string stateId;
        try
        {
            if (!batch && tool != "move_shape") throw new PesPipeRejectedException("Unknown recovery tool.", "connection_rejected");
            using var doc = JsonDocument.Parse(call.GetProperty("arguments").GetString() ?? "{}");
            var args = doc.RootElement;
            if (batch)
            {
                PipeKeys(args, "state_id", "moves");
                var array = args.GetProperty("moves");
                if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() < 1 || array.GetArrayLength() > 100)
                    throw new PesPipeRejectedException("Supply 1..100 ordered moves. Split larger requests into batches.", "connection_rejected");
                moves = array.EnumerateArray().Select(x => x.Clone()).ToArray();
                foreach (var move in moves) PipeKeys(move, "item_id", "x", "y");
            }
            else { PipeKeys(args, "state_id", "item_id", "x", "y"); moves = [args.Clone()]; }
            stateId = PipeString(args, "state_id");
            // Moves are only accepted against the exact snapshot last handed out. Any read, move
            // or error that replaces or clears the snapshot forces a fresh state request.
            if (_pipeSnapshot == null || stateId != _pipeSnapshot.Id)
                throw new PesPipeRejectedException("Request the latest pipe/obstacle state first.", "connection_rejected");
            foreach (var move in moves)
            {
                PipeString(move, "item_id"); RecoveryNumber(move, "x"); RecoveryNumber(move, "y");
            }
        }
        catch (Exception ex) when (ex is PesPipeRejectedException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return new PesPipeToolReply(JsonSerializer.SerializeToElement(new { status = "recovery_rejected", message = ex.Message, sent_clicks = 0, retryable = false }), false, false, 0);
        }
        var results = new List<object>(); JsonElement? finalState = null;
        int moved = 0, sent = 0; bool stopped = false, needsImage = false;
        PesPipeToolReply? last = null;
        int currentIndex = -1, currentAttempt = 0;
        try
        {
            for (int index = 0, total = moves.Length; index < total; index++)
            {
                currentIndex = index;
                var move = moves[index];
                string id = PipeString(move, "item_id");
                var attempts = new List<JsonElement>();
                bool success = false;
                const int maxAttempts = 1;
                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    currentAttempt = attempt;
                    token.ThrowIfCancellationRequested();
                    log("shape_move_batch_attempt", new { index, item_id = id, attempt });
                    // Each move is run as a single move_shape call with the current stateId. The
                    // stateId advances after every verified move, so later moves in the batch stay
                    // valid.
                    var singleArgs = JsonSerializer.SerializeToElement(new { arguments = JsonSerializer.Serialize(new { state_id = stateId, item_id = id, x = RecoveryNumber(move, "x"), y = RecoveryNumber(move, "y") }) });
                    var reply = await ExecuteRecoveryAttemptAsync("move_shape", singleArgs, log, token);
                    last = reply; sent += reply.SentClicks; needsImage |= reply.NeedsImage;
                    var root = reply.Result.TryGetProperty("result", out var nested) ? nested : reply.Result;
                    var item = System.Text.Json.Nodes.JsonNode.Parse(root.GetRawText())!.AsObject();
                    foreach (string n in new[] { "restored", "partial_changes_possible", "method" })
                        if (reply.Result.TryGetProperty(n, out var v)) item[n] = System.Text.Json.Nodes.JsonNode.Parse(v.GetRawText());
                    attempts.Add(JsonSerializer.SerializeToElement(item));
                    // Reset before each attempt, so a reply without a fresh state stops the batch
                    // even when the move itself succeeded.
                    finalState = null;
                    if (reply.Result.TryGetProperty("state", out var st) && st.TryGetProperty("state_id", out var sid) && sid.ValueKind == JsonValueKind.String)
                    {
                        finalState = st.Clone(); stateId = st.GetProperty("state_id").GetString()!;
                    }
                    success = root.TryGetProperty("status", out var status) && status.GetString() == "moved" && !reply.StopRun;
                    if (success) break;
                }
                results.Add(new { index, item_id = id, status = success ? "moved" : "failed", attempt_count = attempts.Count, attempts = attempts.ToArray() });
                if (success) moved++;
                // The batch stops at the first failure. Moves already done are kept and the
                // remaining ones are reported as not_executed.
                if (!success || finalState == null) { stopped = true; break; }
            }
        }
        catch (OperationCanceledException)
        {
            log("shape_move_batch_cancelled", new { moved, results = results.ToArray(), failed_index = currentIndex, attempt = currentAttempt,
                resume = "Current move may be partial; inspect live state. Do not auto-resume." });
            throw;
        }
        if (!batch && last != null)
        {
            var root = last.Result;
            var single = System.Text.Json.Nodes.JsonNode.Parse(root.GetRawText())!.AsObject();
            single["sent_clicks"] = sent;
            single["attempt_count"] = currentAttempt;
            single["attempt_results"] = JsonSerializer.SerializeToNode(results.ToArray());
            single["retryable"] = false;
            return new PesPipeToolReply(JsonSerializer.SerializeToElement(single), needsImage, stopped, sent);
        }
        JsonElement result = JsonSerializer.SerializeToElement(new
        {
            status = "shape_move_batch_result",
            requested_count = moves.Length,
            processed_count = results.Count,
            moved_count = moved,
            not_executed = moves.Length - results.Count,
            failed_index = stopped ? results.Count - 1 : (int?)null,
            completed = !stopped && moved == moves.Length,
            results = results.ToArray(),
            final_state = finalState,
            sent_clicks = sent,
            method = "native_move",
            resume = stopped ? "Batch stopped. Completed moves remain; report the failure before further moves."
                : "All moves verified. Use the returned state_id for the next batch (up to 100)."
        });
        log("shape_move_batch_result", result);
        return new PesPipeToolReply(result, needsImage, stopped, sent);
    }

    private async Task<PesPipeToolReply> ExecuteShapeGroupMoveAsync(JsonElement call, Action<string, object?> log, CancellationToken token)
    {
        bool started = false;
        try
        {
            using var doc = JsonDocument.Parse(call.GetProperty("arguments").GetString() ?? "{}");
            var args = doc.RootElement; PipeKeys(args, "state_id", "item_ids", "dx", "dy");
            var snapshot = _pipeSnapshot ?? throw new PesPipeRejectedException("Request fresh pipe state first.", "connection_rejected");
            if (PipeString(args, "state_id") != snapshot.Id) throw new PesPipeRejectedException("Use latest state_id.", "connection_rejected");
            var ids = args.GetProperty("item_ids").EnumerateArray().Select(v => v.GetString() ?? "").ToArray();
            double dx = args.GetProperty("dx").GetDouble(), dy = args.GetProperty("dy").GetDouble();
            var json = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var main = PipeMain(token);
                var plans = main.PrepareAiShapeGroupMove(snapshot, ids, dx, dy);
                // started is set just before the native move, so errors after this point are
                // reported as not verified rather than rejected.
                token.ThrowIfCancellationRequested(); started = true;
                bool wholeGroup = main.ExecuteAiNativeGroupMove(plans);
                var state = main.GetAiPipeConnectionState(); _pipeSnapshot = state.Snapshot;
                var verifyPlans = plans.Select(p => p with { Snapshot = state.Snapshot, Item = state.Snapshot.Ports.TryGetValue((p.Item.Id, p.Port), out var fresh)
                    ? fresh : throw new PesPipeRejectedException("Group member missing after native move.", "connection_rejected") }).ToArray();
                var verifications = verifyPlans.Select(p => JsonSerializer.SerializeToElement(main.VerifyAiShapeMove(p))).ToArray();
                var actual = verifyPlans.Select(main.ResolveAiGroupMoveBounds).ToArray();
                // Uses the first member's actual shift as the reference for the group.
                var delta = actual[0].TopLeft - plans[0].Before.TopLeft;
                // The group counts as moved uniformly when every member's shift is within 1 DIP of
                // that reference.
                bool uniform = plans.Select((p, n) => (actual[n].TopLeft - p.Before.TopLeft - delta).Length <= 1).All(v => v);
                bool safetyVerified = verifications.All(r => r.GetProperty("existing_connections_verified").GetBoolean());
                bool completed = wholeGroup && uniform && verifications.All(r => r.GetProperty("status").GetString() == "moved");
                // Restored only when the native move reported failure, connections verified, and
                // every member is back within 0.01 DIP of where it started.
                bool restored = !wholeGroup && safetyVerified && plans.Select((p, n) => (actual[n].TopLeft - p.Before.TopLeft).Length <= 0.01).All(v => v);
                return JsonSerializer.SerializeToElement(new { status = "shape_group_move_result", completed, requested = plans.Length,
                    verifications, uniform_translation = uniform,
                    existing_connections_and_paths_verified = safetyVerified,
                    restored, partial_changes_possible = !completed && !restored, retryable = false,
                    native_moves = 1, sent_clicks = 0, method = "native_move", state = state.PublicResult });
            });
            log("shape_group_move_result", json); return new PesPipeToolReply(json, false, !json.GetProperty("completed").GetBoolean(), 0);
        }
        catch (OperationCanceledException)
        {
            log("shape_group_move_cancelled", new { sent_clicks = 0, started });
            throw;
        }
        catch (Exception ex)
        {
            // Any error drops the snapshot, because the layout may have changed. The caller must
            // read state again before the next move.
            _pipeSnapshot = null;
            var json = JsonSerializer.SerializeToElement(new { status = started ? "shape_group_move_not_verified" : "shape_group_move_rejected",
                message = ex.Message, sent_clicks = 0, method = "native_move", started, restored = false,
                resume = "Inspect fresh state before any further move. Do not repeat automatically." });
            log("shape_group_move_error", json); return new PesPipeToolReply(json, false, true, 0);
        }
    }

    private async Task<PesPipeToolReply> ExecuteRecoveryAttemptAsync(string tool, JsonElement call, Action<string, object?> log, CancellationToken token)
    {
        bool started = false; int sent = 0;
        try
        {
            using var doc = JsonDocument.Parse(call.GetProperty("arguments").GetString() ?? "{}");
            var args = doc.RootElement;
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            if (tool == "get_routing_obstacles")
            {
                PipeKeys(args, "x", "y", "width", "height");
                double x = RecoveryNumber(args, "x"), y = RecoveryNumber(args, "y"), w = RecoveryNumber(args, "width"), h = RecoveryNumber(args, "height");
                var json = await dispatcher.InvokeAsync(() =>
                {
                    var main = PipeMain(token);
                    var state = main.GetAiPipeConnectionState();
                    var report = main.ReadAiRoutingObstacles(state.Snapshot, x, y, w, h);
                    _pipeSnapshot = state.Snapshot;
                    return JsonSerializer.SerializeToElement(report);
                });
                log("routing_obstacles", json);
                return new PesPipeToolReply(json, false, false, 0);
            }
            if (tool != "move_shape") throw new PesPipeRejectedException("Unknown recovery tool.", "connection_rejected");
            PipeKeys(args, "state_id", "item_id", "x", "y");
            var snapshot = _pipeSnapshot ?? throw new PesPipeRejectedException("Request pipe/obstacle state first.", "connection_rejected");
            if (PipeString(args, "state_id") != snapshot.Id) throw new PesPipeRejectedException("Use latest state_id.", "connection_rejected");
            string id = PipeString(args, "item_id");
            double tx = RecoveryNumber(args, "x"), ty = RecoveryNumber(args, "y");
            var reply = await dispatcher.InvokeAsync(() =>
            {
                var main = PipeMain(token);
                var plan = main.PrepareAiShapeMove(snapshot, id, tx, ty, null);
                token.ThrowIfCancellationRequested(); started = true;
                bool methodSent = main.ExecuteAiNativeShapeMove(plan);
                var state = main.GetAiPipeConnectionState(); _pipeSnapshot = state.Snapshot;
                var finalPlan = plan with { Snapshot = state.Snapshot, Item = state.Snapshot.Ports.TryGetValue((id, plan.Port), out var movedPort)
                    ? movedPort : throw new PesPipeRejectedException("Shape missing after native move.", "connection_rejected") };
                var verification = JsonSerializer.SerializeToElement(main.VerifyAiShapeMove(finalPlan));
                bool failed = !methodSent || verification.GetProperty("status").GetString() != "moved";
                // The move counts as rolled back only when it was not sent, connections verified,
                // and the shape's top-left is within 0.01 DIP of the start.
                bool restored = !methodSent && verification.GetProperty("existing_connections_verified").GetBoolean() &&
                    (main.ResolveAiGroupMoveBounds(finalPlan).TopLeft - plan.Before.TopLeft).Length <= 0.01;
                return new PesPipeToolReply(JsonSerializer.SerializeToElement(new { status = "shape_move_result", result = verification, state = state.PublicResult, sent_clicks = 0, method = "native_move", restored, partial_changes_possible = failed && !restored, retryable = false }), false, failed, 0);
            });
            log("shape_move_result", reply.Result); return reply;
        }
        catch (OperationCanceledException)
        {
            log("shape_move_cancelled", new { sent_clicks = sent, started });
            throw;
        }
        catch (Exception ex)
        {
            _pipeSnapshot = null;
            // A failure after starting, or any exception that is not a plain rejection or JSON
            // error, may leave a native modal or a partial move. It is then flagged for an image
            // and stops the run.
            bool uncertain = started || ex is not (PesPipeRejectedException or JsonException), modalRisk = uncertain;
            var json = JsonSerializer.SerializeToElement(new { status = started ? "move_not_verified" : "recovery_rejected", message = ex.Message, sent_clicks = sent, started, resume = modalRisk ? "Stop and inspect PES; a native modal warning or partial move may exist. Do not dismiss it blindly." : "Inspect current obstacle/placement data and correct the request. Use PNG only for unresolved UI state." });
            log("recovery_error", json); return new PesPipeToolReply(json, modalRisk, modalRisk, sent);
        }
    }

    /// <summary>
    /// Runs one pipe tool through the native MainWindow paths. connect_pipe_pairs, delete_items and
    /// reconnect_anchors accept only the state_id last handed out; pairs run in order and the batch
    /// stops at the first pair that is not connected. An uncertain outcome stops the run.
    /// </summary>
    internal async Task<PesPipeToolReply> ExecutePipeToolAsync(string tool, JsonElement call, Action<string, object?> log, CancellationToken token)
    {
        JsonElement args;
        try
        {
            using (var doc = JsonDocument.Parse(call.GetProperty("arguments").GetString() ?? "{}")) args = doc.RootElement.Clone();
            switch (tool)
            {
                case "get_pipe_connection_state" or "get_opc_state": PipeKeys(args); break;
                case "connect_pipe_pairs" or "pair_opcs": PipeKeys(args, "state_id", "pairs"); break;
                case "delete_items": PipeKeys(args, "state_id", "item_ids"); break;
                case "reconnect_anchors": PipeKeys(args, "state_id", "connections"); break;
                default: throw new PesPipeRejectedException("Unknown pipe tool.", "connection_rejected");
            }
            if (tool is "connect_pipe_pairs" or "delete_items" or "reconnect_anchors"
                && (_pipeSnapshot == null || PipeString(args, "state_id") != _pipeSnapshot.Id))
                throw new PesPipeRejectedException("Request the latest pipe state first.", "connection_rejected");
        }
        catch (Exception ex) when (ex is PesPipeRejectedException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            var rejected = JsonSerializer.SerializeToElement(new { type = "pipe_tool_rejected", status = (ex as PesPipeRejectedException)?.Status ?? "connection_rejected", message = ex.Message, sent_clicks = 0, retryable = false });
            log("pipe_batch_feedback", rejected);
            return new PesPipeToolReply(rejected, false, false, 0);
        }
        if (tool == "get_pipe_connection_state") return new PesPipeToolReply(await ReadFreshPipeStateAsync(token), false, false, 0);
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        if (tool != "connect_pipe_pairs")
        {
            try
            {
                return await dispatcher.InvokeAsync(() =>
                {
                    var main = PipeMain(token);
                    object result = tool switch
                    {
                        "get_opc_state" => main.GetAiOpcState(),
                        "pair_opcs" => main.PairAiOpcBatch(PipeString(args, "state_id"), args.GetProperty("pairs").EnumerateArray()
                            .Select(p => { PipeKeys(p, "sender_id", "receiver_id"); return new PesOpcPair(PipeString(p, "sender_id"), PipeString(p, "receiver_id")); }).ToArray(), token),
                        "delete_items" => main.DeleteAiItems(_pipeSnapshot!, args.GetProperty("item_ids").EnumerateArray()
                            .Select(i => i.ValueKind == JsonValueKind.String ? i.GetString()! : throw new PesPipeRejectedException("Item IDs must be strings.", "delete_rejected")).ToArray(), token),
                        _ => main.ReconnectAiAnchors(_pipeSnapshot!, args.GetProperty("connections").EnumerateArray()
                            .Select(c => { PipeKeys(c, "anchor_id", "target_item", "target_port"); return new PesAnchorReconnect(PipeString(c, "anchor_id"), PipeString(c, "target_item"), PipeString(c, "target_port")); }).ToArray(), token)
                    };
                    // Edits invalidate the old snapshot; the fresh state goes back with the result.
                    object? state = null;
                    if (tool is "delete_items" or "reconnect_anchors")
                    {
                        var fresh = main.GetAiPipeConnectionState(); _pipeSnapshot = fresh.Snapshot; state = fresh.PublicResult;
                    }
                    var reply = JsonSerializer.SerializeToNode(result)!.AsObject();
                    reply["state"] = JsonSerializer.SerializeToNode(state); reply["sent_clicks"] = 0;
                    var json = JsonSerializer.SerializeToElement(reply);
                    log("pipe_batch_feedback", json);
                    return new PesPipeToolReply(json, false, false, 0);
                });
            }
            catch (Exception ex) when (ex is PesPipeRejectedException or PesPipeExecutionException or InvalidOperationException)
            {
                if (tool is "delete_items" or "reconnect_anchors") _pipeSnapshot = null;
                bool partial = ex is PesPipeExecutionException { PartialChangesPossible: true };
                var json = JsonSerializer.SerializeToElement(new { type = tool + "_failed", status = ex is PesPipeRejectedException r ? r.Status : ex is PesPipeExecutionException e ? e.Status : "failed", message = ex.Message, partial_changes_possible = partial, sent_clicks = 0, retryable = false });
                log("pipe_batch_feedback", json);
                return new PesPipeToolReply(json, partial, partial, 0);
            }
        }
        var snapshot = _pipeSnapshot!;
        PesPipePair[] pairs;
        try
        {
            var array = args.GetProperty("pairs");
            if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() < 1 || array.GetArrayLength() > 100)
                throw new PesPipeRejectedException("Supply 1..100 pairs.", "connection_rejected");
            pairs = array.EnumerateArray().Select(p =>
            {
                PipeKeys(p, "from_item", "from_port", "to_item", "to_port");
                return new PesPipePair(PipeString(p, "from_item"), PipeString(p, "from_port"), PipeString(p, "to_item"), PipeString(p, "to_port"));
            }).ToArray();
        }
        catch (PesPipeRejectedException ex)
        {
            var rejected = JsonSerializer.SerializeToElement(new { type = "pipe_tool_rejected", status = ex.Status, message = ex.Message, sent_clicks = 0, retryable = false });
            log("pipe_batch_feedback", rejected);
            return new PesPipeToolReply(rejected, false, false, 0);
        }
        var results = new List<object>();
        bool stopped = false, uncertain = false;
        foreach (var pair in pairs)
        {
            if (stopped) { results.Add(new { status = "not_executed", pair }); continue; }
            token.ThrowIfCancellationRequested();
            log("pipe_pair_start", new { pair });
            JsonElement outcome;
            try
            {
                outcome = await dispatcher.InvokeAsync(() =>
                {
                    var main = PipeMain(token);
                    try { return JsonSerializer.SerializeToElement(main.ConnectAiPipePair(snapshot, pair, token)); }
                    finally { main.EndAiPipePair(snapshot); }
                });
            }
            catch (Exception ex) when (ex is PesPipeRejectedException or PesPipeExecutionException or InvalidOperationException)
            {
                bool partial = ex is PesPipeExecutionException { PartialChangesPossible: true };
                uncertain |= partial;
                outcome = JsonSerializer.SerializeToElement(new { status = ex is PesPipeRejectedException r ? r.Status : ex is PesPipeExecutionException e ? e.Status : "connection_failed", pair, message = ex.Message, partial_changes_possible = partial });
            }
            log("pipe_pair_result", outcome);
            results.Add(outcome);
            string status = outcome.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
            if (status is not ("connected" or "already_connected")) stopped = true;
        }
        object? freshState = null;
        try
        {
            freshState = await dispatcher.InvokeAsync(() => { var fresh = PipeMain(token).GetAiPipeConnectionState(); _pipeSnapshot = fresh.Snapshot; return fresh.PublicResult; });
        }
        catch (PesPipeRejectedException) { _pipeSnapshot = null; }
        var batch = JsonSerializer.SerializeToElement(new
        {
            status = "pipe_batch_result",
            requested = pairs.Length,
            completed = !stopped,
            results,
            partial_changes_possible = uncertain,
            state = freshState,
            sent_clicks = 0,
            resume = stopped ? "Batch stopped at the first failed pair. Earlier pipes remain; inspect results before any retry." : "All pairs verified."
        });
        log("pipe_batch_feedback", batch);
        return new PesPipeToolReply(batch, uncertain, uncertain, 0);
    }

    internal async Task<JsonElement> PrepareWorkspaceAsync(JsonElement call, CancellationToken token)
    {
        JsonElement args; string stateId; double[] numbers;
        try
        {
            using var doc = JsonDocument.Parse(call.GetProperty("arguments").GetString() ?? "{}");
            args = doc.RootElement;
            string[] keys = ["state_id", "canvas_width", "canvas_height", "view_x", "view_y", "view_width", "view_height"];
            if (args.ValueKind != JsonValueKind.Object || args.EnumerateObject().Count() != keys.Length || keys.Any(n => !args.TryGetProperty(n, out _)))
                throw new FormatException();
            if (args.GetProperty("state_id").ValueKind != JsonValueKind.String) throw new FormatException();
            stateId = args.GetProperty("state_id").GetString() ?? "";
            numbers = keys.Skip(1).Select(n => args.GetProperty(n).GetDouble()).ToArray();
            // The state id must be exactly 32 characters. Canvas sizes must be positive, the view
            // origin non-negative, and the view at least 100 by 100 DIP.
            if (stateId.Length != 32 || numbers.Any(n => !double.IsFinite(n)) ||
                numbers[0] <= 0 || numbers[1] <= 0 || numbers[2] < 0 || numbers[3] < 0 || numbers[4] < 100 || numbers[5] < 100)
                throw new FormatException();
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            return JsonSerializer.SerializeToElement(new { status = "workspace_rejected", retryable = false,
                message = "Provide the exact workspace fields and finite DIP dimensions; use workspace.state_id from the current placement state." });
        }
        return await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => {
            var result = JsonSerializer.SerializeToElement(PlacementWindow(token)
                .PrepareAiWorkspace(stateId, numbers[0], numbers[1], new Rect(numbers[2], numbers[3], numbers[4], numbers[5])));
            // A changed workspace invalidates pipe coordinates, so the pipe snapshot is dropped.
            if (result.TryGetProperty("changed", out var changed) && changed.ValueKind == JsonValueKind.True)
                _pipeSnapshot = null;
            return result;
        });
    }

    private struct Input { public uint Type; public InputUnion Data; }
    [StructLayout(LayoutKind.Explicit)] private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyInput Keyboard; }
    private struct KeyInput { public ushort VirtualKey, Scan; public uint Flags, Time; public nuint ExtraInfo; }
    private struct MonitorInfo { public int Size; public RectI Monitor, Work; public uint Flags; }
    private struct MouseInput { public int X, Y; public uint MouseData, Flags, Time; public nuint ExtraInfo; }
    private struct PointI { public int X, Y; }
    private struct RectI { public int Left, Top, Right, Bottom; }
    private sealed class PhysicalDpiScope : IDisposable
    {
        private readonly nint _previous;
        internal PhysicalDpiScope()
        {
            // -4: per-monitor DPI v2.
            try { _previous = SetThreadDpiAwarenessContext(new nint(-4)); }
            catch (EntryPointNotFoundException) { throw new PlatformNotSupportedException("Computer Use testing requires Windows 10 version 1703 or later."); }
            // A null return means the DPI context could not be set. The previous context is only
            // stored when it succeeded, so Dispose restores a real value.
            if (_previous == 0) throw new InvalidOperationException("Failed to enable physical pixel coordinate mode.");
        }
        /// <summary>
        /// Restores the thread's prior awareness, so callers outside the scope keep their own
        /// scaling.
        /// </summary>
        public void Dispose() => SetThreadDpiAwarenessContext(_previous);
    }
}
