using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Xceed.Wpf.AvalonDock.Layout;
using Color = System.Windows.Media.Color;

namespace OBLELIX
{
    internal enum AgentChatMessageRole { User, Assistant }

    /// <summary>
    /// One line of the AI activity log kept by the command center (MainWindow.AiCommandCenterHooks.xaml.cs).
    /// </summary>
    internal sealed record AiChatLogEntry(DateTime Timestamp, string Operation, AgentChatMessageRole Role, string SourceLabel, string Message);

    /// <summary>
    /// What the status panel shows of the AgentBridge: whether the MCP endpoint is up and where it
    /// listens.
    /// </summary>
    internal sealed record AiBridgeStatus(bool Connected, string ListenerUrl);

    /// <summary>
    /// The AgentBridge as seen from the main window: the MCP endpoint hosted by the AI settings
    /// window (Win_AiSettings), which is created on first use and owned by the main window.
    /// </summary>
    internal sealed class AiAgentBridgeService
    {
        private Win_AiSettings _controller;

        internal void EnsureRunning(MainWindow owner, AiExecutionNoteService notes) => _controller = owner.EnsureAiController();

        internal AiBridgeStatus GetStatus() =>
            new(_controller?.HasMcpConnection == true, "http://127.0.0.1:" + PesMcpHost.Port + "/");
    }

    /// <summary>
    /// Resolves the Windows account that AI actions are recorded under.
    /// </summary>
    internal sealed class AiExecutionNoteService
    {
        internal bool TryResolveCurrentExecutionNote(out string windowsUser, out string note, out DateTime resolvedAt)
        {
            using var identity = WindowsIdentity.GetCurrent();
            windowsUser = identity?.Name ?? "";
            note = string.IsNullOrWhiteSpace(windowsUser) ? "" : "PES session of " + windowsUser;
            resolvedAt = DateTime.Now;
            return !string.IsNullOrWhiteSpace(windowsUser);
        }
    }

    /// <summary>
    /// Status line under the AI activity log (AiActivityStatusText).
    /// </summary>
    internal sealed class AiChatActionStatus
    {
        private readonly TextBlock _target;
        internal AiChatActionStatus(TextBlock target) => _target = target;
        internal string StatusMessage { get => _target.Text; set => _target.Text = value ?? ""; }
    }

    public partial class MainWindow
    {
        private readonly DispatcherTimer _aiUiStateTimer = new();
        private readonly DispatcherTimer _aiWindowsUserCheckTimer = new();
        private readonly object _aiLogLock = new();
        private readonly ConcurrentQueue<AiChatLogEntry> _aiLogEntries = new();
        private readonly AiAgentBridgeService _aiSqlAgentBridgeMcpService = new();
        private readonly AiExecutionNoteService _executionNoteService = new();
        private AiBridgeStatus _lastAiBridgeStatus;
        private Task _aiBridgeSwitchTask;
        private bool _aiLogAutoScroll = true;
        private string _aiCommandState = "READY";
        private string _aiCommandTarget = "";
        private string AiActivityLogFilterKey = "전체";
        private AiChatActionStatus _aiChatAction;

        private AiChatActionStatus AiChatAction => _aiChatAction ??= new AiChatActionStatus(AiActivityStatusText);
        private string AiLogOperation => _aiCommandState;
        private static string AiLogWindowsUser => Environment.UserName;

        private static readonly Color AiLogUserColor = (Color)ColorConverter.ConvertFromString("#000000");
        private static readonly Color AiLogAssistantColor = (Color)ColorConverter.ConvertFromString("#204C8C");
        private static readonly Color AiLogSqlColor = (Color)ColorConverter.ConvertFromString("#1F8A70");
        private static readonly Color AiLogActionColor = (Color)ColorConverter.ConvertFromString("#3B9BE5");
        private static readonly Color AiLogRuntimeColor = (Color)ColorConverter.ConvertFromString("#706C6A");
        private static readonly Color AiLogStatusColor = (Color)ColorConverter.ConvertFromString("#3B9BE5");
        private static readonly Color AiLogWarningColor = (Color)ColorConverter.ConvertFromString("#A9731A");
        private static readonly Color AiLogErrorColor = (Color)ColorConverter.ConvertFromString("#A33B46");
        private static readonly Color AiLogInfoColor = (Color)ColorConverter.ConvertFromString("#2E2B29");

