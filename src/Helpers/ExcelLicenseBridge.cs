using System;
using System.IO;
using System.Threading.Tasks;
using OBLELIX.Models;

namespace OBLELIX.Helpers;

/// <summary>
/// Lets the Excel add-in ask this program, with no window, whether the licence on this PC is
/// valid: it starts the program with --check-excel-license and reads the exit code. App uses 75
/// when the check itself throws.
/// </summary>
public static class ExcelLicenseBridge
{
    public const int ExitValid = 0;
    public const int ExitUnavailable = 69;
    public const int ExitInvalid = 77;

    /// <summary>
    /// The run check of RunLicenseGuard: the stored licence or trial is sent to the server, which
    /// alone can make it valid.
    /// </summary>
    public static async Task<int> CheckAsync()
    {
        return ToExitCode(await RunLicenseGuard.EnsureValidatedAsync());
    }

    /// <summary>
    /// 0 only for a Valid answer; a refusal gives 77, and no definite answer (server unreachable,
    /// busy or failing) gives 69.
    /// </summary>
    internal static int ToExitCode(RunLicenseValidationResult result) => result.State switch
    {
        RunLicenseValidationState.Valid => ExitValid,
        RunLicenseValidationState.Invalid => ExitInvalid,
        _ => ExitUnavailable
    };

    /// <summary>
    /// File the add-in reads to find the program.
    /// </summary>
    public static string ExecutablePathFile => Path.Combine(AppSettings.Paths.LicenseDirectory, "excel-bridge.path");

    /// <summary>
    /// Writes this program's path for the add-in on every normal start. A failure only means the
    /// add-in keeps the path it had, so it never stops the start.
    /// </summary>
    public static void RegisterExecutablePath()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(path)) return;

            Directory.CreateDirectory(AppSettings.Paths.LicenseDirectory);
            File.WriteAllText(ExecutablePathFile, path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
    }
}
