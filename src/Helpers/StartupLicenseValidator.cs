using System;
using System.Threading.Tasks;

namespace OBLELIX.Helpers;

/// <summary>
/// The licence check that runs before the main window. The stored licence or trial is checked
/// with the server on every start; without one, or when the server refuses it, activateAndSave
/// (the activation window) decides. False means the program must stop.
/// </summary>
public static class StartupLicenseValidator
{
    /// <summary>
    /// How long a paid licence may be used without reaching the server after a successful check.
    /// A trial gets no offline use.
    /// </summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);

    /// <summary>
    /// A local clock this far behind the last time seen counts as turned back.
    /// </summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    private const string TrialPrefix = "TRIAL|";

    public static async Task<bool> ValidateAsync(
        bool allowTrial,
        Func<ILicenseApi, string, string, string, string, string, string, bool> activateAndSave,
        Action<string, string, LicenseNoticeKind> showMessage)
    {
        var api = App.CreateLicenseApi();
        var (mg, sid, uuid, bb, bios, tpm) = App.GetLocalLicenseFingerprintHashes();
        bool Activate() => activateAndSave(api, mg, sid, uuid, bb, bios, tpm);

        var cache = LicenseStore.Load();
        var token = cache?.ActivationToken?.Trim() ?? "";
        if (token.Length == 0)
            return Activate();

        bool isTrial = token.StartsWith(TrialPrefix, StringComparison.OrdinalIgnoreCase);
        if (isTrial && !allowTrial)
        {
            showMessage("A trial cannot be used here.\nPlease activate a purchased license.", "License", LicenseNoticeKind.Warning);
            return Activate();
        }

        bool success, networkFailure;
        string reason;
        DateTime? serverTime, expires, nextCheck;

        if (isTrial)
        {
            var trial = await api.ValidateTrialAsync(token.Substring(TrialPrefix.Length).Trim(), mg, sid, uuid, bb, bios, tpm);
            (success, networkFailure, reason) = (trial.Success, trial.IsNetworkFailure, trial.Reason);
            (serverTime, expires, nextCheck) = (trial.ServerTimeUtc, trial.ExpiresAtUtc, trial.NextCheckDueUtc);

            if (success)
            {
                var days = trial.ExpiresAtUtc.HasValue
                    ? Math.Max(0, (int)Math.Ceiling((trial.ExpiresAtUtc.Value - DateTime.UtcNow).TotalDays))
                    : 0;
                var launches = Math.Max(0, (trial.MaxLaunchCount ?? 10) - (trial.LaunchCount ?? 0));
                showMessage(
                    $"Trial version.\nRemaining trial period: {days} day(s)\nRemaining launches: {launches}",
                    "Trial",
                    LicenseNoticeKind.None);
            }
        }
        else
        {
            var verify = await api.VerifyAsync(token, mg, sid, uuid, bb, bios, tpm);
            (success, networkFailure, reason) = (verify.Success, verify.IsNetworkFailure, verify.Message);
            (serverTime, expires, nextCheck) = (verify.ServerTimeUtc, verify.ExpiresAtUtc, verify.NextCheckDueUtc);
        }

        var localNow = DateTime.UtcNow;

        if (success)
        {
            var now = serverTime ?? localNow;
            cache.ExpiresAtUtc = expires ?? cache.ExpiresAtUtc;
            cache.LastVerifiedUtc = now;
            cache.NextCheckDueUtc = nextCheck ?? now;
            cache.LastSeenUtc = now;
            cache.LastTickMs = Environment.TickCount64;
            cache.LastServerTimeUtc = serverTime;
            cache.OfflineGraceUntilUtc = isTrial ? now : now + GracePeriod;
            LicenseStore.Save(cache);
            return true;
        }

        if (networkFailure)
        {
            if (IsInOfflineGrace(cache, localNow, mg, sid, uuid, bb, bios, tpm))
            {
                cache.LastSeenUtc = localNow;
                cache.LastTickMs = Environment.TickCount64;
                LicenseStore.Save(cache);

                showMessage(
                    "The license server could not be reached.\n" +
                    $"Offline use is allowed until {cache.OfflineGraceUntilUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm}.",
                    "License",
                    LicenseNoticeKind.Warning);
                return true;
            }

            showMessage(
                "Your license could not be verified online.\n" +
                "Please check your internet connection (or firewall/proxy settings) and try again.",
                "License",
                LicenseNoticeKind.Error);
            return false;
        }

        // The server answered and refused: the stored licence or trial no longer counts, offline
        // either, so its grace ends now.
        cache.OfflineGraceUntilUtc = null;
        LicenseStore.Save(cache);
        showMessage(
            "The saved license is no longer valid" +
            (string.IsNullOrWhiteSpace(reason) ? "." : $" ({reason}).") +
            "\nPlease activate a license to continue.",
            "License",
            LicenseNoticeKind.Warning);
        return Activate();
    }

    /// <summary>
    /// Offline use needs a paid licence whose grace time and expiry have not passed, a clock that
    /// was not turned back, and every fingerprint saved with the licence matching this PC.
    /// </summary>
    internal static bool IsInOfflineGrace(
        ActivationCache cache,
        DateTime nowUtc,
        string mg, string sid, string uuid, string bb, string bios, string tpm)
    {
        if (cache == null) return false;
        if ((cache.ActivationToken ?? "").Trim().StartsWith(TrialPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        if (cache.OfflineGraceUntilUtc is not DateTime graceUntil || nowUtc >= graceUntil) return false;
        if (cache.ExpiresAtUtc is DateTime expires && nowUtc >= expires) return false;
        if (cache.LastSeenUtc is DateTime lastSeen && nowUtc < lastSeen - ClockTolerance) return false;

        return SameOrNotSaved(cache.MachineGuidHash, mg)
            && SameOrNotSaved(cache.WindowsSidHash, sid)
            && SameOrNotSaved(cache.SystemUuidHash, uuid)
            && SameOrNotSaved(cache.BaseBoardSerialHash, bb)
            && SameOrNotSaved(cache.BiosSerialHash, bios)
            && SameOrNotSaved(cache.TpmEkHash, tpm);
    }

    private static bool SameOrNotSaved(string saved, string current) =>
        string.IsNullOrWhiteSpace(saved) || string.Equals(saved, current, StringComparison.OrdinalIgnoreCase);
}
