using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLin;

/// <summary>
/// One image or video from disk, with the vector that lets us find it
/// by meaning ("shirtless", "fishing boat at sunset").  Metadata and
/// thumbnails live on disk; the vectors are loaded once at start-up so
/// a search never touches the disk - it scores all of them from memory,
/// which is why it feels instant.
/// </summary>
internal sealed class Library
{
    /// <summary>
    /// The single instance every caller goes through, so the scan, the prepare pass and searches
    /// all work on the same items and vectors.
    /// </summary>
    internal static readonly Library Shared = new();

    private const int ThumbSide = 400;

    private readonly object _gate = new();
    private List<string> _roots = [];
    /// <summary>
    /// Guarded by _gate. Scan swaps in a whole new dictionary rather than editing this one, so a
    /// reader holding the old one under the lock never sees it change.
    /// </summary>
    private Dictionary<string, MediaItem> _items = new();
    /// <summary>
    /// Concurrent, so both passes can write while searches read without taking _gate. _vecGate only
    /// serialises the writes to vectors.bin.
    /// </summary>
    private readonly ConcurrentDictionary<string, float[]> _vectors = new();
    private readonly object _vecGate = new();

    // Kinds we look at.  Checked by extension rather than MIME so we do
    // not have to open every file just to decide it is one we want.
    private static readonly HashSet<string> PictureExt = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".tif", ".tiff", ".heic", ".heif", ".avif" };
    private static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".m4v", ".mov", ".webm" };

    /// <summary>
    /// Creates the folder on every access, so a deleted thumbs folder comes back on the next write.
    /// </summary>
    internal string ThumbDir { get { var d = Path.Combine(Program.DataDir, "thumbs"); Directory.CreateDirectory(d); return d; } }
    private string IndexFile => Path.Combine(Program.DataDir, "index.json");
    private string VectorFile => Path.Combine(Program.DataDir, "vectors.bin");

    /// <summary>Folder roots we scan.</summary>
    internal IReadOnlyList<string> Roots { get { lock (_gate) return _roots.ToList(); } }

    /// <summary>
    /// Standard Windows photo places plus anything the user added.
    /// </summary>
    internal static List<string> DefaultRoots(IEnumerable<string> extra)
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Path.Combine(home, "Downloads"),
            Path.Combine(home, "OneDrive", "Pictures"),
        };
        candidates.AddRange(extra);

        // Drop folders that are missing, and any folder that sits under another one
        var keep = new List<string>();
        foreach (var c in candidates)
        {
            if (string.IsNullOrWhiteSpace(c) || !Directory.Exists(c)) continue;
            // The trailing separator is trimmed so the k + separator tests below compare like
            // with like. For example, "C:\Users\a\Pictures\" becomes "C:\Users\a\Pictures".
            string full = Path.GetFullPath(c).TrimEnd(Path.DirectorySeparatorChar);
            // Skip a repeat of a kept folder, or one inside it. With "C:\Users\a\Pictures" kept,
            // "C:\Users\a\Pictures\Saved" is dropped. The separator stops "Pictures2" from
            // counting as inside "Pictures".
            if (keep.Any(k => string.Equals(k, full, StringComparison.OrdinalIgnoreCase) ||
                              full.StartsWith(k + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) continue;
            // A parent that arrives later replaces the children already kept, so the result does
            // not depend on the order of the candidates.
            keep.RemoveAll(k => k.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            keep.Add(full);
        }
        return keep;
    }

    /// <summary>
    /// A stable id for a file path, used for its thumbnail file and its vector.
    /// </summary>
    internal static string IdOf(string path)
    {
        // The path is lower-cased first, so two spellings of one path that differ only in case
        // give one id. The id is the first 16 hex characters, which is the first 8 bytes of the
        // hash.
        byte[] h = System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
        return Convert.ToHexString(h)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Load whatever we already know off disk, then start a background
    /// scan.
    /// </summary>
    internal void Start(IEnumerable<string> roots)
    {
        // Rescan reads _roots, so they have to be set before the scan starts.
        lock (_gate) _roots = roots.ToList();

        try
        {
            if (File.Exists(IndexFile))
            {
                var loaded = JsonSerializer.Deserialize<List<MediaItem>>(File.ReadAllText(IndexFile)) ?? [];
                // Entries whose file has gone are dropped on load. If this throws, the catch also
                // skips LoadVectors.
                lock (_gate) _items = loaded.Where(i => File.Exists(i.Path)).ToDictionary(i => i.Id);
            }
            LoadVectors();
        }
        catch (Exception ex) { Log.Write("index: " + ex.Message); }

        // Runs even when loading failed, so a broken index still ends up rebuilt from disk.
        Rescan();
    }

    private CancellationTokenSource? _work;

    // How far along things are.
    internal int Done, Total;          // thumbnail + embedding pass
    internal bool Scanning;            // walking the folders
    internal event Action? Changed;    // progress moved

    // How much of the backlog the prepare pass has got through - it runs behind
    // the user, idles while they search, and picks up where it stopped.
    internal int PrepDone, PrepTotal;
    private int _prepping;             // 0/1 - only ever one pass at a time
    private long _activity;            // TickCount64 of the last search

    private void Tell() { try { Changed?.Invoke(); } catch (Exception ex) { Log.Write("tell: " + ex.Message); } }

    /// <summary>
    /// Cancel any scan still in flight and walk the roots again.  Anything
    /// unchanged keeps its thumbnail and its vector, so only new or edited
    /// files cost time.
    /// </summary>
    internal void Rescan()
    {
        _work?.Cancel();
        // Each run captures its own source. The finally below clears Scanning only when this run
        // is still the latest, so a cancelled older scan cannot switch it off while a newer scan
        // is running.
        var cts = _work = new CancellationTokenSource();
        Task.Run(() =>
        {
            try { Scan(cts.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log.Write("scan: " + ex); }
            finally { if (_work == cts) { Scanning = false; Tell(); } }
        });
    }

    private void Scan(CancellationToken ct)
    {
        Scanning = true; Tell();
        var found = new Dictionary<string, MediaItem>();
        // A picture under 8 KB is not a photo, it is an icon or a flag, and
        // every one of those would otherwise get its own thumbnail and its
        // own wasted embedding pass.
        var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                                            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };

        List<string> roots;
        lock (_gate) roots = _roots.ToList();

        for (int r = 0; r < roots.Count; r++)
        {
            try
            {
                foreach (string path in Directory.EnumerateFiles(roots[r], "*", opts))
                {
                    // A cancelled walk returns before _items is replaced, so the previous index
                    // stays in force.
                    if (ct.IsCancellationRequested) return;
                    string ext = Path.GetExtension(path);
                    bool pic = PictureExt.Contains(ext);
                    bool vid = VideoExt.Contains(ext);
                    if (!pic && !vid) continue;
                    if (path.Contains("\\$Recycle", StringComparison.OrdinalIgnoreCase) ||
                        path.Contains("\\AppData\\", StringComparison.OrdinalIgnoreCase)) continue;

                    var fi = new FileInfo(path);
                    // A file gone since the listing is passed over, not the rest of its root; Exists
                    // reads the file once and Length and the write time come from that read.
                    if (!fi.Exists) continue;
                    // The size floor applies to pictures only. A video is kept whatever its size.
                    if (pic && fi.Length < 8 * 1024) continue;

                    string id = IdOf(path);
                    // The first root to reach a file wins, and Root records that root's position
                    // in the roots list.
                    if (found.ContainsKey(id)) continue;   // same file under two roots

                    found[id] = new MediaItem
                    {
                        Id = id, Path = path, Root = r,
                        Kind = vid ? "video" : "picture",
                        Size = fi.Length,
                        MTime = new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                    };
                }
            }
            catch (Exception ex) { Log.Write("scan " + roots[r] + ": " + ex.Message); }
        }

        // A change is detected by write time alone. Items that are no longer found drop out of
        // _items, but their vectors and thumbnails are left where they are.
        lock (_gate)
        {
            // A changed file gets a new thumbnail and a new vector.
            foreach (var old in _items.Values)
                if (found.TryGetValue(old.Id, out var now) && now.MTime != old.MTime)
                {
                    _vectors.TryRemove(old.Id, out _);
                    try { File.Delete(ThumbPath(old.Id)); } catch (Exception ex) { Log.Write("thumb: " + ex.Message); }
                }
            _items = found;
        }
        SaveIndex();
        Tell();          // the count, the browser's folder list - before the long read

        Read(ct);
    }

    /// <summary>
    /// The slow pass: a thumbnail and a CLIP vector for every item that
    /// does not have a thumbnail yet.  Thumbnails go to disk immediately so
    /// the next start-up is fast; vectors stay in memory and are flushed
    /// every 200 items, so not all of them need to be redone if we crash.
    /// </summary>
    private void Read(CancellationToken ct)
    {
        List<MediaItem> todo;
        // Work is decided by whether a thumbnail exists, newest file first, so recent photos show
        // up soonest.
        lock (_gate) todo = _items.Values.Where(i => !File.Exists(ThumbPath(i.Id))).OrderByDescending(i => i.MTime).ToList();
        Total = todo.Count; Done = 0;
        // Prepare still runs here, to embed items that already have a thumbnail but no vector.
        if (todo.Count == 0) { Prepare(); return; }

        // Checked once for the whole pass. If CLIP is not ready, this pass makes thumbnails only
        // and leaves the vectors to Prepare.
        bool clip = Clip.Shared.ImageReady();
        int sinceSave = 0;

        // Two at a time.
        Parallel.ForEach(todo, new ParallelOptions { MaxDegreeOfParallelism = 2, CancellationToken = ct }, item =>
        {
            try
            {
                using var bmp = ShellThumb.Get(item.Path, ThumbSide);
                if (bmp != null)
                {
                    string thumb = ThumbPath(item.Id);
                    // Leaves a thumbnail that is already on disk untouched.
                    if (!File.Exists(thumb)) SaveJpeg(bmp, thumb, 82);

                    if (clip && !_vectors.ContainsKey(item.Id))
                    {
                        var image = Clip.Shared.EmbedImage(bmp);   // Shell's own thumbnail is plenty large for CLIP's 224 px
                        if (image != null) _vectors[item.Id] = image;
                    }
                }
            }
            catch (Exception ex) { Log.Write("read " + item.Path + ": " + ex.Message); }

            // Failures are counted too, so Done always reaches Total.
            if (Interlocked.Increment(ref Done) % 25 == 0) Tell();
            // Both workers share sinceSave, and the atomic increment means exactly one of them
            // saves at each multiple of 200.
            if (Interlocked.Increment(ref sinceSave) % 200 == 0) SaveVectors();
        });

        if (clip) SaveVectors();
        Prepare();
    }

    // ==============================================================
    //  PHOTO SEARCH (PhotoEngine) - the second, much slower pass
    // ==============================================================

    /// <summary>A search just ran - the prepare pass stands off for a moment.</summary>
    internal void Activity() => Interlocked.Exchange(ref _activity, Environment.TickCount64);
    /// <summary>
    /// A search in the last 1500 ms counts as the user being active.
    /// </summary>
    private bool Busy => Environment.TickCount64 - Interlocked.Read(ref _activity) < 1500;

    /// <summary>
    /// Start the prepare pass if it is not already running.  Safe to call
    /// any time - a second call while one is running does nothing.
    /// </summary>
    internal void Prepare()
    {
        if (!PhotoEngine.Shared.Ready) return;
        // Only the caller that flips the flag from 0 to 1 starts a thread. The finally in PrepLoop
        // sets it back to 0.
        if (Interlocked.CompareExchange(ref _prepping, 1, 0) != 0) return;

        var t = new Thread(PrepLoop) { IsBackground = true, Priority = ThreadPriority.BelowNormal,
                                       Name = "ZaldaLin photo-search pass" };
        t.Start();
    }

    private void PrepLoop()
    {
        int sinceSave = 0;
        long lastTell = 0;
        // Ids already attempted in this pass. Without this set, an item whose embedding keeps
        // failing would be picked again on every round and the loop would never end.
        var tried = new HashSet<string>();
        try
        {
            while (PhotoEngine.Shared.Ready)
            {
                List<MediaItem> todo;
                lock (_gate) todo = _items.Values
                    .Where(i => !_vectors.ContainsKey(i.Id) && !tried.Contains(i.Id) && File.Exists(ThumbPath(i.Id)))
                    .OrderByDescending(i => i.MTime).ToList();

                if (todo.Count == 0) break;
                if (!Clip.Shared.ImageReady()) break;    // no CLIP model to embed them with

                // Added to on each round, because items that turn up mid-pass form a new batch on
                // top of the first.
                PrepTotal += todo.Count;
                Tell();

                foreach (var item in todo)
                {
                    tried.Add(item.Id);

                    // Get out of the way the moment the user is waiting on us.
                    while (Busy && PhotoEngine.Shared.Ready) Thread.Sleep(150);
                    if (!PhotoEngine.Shared.Ready) break;

                    // They may have been removed from the folder set while this was running.
                    if (!_vectors.ContainsKey(item.Id) && Get(item.Id) != null)
                    {
                        try
                        {
                            // Our own thumbnail first, the Shell's if it is gone.
                            using var thumb = LoadThumb(item.Id) ?? ShellThumb.Get(item.Path, ThumbSide);
                            if (thumb != null)
                            {
                                var image = Clip.Shared.EmbedImage(thumb);
                                if (image != null) _vectors[item.Id] = image;
                            }
                        }
                        catch (Exception ex) { Log.Write("prepare " + item.Path + ": " + ex.Message); }

                        if (++sinceSave % 200 == 0) SaveVectors();
                    }
                    // Counted even when the item was skipped, so PrepDone keeps pace with
                    // PrepTotal.
                    PrepDone++;

                    long now = Environment.TickCount64;
                    if (now - lastTell > 500) { lastTell = now; Tell(); }

                    Thread.Sleep(4);            // a short yield between items
                }
            }
        }
        catch (Exception ex) { Log.Write("prepare: " + ex); }
        finally
        {
            // Flushes whatever was embedded since the last save at a multiple of 200.
            if (sinceSave > 0) SaveVectors();
            PrepTotal = 0; PrepDone = 0;
            Interlocked.Exchange(ref _prepping, 0);
            Tell();
        }
    }

    /// <summary>Our own small JPEG - independent of whatever size the Shell gave back last time.</summary>
    private Bitmap? LoadThumb(string id)
    {
        try
        {
            string p = ThumbPath(id);
            if (!File.Exists(p)) return null;
            using var fs = File.OpenRead(p);
            using var img = Image.FromStream(fs);
            // Copied into a new bitmap because an Image from FromStream needs its stream to stay
            // open, and the stream is disposed when this method returns.
            var bmp = new Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(bmp);
            g.DrawImage(img, 0, 0, img.Width, img.Height);
            return bmp;
        }
        catch (Exception) { return null; }
    }

    internal string ThumbPath(string id) => Path.Combine(ThumbDir, id + ".jpg");

    private static void SaveJpeg(Bitmap b, string path, long quality)
    {
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var p = new EncoderParameters(1);
        p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        // The encoder writes to a .part file that is then moved over the target, so a half-written
        // thumbnail is never seen.
        string tmp = path + ".part";
        b.Save(tmp, codec, p);
        File.Move(tmp, path, overwrite: true);      // a half-written thumbnail is never seen
    }

    private void SaveIndex()
    {
        try
        {
            List<MediaItem> list;
            lock (_gate) list = _items.Values.ToList();
            string tmp = IndexFile + ".part";
            File.WriteAllText(tmp, JsonSerializer.Serialize(list));
            File.Move(tmp, IndexFile, true);
        }
        catch (Exception ex) { Log.Write("save index: " + ex.Message); }
    }

    /// <summary>
    /// Count, then id + floats for each item.  Written to a part
    /// file and moved over the original, so it is whole or it is not there.
    /// </summary>
    private void SaveVectors()
    {
        lock (_vecGate)
        {
            try
            {
                string tmp = VectorFile + ".part";
                using (var bw = new BinaryWriter(File.Create(tmp)))
                {
                    // A snapshot, so vectors added during the write cannot change the count
                    // already written.
                    var snapshot = _vectors.ToArray();
                    bw.Write(snapshot.Length);
                    foreach (var kv in snapshot)
                    {
                        // BinaryWriter writes a length-prefixed string, which is what ReadString
                        // in LoadVectors expects.
                        bw.Write(kv.Key);
                        // Writes as many floats as the vector holds. LoadVectors reads exactly 512
                        // per entry, so every vector has to be 512 long for the file to read back.
                        foreach (float f in kv.Value) bw.Write(f);
                    }
                }
                File.Move(tmp, VectorFile, true);
            }
            catch (Exception ex) { Log.Write("save vectors: " + ex.Message); }
        }
    }

    private void LoadVectors()
    {
        if (!File.Exists(VectorFile)) return;
        using var br = new BinaryReader(File.OpenRead(VectorFile));
        int n = br.ReadInt32();
        for (int k = 0; k < n; k++)
        {
            string id = br.ReadString();
            // 512 floats per id, matching the layout SaveVectors writes.
            var v = new float[Clip.Dim];
            for (int i = 0; i < Clip.Dim; i++) v[i] = br.ReadSingle();
            _vectors[id] = v;
        }
    }

    /// <summary>Items for the browser, optionally restricted to one kind or folder.</summary>
    internal List<MediaItem> All(string? kind = "all", string? folder = null)
    {
        lock (_gate)
        {
            IEnumerable<MediaItem> q = _items.Values;
            // Any other kind, including "all" and null, means no filter.
            if (kind == "picture" || kind == "video") q = q.Where(i => i.Kind == kind);
            if (!string.IsNullOrEmpty(folder))
                q = q.Where(i => i.Path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            return q.OrderByDescending(i => i.MTime).ToList();
        }
    }

    internal MediaItem? Get(string id) { lock (_gate) return _items.TryGetValue(id, out var v) ? v : null; }

    /// <summary>Text search by meaning, best first, plus file-name matches.</summary>
    internal List<(MediaItem Item, float Score)> Search(string words, string kind)
    {
        var all = All(kind);
        var results = new List<(MediaItem, float)>();

        // Null when there is no text model. The search then falls back to file names only.
        float[]? query = Clip.Shared.Query(words);
        var ranked = new HashSet<string>();
        if (query != null)
        {
            // CLIP scores run around -0.05..0.25 with nothing meaningfully
            // "relevant", so a fixed cut-off is wrong.  Rank everything, then
            // keep what is within a small margin of the best match, and never
            // more than a page at a time.
            var scored = new List<(MediaItem, float)>();
            foreach (var item in all)
                if (_vectors.TryGetValue(item.Id, out var v))
                    scored.Add((item, Clip.Dot(v, query)));
            scored.Sort((a, b) => b.Item2.CompareTo(a.Item2));

            if (scored.Count > 0)
            {
                // Cosine similarity sits around 0.02-0.10 for a real match and
                // scrapes 0-0.03 for nothing, so neither the best score nor an
                // absolute floor says anything here - the gap BELOW the best
                // one does.  Cut where it opens up.
                float best = scored[0].Item2;
                const int max = 24;

                foreach (var s in scored)
                {
                    // Every score of 0.04 or more is kept, up to 400 in total. Below 0.04, results
                    // keep coming only while best is under 0.04, the score is within 0.02 of best,
                    // and fewer than 24 are held. If best is 0.03, results run down to 0.01, at
                    // most 24. If best is 0.06, the list stops at the first score under 0.04.
                    if (s.Item2 < Clip.TextMargin)
                    {
                        if (best >= Clip.TextMargin || s.Item2 < best - 0.02f) break;
                        if (results.Count >= max) break;
                    }
                    if (results.Count >= 400) break;
                    results.Add(s);
                    ranked.Add(s.Item1.Id);
                }
            }
        }

        // ...plus files whose path contains the words, for searches on a name
        // rather than a description - a date, "IMG_4521", a filename someone gave.
        var tokens = words.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length > 0)
            foreach (var item in all)
                if (!ranked.Contains(item.Id) && tokens.All(t => item.Path.ToLowerInvariant().Contains(t)))
                    results.Add((item, 0));

        return results;
    }

    /// <summary>Distinct folders that actually hold items, for the search filter.</summary>
    internal List<object> Folders()
    {
        List<MediaItem> all; List<string> roots;
        lock (_gate) { all = _items.Values.ToList(); roots = _roots.ToList(); }

        // Only the chosen roots and their direct sub-folders -
        // two thousand sub-folders is not a filter, it is noise.
        var direct = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var i in all)
        {
            string d = Path.GetDirectoryName(i.Path)!;
            // Counts the item in its own folder and in each folder above it, up to the root it
            // lies under. If no root matches, the walk goes on until GetDirectoryName returns null
            // at the top of the drive.
            while (d != null)
            {
                direct[d] = direct.TryGetValue(d, out int n) ? n + 1 : 1;
                if (roots.Any(r => string.Equals(r, d, StringComparison.OrdinalIgnoreCase))) break;
                d = Path.GetDirectoryName(d)!;
            }
        }
        var list = new List<object>();
        foreach (var r in roots)
        {
            // Roots that hold no items are left out of the filter.
            if (!direct.ContainsKey(r)) continue;
            // Only direct children of the root. Deeper folders were counted above and fold into
            // their parent's count.
            var subs = direct.Keys.Where(k => string.Equals(Path.GetDirectoryName(k), r, StringComparison.OrdinalIgnoreCase))
                             .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                             .Select(k => new { path = k, name = Path.GetFileName(k), count = direct[k] }).ToList();
            list.Add(new { path = r, name = Path.GetFileName(r), count = direct[r], sub = subs });
        }
        return list;
    }

    internal int Count { get { lock (_gate) return _items.Count; } }
    /// <summary>
    /// The number of items that have a vector, not the number of thumbnails.
    /// </summary>
    internal int VectorCount => _vectors.Count;

    /// <summary>Remove a bad match and its vector.</summary>
    internal void Forget(string id)
    {
        // The thumbnail stays on disk, and vectors.bin keeps the vector until its next save. A
        // later scan adds the file back if it is still in a root.
        lock (_gate) _items.Remove(id);
        _vectors.TryRemove(id, out _);
        SaveIndex();
        Tell();
    }
}
