// Stands in for every outside site the program reaches: the four search engines, Openverse,
// Wikimedia Commons, Google Fonts, the media files those sites point at, and the photo engine's
// download origin. One HttpListener on 127.0.0.1 answers the addresses as KBM_WEB_BASE
// (http://127.0.0.1:N/web/ + HOST/PATH?QUERY) and KBM_ENGINE_BASE (http://127.0.0.1:N/engine/)
// rewrite them, from local folders.
using System.Net;
using System.Text;
using System.Web;

namespace WebStub;

/// <summary>
/// Main reads its options in pairs, starts one HttpListener on the given port and hands each
/// request to Handle on a thread-pool task without awaiting it, so requests overlap. Handle routes
/// by path prefix: media, thumb, fonts and engine paths become files under their folders through
/// Under, which gives an empty path, and so a 404, for anything outside the folder. Page paths get
/// a small HTML page, and web paths are split into host and path and matched against fixed pairs
/// answered by Engines, Free and GoogleFonts. When nothing matches, the answer is 400, or 403 for
/// duckduckgo.com. With --parent the server exits once the named process is gone.
/// </summary>
internal static class Program
{
    internal static string Self = "";            // http://127.0.0.1:N, what every answer points back at
    internal static string MediaDir = "", FontsDir = "/usr/share/fonts";
    internal static string? DownloadsDir;

