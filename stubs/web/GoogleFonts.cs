// Stands in for Google Fonts: the catalogue (fonts.google.com/metadata/fonts) and the css2 API
// (fonts.googleapis.com/css2), built from the font files of the fonts folder (TrueType/OpenType,
// the first face of a collection). Family, weight, italic, designer, scripts and category are
// read from each file's name, OS/2 and post tables; the files themselves are served from /fonts/.
using System.Collections.Specialized;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WebStub;

/// <summary>
/// Builds both answers from faces read once, on first use, from the fonts folder, so a font added
/// later is not seen. Unlike Google, each css2 block points at the font file itself in its own
/// format, with no woff2 and no unicode-range split per subset. font-display is always swap, even
/// when the request has no display parameter.
/// </summary>
internal static class GoogleFonts
{
    sealed record Face(string Family, string Style, int WidthClass, string Designer, string Category, List<string> Subsets, string File, DateTime Time);

    static readonly Lazy<List<Face>> Faces = new(() => Directory.Exists(Program.FontsDir)
        ? Directory.EnumerateFiles(Program.FontsDir, "*", SearchOption.AllDirectories)
            .Where(f => Regex.IsMatch(f, @"\.(ttf|otf|ttc)$", RegexOptions.IgnoreCase)).OrderBy(f => f, StringComparer.Ordinal)
            .Select(Read).OfType<Face>().ToList()
        : new List<Face>());

    // One face per family and style: the normal width wins over condensed or expanded cuts.
    static Dictionary<string, Dictionary<string, Face>> Families() => Faces.Value
        .GroupBy(f => f.Family).ToDictionary(g => g.Key, g => g.GroupBy(f => f.Style)
            .ToDictionary(s => s.Key, s => s.OrderBy(f => Math.Abs(f.WidthClass - 5)).First()));

    internal static string Catalogue()
    {
        var list = new JsonArray();
        foreach (var (family, styles) in Families().OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            var first = styles.Values.First();
            var fonts = new JsonObject();
            foreach (var s in styles.Keys.OrderBy(k => k.EndsWith('i')).ThenBy(k => int.Parse(k.TrimEnd('i'))))
                fonts[s] = new JsonObject { ["thickness"] = null, ["slant"] = null, ["width"] = null, ["lineHeight"] = null };
            // axes is always empty, even for a variable font, which the real catalogue lists with
            // its axis ranges.
            list.Add(new JsonObject
            {
                ["family"] = family, ["displayName"] = null, ["category"] = first.Category,
                ["size"] = styles.Values.Sum(f => new FileInfo(f.File).Length),
                ["subsets"] = new JsonArray(new[] { "menu" }.Concat(styles.Values.SelectMany(f => f.Subsets).Distinct()).Select(s => (JsonNode?)s).ToArray()),
                ["fonts"] = fonts, ["axes"] = new JsonArray(),
                ["designers"] = new JsonArray(styles.Values.Select(f => f.Designer).Where(d => d.Length > 0).Distinct().Select(d => (JsonNode?)d).ToArray()),
                ["lastModified"] = styles.Values.Max(f => f.Time).ToString("yyyy-MM-dd"),
            });
        }
        return ")]}'\n" + new JsonObject { ["axisRegistry"] = new JsonArray(), ["familyMetadataList"] = list }.ToJsonString();
    }

