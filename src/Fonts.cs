using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace ZaldaLin;

/// <summary>Font discovery and installation.  Every face the app offers
/// comes from here: what the computer already has, what Google has, and
/// the path from the second list to the first — download the file, put it
/// in the user fonts folder, register it, and tell GDI+ about it.</summary>
internal static class Fonts
{
    // === The catalogue =================================================
    // One family as offered: where it came from ("pc" or "google"), its
    // category, its designers, whether it covers Arabic, and its styles.
    internal sealed record Face(string Family, string Source, string Category, string Designer, bool Arabic, List<string> Styles);

    /// <summary>
    /// Null until the first successful parse; a run that got neither the web copy nor the disk copy
    /// leaves it null, so the next call tries the fetch again.
    /// </summary>
    private static List<Face>? _google;  // the Google catalogue, parsed once per run

    // === The two sources the catalogue comes from ======================
    // Installed is immediate and needs nothing: the computer's own font
    // collection.  Google is fetched once per run, and the last good copy
    // is kept on disk to stand in when the fetch fails.
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern int AddFontResource(string file);
    [DllImport("user32.dll")] private static extern nint SendMessageTimeout(nint h, int msg, nint w, nint l, int flags, int timeout, out nint result);

    /// <summary>What the machine has, by name.  No file yet — this is a
    /// list to draw, not a font to load.</summary>
    internal static List<Face> Installed()
    {
        // The collection is disposable, so names are copied into records before it is released.
        using var fonts = new InstalledFontCollection();
        return fonts.Families.Select(f => new Face(f.Name, "pc", "", "", false, new())).ToList();
    }

    /// <summary>Google's font catalogue, fetched once per run and written
    /// to a file beside the rest of the app's data; when the fetch fails,
    /// that file is read instead.</summary>
    internal static async Task<List<Face>> Google()
    {
        if (_google != null) return _google;
        var cache = Path.Combine(Program.DataDir, "google-fonts.json");
        string? text = null;
        // The disk copy is overwritten only after the whole body has arrived, so a failed fetch
        // never replaces the last good file.
        try { text = await Web.Http.GetStringAsync("https://fonts.google.com/metadata/fonts"); await File.WriteAllTextAsync(cache, text); }
        catch (Exception e) { Log.Write("google fonts: " + e.Message); if (File.Exists(cache)) text = await File.ReadAllTextAsync(cache); }
        var list = new List<Face>();
        if (text == null) return list;
        // Anything before the first brace is dropped so the rest parses as JSON; when the brace is
        // first or absent, the text is parsed as it stands.
        var i = text.IndexOf('{');
        var families = JsonNode.Parse(i > 0 ? text[i..] : text)?["familyMetadataList"]?.AsArray() ?? new JsonArray();
        foreach (var f in families)
        {
            if (f == null) continue;
            // Style names are the keys of the "fonts" object, in the same "400" / "700i" form that
            // Files expects.
            var fonts = f["fonts"]?.AsObject().Select(kv => kv.Key).ToList() ?? new List<string>();
            var subsets = f["subsets"]?.AsArray().Select(s => s?.ToString() ?? "").ToList() ?? new List<string>();
            var designers = string.Join(", ", f["designers"]?.AsArray().Select(d => d?.ToString()) ?? Array.Empty<string>());
            list.Add(new Face(f["family"]?.ToString() ?? "", "google", f["category"]?.ToString() ?? "", designers, subsets.Contains("arabic"), fonts));
        }
        return _google = list;
    }

