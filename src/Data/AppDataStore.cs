/*
 * Keeps settings, bookmarks and history in one JSON file (AppPaths.AppData). When that file is
 * missing, the local legacy file is read, else the roaming one, and the result is saved in the new
 * place. Every change is written at once through a temporary file, and Snapshot hands out a copy,
 * so a caller's snapshot never changes under it.
 */
using System.Web.Script.Serialization;
using FloatingBrowser.Windows.App;

namespace FloatingBrowser.Windows.Data;

internal sealed class AppDataSnapshot
{
    public AppSettings Settings { get; set; } = new();
    public List<Bookmark> Bookmarks { get; set; } = [];
    /// <summary>Newest first.</summary>
    public List<HistoryEntry> History { get; set; } = [];
}

internal sealed class AppDataStore
{
    internal static AppDataStore Shared { get; } = new(AppPaths.AppData, AppPaths.WebViewData, AppPaths.LegacyAppData, AppPaths.RoamingLegacyAppData);
    private const int HistoryCapacity = 100;

    private readonly object _gate = new();
    private readonly JavaScriptSerializer _json = new();
    private readonly string _path;
    private readonly string _webViewData;
    private readonly string[] _legacyPaths;
    private AppDataSnapshot? _data;

    /// <summary>Raised after bookmarks or history change, on the thread that changed them.</summary>
    internal event EventHandler? Changed;

    internal AppDataStore(string path, string webViewData, params string[] legacyPaths)
    {
        _path = path;
        _webViewData = webViewData;
        _legacyPaths = legacyPaths;
    }

    internal AppDataSnapshot Snapshot
    {
        get { lock (_gate) return Copy(Data); }
    }

    internal void UpdateSettings(Action<AppSettings> update) => Change(data => update(data.Settings), notify: false);

    internal void AddBookmark(string title, string url, string faviconUrl) => Change(data =>
    {
        if (data.Bookmarks.Any(item => item.Url == url)) return;
        data.Bookmarks.Add(new Bookmark { Id = Guid.NewGuid().ToString("N"), Title = title, Url = url, FaviconUrl = faviconUrl });
    });

    internal void RemoveBookmark(string id) => Change(data => data.Bookmarks.RemoveAll(item => item.Id == id));

    /// <summary>A visited address moves to the front; the oldest entries beyond 100 are dropped.</summary>
    internal void RecordVisit(string title, string url) => Change(data =>
    {
        data.History.RemoveAll(item => item.Url == url);
        data.History.Insert(0, new HistoryEntry { Title = title, Url = url });
        if (data.History.Count > HistoryCapacity) data.History.RemoveRange(HistoryCapacity, data.History.Count - HistoryCapacity);
    });

    internal void ClearHistory() => Change(data => data.History.Clear());

    /// <summary>Deletes the WebView2 profile only; settings, bookmarks and history stay.</summary>
    internal void ClearSiteDataOnly()
    {
        if (Directory.Exists(_webViewData)) Directory.Delete(_webViewData, true);
    }

    private AppDataSnapshot Data => _data ??= Load();

    private void Change(Action<AppDataSnapshot> change, bool notify = true)
    {
        lock (_gate)
        {
            change(Data);
            Save(Data);
        }
        if (notify) Changed?.Invoke(this, EventArgs.Empty);
    }

    private AppDataSnapshot Load()
    {
        if (File.Exists(_path)) return Read(_path);
        foreach (var legacy in _legacyPaths)
        {
            if (!File.Exists(legacy)) continue;
            var migrated = Read(legacy);
            Save(migrated);
            return migrated;
        }
        return new AppDataSnapshot();
    }

    private AppDataSnapshot Read(string path)
    {
        try
        {
            return _json.Deserialize<AppDataSnapshot>(File.ReadAllText(path)) ?? new AppDataSnapshot();
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException)
        {
            // An unreadable file starts over with defaults instead of keeping the app from starting.
            AppLogger.Error("无法读取应用数据，已使用默认设置", error);
            return new AppDataSnapshot();
        }
    }

    private void Save(AppDataSnapshot data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, _json.Serialize(data));
        if (File.Exists(_path)) File.Replace(temporary, _path, null);
        else File.Move(temporary, _path);
    }

    private AppDataSnapshot Copy(AppDataSnapshot data) => _json.Deserialize<AppDataSnapshot>(_json.Serialize(data));
}
