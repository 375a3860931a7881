/*
 * Produces a Unix-seconds time that never drops below the last value it handed out, so setting the
 * system clock back cannot extend a trial or license offline. Observe combines three sources: the
 * wall clock, a record file signed with an HMAC key held in SecureStore, and a Stopwatch that
 * starts when the record is first read in this process. After the first call, the in-memory value
 * must match the file every time. A record or key that goes missing after it once existed raises
 * an error until Repair installs a server-verified time.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using FloatingBrowser.Windows.App;

namespace FloatingBrowser.Windows.License;

/// <summary>
/// 防止把本机系统时间调回并离线续期。每次成功校验都会推进一条独立记录，记录用
/// Credential Manager 凭证中的 HMAC 密钥签名；防篡改密钥属于系统用户凭证而非设备 ID。
/// </summary>
internal sealed class TrustedClock
{
    internal static TrustedClock Shared { get; } = new();
    private readonly object _gate = new();
    private readonly JavaScriptSerializer _json = new();
    /// <summary>
    /// Restarted at the first Observe or at Repair, so startedAt plus the elapsed time keeps
    /// advancing even while the wall clock is held back.
    /// </summary>
    private readonly Stopwatch _monotonic = Stopwatch.StartNew();
    /// <summary>
    /// Null until the first Observe or Repair in this process; after that it mirrors the value last
    /// written to the record file.
    /// </summary>
    private long? _lastSeen;
    private long _startedAt;

    internal long Observe()
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (now <= 0) throw new InvalidDataException("系统时间无效");
            var key = LoadOrCreateKey(out var generatedNow);
            var persisted = ReadRecord(key);
            // After the first call the file must still hold exactly what this process wrote. A
            // deleted or rewritten record is treated as tampering.
            if (_lastSeen is { } inMemory && (persisted is null || persisted != inMemory))
                throw new InvalidDataException("可信时间记录已被外部修改，需要联网重新验证授权");
            if (_lastSeen is null)
            {
                // A missing record alongside a key that already existed means the record was lost,
                // so it is refused. Starting from the current time is allowed only with a freshly
                // generated key.
                if (persisted is null && !generatedNow) throw new InvalidDataException("可信时间记录缺失，需要联网重新验证授权");
                _lastSeen = persisted ?? now;
                // Taking the larger value means a wall clock that is behind the record starts
                // counting from the record instead.
                _startedAt = Math.Max(_lastSeen.Value, now);
                _monotonic.Restart();
            }
            // 墙钟倒退超过容差才视为回拨；微小校时不影响试用。
            if (now + 300 < _lastSeen.Value)
                throw new InvalidDataException("检测到系统时间回拨，请校准时间并联网复核授权");
            // For example, with lastSeen and startedAt at 1000, 50 seconds elapsed and the wall
            // clock at 990 (within the 300-second tolerance), the result is 1050, never below
            // lastSeen.
            var result = Math.Max(Math.Max(_lastSeen.Value, now), _startedAt + (long)_monotonic.Elapsed.TotalSeconds);
            // An unchanged value is not rewritten, except with a new key, which needs a record
            // signed by it so the next start does not find a key without a record.
            if (result != _lastSeen.Value || generatedNow)
            {
                WriteRecord(result, key);
                _lastSeen = result;
            }
            return result;
        }
    }

    /// <summary>
    /// Accepts a server-verified time and resets the record, the key if it is unusable, and the
    /// in-memory baseline to that time. This clears the conditions under which Observe refuses a
    /// missing or altered record.
    /// </summary>
    internal void Repair(long verifiedAt)
    {
        if (verifiedAt <= 0) throw new InvalidDataException("服务器返回的可信时间无效");
        lock (_gate)
        {
            var key = LoadOrReplaceKey();
            WriteRecord(verifiedAt, key);
            _lastSeen = verifiedAt;
            _startedAt = verifiedAt;
            _monotonic.Restart();
        }
    }

    private byte[] LoadOrCreateKey(out bool created)
    {
        var existing = SecureStore.Shared.Read(SecureStore.ClockKeyAccount);
        // An empty or whitespace-only key counts as missing.
        if (!string.IsNullOrWhiteSpace(existing))
        {
            // 升级只接受最终态；保留缺失标记以拒绝重装或安全存储重置后的旧时间戳。
            if (SecureStore.Shared.Read(SecureStore.ClockMarkerAccount) is null)
                SecureStore.Shared.Write(SecureStore.ClockMarkerAccount, "1");
            var existingBytes = Base64Url.Decode(existing);
            // Only a 32-byte key, the size RandomKey produces, is accepted.
            if (existingBytes.Length != 32) throw new InvalidDataException("可信时间密钥长度无效");
            created = false;
            return existingBytes;
        }
        // The marker outlives a lost key, so a key that disappears after being created is refused
        // instead of being silently regenerated.
        if (SecureStore.Shared.Read(SecureStore.ClockMarkerAccount) is not null)
            throw new InvalidDataException("可信时间密钥缺失，需要联网重新验证授权");
        var generated = RandomKey();
        SecureStore.Shared.Write(SecureStore.ClockKeyAccount, Base64Url.Encode(generated));
        SecureStore.Shared.Write(SecureStore.ClockMarkerAccount, "1");
        created = true;
        return generated;
    }

    private byte[] LoadOrReplaceKey()
    {
        try
        {
            var existing = SecureStore.Shared.Read(SecureStore.ClockKeyAccount);
            if (existing is not null)
            {
                var bytes = Base64Url.Decode(existing);
                if (bytes.Length == 32) return bytes;
            }
        }
        catch { }
        // Any read or decode failure, including a store that cannot be decrypted, falls through to
        // here and produces a new key.
        var generated = RandomKey();
        SecureStore.Shared.Write(SecureStore.ClockKeyAccount, Base64Url.Encode(generated));
        SecureStore.Shared.Write(SecureStore.ClockMarkerAccount, "1");
        return generated;
    }

    private long? ReadRecord(byte[] key)
    {
        // 旧版固定名称只会被读取；新旧记录都以 HMAC 校验，不接受可被手工重建的普通时间戳。
        var path = File.Exists(AppPaths.TrustedClock) ? AppPaths.TrustedClock : AppPaths.LegacyTrustedClock;
        // No file at either path means there is no record.
        if (!File.Exists(path)) return null;
        if (_json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) is not Dictionary<string, object?> obj || Convert.ToInt32(obj["version"]) != 1)
            throw new InvalidDataException("可信时间记录版本无效");
        var lastSeen = Convert.ToInt64(obj["last_seen"]);
        var actual = Base64Url.Decode(Convert.ToString(obj["mac"]) ?? "");
        using (var hmac = new HMACSHA256(key))
        {
            // The MAC covers a version prefix, a NUL separator and the decimal value, the same as
            // WriteRecord. Changing the format on one side invalidates every existing record.
            var expected = hmac.ComputeHash(Encoding.UTF8.GetBytes("1\0" + lastSeen));
            if (!FixedEquals(expected, actual)) throw new InvalidDataException("可信时间记录已被篡改");
        }
        // A record read from the legacy path is rewritten to the current path, signed with the
        // same key.
        if (!string.Equals(path, AppPaths.TrustedClock, StringComparison.OrdinalIgnoreCase)) WriteRecord(lastSeen, key);
        return lastSeen;
    }

    private void WriteRecord(long value, byte[] key)
    {
        AppPaths.EnsureRoot();
        byte[] mac;
        using (var hmac = new HMACSHA256(key))
            mac = hmac.ComputeHash(Encoding.UTF8.GetBytes("1\0" + value));
        var json = _json.Serialize(new Dictionary<string, object?> { ["version"] = 1, ["last_seen"] = value, ["mac"] = Base64Url.Encode(mac) });
        var temporary = AppPaths.TrustedClock + ".tmp";
        // Written without a byte-order mark, then swapped in through a temporary file the same way
        // SecureStore saves its file.
        File.WriteAllText(temporary, json, new UTF8Encoding(false));
        if (File.Exists(AppPaths.TrustedClock)) File.Replace(temporary, AppPaths.TrustedClock, null);
        else File.Move(temporary, AppPaths.TrustedClock);
    }

    private static byte[] RandomKey()
    {
        var result = new byte[32];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(result);
        return result;
    }

    private static bool FixedEquals(byte[] left, byte[] right)
    {
        // Different lengths return at once. Inputs of equal length are compared in full without
        // stopping early, so the timing does not show where they differ.
        if (left.Length != right.Length) return false;
        var diff = 0;
        for (var index = 0; index < left.Length; index++) diff |= left[index] ^ right[index];
        return diff == 0;
    }
}
