// Stands in for Microsoft.Web.WebView2.Core (WebView2's CoreWebView2 and its argument and enum types),
// which needs Windows' Edge renderer: the members ZaldaLin calls, done by headless Chromium (DevTools.cs).
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Drives one page over the DevTools connection: CreateAsync enables Page and Runtime events, adds
/// the binding and the window.chrome.webview script, sizes the page and starts the JPEG screencast,
/// and disposes the connection if any step throws. OnEvent then turns page events into Frame,
/// WebMessageReceived and NavigationCompleted, each handed to the ui callback, while requests
/// paused for a mapped host are answered from its folder by Serve on the thread pool. _navFailed
/// and _docFailed carry a main-frame HTTP error from Serve through frameNavigated to the next load
/// event.
/// </summary>
public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }

/// <summary>Only the parameter type of EnsureCoreWebView2Async; each control starts its own Chromium.</summary>
public class CoreWebView2Environment { }

/// <summary>
/// Carries only WebMessageAsJson, unlike WebView2's args, which also give Source and
/// TryGetWebMessageAsString.
/// </summary>
public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
    public string WebMessageAsJson { get; }
}

/// <summary>
/// Carries only IsSuccess, unlike WebView2's args, which also give WebErrorStatus and NavigationId.
/// </summary>
public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool ok) { IsSuccess = ok; }
    public bool IsSuccess { get; }
}

public class CoreWebView2Profile
{
    readonly DevTools _dt;
    CoreWebView2PreferredColorScheme _scheme;
    internal CoreWebView2Profile(DevTools dt) { _dt = dt; }

    // Auto clears the override, leaving Chromium's own (light) preference.
    public CoreWebView2PreferredColorScheme PreferredColorScheme
    {
        get => _scheme;
        set
        {
            _scheme = value;
            var v = value switch { CoreWebView2PreferredColorScheme.Light => "light", CoreWebView2PreferredColorScheme.Dark => "dark", _ => "" };
            _dt.Post("Emulation.setEmulatedMedia", new { features = new[] { new { name = "prefers-color-scheme", value = v } } });
        }
    }
}

public class CoreWebView2
{
    const string Binding = "__webview2Post";
    // Defines window.chrome.webview in each top-level document before its own scripts run; messages
    // go out through the DevTools binding and come in through the hidden __in.
    const string HostScript = """
        (() => {
          if (window !== window.top) return;
          const chrome = window.chrome || (window.chrome = {});
          if (chrome.webview) return;
          const wv = new EventTarget();
          Object.defineProperty(wv, 'postMessage', { value: m => window.__webview2Post(JSON.stringify(m)) });
          Object.defineProperty(wv, '__in', { value: data => wv.dispatchEvent(new MessageEvent('message', { data })) });
          Object.defineProperty(chrome, 'webview', { value: wv });
        })();
        """;
    // Bigger files (videos) go out in slices of this, as answers to the Range requests <video> makes.
    const int Slice = 4 << 20;