    static int Main(string[] args)
    {
        int port = 0;
        MediaDir = Path.Combine(ProjectDir(), "media");
        for (int i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--media": MediaDir = Path.GetFullPath(args[i + 1]); break;
                case "--fonts": FontsDir = Path.GetFullPath(args[i + 1]); break;
                case "--downloads": DownloadsDir = Path.GetFullPath(args[i + 1]); break;
                case "--parent": EndWith(int.Parse(args[i + 1])); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        if (port <= 0) { Console.Error.WriteLine("usage: --port N [--media DIR] [--fonts DIR] [--downloads DIR]"); return 2; }
        Self = "http://127.0.0.1:" + port;
        var listener = new HttpListener();
        listener.Prefixes.Add(Self + "/");
        listener.Start();
        Console.WriteLine($"listening on {Self}/");
        while (true)
        {
            var c = listener.GetContext();
            _ = Task.Run(() => Handle(c));
        }
    }

    // A test run that starts the server names itself, and the server ends when that process has gone.
    static void EndWith(int pid) => Task.Run(async () =>
    {
        while (true)
        {
            try { using var p = System.Diagnostics.Process.GetProcessById(pid); if (p.HasExited) break; }
            catch (ArgumentException) { break; }
            await Task.Delay(1000);
        }
        Environment.Exit(0);
    });

    // The default media folder sits beside the project, wherever `dotnet run` builds it to.
    static string ProjectDir()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "WebStub.csproj"))) return d.FullName;
        return AppContext.BaseDirectory;
    }

    static async Task Handle(HttpListenerContext c)
    {
        try
        {
            string raw = c.Request.RawUrl ?? "/";
            int qi = raw.IndexOf('?');
            string path = qi < 0 ? raw : raw[..qi];
            var q = HttpUtility.ParseQueryString(qi < 0 ? "" : raw[(qi + 1)..]);
            string rest(string prefix) => Uri.UnescapeDataString(path[prefix.Length..]);
            if (path.StartsWith("/media/") || path.StartsWith("/thumb/")) await SendFile(c, Under(MediaDir, rest(path[..7])), false);
            else if (path.StartsWith("/page/")) Page(c, rest("/page/"));
            else if (path.StartsWith("/fonts/")) await SendFile(c, Under(FontsDir, rest("/fonts/")), false);
            else if (path.StartsWith("/engine/") && DownloadsDir != null) await SendFile(c, Under(DownloadsDir, rest("/engine/")), true);
            else if (path.StartsWith("/web/")) Site(c, path[5..], q);
            else Send(c, 404, "text/plain", "not here");
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(c.Request.RawUrl + ": " + e.Message);
            try { Send(c, 500, "text/plain", e.Message); } catch (Exception) { }
        }
    }

    // HOST/PATH as KBM_WEB_BASE hands it on.
    static void Site(HttpListenerContext c, string hostPath, System.Collections.Specialized.NameValueCollection q)
    {
        int slash = hostPath.IndexOf('/');
        string host = slash < 0 ? hostPath : hostPath[..slash], path = slash < 0 ? "/" : hostPath[slash..];
        (string Type, string Body)? a = (host, path) switch
        {
            ("www.bing.com", "/images/async") => ("text/html; charset=utf-8", Engines.BingImages(q)),
            ("www.bing.com", "/videos/asyncv2") => ("text/html; charset=utf-8", Engines.BingVideos(q)),
            ("www.google.com", "/search") when q["tbm"] == "isch" => ("application/json; charset=utf-8", Engines.GoogleImages(q)),
            ("www.google.com", "/search") when q["tbm"] == "vid" => ("text/html; charset=utf-8", Engines.GoogleVideos(q)),
            ("images.search.yahoo.com", "/search/images") => ("text/html; charset=utf-8", Engines.YahooImages(q)),
            ("video.search.yahoo.com", "/search/video") => ("text/html; charset=utf-8", Engines.YahooVideos(q)),
            ("duckduckgo.com", "/") => ("text/html; charset=utf-8", Engines.DuckPage(q)),
            ("duckduckgo.com", "/i.js") => Engines.DuckImages(q) is { } j ? ("application/json", j) : null,
            ("api.openverse.org", "/v1/images/") => ("application/json", Free.Openverse(q)),
            ("commons.wikimedia.org", "/w/api.php") => ("application/json; charset=utf-8", Free.Commons(q)),
            ("fonts.google.com", "/metadata/fonts") => ("application/json; charset=utf-8", GoogleFonts.Catalogue()),
            ("fonts.googleapis.com", "/css2") => GoogleFonts.Css(q) is { } css ? ("text/css; charset=utf-8", css) : null,
            _ => null,
        };
        if (a is { } ok) Send(c, 200, ok.Type, ok.Body);
        else Send(c, host == "duckduckgo.com" ? 403 : 400, "text/plain", "no answer for " + host + path);
    }

    // A file's landing page: what a result's page address opens.
    static void Page(HttpListenerContext c, string name)
    {
        string file = Under(MediaDir, name);
        if (!File.Exists(file)) { Send(c, 404, "text/plain", "not here"); return; }
        string t = WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(name));
        Send(c, 200, "text/html; charset=utf-8", $"<!doctype html><title>{t}</title><h1>{t}</h1><img src=\"/media/{Uri.EscapeDataString(name)}\" alt=\"{t}\">");
    }

    // A path inside dir, or "" for anything that climbs out of it.
    static string Under(string dir, string rel)
    {
        string full = Path.GetFullPath(Path.Combine(dir, rel));
        return full.StartsWith(Path.GetFullPath(dir) + Path.DirectorySeparatorChar) ? full : "";
    }

    internal static void Send(HttpListenerContext c, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        c.Response.StatusCode = status;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = bytes.Length;
        if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(bytes);
        c.Response.Close();
    }

    // Files go out with their type and length; HEAD gets the headers only. The engine's pieces
    // also answer Range requests (206 from the asked byte, 416 past the end) so a download resumes.
    static async Task SendFile(HttpListenerContext c, string file, bool ranges)
    {
        if (file.Length == 0 || !File.Exists(file)) { Send(c, 404, "text/plain", "not here"); return; }
        await using var fs = File.OpenRead(file);
        long len = fs.Length, from = 0, to = len - 1;
        var r = c.Request.Headers["Range"];
        var res = c.Response;
        res.ContentType = Mime(file);
        if (ranges)
        {
            res.AddHeader("Accept-Ranges", "bytes");
            var m = System.Text.RegularExpressions.Regex.Match(r ?? "", @"^bytes=(\d+)-(\d*)$");
            if (m.Success)
            {
                from = long.Parse(m.Groups[1].Value);
                if (m.Groups[2].Length > 0) to = Math.Min(to, long.Parse(m.Groups[2].Value));
                if (from >= len || from > to)
                {
                    res.AddHeader("Content-Range", $"bytes */{len}");
                    Send(c, 416, "text/plain", "range not satisfiable");
                    return;
                }
                res.StatusCode = 206;
                res.AddHeader("Content-Range", $"bytes {from}-{to}/{len}");
            }
        }
        res.ContentLength64 = to - from + 1;
        try
        {
            if (c.Request.HttpMethod != "HEAD")
            {
                fs.Position = from;
                var buf = new byte[1 << 16];
                for (long left = to - from + 1; left > 0;)
                {
                    int n = await fs.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)));
                    if (n == 0) break;
                    await res.OutputStream.WriteAsync(buf.AsMemory(0, n));
                    left -= n;
                }
            }
            res.Close();
        }
        catch (Exception) { res.Abort(); }   // the client went away (pause, cut): nothing to tell
    }

    internal static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".webm" => "video/webm",
        ".ttf" => "font/ttf",
        ".otf" => "font/otf",
        ".html" => "text/html",
        _ => "application/octet-stream",
    };
}
