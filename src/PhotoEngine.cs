/*
 * Downloads, checks and installs a fixed set of four files into one folder, and reports progress
 * as JSON status objects through the Changed event. Init runs once to fill the roster of confirmed
 * files from disk, moving in a matching copy from an older folder and hashing only files whose
 * size or write time no longer match engine.json. Start then runs Loop on a background task, which
 * fetches each missing file into a .part file with range resume, hashes it and moves it into
 * place. Pause cancels and awaits that loop, and Remove pauses before deleting anything. The
 * roster set and the speed samples are shared between the loop and callers, so each is used under
 * its own lock.
 */
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace ZaldaLin;

internal sealed class PhotoEngine
{
    internal const string Id = "photo-search";
    internal const int Version = 1;
    private readonly string? _dir;
    internal PhotoEngine(string? dir) { _dir = dir; }
    internal static readonly PhotoEngine Shared = new PhotoEngine(null);
    internal string Dir
    {
        get
        {
            // The folder comes from the constructor argument first, then the environment variable,
            // then the data folder; Shared passes null, so it uses one of the last two.
            string d = _dir
                ?? Environment.GetEnvironmentVariable("KBM_ENGINE_DIR")
                ?? Path.Combine(Program.DataDir, "engines", Id);
            // Created on every read, so callers can write into the returned path straight away.
            Directory.CreateDirectory(d);
            return d;
        }
    }
    /// <summary>
    /// Stays null until every piece is confirmed, so callers cannot open a half-installed file.
    /// </summary>
    internal string? PathOf(string name) => _ready ? Path.Combine(Dir, name) : null;
    private string Final(Piece p) => Path.Combine(Dir, p.Name);
    /// <summary>
    /// Downloads go to this side file and only reach the final name after the hash matches, so a
    /// final name never holds unchecked bytes.
    /// </summary>
    private string Part(Piece p) => Path.Combine(Dir, p.Name + ".part");
    private string RecordFile => Path.Combine(Dir, "engine.json");

    /// <summary>
    /// Bytes is the exact expected length and Sha256 the expected digest in lowercase hex, the form
    /// Sha returns, so the two compare as plain strings.
    /// </summary>
    internal sealed record Piece(string Name, string Url, long Bytes, string Sha256);

    internal static readonly Piece[] Pieces =
    {
        new("clip_image.onnx", "https://downloads.photo-engine.example/kbm-clip-image-1.bin",
            88934143L, "4a2b991b83ed55e99eb1b054c0beff1e2f1112c8281023f19733f00974bd7b4d"),
        new("clip_text.onnx", "https://downloads.photo-engine.example/kbm-clip-text-1.bin",
            60916262L, "19eed744633c597743dd9acd26a000d483cd21959d8416f5cf8b1461160bce12"),
        new("clip_vocab.bin", "https://downloads.photo-engine.example/kbm-clip-vocab-1.bin",
            2103304L, "4d861e499ea1b917f4e7a3ce82b767b0b40e4b60344e966e7259ddf3eef4f15f"),
        new("bpe_simple_vocab_16e6.txt.gz", "https://downloads.photo-engine.example/kbm-clip-bpe-1.bin",
            1356917L, "924691ac288e54409236115652ad4aa250f48203de50a9e4722a6ecd48d6804a"),
    };

    // KBM_ENGINE_BASE, when set, takes the place of the download origin in every address.
    private string Url(Piece p)
    {
        string? b = Environment.GetEnvironmentVariable("KBM_ENGINE_BASE");
        // Only the fixed origin prefix is swapped, so the rest of each path is kept after the new
        // base.
        return string.IsNullOrEmpty(b) ? p.Url : p.Url.Replace("https://downloads.photo-engine.example/", b);
    }
    /// <summary>
    /// With the four sizes above this is 153,310,626 bytes, the denominator of every progress
    /// figure.
    /// </summary>
    internal static readonly long Total = Pieces.Sum(p => p.Bytes);
    /// <summary>
    /// Seconds to wait before each retry of a failing download; eight entries, so the ninth failure
    /// in a row ends the install.
    /// </summary>
    private static readonly double[] Backoff = { 2, 4, 8, 15, 30, 45, 60, 90 };

