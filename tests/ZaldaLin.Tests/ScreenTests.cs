using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;

// The window, the library and the engine are each one per process: tests that use them take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaldaLin.Tests;

/// <summary>
/// The page's jobs through the real window: MainForm on an STA thread, the page in the WebView2
/// stand-in, the outside sites and the engine's download from the stand-in server.
/// </summary>
public class ScreenTests
{
    [Fact]
    public async Task ThisPcShowsTheTestFoldersPictures()
    {
        var dir = Path.Combine(TestEnv.Root, "screen-pictures");
        Directory.CreateDirectory(dir);
        foreach (var name in new[] { "red-one.jpg", "blue-two.jpg", "green-three.jpg" }) Picture(Path.Combine(dir, name));

        await WithWindow(new() { dir }, async form =>
        {
            await form.Eval("KB.go('pc')");
            var names = await Until(form, "JSON.stringify([...document.querySelectorAll('#grid .tile')].map(t => t.dataset.name).sort())",
                s => s.Contains("red-one.jpg") && s.Contains("blue-two.jpg") && s.Contains("green-three.jpg"));
            Assert.Contains("green-three.jpg", names);

            // Without the engine, words find names, with the hint to download it.
            await form.Eval("KB.search('blue')");
            var first = await Until(form, "document.querySelector('#grid .tile')?.dataset.name + '|' + document.querySelectorAll('#grid .tile').length", s => s.Contains("blue-two.jpg|1"));
            Assert.Contains("blue-two.jpg|1", first);
            Assert.Contains("download photo search by words", Text(await form.Eval("document.getElementById('engNote').hidden ? '' : document.getElementById('engNote').textContent")));
        });
    }

    [Fact]
    public async Task AWebSearchStreamsInFromTheSitesAndExplicitWordsAreRefused()
    {
        await WithWindow(null, async form =>
        {
            await form.Eval("KB.go('web'); KB.search('pickles no jar')");
            var state = JsonNode.Parse(Text(await Until(form, "JSON.stringify(KB.state())", s => s.Contains("\\\"busy\\\":false") && !s.Contains("\\\"n\\\":0"), 60)))!;
            Assert.True((int)state["n"]! > 0);
            Assert.True(state["by"]!.AsObject().Count >= 2, "hits from more than one site: " + state.ToJsonString());
            // "no jar" leaves out every result named jar.
            Assert.Equal("0", await form.Eval("[...document.querySelectorAll('#grid .tile')].filter(e => /\\bjars?\\b/i.test(e.dataset.name)).length"));

            await form.Eval("KB.search('nude beach')");
            var refused = await Until(form, "document.getElementById('empty').textContent", s => s.Contains("explicit"));
            Assert.Contains("explicit", refused);
            Assert.Equal("0", await form.Eval("document.querySelectorAll('#grid .tile').length"));
        });
    }

    [Fact]
    public async Task TheEnginesWindowFollowsTheDownloadToTheCheckError()
    {
        var engine = PhotoEngine.Shared;
        await engine.Init();
        await engine.Remove();
        await WithWindow(null, async form =>
        {
            await form.Eval("KB.engineOpen()");
            Assert.Contains("Download", Text(await form.Eval("document.querySelector('#engCard .primary').textContent")));
            Assert.Equal("false", await form.Eval("document.getElementById('engDot').hidden"));
            await form.Eval("document.querySelector('#engCard .primary').click()");

            // The pieces served are the right size with other bytes: the download runs and ends in
            // the hash check's error.
            var lines = new List<string>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < 180 && !(engine.State == "error" && lines.LastOrDefault()?.Contains("did not pass") == true))
            {
                var line = Text(await form.Eval("document.getElementById('engLine').textContent"));
                if (lines.LastOrDefault() != line) lines.Add(line);
                await Task.Delay(100);
            }
            Assert.Contains(lines, l => l.Contains(" MB of 153 MB"));
            Assert.Contains(lines, l => l.StartsWith("Checking"));
            Assert.Equal("check", engine.Reason);
            Assert.Contains("did not pass their check", lines.Last());
            Assert.Equal("Not installed", Text(await form.Eval("document.getElementById('engTag').textContent")));
            Assert.Equal("Try again", Text(await form.Eval("document.querySelector('#engCard .primary').textContent")));
        });
    }

    /// <summary>
    /// One STA thread with its message loop for every window of the run: Mono's Windows Forms keeps
    /// to the thread that started it.
    /// </summary>
    static readonly Lazy<Control> UiThread = new(() =>
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            marshal = new Control();
            _ = marshal.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal!;
    });

    /// <summary>Runs the steps in a real window on the UI thread, then closes it.</summary>
    static async Task WithWindow(List<string>? roots, Func<MainForm, Task> steps)
    {
        Exception? failure = null;
        var closed = new TaskCompletionSource<bool>();
        UiThread.Value.BeginInvoke(new Action(() =>
        {
            var form = new MainForm { TestRoots = roots ?? new() { Directory.CreateDirectory(Path.Combine(TestEnv.Root, "no-pictures")).FullName } };
            form.Shown += async (_, _) =>
            {
                try
                {
                    if (await Task.WhenAny(form.Loaded.Task, Task.Delay(60000)) != form.Loaded.Task)
                        throw new TimeoutException("the page did not come up");
                    await steps(form);
                }
                catch (Exception ex) { failure = ex; }
                finally { form.Close(); }
            };
            form.FormClosed += (_, _) => { form.Dispose(); closed.TrySetResult(true); };
            form.Show();
        }));
        await Task.WhenAny(closed.Task, Task.Delay(TimeSpan.FromMinutes(5)));
        Assert.True(closed.Task.IsCompleted, "the window did not close");
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Evaluates until the result passes, or gives the last result after the time is up.</summary>
    static async Task<string> Until(MainForm form, string js, Func<string, bool> ok, double seconds = 30)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        string got;
        while (!ok(got = await form.Eval(js)) && sw.Elapsed.TotalSeconds < seconds) await Task.Delay(200);
        return got;
    }

    static string Text(string json) => JsonNode.Parse(json) is JsonValue v && v.TryGetValue<string>(out var s) ? s : json;

    static void Picture(string path)
    {
        var random = new Random(path.Length);
        using var bmp = new Bitmap(160, 120);
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                bmp.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
    }
}
