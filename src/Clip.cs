using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace ZaldaLin;

// CLIP — two networks that were trained together. The picture
// network turns a picture into 512 numbers (the meaning this picture has).
// The words network turns words into a meaning the same way. When the two
// meanings point the same direction, the words describe the picture — no
// captions, no tags, no database full of them.
//   clip_image.onnx  the picture network
//   clip_text.onnx   the words network
//   clip_vocab.bin   the everyday things, one meaning each
internal sealed class Clip : IDisposable
{
    /// <summary>
    /// Side is the square the picture network takes, Dim the length of every meaning, Context the
    /// fixed number of token slots per phrase.
    /// </summary>
    internal const int Side = 224, Dim = 512, Context = 77;
    /// <summary>
    /// Every token row begins with Sot and closes with Eot, so a phrase holds at most 75 tokens of
    /// its own.
    /// </summary>
    internal const int Sot = 49406, Eot = 49407;
    /// <summary>
    /// A text search keeps every picture that scores TextMargin or more; below it, only those near
    /// the best match.
    /// </summary>
    internal const float TextMargin = 0.04f;
    /// <summary>
    /// Per-channel mean and spread in red, green, blue order; Pixels subtracts and divides by these
    /// after scaling bytes to 0..1.
    /// </summary>
    private static readonly float[] Mean = [0.48145466f, 0.4578275f, 0.40821073f],
        Std = [0.26862954f, 0.26130258f, 0.27577711f];
    private static readonly string[] Templates =
        ["{0}", "a photo of {0}.", "a picture of {0}."];
    private static readonly string[] ArabicTemplates =
        ["{0}", "صورة {0}.", "صورة فوتوغرافية لـ{0}."];
    private static readonly Regex Arabic =
        new(@"[؀-ۿݐ-ݿࢠ-ࣿﭐ-﷿ﹰ-\uFEFF]");
    // What a photo usually is.
    private static readonly string[] Generic =
    [
        "a photo.", "a picture.", "an image.", "a photo of something.",
        "a photo of an object.", "a photo of a scene.", "a photo of a place.",
        "a close-up photo.", "a blurry photo.", "a photo of a thing.",
    ];
    /// <summary>
    /// One instance for the whole program; its networks load lazily and can be dropped and
    /// reloaded.
    /// </summary>
    internal static readonly Clip Shared = new();
    private readonly object _load = new();
    private InferenceSession? _image, _text;
    private Tokenizer? _tok;
    private float[]? _baseline;
    private bool _imageFailed, _textFailed;
    internal string? Problem { get; private set; }
    private static string? Model(string name) => PhotoEngine.Shared.PathOf(name);

    /// <summary>Drops both networks and the everyday-things vector.
    /// Each network is disposed under its own lock, so a run in progress
    /// finishes before the memory goes. Whatever is needed again loads
    /// again on the next job.</summary>
    internal void Unload()
    {
        // The sessions are taken out under _load and disposed outside it, so a long run holding a
        // session lock never blocks other loading.
        InferenceSession? i, t;
        lock (_load)
        {
            i = _image; _image = null;
            t = _text; _text = null;
            _tok = null; _baseline = null; _vocab = null; _vocabCount = 0;
            _nudity = null;
            // Clearing the failure flags lets a later job try loading again, for example after the
            // model files are replaced.
            _imageFailed = _textFailed = false; Problem = null;
        }
        // Taking the session's own lock waits for a Run in progress; EmbedImage and EmbedText
        // recheck the field afterwards and see null.
        if (i is not null) lock (i) i.Dispose();
        if (t is not null) lock (t) t.Dispose();
    }

    private static SessionOptions Options(int threads)
        => new() { IntraOpNumThreads = threads,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };

