/*
 * Keeps a per-user secret MCP endpoint path and a resume switch, whose state is just whether a
 * marker file exists. The endpoint path is generated once, encrypted with DPAPI for the current
 * Windows user and stored. Later calls decrypt and validate it, and throw on failure rather than
 * regenerate it.
 */
using OBLELIX.Models;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace OBLELIX;

internal static class PesMcpSettings
{
    private static string Folder => AppSettings.Paths.AiConnectionDirectory;
    private static string KeyFile => Path.Combine(Folder, "endpoint.dpapi");
    private static string ResumeFile => Path.Combine(Folder, "resume.enabled");

    internal static bool ResumeEnabled => File.Exists(ResumeFile);

    /// <summary>
    /// Disabling when no marker file exists does nothing.
    /// </summary>
    internal static void SetResume(bool enabled)
    {
        Directory.CreateDirectory(Folder);
        if (enabled)
        {
            File.WriteAllText(ResumeFile, "1");
        }
        else if (File.Exists(ResumeFile))
        {
            File.Delete(ResumeFile);
        }
    }

    internal static string LoadOrCreatePath()
    {
        Directory.CreateDirectory(Folder);

        if (File.Exists(KeyFile))
        {
            byte[] encrypted = File.ReadAllBytes(KeyFile);
            byte[] unprotected;
            try
            {
                unprotected = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                throw new InvalidOperationException("Could not decrypt the saved MCP connection path. Check whether it was copied from another Windows user. The path has not been regenerated automatically.");
            }
            try
            {
                string loaded = Encoding.UTF8.GetString(unprotected);
                // The expected form is "/mcp/" plus 64 lowercase hex digits from 32 random bytes,
                // so 5 + 64 = 69 characters; uppercase hex counts as corrupted.
                if (loaded.Length != 69 || !loaded.StartsWith("/mcp/", StringComparison.Ordinal) || loaded.Skip(5).Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f')))
                {
                    throw new InvalidOperationException("The saved MCP connection path is corrupted. It has not been changed automatically.");
                }
                return loaded;
            }
            finally
            {
                // Clears the decrypted bytes whether validation passes or throws; the returned
                // string is not cleared.
                CryptographicOperations.ZeroMemory(unprotected);
            }
        }

        string endpoint = "/mcp/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        byte[] data = Encoding.UTF8.GetBytes(endpoint);
        // Writing to a uniquely named temporary file first keeps a failed write from leaving a
        // truncated key file behind.
        string temporaryFile = KeyFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] protectedBytes = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            using (var stream = new FileStream(temporaryFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(protectedBytes);
                stream.Flush(true);
            }
            // File.Move without overwrite throws if a key file appeared in the meantime; the
            // finally block then deletes the leftover temporary file.
            File.Move(temporaryFile, KeyFile);
            return endpoint;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
            if (File.Exists(temporaryFile)) File.Delete(temporaryFile);
        }
    }
}
