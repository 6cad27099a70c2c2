// Stands in for what the sites have indexed: the media folder. Each file's name is its title;
// pictures (jpg, png, gif, webp) carry their real pixel size, read from the file's header, and
// videos (webm) their size and duration, read from the WebM header. A picture with the same base
// name as a video is that video's thumbnail, not a result of its own.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WebStub;

internal sealed record Item(string Name, string Title, string Kind, int Width, int Height, long Bytes,
    DateTime Time, string Poster, double Seconds)
{
    internal string Full => Program.Self + "/media/" + Uri.EscapeDataString(Name);
    internal string Thumb => Program.Self + "/thumb/" + Uri.EscapeDataString(Poster);
    internal string Page => Program.Self + "/page/" + Uri.EscapeDataString(Name);
    internal string Mime => Program.Mime(Name);
    // Video results are the videos' watch pages, as on the real sites: a YouTube id made from the name.
    internal string YouTubeId => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Name)), 0, 8)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    internal string Watch => "https://www.youtube.com/watch?v=" + YouTubeId;
    internal string Dur => $"{(int)Seconds / 60}:{(int)Seconds % 60:00}";
    internal long Pixels => (long)Width * Height;
    internal string Key => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Name)), 0, 8).ToLowerInvariant();
    // The sample files were made for this stand-in, so they are offered as public domain.
    internal const string Creator = "ZaldaLin stand-in samples", License = "cc0", LicenseVersion = "1.0";
}

internal static class Media
{
    static readonly string[] Pictures = { ".jpg", ".jpeg", ".png", ".gif", ".webp" };

