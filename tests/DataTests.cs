/*
 * Tests the app data store and the address resolver. The constructor gives each test its own
 * temporary root with a roaming subfolder, and Dispose deletes it. Each store test writes through
 * one AppDataStore and checks the files by opening a second store on the same paths. The resolver
 * tests call static methods with settings that set only the search engine.
 */
using FloatingBrowser.Windows.Data;
using Xunit;

namespace FloatingBrowser.Windows.Tests;

public sealed class AppDataStoreTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens; xUnit makes a new class instance per
    /// test, so no two tests share files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "fb-data-" + Guid.NewGuid().ToString("N"));
    private string Current => Path.Combine(_root, "app-data-v3.json");
    private string Local => Path.Combine(_root, "app-data.json");
    /// <summary>
    /// This legacy file sits under the "roaming" folder that the constructor creates, so tests can
    /// write it without making the folder first.
    /// </summary>
    private string Roaming => Path.Combine(_root, "roaming", "app-data.json");
    private string WebView => Path.Combine(_root, "WebView2");

    public AppDataStoreTests() => Directory.CreateDirectory(Path.Combine(_root, "roaming"));
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Each call opens a fresh store on the same four paths, so it sees only what an earlier store
    /// put on disk, much like a restart.
    /// </summary>
    private AppDataStore Open() => new(Current, WebView, Local, Roaming);

    [Fact]
    public void ChangesAreSavedAndReadBackByANewStore()
    {
        var store = Open();
        store.UpdateSettings(settings => { settings.SearchEngine = "Google"; settings.DefaultOpacity = 0.85; settings.DefaultWindowMode = BrowserWindowMode.Document; });
        store.AddBookmark("Example", "https://example.com/", "https://example.com/favicon.ico");
        store.RecordVisit("One", "https://one.example/");
        store.RecordVisit("Two", "https://two.example/");
        // This visit repeats the first URL. The expected history of "One again", "Two" shows that
        // the repeat replaces the older entry with the new title and moves it to the front, newest
        // first.
        store.RecordVisit("One again", "https://one.example/");

        // Nothing is saved explicitly, so reading these values back proves each update wrote to
        // disk.
        var read = Open().Snapshot;
        Assert.Equal("Google", read.Settings.SearchEngine);
        Assert.Equal(0.85, read.Settings.DefaultOpacity);
        Assert.Equal(BrowserWindowMode.Document, read.Settings.DefaultWindowMode);
        Assert.Equal("https://example.com/", Assert.Single(read.Bookmarks).Url);
        Assert.Equal(new[] { "One again", "Two" }, read.History.Select(item => item.Title));

        // The Id comes from the second store's copy, so removal through the first store only works
        // because Ids are saved with the bookmark.
        store.RemoveBookmark(read.Bookmarks[0].Id);
        Assert.Empty(Open().Snapshot.Bookmarks);
    }

    [Fact]
    public void MigratesTheLocalLegacyFileBeforeTheRoamingOneAndSavesInTheNewPlace()
    {
        File.WriteAllText(Roaming, "{\"Settings\":{\"SearchEngine\":\"Google\"}}");
        Assert.Equal("Google", Open().Snapshot.Settings.SearchEngine);
        // With the current file gone, the next Open must look at the legacy files again; the
        // roaming file is still there.
        File.Delete(Current);

        // Now both legacy files exist, and the expected DuckDuckGo value shows the local one wins
        // over roaming.
        File.WriteAllText(Local, "{\"Settings\":{\"SearchEngine\":\"DuckDuckGo\"},\"History\":[{\"Title\":\"T\",\"Url\":\"https://t.example/\"}]}");
        var migrated = Open().Snapshot;
        Assert.Equal("DuckDuckGo", migrated.Settings.SearchEngine);
        Assert.Single(migrated.History);
        Assert.True(File.Exists(Current));

        // Even with the local file gone, the value stays DuckDuckGo, so an existing current file
        // is read instead of migrating from roaming again.
        File.Delete(Local);
        Assert.Equal("DuckDuckGo", Open().Snapshot.Settings.SearchEngine);
    }

    [Fact]
    public void ASnapshotIsACopyThatLaterUpdatesLeaveAlone()
    {
        var store = Open();
        var old = store.Snapshot;
        store.UpdateSettings(settings => settings.BossShortcut = "Ctrl+Shift+B");
        // This writes to the old copy only; the next asserts check it never reaches the store, and
        // that the store's update never reaches the copy.
        old.Settings.NextWindowShortcut = "changed";

        // The old copy still holds the default shortcut, taken before the update.
        Assert.Equal("Ctrl+Alt+H", old.Settings.BossShortcut);
        Assert.Equal("Ctrl+Shift+B", store.Snapshot.Settings.BossShortcut);
        Assert.NotEqual("changed", store.Snapshot.Settings.NextWindowShortcut);
    }

    [Fact]
    public void ClearingHistoryOrSiteDataKeepsEverythingElse()
    {
        var store = Open();
        store.UpdateSettings(settings => settings.ThemePreference = "Dark");
        store.AddBookmark("Example", "https://example.com/", "");
        store.RecordVisit("One", "https://one.example/");
        // A fake WebView2 profile holding a cookie file gives ClearSiteDataOnly something to
        // delete.
        Directory.CreateDirectory(Path.Combine(WebView, "Default"));
        File.WriteAllText(Path.Combine(WebView, "Default", "Cookies"), "x");

        store.ClearSiteDataOnly();
        // The whole WebView2 folder goes, not only its contents, while history in memory is kept.
        Assert.False(Directory.Exists(WebView));
        Assert.Single(store.Snapshot.History);

        store.ClearHistory();
        // A fresh store confirms the cleared history was saved and that the bookmark and theme
        // survived both clears.
        var read = Open().Snapshot;
        Assert.Empty(read.History);
        Assert.Single(read.Bookmarks);
        Assert.Equal("Dark", read.Settings.ThemePreference);
    }
}

