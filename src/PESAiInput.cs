/*
 * Lets an automated task drive the desktop while the person at the machine keeps a physical way
 * out. PesAiInputControl runs a dedicated thread with global keyboard and mouse hooks. It lets
 * through input that carries InputMarker, and it swallows other input aimed at this process's
 * windows, or all of it while a timed desktop-control lease is active. A physical Control+Alt+F10,
 * a hook failure, the idle or execution timeout, or the caller's token aborts the lease.
 * PesAiAppInputGuard cancels in-app WPF input and drops while a task runs without desktop control.
 */
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace OBLELIX;

sealed class PesAiInputControl : IAsyncDisposable
{
    /// <summary>
    /// Extra-info value stamped on the task's own synthesized input, which the hooks let through
    /// untouched.
    /// </summary>
    internal static readonly nuint InputMarker = new(0x50455341u);
    const uint StopMessage = 0x8001;
    internal const int IdleTimeoutSeconds = 300;
    internal const int ExecutionTimeoutSeconds = 600;
    delegate nint HookProc(int code, nint message, nint data);
    /// <summary>
    /// Per-key and per-button verdicts taken on press, so the matching release gets the same
    /// verdict and no half of a press/release pair leaks.
    /// </summary>
    readonly bool[] _blockedKeys = new bool[256], _blockedButtons = new bool[5];
    readonly CancellationTokenSource _cancel = new();
    readonly TaskCompletionSource<bool> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource<bool> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource<bool> _abortFinished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Keys the hook has seen physically down, seeded at startup; used for repeat detection and
    /// modifier checks.
    /// </summary>
    readonly bool[] _physicalKeys = new bool[256];
    readonly uint _processId = (uint)Environment.ProcessId;
    /// <summary>
    /// The lease that the static checks consult; it is set after the hooks are ready and cleared on
    /// dispose only if it still points at this instance.
    /// </summary>
    static PesAiInputControl? _current;
    readonly Action _onEmergency;
    readonly HookProc _keyboardProc, _mouseProc;
    CancellationTokenRegistration _registration;
    nint _keyboard, _mouse;
    uint _threadId;
    int _aborted, _executing, _closing;
    long _lastActivity = Environment.TickCount64;
    int _desktopExclusive;
    long _desktopDeadline;
    nint _permissionWindow;
    internal event Action? DesktopControlChanged;
    internal bool DesktopControlActive => Volatile.Read(ref _desktopExclusive) != 0;
    internal static bool IsBackgroundTask => Volatile.Read(ref _current) is { WasCancelled: false } current && !current.DesktopControlActive;
    internal static bool IsTaskActive => Volatile.Read(ref _current) is { WasCancelled: false };
    internal void SetPermissionWindow(nint handle) => Interlocked.Exchange(ref _permissionWindow, handle);
    /// <summary>
    /// Rounds up to whole seconds: 1500 ms left gives (1500+999)/1000 = 2, and 1 ms gives 1. A
    /// passed deadline is clamped to 0.
    /// </summary>
    internal int DesktopSecondsRemaining => !DesktopControlActive ? 0 : (int)Math.Max(0, (Interlocked.Read(ref _desktopDeadline) - Environment.TickCount64 + 999) / 1000);

    PesAiInputControl(Action onEmergency)
    {
        _onEmergency = onEmergency;
        // Delegates are kept in fields so the garbage collector cannot reclaim them while native
        // code still holds the hook callbacks.
        _keyboardProc = KeyboardHook;
        _mouseProc = MouseHook;
    }

