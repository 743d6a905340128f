using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OBLELIX.Models;

namespace OBLELIX.Helpers;

/// <summary>
/// What is kept on this PC after a successful activation or trial start. A trial token is stored
/// with a "TRIAL|" prefix in ActivationToken.
/// </summary>
public sealed class ActivationCache
{
    public string ActivationToken { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime? LastVerifiedUtc { get; set; }
    public DateTime? NextCheckDueUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public long LastTickMs { get; set; }
    public DateTime? LastServerTimeUtc { get; set; }
    public DateTime? OfflineGraceUntilUtc { get; set; }

    public string MachineGuidHash { get; set; }
    public string WindowsSidHash { get; set; }
    public string SystemUuidHash { get; set; }
    public string BaseBoardSerialHash { get; set; }
    public string BiosSerialHash { get; set; }
    public string TpmEkHash { get; set; }

    public string MaskedKey { get; set; }
    public string CustomerEmail { get; set; }
}

public static class LicenseStore
{
    private static string LicensePath => Path.Combine(AppSettings.Paths.LicenseDirectory, "license.dat");

    /// <summary>
    /// Null when nothing is stored, or when the file cannot be read, decrypted or parsed; the
    /// caller then treats this PC as not activated.
    /// </summary>
    public static ActivationCache Load()
    {
        try
        {
            if (!File.Exists(LicensePath))
                return null;

            // Only the same Windows user can decrypt the file, so a copy taken to another account
            // or PC reads as no licence.
            var plain = ProtectedData.Unprotect(
                File.ReadAllBytes(LicensePath),
                null,
                DataProtectionScope.CurrentUser);

            return FromJson(Encoding.UTF8.GetString(plain));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the folder if needed and overwrites the whole file. Any exception goes to the caller.
    /// </summary>
    public static void Save(ActivationCache cache)
    {
        Directory.CreateDirectory(AppSettings.Paths.LicenseDirectory);

        var encrypted = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(ToJson(cache)),
            null,
            DataProtectionScope.CurrentUser);

        File.WriteAllBytes(LicensePath, encrypted);
    }

    /// <summary>
    /// Stores a successful activation. Server time is preferred over the local clock, as for a
    /// trial; offline use is allowed for offlineGraceAfterCheck (default
    /// StartupLicenseValidator.GracePeriod) after this check.
    /// </summary>
    public static void SaveActivationResult(
        ActivationResult result,
        string machineGuidHash,
        string windowsSidHash,
        string systemUuidHash,
        string baseBoardSerialHash,
        string biosSerialHash,
        string tpmEkHash,
        TimeSpan? offlineGraceAfterCheck = null)
    {
        var now = result.ServerTimeUtc ?? DateTime.UtcNow;

        Save(new ActivationCache
        {
            ActivationToken = result.ActivationToken,
            ExpiresAtUtc = result.ExpiresAtUtc,
            LastVerifiedUtc = now,
            NextCheckDueUtc = result.NextCheckDueUtc ?? now,
            LastSeenUtc = now,
            LastTickMs = Environment.TickCount64,
            LastServerTimeUtc = result.ServerTimeUtc,
            OfflineGraceUntilUtc = now + (offlineGraceAfterCheck ?? StartupLicenseValidator.GracePeriod),
            MachineGuidHash = NullIfBlank(machineGuidHash),
            WindowsSidHash = NullIfBlank(windowsSidHash),
            SystemUuidHash = NullIfBlank(systemUuidHash),
            BaseBoardSerialHash = NullIfBlank(baseBoardSerialHash),
            BiosSerialHash = NullIfBlank(biosSerialHash),
            TpmEkHash = NullIfBlank(tpmEkHash),
            MaskedKey = result.MaskedKey,
            CustomerEmail = result.CustomerEmail
        });
    }

    internal static string ToJson(ActivationCache cache) => JsonSerializer.Serialize(cache);

    /// <summary>
    /// A text holding only "null" gives null, as a missing file does.
    /// </summary>
    internal static ActivationCache FromJson(string json) => JsonSerializer.Deserialize<ActivationCache>(json);

    private static string NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
