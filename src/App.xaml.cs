/*
 * Starts the application in one of two ways. A command-line switch runs only an Excel license
 * check and exits with its result. Otherwise license validation runs before any main UI; it may
 * show an activation dialog that saves either a full activation or a trial cache keyed by hashed
 * device identifiers. After validation, a splash window covers the main window's first render, and
 * a class-level key handler routes global shortcuts to MainWindow. A 200 ms timer keeps hooking
 * AvalonDock floating document windows so that restoring one clears its maximized flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.SqlTypes;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace OBLELIX;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The same grace period the startup validator uses, passed as the offline grace when a full
    /// activation is saved.
    /// </summary>
    private static readonly TimeSpan GracePeriod = Helpers.StartupLicenseValidator.GracePeriod;

    /// <summary>
    /// Win32 message and wParam values matched by the hook that TryHookXceedFloatingDoc installs on
    /// floating document windows.
    /// </summary>
    private const int WM_SIZE = 0x0005;
    private const int SIZE_RESTORED = 0;

    /// <summary>
    /// The splash window lives from the end of license validation until two seconds after the main
    /// window first renders; it is null once closed.
    /// </summary>
    private SplashWindow _splash;
    private DispatcherTimer _xceedRestoreFixTimer;
    /// <summary>
    /// This is async void because WPF calls OnStartup without awaiting it, so every await below
    /// returns control to the dispatcher while the explicit shutdown mode keeps the app alive.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // In headless mode only the Excel license check runs; no theme, splash, key handler or
        // main window is set up.
        if (Array.Exists(e.Args, arg => string.Equals(arg, "--check-excel-license", StringComparison.OrdinalIgnoreCase)))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // This exit code is used only when the check throws; otherwise the check's own return
            // value becomes the process exit code.
            int exitCode = 75;
            try { exitCode = await Task.Run(Helpers.ExcelLicenseBridge.CheckAsync); } catch { }
            Shutdown(exitCode);
            return;
        }
        Helpers.ExcelLicenseBridge.RegisterExecutablePath();
        // Explicit shutdown keeps the process alive while message boxes and the activation dialog
        // open and close before any main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
        ControlzEx.Theming.ThemeManager.Current.ChangeTheme(this, "Light.Blue");

        base.OnStartup(e);

        // === 라이선스 검증 (MainWindow보다 먼저) ===
        bool ok = await Helpers.StartupLicenseValidator.ValidateAsync(
            allowTrial: true,
            activateAndSave: (api, machineGuid, windowsSid, systemUuid, baseBoard, biosSerial, tpmEk) =>
                TryActivateOrTrialAndSave(api, machineGuid, windowsSid, systemUuid, baseBoard, biosSerial, tpmEk),
            showMessage: (message, title, kind) =>
            {
                // A kind of None shows a bare message with no title or icon; Error maps to the
                // error icon, and any other kind maps to the warning icon.
                if (kind == Helpers.LicenseNoticeKind.None) { MessageBox.Show(message); return; }
                MessageBox.Show(
                    message,
                    title,
                    MessageBoxButton.OK,
                    kind == Helpers.LicenseNoticeKind.Error ? MessageBoxImage.Error : MessageBoxImage.Warning);
            });
        // Validation failed or activation was abandoned, so the app exits before any window of its
        // own is created.
        if (!ok)
        {
            Shutdown();
            return;
        }

        // === Splash + Main ===
        _splash = new SplashWindow();
        _splash.Show();

        var mainWindow = new MainWindow();

        // The splash closes two seconds after the main window's first render rather than when the
        // window is constructed, so it hides the initial layout pass.
        mainWindow.ContentRendered += async (_, __) =>
        {
            await System.Threading.Tasks.Task.Delay(2000);

            _splash?.Close();
            _splash = null;
        };


        // Assigned before Show, so HandleGlobalKeyDown can already find it through
        // Application.Current.MainWindow.
        MainWindow = mainWindow;
        mainWindow.Show();
        StartXceedFloatingRestoreFix();
        // Registered for the Window class, so the shortcuts fire in every window of the app,
        // including dialogs and floating panes.
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent, new KeyEventHandler(HandleGlobalKeyDown));

        // Only from this point does closing the main window end the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }


    /// <summary>
    /// Reads six device identifiers and passes each through HashOrNull; the tuple order matches the
    /// hash parameters of TryActivateOrTrialAndSave.
    /// </summary>
    public static (string? mgHash, string? sidHash, string? uuidHash, string? bbHash, string? biosHash, string? tpmHash)
        GetLocalLicenseFingerprintHashes()
    {
        var mg = Helpers.DeviceFingerprintCollector.GetMachineGuid();
        var windowsSid = Helpers.DeviceFingerprintCollector.GetWindowsInstallationId();
        var uuid = Helpers.DeviceFingerprintCollector.GetSystemUuid();
        var bb = Helpers.DeviceFingerprintCollector.GetBaseBoardSerial();
        var bios = Helpers.DeviceFingerprintCollector.GetBiosSerial();
        var tpm = Helpers.DeviceFingerprintCollector.GetTpmEkIdOrNull();

        return (
            Helpers.DeviceFingerprintCollector.HashOrNull(mg),
            Helpers.DeviceFingerprintCollector.HashOrNull(windowsSid),
            Helpers.DeviceFingerprintCollector.HashOrNull(uuid),
            Helpers.DeviceFingerprintCollector.HashOrNull(bb),
            Helpers.DeviceFingerprintCollector.HashOrNull(bios),
            Helpers.DeviceFingerprintCollector.HashOrNull(tpm)
        );
    }

    /// <summary>
    /// The environment variable OBLELIX_LICENSE_SERVER, when set, replaces the default server
    /// address (for a local test server).
    /// </summary>
    public static Helpers.ILicenseApi CreateLicenseApi()
    {
        // A blank or whitespace value falls back to the built-in address. A non-empty value must
        // be an absolute URI, or the Uri constructor throws.
        var serverAddress = Environment.GetEnvironmentVariable("OBLELIX_LICENSE_SERVER");
        var http = new HttpClient
        {
            BaseAddress = new Uri(string.IsNullOrWhiteSpace(serverAddress) ? "https://activation-service.example/" : serverAddress)
        };

        return new Helpers.LicenseApi(http);
    }

    /// <summary>
    /// Shows the activation dialog and persists whichever outcome succeeded. It returns false if
    /// the dialog did not return true or if neither a full activation nor a trial succeeded.
    /// </summary>
    private bool TryActivateOrTrialAndSave(
        Helpers.ILicenseApi apiLocal,
        string? mgHash,
        string? sidHash,
        string? uuidHash,
        string? bbHash,
        string? biosHash,
        string? tpmHash)
    {
        var activationWindow = new LicenseActivationWindow(
            apiLocal,
            mg: mgHash,
            manualChangeMode: false);

        // Only a dialog result of true continues; false and null both end here.
        var ok = Helpers.WinHelper.ShowDialogWithShake(activationWindow) == true;
        if (!ok) return false;

        // A successful full activation is checked first, so it wins over a trial result if both
        // are set.
        if (activationWindow.Result is { Success: true })
        {
            Helpers.LicenseStore.SaveActivationResult(
                result: activationWindow.Result,
                machineGuidHash: mgHash,
                windowsSidHash: sidHash,
                systemUuidHash: uuidHash,
                baseBoardSerialHash: bbHash,
                biosSerialHash: biosHash,
                tpmEkHash: tpmHash,
                offlineGraceAfterCheck: GracePeriod
            );
            return true;
        }

        if (activationWindow.TrialResult is { Success: true } trial)
        {
            // Uses the trial response's server time when present, otherwise local UTC; every
            // timestamp in the cache below is anchored to this value.
            var now = trial.ServerTimeUtc ?? DateTime.UtcNow;
            // The tick count is stored next to the wall-clock timestamps in the cache.
            long tick = Environment.TickCount64;
            // The trial token gets a TRIAL| prefix. Expiry defaults to five days after now, and
            // the next check defaults to now. Offline grace ends at now, so a trial gets no
            // offline grace. Blank hashes are stored as null.
            var cache = new Helpers.ActivationCache
            {
                ActivationToken = "TRIAL|" + trial.TrialToken,
                ExpiresAtUtc = trial.ExpiresAtUtc ?? now.AddDays(5),
                LastVerifiedUtc = now,
                NextCheckDueUtc = trial.NextCheckDueUtc ?? now,
                LastSeenUtc = now,
                LastTickMs = tick,
                LastServerTimeUtc = trial.ServerTimeUtc,
                OfflineGraceUntilUtc = now,
                MachineGuidHash = string.IsNullOrWhiteSpace(mgHash) ? null : mgHash,
                WindowsSidHash = string.IsNullOrWhiteSpace(sidHash) ? null : sidHash,
                SystemUuidHash = string.IsNullOrWhiteSpace(uuidHash) ? null : uuidHash,
                BaseBoardSerialHash = string.IsNullOrWhiteSpace(bbHash) ? null : bbHash,
                BiosSerialHash = string.IsNullOrWhiteSpace(biosHash) ? null : biosHash,
                TpmEkHash = string.IsNullOrWhiteSpace(tpmHash) ? null : tpmHash,
                MaskedKey = "(TRIAL)",
                CustomerEmail = "Trial User"
            };
            Helpers.LicenseStore.Save(cache);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs on PreviewKeyDown for every window and does nothing until a MainWindow is the
    /// application's main window. Setting Handled stops the key before the focused control sees it.
    /// </summary>
    private void HandleGlobalKeyDown(object sender, KeyEventArgs e)
    {
        if (Application.Current.MainWindow is not MainWindow mainWindow) return;

        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. The
        // unwrapped key is what lets Ctrl+Alt+S match; F1, F5 and Escape compare e.Key, so they do
        // not match with Alt held.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // ── Ctrl+Alt+S (Save As) ──
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt)
            && key == Key.S)
        {
            // Checked before the plain Ctrl shortcuts; those require exactly the Control modifier,
            // so Ctrl+Alt+S never reaches Save.
            mainWindow.Global_SaveAs();
            e.Handled = true;
            return;
        }

        // F1 toggles the manual: if a manual window is open it is closed, otherwise the overview
        // page opens with the main window passed along.
        if (e.Key == Key.F1)
        {
            var existingWindow = Application.Current.Windows.OfType<manualWindow>().FirstOrDefault();
            if (existingWindow != null)
            {
                existingWindow.Close();
            }
            else
            {
                manualWindow.OpenManualPage(System.IO.Path.Combine("md", "000_Overview.md"), Application.Current.MainWindow);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.F5) { mainWindow.Global_Run(); e.Handled = true; }
        else if (key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { mainWindow.Global_Find(); e.Handled = true; }
        else if (key == Key.N && Keyboard.Modifiers == ModifierKeys.Control) { mainWindow.Global_New(); e.Handled = true; }
        else if (key == Key.O && Keyboard.Modifiers == ModifierKeys.Control) { mainWindow.Global_Open(); e.Handled = true; }
        else if (key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { mainWindow.Global_Save(); e.Handled = true; }
        else if (key == Key.P && Keyboard.Modifiers == ModifierKeys.Control) { mainWindow.Global_Print(); e.Handled = true; }
        else if (e.Key == Key.Escape && mainWindow.isConnecting)
        {
            // Escape acts only while isConnecting is set. It clears the flag, restores the cursor
            // and collapses every Ellipse directly inside a Grid child of FlowSheet. Handled stays
            // false, so Escape still reaches the focused control.
            mainWindow.isConnecting = false;
            Mouse.OverrideCursor = null;
            if (mainWindow != null)
            {
                foreach (var child in mainWindow.FlowSheet.Children.OfType<Grid>())
                {
                    foreach (var ellipse in child.Children.OfType<Ellipse>())
                    {
                        ellipse.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Calling this again does nothing. It starts one 200 ms timer whose ticks scan all open
    /// windows, so floating windows created later are hooked within about one interval.
    /// </summary>
    private void StartXceedFloatingRestoreFix()
    {
        if (_xceedRestoreFixTimer != null) return;

        _xceedRestoreFixTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };

        _xceedRestoreFixTimer.Tick += (_, __) =>
        {
            foreach (Window w in Application.Current.Windows)
                TryHookXceedFloatingDoc(w);
        };

        _xceedRestoreFixTimer.Start();
    }

    /// <summary>
    /// A null FullName compares as an empty string and never matches, and subclasses of that type
    /// are not matched either.
    /// </summary>
    private static bool IsXceedFloatingDoc(Window w)
    {
        // “정확히 이 타입”만 잡고 싶다
        return (w.GetType().FullName ?? "") == "Xceed.Wpf.AvalonDock.Controls.LayoutDocumentFloatingWindowControl";
    }

    /// <summary>
    /// Reads the public IsMaximized instance property by reflection; a missing property or a
    /// non-bool value counts as false.
    /// </summary>
    private static bool GetIsMaximizedFlag(Window w)
    {
        var p = w.GetType().GetProperty("IsMaximized", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (p == null) return false;

        var v = p.GetValue(w);
        return v is bool b && b;
    }

    // 상속 계층까지 포함해서 private method 찾기
    private static System.Reflection.MethodInfo? FindNonPublicInstanceMethod(Type t, string name)
    {
        // Walks from the given type up through its base types, because GetMethod with NonPublic
        // does not return private methods declared on a base class. BaseType becomes null past
        // object, which ends the loop with null.
        while (t != null)
        {
            var m = t.GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (m != null) return m;
            t = t.BaseType!;
        }
        return null;
    }

    // 이게 핵심: 조건 무시하고 강제로 maximize 상태를 끄게 만들기
    private readonly HashSet<IntPtr> _reentry = new();

    /// <summary>
    /// Invokes the window's non-public UpdateMaximizedState with false, found anywhere in its type
    /// hierarchy; if no such method exists, nothing happens.
    /// </summary>
    private void ForceClearXceedIsMaximized(Window w)
    {
        var hwnd = new WindowInteropHelper(w).Handle;
        if (hwnd == IntPtr.Zero) return;

        // 이미 처리 중이면 막기(재진입 방지)
        if (_reentry.Contains(hwnd)) return;
        _reentry.Add(hwnd);

        try
        {
            var m = FindNonPublicInstanceMethod(w.GetType(), "UpdateMaximizedState");
            if (m != null)
                m.Invoke(w, new object[] { false });
        }
        finally
        {
            // Removed in finally, so an exception from Invoke does not leave that handle blocked
            // for later restores.
            _reentry.Remove(hwnd);
        }
    }

    /// <summary>
    /// Handles that already have a hook, so the timer's repeated scans add at most one hook per
    /// window handle.
    /// </summary>
    private readonly HashSet<IntPtr> _xceedHooked = new();

    /// <summary>
    /// Transparent windows and windows of other types are skipped. A matching window whose handle
    /// does not exist yet is skipped too and retried on a later tick.
    /// </summary>
    private void TryHookXceedFloatingDoc(Window w)
    {
        if (w == null) return;
        if (w.AllowsTransparency) return;
        if (!IsXceedFloatingDoc(w)) return;

        var hwnd = new WindowInteropHelper(w).Handle;
        if (hwnd == IntPtr.Zero) return;
        if (_xceedHooked.Contains(hwnd)) return;

        var src = HwndSource.FromHwnd(hwnd);
        if (src == null) return;

        // When a window is resized to the restored state but still reports IsMaximized, the flag
        // is forced off. The hook never sets handled and returns zero, so the window's normal
        // message processing continues.
        src.AddHook((IntPtr h, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            // WM_SIZE, SIZE_RESTORED
            if (msg == WM_SIZE && wParam.ToInt32() == SIZE_RESTORED)
            {
                if (GetIsMaximizedFlag(w))
                {
                    ForceClearXceedIsMaximized(w);
                }
            }
            return (IntPtr)0;
        });

        _xceedHooked.Add(hwnd);
    }
}