    internal bool ImageReady()
    {
        // Fast path without the lock; the field is checked again under _load before anything is
        // created.
        if (_image is not null) return true;
        if (Model("clip_image.onnx") is null) return false;
        lock (_load)
        {
            if (_image is not null) return true;
            if (_imageFailed || Model("clip_image.onnx") is not { } path) return false;
            // Half the cores, between 1 and 4: 16 cores give 4 threads and 1 core gives 1.
            try { _image = new InferenceSession(path, Options(Math.Clamp(Environment.ProcessorCount / 2, 1, 4))); return true; }
            catch (Exception e) { Problem = "pictures: " + e.Message; _imageFailed = true; Log.Write("CLIP pictures couldn't start: " + e); return false; }
        }
    }
    internal bool TextReady()
    {
        // Words count as ready only once the baseline exists too, because Query subtracts it.
        if (_text is not null && _baseline is not null) return true;
        if (Model("clip_text.onnx") is null) return false;
        lock (_load)
        {
            if (_text is not null && _baseline is not null) return true;
            if (_textFailed || Model("clip_text.onnx") is not { } path
                || Model("bpe_simple_vocab_16e6.txt.gz") is not { } tokens) return false;
            InferenceSession? s = null;
            try
            {
                using (var f = File.OpenRead(tokens)) _tok = new Tokenizer(f);
                s = new InferenceSession(path, Options(2));
                // The baseline is embedded with the new session before _text is published, so no
                // other caller can see words without a baseline.
                var baselines = EmbedText(Generic, s, _tok);
                var mean = new float[Dim];
                // Dividing every term by the count builds the average in one pass: ten phrases
                // each add a tenth.
                foreach (var b in baselines) for (var d = 0; d < Dim; d++) mean[d] += b[d] / baselines.Length;
                _text = s; _baseline = mean; return true;
            }
            catch (Exception e) { Problem = "words: " + e.Message; s?.Dispose(); _text = null; _textFailed = true; Log.Write("CLIP words couldn't start: " + e); return false; }
        }
    }

    /// <summary>One picture's meaning: resized, cropped, measured the way
    /// CLIP was trained to see pictures. Needs ImageReady().</summary>
    internal float[]? EmbedImage(Bitmap b)
    {
        // The session is captured once, so an Unload that happens meanwhile cannot swap it under
        // this call.
        if (!ImageReady() || _image is not { } session) return null;
        try
        {
            var pixels = new DenseTensor<float>(Pixels(b), [1, 3, Side, Side]);
            lock (session)
            {
                // The session was unloaded or replaced while waiting for the lock; running a
                // disposed session would throw.
                if (!ReferenceEquals(session, _image)) return null;
                var input = session.InputMetadata.Keys.First();
                using var output = session.Run([NamedOnnxValue.CreateFromTensor(input, pixels)]);
                // Only the first Dim values of the first output are kept.
                return output.First().AsEnumerable<float>().Take(Dim).ToArray();
            }
        }
        catch (Exception e) { Log.Write("CLIP picture: " + e.Message); return null; }
    }

    // One sentence's meaning per phrase; `session` is whichever network is
    // loaded, and needs its lock while Run is going by.
    private float[][] EmbedText(string[] phrases)
    {
        // Both are read once; the lock below confirms the session is still the loaded one.
        var session = _text; var tok = _tok;
        if (session is null || tok is null) throw new InvalidOperationException("photo search is not installed");
        // _text was replaced after the caller looked it up, or removed:
        // the returned vectors would be the replacement's words, silently.
        lock (session)
        {
            if (!ReferenceEquals(session, _text))
                throw new InvalidOperationException("photo search was removed");
            return EmbedText(phrases, session, tok);
        }
    }
    private static float[][] EmbedText(string[] phrases, InferenceSession session, Tokenizer tok)
    {
        // One row of Context ids per phrase, so three phrases make 231 ids in a [3, 77] tensor.
        var ids = new int[phrases.Length * Context];
        // The tokenizer's cache is a plain Dictionary, so calls must not overlap.
        lock (tok)
            for (var i = 0; i < phrases.Length; i++)
                Array.Copy(tok.Tokens(phrases[i]), 0, ids, i * Context, Context);
        var tensor = new DenseTensor<int>(ids, [phrases.Length, Context]);
        // A lock the caller already holds is taken again at no cost, since Monitor locks are
        // reentrant.
        lock (session)
        {
            var input = session.InputMetadata.Keys.First();
            using var output = session.Run([NamedOnnxValue.CreateFromTensor(input, tensor)]);
            var all = output.First().AsEnumerable<float>().ToArray();
            var meanings = new float[phrases.Length][];
            for (var i = 0; i < phrases.Length; i++)
                meanings[i] = all.Skip(i * Dim).Take(Dim).ToArray();
            return meanings;
        }
    }

