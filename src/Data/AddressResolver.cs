/*
 * Turns what is typed in an address box into an address: a full http(s) address stays as it is,
 * a bare host (with a dot, or localhost) gets https://, and anything else, such as text with
 * spaces, becomes a search with the chosen engine. An empty entry opens the engine's start page.
 */
namespace FloatingBrowser.Windows.Data;

internal static class AddressResolver
{
    internal static Uri Home(AppSettings settings) => settings.SearchEngine switch
    {
        "Google" => new Uri("https://www.google.com/"),
        "DuckDuckGo" => new Uri("https://duckduckgo.com/"),
        _ => new Uri("https://www.bing.com/")
    };

    internal static bool IsWeb(Uri uri) => uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    internal static Uri Resolve(string? text, AppSettings settings)
    {
        var entry = text?.Trim() ?? "";
        if (entry.Length == 0) return Home(settings);
        if (Uri.TryCreate(entry, UriKind.Absolute, out var absolute) && IsWeb(absolute)) return absolute;
        if (!entry.Contains(' ') && Uri.TryCreate("https://" + entry, UriKind.Absolute, out var host)
            && (host.Host.Contains('.') || host.Host == "localhost")) return host;
        return Search(entry, settings);
    }

    private static Uri Search(string query, AppSettings settings)
    {
        var encoded = Uri.EscapeDataString(query);
        return settings.SearchEngine switch
        {
            "Google" => new Uri("https://www.google.com/search?q=" + encoded),
            "DuckDuckGo" => new Uri("https://duckduckgo.com/?q=" + encoded),
            _ => new Uri("https://www.bing.com/search?q=" + encoded)
        };
    }
}
