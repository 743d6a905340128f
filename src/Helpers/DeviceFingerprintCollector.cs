using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace OBLELIX.Helpers;

/// <summary>
/// The six values that identify this PC to the licence server. Each getter gives null when the
/// value cannot be read (missing key, no WMI, no TPM, another OS), never an exception.
/// </summary>
public static class DeviceFingerprintCollector
{
    public static string GetMachineGuid()
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return NullIfBlank(key?.GetValue("MachineGuid") as string);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The machine SID of this Windows installation: the domain part of the current local
    /// account's SID.
    /// </summary>
    public static string GetWindowsInstallationId()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return NullIfBlank(identity.User?.AccountDomainSid?.Value);
        }
        catch
        {
            return null;
        }
    }

    public static string GetSystemUuid() => QueryWmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");

    public static string GetBaseBoardSerial() => QueryWmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");

    public static string GetBiosSerial() => QueryWmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");

    /// <summary>
    /// An id of the TPM endorsement key: the SHA-256 of the public EK that Windows keeps in the
    /// registry. Null on a PC without a TPM or when the key cannot be read.
    /// </summary>
    public static string GetTpmEkIdOrNull()
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Services\TPM\WMI\Endorsement");
            return key?.GetValue("EKPub") is byte[] ekPub && ekPub.Length > 0
                ? Convert.ToHexString(SHA256.HashData(ekPub))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// SHA-256 of the trimmed value as 64 uppercase hex characters; null for a null or blank
    /// value, so a missing identifier stays missing.
    /// </summary>
    public static string HashOrNull(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim())));
    }

    private static string QueryWmi(string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            foreach (ManagementBaseObject item in searcher.Get())
            {
                using (item)
                {
                    var value = NullIfBlank(item[property]?.ToString());
                    if (value != null)
                        return value;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    private static string NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// The Windows account that runs the program, as sent with a run validation.
/// </summary>
public sealed class WindowsAccountInformation
{
    public string MachineName { get; init; }
    public string WindowsAccountName { get; init; }
    public string WindowsUserName { get; init; }
    public string WindowsDisplayName { get; init; }
    public string WindowsAccountUpn { get; init; }
    public string WindowsAccountEmail { get; init; }
}

public static class WindowsAccountCollector
{
    private const int NameDisplay = 3;
    private const int NameUserPrincipal = 8;

    [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserNameEx(int nameFormat, StringBuilder userName, ref uint size);

    /// <summary>
    /// Values that cannot be read are empty strings. The e-mail is the UPN when the UPN has the
    /// form of an address (as for Microsoft and work accounts).
    /// </summary>
    public static WindowsAccountInformation Collect()
    {
        string accountName = "";
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            accountName = identity.Name ?? "";
        }
        catch
        {
        }

        var upn = GetUserName(NameUserPrincipal);

        return new WindowsAccountInformation
        {
            MachineName = Environment.MachineName,
            WindowsAccountName = accountName,
            WindowsUserName = Environment.UserName,
            WindowsDisplayName = GetUserName(NameDisplay),
            WindowsAccountUpn = upn,
            WindowsAccountEmail = upn.Contains('@') ? upn : ""
        };
    }

    private static string GetUserName(int nameFormat)
    {
        try
        {
            uint size = 256;
            var buffer = new StringBuilder((int)size);
            return GetUserNameEx(nameFormat, buffer, ref size) ? buffer.ToString() : "";
        }
        catch
        {
            return "";
        }
    }
}
