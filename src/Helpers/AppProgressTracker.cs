/*
 * Shows a small tool window on the calling thread with a message, a bar and an optional Cancel
 * button. The caller calls ReportTask or StepTask as it works and awaits YieldUI between steps so
 * the window can repaint. The window only closes when Dispose runs. The static
 * RunWithDelayedBusyPopupAsync overloads instead wrap work in a DelayedBusyPopup. That popup
 * builds its window on a separate STA thread with its own dispatcher and shows it only if the work
 * outlasts the delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace OBLELIX.Helpers
{
    /// <summary>
    /// A small progress window for long runs on the UI thread (3D rebuilds, report builds): a
    /// message line, a bar over the expected number of steps and, when the caller can stop, a
    /// Cancel button. Disposing closes it.
    /// </summary>
    public sealed class AppProgressTracker : IDisposable
    {
        private readonly Window _window;
        private readonly TextBlock _message;
        private readonly ProgressBar _bar;
        private bool _disposed;

        public AppProgressTracker(Window owner, int totalSteps, string title, string initialMessage, Action onCancelRequested = null)
        {
            _message = new TextBlock { Text = initialMessage ?? "", TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 8) };
            // The maximum is kept at least 1, so a total of 0 or less still gives a usable range
            // (0 steps gives Maximum 1).
            _bar = new ProgressBar { Height = 16, Minimum = 0, Maximum = Math.Max(1, totalSteps) };
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(_message);
            panel.Children.Add(_bar);
            if (onCancelRequested != null)
            {
                var cancel = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
                // The button is disabled, so the callback runs at most once. It only requests a
                // stop; the run must check for it and end itself. The next ReportTask or StepTask
                // overwrites "Cancelling...".
                cancel.Click += (_, __) => { cancel.IsEnabled = false; _message.Text = "Cancelling..."; onCancelRequested(); };
                panel.Children.Add(cancel);
            }

            _window = new Window
            {
                Title = title ?? "",
                Content = panel,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.ToolWindow,
                WindowStartupLocation = owner != null && owner.IsLoaded ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            };
            // Both the owner and CenterOwner are used only for a loaded owner; otherwise the
            // window is centred on the screen with no owner.
            if (owner != null && owner.IsLoaded) _window.Owner = owner;
            // The run may not close the window itself; only Dispose does.
            _window.Closing += (_, e) => e.Cancel = !_disposed;
            _window.Show();
        }

        /// <summary>Shows what is being done now without advancing the bar.</summary>
        public void ReportTask(string message)
        {
            if (_disposed) return;
            _message.Text = message ?? "";
        }

        /// <summary>Advances the bar by <paramref name="steps"/> and shows the message.</summary>
        public void StepTask(string message, int steps = 1)
        {
            if (_disposed) return;
            // Negative steps count as 0, and the value is capped at Maximum. For example, with
            // Maximum 10 and Value 9, three steps give 10.
            _bar.Value = Math.Min(_bar.Maximum, _bar.Value + Math.Max(0, steps));
            _message.Text = message ?? "";
        }

        /// <summary>Lets the window repaint and take the Cancel click before the run goes on.</summary>
        public async Task YieldUI()
        {
            // Rendering and input run at higher priority than Background, so they are processed
            // before the run continues.
            await Dispatcher.Yield(DispatcherPriority.Background);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The flag must be set before Close, or the Closing handler would cancel the close.
            _disposed = true;
            _window.Close();
        }

        /// <summary>
        /// Runs <paramref name="work"/> and shows a busy popup only when it takes longer than
        /// <paramref name="delayMs"/>. The popup runs on its own UI thread, so it shows and moves
        /// even while the work blocks this one; its bar fills over
        /// <paramref name="estimatedDurationMs"/> and stops short of the end.
        /// </summary>
        public static async Task RunWithDelayedBusyPopupAsync(Window owner, Func<Task> work, string title, string message, int delayMs = 300, int estimatedDurationMs = 0)
        {
            // The using disposes the popup after the work finishes or throws. The yield lets
            // queued rendering and input on this thread run before the work starts.
            using var popup = new DelayedBusyPopup(owner, title, message, delayMs, estimatedDurationMs);
            await Dispatcher.Yield(DispatcherPriority.Background);
            await work();
        }

        public static async Task<bool> RunWithDelayedBusyPopupAsync(Window owner, Func<bool> work, string title, string message, int delayMs = 300, int estimatedDurationMs = 0)
        {
            using var popup = new DelayedBusyPopup(owner, title, message, delayMs, estimatedDurationMs);
            await Dispatcher.Yield(DispatcherPriority.Background);
            // The work runs synchronously here; the popup's own thread keeps showing and updating.
            return work();
        }

        private sealed class DelayedBusyPopup : IDisposable
        {
            private readonly Thread _thread;
            private Dispatcher _dispatcher;
            private Window _win;
            private DispatcherTimer _tick;
            private readonly ManualResetEventSlim _ready = new(false);

            public DelayedBusyPopup(Window owner, string title, string message, int delayMs, int estimatedDurationMs)
            {
                // The owner's bounds are read here on the caller's thread, since the popup thread
                // cannot touch the owner. A maximized, minimized or unloaded owner falls back to
                // the work area.
                Rect area = owner != null && owner.IsLoaded && owner.WindowState == WindowState.Normal
                    ? new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight)
                    : SystemParameters.WorkArea;

                _thread = new Thread(() =>
                {
                    _dispatcher = Dispatcher.CurrentDispatcher;
                    var shown = DateTime.UtcNow;
                    var bar = new ProgressBar { Height = 14, Maximum = 100, IsIndeterminate = estimatedDurationMs <= 0, Margin = new Thickness(0, 10, 0, 0) };
                    var panel = new StackPanel { Margin = new Thickness(16) };
                    panel.Children.Add(new TextBlock { Text = message ?? "", TextWrapping = TextWrapping.Wrap });
                    panel.Children.Add(bar);
                    var tick = _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                    // The bar shows elapsed time as a percentage of the estimate, capped at 95.
                    // With a 2000 ms estimate, 1000 ms in gives 50. This timer is started only
                    // when the estimate is positive.
                    tick.Tick += (_, __) => bar.Value = Math.Min(95, (DateTime.UtcNow - shown).TotalMilliseconds * 100.0 / estimatedDurationMs);
                    var delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(0, delayMs)) };
                    delay.Tick += (_, __) =>
                    {
                        delay.Stop();
                        _win = new Window
                        {
                            Title = title ?? "", Content = panel, Width = 380, SizeToContent = SizeToContent.Height,
                            ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.ToolWindow, Topmost = true,
                            ShowInTaskbar = false, ShowActivated = false, WindowStartupLocation = WindowStartupLocation.Manual,
                            Left = area.Left + (area.Width - 380) / 2, Top = area.Top + area.Height / 3,
                        };
                        // Resetting the start time makes the bar count from when the window
                        // appears, not from when the thread started.
                        shown = DateTime.UtcNow;
                        _win.Show();
                        if (estimatedDurationMs > 0) tick.Start();
                    };
                    delay.Start();
                    // This signals that _dispatcher and _tick are set. The Wait below blocks the
                    // constructor until then, so Dispose always finds the dispatcher.
                    _ready.Set();
                    Dispatcher.Run();
                });
                // WPF windows need an STA thread. A background thread does not keep the process
                // alive.
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.IsBackground = true;
                _thread.Start();
                _ready.Wait();
            }

            public void Dispose()
            {
                // Disposal is posted to the popup thread and not awaited. If the delay has not
                // fired yet, _win is null and no window ever appears. InvokeShutdown ends
                // Dispatcher.Run, so the thread exits.
                _dispatcher?.BeginInvoke(new Action(() =>
                {
                    _tick?.Stop();
                    _win?.Close();
                    _dispatcher.InvokeShutdown();
                }), DispatcherPriority.Send);
            }
        }
    }
}
