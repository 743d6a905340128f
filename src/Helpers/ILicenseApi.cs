/*
 * Declares asynchronous licence operations that all return result objects. Activation and trial
 * start take raw hardware identifier strings. Verification and trial validation take a previously
 * issued token plus hashes of the same six identifiers. Run validation takes a single request
 * object.
 */
using System.Threading.Tasks;

namespace OBLELIX.Helpers;

/// <summary>
/// Activation, verification, trial and run-time licence validation entry points.
/// </summary>
public interface ILicenseApi
{
    Task<ActivationResult> ActivateAsync(
        string licenseKey,
        string mgRaw,
        string sidRaw,
        string uuidRaw,
        string bbRaw,
        string biosRaw,
        string tpmRaw,
        bool forceDeviceChange = false);

    Task<ActivationResult> VerifyAsync(string activationToken,
        string machineGuidHash, string windowsSidHash, string systemUuidHash,
        string baseBoardSerialHash, string biosSerialHash, string tpmEkHash);

    Task<TrialResult> ValidateTrialAsync(string trialToken,
        string machineGuidHash, string windowsSidHash, string systemUuidHash,
        string baseBoardSerialHash, string biosSerialHash, string tpmEkHash);

    Task<TrialResult> StartTrialAsync(string mgRaw, string sidRaw, string uuidRaw,
        string bbRaw, string biosRaw, string tpmRaw);

    Task<RunLicenseValidationResult> ValidateRunAsync(RunLicenseValidationRequest request);
}
