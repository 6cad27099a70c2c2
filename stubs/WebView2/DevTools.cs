// Stands in for WebView2's browser process (Microsoft Edge WebView2 Runtime), which is Windows-only:
// one headless Chromium per control, driven over the Chrome DevTools Protocol on one websocket.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Web.WebView2.Core;

internal sealed class DevTools : IDisposable
{
    const string Chromium = "/usr/bin/chromium";
    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    // Every Chromium still running, so the program's end takes them along.
    static readonly HashSet<DevTools> Live = new();

    static DevTools()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            DevTools[] all;
            lock (Live) all = Live.ToArray();
            foreach (var d in all) d.Dispose();
        };
    }

    readonly Process _proc;
    readonly string _dataDir;
    readonly ClientWebSocket _ws = new();
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    readonly object _sendLock = new();
    // ClientWebSocket takes one send at a time; chaining keeps them in call order.
    Task _sendChain = Task.CompletedTask;
    int _lastId;
    int _disposed;

    /// <summary>The page's flat session; page commands carry it.</summary>
    internal string Session { get; private set; } = "";
    /// <summary>The page target's id, which is also its main frame's id.</summary>
    internal string TargetId { get; private set; } = "";
    /// <summary>The page's events (method, params), raised on the reader loop: handlers stay short.</summary>
    internal event Action<string, JsonElement>? Event;

    DevTools(Process proc, string dataDir) { _proc = proc; _dataDir = dataDir; }

    internal static async Task<DevTools> StartAsync(int width, int height)
    {
        var dir = Path.Combine(Path.GetTempPath(), "wv2-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var args = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
                   "--disable-component-update --disable-sync --remote-debugging-port=0 " +
                   // WebView2 leaves Local Network Access checks off, so the page reaches servers on this machine.
                   "--disable-features=LocalNetworkAccessChecks,LocalNetworkAccessChecksWebSockets " +
                   $"--window-size={Math.Max(1, width)},{Math.Max(1, height)} --user-data-dir=\"{dir}\" about:blank";
        var proc = new Process { StartInfo = new ProcessStartInfo(Chromium, args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true } };
        // Its log lines are drained and dropped, so a full pipe never stalls it.
        proc.OutputDataReceived += (_, _) => { };
        proc.ErrorDataReceived += (_, _) => { };
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        var dt = new DevTools(proc, dir);
        lock (Live) Live.Add(dt);
        try
        {
            // Port 0 lets Chromium pick a free port; it writes the port and the browser's path here.
            var portFile = Path.Combine(dir, "DevToolsActivePort");
            string[] lines = [];
            for (var t0 = Environment.TickCount; lines.Length < 2; await Task.Delay(50).ConfigureAwait(false))
            {
                if (proc.HasExited) throw new InvalidOperationException("Chromium ended at start, code " + proc.ExitCode);
                if (Environment.TickCount - t0 > 30000) throw new TimeoutException("Chromium did not open its DevTools port in 30 s");
                try { lines = File.ReadAllLines(portFile).Where(l => l.Length > 0).ToArray(); } catch (IOException) { }
            }
            await dt._ws.ConnectAsync(new Uri($"ws://127.0.0.1:{lines[0]}{lines[1]}"), CancellationToken.None).ConfigureAwait(false);
            _ = Task.Run(dt.ReadLoop);
            var targets = await dt.SendAsync("Target.getTargets", null, browser: true).ConfigureAwait(false);
            dt.TargetId = targets.GetProperty("targetInfos").EnumerateArray()
                .First(t => t.GetProperty("type").GetString() == "page").GetProperty("targetId").GetString()!;
            var attached = await dt.SendAsync("Target.attachToTarget", new { targetId = dt.TargetId, flatten = true }, browser: true).ConfigureAwait(false);
            dt.Session = attached.GetProperty("sessionId").GetString()!;
            return dt;
        }
        catch
        {
            dt.Dispose();
            throw;
        }
    }

    /// <summary>Sends a command (to the page unless <paramref name="browser"/>) and gives its result.</summary>
    internal Task<JsonElement> SendAsync(string method, object? prm, bool browser = false)
    {
        var id = Interlocked.Increment(ref _lastId);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = prm ?? new { }, sessionId = browser ? null : Session }, Json);
        lock (_sendLock)
            _sendChain = _sendChain.ContinueWith(_ => _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap()
                .ContinueWith(t => { if (t.IsFaulted) Fail(id, t.Exception!.GetBaseException()); });
        return tcs.Task;
    }

    /// <summary>Sends a command whose answer nobody waits for.</summary>
    internal void Post(string method, object? prm) =>
        SendAsync(method, prm).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);

    void Fail(int id, Exception e)
    {
        if (_pending.TryRemove(id, out var tcs)) tcs.TrySetException(e);
    }

    async Task ReadLoop()
    {
        var buf = new byte[1 << 16];
        var ms = new MemoryStream();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                ms.SetLength(0);
                WebSocketReceiveResult r;
                do
                {
                    r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                using var doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(ms.GetBuffer(), 0, (int)ms.Length));
                var root = doc.RootElement;
                if (root.TryGetProperty("id", out var idp))
                {
                    if (!_pending.TryRemove(idp.GetInt32(), out var tcs)) continue;
                    if (root.TryGetProperty("error", out var err))
                        tcs.TrySetException(new InvalidOperationException(err.GetProperty("message").GetString()));
                    else
                        tcs.TrySetResult(root.GetProperty("result").Clone());
                }
                else if (root.TryGetProperty("method", out var m) && root.TryGetProperty("sessionId", out var s) && s.GetString() == Session)
                {
                    try { Event?.Invoke(m.GetString()!, root.GetProperty("params")); }
                    catch (Exception e) { Debug.WriteLine("WebView2 stand-in: " + e); }
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or IOException or ObjectDisposedException) { }
        finally
        {
            // Chromium is gone: nobody will answer what is still waiting.
            foreach (var id in _pending.Keys.ToArray()) Fail(id, new InvalidOperationException("Chromium connection closed"));
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        lock (Live) Live.Remove(this);
        try
        {
            // Browser.close lets Chromium take its helper processes down; the kill is the fallback.
            if (_ws.State == WebSocketState.Open)
                SendAsync("Browser.close", null, browser: true).Wait(2000);
        }
        catch (Exception) { }
        try { if (!_proc.WaitForExit(3000)) _proc.Kill(); _proc.WaitForExit(2000); } catch (Exception) { }
        try { _ws.Dispose(); } catch (Exception) { }
        try { Directory.Delete(_dataDir, true); } catch (Exception) { }
    }
}
