/*
 * Tests the license manager's startup decision and its activation errors. The tests use the real
 * secure store and trusted clock files under AppPaths.Root. The constructor wipes that root so
 * every test starts as a new install. StartAsync acts as one launch: it begins background
 * evaluation and waits for the first decision. Closed points at a port that was free when probed,
 * so with nothing listening the manager behaves as offline.
 */
using System.Net;
using System.Net.Sockets;
using FloatingBrowser.Windows.App;
using FloatingBrowser.Windows.License;
using LicenseServer;
using Xunit;

namespace FloatingBrowser.Windows.Tests;

/// <summary>
/// Runs on the real secure store and trusted clock files, so the README's test command gives the
/// run a temporary HOME; these tests refuse to run against a real profile.
/// </summary>
public sealed class LicenseManagerTests
{
    /// <summary>
    /// The port is found once when the type is first used; nothing in these tests listens on it.
    /// </summary>
    private static readonly Uri Closed = new("http://localhost:" + FreePort() + "/");

    public LicenseManagerTests()
    {
        // This check runs before the recursive delete, so the delete can only touch a folder under
        // the temp path.
        Assert.StartsWith(Path.GetTempPath(), AppPaths.Root);
        if (Directory.Exists(AppPaths.Root)) Directory.Delete(AppPaths.Root, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port; stopping the listener frees it for later
        // use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A new TrustedClock each time stands for a new start of the app.</summary>
    private static async Task<LicenseManager> StartAsync(Uri server)
    {
        // The server address is given as a function, not a value, and each test passes its own.
        var manager = new LicenseManager(new TrustedClock(), () => server);
        manager.BeginBackgroundEvaluation();
        await manager.InitialDecision;
        return manager;
    }

    [Fact]
    public async Task ANewInstallStartsItsTrialAndIsAllowed()
    {
        var status = (await StartAsync(Closed)).Current;
        Assert.True(status.AccessAllowed);
        Assert.Equal("试用中，还剩 7 天", status.Message);
        Assert.Null(status.Plan);
        // A trial start time is now in the secure store, and the second launch below reads it and
        // is still allowed.
        Assert.NotNull(SecureStore.Shared.Read(SecureStore.TrialAccount));
        Assert.True((await StartAsync(Closed)).Current.AccessAllowed);
    }

    [Fact]
    public async Task AnEndedTrialIsRefused()
    {
        // The trial start is written as Unix seconds eight days ago, one day past the seven-day
        // trial.
        SecureStore.Shared.Write(SecureStore.TrialAccount, (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 8 * 86400).ToString());
        var status = (await StartAsync(Closed)).Current;
        Assert.False(status.AccessAllowed);
        Assert.Contains("试用已结束", status.Message);
    }

    [Fact]
    public async Task AnAlteredOrRemovedClockRecordIsRefused()
    {
        await StartAsync(Closed);
        var record = File.ReadAllText(AppPaths.TrustedClock);
        // These are the first four digits of the current 10-digit Unix time. Lowering them by one
        // moves last_seen back by about 1,000,000 seconds, roughly 11.6 days.
        var lastSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString().Substring(0, 4);
        File.WriteAllText(AppPaths.TrustedClock, record.Replace("\"last_seen\":" + lastSeen, "\"last_seen\":" + (int.Parse(lastSeen) - 1)));
        var altered = (await StartAsync(Closed)).Current;
        Assert.False(altered.AccessAllowed);
        Assert.Equal("可信时间记录已被篡改", altered.Message);

        // Deleting the record after earlier launches is refused too, with a different message.
        File.Delete(AppPaths.TrustedClock);
        var removed = (await StartAsync(Closed)).Current;
        Assert.False(removed.AccessAllowed);
        Assert.Contains("可信时间记录缺失", removed.Message);
    }

    [Fact]
    public async Task TheStandInRefusesActivationWithItsMessageAndTheStatusStays()
    {
        var address = new Uri("http://localhost:" + FreePort() + "/");
        using var server = new LicenseServerStandIn(address.ToString());
        var manager = await StartAsync(address);
        var before = manager.Current;

        // The key has spaces around it. The refusal keeps the exact same status object and stores
        // no license.
        var refused = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => manager.ActivateAsync(" ABCD-EFGH-1234 "));
        Assert.Equal("License Key 无效", refused.Message);
        Assert.Same(before, manager.Current);
        Assert.Null(SecureStore.Shared.Read(SecureStore.LicenseAccount));

        // Blank input and deactivating a device that was never activated both fail with their own
        // messages.
        Assert.Equal("请先粘贴 License Key", (await Assert.ThrowsAsync<InvalidOperationException>(() => manager.ActivateAsync("  "))).Message);
        Assert.Equal("本设备尚未激活", (await Assert.ThrowsAsync<InvalidOperationException>(() => manager.DeactivateAsync())).Message);
        // A manager pointed at the closed port reports that it cannot reach the server. The first
        // manager stays allowed after every failed call.
        var offline = await StartAsync(Closed);
        Assert.Contains("无法连接授权服务器", (await Assert.ThrowsAsync<InvalidOperationException>(() => offline.ActivateAsync("ABCD"))).Message);
        Assert.True(manager.Current.AccessAllowed);
    }
}