    private JsonObject LoadRecord()
    {
        try
        {
            // A record written with another version, or one that fails to parse or read, is
            // replaced by an empty one, so every file is hashed again on that start.
            if (File.Exists(RecordFile) && JsonNode.Parse(File.ReadAllText(RecordFile)) is JsonObject rec
                && rec["version"]?.GetValue<int>() == Version)
                return rec;
        }
        catch (Exception e) { Log.Write("engine.json: " + e.Message); }
        // Callers add entries to this and must pass it to SaveRecord themselves.
        return new JsonObject { ["version"] = Version, ["files"] = new JsonObject() };
    }

    // Written to a temporary file beside it, then moved over it.
    private void SaveRecord(JsonObject rec)
    {
        try
        {
            string tmp = RecordFile + ".tmp";
            File.WriteAllText(tmp, rec.ToJsonString());
            // Overwriting in one move means a crash leaves either the old record or the new one,
            // never a half-written file.
            File.Move(tmp, RecordFile, true);
        }
        catch (Exception e) { Log.Write("save engine.json: " + e.Message); }
    }

    private static void Remember(JsonObject rec, Piece p, string file)
    {
        var fi = new FileInfo(file);
        if (rec["files"] is not JsonObject files)
            rec["files"] = files = new JsonObject();
        // Stores the expected hash, not a computed one; every caller has already matched the file
        // against it or is about to trust it only because it did.
        files[p.Name] = new JsonObject { ["size"] = fi.Length, ["date"] = fi.LastWriteTimeUtc.Ticks, ["sha256"] = p.Sha256 };
    }

    // Size and write time match what was recorded together with the expected hash, so a start
    // need not hash a file that was already checked.
    private static bool Trusted(JsonObject rec, Piece p, string file)
    {
        // A piece with no entry is never trusted and must be hashed.
        if (rec["files"]?[p.Name] is not JsonObject r) return false;
        try
        {
            var fi = new FileInfo(file);
            // Ticks change whenever the file is rewritten, so any write after the check forces a
            // fresh hash.
            return r["size"]?.GetValue<long>() == fi.Length
                && r["date"]?.GetValue<long>() == fi.LastWriteTimeUtc.Ticks
                && r["sha256"]?.ToString() == p.Sha256;
        }
        catch (Exception) { return false; }
    }

    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private Task? _init;
    /// <summary>
    /// Volatile because the loop sets it and other threads read it without the gate.
    /// </summary>
    private volatile bool _ready;
    internal bool Ready => _ready;
    internal string State { get; private set; } = "none";
    internal string Reason { get; private set; } = "";
    /// <summary>
    /// Names of pieces confirmed by hash or by the record; read and written only under its own
    /// lock.
    /// </summary>
    private readonly HashSet<string> _ok = new();
    // Speed over the last few seconds, not since start: if the connection is lost and comes back
    // after ten minutes, the panel shows what the network does now.
    private readonly Queue<(long t, long have)> _samples = new();
    private long _have;
    private double _speed;
    private double _wait;
    /// <summary>
    /// Bytes needed and bytes free, filled only when the install stops for lack of space.
    /// </summary>
    private long _need, _free;
    /// <summary>
    /// Tick of the last Changed raise, read and written with Interlocked because Tell runs on
    /// several threads.
    /// </summary>
    private long _lastTell;

    internal event Action<JsonObject>? Changed;
    internal event Action? BecameReady;

    private static long SizeOf(string f)
    {
        // A missing or unreadable file counts as zero bytes, which the callers treat as nothing
        // downloaded yet.
        try { return File.Exists(f) ? new FileInfo(f).Length : 0; }
        catch (Exception) { return 0; }
    }

    // Confirmed pieces count whole; the rest count how far their partial file has come.
    private long Have()
    {
        long got = 0;
        lock (_ok) foreach (Piece p in Pieces)
            got += _ok.Contains(p.Name) ? p.Bytes : Math.Min(p.Bytes, SizeOf(Part(p)));
        return got;
    }

