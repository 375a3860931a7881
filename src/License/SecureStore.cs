/*
 * Stores small string values by account name in two places: the current user's Windows Credential
 * Manager, and a DPAPI-encrypted JSON file that serves as a backup and also records deleted
 * accounts. Reads prefer the credential and fall back to the file, but a deletion marker in the
 * file hides an account even when its credential still exists. Writes and deletes update the file
 * first and then the credential. All of this runs under one lock, so a load and save from one
 * caller never interleave with another's. The file is replaced through a temporary file, so the
 * old file stays until the new one is fully written.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using FloatingBrowser.Windows.App;

namespace FloatingBrowser.Windows.License;

/// <summary>
/// 本机授权状态仓库。Windows 使用当前用户的 Credential Manager 保存状态；
/// DPAPI 文件保存状态备份与删除标记，删除标记用于拒绝恢复已停用的设备凭证。
/// </summary>
internal sealed class SecureStore
{
    internal static SecureStore Shared { get; } = new();
    /// <summary>
    /// Account names used by other classes; each becomes its own generic credential and its own key
    /// in the backup file.
    /// </summary>
    internal const string TrialAccount = "trial-anchor-v1";
    internal const string DeviceAccount = "device-seed-v1";
    internal const string LicenseAccount = "license-record-v1";
    internal const string ClockKeyAccount = "trusted-clock-key-v1";
    internal const string ClockMarkerAccount = "trusted-clock-initialized-v1";

    private readonly object _gate = new();
    private readonly JavaScriptSerializer _json = new();

    internal string? Read(string account)
    {
        lock (_gate)
        {
            var credential = CredentialStore.TryRead(account);
            try
            {
                var backup = Load();
                // A deletion marker wins over any surviving credential, so a deleted value cannot
                // come back from Credential Manager.
                if (backup.Deleted.Contains(account)) return null;
                return credential ?? (backup.Values.TryGetValue(account, out var value) ? value : null);
            }
            catch (InvalidDataException)
            {
                // When the backup cannot be decrypted or has a bad version, a credential alone is
                // still accepted. With no credential, the error goes on to the caller.
                if (credential is not null) return credential;
                throw;
            }
        }
    }

    internal void Write(string account, string value)
    {
        lock (_gate)
        {
            var backup = Load();
            // Writing an account lifts any earlier deletion marker for it.
            backup.Deleted.Remove(account);
            backup.Values[account] = value;
            Save(backup);
            // The backup is saved first, so if the credential write fails the value can still be
            // read from the file.
            CredentialStore.TryWrite(account, value);
        }
    }

    internal void Delete(string account)
    {
        lock (_gate)
        {
            var backup = Load();
            backup.Values.Remove(account);
            // The marker stays after the value is removed, so Read reports the account as gone
            // even if the credential delete fails.
            backup.Deleted.Add(account);
            Save(backup);
            CredentialStore.TryDelete(account);
        }
    }

    private StoreFile Load()
    {
        // A missing file reads as an empty store.
        if (!File.Exists(AppPaths.SecureLicenseStore)) return new StoreFile();
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(AppPaths.SecureLicenseStore), null, DataProtectionScope.CurrentUser);
            // A missing version reads as 0 through Number, so it fails this check like any other
            // wrong version.
            if (_json.DeserializeObject(Encoding.UTF8.GetString(plain)) is not Dictionary<string, object?> obj || Number(obj, "version") != 1)
                throw new InvalidDataException("Windows 授权备份版本无效");
            var result = new StoreFile();
            if (obj.TryGetValue("values", out var values) && values is Dictionary<string, object?> pairs)
                foreach (var pair in pairs) result.Values[pair.Key] = Convert.ToString(pair.Value) ?? "";
            if (obj.TryGetValue("deleted", out var deleted) && deleted is object?[] markers)
                foreach (var marker in markers) if (marker is not null) result.Deleted.Add(Convert.ToString(marker) ?? "");
            return result;
        }
        catch (CryptographicException error) { throw new InvalidDataException("无法解密本机授权记录", error); }
    }

    private void Save(StoreFile file)
    {
        AppPaths.EnsureRoot();
        // Deleted is written as a JSON array, which Load reads back as an object array.
        var obj = new Dictionary<string, object?> { ["version"] = 1, ["values"] = file.Values, ["deleted"] = new List<string>(file.Deleted) };
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(_json.Serialize(obj)), null, DataProtectionScope.CurrentUser);
        var temporary = AppPaths.SecureLicenseStore + ".tmp";
        File.WriteAllBytes(temporary, protectedBytes);
        // File.Replace swaps the finished temporary file over the existing one. On the first save
        // there is nothing to replace, so the temporary file is moved into place.
        if (File.Exists(AppPaths.SecureLicenseStore)) File.Replace(temporary, AppPaths.SecureLicenseStore, null);
        else File.Move(temporary, AppPaths.SecureLicenseStore);
    }

    private static int Number(Dictionary<string, object?> value, string key) =>
        value.TryGetValue(key, out var raw) ? Convert.ToInt32(raw) : 0;

    private sealed class StoreFile
    {
        /// <summary>
        /// Ordinal comparison makes account names match exactly, case included.
        /// </summary>
        internal Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
        internal HashSet<string> Deleted { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>把授权状态保存在系统用户凭证中。</summary>
    private static class CredentialStore
    {
        private const uint Generic = 1;
        private const uint LocalMachinePersistence = 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref NativeCredential credential, uint flags);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, uint type, uint flags);
        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr credential);

        internal static string? TryRead(string account)
        {
            var pointer = IntPtr.Zero;
            try
            {
                // A failed read or a null pointer means there is no credential and gives null, so
                // Read falls back to the backup file.
                if (!CredRead(Target(account), Generic, 0, out pointer) || pointer == IntPtr.Zero) return null;
                var credential = Marshal.PtrToStructure<NativeCredential>(pointer);
                // An empty blob comes back as an empty string, not null, so an empty stored value
                // still counts as present.
                if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0) return "";
                // The blob holds UTF-16 text, so the byte size is halved to get the character
                // count; for example "abc" is stored as 6 bytes and read back as 3 characters.
                return Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
            }
            catch { return null; }
            finally { if (pointer != IntPtr.Zero) CredFree(pointer); }
        }

        internal static void TryWrite(string account, string value)
        {
            // Encoded as UTF-16 to match the halving in TryRead.
            var bytes = Encoding.Unicode.GetBytes(value);
            // The unmanaged buffer is freed in finally whether or not the write succeeds.
            var blob = Marshal.AllocCoTaskMem(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, blob, bytes.Length);
                var credential = new NativeCredential
                {
                    Type = Generic,
                    TargetName = Target(account),
                    CredentialBlobSize = (uint)bytes.Length,
                    CredentialBlob = blob,
                    Persist = LocalMachinePersistence,
                    UserName = Environment.UserName
                };
                // A false return leaves the value only in the backup file, where Read still finds
                // it.
                CredWrite(ref credential, 0);
            }
            catch { }
            finally { Marshal.FreeCoTaskMem(blob); }
        }

        internal static void TryDelete(string account)
        {
            try { CredDelete(Target(account), Generic, 0); }
            catch { }
        }

        /// <summary>
        /// Prefixing each account keeps these credentials apart from the user's other generic
        /// credentials.
        /// </summary>
        private static string Target(string account) => "com.allanor.floatingbrowser:" + account;
    }
}