    // === Install — the same path whatever the source said ==============
    // `styles` arrives as "400" or "700i" and becomes a css2 axis request;
    // asking for any italic switches the request to the ital,wght form.
    // Each @font-face block in the answer gives one style and its file.
    private static async Task<List<(string Style, string File)>> Files(string family, List<string> styles)
    {
        // An empty selection still asks for the regular weight rather than sending an axis list
        // with nothing in it.
        var want = styles.Count > 0 ? styles : new List<string> { "400" };
        // Digits that do not parse fall back to 400; Distinct then merges repeats such as "400"
        // and "400x".
        var requested = want.Select(s => (It: s.EndsWith("i") ? 1 : 0, Wt: int.TryParse(new string(s.Where(char.IsDigit).ToArray()), out var n) ? n : 400))
                       .Distinct().OrderBy(p => p.It).ThenBy(p => p.Wt).ToList();
        var axes = requested.Any(p => p.It == 1) ? ":ital,wght@" + string.Join(";", requested.Select(p => $"{p.It},{p.Wt}")) : ":wght@" + string.Join(";", requested.Select(p => p.Wt));
        var request = new HttpRequestMessage(HttpMethod.Get, "https://fonts.googleapis.com/css2?family=" + family.Replace(' ', '+') + axes);
        request.Headers.UserAgent.Clear();
        // The answer depends on the user agent, so a fixed one keeps the reply format stable.
        request.Headers.UserAgent.ParseAdd("ZaldaLin/1.0");
        var page = await (await Web.Http.SendAsync(request)).Content.ReadAsStringAsync();
        var list = new List<(string, string)>();
        // Text before the first "@font-face" holds no face, so it is skipped.
        foreach (var block in page.Split("@font-face").Skip(1))
        {
            var italic = block.Contains("font-style: italic");
            var weight = System.Text.RegularExpressions.Regex.Match(block, @"font-weight: (\d+)").Groups[1].Value;
            var m = System.Text.RegularExpressions.Regex.Match(block, @"url\(([^)]+)\)");
            // A block with no weight is taken as 400; one with no url adds nothing.
            if (m.Success) list.Add(((weight.Length > 0 ? weight : "400") + (italic ? "i" : ""), m.Groups[1].Value));
        }
        return list;
    }

    /// <summary>Download every file a request resolves to, put it where
    /// Windows looks for per-user fonts, and tell GDI+ — per-user needs
    /// no elevation because it lives under the profile.  The registry
    /// entry is what makes it survive a reboot; AddFontResource is what
    /// makes it usable now.  Returns how many files went in.</summary>
    internal static async Task<int> Install(string family, List<string> styles)
    {
        var list = await Files(family, styles);
        // Thrown before any folder or registry key is touched, so a family with no files leaves
        // nothing behind.
        if (list.Count == 0) throw new InvalidOperationException("Google gave no files for " + family);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
        Directory.CreateDirectory(dir);
        var baseName = family.Replace(" ", "");
        using var registry = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts", writable: true)!;
        foreach (var (style, url) in list)
        {
            // The name comes from family and style only, so installing the same style again
            // overwrites the file in place.
            var file = Path.Combine(dir, baseName + "-" + style + ".ttf");
            await File.WriteAllBytesAsync(file, await Web.Http.GetByteArrayAsync(url));
            // The value is the full path; keyed by family and style name, a repeat install
            // replaces the entry instead of adding one.
            registry.SetValue(family + " " + StyleName(style) + " (TrueType)", file);
            AddFontResource(file);
        }
        // WM_FONTCHANGE to every top-level window, so open windows see the new fonts.
        SendMessageTimeout(0xffff, 0x1d, nint.Zero, nint.Zero, 2, 1000, out _);
        // Counts the files named in the reply; a failed download throws first, leaving earlier
        // styles installed.
        return list.Count;
    }

    /// <summary>"400"→"Regular", "700i"→"Bold Italic" — what Windows'
    /// font dialog shows, so the registry entry reads like every other.</summary>
    private static string StyleName(string s)
    {
        // Weights outside 100–900 keep their digits as the name, for example "350i" → "350
        // Italic".
        var i = s.EndsWith("i"); var n = s.TrimEnd('i');
        var w = n switch { "100" => "Thin", "200" => "ExtraLight", "300" => "Light", "400" => "Regular", "500" => "Medium", "600" => "SemiBold", "700" => "Bold", "800" => "ExtraBold", "900" => "Black", _ => n };
        return i ? (w == "Regular" ? "Italic" : w + " Italic") : w;
    }
}