    /// <summary>What a sentence is looking for, as one arrow: the average
    /// of its phrasings, normalised, minus what photos in general look
    /// like — raw similarity is mostly "any photo at all".
    /// Needs TextReady().</summary>
    internal float[]? Query(string words)
    {
        if (!TextReady()) return null;
        try
        {
            // Runs of whitespace collapse to one space, so "red   car" and "red car" give the same
            // phrases.
            var q = Regex.Replace(words.Trim(), @"\s+", " ");
            // A single Arabic letter anywhere chooses the Arabic phrasings for the whole query.
            var phrases = (Arabic.IsMatch(q) ? ArabicTemplates : Templates)
                .Select(t => string.Format(t, q)).ToArray();
            var meanings = EmbedText(phrases);
            var arrow = new float[Dim];
            foreach (var m in meanings) for (var d = 0; d < Dim; d++) arrow[d] += m[d] / meanings.Length;
            // The 1e-6 floor prevents division by zero on an all-zero average.
            var norm = Math.Max(Math.Sqrt(arrow.Sum(x => (double)x * x)), 1e-6);
            var baseline = _baseline;
            // The baseline is read into a local once, so Unload cannot null it in the middle of
            // the loop.
            if (baseline is null) return null; // unloaded between the check and here
            // Only the query is normalised; the baseline is subtracted as-is, so the result is
            // generally not unit length.
            for (var d = 0; d < Dim; d++) arrow[d] = (float)(arrow[d] / norm) - baseline[d];
            return arrow;
        }
        catch (Exception e) { Log.Write("CLIP words: " + e.Message); return null; }
    }

    // The frame CLIP sees: the short side fitted, a square in the middle,
    // lined up the way the network was trained.
    internal static float[] Pixels(Bitmap src)
    {
        // The short side is scaled to 224: a 1000x500 picture gives scale 0.448 and draws at
        // 448x224.
        var scale = Side / (float)Math.Min(src.Width, src.Height);
        // Math.Max stops rounding from leaving a side below 224 and a strip uncovered.
        var w = (int)Math.Max(Side, Math.Round(src.Width * scale));
        var h = (int)Math.Max(Side, Math.Round(src.Height * scale));
        using var framed = new Bitmap(Side, Side, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(framed))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // A negative offset centres the oversize drawing, so the 448x224 case crops 112 pixels
            // from each side.
            g.DrawImage(src, new Rectangle(-(w - Side) / 2, -(h - Side) / 2, w, h));
        }
        var data = framed.LockBits(new Rectangle(0, 0, Side, Side), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        // Stride can exceed Side*3 because rows are padded, so offsets below use Stride rather
        // than the width.
        var bytes = new byte[data.Stride * Side];
        Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        framed.UnlockBits(data);
        var pixels = new float[3 * Side * Side];
        var planeSize = Side * Side;
        for (var y = 0; y < Side; y++)
            for (var x = 0; x < Side; x++)
            {
                var at = y * data.Stride + x * 3;
                var i = y * Side + x;
                // 24bpp rows store blue, green, red; bytes[at + 2] is red and goes into the first
                // plane.
                pixels[i] = (bytes[at + 2] / 255f - Mean[0]) / Std[0];
                pixels[planeSize + i] = (bytes[at + 1] / 255f - Mean[1]) / Std[1];
                pixels[2 * planeSize + i] = (bytes[at] / 255f - Mean[2]) / Std[2];
            }
        return pixels;
    }

    // A searched-for word's own meaning, normalised, no correction against
    // photos in general.
    internal float[]? Thing(string words)
    {
        if (!TextReady()) return null;
        try
        {
            // Uses only the single "a photo of" phrasing and no baseline, so this meaning can be
            // compared directly with vocabulary rows.
            var phrase = Arabic.IsMatch(words.Trim()) ? $"صورة {words.Trim()}." : $"a photo of {words.Trim()}.";
            var meaning = EmbedText(new[] { phrase })[0];
            var norm = Math.Max(Math.Sqrt(meaning.Sum(x => (double)x * x)), 1e-6);
            for (var d = 0; d < Dim; d++) meaning[d] = (float)(meaning[d] / norm);
            return meaning;
        }
        catch (Exception e) { Log.Write("CLIP thing: " + e.Message); return null; }
    }

    // The everyday things, one meaning each in a row, read once.
    private float[]? _vocab;
    private int _vocabCount;

    internal bool VocabReady()
    {
        // Checked and loaded without the lock, so two callers can both read the file; the last
        // write wins with the same content.
        if (_vocab is not null) return true;
        if (Model("clip_vocab.bin") is not { } path) return false;
        try
        {
            using var f = File.OpenRead(path);
            using var r = new BinaryReader(f);
            var count = r.ReadInt32();
            // A file whose rows are not Dim long is rejected instead of being read out of step.
            if (r.ReadInt32() != Dim) return false;
            // A negative or huge count makes this allocation throw, which the catch logs.
            var v = new float[count * Dim];
            for (var i = 0; i < v.Length; i++) v[i] = r.ReadSingle();
            lock (_load)
            {
                // A removal that landed while we read the file would find
                // nothing to unload; don't bring the vector back into a
                // detector that is gone.
                if (!PhotoEngine.Shared.Ready) return false;
                _vocabCount = count; _vocab = v;
            }
            return true;
        }
        catch (Exception e) { Log.Write("CLIP everyday things: " + e.Message); return false; }
    }
    internal int VocabCount => VocabReady() ? _vocabCount : 0;

