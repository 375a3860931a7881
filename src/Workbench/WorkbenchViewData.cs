/*
 * Decides whether a workbench panel's data has changed by projecting each item to a tuple and
 * comparing the two sequences in order, so a reordered list counts as a change even with identical
 * items. Bookmarks and windows compare every item, while history compares only a fixed number of
 * leading entries.
 */
using System.Collections.Generic;
using System.Linq;
using FloatingBrowser.Windows.Browser;
using FloatingBrowser.Windows.Data;

namespace FloatingBrowser.Windows.Workbench;

// Compares only the fields each workbench panel displays.
internal static class WorkbenchViewData
{
    internal const int HistoryLimit = 8;
    internal static bool SameBookmarks(IEnumerable<Bookmark> previous, IEnumerable<Bookmark> current) => previous.Select(BookmarkFields).SequenceEqual(current.Select(BookmarkFields));
    /// <summary>
    /// Entries past the eighth are ignored; for example, a list of nine and a list of ten whose
    /// first eight match compare as the same.
    /// </summary>
    internal static bool SameHistory(IEnumerable<HistoryEntry> previous, IEnumerable<HistoryEntry> current) => previous.Take(HistoryLimit).Select(HistoryFields).SequenceEqual(current.Take(HistoryLimit).Select(HistoryFields));
    internal static bool SameWindows(IEnumerable<BrowserWindowInfo> previous, IEnumerable<BrowserWindowInfo> current) => previous.Select(WindowFields).SequenceEqual(current.Select(WindowFields));

    private static (string, string, string, string) BookmarkFields(Bookmark item) => (item.Id, item.Title, item.Url, item.FaviconUrl);
    private static (string, string) HistoryFields(HistoryEntry item) => (item.Title, item.Url);
    private static (string, string, string, bool, BrowserWindowMode) WindowFields(BrowserWindowInfo item) => (item.Id, item.Title, item.Url, item.IsVisible, item.Mode);
}