    // Fills the roster from what is already on disk, once; later calls share the same task.
    internal Task Init() { lock (_gate) return _init ??= Task.Run(InitCore); }

    private void InitCore()
    {
        try
        {
            JsonObject rec = LoadRecord();
            bool moved = Adopt(rec);
            foreach (Piece p in Pieces)
            {
                string final = Final(p);
                long size = SizeOf(final);
                // If the size matches and the record vouches for it, the file is accepted without
                // reading it.
                if (size == p.Bytes && Trusted(rec, p, final)) { lock (_ok) _ok.Add(p.Name); continue; }   // confirmed on an earlier start: no hash read
                if (size == p.Bytes)
                {
                    SetState("checking");
                    // Runs with no cancellation, so a start-up check of a full file always
                    // completes.
                    if (Sha(final, CancellationToken.None) == p.Sha256)
                    {
                        lock (_ok) _ok.Add(p.Name);
                        Remember(rec, p, final);
                        continue;
                    }
                    Log.Write("engine: " + p.Name + " in place but not right, removed");
                }
                // Anything left at the final name here is wrong, either in length or in hash, so
                // it goes.
                if (File.Exists(final)) TryDelete(final);
                // An oversized partial can never be resumed, so it is dropped; a shorter one is
                // kept for range resume.
                if (SizeOf(Part(p)) > p.Bytes) TryDelete(Part(p));
            }
            SaveRecord(rec);
            _have = Have();
            bool all;
            lock (_ok) all = Pieces.All(p => _ok.Contains(p.Name));
            _ready = all;
            // paused means some bytes exist and Start can continue; none means nothing was
            // downloaded.
            SetState(all ? "ready" : _have > 0 ? "paused" : "none");
            if (all) BecameReady?.Invoke();
            else if (moved && Total - _have <= 16_000_000L) Start();    // only a little was left after moving the older copy
        }
        catch (Exception e) { Log.Write("engine start: " + e); SetState(Have() > 0 ? "paused" : "none"); }
    }

    // Only when no folder was given: a copy left in the older "models" folder is moved into place
    // if its size and hash are right and nothing is in place yet; everything else there is removed.
    // Called only while the roster is still being filled, so two readers never touch the record
    // at the same time.
    private bool Adopt(JsonObject rec)
    {
        bool moved = false;
        string old = Path.Combine(Program.DataDir, "models");
        // A given folder means a separate install, which must not take files from the shared data
        // folder.
        if (_dir is not null || !Directory.Exists(old)) return false;
        foreach (Piece p in Pieces)
        {
            string src = Path.Combine(old, p.Name);
            try
            {
                if (!File.Exists(src)) continue;
                // An existing final file wins; the older copy is then deleted below.
                if (!File.Exists(Final(p)) && SizeOf(src) == p.Bytes)
                {
                    SetState("checking");
                    if (Sha(src, CancellationToken.None) == p.Sha256)
                    {
                        // Overwrite is set so a stale file appearing at the destination does not
                        // fail the move.
                        File.Move(src, Final(p), true);
                        Remember(rec, p, Final(p));
                        lock (_ok) _ok.Add(p.Name);
                        moved = true;
                        Log.Write("engine: " + p.Name + " moved from the older version's copy");
                        continue;
                    }
                }
                TryDelete(src);
            }
            catch (Exception e) { Log.Write("engine adopt " + p.Name + ": " + e.Message); }
        }
        try
        {
            // Leftover partials there are never resumed, and the folder is removed only once it is
            // empty.
            foreach (string f in Directory.EnumerateFiles(old, "*.part")) TryDelete(f);
            if (!Directory.EnumerateFileSystemEntries(old).Any()) Directory.Delete(old);
        }
        catch (Exception) { }
        return moved;
    }

