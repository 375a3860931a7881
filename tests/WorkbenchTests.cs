/*
 * Tests the workbench's list comparisons and its bookmark icon cache. The comparisons check
 * bookmarks, history and windows item by item. The cache fetches favicons only for web addresses
 * of kept bookmarks, through an injected HttpMessageHandler. It turns the bytes into a value with
 * a supplied function, makes one request per address, and drops a queued fetch whose bookmark is
 * no longer kept.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text;
using FloatingBrowser.Windows.Browser;
using FloatingBrowser.Windows.Data;
using FloatingBrowser.Windows.Workbench;
using Xunit;

namespace FloatingBrowser.Windows.Tests;

public sealed class WorkbenchViewDataTests
{
    /// <summary>
    /// Every field is built from the id, so two calls with the same id give equal bookmarks.
    /// </summary>
    private static Bookmark Mark(string id) => new() { Id = id, Title = "T" + id, Url = "https://" + id + ".example/", FaviconUrl = "" };
    private static HistoryEntry Visit(int n) => new() { Title = "T" + n, Url = "https://h" + n + ".example/" };

    [Fact]
    public void BookmarksCompareEveryItemInOrder()
    {
        Assert.True(WorkbenchViewData.SameBookmarks([Mark("a"), Mark("b")], [Mark("a"), Mark("b")]));
        // The same items in a different order count as different.
        Assert.False(WorkbenchViewData.SameBookmarks([Mark("a"), Mark("b")], [Mark("b"), Mark("a")]));
        var renamed = Mark("b");
        renamed.FaviconUrl = "https://b.example/favicon.ico";
        // A change to the favicon address alone counts as a change.
        Assert.False(WorkbenchViewData.SameBookmarks([Mark("a"), Mark("b")], [Mark("a"), renamed]));
    }

    [Fact]
    public void HistoryComparesOnlyTheShownEntries()
    {
        var nine = Enumerable.Range(0, 9).Select(Visit).ToList();
        var ten = Enumerable.Range(0, 10).Select(Visit).ToList();
        // A list of nine equals a list of ten that starts with the same nine, so the tenth entry
        // falls outside the comparison.
        Assert.True(WorkbenchViewData.SameHistory(nine, ten));
        Assert.False(WorkbenchViewData.SameHistory(ten, Enumerable.Range(1, 10).Select(Visit)));
    }

    [Fact]
    public void WindowsChangeWhenVisibilityOrModeChanges()
    {
        // The windows differ only in visibility and mode, so each of these alone is shown to
        // count.
        BrowserWindowInfo Window(bool visible, BrowserWindowMode mode) => new() { Id = "1", Title = "网页", Url = "https://example.com/", IsVisible = visible, Mode = mode };
        Assert.True(WorkbenchViewData.SameWindows([Window(true, BrowserWindowMode.Window)], [Window(true, BrowserWindowMode.Window)]));
        Assert.False(WorkbenchViewData.SameWindows([Window(true, BrowserWindowMode.Window)], [Window(false, BrowserWindowMode.Window)]));
        Assert.False(WorkbenchViewData.SameWindows([Window(true, BrowserWindowMode.Window)], [Window(true, BrowserWindowMode.Document)]));
    }
}

public sealed class BookmarkIconCacheTests
{
    private sealed class TestHandler(Func<Uri, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The queue records requests safely from concurrent downloads, so the tests can count
        /// them.
        /// </summary>
        internal readonly ConcurrentQueue<Uri> Requests = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Enqueue(request.RequestUri!);
            return answer(request.RequestUri!);
        }
    }

    /// <summary>
    /// The body is the request's host, and Cache decodes bytes back to a string, so a fetched icon
    /// equals its host name.
    /// </summary>
    private static HttpResponseMessage Ok(Uri uri) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.UTF8.GetBytes(uri.Host)) };
    private static Bookmark Mark(string favicon) => new() { Id = favicon, Title = "", Url = "https://example.com/", FaviconUrl = favicon };
    private static BookmarkIconCache<string> Cache(TestHandler handler) => new(bytes => Encoding.UTF8.GetString(bytes), handler);

    [Fact]
    public async Task OnlyKeptWebAddressesAreFetchedAndEachOnce()
    {
        var handler = new TestHandler(uri => Task.FromResult(Ok(uri)));
        using var cache = Cache(handler);
        // The file address is kept but, not being http or https, is never fetched.
        cache.KeepBookmarks([Mark("https://a.example/favicon.ico"), Mark("file:///c:/icon.ico")]);

        var first = cache.GetAsync("https://a.example/favicon.ico");
        cache.KeepBookmarks([Mark("https://a.example/favicon.ico")]);
        // Keeping the same address again leaves the pending task in place, so a repeat call
        // returns the very same task.
        Assert.Same(first, cache.GetAsync("https://a.example/favicon.ico"));
        Assert.Equal("a.example", await first);
        // An address not in the kept set gives null without any request.
        Assert.Null(await cache.GetAsync("https://b.example/favicon.ico"));
        Assert.Null(await cache.GetAsync("file:///c:/icon.ico"));
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task AFailedDownloadGivesNullAndIsNotRetried()
    {
        // A 404 gives null, and that result is cached, so the second call makes no new request.
        var handler = new TestHandler(_ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound)));
        using var cache = Cache(handler);
        cache.KeepBookmarks([Mark("https://a.example/favicon.ico")]);

        Assert.Null(await cache.GetAsync("https://a.example/favicon.ico"));
        Assert.Null(await cache.GetAsync("https://a.example/favicon.ico"));
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task AnAddressRemovedBeforeItsTurnIsNeverFetched()
    {
        // The gate holds every response until the test opens it.
        var gate = new TaskCompletionSource<bool>();
        var handler = new TestHandler(async uri => { await gate.Task; return Ok(uri); });
        using var cache = Cache(handler);
        var addresses = Enumerable.Range(1, 4).Select(n => $"https://i{n}.example/favicon.ico").ToList();
        cache.KeepBookmarks(addresses.Select(Mark));

        // Three fetches start, and the test expects the fourth to wait behind them.
        var running = addresses.Take(3).Select(cache.GetAsync).ToList();
        var queued = cache.GetAsync(addresses[3]);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (handler.Requests.Count < 3 && DateTime.UtcNow < deadline) await Task.Delay(10);
        // The fourth address is dropped from the kept set while it is still queued.
        cache.KeepBookmarks(addresses.Take(3).Select(Mark));
        gate.SetResult(true);

        Assert.Equal(new[] { "i1.example", "i2.example", "i3.example" }, await Task.WhenAll(running));
        // The dropped address resolves to null and was never requested.
        Assert.Null(await queued);
        Assert.DoesNotContain(handler.Requests, uri => uri.Host == "i4.example");
    }
}