    internal async Task EnableDesktopControlAsync(int leaseSeconds, CancellationToken token)
    {
        // Only these fixed lease lengths are accepted.
        if (leaseSeconds is not (60 or 120 or 300 or 600 or 1800)) throw new ArgumentOutOfRangeException(nameof(leaseSeconds));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, Token);
        long startupDeadline = Environment.TickCount64 + 2500;
        // Polls every 50 ms for up to 2.5 s until no checked key or button is held. A press made
        // before the lease would otherwise be swallowed mid-gesture by the hooks.
        while (true)
        {
            linked.Token.ThrowIfCancellationRequested();
            bool held = false;
            for (int key = 1; key < 256; key++)
                if (key != 3 && ShouldCheckStartupKey(key) && (GetAsyncKeyState(key) & unchecked((short)0x8000)) != 0)
                { held = true; break; }
            if (!held) break;
            if (Environment.TickCount64 >= startupDeadline) throw new InvalidOperationException("Release all mouse buttons and keys, then request control again.");
            await Task.Delay(50, linked.Token);
        }
        linked.Token.ThrowIfCancellationRequested();
        PesDesktopBridge.WithInputLock(() =>
        {
            linked.Token.ThrowIfCancellationRequested();
            // The deadline is written before the flag inside the input lock, so a reader that sees
            // the flag set also sees the new deadline.
            Interlocked.Exchange(ref _desktopDeadline, Environment.TickCount64 + leaseSeconds * 1000L);
            Volatile.Write(ref _desktopExclusive, 1);
        });
        DesktopControlChanged?.Invoke();
    }

    internal void ReleaseDesktopControl(long? expectedDeadline = null)
    {
        bool changed = false;
        PesDesktopBridge.WithInputLock(() =>
        {
            // With expectedDeadline, only the lease whose deadline was observed is released, so a
            // stale expiry cannot end a lease that was granted again since.
            if (!DesktopControlActive || expectedDeadline is not null && expectedDeadline.Value != Interlocked.Read(ref _desktopDeadline)) return;
            try { PesDesktopBridge.ReleaseAiHeldInputs(); }
            finally { Volatile.Write(ref _desktopExclusive, 0); changed = true; }
        });
        if (changed) DesktopControlChanged?.Invoke();
    }

    void CheckDesktopExpiry()
    {
        long deadline = Interlocked.Read(ref _desktopDeadline);
        if (!DesktopControlActive || Environment.TickCount64 < deadline) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // Release runs on the pool so the hook thread never waits on the input lock. If
            // releasing throws, the whole lease is aborted as an emergency.
            try { ReleaseDesktopControl(deadline); }
            catch { Abort(true); }
        });
    }

    internal static void RequireDesktopControl()
    {
        // Without a current lease this returns with no check at all.
        if (Volatile.Read(ref _current) is not { } current) return;
        CheckBeforeInput();
        // Also fails when the flag is still set but the deadline has passed and the timer has not
        // yet cleared it.
        if (!current.DesktopControlActive || current.DesktopSecondsRemaining == 0)
            throw new InvalidOperationException("Desktop input permission is required or has expired. No new input was sent.");
    }

    internal CancellationToken Token => _cancel.Token;
    internal bool WasCancelled => Volatile.Read(ref _aborted) != 0;
    bool IsBlockedPesWindow(nint handle)
    {
        if (handle == 0) return false;
        GetWindowThreadProcessId(handle, out uint pid);
        if (pid != _processId) return false;
        nint permission = Interlocked.CompareExchange(ref _permissionWindow, 0, 0);
        // Windows of other processes and handle 0 are never blocked. Own windows are blocked
        // unless they are the permission window or have it as their root ancestor, and all of them
        // are blocked when no permission window is set.
        return permission == 0 || (handle != permission && GetAncestor(handle, 2) != permission);
    }

    /// <summary>
    /// Modifier keys always pass, every key passes while key 91 or 92 is physically down, and keys
    /// 9 and 27 pass while an Alt key is down. Desktop control still overrides this.
    /// </summary>
    bool IsSystemSwitchKey(int key) => (key is >= 160 and <= 165 or 16 or 17 or 18 or 91 or 92 || _physicalKeys[91] || _physicalKeys[92])
        || ((key is 9 or 27) && (_physicalKeys[18] || _physicalKeys[164] || _physicalKeys[165]));

    internal void SetExecuting(bool executing)
    {
        CheckBeforeInput();
        Interlocked.Exchange(ref _lastActivity, Environment.TickCount64);
        Volatile.Write(ref _executing, executing ? 1 : 0);
    }

    /// <summary>
    /// Throws only once the current lease is cancelled; releaseOnly skips even that.
    /// </summary>
    internal static void CheckBeforeInput(bool releaseOnly = false)
    {
        var current = Volatile.Read(ref _current);
        if (!releaseOnly && current is { WasCancelled: true }) throw new OperationCanceledException("AI control cancelled.");
    }

    /// <summary>
    /// Excludes the listed virtual-key codes from the startup held-key scan.
    /// </summary>
    static bool ShouldCheckStartupKey(int key) => key is > 0 and < 255 &&
        key != 7 && key is not (>= 10 and <= 11) && key is not (>= 14 and <= 15) && key is not (>= 58 and <= 64) && key != 94 &&
        key is not (>= 136 and <= 143) && key is not (>= 151 and <= 159) && key is not (>= 184 and <= 185) &&
        key is not 193 and not 194 && key != 224 && key != 232 && key != 252;
    internal static async Task<PesAiInputControl> AcquireAsync(CancellationToken token, Action onEmergency)
    {
        var lease = new PesAiInputControl(onEmergency);
        // The hooks are served by this thread's message loop, so it must keep pumping for input to
        // keep flowing.
        var thread = new Thread(() => lease.Run(token)) { IsBackground = true, Name = "PHASER ES AI input control" };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
        // If setup fails the thread's exception surfaces here; the half-built lease is disposed
        // and the error rethrown.
        try { await lease._ready.Task; }
        catch { await lease.DisposeAsync(); throw; }
        // Registered only after the hooks are up; an already-cancelled token triggers Abort
        // immediately.
        lease._registration = token.Register(() => lease.Abort(false));
        Volatile.Write(ref _current, lease);
        return lease;
    }

    void Run(CancellationToken token)
    {
        nuint timer = 0; bool ready = false;
        try
        {
            _threadId = GetCurrentThreadId();
            // Forces the thread's message queue to exist before any PostThreadMessage targets
            // _threadId.
            PeekMessage(out _, 0, 0, 0, 0);
            for (int key = 1; key < 256; key++)
                _physicalKeys[key] = key is not (16 or 17 or 18)
                    && (GetAsyncKeyState(key) & unchecked((short)0x8000)) != 0;
            nint module = GetModuleHandle(null);
            _keyboard = SetWindowsHookEx(13, _keyboardProc, module, 0);
            if (_keyboard == 0) throw new Win32Exception();
            _mouse = SetWindowsHookEx(14, _mouseProc, module, 0);
            if (_mouse == 0) throw new Win32Exception();
            // A thread timer ticking every 500 ms drives lease expiry and the inactivity timeout.
            timer = SetTimer(0, 0, 500, 0);
            if (timer == 0) throw new Win32Exception();
            ready = true; _ready.TrySetResult(true);
            int result;
            // The loop ends on a quit, on the stop message posted by Abort or DisposeAsync, or on
            // a GetMessage error, which aborts.
            while ((result = GetMessage(out var message, 0, 0, 0)) > 0 && message.Message != StopMessage)
            {
                if (message.Message == 0x113)
                {
                    CheckDesktopExpiry();
                    if (HasTimedOut()) { Abort(true); break; }
                }
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
            if (result < 0) Abort(true);
        }
        catch (Exception ex) { _ready.TrySetException(ex); Abort(ready); }
        finally
        {
            if (timer != 0) KillTimer(0, timer);
            if (_keyboard != 0) UnhookWindowsHookEx(_keyboard);
            if (_mouse != 0) UnhookWindowsHookEx(_mouse);
            // Unhooking in finally means the hooks never outlive this thread; _exited lets
            // DisposeAsync wait for that.
            _keyboard = _mouse = 0; _exited.TrySetResult(true);
        }
    }

    bool HasTimedOut()
    {
        long now = Environment.TickCount64;
        // Idle limit is 300 s (300000 ms), or 600 s while SetExecuting(true) is in effect.
        // SetExecuting also resets the clock.
        int limit = Volatile.Read(ref _executing) != 0 ? ExecutionTimeoutSeconds : IdleTimeoutSeconds;
        return now - Interlocked.Read(ref _lastActivity) >= limit * 1000L;
    }

    nint KeyboardHook(int code, nint message, nint data)
    {
        if (code < 0) return CallNextHookEx(0, code, message, data);
        try
        {
            var input = Marshal.PtrToStructure<KeyboardData>(data);
            // Injected input carrying InputMarker is the task's own and passes through.
            if ((input.Flags & 0x10) != 0 && input.ExtraInfo == InputMarker) return CallNextHookEx(0, code, message, data);
            // After cancellation all input passes through, so the person regains full control.
            if (WasCancelled) return CallNextHookEx(0, code, message, data);
            bool pressed = message.ToInt64() is 0x100 or 0x104;
            int key = (int)input.Key;
            if (input.Key >= 256) return CallNextHookEx(0, code, message, data);
            // A press for a key already down is an auto-repeat and keeps the verdict of the first
            // press.
            bool repeat = pressed && _physicalKeys[key];
            if ((input.Flags & 0x10) == 0)
            {
                _physicalKeys[key] = pressed;
                // Emergency abort must work while an AI-owned input lease is active, so only
                // a physical (non-injected) Control+Alt+F10 may request cancellation.
                bool control = _physicalKeys[162] || _physicalKeys[163] || _physicalKeys[17];
                bool alt = _physicalKeys[164] || _physicalKeys[165] || _physicalKeys[18];
                if (pressed && key == 121 && control && alt)
                {
                    Abort(true);
                    // The abort chord itself is swallowed so no other application sees it.
                    return new IntPtr(1);
                }
            }
            bool block;
            if (!pressed) { block = _blockedKeys[key]; _blockedKeys[key] = false; }
            else
            {
                bool systemSwitchKey = IsSystemSwitchKey(key);
                // Presses are swallowed while desktop control is active, or when the foreground
                // window is a blocked window of this process and the key is not a system-switch
                // key.
                block = DesktopControlActive || (!systemSwitchKey && IsBlockedPesWindow(GetForegroundWindow()));
                if (!repeat) _blockedKeys[key] = block;
            }
            return block ? new IntPtr(1) : CallNextHookEx(0, code, message, data);
        }
        catch { Abort(true); return CallNextHookEx(0, code, message, data); }
    }

    nint MouseHook(int code, nint message, nint data)
    {
        if (code < 0 || WasCancelled) return CallNextHookEx(0, code, message, data);
        try
        {
            var input = Marshal.PtrToStructure<MouseData>(data);
            if ((input.Flags & 1) != 0 && input.ExtraInfo == InputMarker) return CallNextHookEx(0, code, message, data);
            int msg = (int)message.ToInt64();
            int button = msg switch
            {
                0x201 or 0x202 => 0,
                0x204 or 0x205 => 1,
                0x207 or 0x208 => 2,
                0x20B or 0x20C => input.Data >> 16 == 1 ? 3 : 4,
                _ => -1
            };
            bool release = msg is 0x202 or 0x205 or 0x208 or 0x20C;
            bool block;
            if (button >= 0 && release) { block = _blockedButtons[button]; _blockedButtons[button] = false; }
            else
            {
                // Plain moves are never blocked by window position, only while desktop control is
                // active.
                block = DesktopControlActive || (msg != 0x200 && IsBlockedPesWindow(WindowFromPoint(new NativePoint { X = input.X, Y = input.Y })));
                if (button >= 0) _blockedButtons[button] = block;
            }
            return block ? new IntPtr(1) : CallNextHookEx(0, code, message, data);
        }
        catch { Abort(true); return CallNextHookEx(0, code, message, data); }
    }

    void Abort(bool emergency)
    {
        // Only the first call acts; later calls, including those from DisposeAsync, return at
        // once.
        if (Interlocked.Exchange(ref _aborted, 1) != 0) return;
        // Stopping the hook thread comes first, so the hooks are removed even if the pool work
        // below is delayed.
        PostThreadMessage(_threadId, StopMessage, 0, 0);
        // Keep the emergency boundary independent from a busy/reentrant UI dispatcher.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { _cancel.Cancel(); } catch (ObjectDisposedException) { }
            // Explicit safety boundary: the hook must stop even if script/UI cancellation does not.
            try { PesDesktopBridge.ReleaseAiHeldInputs(); } catch { }
            // Only emergency aborts (chord, timeout, failure) call the callback; token
            // cancellation and dispose do not.
            if (emergency) { try { _onEmergency(); } catch { } }
            _abortFinished.TrySetResult(true);
        });
    }

    [StructLayout(LayoutKind.Sequential)] struct KeyboardData { public uint Key, Scan, Flags, Time; public nuint ExtraInfo; }
    [StructLayout(LayoutKind.Sequential)] struct MouseData { public int X, Y; public uint Data, Flags, Time; public nuint ExtraInfo; }
    [StructLayout(LayoutKind.Sequential)] struct NativePoint { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct MessageData { public nint Hwnd; public uint Message; public nuint WParam; public nint LParam; public uint Time; public int X, Y; public uint Private; }
    [DllImport("user32.dll", ExactSpelling = true)] static extern nint GetForegroundWindow();
    [DllImport("user32.dll", ExactSpelling = true)] static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll", ExactSpelling = true)] static extern nint WindowFromPoint(NativePoint point);
    [DllImport("user32.dll", ExactSpelling = true)] static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll", SetLastError = true)] static extern nint SetWindowsHookEx(int id, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string? name);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern bool PeekMessage(out MessageData message, nint hwnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] static extern int GetMessage(out MessageData message, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] static extern bool TranslateMessage(ref MessageData message);
    [DllImport("user32.dll")] static extern nint DispatchMessage(ref MessageData message);
    [DllImport("user32.dll")] static extern bool PostThreadMessage(uint thread, uint message, nuint wParam, nint lParam);
    [DllImport("user32.dll", SetLastError = true)] static extern nuint SetTimer(nint hwnd, nuint id, uint milliseconds, nint callback);
    [DllImport("user32.dll")] static extern bool KillTimer(nint hwnd, nuint id);
    public async ValueTask DisposeAsync()
    {
        // Repeated disposal is a no-op.
        if (Interlocked.Exchange(ref _closing, 1) != 0) return;
        _registration.Dispose();
        Abort(false);
        // Waits for the hook thread to unhook and for the pool-side abort work before dropping the
        // static reference.
        PostThreadMessage(_threadId, StopMessage, 0, 0); await _exited.Task;
        await _abortFinished.Task;
        Interlocked.CompareExchange(ref _current, null, this);
        try { _cancel.Dispose(); } catch (ObjectDisposedException) { }
    }
}

