/*
 * Every test calls WithWindow, which posts the creation of a MainForm to the single UI thread held
 * by UiThread. It waits for the form's Loaded task, runs the test's steps, and closes the window.
 * Steps drive the page through form.Eval, which returns its result as JSON text: Text unwraps
 * strings, Until polls an expression until it passes, and Kept polls Store until the back end has
 * saved what the page asked. An exception thrown on the UI thread is stored and rethrown on the
 * test's thread.
 */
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
        // Picture makes 160×120 noise JPEGs, so each file decodes to a known width.
        foreach (var name in new[] { "red-one.jpg", "blue-two.jpg", "green-three.jpg" }) Picture(Path.Combine(dir, name));

        await WithWindow(new() { dir }, async form =>
        {
            await form.Eval("KB.go('pc')");
            // The names are sorted in the page, so the result can be compared however the tiles
            // are laid out.
            var names = await Until(form, "JSON.stringify([...document.querySelectorAll('#grid .tile')].map(t => t.dataset.name).sort())",
                s => s.Contains("red-one.jpg") && s.Contains("blue-two.jpg") && s.Contains("green-three.jpg"));
            Assert.Contains("green-three.jpg", names);

            // Without the engine, words find names, with the hint to download it.
            await form.Eval("KB.search('blue')");
            // The name of the first tile and the tile count are joined as "name|count", so one
            // string shows which tile leads and how many there are.
            var first = await Until(form, "document.querySelector('#grid .tile')?.dataset.name + '|' + document.querySelectorAll('#grid .tile').length", s => s.Contains("blue-two.jpg|1"));
            Assert.Contains("blue-two.jpg|1", first);
            // The expression gives an empty string while engNote is hidden, so the hint's text
            // counts only when it is shown.
            Assert.Contains("download photo search by words", Text(await form.Eval("document.getElementById('engNote').hidden ? '' : document.getElementById('engNote').textContent")));
        });
    }

    [Fact]
    public async Task AWebSearchStreamsInFromTheSitesAndExplicitWordsAreRefused()
    {
        await WithWindow(new(), async form =>
        {
            await form.Eval("KB.go('web'); KB.search('pickles no jar')");
            // Eval returns the JSON of a JSON string, so quotes inside it arrive escaped, which is
            // why the test looks for \"busy\":false. Text unwraps the string before it is parsed.
            // The wait allows 60 s for the search to finish with at least one hit.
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
        // Init and then Remove make the engine start out not installed, so the card offers
        // Download.
        await engine.Init();
        await engine.Remove();
        await WithWindow(new(), async form =>
        {
            await form.Eval("KB.engineOpen()");
            Assert.Contains("Download", Text(await form.Eval("document.querySelector('#engCard .primary').textContent")));
            Assert.Equal("false", await form.Eval("document.getElementById('engDot').hidden"));
            await form.Eval("document.querySelector('#engCard .primary').click()");

            // The pieces served are the right size with other bytes: the download runs and ends in
            // the hash check's error.
            var lines = new List<string>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Records each distinct engLine text every 100 ms for up to 180 s. It stops once the
            // engine is in error and the last line shown mentions "did not pass", so both the
            // progress and checking lines get caught on the way.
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

    [Fact]
    public async Task DoubleClickingAPictureOpensItInTheViewerFromItsRootsHost()
    {
        var dir = Path.Combine(TestEnv.Root, "screen-viewer");
        Directory.CreateDirectory(dir);
        Picture(Path.Combine(dir, "viewed one.jpg"));

        await WithWindow(new() { dir }, async form =>
        {
            await form.Eval("KB.go('pc')");
            const string tile = "document.querySelector('#grid .tile[data-name=\"viewed one.jpg\"]')";
            await Until(form, tile + " != null", s => s == "true");
            await form.Eval(tile + ".dispatchEvent(new MouseEvent('dblclick', {bubbles: true}))");
            // The expression gives "src|naturalWidth" of the viewer's image. Because Eval's result
            // is a JSON string, a passing result ends in |160 followed by a closing quote. 160 is
            // Picture's width, so a match means the image really decoded.
            var shown = await Until(form, "(i => i ? i.src + '|' + i.naturalWidth : '')(document.querySelector('#vStage img'))", s => s.EndsWith("|160\""));
            // The space in the file name arrives escaped as %20, and the only test root is served
            // from host root0.zaldalin.
            Assert.Equal("https://root0.zaldalin/viewed%20one.jpg|160", Text(shown));
            Assert.Equal("false", await form.Eval("document.getElementById('viewer').hidden"));

            await form.Eval("document.getElementById('vClose').click()");
            Assert.Equal("true", await form.Eval("document.getElementById('viewer').hidden"));
        });
    }

    [Fact]
    public async Task AnAddedFolderIsKeptAndThisPcListsItsPictures()
    {
        var dir = Path.Combine(TestEnv.Root, "screen-added");
        Directory.CreateDirectory(dir);
        Picture(Path.Combine(dir, "added-one.jpg"));

        // No test folders: the window scans the program's own, as a user's would.
        await WithWindow(null, async form =>
        {
            // JsonValue.Create(...).ToJsonString() quotes and escapes the folder path into a valid
            // JS string literal. The doubled braces are literal braces in the interpolated C#
            // string.
            await form.Eval($"window.chrome.webview.postMessage({{op: 'addFolder', rid: 1, path: {JsonValue.Create(dir).ToJsonString()}}})");
            // The message only asks the back end, so Kept waits up to 5 s for Store to list the
            // folder.
            Assert.Contains(dir, await Kept(() => Store.ExtraFolders().Contains(dir), Store.ExtraFolders));

            await form.Eval("KB.go('pc')");
            Assert.Contains("added-one.jpg", await Until(form, "JSON.stringify([...document.querySelectorAll('#grid .tile')].map(t => t.dataset.name))", s => s.Contains("added-one.jpg")));
        });
    }

    [Fact]
    public async Task LanguageSchemeAndTileSizeReachThePageAndAreKept()
    {
        // Settings are read back from Store, to prove they were kept and not only shown on the
        // page.
        string? Setting(string key) => Store.Settings()[key]?.ToString();
        try
        {
            await WithWindow(new(), async form =>
            {
                await form.Eval("KB.setLang('ar')");
                Assert.Equal("rtl", Text(await form.Eval("document.documentElement.dir")));
                Assert.Equal("الويب", Text(await form.Eval("document.querySelector('#tabs button[data-view=web]').textContent")));
                Assert.Equal("ar", await Kept(() => Setting("lang") == "ar", () => Setting("lang")));

                form.SetScheme("dark");
                Assert.Equal("true", await Until(form, "matchMedia('(prefers-color-scheme: dark)').matches", s => s == "true"));
                Assert.Equal("dark", Setting("scheme"));

                var before = int.Parse(await form.Eval("KB.tile()"));
                // Ctrl with an upward wheel (negative deltaY) is expected to enlarge the tiles.
                await form.Eval("document.getElementById('grid').dispatchEvent(new WheelEvent('wheel', {ctrlKey: true, deltaY: -300, bubbles: true, cancelable: true}))");
                var after = int.Parse(await form.Eval("KB.tile()"));
                Assert.True(after > before, $"{before} -> {after}");
                Assert.Equal(after.ToString(), await Kept(() => Setting("tile") == after.ToString(), () => Setting("tile")));
            });
        }
        finally
        {
            // Language and scheme are put back even when the test fails, so later windows open in
            // English with the automatic scheme.
            Store.Set("lang", "en");
            Store.Set("scheme", "auto");
        }
    }

    [Fact]
    public async Task TheFontsViewListsThisPcsAndGooglesFontsAndATypedNameNarrowsThem()
    {
        await WithWindow(new(), async form =>
        {
            await form.Eval("KB.go('fonts')");
            // Each source button shows "…" until its count is known, so the wait, of up to 60 s,
            // ends when both counts have loaded.
            var counts = Text(await Until(form, "[...document.querySelectorAll('.fsrc button')].map(b => b.textContent).join('|')", s => !Text(s).Contains("…"), 60));
            Assert.Matches(@"^On this PC \([1-9]\d*\)\|Google Fonts \([1-9]\d*\)$", counts);

            const string names = "JSON.stringify([...document.querySelectorAll('#fontList .fname')].map(e => e.textContent))";
            // requestSubmit fires the form's submit event, and so the page's handler, which
            // form.submit() would skip.
            await form.Eval("document.getElementById('q').value = 'dejavu'; document.getElementById('qForm').requestSubmit()");
            foreach (var source in new[] { "pc", "google" })
            {
                await form.Eval($"document.querySelector('.fsrc button[data-src={source}]').click()");
                var list = JsonNode.Parse(Text(await form.Eval(names)))!.AsArray().Select(n => n!.ToString()).ToList();
                Assert.Contains("DejaVu Sans", list);
                Assert.All(list, n => Assert.Contains("dejavu", n.ToLowerInvariant()));
            }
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
            // Reading Handle creates the control's window on this thread, so BeginInvoke on it
            // later runs its work here.
            marshal = new Control();
            _ = marshal.Handle;
            // The event is set only after marshal is assigned, so the ready.Wait() below never
            // returns a null control.
            ready.Set();
            // Application.Run with no form keeps the message loop going for the whole run.
            // IsBackground lets the process end without stopping it.
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal!;
    });

    /// <summary>Runs the steps in a real window on the UI thread, then closes it. Without roots it scans the program's own folders.</summary>
    static async Task WithWindow(List<string>? roots, Func<MainForm, Task> steps)
    {
        Exception? failure = null;
        var closed = new TaskCompletionSource<bool>();
        // BeginInvoke only posts the work. The test thread waits on the closed task instead.
        UiThread.Value.BeginInvoke(new Action(() =>
        {
            var form = new MainForm { TestRoots = roots };
            form.Shown += async (_, _) =>
            {
                try
                {
                    // Loaded is completed by the form once the page is up. If 60 s pass first, the
                    // failure is recorded and the window still closes.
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
        // After five minutes without FormClosed the assert below fails rather than hanging the
        // run.
        await Task.WhenAny(closed.Task, Task.Delay(TimeSpan.FromMinutes(5)));
        Assert.True(closed.Task.IsCompleted, "the window did not close");
        // Capture and rethrow keep the UI thread's stack trace in the test's failure.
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

    /// <summary>Waits until the back end has done what the page asked, or gives what it has after five seconds.</summary>
    static async Task<T> Kept<T>(Func<bool> done, Func<T> got)
    {
        // Checks up to 50 times, 100 ms apart, which is five seconds at most.
        for (int i = 0; i < 50 && !done(); i++) await Task.Delay(100);
        return got();
    }

    /// <summary>
    /// A JSON string such as "\"rtl\"" becomes rtl. Other values, such as "false" or a number, come
    /// back unchanged.
    /// </summary>
    static string Text(string json) => JsonNode.Parse(json) is JsonValue v && v.TryGetValue<string>(out var s) ? s : json;

    static void Picture(string path)
    {
        // Seeding with the path's length makes the same path give the same noise each run.
        var random = new Random(path.Length);
        using var bmp = new Bitmap(160, 120);
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                bmp.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
    }
}
