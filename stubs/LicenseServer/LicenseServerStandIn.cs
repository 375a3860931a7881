/*
 * STAND-IN for the licence server, which cannot be had on this machine. It answers the requests
 * the app's LicenseManager sends (POST v1/activate, v1/verify, v1/deactivate with a JSON body of
 * key and device) and always refuses: no key is ever valid here and no device is ever activated.
 * Start: LicenseServer.exe [prefix], by default http://localhost:8787/, the app's default
 * LicenseServer setting.
 */
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace LicenseServer;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly JavaScriptSerializer _json = new();

    public LicenseServerStandIn(string prefix)
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://localhost:8787/";
        using var server = new LicenseServerStandIn(prefix);
        Console.WriteLine("Licence server stand-in (refuses every key) on " + prefix + "; Enter stops it.");
        Console.ReadLine();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            var (status, message) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(_json.Serialize(new Dictionary<string, object> { ["error"] = message }));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private (int, string) Answer(HttpListenerRequest request)
    {
        var path = request.Url.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod != "POST" || !(path.EndsWith("/v1/activate") || path.EndsWith("/v1/verify") || path.EndsWith("/v1/deactivate")))
            return (404, "未知的请求：" + request.HttpMethod + " " + path);
        Dictionary<string, object>? body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            try { body = _json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>; }
            catch (ArgumentException) { body = null; }
        }
        if (body is null || !body.TryGetValue("device", out var device) || string.IsNullOrEmpty(device as string))
            return (400, "请求缺少设备标识");
        if (path.EndsWith("/v1/deactivate")) return (404, "本设备没有激活记录");
        if (!body.TryGetValue("key", out var key) || string.IsNullOrWhiteSpace(key as string)) return (400, "请求缺少 License Key");
        return (403, "License Key 无效");
    }

    public void Dispose() => _listener.Close();
}