public class AddressResolverTests
{
    private static AppSettings Engine(string name) => new() { SearchEngine = name };

    [Fact]
    public void AddressesStayBareHostsGetHttpsAndOtherTextIsSearched()
    {
        var bing = Engine("Bing");
        // Surrounding spaces are trimmed, and an explicit http scheme is kept, not changed to
        // https.
        Assert.Equal("http://example.com/a?b=1", AddressResolver.Resolve("  http://example.com/a?b=1 ", bing).ToString());
        Assert.Equal("https://example.com/path", AddressResolver.Resolve("example.com/path", bing).ToString());
        // A bare host with a path or a port is treated as an address and given https.
        Assert.Equal("https://localhost:3000/", AddressResolver.Resolve("localhost:3000", bing).ToString());
        // AbsoluteUri is used because it keeps the percent escapes, which Uri.ToString would
        // unescape.
        Assert.Equal("https://www.bing.com/search?q=floating%20browser", AddressResolver.Resolve("floating browser", bing).AbsoluteUri);
        Assert.Equal("https://www.bing.com/search?q=word", AddressResolver.Resolve("word", bing).AbsoluteUri);
        // A non-web scheme is not opened; the whole text is searched, with ':' and '/' escaped.
        Assert.Equal("https://www.bing.com/search?q=ftp%3A%2F%2Fexample.com", AddressResolver.Resolve("ftp://example.com", bing).AbsoluteUri);
    }

    [Fact]
    public void EachEngineSearchesAndAnEmptyEntryOpensItsHome()
    {
        // The plus is escaped as %2B, so the engine sees a literal plus rather than a space.
        Assert.Equal("https://www.google.com/search?q=a%2Bb", AddressResolver.Resolve("a+b", Engine("Google")).AbsoluteUri);
        Assert.Equal("https://duckduckgo.com/?q=a%20b", AddressResolver.Resolve("a b", Engine("DuckDuckGo")).AbsoluteUri);
        // Whitespace-only input gives the engine's home page, compared as Uri values.
        Assert.Equal(AddressResolver.Home(Engine("Google")), AddressResolver.Resolve("  ", Engine("Google")));
        Assert.Equal("https://duckduckgo.com/", AddressResolver.Home(Engine("DuckDuckGo")).ToString());
        // An engine name that is not recognised falls back to Bing's home.
        Assert.Equal("https://www.bing.com/", AddressResolver.Home(Engine("unknown")).ToString());
    }

    [Fact]
    public void OnlyHttpAndHttpsAreWeb()
    {
        Assert.True(AddressResolver.IsWeb(new Uri("https://example.com/")));
        Assert.True(AddressResolver.IsWeb(new Uri("http://example.com/")));
        Assert.False(AddressResolver.IsWeb(new Uri("file:///c:/x.txt")));
        Assert.False(AddressResolver.IsWeb(new Uri("javascript:alert(1)")));
    }
}