    // What a picture shows, not what it's made of: whether "dog" states
    // something about this picture, judged by how many everyday things
    // stand closer to it than the word does — no more than 1.2% of them.
    internal bool Shows(float[] picture, float[] thing)
    {
        if (!(VocabReady() && _vocab is { } v)) return false;
        // The smaller of the stated count and the rows actually present guards against a short
        // vector.
        var count = Math.Min(_vocabCount, v.Length / Dim);
        var score = Dot(picture, thing);
        // The share is rounded up: 1000 things allow 12 closer ones, and 10 things still allow 1.
        int higher = 0, allowed = (int)Math.Ceiling(count * 0.012);
        for (var i = 0; i < count; i++)
        {
            var s = 0f; var off = i * Dim;
            for (var d = 0; d < Dim; d++) s += v[off + d] * picture[d];
            // Returns as soon as the limit is passed instead of scoring the rest of the
            // vocabulary.
            if (s > score && ++higher > allowed) return false;
        }
        return true;
    }

    // "nudity" as a relative claim against the same everyday things the
    // `Shows` check uses.
    private float[][]? _nudity;

    internal bool Nude(float[] picture)
    {
        if (!(VocabReady() && _vocab is { } v)) return false;
        var count = Math.Min(_vocabCount, v.Length / Dim);
        // Built on first use; two callers racing here both build it and the later one is kept.
        var nudity = _nudity;
        if (nudity is null)
        {
            var made = new float[Nudity.Length][];
            for (var i = 0; i < made.Length; i++)
            {
                var t = Thing(Nudity[i]);
                // If the words network is unavailable, the result is "not nude" and nothing is
                // cached, so the next call tries again.
                if (t is null) return false;
                made[i] = t;
            }
            _nudity = nudity = made;
        }
        // Dividing the scores by the picture's length turns the dot products into cosines when the
        // rows and words are unit length.
        var norm = Math.Max(Math.Sqrt(picture.Sum(x => (double)x * x)), 1e-6);
        var scores = new double[count + nudity.Length];
        // -9 is below any cosine, so the first score always replaces it.
        var top = -9.0;
        for (var i = 0; i < count; i++)
        {
            var s = 0f; var off = i * Dim;
            for (var d = 0; d < Dim; d++) s += v[off + d] * picture[d];
            scores[i] = s / norm;
            top = Math.Max(top, scores[i]);
        }
        for (var i = 0; i < nudity.Length; i++)
        {
            scores[count + i] = Dot(picture, nudity[i]) / norm;
            top = Math.Max(top, scores[count + i]);
        }
        // One softmax over everyday things and nudity words together: the
        // nudity words are judged against the everyday ones in the same
        // conversation, and their shares add up.
        double den = 0, nude = 0;
        for (var i = 0; i < scores.Length; i++)
        {
            // Subtracting the top score before exp keeps every weight at 1 or below; at scale 100
            // a raw exp would overflow a double.
            var w = Math.Exp(100 * (scores[i] - top));
            den += w;
            if (i >= count) nude += w;
        }
        // Nude when the nudity words together take at least a fifth of the weight.
        return nude / den >= 0.2;
    }

    /// <summary>
    /// Only the first Dim entries are used, so both arrays must have at least that many.
    /// </summary>
    internal static float Dot(float[] a, float[] b)
    {
        float r = 0;
        for (var d = 0; d < Dim; d++) r += a[d] * b[d];
        return r;
    }

    // What "nudity" is measured against the everyday things with.
    private static readonly string[] Nudity =
        ["nudity", "a naked woman", "a naked man", "a nude person",
         "pornography", "genitals", "bare breasts", "a topless woman",
         "an explicit sexual act", "naked buttocks"];
    public void Dispose() => Unload();

    // CLIP's byte-pair tokenizer.
    internal sealed class Tokenizer
    {
        private readonly Dictionary<string, int> _encoder = [];
        private readonly Dictionary<string, int> _ranks = [];
        private readonly Dictionary<string, string> _cache = [];
        private readonly string[] _byteChar = new string[256];
        private static readonly Regex Pat = new(
            @"'s|'t|'re|'ve|'m|'ll|'d|[\p{L}]+|[\p{N}]|[^\s\p{L}\p{N}]+",
            RegexOptions.IgnoreCase);

