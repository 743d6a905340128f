/*
 * Runs the main window's AI command center panel. It registers window-level mouse and key handlers
 * that also fire for events already marked handled, and starts a fast timer that refreshes the
 * panel. The panel's lamps, badges and labels follow three inputs: the last known AgentBridge
 * status in _lastAiBridgeStatus, the AI feature switch, and the command state. Activity messages
 * go through AppendAiActivityLog, which moves the work onto the UI dispatcher and sorts each
 * message by keyword into a source and an operation. It then adds the entry to a bounded queue
 * under _aiLogLock and rebuilds the filtered log document. Status drawing has three tiers: status
 * unknown (null), AI on, and AI off, where the off tier also shows a pending switch-on.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml.Serialization;
using Xceed.Wpf.AvalonDock.Layout;
using HelixToolkit.SharpDX;
using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.Wpf.SharpDX.Model;
using HelixToolkit.Wpf.SharpDX.Model.Scene;
using Matrix = SharpDX.Matrix;
using Media3D = System.Windows.Media.Media3D;
using Microsoft.Web.WebView2.Core;
using SharpDX;
using SharpVectors;
using SharpDXViewport3D = HelixToolkit.Wpf.SharpDX.Viewport3DX;

namespace OBLELIX
{
    public partial class MainWindow
    {
        #region AI command center hooks

        /// <summary>
        /// Meant to run once: a second call would add the routed handlers and the Tick
        /// subscriptions again, so each event and tick would be handled twice.
        /// </summary>
        private void WireAiCommandCenter()
        {
            EnsureAiCommandCenterElements();

            // The trailing true makes the window receive these events even after a child control
            // has marked them handled, so the command center still sees clicks and keys that inner
            // controls consume.
            AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(MainWindow_PreviewMouseLeftButtonUp), true);
            AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(MainWindow_PreviewMouseLeftButtonDown), true);
            AddHandler(PreviewMouseMoveEvent, new MouseEventHandler(MainWindow_PreviewMouseMove), true);
            // This is the bubbling MouseWheelEvent, not its preview counterpart, although the
            // handler's name says preview.
            AddHandler(MouseWheelEvent, new MouseWheelEventHandler(MainWindow_PreviewMouseWheel), true);
            AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(Window_PreviewKeyDown), true);

            // At 180 ms the tick refreshes the palette editing state and the AI UI state about
            // five or six times a second (1000 / 180 ≈ 5.6).
            _aiUiStateTimer.Interval = TimeSpan.FromMilliseconds(180);
            _aiUiStateTimer.Tick += AiUiStateTimer_Tick;
            _aiUiStateTimer.Start();

            // Only the interval and handler are set here and the timer is not started.
            // RefreshAiBridgeUiWhenWindowsUserAvailable stops it once it is no longer needed.
            _aiWindowsUserCheckTimer.Interval = TimeSpan.FromMilliseconds(350);
            _aiWindowsUserCheckTimer.Tick += AiWindowsUserCheckTimer_Tick;

            // The panel starts in the OFF state. The bridge is not started until AI is switched
            // on (by the user, or by MainWindow_Loaded when the resume flag is set).
            SetAiPanelState("OFF", "AI 연결 끔", "OFF", isBusy: false);
            AppendAiActivityLog("AI command center initialized. AgentBridge starts only after AI ON.");
        }

        /// <summary>
        /// Does nothing until a status has been fetched, so the panel keeps whatever it shows.
        /// After that, Connected picks READY or OFF.
        /// </summary>
        private void RefreshAiBridgeUiState()
        {
            if (_lastAiBridgeStatus is null)
                return;

            if (_lastAiBridgeStatus.Connected)
                SetAiPanelState("READY", $"AI 연결 ON ({_lastAiBridgeStatus.ListenerUrl})");
            else
                SetAiPanelState("OFF", "AI 연결 끔");
        }

        /// <summary>
        /// One polling step. If the bridge is not connected, the check timer stops. Otherwise the
        /// step waits for an execution note with a non-blank Windows user. Until one appears it
        /// returns without stopping the timer, so the next tick tries again.
        /// </summary>
        private void RefreshAiBridgeUiWhenWindowsUserAvailable()
        {
            if (_lastAiBridgeStatus?.Connected != true)
            {
                _aiWindowsUserCheckTimer.Stop();
                return;
            }

            // Only the Windows user output matters here; the other two outputs are discarded.
            if (_executionNoteService.TryResolveCurrentExecutionNote(out string windowsUser, out _, out _) &&
                !string.IsNullOrWhiteSpace(windowsUser))
            {
                try
                {
                    // If EnsureRunning or GetStatus throws, the earlier status stays in place. The
                    // UI is still refreshed and the timer still stopped, so this path does not
                    // retry a failed refresh.
                    _aiSqlAgentBridgeMcpService.EnsureRunning(this, _executionNoteService);
                    _lastAiBridgeStatus = _aiSqlAgentBridgeMcpService.GetStatus();
                }
                catch
                {
                    // Keep the previous status if AgentBridge status refresh is temporarily unavailable.
                }

                RefreshAiBridgeUiState();
                AppendAiActivityLog($"AgentBridge user/note ready: windowsUser={windowsUser}");
                _aiWindowsUserCheckTimer.Stop();
            }
        }

        private void AiUiStateTimer_Tick(object? sender, EventArgs e)
        {
            UpdateLeftPaletteWorkBookEditingState();
            UpdateAiUiState();
        }

        private void AiConnectionSettings_Click(object sender, RoutedEventArgs e) => OpenAiConnectionSettings();

        private void AiConnectionToggle_Click(object sender, RoutedEventArgs e)
        {
            // A ready connection and an in-progress switch-on both count as "on", so a click
            // during startup asks for OFF rather than starting a second switch-on.
            if (IsAiReadyForInput() || IsAiBridgeSwitchingOn)
                SetAiControlMode("OFF");
            else
                SetAiControlMode("ON");
        }

        private void SetAiPanelState(string operationState, string? statusText = null, string? targetState = null, bool? isBusy = null)
        {
            // Can be called from any thread. Off the UI thread it posts itself through BeginInvoke
            // and returns at once, so the panel updates later and asynchronously.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => SetAiPanelState(operationState, statusText, targetState, isBusy));
                return;
            }

            if (statusText is not null)
                UpdateAiActivityStatus(operationState, statusText);
            else
                UpdateAiActivityStatus(operationState);
        }

        private void AppendAiActivityLog(string message)
        {
            // Takes the same thread hop. The runtime user, note and license flag are read when the
            // message reaches the UI thread, not when it was posted.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => AppendAiActivityLog(message));
                return;
            }

            var runtime = AiApiChat.GetRuntimeLogEntry().details;
            string windowsUser = runtime.WindowsUser;
            string note = runtime.Note;
            bool isLicensed = runtime.IsLicensed;

            AppendAiActivityLogCore(message, windowsUser, note, isLicensed);
        }

        private void AppendAiActivityLogCore(string message, string? windowsUser, string? note, bool? isLicensed)
        {
            // The lock keeps queue changes and document rebuilds in step with
            // RefreshAiLogDocument. Every append rebuilds the whole filtered document instead of
            // adding one entry.
            lock (_aiLogLock)
            {
                _aiLogEntries.Enqueue(CreateAiLogEntry(message, windowsUser, note));
                const int maxLogEntries = 800;
                // Trims from the front: adding an 801st entry dequeues the oldest, so the queue
                // never stays above 800 entries.
                while (_aiLogEntries.Count > maxLogEntries)
                    _aiLogEntries.TryDequeue(out _);

                AiActivityLogBox.Document = CreateAiLogDocument(AiActivityLogFilterKey);
            }

            UpdateAiActivityStatus(AiLogOperation, AiActivityStatusText.Text);

            if (_aiLogAutoScroll)
            {
                // Background priority lets the new document finish layout before scrolling, so
                // ScrollToEnd reaches the real last line.
                Dispatcher.BeginInvoke(() => AiActivityLogBox.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private AiChatLogEntry CreateAiLogEntry(string message, string? windowsUser, string? note)
        {
            string operation = ResolveAiLogOperation(message);
            message = NormalizeAiLogMessageText(message);

            // In this mode every entry is filed as an assistant "Control" entry, whatever the
            // message says.
            if (string.Equals(AiLogWindowsUser, "Return !!", StringComparison.OrdinalIgnoreCase))
                return new AiChatLogEntry(DateTime.Now, operation, AgentChatMessageRole.Assistant, "Control", message);

            string sourceLabel = ResolveAiLogSourceLabel(message);
            AgentChatMessageRole role = string.Equals(sourceLabel, "User", StringComparison.OrdinalIgnoreCase)
                ? AgentChatMessageRole.User
                : AgentChatMessageRole.Assistant;
            return new AiChatLogEntry(DateTime.Now, operation, role, sourceLabel, message);
        }

        private string NormalizeAiLogMessageText(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || !message.Contains("\\u", StringComparison.Ordinal))
                return message;

            return Regex.Replace(
                message,
                @"\\u([0-9a-fA-F]{4})",
                match => ((char)Convert.ToInt32(match.Groups[1].Value, 16)).ToString());
        }

        private string ResolveAiLogSourceLabel(string message)
        {
            // The first match wins, so a message that mentions both "AgentBridge" and "SQL" is
            // labelled AgentBridge. Matching ignores case and finds substrings, so "PostgreSQL"
            // also counts as SQL CLI.
            if (string.IsNullOrWhiteSpace(message))
                return "Info";

            if (ContainsAny(message, "Interactive Agent response", "Native chat response received", "Direct response", "AgentBridge"))
                return "AgentBridge";
            if (ContainsAny(message, "SQL"))
                return "SQL CLI";

            return "Info";
        }

        private string ResolveAiLogOperation(string message)
        {
            // Any label not listed, including "Info", falls through to "AgentBridge". For example,
            // a message "Loaded" gets source "Info" but operation "AgentBridge".
            string source = ResolveAiLogSourceLabel(message);
            if (string.Equals(source, "User", StringComparison.OrdinalIgnoreCase))
                return "User";
            if (string.Equals(source, "AgentBridge", StringComparison.OrdinalIgnoreCase))
                return "AgentBridge";
            if (string.Equals(source, "SQL CLI", StringComparison.OrdinalIgnoreCase))
                return "SQL CLI";
            if (string.Equals(source, "Control", StringComparison.OrdinalIgnoreCase))
                return "Control";

            return "AgentBridge";
        }

        private bool ContainsAny(string message, params string[] values)
        {
            foreach (var value in values)
            {
                // Ordinal, case-insensitive substring test. An empty values array returns false.
                if (message.Contains(value, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private void UpdateAiActivityStatus(string operationState, string? statusText = null)
        {
            UpdateAiActivityStatus(operationState, statusText, AiConnectionLabel, AiModeLabel);
        }

        /// <summary>
        /// The statusText argument is replaced in every branch. The shown text is always rebuilt
        /// from _lastAiBridgeStatus: checking when null, ON with the listener URL when on and
        /// connected, and OFF with the URL otherwise.
        /// </summary>
        private void UpdateAiActivityStatus(string operationState, string? statusText, TextBlock statusLabel, TextBlock modeLabel)
        {
            bool isOn = IsAiFeatureEnabled();
            bool isConnectionReady = _lastAiBridgeStatus?.Connected == true;

            if (_lastAiBridgeStatus is null)
                statusText = "AI 연결 확인 중...";
            else if (isOn && isConnectionReady)
                statusText = $"MCP 연결 ON ({_lastAiBridgeStatus.ListenerUrl})";
            else
                statusText = $"MCP 연결 OFF ({_lastAiBridgeStatus.ListenerUrl})";
            statusLabel.Text = statusText;
            modeLabel.Text = "OFF";

            // Same three tiers as the text: checking, on and connected, or anything else.
            string connectionColor = _lastAiBridgeStatus is null
                ? "#D3EDF8"
                : isOn && isConnectionReady
                    ? "#D8F3E8"
                    : "#FDEDEF";
            AiConnectionStatusBadge.Background = ParseColor(connectionColor);

            AiCommandStatusBadge.Background = ParseColor("#F4F1EC");
            AiModeBar.Background = ParseColor("#F4F1EC");
            AiModeText.Foreground = ParseColor("#8A8588");

            if (_lastAiBridgeStatus is null)
            {
                AiConnectionLamp.Fill = ParseColor("#8FA8B8");
                UpdateAiCommandLamp();
                AiOperationText.Text = "확인 중";
                AiConnectionSettings.IsEnabled = true;
                // While the status is unknown, the toggle is usable only if the feature switch is
                // already on.
                AiConnectionToggle.IsEnabled = isOn;
                AiControlBadgeText.Text = "확인 중";
                AiControlBadge.Background = ParseColor("#D3EDF8");
                return;
            }

            UpdateAiCommandLamp();

            // With AI on, the method returns before the RUNNING check, so a pending switch task is
            // never shown as switching on while the feature is enabled.
            if (isOn)
            {
                bool isReady = isConnectionReady;
                AiConnectionLamp.Fill = ParseColor(isReady ? "#1F8A70" : "#A33B46");
                AiOperationText.Text = isReady ? "사용" : "대기";
                AiConnectionToggle.IsEnabled = true;
                AiControlBadgeText.Text = isReady ? "연결됨" : "대기";
                AiControlBadge.Background = ParseColor(isReady ? "#D8F3E8" : "#FDEDEF");
                AiConnectionSettings.IsEnabled = true;
                return;
            }

            // A null _aiBridgeSwitchTask makes the second test false. While switching on, both the
            // toggle and the settings button are disabled to block a second request.
            if (string.Equals(operationState, "RUNNING", StringComparison.OrdinalIgnoreCase) || _aiBridgeSwitchTask?.IsCompleted == false)
            {
                AiConnectionLamp.Fill = ParseColor("#A9731A");
                AiOperationText.Text = "켜는 중";
                AiConnectionToggle.IsEnabled = false;
                AiControlBadgeText.Text = "켜는 중";
                AiControlBadge.Background = ParseColor("#FBEED2");
                AiConnectionSettings.IsEnabled = false;
                return;
            }

            AiConnectionLamp.Fill = ParseColor("#A33B46");
            AiOperationText.Text = "비활성";
            AiConnectionToggle.IsEnabled = true;
            AiControlBadgeText.Text = "잠시 중지";
            AiControlBadge.Background = ParseColor("#F5EFF6");
            AiConnectionSettings.IsEnabled = true;
        }

        /// <summary>
        /// Quietly returns if the lamp element does not exist. The lamp is grey while the status is
        /// unknown, the feature is off or the bridge is disconnected. Otherwise it follows
        /// _aiCommandState: RUNNING is amber, ERROR is red, and anything else is green with the
        /// target text.
        /// </summary>
        private void UpdateAiCommandLamp()
        {
            if (AiCommandLamp is null)
                return;

            if (_lastAiBridgeStatus is null)
            {
                AiCommandLamp.Fill = ParseColor("#D7D3CF");
                AiTargetText.Text = "";
                return;
            }

            if (!IsAiFeatureEnabled() || _lastAiBridgeStatus.Connected != true)
            {
                AiCommandLamp.Fill = ParseColor("#D7D3CF");
                AiTargetText.Text = "";
                return;
            }

            if (string.Equals(_aiCommandState, "RUNNING", StringComparison.OrdinalIgnoreCase))
            {
                AiCommandLamp.Fill = ParseColor("#A9731A");
                AiTargetText.Text = "실행 중";
                return;
            }

            if (string.Equals(_aiCommandState, "ERROR", StringComparison.OrdinalIgnoreCase))
            {
                AiCommandLamp.Fill = ParseColor("#A33B46");
                AiTargetText.Text = "";
                return;
            }

            AiCommandLamp.Fill = ParseColor("#1F8A70");
            AiTargetText.Text = _aiCommandTarget;
        }

        private void SetAiLogAutoScroll(bool autoScroll)
        {
            _aiLogAutoScroll = autoScroll;
        }

        private void SetAiLogFilter(string filterName)
        {
            // Names not listed in NormalizeAiLogFilter collapse to the catch-all key.
            AiActivityLogFilterKey = NormalizeAiLogFilter(filterName);
            if (string.Equals(AiActivityLogFilterKey, "Return !!", StringComparison.OrdinalIgnoreCase))
                AiChatAction.StatusMessage = "Return !! 화면으로 전환했습니다.";
            RefreshAiLogDocument();
        }

        private void RefreshAiLogDocument()
        {
            lock (_aiLogLock)
            {
                AiActivityLogBox.Document = CreateAiLogDocument(AiActivityLogFilterKey);
            }
        }

        private string NormalizeAiLogFilter(string? filterName)
        {
            // Matching is exact and case-sensitive. Null and any other spelling fall to the
            // catch-all.
            return filterName switch
            {
                "User" => "User",
                "AgentBridge" => "AgentBridge",
                "SQL CLI" => "SQL CLI",
                _ => "전체"
            };
        }

        private string ToDisplayLogSource(string? source) => ToDisplayOperationLabel(source);
        private string NormalizeSelectedAiLogSource(string? source) => NormalizeAiLogFilter(source);

        private System.Windows.Media.Color ResolveAiLogColor(AiChatLogEntry entry)
        {
            // Labels without their own color, including "Info", use AiLogInfoColor.
            return entry.SourceLabel switch
            {
                "User" => AiLogUserColor,
                "AgentBridge" => AiLogAssistantColor,
                "SQL CLI" => AiLogSqlColor,
                "AI Status" => AiLogActionColor,
                "Runtime" => AiLogRuntimeColor,
                "Control" => AiLogStatusColor,
                "Warning" => AiLogWarningColor,
                "Error" => AiLogErrorColor,
                _ => AiLogInfoColor
            };
        }

        private string ToDisplayOperationLabel(string? operation)
        {
            // Known names pass through unchanged, empty or null become "Info", and any other value
            // is returned as it is.
            return operation switch
            {
                "User" => "User",
                "AgentBridge" => "AgentBridge",
                "SQL CLI" => "SQL CLI",
                "Actions" => "Actions",
                "Runtime" => "Runtime",
                "Control" => "Control",
                "Warning" => "Warning",
                "Error" => "Error",
                "" or null => "Info",
                _ => operation
            };
        }

        private string BuildAiMessageSummary(string message)
        {
            // Whitespace runs collapse to single spaces after trimming. Longer text is cut to 97
            // chars plus "...", so a 150-char message becomes exactly 100 chars.
            string normalized = Regex.Replace(message.Trim(), @"\s+", " ");
            if (normalized.Length <= 100)
                return normalized;

            return normalized[..97] + "...";
        }

        private bool IsAiReadyForInput()
        {
            // A null status gives false, so input stays blocked until the first status arrives.
            return _lastAiBridgeStatus?.Connected == true && IsAiFeatureEnabled();
        }

        private bool IsAiBridgeStartupPending => IsAiBridgeSwitchingOn;

        #endregion
    }
}