        private static SolidColorBrush ParseColor(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

        private bool IsAiFeatureEnabled() => _isAiMode;

        private bool IsAiBridgeSwitchingOn => _aiBridgeSwitchTask?.IsCompleted == false;

        /// <summary>
        /// The AI settings window hosts the MCP endpoint; one instance lives as long as the main
        /// window and is hidden rather than closed.
        /// </summary>
        internal Win_AiSettings EnsureAiController()
        {
            if (_aiController == null)
            {
                _aiController = new Win_AiSettings { Owner = this };
                _aiController.Closing += (_, e) =>
                {
                    if (_aiShutdownPending) return;
                    e.Cancel = true;
                    _aiController.Hide();
                };
            }
            return _aiController;
        }

        private void OpenAiConnectionSettings()
        {
            var controller = EnsureAiController();
            controller.Show();
            controller.Activate();
        }

        /// <summary>
        /// "ON" starts the MCP endpoint and then polls for the Windows user; "OFF" stops it. The
        /// panel shows the switching state while the task runs.
        /// </summary>
        private void SetAiControlMode(string mode)
        {
            if (string.Equals(mode, "ON", StringComparison.OrdinalIgnoreCase))
            {
                _isAiMode = true;
                _aiBridgeSwitchTask = SwitchAiBridgeOnAsync();
            }
            else
            {
                _isAiMode = false;
                _aiBridgeSwitchTask = SwitchAiBridgeOffAsync();
            }
            UpdateAiUiState();
        }

        private async Task SwitchAiBridgeOnAsync()
        {
            _aiConnectionChanging = true;
            SetAiPanelState("RUNNING", isBusy: true);
            try
            {
                _aiSqlAgentBridgeMcpService.EnsureRunning(this, _executionNoteService);
                await _aiController.StartMcpFromPanelAsync();
                _lastAiBridgeStatus = _aiSqlAgentBridgeMcpService.GetStatus();
                AppendAiActivityLog("AgentBridge " + (_lastAiBridgeStatus.Connected ? "started" : "did not start"));
                if (_lastAiBridgeStatus.Connected)
                    _aiWindowsUserCheckTimer.Start();
            }
            finally
            {
                _aiConnectionChanging = false;
                RefreshAiBridgeUiState();
            }
        }

        private async Task SwitchAiBridgeOffAsync()
        {
            _aiWindowsUserCheckTimer.Stop();
            if (_aiController == null) return;
            _aiConnectionChanging = true;
            try
            {
                await _aiController.StopMcpFromPanelAsync();
                _lastAiBridgeStatus = _aiSqlAgentBridgeMcpService.GetStatus();
                AppendAiActivityLog("AgentBridge stopped");
            }
            finally
            {
                _aiConnectionChanging = false;
                RefreshAiBridgeUiState();
            }
        }

        private void AiWindowsUserCheckTimer_Tick(object sender, EventArgs e) => RefreshAiBridgeUiWhenWindowsUserAvailable();

        /// <summary>
        /// Runs on every tick of the command center timer: the toggle template follows its Tag
        /// (ON / RUNNING / OFF) and the lamps follow the bridge status.
        /// </summary>
        private void UpdateAiUiState()
        {
            if (!IsAiBridgeSwitchingOn)
                _lastAiBridgeStatus = _aiSqlAgentBridgeMcpService.GetStatus();
            AiConnectionToggle.Tag = IsAiBridgeSwitchingOn ? "RUNNING" : IsAiReadyForInput() ? "ON" : "OFF";
            UpdateAiActivityStatus(_aiCommandState);
        }

        /// <summary>
        /// Shapes can only be placed from the palette onto a flowsheet; while a workbook document
        /// is the selected one, the palette is disabled.
        /// </summary>
        private void UpdateLeftPaletteWorkBookEditingState()
        {
            var selected = DocumentsHost?.Children.OfType<LayoutDocument>().FirstOrDefault(d => d.IsSelected);
            LeftPaletteScrollViewer.IsEnabled = selected == null || selected.Content is FlowSheetView;
        }

        private void EnsureAiCommandCenterElements()
        {
            AiActivityLogBox.Document ??= CreateAiLogDocument();
            AiConnectionToggle.Tag = "OFF";
        }

        /// <summary>
        /// Builds the log document from the kept entries; "전체" shows every entry, any other key
        /// only the entries of that operation.
        /// </summary>
        private FlowDocument CreateAiLogDocument(string filterKey = "전체")
        {
            var document = new FlowDocument();
            foreach (AiChatLogEntry entry in _aiLogEntries)
            {
                if (filterKey != "전체" && !string.Equals(entry.Operation, filterKey, StringComparison.OrdinalIgnoreCase))
                    continue;
                var brush = new SolidColorBrush(ResolveAiLogColor(entry));
                brush.Freeze();
                var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 6) };
                paragraph.Inlines.Add(new Run($"{entry.Timestamp:HH:mm:ss}  [{ToDisplayLogSource(entry.SourceLabel)}] ") { Foreground = brush, FontWeight = FontWeights.Bold });
                paragraph.Inlines.Add(new Run(entry.Message) { Foreground = brush });
                document.Blocks.Add(paragraph);
            }
            return document;
        }

        // The command center follows the AI log: pressing, dragging or wheeling up inside it pauses
        // auto-scroll, and releasing at the bottom with nothing selected resumes it.
        private void MainWindow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (AiActivityLogBox.IsMouseOver) SetAiLogAutoScroll(false);
        }

        private void MainWindow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!AiActivityLogBox.IsMouseOver || !AiActivityLogBox.Selection.IsEmpty) return;
            double distanceToBottom = AiActivityLogBox.ExtentHeight - AiActivityLogBox.VerticalOffset - AiActivityLogBox.ViewportHeight;
            SetAiLogAutoScroll(distanceToBottom <= 12);
        }

        private void MainWindow_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && AiActivityLogBox.IsMouseOver) SetAiLogAutoScroll(false);
        }

        private void MainWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0 && AiActivityLogBox.IsMouseOver) SetAiLogAutoScroll(false);
        }
    }
}