sealed class PesAiAppInputGuard : IDisposable
{
    /// <summary>
    /// Class handlers cannot be unregistered, so the drop handler is added once per process and
    /// stays for its lifetime.
    /// </summary>
    static bool _dropHandlerRegistered;
    internal PesAiAppInputGuard()
    {
        InputManager.Current.PreProcessInput += FilterInput;
        if (!_dropHandlerRegistered)
        {
            _dropHandlerRegistered = true;
            // The last argument makes it also see drops already marked handled.
            EventManager.RegisterClassHandler(typeof(UIElement), DragDrop.PreviewDropEvent,
                new DragEventHandler((_, e) => { if (PesAiInputControl.IsBackgroundTask) e.Handled = true; }), true);
        }
    }

    void FilterInput(object? sender, PreProcessInputEventArgs e)
    {
        if (!PesAiInputControl.IsBackgroundTask) return;
        var args = e.StagingItem.Input;
        // Focus moving to nothing is let through.
        if (args is KeyboardFocusChangedEventArgs { NewFocus: null }) return;
        var target = args is KeyboardFocusChangedEventArgs focus ? focus.NewFocus as DependencyObject
            : (args.OriginalSource as DependencyObject) ?? (args.Source as DependencyObject) ??
              (args.Device?.Target as DependencyObject);
        var window = target as Window ?? (target is null ? null : Window.GetWindow(target));
        // Input aimed at the Win_AiRequest window always passes, so the person can still answer
        // the request.
        if (window is Win_AiRequest) return;
        if (args is KeyboardEventArgs or MouseEventArgs or TextCompositionEventArgs or TouchEventArgs or StylusEventArgs)
            e.Cancel();
    }

    /// <summary>
    /// Detaches only the input filter; the drop handler stays registered.
    /// </summary>
    public void Dispose() => InputManager.Current.PreProcessInput -= FilterInput;
}
