#nullable enable
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using OBLELIX.Helpers;
using OBLELIX.Models;

namespace OBLELIX;

// Persistent conversation state, one file per Windows user SID plus the
// activated licence account email hash, DPAPI-protected per-user.
// Two users on the machine, or two licence accounts, each keep their own
// continuous conversation. It is reset only by the explicit Reset call.
internal sealed class PesConversationStore
{
    internal PesConversationState State { get; private set; } = new();
    private readonly string _path;
    internal string UserKey { get; }

    internal PesConversationStore(string userKey, bool load = true)
    {
        UserKey = userKey;
        string dir = AppSettings.Paths.ApiChatConversationsDirectory;
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, userKey + ".dat");
        if (load) Reload();
    }

    // The key is keyed on the Windows account and on the activated licence
    // account email to avoid sharing one chat between local users and
    // accounts.
    internal static string CurrentUserKey()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // Without a SID the domain and user name stand in, so the key is still per Windows
        // account.
        string windowsAccount = identity.User?.Value ??
            Environment.UserDomainName + "\\" + Environment.UserName;
        // A missing licence or email hashes as an empty email, so unlicensed runs share one key
        // per Windows account. Trimming and lowercasing keep the same account on one file whatever
        // the email's case or spacing.
        string email = LicenseStore.Load()?.CustomerEmail?.Trim().ToLowerInvariant() ?? "";
        byte[] bytes = SHA256.HashData(
            Encoding.UTF8.GetBytes(windowsAccount + "|" + email));
        // SHA-256 gives 32 bytes, so the key is always 64 uppercase hex characters and safe in a
        // file name.
        return Convert.ToHexString(bytes);
    }

    internal void Reload()
    {
        if (!File.Exists(_path))
        {
            State = new PesConversationState();
            return;
        }
        try
        {
            byte[] encrypted = File.ReadAllBytes(_path);
            byte[] plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            State = JsonSerializer.Deserialize<PesConversationState>(plain) ?? throw new InvalidDataException();
            // JSON that omits these collections deserializes them as null; treating that as
            // unreadable keeps callers from meeting null lists.
            if (State.PendingOutputs == null || State.ChatText == null || State.PendingContextDeletes == null)
                throw new InvalidDataException();
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or InvalidDataException)
        {
            // Never auto-delete the conversation; surface the failure instead.
            throw new InvalidOperationException(
                "Could not read the saved AI conversation. Check the conversation storage file.", ex);
        }
    }

    // A second simultaneous AI run could overwrite the conversation from a
    // stale snapshot. FileShare.None makes a concurrent second run fail
    // fast with a visible error instead of corrupting the saved state.
    internal FileStream AcquireRunLock()
    {
        try
        {
            string runtime = AppSettings.Paths.RuntimeDirectory;
            Directory.CreateDirectory(runtime);
            // The stream must stay open for the whole run, since the lock lasts only while the
            // caller holds it; disposing it releases the lock.
            return new FileStream(
                Path.Combine(runtime, "api-chat-" + UserKey + ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException(
                "Another PES window is using this user's AI conversation.", ex);
        }
    }

    internal void Save()
    {
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(State);
        byte[] encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        // A unique temp name stops two saves from colliding on one temp file.
        string tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(encrypted);
                // The atomic replace must not expose a zero-byte/unflushed
                // file after power or Windows failure.
                stream.Flush(flushToDisk: true);
            }
            // Replacing by move means readers see either the old file or the new one, never a
            // partial write.
            File.Move(tmp, _path, overwrite: true);
        }
        finally
        {
            // Only reached with the temp file present when writing or moving failed, so no orphan
            // is left behind.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    internal void Reset()
    {
        using FileStream _ = AcquireRunLock();
        State = new PesConversationState();
        Save();
    }
}
