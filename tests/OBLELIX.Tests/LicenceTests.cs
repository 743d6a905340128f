/*
 * Tests the client side of the licence check. The FromHttp factories for run-validation,
 * activation and trial results each take an HTTP success flag, a status, a reason phrase, the raw
 * body and the parsed body, and build a result; ExcelLicenseBridge.ToExitCode then maps run
 * results to exit codes. IsInOfflineGrace is checked against a cache built by UnspoiledCache, with
 * one condition broken per case so each refusal can be traced to a single rule.
 * LicenseServerFixture builds and starts a local licence server once for its class, and
 * LicenseApiTests call LicenseApi against that server and against a port where nothing listens.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using OBLELIX.Helpers;
using Xunit;

namespace OBLELIX.Tests;

/// <summary>
/// The licence check at start: how server replies map to results, the exit codes of the Excel
/// bridge, the offline grace rules and the fingerprint hash. Only refusals and
/// failures are exercised; no test builds a key or lets a check pass.
/// </summary>
public class LicenceTests
{
    /// <summary>
    /// Builds a parsed run-validation body. A null reason or message goes in through the
    /// null-forgiving operator, and the incident id is fixed so a test can check that it reaches
    /// the result.
    /// </summary>
    private static RunLicenseValidationApiResponse Run(bool ok, bool isValid, string? reason, string? message = null)
        => new() { Ok = ok, IsValid = isValid, Reason = reason!, Message = message!, IncidentId = "INC-7" };

    /// <summary>
    /// Status 429 must give Unavailable even though the body has ok=false, isValid=false and a
    /// reason, which on their own would read as a refusal.
    /// </summary>
    [Theory]
    [InlineData(false, 429)]   // throttled, even though the body says invalid
    public void RunValidation_BusyOrFailingServerIsUnavailableNotInvalid(bool httpOk, int status)
    {
        // The body's message "try later" and the numeric status are both expected to reach the
        // result unchanged.
        var result = RunLicenseValidationResult.FromHttp(httpOk, status, "Busy", "{}", Run(false, false, "revoked", "try later"));
        Assert.Equal(RunLicenseValidationState.Unavailable, result.State);
        Assert.Equal("try later", result.Message);
        Assert.Equal(status, result.HttpStatus);
    }

    /// <summary>
    /// Each row lacks one thing a clear answer needs: a success status, ok=true, or a non-blank
    /// reason. All three rows are expected to end as Unavailable, neither a pass nor a refusal.
    /// </summary>
    [Theory]
    [InlineData(false, 403, true, true, "")]     // every flag says valid but the status is an error
    [InlineData(true, 200, false, true, "")]     // ok missing
    [InlineData(true, 200, true, false, "  ")]   // not valid, but no reason given
    public void RunValidation_IncompleteAnswersAreUnavailable(bool httpOk, int status, bool ok, bool isValid, string reason)
    {
        var result = RunLicenseValidationResult.FromHttp(httpOk, status, "X", "raw", Run(ok, isValid, reason));
        Assert.Equal(RunLicenseValidationState.Unavailable, result.State);
        // Unavailable maps to 69, the same code the unreachable-server test expects, so a bad
        // answer and no answer reach the bridge's caller alike.
        Assert.Equal(69, ExcelLicenseBridge.ToExitCode(result));
    }

    [Fact]
    public void RunValidation_NoBodyIsUnavailable()
    {
        // A 200 status with a null parsed body still gives Unavailable. The raw text stays in
        // RawBody, and the message contains the status and reason phrase as "HTTP 200 OK".
        var result = RunLicenseValidationResult.FromHttp(true, 200, "OK", "<html>", null!);
        Assert.Equal(RunLicenseValidationState.Unavailable, result.State);
        Assert.Equal("<html>", result.RawBody);
        Assert.Contains("HTTP 200 OK", result.Message);
    }

    [Fact]
    public void RunValidation_RefusalWithReasonIsInvalid()
    {
        // Only a refusal that carries a reason reaches Invalid: here status 403, ok=false,
        // isValid=false and reason "revoked". Every field of the reply, including the incident id,
        // must pass through, and IsExistingIncident stays false because the body leaves it unset.
        var result = RunLicenseValidationResult.FromHttp(false, 403, "Forbidden", "raw", Run(false, false, "revoked", "Licence revoked"));
        Assert.Equal(RunLicenseValidationState.Invalid, result.State);
        Assert.Equal(("revoked", "INC-7", false, 403, "Licence revoked", "raw"),
            (result.Reason, result.IncidentId, result.IsExistingIncident, result.HttpStatus, result.Message, result.RawBody));
        // Invalid maps to 77, which differs from the 69 of Unavailable, so a caller of the bridge
        // can tell a refusal from an outage.
        Assert.Equal(77, ExcelLicenseBridge.ToExitCode(result));
    }

    /// <summary>
    /// Activation succeeds only when both the HTTP flag and ok in the body hold. In row one a null
    /// body message falls back to "HTTP 403 Forbidden", built from the status and reason phrase; in
    /// row two the body's own message is shown as it is.
    /// </summary>
    [Theory]
    [InlineData(false, 403, true, null, "HTTP 403 Forbidden")]  // ok in the body does not outweigh the status
    [InlineData(true, 200, false, "Key already used", "Key already used")]
    public void Activation_FailsUnlessStatusAndOkBothSucceed(bool httpOk, int status, bool ok, string? message, string expectedMessage)
    {
        var body = new ActivationApiResponse { Ok = ok, Message = message!, Error = "e1" };
        var result = ActivationResult.FromHttp(httpOk, status, "Forbidden", "raw", body);
        Assert.False(result.Success);
        // A reply that arrived, even a refusal, is not a network failure; that flag is left for
        // the case where no connection is made.
        Assert.False(result.IsNetworkFailure);
        Assert.Equal(expectedMessage, result.Message);
        Assert.Equal(("e1", status), (result.Error, result.HttpStatus!.Value));
    }

    [Fact]
    public void Activation_UnparsedReplyShowsStatusAndRawBody()
    {
        // With no parsed body, the message joins the status line and the raw body with a newline:
        // 502 with "<html>down</html>" gives "HTTP 502 Bad Gateway\n<html>down</html>".
        var result = ActivationResult.FromHttp(false, 502, "Bad Gateway", "<html>down</html>", null!);
        Assert.False(result.Success);
        Assert.Equal("HTTP 502 Bad Gateway\n<html>down</html>", result.Message);
    }

    /// <summary>
    /// A trial succeeds only if the HTTP flag, ok and an allowed or valid flag all hold. Row one
    /// fails because its null flags count as false, row two fails on status 403, and row three
    /// fails on ok=false.
    /// </summary>
    [Theory]
    [InlineData(true, 200, true, null, null)]    // a missing flag counts as false
    [InlineData(false, 403, true, true, true)]
    [InlineData(true, 200, false, true, null)]
    public void Trial_RefusedUnlessStatusOkAndAFlagAllIndicateSuccess(bool httpOk, int status, bool ok, bool? allowed, bool? valid)
    {
        var body = new TrialApiResponse { Ok = ok, IsAllowed = allowed, IsValid = valid, Reason = "blocked" };
        var result = TrialResult.FromHttp(httpOk, status, "X", "raw", body);
        Assert.False(result.Success);
        // The body's reason reaches the result on every refusal.
        Assert.Equal("blocked", result.Reason);
    }

    [Fact]
    public void Trial_UnparsedReplyPutsStatusInReason()
    {
        // With no parsed body, the reason field (not a message field) holds "HTTP 500 Server
        // Error" and the raw body, joined by a newline.
        var result = TrialResult.FromHttp(false, 500, "Server Error", "oops", null!);
        Assert.False(result.Success);
        Assert.Equal("HTTP 500 Server Error\noops", result.Reason);
    }

    /// <summary>
    /// A fixed UTC instant shared by the grace tests, so grace, expiry and last-seen times are set
    /// relative to it and no test depends on the clock.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each entry breaks one field of the unspoiled cache. The breaks are a token beginning "
    /// trial|", a missing grace end, a grace end equal to now (so grace must end after now), an
    /// expiry one second past, a last-seen time 11 minutes ahead, and a machine hash that does not
    /// match.
    /// </summary>
    public static TheoryData<string, Action<ActivationCache>> OfflineRefusals => new()
    {
        { "trial token", c => c.ActivationToken = " trial|abc" },
        { "no grace", c => c.OfflineGraceUntilUtc = null },
        { "grace over", c => c.OfflineGraceUntilUtc = Now },
        { "licence expired", c => c.ExpiresAtUtc = Now.AddSeconds(-1) },
        { "clock turned back", c => c.LastSeenUtc = Now.AddMinutes(11) },
        { "other machine", c => c.MachineGuidHash = "OTHER" },
    };

    // A paid licence checked an hour ago on this PC (hashes saved in another case), within its grace.
    private static ActivationCache UnspoiledCache() => new()
    {
        ActivationToken = "paid-token", OfflineGraceUntilUtc = Now.AddDays(1), ExpiresAtUtc = Now.AddDays(30),
        LastSeenUtc = Now.AddHours(-1), MachineGuidHash = "mg", TpmEkHash = "t1"
    };

    [Fact]
    public void IsInOfflineGrace_LetsTheUnspoiledCacheIn()
    {
        // The cache stores "mg" and "t1" while the current values are "MG" and "T1", so this pass
        // needs the machine and TPM hashes to compare ignoring case. The other four values have no
        // counterpart in the cache, yet the check still passes.
        Assert.True(StartupLicenseValidator.IsInOfflineGrace(UnspoiledCache(), Now, "MG", "sid", "uuid", "bb", "bios", "T1"));
    }

    [Theory]
    [MemberData(nameof(OfflineRefusals))]
    public void IsInOfflineGrace_RefusesEachBrokenCondition(string _, Action<ActivationCache> spoil)
    {
        // A fresh cache per case means exactly one condition is broken each time.
        var cache = UnspoiledCache();
        spoil(cache);
        Assert.False(StartupLicenseValidator.IsInOfflineGrace(cache, Now, "MG", "sid", "uuid", "bb", "bios", "T1"));
    }

    [Fact]
    public void IsInOfflineGrace_RefusesAMissingCache()
    {
        // A null cache must be refused, not throw.
        Assert.False(StartupLicenseValidator.IsInOfflineGrace(null!, Now, "MG", "sid", "uuid", "bb", "bios", "T1"));
    }

    /// <summary>
    /// A value that is blank after trimming gives null. Otherwise the trimmed text is hashed, so "
    /// abc\t" must give the same uppercase hex digest as "abc".
    /// </summary>
    [Theory]
    [InlineData("   ", null)]
    [InlineData(" abc\t", "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD")]
    public void HashOrNull_HashesTheTrimmedValue(string? value, string? expected)
    {
        Assert.Equal(expected, DeviceFingerprintCollector.HashOrNull(value!));
    }
}

/// <summary>Runs the licence-server stand-in (stubs/LicenseServer) on a free loopback port.</summary>
public sealed class LicenseServerFixture : IDisposable
{
    /// <summary>
    /// The running server process; Dispose kills it together with its child processes.
    /// </summary>
    private readonly Process _server;
    /// <summary>
    /// A build folder unique to each fixture instance, so separate runs never share output; Dispose
    /// deletes it.
    /// </summary>
    private readonly string _buildDir = Path.Combine(Path.GetTempPath(), "oblelix-tests-licenseserver-" + Guid.NewGuid().ToString("N"));

    public Uri BaseAddress { get; }

    public LicenseServerFixture()
    {
        // When the tests run under the dotnet host, that same executable builds and runs the
        // server; otherwise "dotnet" is resolved from the PATH.
        string dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "") == "dotnet" ? Environment.ProcessPath! : "dotnet";
        // Builds the server project into the temp folder with node reuse and shared compilation
        // turned off. If the build exceeds 300 seconds or exits non-zero, the fixture throws with
        // the build output.
        var build = Start(dotnet, "build", CalcTests.RepoFile("stubs", "LicenseServer", "LicenseServer.csproj"),
            "-o", _buildDir, "-nodeReuse:false", "-p:UseSharedCompilation=false", "-v:q");
        if (!build.WaitForExit(300_000) || build.ExitCode != 0)
            throw new InvalidOperationException("The licence-server stand-in did not build: " + build.StandardOutput.ReadToEnd());

        // The port is picked before start, passed to the server as its only argument, and stored
        // in BaseAddress for the tests.
        int port = FreePort();
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _server = Start(dotnet, Path.Combine(_buildDir, "LicenseServer.dll"), port.ToString());
        // Tries a TCP connect every 200 ms. Once 30 seconds pass or the server exits, the
        // exception filter stops matching and the SocketException escapes the constructor.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try { using var probe = new TcpClient(); probe.Connect(IPAddress.Loopback, port); break; }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_server.HasExited) { Thread.Sleep(200); }
        }
    }

    private static Process Start(string file, params string[] args)
    {
        // Output is redirected so a failed build can report it; redirection and ArgumentList both
        // require shell execute to be off.
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in args) info.ArgumentList.Add(a);
        // Environment variables whose names begin with MSBuild, in any casing, are removed so the
        // child process does not inherit the test host's MSBuild settings.
        foreach (var key in info.Environment.Keys.Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
            info.Environment.Remove(key);
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, _) => { };
        return process;
    }

    internal static int FreePort()
    {
        // Binding to port 0 lets the operating system choose a free loopback port; the listener
        // stops at once and only the number is returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited, and that is
        // ignored; the process then gets up to 5 seconds to end before its folder is deleted.
        try { _server.Kill(entireProcessTree: true); _server.WaitForExit(5000); } catch (InvalidOperationException) { }
        _server.Dispose();
        // An IOException while deleting, for example from a locked file, is ignored so disposal
        // does not fail.
        try { Directory.Delete(_buildDir, true); } catch (IOException) { }
    }
}

/// <summary>LicenseApi against the stand-in, which refuses everything, and against a closed port.</summary>
public class LicenseApiTests(LicenseServerFixture server) : IClassFixture<LicenseServerFixture>
{
    /// <summary>
    /// Each test gets a new HttpClient whose base address is the fixture's server.
    /// </summary>
    private LicenseApi Api() => new(new HttpClient { BaseAddress = server.BaseAddress });

    [Fact]
    public async Task Activate_IsRefused()
    {
        // The server refuses the key with 403 and error "activation_refused", and no token is
        // returned.
        var result = await Api().ActivateAsync("not-a-key", "mg", "sid", "uuid", "bb", "bios", "tpm");
        Assert.False(result.Success);
        Assert.False(result.IsNetworkFailure);
        Assert.Equal((403, "activation_refused"), (result.HttpStatus!.Value, result.Error));
        Assert.Null(result.ActivationToken);
    }

    [Fact]
    public async Task Verify_IsInvalid()
    {
        // A null token is still sent, and the answer comes back as action "invalid" with message
        // "refused".
        var result = await Api().VerifyAsync(null!, "a", "b", "c", "d", "e", "f");
        Assert.False(result.Success);
        Assert.Equal(("invalid", "refused"), (result.Action, result.Message));
    }

    [Fact]
    public async Task ValidateRun_IsInvalid_AndTheBridgeExitsWith77()
    {
        // An unknown licence type with an empty token gets a definite refusal (reason "refused",
        // status 403), so the result is Invalid with exit code 77, not Unavailable.
        var result = await Api().ValidateRunAsync(new RunLicenseValidationRequest { LicenseType = "UNKNOWN", ActivationToken = "" });
        Assert.Equal(RunLicenseValidationState.Invalid, result.State);
        Assert.Equal(("refused", 403), (result.Reason, result.HttpStatus!.Value));
        Assert.Equal(77, ExcelLicenseBridge.ToExitCode(result));
    }

    [Fact]
    public async Task Trial_StartAndValidateAreRefused()
    {
        // Both trial calls are expected to come back refused with reason "blocked" and no trial
        // token, as answered replies rather than network failures.
        var start = await Api().StartTrialAsync("mg", "sid", "uuid", "bb", "bios", "tpm");
        var validate = await Api().ValidateTrialAsync(" t ", "a", "b", "c", "d", "e", "f");
        Assert.All(new[] { start, validate }, r =>
        {
            Assert.False(r.Success);
            Assert.False(r.IsNetworkFailure);
            Assert.Equal("blocked", r.Reason);
            Assert.Null(r.TrialToken);
        });
    }

    [Fact]
    public async Task UnreachableServer_IsANetworkFailureOrUnavailable()
    {
        // A port found free and then released has no listener, so every call fails to connect.
        // Activation and trial report IsNetworkFailure; run validation reports Unavailable and
        // exit code 69.
        var api = new LicenseApi(new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{LicenseServerFixture.FreePort()}/") });
        Assert.True((await api.ActivateAsync("k", "", "", "", "", "", "")).IsNetworkFailure);
        Assert.True((await api.StartTrialAsync("", "", "", "", "", "")).IsNetworkFailure);
        var run = await api.ValidateRunAsync(new RunLicenseValidationRequest());
        Assert.Equal(RunLicenseValidationState.Unavailable, run.State);
        Assert.Equal(69, ExcelLicenseBridge.ToExitCode(run));
    }
}