    static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".htm"] = "text/html; charset=utf-8", [".js"] = "text/javascript; charset=utf-8",
        [".mjs"] = "text/javascript; charset=utf-8", [".css"] = "text/css; charset=utf-8", [".json"] = "application/json; charset=utf-8",
        [".txt"] = "text/plain; charset=utf-8", [".svg"] = "image/svg+xml", [".png"] = "image/png", [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".webp"] = "image/webp", [".avif"] = "image/avif", [".bmp"] = "image/bmp",
        [".ico"] = "image/x-icon", [".woff"] = "font/woff", [".woff2"] = "font/woff2", [".ttf"] = "font/ttf", [".otf"] = "font/otf",
        [".mp4"] = "video/mp4", [".m4v"] = "video/mp4", [".webm"] = "video/webm", [".mov"] = "video/quicktime", [".ogv"] = "video/ogg",
        [".mp3"] = "audio/mpeg", [".ogg"] = "audio/ogg", [".wav"] = "audio/wav", [".wasm"] = "application/wasm",
    };

    readonly DevTools _dt;
    readonly Action<Action> _ui;
    readonly Dictionary<string, (string Folder, CoreWebView2HostResourceAccessKind Kind)> _maps = new();
    // Whether the main frame's current navigation ended in an error page or an HTTP error.
    volatile bool _navFailed, _docFailed;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    /// <summary>Each screencast frame, already on the UI thread, for the control to paint.</summary>
    internal event Action<Bitmap>? Frame;

    public CoreWebView2Profile Profile { get; }

    CoreWebView2(DevTools dt, Action<Action> ui)
    {
        _dt = dt;
        _ui = ui;
        Profile = new CoreWebView2Profile(dt);
        dt.Event += OnEvent;
    }

    /// <summary>Starts Chromium at the given size; events are raised through <paramref name="ui"/>.</summary>
    internal static async Task<CoreWebView2> CreateAsync(int width, int height, Action<Action> ui)
    {
        var dt = await DevTools.StartAsync(width, height).ConfigureAwait(false);
        try
        {
            var core = new CoreWebView2(dt, ui);
            await dt.SendAsync("Page.enable", null).ConfigureAwait(false);
            await dt.SendAsync("Runtime.enable", null).ConfigureAwait(false);
            await dt.SendAsync("Runtime.addBinding", new { name = Binding }).ConfigureAwait(false);
            await dt.SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = HostScript }).ConfigureAwait(false);
            await core.ResizeAsync(width, height).ConfigureAwait(false);
            await dt.SendAsync("Page.startScreencast", new { format = "jpeg", quality = 85, everyNthFrame = 1 }).ConfigureAwait(false);
            return core;
        }
        catch
        {
            dt.Dispose();
            throw;
        }
    }

    public void Navigate(string uri) => _dt.Post("Page.navigate", new { url = uri });

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        object[] patterns;
        lock (_maps)
        {
            _maps[hostName.ToLowerInvariant()] = (Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar), accessKind);
            patterns = _maps.Keys.Select(h => (object)new { urlPattern = $"https://{h}/*", requestStage = "Request" }).ToArray();
        }
        // Fetch.enable replaces the pattern list, so every mapping is named each time.
        _dt.Post("Fetch.enable", new { patterns });
    }

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        var r = await _dt.SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }).ConfigureAwait(false);
        return r.GetProperty("identifier").GetString()!;
    }

    /// <summary>The result as JSON text, as WebView2 gives it: "null" for undefined, for what JSON
    /// cannot hold, and for a script that throws.</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var r = await _dt.SendAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true, awaitPromise = false, userGesture = true })
            .ConfigureAwait(false);
        if (r.TryGetProperty("exceptionDetails", out _) || !r.GetProperty("result").TryGetProperty("value", out var v)) return "null";
        var sb = new StringBuilder();
        WriteJson(sb, v);
        return sb.ToString();
    }

    // WebView2 writes results as Chromium's JSONWriter does: '<' as \u003C, other non-ASCII as it is
    // (DevTools sends non-ASCII as \u escapes, so the text is written anew).
    static void WriteJson(StringBuilder sb, JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                sb.Append('{');
                var first = true;
                foreach (var p in e.EnumerateObject())
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, p.Name);
                    sb.Append(':');
                    WriteJson(sb, p.Value);
                }
                sb.Append('}');
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                var i = 0;
                foreach (var x in e.EnumerateArray())
                {
                    if (i++ > 0) sb.Append(',');
                    WriteJson(sb, x);
                }
                sb.Append(']');
                break;
            case JsonValueKind.String: WriteString(sb, e.GetString()!); break;
            default: sb.Append(e.GetRawText()); break;
        }
    }

    static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ' || c == '<' || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("X4"));
                    else sb.Append(c);
                    break;
            }
        sb.Append('"');
    }

    public void PostWebMessageAsJson(string webMessageAsJson) =>
        _dt.Post("Runtime.evaluate", new { expression = $"window.chrome?.webview?.__in({webMessageAsJson})" });

    public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        var r = await _dt.SendAsync("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? "jpeg" : "png" })
            .ConfigureAwait(false);
        var bytes = Convert.FromBase64String(r.GetProperty("data").GetString()!);
        await imageStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
    }

    internal Task ResizeAsync(int width, int height) =>
        _dt.SendAsync("Emulation.setDeviceMetricsOverride", new { width = Math.Max(1, width), height = Math.Max(1, height), deviceScaleFactor = 1, mobile = false });

    /// <summary>Input from the control (Input.dispatchMouseEvent, Input.dispatchKeyEvent), in order.</summary>
    internal void Input(string method, object prm) => _dt.Post(method, prm);

    internal void Close() => _dt.Dispose();

    void OnEvent(string method, JsonElement p)
    {
        switch (method)
        {
            case "Page.screencastFrame":
                _dt.Post("Page.screencastFrameAck", new { sessionId = p.GetProperty("sessionId").GetInt32() });
                using (var img = Image.FromStream(new MemoryStream(Convert.FromBase64String(p.GetProperty("data").GetString()!))))
                {
                    var bmp = new Bitmap(img);
                    _ui(() => { if (Frame is { } f) f(bmp); else bmp.Dispose(); });
                }
                break;
            case "Runtime.bindingCalled" when p.GetProperty("name").GetString() == Binding:
                var json = p.GetProperty("payload").GetString() ?? "null";
                _ui(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json)));
                break;
            case "Page.frameNavigated" when !p.GetProperty("frame").TryGetProperty("parentId", out _):
                _navFailed = _docFailed || p.GetProperty("frame").TryGetProperty("unreachableUrl", out _);
                _docFailed = false;
                break;
            case "Page.loadEventFired":
                var ok = !_navFailed;
                _ui(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok)));
                break;
            case "Page.javascriptDialogOpening":
                // Nobody can answer a dialog in a headless page, and an open one stalls it: take the default.
                _dt.Post("Page.handleJavaScriptDialog", new { accept = true });
                break;
            case "Fetch.requestPaused":
                var req = p.Clone();
                Task.Run(() => Serve(req));
                break;
        }
    }

    // Answers a request to a mapped host from its folder; ranges get 206 so <video> can seek and stream.
    void Serve(JsonElement p)
    {
        var id = p.GetProperty("requestId").GetString()!;
        var request = p.GetProperty("request");
        var uri = new Uri(request.GetProperty("url").GetString()!);
        (string Folder, CoreWebView2HostResourceAccessKind Kind) map;
        lock (_maps)
            if (!_maps.TryGetValue(uri.Host.ToLowerInvariant(), out map)) { _dt.Post("Fetch.continueRequest", new { requestId = id }); return; }

        var file = Path.GetFullPath(Path.Combine(map.Folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
        var headers = new List<object>();
        // Deny and DenyCors are treated alike here: both serve the file, just without this header,
        // whereas in WebView2 Deny also blocks plain cross-origin subresource loads such as a
        // script or img src.
        if (map.Kind == CoreWebView2HostResourceAccessKind.Allow) headers.Add(new { name = "Access-Control-Allow-Origin", value = "*" });
        int status;
        byte[] body = [];
        if (!file.StartsWith(map.Folder + Path.DirectorySeparatorChar) || !File.Exists(file))
        {
            status = 404;
            headers.Add(new { name = "Content-Type", value = "text/plain" });
        }
        else
        {
            using var fs = new System.IO.FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var length = fs.Length;
            long start = 0, end = length - 1;
            var range = request.GetProperty("headers").EnumerateObject().FirstOrDefault(h => h.Name.Equals("Range", StringComparison.OrdinalIgnoreCase));
            var m = range.Value.ValueKind == JsonValueKind.String ? Regex.Match(range.Value.GetString()!, @"^bytes=(\d*)-(\d*)") : Match.Empty;
            headers.Add(new { name = "Content-Type", value = Types.TryGetValue(Path.GetExtension(file), out var t) ? t : "application/octet-stream" });
            headers.Add(new { name = "Accept-Ranges", value = "bytes" });
            if (m.Success && (m.Groups[1].Length > 0 || m.Groups[2].Length > 0))
            {
                if (m.Groups[1].Length == 0) start = Math.Max(0, length - long.Parse(m.Groups[2].Value)); // bytes=-N: the last N
                else
                {
                    start = long.Parse(m.Groups[1].Value);
                    if (m.Groups[2].Length > 0) end = Math.Min(end, long.Parse(m.Groups[2].Value));
                }
                end = Math.Min(end, start + Slice - 1);
                if (start >= length)
                {
                    status = 416;
                    headers.Add(new { name = "Content-Range", value = $"bytes */{length}" });
                    Fulfil(id, status, headers, body);
                    return;
                }
                status = 206;
                headers.Add(new { name = "Content-Range", value = $"bytes {start}-{end}/{length}" });
            }
            else status = 200;
            body = new byte[end - start + 1];
            fs.Position = start;
            for (int n = 0, got; n < body.Length; n += got)
                if ((got = fs.Read(body, n, body.Length - n)) == 0) break;
            if (request.GetProperty("method").GetString() == "HEAD") body = [];
        }
        // A document that answers with an HTTP error is a failed navigation, as WebView2 reports it.
        if (p.GetProperty("resourceType").GetString() == "Document" && p.GetProperty("frameId").GetString() == _dt.TargetId)
            _docFailed = status >= 400;
        Fulfil(id, status, headers, body);
    }

    void Fulfil(string id, int status, List<object> headers, byte[] body) =>
        _dt.Post("Fetch.fulfillRequest", new { requestId = id, responseCode = status, responseHeaders = headers, body = Convert.ToBase64String(body) });
}