    // Read on every search, so a file dropped into the folder is found at once.
    internal static List<Item> All()
    {
        var files = Directory.Exists(Program.MediaDir)
            ? Directory.GetFiles(Program.MediaDir).OrderBy(f => f, StringComparer.Ordinal).ToList() : new List<string>();
        var videos = files.Where(f => f.EndsWith(".webm", StringComparison.OrdinalIgnoreCase)).ToList();
        var posters = videos.Select(v => files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileNameWithoutExtension(v)
            && Pictures.Contains(Path.GetExtension(f).ToLowerInvariant()))).ToList();
        var list = new List<Item>();
        foreach (var f in files)
        {
            var fi = new FileInfo(f);
            string title = Path.GetFileNameWithoutExtension(f);
            if (videos.Contains(f))
            {
                var (w, h, s) = WebM(f);
                string poster = posters[videos.IndexOf(f)] is { } p ? Path.GetFileName(p) : fi.Name;
                list.Add(new Item(fi.Name, title, "video", w, h, fi.Length, fi.LastWriteTimeUtc, poster, s));
            }
            else if (Pictures.Contains(fi.Extension.ToLowerInvariant()) && !posters.Contains(f))
            {
                var (w, h) = Size(f);
                list.Add(new Item(fi.Name, title, "picture", w, h, fi.Length, fi.LastWriteTimeUtc, fi.Name, 0));
            }
        }
        return list;
    }

    // The search every site does here: the query's words in the title (plural or not), "quoted
    // phrases" as phrases, OR (or |) between two terms, -word and -"phrase" left out. Safe search
    // leaves out a file whose name holds an explicit word.
    internal static List<Item> Search(string query, bool safe, string kind = "")
    {
        var q = Query.Parse(query);
        return All().Where(i => (kind == "" || i.Kind == kind) && q.Matches(i.Title) && !(safe && Explicit.IsMatch(i.Title))).ToList();
    }

    internal static readonly Regex Explicit = new(@"\b(porn\w*|xxx|nsfw|nude[sz]?|nudity|naked|sex|sexy|erotic\w*|hentai|topless|fetish)\b",
        RegexOptions.IgnoreCase);

    internal sealed class Query
    {
        // Each clause must match; a clause is one or more phrases joined by OR; a phrase is stemmed words in a row.
        readonly List<List<string[]>> _all = new();
        readonly List<string[]> _none = new();
        internal string FileType = "";

        internal static Query Parse(string text)
        {
            var q = new Query();
            bool or = false;
            foreach (Match m in Regex.Matches(text ?? "", "(-?)\"([^\"]*)\"|(\\S+)"))
            {
                bool minus = m.Groups[1].Value == "-";
                string term = m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value : m.Groups[3].Value;
                if (term is "OR" or "|") { or = q._all.Count > 0; continue; }
                if (term.StartsWith("filetype:", StringComparison.OrdinalIgnoreCase)) { q.FileType = term[9..].ToLowerInvariant(); continue; }
                if (!m.Groups[2].Success && term.StartsWith('-') && term.Length > 1) { minus = true; term = term[1..]; }
                var words = Words(term);
                if (words.Length == 0) continue;
                if (minus) q._none.Add(words);
                else if (or) q._all[^1].Add(words);
                else q._all.Add(new List<string[]> { words });
                or = false;
            }
            return q;
        }

        internal bool Matches(string title)
        {
            var w = Words(title);
            return _all.Count > 0 && _all.All(c => c.Any(p => Has(w, p))) && !_none.Any(p => Has(w, p));
        }

        static bool Has(string[] words, string[] phrase)
        {
            for (int i = 0; i + phrase.Length <= words.Length; i++)
                if (phrase.Select((p, k) => words[i + k] == p).All(x => x)) return true;
            return false;
        }

        static string[] Words(string s) => Regex.Split(s.ToLowerInvariant(), @"[^\p{L}\p{N}]+")
            .Where(x => x.Length > 0).Select(x => x.Length > 3 && x.EndsWith('s') && !x.EndsWith("ss") ? x[..^1] : x).ToArray();
    }

    // Pixel size from the header: JPEG's frame marker, PNG's IHDR, GIF's screen, WebP's VP8/VP8L/VP8X.
    internal static (int W, int H) Size(string file)
    {
        var b = Head(file);
        if (b.Length > 24 && b[0] == 0x89 && b[1] == (byte)'P') return (BE32(b, 16), BE32(b, 20));
        if (b.Length > 10 && b[0] == (byte)'G' && b[1] == (byte)'I') return (b[6] | b[7] << 8, b[8] | b[9] << 8);
        if (b.Length > 30 && Encoding.ASCII.GetString(b, 8, 4) == "WEBP")
            return Encoding.ASCII.GetString(b, 12, 4) switch
            {
                "VP8 " => (BitConverter.ToUInt16(b, 26) & 0x3FFF, BitConverter.ToUInt16(b, 28) & 0x3FFF),
                "VP8L" => (1 + ((b[22] & 0x3F) << 8 | b[21]), 1 + ((b[24] & 0x0F) << 10 | b[23] << 2 | b[22] >> 6)),
                "VP8X" => (1 + (b[24] | b[25] << 8 | b[26] << 16), 1 + (b[27] | b[28] << 8 | b[29] << 16)),
                _ => (0, 0),
            };
        if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
            for (int i = 2; i + 9 < b.Length;)
            {
                if (b[i] != 0xFF) { i++; continue; }
                byte m = b[i + 1];
                if (m == 0xFF) { i++; continue; }
                // SOF0..SOF15 carry the frame size, except DHT (C4), JPG (C8) and DAC (CC).
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
                i += 2 + (b[i + 2] << 8 | b[i + 3]);
            }
        return (0, 0);
    }

    // A WebM's frame size and duration, from the EBML header (Segment > Info, Tracks > TrackEntry > Video).
    internal static (int W, int H, double Seconds) WebM(string file)
    {
        var b = Head(file);
        double scale = 1_000_000, dur = 0;
        int w = 0, h = 0;
        void Walk(int pos, int end)
        {
            while (pos < end && pos < b.Length)
            {
                int il = Len(b[pos]);
                if (il > 4 || pos + il >= b.Length) return;
                long id = 0;
                for (int k = 0; k < il; k++) id = id << 8 | b[pos + k];
                pos += il;
                int sl = Len(b[pos]);
                if (sl > 8 || pos + sl > b.Length) return;
                long size = b[pos] & (0xFF >> sl);
                bool unknown = size == (0xFF >> sl);
                for (int k = 1; k < sl; k++) { size = size << 8 | b[pos + k]; unknown &= b[pos + k] == 0xFF; }
                pos += sl;
                int stop = unknown ? end : (int)Math.Min(end, pos + size);
                switch (id)
                {
                    case 0x18538067 or 0x1549A966 or 0x1654AE6B or 0xAE or 0xE0: Walk(pos, stop); break;
                    case 0x2AD7B1: scale = UInt(pos, stop); break;
                    case 0x4489: dur = stop - pos == 4 ? BitConverter.Int32BitsToSingle(BE32(b, pos)) : BitConverter.Int64BitsToDouble((long)UInt(pos, stop)); break;
                    case 0xB0: w = (int)UInt(pos, stop); break;
                    case 0xBA: h = (int)UInt(pos, stop); break;
                    case 0x1F43B675: return;   // the first cluster: the header is over
                }
                pos = stop;
            }
        }
        ulong UInt(int from, int to) { ulong v = 0; for (int k = from; k < to && k < b.Length; k++) v = v << 8 | b[k]; return v; }
        static int Len(byte x) { int n = 1; for (int bit = 0x80; bit > 0 && (x & bit) == 0; bit >>= 1) n++; return n; }
        Walk(0, b.Length);
        return (w, h, dur * scale / 1e9);
    }

    static byte[] Head(string file)
    {
        using var fs = File.OpenRead(file);
        var b = new byte[Math.Min(fs.Length, 1 << 20)];
        fs.ReadExactly(b);
        return b;
    }

    static int BE32(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
}
