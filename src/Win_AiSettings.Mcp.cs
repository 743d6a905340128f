/*
 * Shuts down and checks the MCP connection for the AI settings window. StopMcpAsync cancels the
 * host, pending connects and tunnel polling, calls ReleaseMcpTaskControlAsync, and waits for any
 * tunnel start. It then disposes the tunnel and stops the host. Its finally block resets every
 * shared connection field and refreshes the main window and UI. VerifyMcpSettingsAsync reads the
 * saved tunnel settings and tests the API key against the OpenAI models endpoint. It pings the
 * local MCP URL only while a host is live, then reports one line per check.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Interop;

namespace OBLELIX
{
    public partial class Win_AiSettings
    {
        /// <summary>
        /// 실행 중인 도구를 취소하고 작업 제어권·터널·MCP 수신을 순서대로 해제한다.
        /// disableResume이면 다음 실행 때 자동 재연결하지 않는다.
        /// </summary>
        private async Task StopMcpAsync(bool disableResume = false)
        {
            // While a stop is in progress, a second call returns here, so teardown runs only once.
            if (_mcpStopping) return;
            if (disableResume)
            {
                // The resume setting is cleared before the early return below, so it takes effect
                // even when nothing is connected.
                try { PesMcpSettings.SetResume(false); }
                catch (Exception) { ShowMcpActivity("Warning", "Could not clear the reconnect setting."); }
            }
            if (_mcpHost == null && _mcpTunnel == null) return;
            _mcpStopping = true;
            RefreshMcpSettingsUi();
            // Kept in a local because the finally block nulls _mcpHost, while StopAsync and the
            // closing message still need the host.
            var host = _mcpHost;
            try
            {
                host?.Cancel();
                _mcpConnectCancellation?.Cancel();
                _mcpTunnelTimer.Stop();
                _mcpTunnelTimer.Tick -= McpTunnelTick;
                // A failure here is swallowed so the tunnel and host are still released.
                try { await ReleaseMcpTaskControlAsync(); }
                catch (Exception) { /* 제어권 정리 실패가 연결 해제를 막지 않는다 */ }
                if (_mcpTunnelStart != null)
                {
                    // The tunnel is disposed only after its start task has finished, whether that
                    // start succeeded or failed.
                    try { await _mcpTunnelStart; }
                    catch (Exception) { /* 시작 실패는 이미 보고되었다 */ }
                }
                _mcpTunnel?.Dispose();
                if (host != null) await host.StopAsync();
            }
            finally
            {
                // This runs even if a step above throws, so the hotkey, hook, fields and
                // _mcpStopping are always reset.
                PesDesktopBridge.UnregisterHotKey(new WindowInteropHelper(this).Handle, StopHotkeyId);
                _mcpHookSource?.RemoveHook(HotkeyHook);
                _mcpHookSource = null;
                _mcpConnectCancellation?.Dispose();
                _mcpConnectCancellation = null;
                _mcpHost = null; _mcpTunnel = null; _mcpTunnelStart = null; _mcpTunnelId = "";
                _mcpBridge = null; _mcpUiBridge = null; _mcpContext = ""; _mcpScreenId = "";
                _mcpClientObserved = false;
                _mcpStopping = false;
                if (Owner is MainWindow window) window.SetMcpConnectionState(false);
                // Shown only when a host existed, not when only a tunnel was open.
                if (host != null) ShowMcpActivity("Control", "ChatGPT connection ended.");
                RefreshMcpSettingsUi();
            }
        }

        /// <summary>
        /// 저장된 설정을 확인한다: 자격 증명 복호화, 터널 클라이언트 설치, API Key 인증,
        /// 그리고 연결 중이면 로컬 MCP 주소의 ping 응답.
        /// </summary>
        private async Task VerifyMcpSettingsAsync(CancellationToken token)
        {
            var lines = new List<string>();
            try
            {
                var settings = PesOpenAiTunnel.LoadSettings();
                lines.Add("Tunnel ID: " + settings.TunnelId);
                lines.Add(File.Exists(PesOpenAiTunnel.ClientPath)
                    ? "Tunnel client: installed." : "Tunnel client: not found (" + PesOpenAiTunnel.ClientPath + ").");
                // One client with a 20-second timeout serves both the key check and the ping.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                using (var request = new HttpRequestMessage(HttpMethod.Get, "https://api.openai.com/v1/models"))
                {
                    request.Headers.Authorization = new("Bearer", settings.RuntimeKey);
                    using var response = await client.SendAsync(request, token);
                    lines.Add(response.IsSuccessStatusCode ? "API Key: accepted."
                        : "API Key: rejected (HTTP " + (int)response.StatusCode + ").");
                }
                // The ping is skipped during a stop because the host is being torn down.
                if (_mcpHost != null && !_mcpStopping)
                {
                    using var ping = new HttpRequestMessage(HttpMethod.Post, _mcpHost.LocalUrl)
                    {
                        Content = new StringContent(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method = "ping" }),
                            Encoding.UTF8, "application/json")
                    };
                    using var reply = await client.SendAsync(ping, token);
                    lines.Add(reply.IsSuccessStatusCode ? "Local MCP endpoint: answering."
                        : "Local MCP endpoint: HTTP " + (int)reply.StatusCode + ".");
                }
                else lines.Add("Local MCP endpoint: not connected.");
            }
            catch (OperationCanceledException) { lines.Add("Check cancelled."); }
            catch (Exception ex) { lines.Add("Check failed: " + ex.Message); }
            // Reached on success, cancellation or failure, so the lines gathered before an error
            // are still shown.
            SetMcpCheckResult(string.Join(Environment.NewLine, lines));
        }
    }
}