    internal void Start()
    {
        // _cts is the marker and is only written under the gate.
        CancellationTokenSource cts;
        lock (_gate)
        {
            // Nothing to do once installed, and a non-null _cts means a loop is already running.
            if (_ready || _cts is not null) return;
            _cts = cts = new CancellationTokenSource();
            Reason = "";
            SetState("starting");
            // cts is captured so the loop's finally can tell whether the marker still belongs to
            // it.
            _loop = Task.Run(() => Loop(cts));
        }
    }

    internal async Task Pause()
    {
        Task? l;
        // Cancel under the gate, then await outside it, because the loop's finally takes the gate
        // too.
        lock (_gate) { _cts?.Cancel(); l = _loop; }
        if (l is not null) try { await l; } catch (Exception) { }
        // A ready engine keeps its state; otherwise progress is re-measured from disk.
        if (!_ready) { _have = Have(); SetState(_have > 0 ? "paused" : "none"); }
    }

    // Deleting tolerates missing files, repeating the remove is harmless, and so is an
    // install that was never started.
    internal async Task Remove()
    {
        // Pausing first stops the loop from writing or moving files while they are deleted.
        await Pause();
        bool was = _ready; _ready = false;
        // Unloaded before the deletes so the loaded files are released first.
        Clip.Shared.Unload();
        foreach (Piece p in Pieces) { TryDelete(Final(p)); TryDelete(Part(p)); }
        TryDelete(RecordFile);
        lock (_ok) _ok.Clear();
        _have = 0; Reason = ""; SetState("none");
        if (was) Log.Write("engine: removed");
    }

    // May be raised from the loop task: it does not build WebView messages, so the view
    // must hop to its UI thread itself before handing them on.
    internal JsonObject Status() => new() { ["id"] = Id, ["state"] = State, ["ready"] = _ready,
        ["have"] = _have, ["total"] = Total, ["speed"] = Math.Round(_speed), ["wait"] = _wait,
        ["reason"] = Reason, ["need"] = _need, ["free"] = _free };

    /// <summary>
    /// State changes always go out, bypassing the 300 ms throttle.
    /// </summary>
    private void SetState(string s) { State = s; Tell(true); }

    private void Tell(bool force)
    {
        long now = Environment.TickCount64;
        // Progress updates are sent at most once every 300 ms; forced ones always pass.
        if (!force && now - Interlocked.Read(ref _lastTell) < 300) return;
        Interlocked.Exchange(ref _lastTell, now);
        // A failing listener is logged so it cannot end the download.
        try { Changed?.Invoke(Status()); } catch (Exception e) { Log.Write("engine tell: " + e.Message); }
    }