    // family=Name[:wght@400;700 | :ital,wght@0,400;1,700 | :ital@0;1], one block per asked style.
    // A family or style the folder lacks is a 400 answer, as Google gives.
    internal static string? Css(NameValueCollection q)
    {
        var families = Families();
        var sb = new StringBuilder();
        foreach (var spec in q.GetValues("family") ?? Array.Empty<string>())
        {
            var parts = spec.Split(':', 2);
            if (!families.TryGetValue(parts[0], out var styles)) return null;
            var asked = new List<(bool Italic, int Weight)>();
            if (parts.Length == 1) asked.Add((false, 400));
            else
            {
                var axes = parts[1].Split('@', 2);
                var names = axes[0].Split(',');
                foreach (var tuple in axes.Length == 2 ? axes[1].Split(';') : Array.Empty<string>())
                {
                    var v = tuple.Split(',');
                    if (v.Length != names.Length) return null;
                    int ital = Array.IndexOf(names, "ital"), wght = Array.IndexOf(names, "wght");
                    // A range such as 100..900, which Google accepts for variable families, is
                    // taken here as weight 400.
                    asked.Add((ital >= 0 && v[ital] == "1", wght >= 0 && int.TryParse(v[wght], out var w) ? w : 400));
                }
            }
            foreach (var (italic, weight) in asked)
            {
                if (!styles.TryGetValue(weight + (italic ? "i" : ""), out var face)) return null;
                string rel = Path.GetRelativePath(Program.FontsDir, face.File);
                string url = Program.Self + "/fonts/" + string.Join("/", rel.Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));
                string format = face.File.EndsWith(".otf", StringComparison.OrdinalIgnoreCase) ? "opentype" : "truetype";
                sb.Append($"@font-face {{\n  font-family: '{parts[0]}';\n  font-style: {(italic ? "italic" : "normal")};\n  font-weight: {weight};\n")
                  .Append($"  font-display: swap;\n  src: url({url}) format('{format}');\n}}\n");
            }
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }

    static Face? Read(string file)
    {
        try
        {
            var b = File.ReadAllBytes(file);
            int off = Tag(b, 0) == "ttcf" ? (int)U32(b, 12) : 0;
            var tables = new Dictionary<string, int>();
            for (int i = 0, n = U16(b, off + 4); i < n; i++) tables[Tag(b, off + 12 + 16 * i)] = (int)U32(b, off + 12 + 16 * i + 8);
            if (!tables.TryGetValue("name", out var nm) || !tables.TryGetValue("OS/2", out var os2)) return null;
            string? family = Name(b, nm, 16) ?? Name(b, nm, 1);
            if (family == null) return null;
            int weight = U16(b, os2 + 4), widthClass = U16(b, os2 + 6);
            bool italic = (U16(b, os2 + 62) & 0x201) != 0;   // ITALIC or OBLIQUE
            uint r1 = U32(b, os2 + 42);
            var subsets = new[] { (0, "latin"), (7, "greek"), (9, "cyrillic"), (11, "hebrew"), (13, "arabic") }
                .Where(x => (r1 >> x.Item1 & 1) != 0).Select(x => x.Item2).ToList();
            bool mono = tables.TryGetValue("post", out var post) && U32(b, post + 12) != 0;
            // PANOSE first, then the IBM family class, then the name.
            byte kind = b[os2 + 32], serif = b[os2 + 33], cls = b[os2 + 30];
            string category = mono || b[os2 + 35] == 9 ? "Monospace"
                : kind == 3 || cls == 10 ? "Handwriting" : kind == 4 || cls == 9 ? "Display"
                : kind == 2 && serif >= 11 && serif <= 13 || cls == 8 ? "Sans Serif"
                : kind == 2 && serif >= 2 && serif <= 10 || cls >= 1 && cls <= 7 ? "Serif"
                : family.Contains("Serif") && !family.Contains("Sans") ? "Serif" : "Sans Serif";
            return new Face(family, weight + (italic ? "i" : ""), widthClass, Name(b, nm, 9) ?? "", category, subsets, file, File.GetLastWriteTimeUtc(file));
        }
        catch (Exception) { return null; }   // not a font this reader knows
    }

    // A name record: Windows English first, then any Windows one, then Mac Roman.
    static string? Name(byte[] b, int nm, int id)
    {
        int count = U16(b, nm + 2), strings = nm + U16(b, nm + 4);
        string? win = null, any = null, mac = null;
        for (int i = 0; i < count; i++)
        {
            int r = nm + 6 + 12 * i;
            if (U16(b, r + 6) != id) continue;
            int platform = U16(b, r), lang = U16(b, r + 4), len = U16(b, r + 8), at = strings + U16(b, r + 10);
            if (platform == 3) { var s = Encoding.BigEndianUnicode.GetString(b, at, len); if (lang == 0x409) win ??= s; else any ??= s; }
            else if (platform == 1) mac ??= Encoding.Latin1.GetString(b, at, len);
        }
        return win ?? any ?? mac;
    }

    static string Tag(byte[] b, int i) => Encoding.ASCII.GetString(b, i, 4);
    static int U16(byte[] b, int i) => b[i] << 8 | b[i + 1];
    static uint U32(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
}
