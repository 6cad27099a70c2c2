/*
 * Runs one query against several picture and video sources at once, turns each reply into Hit
 * records, fetches a newest-first set of featured Commons files, and saves a chosen hit to disk.
 * The callback form of Search starts one task per enabled engine and hands each filtered list to
 * the caller as that task finishes. The list form collects those lists and interleaves them by
 * rank, dropping repeated Ids. Openverse and Commons replies are parsed here, Commons through
 * Parse, which Featured shares, and every request goes through the single shared Http client.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZaldaLin;

// Searching. Web engines plus two free sources that return a license with every file.
internal static class Web
{
    // HttpClient is heavyweight and meant to be reused (socket exhaustion otherwise).
    internal static readonly HttpClient Http = MakeClient();

    /// <summary>
    /// Every request made through Http carries this User-Agent and fails after 25 seconds, and the
    /// handler is wrapped in WebBase.
    /// </summary>
    static HttpClient MakeClient()
    {
        var c = new HttpClient(new WebBase(new HttpClientHandler())) { Timeout = TimeSpan.FromSeconds(25) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(
            "ZaldaLin/1.0 (Windows; +https://valnovik.example; support@valnovik.example)");
        return c;
    }

    /// <summary>
    /// Id carries a source prefix ("ov-", "wc-") so merging can drop duplicates by Id alone. Video
    /// holds the playable file and is null for pictures, and Width and Height are 0 when unknown.
    /// </summary>
    internal sealed record Hit(string Source, string Id, string Title, string Kind, string Thumb,
        string Full, string? Video, string Page, string License, string Creator, int Width, int Height,
        string Site = "", string Dur = "", string? Embed = null);

    // Engines stream: each finished engine's results reach the screen the
    // moment it lands instead of waiting on the slowest.
    internal static readonly string[] All = { "google", "bing", "yahoo", "duckduckgo", "openverse", "commons" };

    /// <summary>
    /// found runs on thread-pool tasks, possibly several at once, so it must be thread-safe.
    /// Google, Bing and Yahoo can report twice under one engine name, once for pictures and once
    /// for videos.
    /// </summary>
    internal static async Task Search(string typed, string kind, int page,
        ISet<string>? off, string size, Action<string, List<Hit>> found)
    {
        var m = Meaning.Of(typed);                      // what it's actually about
        // find goes to Openverse and Commons, ask to the web engines; each falls back to the raw
        // text when Meaning leaves it empty.
        var find = m.Find.Length > 0 ? m.Find : typed;
        var ask = m.Ask.Length > 0 ? m.Ask : typed;
        // Only an empty size is upgraded, so an explicit size always wins, and video-only searches
        // never get "largest".
        if (size == "" && m.Big && kind != "video") size = "largest";
        // "video" turns pictures off, "picture" turns videos off, and "all" or any other value
        // keeps both.
        bool wantPictures = kind != "video", wantVideos = kind != "picture";
        var tasks = new List<Task>();
        // A null off set leaves every engine on.
        bool On(string k) => off?.Contains(k) != true;
        void Run(string engine, Func<Task<List<Hit>>> f)
            => tasks.Add(Task.Run(async () =>
            {
                // Safe turns a failure into an empty list, so found is still called for a failed
                // engine.
                var h = await Safe(f);
                if (m.Not.Count > 0)                    // automatic exclusion of named noise
                    h = h.Where(x => !Meaning.Names(m.Not, x.Title + " " + x.Page + " " + x.Full)).ToList();
                // 1280x720 gives 921,600 and is dropped, while 1920x1080 gives 2,073,600 and
                // stays. Unknown sizes (0) stay, and the long cast keeps large dimensions from
                // overflowing int.
                if (size == "large") h = h.Where(x => x.Kind == "video" || (long)x.Width * x.Height == 0
                    || (long)x.Width * x.Height >= 2_000_000).ToList();   // -size:large: small assets out
                found(engine, h);
            }));
        if (On("google"))
        {
            if (wantPictures) Run("google", () => Engines.Google(ask, size, page));
            if (wantVideos) Run("google", () => Engines.GoogleVideos(ask, page));
        }
        if (On("bing"))
        {
            if (wantPictures) Run("bing", () => Engines.Bing(ask, size, page));
            if (wantVideos) Run("bing", () => Engines.BingVideos(ask, page));
        }
        if (On("yahoo"))
        {
            if (wantPictures) Run("yahoo", () => Engines.Yahoo(ask, size, page));
            if (wantVideos) Run("yahoo", () => Engines.YahooVideos(ask, page));
        }
        // DuckDuckGo and Openverse only serve pictures, while Commons always runs and filters by
        // kind itself.
        if (On("duckduckgo") && wantPictures) Run("duckduckgo", () => Engines.Duck(ask, size, page));
        if (On("openverse") && wantPictures) Run("openverse", () => Openverse(find, page));
        if (On("commons")) Run("commons", () => Commons(find, kind, page));
        await Task.WhenAll(tasks);
    }

    internal static async Task<List<Hit>> Search(string q, string kind = "all", int page = 0,
        ISet<string>? off = null, string size = "")
    {
        var lists = new List<List<Hit>>();
        // The lock is needed because lists arrive from parallel tasks, and arrival order decides
        // which engine comes first within a rank.
        await Search(q, kind, page, off, size, (_, l) => { lock (lists) lists.Add(l); });
        // interleave: every engine's No.1, then every engine's No.2 ...
        var merged = new List<Hit>();
        var seen = new HashSet<string>();
        // With lists A of 3 and B of 1, n is 3 and the order is A1, B1, A2, A3. The first hit with
        // a given Id wins.
        int n = lists.Count == 0 ? 0 : lists.Max(l => l.Count);
        for (int i = 0; i < n; i++)
            foreach (var l in lists)
                if (i < l.Count && seen.Add(l[i].Id)) merged.Add(l[i]);
        return merged;
    }

    static async Task<List<Hit>> Safe(Func<Task<List<Hit>>> f)
    {
        try { return await f(); }
        catch (Exception e) { Log.Write("web: " + e.Message); return new(); }
    }

    static async Task<List<Hit>> Openverse(string q, int page)
    {
        // page is zero-based here but Openverse pages start at 1.
        string url = "https://api.openverse.org/v1/images/?page_size=20&mature=false&page=" +
            (page + 1) + "&q=" + Uri.EscapeDataString(q);
        var j = JsonNode.Parse(await Http.GetStringAsync(url));
        var list = new List<Hit>();
        foreach (var r in j?["results"]?.AsArray() ?? new JsonArray())
        {
            // Results flagged mature are skipped even though the request already asks for
            // mature=false.
            if (r == null || (r["mature"]?.GetValue<bool>() ?? false)) continue;
            var lic = (r["license"]?.ToString() ?? "").ToUpperInvariant();
            var ver = r["license_version"]?.ToString() ?? "";
            // "cc0" becomes "CC0 (public domain)" and "pdm" becomes "Public domain". "by" with
            // "4.0" becomes "CC BY 4.0", and Trim removes the trailing space when the version is
            // missing.
            string license = (lic == "CC0" || lic == "PDM")
                ? (lic == "CC0" ? "CC0 (public domain)" : "Public domain")
                : $"CC {lic} {ver}";
            // The thumbnail falls back to the full URL.
            list.Add(new Hit("openverse", "ov-" + r["id"], r["title"]?.ToString() ?? "", "picture",
                r["thumbnail"]?.ToString() ?? r["url"]?.ToString() ?? "",
                r["url"]?.ToString() ?? "", null, r["foreign_landing_url"]?.ToString() ?? "",
                license.Trim(), r["creator"]?.ToString() ?? "",
                r["width"]?.GetValue<int>() ?? 0, r["height"]?.GetValue<int>() ?? 0));
        }
        return list;
    }

    static async Task<List<Hit>> Commons(string q, string kind, int page)
    {
        // Videos live in the File: namespace (6) right beside pictures, courtesy
        // of the filetype:video search keyword. videoinfo fetches the .webm URL.
        string filter = kind == "video" ? " filetype:video" : kind == "picture" ? " filetype:bitmap" : "";
        // Paging is by offset: page 2 gives gsroffset=60. The kind filter is appended to the query
        // before escaping.
        string url = "https://commons.wikimedia.org/w/api.php?action=query&format=json&formatversion=2"
            + "&generator=search&gsrnamespace=6&gsrlimit=30&gsroffset=" + (page * 30)
            + "&gsrsearch=" + Uri.EscapeDataString(q + filter)
            + "&prop=imageinfo|videoinfo&iiprop=url|size|mime|extmetadata&iiurlwidth=420&viprop=derivatives";
        var j = JsonNode.Parse(await Http.GetStringAsync(url));
        return Parse(j);
    }

    // Featured Pictures straight from Commons, via the category that holds
    // exactly the promoted set.
    // Sorted newest-first so each launch keeps bringing fresh frames.
    internal static async Task<List<Hit>> Featured()
    {
        string url = "https://commons.wikimedia.org/w/api.php?action=query&format=json&formatversion=2"
            + "&generator=categorymembers&gcmtitle=Category:Featured_pictures_on_Wikimedia_Commons"
            + "&gcmtype=file&gcmsort=timestamp&gcmdir=desc&gcmlimit=24"
            + "&prop=imageinfo&iiprop=url|size|mime|extmetadata&iiurlwidth=420";
        try { return Parse(JsonNode.Parse(await Http.GetStringAsync(url))); }
        catch (Exception ex) { Log.Write("featured: " + ex.Message); return new(); }
    }

    static List<Hit> Parse(JsonNode? j)
    {
        var list = new List<Hit>();
        if (j?["query"]?["pages"] is not JsonArray pages) return list;
        // Generator results arrive in no set order, so sorting by index restores the search or
        // category order. Pages without an index sort first.
        foreach (var p in pages.OrderBy(p => p?["index"]?.GetValue<int>() ?? 0))
        {
            var ii = p?["imageinfo"]?[0];
            if (p == null || ii == null) continue;
            string mime = ii["mime"]?.ToString() ?? "";
            // application/ogg counts as video.
            bool video = mime.StartsWith("video/") || mime == "application/ogg";
            string? playable = null;
            if (video)
            {
                // Prefer the 480p VP9 WebM derivative, then any WebM.
                var d = p["videoinfo"]?[0]?["derivatives"]?.AsArray();
                playable = d?.Select(x => x?["src"]?.ToString()).FirstOrDefault(s => s != null && s.Contains(".480p.vp9.webm"))
                        ?? d?.Select(x => x?["src"]?.ToString()).FirstOrDefault(s => s != null && s.EndsWith(".webm"));
                // The original file is used only when it is already WebM. Otherwise the entry is
                // skipped.
                if (playable == null && mime == "video/webm") playable = ii["url"]?.ToString();
                if (playable == null) continue;                 // nothing playable: skip
            }
            else if (mime != "image/jpeg" && mime != "image/png" && mime != "image/gif" && mime != "image/webp")
                continue;
            var meta = ii["extmetadata"];
            string lic = Plain(meta?["LicenseShortName"]?["value"]?.ToString());
            string who = Plain(meta?["Artist"]?["value"]?.ToString());
            // "File:Sunset at sea.jpg" becomes "Sunset at sea". Every "File:" in the title is
            // removed, not just the leading one.
            string title = Regex.Replace((p["title"]?.ToString() ?? "").Replace("File:", ""), @"\.[A-Za-z0-9]+$", "");
            list.Add(new Hit("commons", "wc-" + p["pageid"], title, video ? "video" : "picture",
                ii["thumburl"]?.ToString() ?? ii["url"]?.ToString() ?? "",
                ii["url"]?.ToString() ?? "", playable, ii["descriptionurl"]?.ToString() ?? "",
                lic, who, ii["width"]?.GetValue<int>() ?? 0, ii["height"]?.GetValue<int>() ?? 0));
        }
        return list;
    }

    /// <summary>
    /// Tags are stripped before entities are decoded, so "&amp;lt;b&amp;gt;" survives as text, and
    /// "&lt;i&gt;J&amp;amp;K&lt;/i&gt;" becomes "J&amp;K".
    /// </summary>
    internal static string Plain(string? html) => string.IsNullOrEmpty(html) ? "" :
        System.Net.WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", "")).Trim();

    // Saves to Pictures\ZaldaLin: a video its playable file, anything else the full file.
    internal static async Task<string> Save(Hit h)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ZaldaLin");
        Directory.CreateDirectory(dir);
        // A video without a Video URL falls back to Full.
        string src = h.Kind == "video" && h.Video != null ? h.Video : h.Full;
        string ext = Path.GetExtension(new Uri(src).AbsolutePath);
        // An extension over six characters, dot included, is treated as not a real extension.
        if (string.IsNullOrEmpty(ext) || ext.Length > 6) ext = h.Kind == "video" ? ".webm" : ".jpg";
        // Characters Windows forbids in file names become spaces, and the Id stands in for a blank
        // title.
        string name = Regex.Replace(string.IsNullOrWhiteSpace(h.Title) ? h.Id : h.Title, "[\\\\/:*?\"<>|]", " ").Trim();
        if (name.Length > 80) name = name[..80].Trim();
        string path = Path.Combine(dir, name + ext);
        // If "Name.jpg" exists, the next free of "Name (2).jpg", "Name (3).jpg" and so on is used.
        for (int i = 2; File.Exists(path); i++) path = Path.Combine(dir, $"{name} ({i}){ext}");
        var bytes = await Http.GetByteArrayAsync(src);
        await File.WriteAllBytesAsync(path, bytes);
        // attribution rides in a credits file next to the downloads
        string credits = Path.Combine(dir, "Credits.txt");
        // Each save appends one line, so Credits.txt grows with every download and an unknown
        // creator is written as "unknown".
        await File.AppendAllTextAsync(credits, $"{Path.GetFileName(path)}  -  {h.Title}  -  by {(h.Creator.Length > 0 ? h.Creator : "unknown")}  -  {h.License}  -  {h.Page}{Environment.NewLine}");
        return path;
    }
}