    private async Task Loop(CancellationTokenSource cts)
    {
        CancellationToken ct = cts.Token;
        int attempts = 0;
        var retried = new HashSet<string>();   // at most one new download per file; a second bad copy ends the install with reason "check"
        lock (_samples) _samples.Clear();
        _speed = 0;
        try
        {
            // Waits for the roster, so Start may be called before Init finishes.
            await Init();
            ct.ThrowIfCancellationRequested();
            _have = Have();
            // Too little free space stops at once, with the numbers needed and available.
            long left = Total - _have, free = FreeBytes();
            // A free value of -1 means unknown and skips the check. With nothing yet downloaded,
            // left is 153,310,626 and need becomes 168,641,688, ten percent above it.
            if (free >= 0 && free < (long)(left * 1.1)) { _need = (long)(left * 1.1); _free = free; Reason = "space"; SetState("error"); return; }
            // No overall timeout, since one file may take minutes; Fetch sets its own per-read
            // deadline instead.
            using var http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(20), AutomaticDecompression = System.Net.DecompressionMethods.None }) { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZaldaLin/" + Program.Product.Version + " (Windows)");

            foreach (Piece p in Pieces)
            {
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    lock (_ok) if (_ok.Contains(p.Name)) break;
                    // Size before this attempt, used after a failure to see whether the attempt
                    // made progress.
                    long before = SizeOf(Part(p));
                    try
                    {
                        long have = SizeOf(Part(p));
                        if (have > p.Bytes) { TryDelete(Part(p)); continue; }   // longer than the piece: start it over
                        // After a fetch the loop comes round again, and the next pass measures the
                        // part to decide whether to hash it.
                        if (have < p.Bytes) { if (State != "downloading") SetState("downloading"); await Fetch(http, p, have, ct); attempts = 0; continue; }
                        SetState("checking");
                        // Hashing runs on the pool and can be cancelled between 1 MiB blocks by
                        // Pause.
                        string got = await Task.Run(() => Sha(Part(p), ct), ct);
                        if (got != p.Sha256)
                        {
                            // The length is right but the bytes are not: download it once more.
                            TryDelete(Part(p));
                            _have = Have();
                            if (retried.Add(p.Name)) { HashRetries++; Log.Write("engine: " + p.Name + " arrived wrong, downloading it again"); continue; }
                            Log.Write("engine: " + p.Name + " arrived wrong twice");
                            Reason = "check"; SetState("error"); return;
                        }
                        // The record is reloaded from disk rather than kept, then saved after
                        // every piece so a crash loses at most the current file's entry.
                        File.Move(Part(p), Final(p), true);
                        JsonObject rec = LoadRecord();
                        Remember(rec, p, Final(p));
                        SaveRecord(rec);
                        lock (_ok) _ok.Add(p.Name);
                        attempts = 0;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception e) when (DiskFull(e))
                    {
                        Log.Write("engine: disk full: " + e.Message);
                        _need = (long)((Total - Have()) * 1.1); _free = Math.Max(0, FreeBytes()); Reason = "space"; SetState("error"); return;
                    }
                    catch (Exception e)
                    {
                        // An attempt that added at least 1,000,000 bytes resets the count, so a
                        // slow but moving link never runs out of retries.
                        if (SizeOf(Part(p)) - before >= 1_000_000L) attempts = 0;
                        attempts++; Retries++;
                        Log.Write($"engine: {p.Name}: {e.GetType().Name}: {e.Message} (attempt {attempts})");
                        if (attempts > Backoff.Length) { Reason = "net"; SetState("error"); return; }
                        // For example, the third failure in a row waits 8 seconds; all eight waits
                        // add up to 254 seconds before the install gives up.
                        _wait = Backoff[attempts - 1]; SetState("retrying");
                        await Task.Delay(TimeSpan.FromSeconds(_wait), ct);
                        // Speed samples from before the wait would show a falsely low rate, so
                        // they are dropped.
                        lock (_samples) _samples.Clear(); _speed = 0; SetState("downloading");
                        continue;
                    }
                }
            }
            _have = Total; _ready = true; SetState("ready"); Log.Write("engine: installed");
            try { BecameReady?.Invoke(); } catch (Exception e) { Log.Write("engine ready: " + e.Message); }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e) { Log.Write("engine: " + e); Reason = "net"; SetState("error"); }
        finally
        {
            // Clears the marker so Start can run again, but only if it still belongs to this run.
            lock (_gate) { if (_cts == cts) { _cts = null; _loop = null; } }
            cts.Dispose();
        }
    }

    private async Task Fetch(HttpClient http, Piece p, long have, CancellationToken ct)
    {
        // Linked to the caller's token so Pause still cancels, while the deadline can end the
        // attempt alone.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // No answer within 45 seconds, for the headers or for any read, ends the attempt.
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        using var req = new HttpRequestMessage(HttpMethod.Get, Url(p));
        if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
        using HttpResponseMessage rsp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        // The server does not accept the offset, so the partial is dropped and the next pass
        // starts at zero.
        if (have > 0 && rsp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        { TryDelete(Part(p)); throw new IOException("range refused, starting this file again"); }
        if (!rsp.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + (int)rsp.StatusCode);
        bool ranged = have > 0 && rsp.StatusCode == System.Net.HttpStatusCode.PartialContent;
        // A partial answer starting at another offset would corrupt the file when appended.
        if (ranged && rsp.Content.Headers.ContentRange?.From != have)
        { TryDelete(Part(p)); throw new IOException("the server answered another range, starting this file again"); }
        if (ranged) RangeResumes++; else have = 0;   // a 200 answer restarts the file from zero: start it in a fresh one
        long baseHave = 0;
        // Progress for the other pieces is counted once here, so each read adds only this file's
        // bytes to report overall progress.
        lock (_ok) foreach (Piece o in Pieces) if (o != p) baseHave += _ok.Contains(o.Name) ? o.Bytes : Math.Min(o.Bytes, SizeOf(Part(o)));
        using Stream stream = await rsp.Content.ReadAsStreamAsync(deadline.Token);
        // Create truncates the part when the server sent the whole file, matching have reset to
        // zero.
        await using var fs = new FileStream(Part(p), ranged ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16);
        var buf = new byte[1 << 16];
        while (true)
        {
            // Re-armed before each read, so the 45 seconds apply to each read rather than to the
            // whole file.
            deadline.CancelAfter(TimeSpan.FromSeconds(45));
            int n = await stream.ReadAsync(buf, deadline.Token);
            if (n == 0) break;
            await fs.WriteAsync(buf.AsMemory(0, n), deadline.Token);
            have += n;
            if (TestCutAt > 0 && baseHave + have >= TestCutAt) { TestCutAt = 0; throw new IOException("test: the connection was cut"); }
            Progress(baseHave + have);
        }
        // A short body is a failure that the loop retries with a range from where it stopped.
        if (have < p.Bytes) throw new IOException($"the connection closed at {have} of {p.Bytes}");
    }

    private void Progress(long have)
    {
        _have = have;
        long now = Environment.TickCount64;
        lock (_samples)
        {
            _samples.Enqueue((now, have));
            while (_samples.Count > 2 && now - _samples.Peek().t > 6000) _samples.Dequeue();
            var (t0, h0) = _samples.Peek();
            // The rate is set once the oldest sample is at least 1.5 s old; for example 4,000,000
            // bytes over 2,000 ms gives 2,000,000 bytes per second.
            if (now - t0 >= 1500) _speed = (have - h0) * 1000.0 / (now - t0);
        }
        Tell(false);
    }

    // KBM_TEST_FREE lets a test name the free space instead of filling a disk.
    private long FreeBytes()
    {
        // Any value that parses as a long wins, including negatives, which then skip the space
        // check.
        if (long.TryParse(Environment.GetEnvironmentVariable("KBM_TEST_FREE"), out long f)) return f;
        // -1 tells callers the free space is unknown.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir))!).AvailableFreeSpace; }
        catch (Exception) { return -1; }
    }

    // Windows reports a full disk as ERROR_HANDLE_DISK_FULL (39) or ERROR_DISK_FULL (112).
    private static bool DiskFull(Exception e) => e is IOException
        && (e.HResult & 0xFFFF) is 39 or 112;

    private static string Sha(string file, CancellationToken ct)
    {
        using var h = SHA256.Create();
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        var buf = new byte[1 << 20]; int n;
        // Cancellation is checked once per 1 MiB block.
        while ((n = fs.Read(buf, 0, buf.Length)) > 0) { ct.ThrowIfCancellationRequested(); h.TransformBlock(buf, 0, n, null, 0); }
        h.TransformFinalBlock(buf, 0, 0);
        // Lowercase hex, matching the form of the expected hashes in Pieces.
        return Convert.ToHexString(h.Hash!).ToLowerInvariant();
    }

    /// <summary>
    /// A delete that fails is logged and ignored, so cleanup never stops a remove or a retry.
    /// </summary>
    private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch (Exception e) { Log.Write("engine delete: " + e.Message); } }


    /// <summary>
    /// Zero turns it off; it resets to zero after firing, so the cut happens once.
    /// </summary>
    internal long TestCutAt;   // the test may cut the connection once mid-file to lock range resume
    /// <summary>
    /// Counters of resumed ranges, redownloads after a bad hash, and failed attempts, raised by the
    /// loop and Fetch.
    /// </summary>
    internal int RangeResumes, HashRetries, Retries;
}
