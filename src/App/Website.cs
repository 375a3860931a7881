/*
 * Opens the product website or its pricing section through the shell, logging instead of throwing
 * if the launch fails.
 */
using System.Diagnostics;

namespace FloatingBrowser.Windows.App;

internal static class Website
{
    internal const string Url = "https://floating-browser.lanbetix.cn/";
    internal const string PricingUrl = "https://floating-browser.lanbetix.cn/#pricing";
    internal static void Open() => Open(Url);
    internal static void OpenPricing() => Open(PricingUrl);
    private static void Open(string url)
    {
        // UseShellExecute lets the shell hand a URL to its registered handler, such as the default
        // browser.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { AppLogger.Error("打开官网失败", ex); }
    }
}
