using OBLELIX.Models;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OBLELIX;

/// <summary>
/// Saved tunnel credentials and the tunnel client process that carries ChatGPT requests to the
/// local MCP endpoint. The credentials are kept DPAPI-protected for the current Windows user; the
/// API key reaches the client only through its environment, never its command line.
/// </summary>
internal sealed class PesOpenAiTunnel : IDisposable
{
    internal sealed record Settings(string TunnelId, string RuntimeKey);

    private static string SettingsFile => Path.Combine(AppSettings.Paths.AiConnectionDirectory, "tunnel.dpapi");

    /// <summary>The tunnel client program, installed beside the other runtime files.</summary>
    internal static string ClientPath => Path.Combine(AppSettings.Paths.RuntimeDirectory, "tunnel-client.exe");

    private Process? _process;

    internal static bool HasSettings => File.Exists(SettingsFile);

    /// <summary>
    /// True once the client this instance started has exited; false before a start.
    /// </summary>
    internal bool OwnedExited => _process != null && _process.HasExited;

    internal static Settings LoadSettings()
    {
        byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(SettingsFile), null, DataProtectionScope.CurrentUser);
        try
        {
            return JsonSerializer.Deserialize<Settings>(plain)
                ?? throw new InvalidOperationException("The saved tunnel settings are empty.");
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// A blank key keeps the saved one, so editing only the Tunnel ID does not require the key
    /// again. The file is written to a temporary name and moved over the target.
    /// </summary>
    internal static void SaveSettings(string tunnelId, string runtimeKey)
    {
        tunnelId = (tunnelId ?? "").Trim();
        runtimeKey = (runtimeKey ?? "").Trim();
        if (tunnelId.Length == 0 || tunnelId.Length > 200 || tunnelId.Any(char.IsWhiteSpace))
            throw new InvalidOperationException("Enter a valid Tunnel ID.");
        if (runtimeKey.Length == 0) runtimeKey = LoadSettings().RuntimeKey;
        if (runtimeKey.Length < 10) throw new InvalidOperationException("Enter a valid API Key.");
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(new Settings(tunnelId, runtimeKey));
        string temporary = SettingsFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(AppSettings.Paths.AiConnectionDirectory);
            File.WriteAllBytes(temporary, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            File.Move(temporary, SettingsFile, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Starts the client for the saved tunnel, forwarding to the loopback endpoint path, and
    /// returns the Tunnel ID once the client is still running after its start-up pause.
    /// </summary>
    internal async Task<string> StartAsync(string endpointPath, CancellationToken token)
    {
        if (_process != null) throw new InvalidOperationException("The tunnel client is already running.");
        var settings = LoadSettings();
        if (!File.Exists(ClientPath)) throw new InvalidOperationException("The tunnel client is not installed: " + ClientPath);
        var start = new ProcessStartInfo(ClientPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppSettings.Paths.RuntimeDirectory
        };
        start.ArgumentList.Add("--tunnel-id");
        start.ArgumentList.Add(settings.TunnelId);
        start.ArgumentList.Add("--target");
        start.ArgumentList.Add("http://127.0.0.1:" + PesMcpHost.Port + endpointPath);
        start.Environment["OPENAI_API_KEY"] = settings.RuntimeKey;
        _process = Process.Start(start) ?? throw new InvalidOperationException("The tunnel client did not start.");
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), token);
            if (_process.HasExited)
                throw new InvalidOperationException("The tunnel client exited with code " + _process.ExitCode + ".");
            return settings.TunnelId;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>Ends the client this instance started, if it is still running.</summary>
    public void Dispose()
    {
        var process = _process;
        _process = null;
        if (process == null) return;
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        finally { process.Dispose(); }
    }
}