        internal Tokenizer(Stream gz)
        {
            var bytes = new List<int>();
            for (var b = '!'; b <= '~'; b++) bytes.Add(b);
            for (var b = '¡'; b <= '¬'; b++) bytes.Add(b);
            for (var b = '®'; b <= 'ÿ'; b++) bytes.Add(b);
            var charCodes = new List<int>(bytes);
            int n = 0;
            for (var b = 0; b < 256; b++)
                if (!bytes.Contains(b)) { bytes.Add(b); charCodes.Add(256 + n++); }
            var vocab = new List<string>();
            for (var i = 0; i < bytes.Count; i++)
            {
                _byteChar[bytes[i]] = char.ConvertFromUtf32(charCodes[i]);
                vocab.Add(_byteChar[bytes[i]]);
            }
            var byteSymbols = vocab.Count;
            // A second copy with "</w>" marks each symbol as the end of a word.
            for (var i = 0; i < byteSymbols; i++) vocab.Add(vocab[i] + "</w>");
            // Each merge line is two space-separated symbol strings; the
            // first 48,894 of them count.
            using (var r = new StreamReader(new GZipStream(gz, CompressionMode.Decompress), Encoding.UTF8))
            {
                r.ReadLine(); // the version
                string? line;
                int merges = 0;
                // Line order sets merge rank: a lower rank merges first in Bpe, and each merge
                // adds its joined symbol as the next id.
                while ((line = r.ReadLine()) is not null && merges < 48894)
                {
                    var p = line.Split(' ');
                    if (p.Length != 2) continue;
                    _ranks[p[0] + " " + p[1]] = merges++;
                    vocab.Add(p[0] + p[1]);
                }
            }
            vocab.Add("<start_of_text>"); vocab.Add("<end_of_text>");
            // Ids follow list order: 256 byte symbols, 256 end-of-word forms, the merges, then
            // start and end at the close.
            for (var i = 0; i < vocab.Count; i++) _encoder[vocab[i]] = i;
        }

        internal int[] Tokens(string text)
        {
            var ids = new List<int>();
            // HTML entities are decoded first, so "&amp;" tokenizes as "&".
            var s = text.Replace("&amp;", "&").Replace("&quot;", "\"")
                .Replace("&#39;", "'").Replace("&lt;", "<").Replace("&gt;", ">");
            s = Regex.Replace(s.Trim(), @"\s+", " ").ToLowerInvariant();
            foreach (Match m in Pat.Matches(s))
            {
                var sb = new StringBuilder();
                foreach (var b in Encoding.UTF8.GetBytes(m.Value)) sb.Append(_byteChar[b]);
                foreach (var piece in Bpe(sb.ToString()).Split(' '))
                    if (_encoder.TryGetValue(piece, out var id)) ids.Add(id);
            }
            var row = new int[Context];
            row[0] = Sot;
            // Longer text is cut to 75 tokens; the remaining slots stay 0 after Eot.
            var count = Math.Min(ids.Count, Context - 2);
            for (var i = 0; i < count; i++) row[1 + i] = ids[i];
            row[1 + count] = Eot;
            return row;
        }

        private string Bpe(string token)
        {
            if (_cache.TryGetValue(token, out var hit)) return hit;
            var cps = new List<string>();
            for (int i = 0; i < token.Length;)
            {
                cps.Add(char.ConvertFromUtf32(char.ConvertToUtf32(token, i)));
                // A surrogate pair is kept together as one symbol.
                i += char.IsSurrogatePair(token, i) ? 2 : 1;
            }
            var word = cps.Select((c, i) => i == cps.Count - 1 ? c + "</w>" : c).ToList();
            while (word.Count > 1)
            {
                var best = int.MaxValue; var at = -1;
                for (var i = 0; i + 1 < word.Count; i++)
                    if (_ranks.TryGetValue(word[i] + " " + word[i + 1], out var r) && r < best)
                    { best = r; at = i; }
                // Stops when no adjacent pair has a rank.
                if (at < 0) break;
                var (a, b) = (word[at], word[at + 1]);
                var merged = new List<string>();
                for (var i = 0; i < word.Count; i++)
                {
                    // Left to right without overlap: "a a a" with the pair "a a" becomes "aa a".
                    if (i + 1 < word.Count && word[i] == a && word[i + 1] == b) { merged.Add(a + b); i++; }
                    else merged.Add(word[i]);
                }
                word = merged;
            }
            var result = string.Join(" ", word);
            // The cache is cleared entirely once it passes 4096 entries, which keeps memory
            // bounded.
            if (_cache.Count > 4096) _cache.Clear();
            _cache[token] = result;
            return result;
        }
    }
}
