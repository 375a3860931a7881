/*
 * Downloads and decodes bookmark favicons, with at most three downloads in flight and one shared
 * task per icon address. KeepBookmarks must run first: it sets which absolute web addresses are
 * allowed and drops the rest, and GetAsync returns null for any address outside that set. The
 * first GetAsync for an allowed address starts the download and stores its task, so later callers
 * share the same result. Failed downloads and addresses removed before their turn yield null.
 * Dispose empties the set under the same lock that KeepBookmarks and GetAsync use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FloatingBrowser.Windows.Data;
using HttpClient = System.Net.Http.HttpClient;
using HttpClientHandler = System.Net.Http.HttpClientHandler;
using HttpMessageHandler = System.Net.Http.HttpMessageHandler;

namespace FloatingBrowser.Windows.Workbench;

/// <summary>
/// Bounds bookmark-panel icon downloads.
/// </summary>
internal sealed class BookmarkIconCache<T> : IDisposable where T : class
{
    private readonly Lazy<HttpClient> _client;
    private readonly Func<byte[], T> _decode;
    private readonly SemaphoreSlim _slots = new(3);
    /// <summary>
    /// A key with a null value means the address is allowed but not yet requested; a non-null value
    /// is the shared download task, which keeps yielding null after a failure, so that icon is not
    /// fetched again.
    /// </summary>
    private readonly Dictionary<Uri, Task<T?>> _requests = [];
    private bool _disposed;

    internal BookmarkIconCache(Func<byte[], T> decode, HttpMessageHandler? handler = null)
    {
        _decode = decode;
        // Remote favicons never receive browsing cookies or a browser User-Agent through this path.
        _client = new Lazy<HttpClient>(() => new HttpClient(handler ?? new HttpClientHandler { UseCookies = false, UseDefaultCredentials = false })
        {
            Timeout = TimeSpan.FromSeconds(4),
            MaxResponseContentBufferSize = 256 * 1024
        });
    }

    private static Uri? WebIconUri(string? address)
    {
        return Uri.TryCreate(address, UriKind.Absolute, out var uri)
            && AddressResolver.IsWeb(uri)
            && uri.Host.Length > 0
            && uri.UserInfo.Length == 0 ? uri : null;
    }

    internal void KeepBookmarks(IEnumerable<Bookmark> bookmarks)
    {
        var keep = new HashSet<Uri>();
        foreach (var bookmark in bookmarks)
        {
            if (WebIconUri(bookmark.FaviconUrl) is { } uri) keep.Add(uri);
        }

        lock (_requests)
        {
            if (_disposed) return;
            foreach (var obsolete in _requests.Keys.Where(uri => !keep.Contains(uri)).ToList()) _requests.Remove(obsolete);
            // Keys that already exist keep their tasks, so refreshing the bookmark list does not
            // restart running or finished downloads.
            foreach (var uri in keep) if (!_requests.ContainsKey(uri)) _requests.Add(uri, null!);
        }
    }

    internal Task<T?> GetAsync(string? address)
    {
        if (WebIconUri(address) is not { } uri) return Task.FromResult<T?>(null);
        lock (_requests)
        {
            if (!_requests.TryGetValue(uri, out var task)) return Task.FromResult<T?>(null);
            return task ?? (_requests[uri] = DownloadAsync(uri));
        }
    }

    private async Task<T?> DownloadAsync(Uri uri)
    {
        await _slots.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(async () =>
            {
                // Checked after a slot is acquired, so a queued download whose address
                // KeepBookmarks or Dispose has since removed never reaches the network.
                lock (_requests) if (!_requests.ContainsKey(uri)) return null;
                var bytes = await _client.Value.GetByteArrayAsync(uri).ConfigureAwait(false);
                return _decode(bytes);
            }).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Leave the neutral placeholder visible. Do not retry aggressively or expose network details.
            return null;
        }
        finally
        {
            _slots.Release();
        }
    }

    public void Dispose()
    {
        lock (_requests)
        {
            _disposed = true;
            _requests.Clear();
        }

        // The client is disposed on the thread pool; if no download ever ran, reading Value first
        // creates it.
        _ = Task.Run(() => _client.Value.Dispose());
    }
}
