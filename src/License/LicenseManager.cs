/*
 * Decides whether the app may be used. A licence record saved after a server-confirmed activation
 * wins; otherwise a trial runs from the first start for TrialDays days, anchored in the secure
 * store and measured with TrustedClock. A tampered clock record or store, an ended trial or an
 * expired licence refuses access with a message. Activation, deactivation and the background
 * re-verification of a saved licence go to the licence server named in the settings, and only a
 * server-confirmed answer moves the trusted clock. Status changes are raised through StatusChanged
 * from whatever thread produced them.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using FloatingBrowser.Windows.App;
using FloatingBrowser.Windows.Data;

namespace FloatingBrowser.Windows.License;

internal sealed class LicenseStatus
{
    internal bool AccessAllowed { get; set; }
    internal string Message { get; set; } = "";
    /// <summary>"30d", "1y", "lifetime", or null while in trial or without access.</summary>
    internal string? Plan { get; set; }
    internal string? KeyLast4 { get; set; }
    /// <summary>Unix seconds; null for a lifetime licence.</summary>
    internal long? ExpiresAt { get; set; }
    /// <summary>When an allowed status must be decided again (the end of the trial or licence).</summary>
    internal long? ValidUntil { get; set; }
}

internal sealed class LicenseManager
{
    internal static LicenseManager Shared { get; } = new(TrustedClock.Shared, () => new Uri(AppDataStore.Shared.Snapshot.Settings.LicenseServer));
    internal const int TrialDays = 7;

    private readonly object _gate = new();
    private readonly JavaScriptSerializer _json = new();
    private readonly TrustedClock _clock;
    private readonly Func<Uri> _server;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly TaskCompletionSource<bool> _initialDecision = new();
    private LicenseStatus _current = new() { Message = "正在读取授权…" };

    internal LicenseManager(TrustedClock clock, Func<Uri> server)
    {
        _clock = clock;
        _server = server;
    }

    internal event EventHandler<LicenseStatus>? StatusChanged;

    /// <summary>Completes once the first local decision is made; it never faults.</summary>
    internal Task InitialDecision => _initialDecision.Task;

    /// <summary>An allowed status whose trial or licence has since ended is decided again.</summary>
    internal LicenseStatus Current
    {
        get
        {
            var status = _current;
            if (status.AccessAllowed && status.ValidUntil is { } end && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= end) status = Publish(Evaluate());
            return status;
        }
    }

    internal void BeginBackgroundEvaluation() => _ = Task.Run(async () =>
    {
        Publish(Evaluate());
        _initialDecision.TrySetResult(true);
        if (ReadRecord() is not { } record) return;
        try
        {
            var answer = await PostAsync("v1/verify", new Dictionary<string, object?> { ["key"] = record["key"], ["device"] = DeviceId() });
            SaveRecord(Convert.ToString(record["key"]) ?? "", answer);
        }
        catch (LicenseRefusedException error)
        {
            AppLogger.Info("授权服务器未确认本机授权：" + error.Message);
            SecureStore.Shared.Delete(SecureStore.LicenseAccount);
        }
        catch (Exception error)
        {
            // Offline: the saved licence keeps working until it expires.
            AppLogger.Error("授权联网复核失败", error);
            return;
        }
        Publish(Evaluate());
    });

    internal async Task<LicenseStatus> ActivateAsync(string key)
    {
        key = key.Trim();
        if (key.Length == 0) throw new InvalidOperationException("请先粘贴 License Key");
        var answer = await PostAsync("v1/activate", new Dictionary<string, object?> { ["key"] = key, ["device"] = DeviceId() });
        SaveRecord(key, answer);
        return Publish(Evaluate());
    }

    internal async Task<LicenseStatus> DeactivateAsync()
    {
        var record = ReadRecord() ?? throw new InvalidOperationException("本设备尚未激活");
        await PostAsync("v1/deactivate", new Dictionary<string, object?> { ["key"] = record["key"], ["device"] = DeviceId() });
        SecureStore.Shared.Delete(SecureStore.LicenseAccount);
        return Publish(Evaluate());
    }

    private LicenseStatus Publish(LicenseStatus status)
    {
        _current = status;
        StatusChanged?.Invoke(this, status);
        return status;
    }

    private LicenseStatus Evaluate()
    {
        lock (_gate)
        {
            try
            {
                var now = _clock.Observe();
                if (ReadRecord() is { } record)
                {
                    var expiresAt = record.TryGetValue("expires_at", out var raw) && raw is not null ? Convert.ToInt64(raw) : (long?)null;
                    var plan = Convert.ToString(record["plan"]);
                    var last4 = Convert.ToString(record["key_last4"]);
                    if (expiresAt is { } end && now >= end)
                        return new LicenseStatus { Message = "授权已到期，请续费后重新激活", Plan = plan, KeyLast4 = last4, ExpiresAt = expiresAt };
                    return new LicenseStatus { AccessAllowed = true, Message = "已激活", Plan = plan, KeyLast4 = last4, ExpiresAt = expiresAt, ValidUntil = expiresAt };
                }

                var anchor = SecureStore.Shared.Read(SecureStore.TrialAccount);
                if (anchor is null) SecureStore.Shared.Write(SecureStore.TrialAccount, (anchor = now.ToString()));
                if (!long.TryParse(anchor, out var startedAt) || startedAt > now) throw new InvalidDataException("试用记录无效");
                var trialEnd = startedAt + TrialDays * 86400L;
                if (now >= trialEnd) return new LicenseStatus { Message = "试用已结束，请购买并激活 License Key" };
                var daysLeft = (trialEnd - now + 86399) / 86400;
                return new LicenseStatus { AccessAllowed = true, Message = $"试用中，还剩 {daysLeft} 天", ValidUntil = trialEnd };
            }
            catch (Exception error)
            {
                AppLogger.Error("授权检查失败", error);
                return new LicenseStatus { Message = error.Message };
            }
        }
    }

    private Dictionary<string, object?>? ReadRecord()
    {
        var text = SecureStore.Shared.Read(SecureStore.LicenseAccount);
        return string.IsNullOrEmpty(text) ? null : _json.DeserializeObject(text) as Dictionary<string, object?>;
    }

    /// <summary>Only a server-confirmed answer gets here, so its time may repair the trusted clock.</summary>
    private void SaveRecord(string key, Dictionary<string, object?> answer)
    {
        var record = new Dictionary<string, object?>
        {
            ["key"] = key,
            ["plan"] = answer.TryGetValue("plan", out var plan) ? plan : null,
            ["key_last4"] = key.Length >= 4 ? key.Substring(key.Length - 4) : key,
            ["expires_at"] = answer.TryGetValue("expires_at", out var expires) ? expires : null
        };
        SecureStore.Shared.Write(SecureStore.LicenseAccount, _json.Serialize(record));
        if (answer.TryGetValue("verified_at", out var verifiedAt) && verifiedAt is not null) _clock.Repair(Convert.ToInt64(verifiedAt));
    }

    /// <summary>The server sees a hash of the device seed, never the seed.</summary>
    private string DeviceId()
    {
        var seed = SecureStore.Shared.Read(SecureStore.DeviceAccount);
        if (string.IsNullOrEmpty(seed))
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            SecureStore.Shared.Write(SecureStore.DeviceAccount, seed = Base64Url.Encode(bytes));
        }
        using var sha = SHA256.Create();
        return Base64Url.Encode(sha.ComputeHash(Encoding.UTF8.GetBytes(seed)));
    }

    private async Task<Dictionary<string, object?>> PostAsync(string path, Dictionary<string, object?> body)
    {
        HttpResponseMessage response;
        string text;
        try
        {
            var content = new StringContent(_json.Serialize(body), Encoding.UTF8, "application/json");
            response = await _http.PostAsync(new Uri(_server(), path), content).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException("无法连接授权服务器，请检查网络后重试", error);
        }
        Dictionary<string, object?>? answer = null;
        try { answer = _json.DeserializeObject(text) as Dictionary<string, object?>; }
        catch (ArgumentException) { }
        if (!response.IsSuccessStatusCode)
            throw new LicenseRefusedException(answer is not null && answer.TryGetValue("error", out var message) && message is not null ? Convert.ToString(message)! : $"授权服务器拒绝了请求（{(int)response.StatusCode}）");
        return answer ?? throw new InvalidOperationException("授权服务器的应答无法读取");
    }

    private sealed class LicenseRefusedException(string message) : InvalidOperationException(message);
}
