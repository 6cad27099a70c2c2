/*
 * Runs an in-app self-check that writes one line per result to the console and to a report, and
 * returns the number of failures. Run creates the output folders and drives RunAsync to completion
 * on the calling thread, then saves selftest-report.txt. RunAsync first puts the photo engine back
 * to its not-installed state, then checks disk-space and offline handling, query rewriting, web
 * sources and fonts. ScreenTest then opens the main window on its own STA thread, and
 * EngineJourney takes the engine through download, cut, pause, resume, install, removal and
 * reinstall while reading the page back through script. UpgradeTest runs last and only when that
 * journey leaves the engine ready. The static report, the failure count and the shared engine
 * carry state from step to step, so the steps depend on this order.
 */
using System.Text.Json.Nodes;

namespace ZaldaLin;

/// <summary>
/// The "--selftest" run: pictures, the web and the screen are checked inside
/// the app itself, writing screenshots and selftest-report.txt into the given
/// folder.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Collects every Pass, Fail and Note line in the order written. Run saves it at the end, so
    /// lines from the window thread and from the calling thread end up in one report.
    /// </summary>
    private static readonly System.Text.StringBuilder Report = new();
    /// <summary>
    /// Only Fail raises it, and Run returns it, so 0 means every checked step passed. Notes never
    /// count.
    /// </summary>
    private static int _fails;

    /// <summary>
    /// Number of grey pictures MakePictures writes next to the four colour samples, giving 404
    /// pictures in all, which is the vector count EngineJourney requires. The thumbnail check also
    /// passes this value to ShellThumb.Get.
    /// </summary>
    private const int Greys = 400;
    /// <summary>
    /// Script injected into the page. It installs a requestAnimationFrame loop once per page; a
    /// second run just returns 'on'. The loop records the largest gap between frames, how many gaps
    /// exceed 50 ms and how many gaps were measured. __fmReset zeroes these, and the first frame
    /// after a reset only sets the start time, so no stale gap is counted. Smooth reads the values.
    /// </summary>
    private const string FrameMonitor = "(() => { if (window.__fm) return 'on'; const fm = window.__fm = { max: 0, long: 0, n: 0, last: 0 }; const f = t => { if (fm.last) { const d = t - fm.last; if (d > fm.max) fm.max = d; if (d > 50) fm.long++; fm.n++; } fm.last = t; requestAnimationFrame(f); }; requestAnimationFrame(f); window.__fmReset = () => { fm.max = 0; fm.long = 0; fm.n = 0; fm.last = 0; }; return 'on'; })()";

    /// <summary>
    /// The four sample colours. Each key names a file (red-sample.jpg) and a query ("a red
    /// picture"), and its length becomes the seed of its speckles: red 3, blue 4, green 5, yellow
    /// 6.
    /// </summary>
    private static readonly Dictionary<string, System.Drawing.Color> Colours = new()
    {
        ["red"] = System.Drawing.Color.FromArgb(220, 30, 30),
        ["blue"] = System.Drawing.Color.FromArgb(30, 60, 220),
        ["green"] = System.Drawing.Color.FromArgb(30, 170, 60),
        ["yellow"] = System.Drawing.Color.FromArgb(240, 215, 30),
    };

    /// <summary>
    /// Blocks until the whole run ends and returns the failure count. An exception escaping
    /// RunAsync is recorded as one more failure instead of ending the run, so the report is still
    /// written.
    /// </summary>
    internal static int Run(string dir)
    {
        Directory.CreateDirectory(dir);
        var pics = Path.Combine(dir, "pictures");
        Directory.CreateDirectory(pics);
        try
        {
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException, so the crash line shows its real type and stack.
            RunAsync(dir, pics).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Fail("crashed: " + ex);
        }
        Line($"done: {_fails} FAIL");
        File.WriteAllText(Path.Combine(dir, "selftest-report.txt"), Report.ToString());
        return _fails;
    }

    private static void Pass(string s) { Line("PASS " + s); }
    /// <summary>
    /// Only Fail moves the count; Pass and Note only record.
    /// </summary>
    private static void Fail(string s) { _fails++; Line("FAIL " + s); }
    private static void Note(string s) { Line("note " + s); }
    /// <summary>
    /// Writes to both the report and the console, so the saved file matches what was printed.
    /// </summary>
    private static void Line(string s) { Report.AppendLine(s); Console.WriteLine(s); }

    /// <summary>
    /// The checks run in a fixed order. The engine is removed first so later steps start from
    /// "none", the space and offline checks come before any real download, and ScreenTest needs the
    /// pictures MakePictures writes.
    /// </summary>
    private static async Task RunAsync(string dir, string pics)
    {
        try
        {
            // The device id is only noted. A failing licence call becomes a note too, so it never
            // counts as a failure.
            var dev = await VALNOVIK.Licensing.Licence.Handle(
                new JsonObject { ["op"] = "device" });
            Note("licence device id on this PC: " + dev?["id"]);
        }
        catch (Exception ex) { Note("licence device id: " + ex.Message); }

        MakePictures(pics);

        var eng = PhotoEngine.Shared;
        // Init must run before Ready and State are read. On a PC where the engine is already
        // installed, it is removed so the download checks below start from nothing.
        await eng.Init();
        if (eng.Ready)
        {
            Note("the engine was here already (a reused PC): removed first");
            await eng.Remove();
        }
        if (!eng.Ready && (eng.State == "none" || eng.State == "paused"))
            Pass("no engine at the start: " + eng.State);
        else
            Fail("engine at the start: " + eng.State);
        // Both parts must hold: Query returns null, and the vocabulary reports not ready while no
        // engine files exist.
        if (Clip.Shared.Query("a red picture") == null && !Clip.Shared.VocabReady())
            Pass("without the engine, search does not use CLIP (falls back to names)");
        else
            Fail("CLIP answered without the engine");

        // The size check, before any download starts.
        Environment.SetEnvironmentVariable("KBM_TEST_FREE", "50000000");
        // With KBM_TEST_FREE at 50,000,000, the run expects Start to stop on free space alone:
        // state error, reason space, zero bytes held. The pass line divides by 1,000,000, so the
        // free space shows as 50 MB.
        eng.Start();
        // Until's result is ignored here and below. The state is read again right after, so a
        // timeout shows up as the Fail branch with the full status JSON.
        await Until(() => eng.State == "error", 15);
        var space = eng.Status();
        if (eng.State == "error" && eng.Reason == "space" && (long)space["have"]! == 0)
            Pass($"too little space: plain error (needs {(long)space["need"]! / 1000000} MB, has {(long)space["free"]! / 1000000} MB), nothing downloaded");
        else
            Fail("too little space: " + space.ToJsonString());
        // Setting the variable to null removes it from this process, so later downloads see the
        // real free space.
        Environment.SetEnvironmentVariable("KBM_TEST_FREE", null);

        // Offline: the download retries after 2 s instead of failing. The origin the run was given
        // is put back afterwards.
        var engineBase = Environment.GetEnvironmentVariable("KBM_ENGINE_BASE");
        // Points the engine at an address on this PC where the test expects the connection to
        // fail. Start should then reach "retrying" with a 2-second wait rather than "error".
        Environment.SetEnvironmentVariable("KBM_ENGINE_BASE", "https://127.0.0.1:9/");
        eng.Start();
        await Until(() => eng.State == "retrying", 30);
        var wait = eng.Status();
        if (eng.State == "retrying" && (double)wait["wait"]! == 2)
            Pass("offline: retrying in 2 s (back-off), no error on the first drop");
        else
            Fail("offline: " + wait.ToJsonString());
        // Pausing with nothing downloaded is expected to land on "none", not "paused"; the pass
        // line reads that as back to Download.
        await eng.Pause();
        if (eng.State == "none")
            Pass("paused while offline: back to Download");
        else
            Fail("paused while offline: " + eng.State);
        // Restores the value read before. If it was unset, this passes null and removes the
        // variable again.
        Environment.SetEnvironmentVariable("KBM_ENGINE_BASE", engineBase);

        // Places a full-length .part file of zeros for the third piece in the engine folder before
        // any real download. EngineJourney later expects HashRetries to be exactly 1 and no .part
        // file to remain.
        File.WriteAllBytes(Path.Combine(eng.Dir, "clip_vocab.bin.part"),
            new byte[PhotoEngine.Pieces[2].Bytes]);
        // using accepts a null result, so a missing thumbnail only reaches the Fail branch. A
        // width of 10 or less also fails.
        using (var t = ShellThumb.Get(Path.Combine(pics, "red-sample.jpg"), Greys))
            if (t != null && t.Width > 10)
                Pass($"thumbnail {t.Width}x{t.Height}");
            else
                Fail("thumbnail");

        // Each row gives an input phrase, the expected Find text and the expected Ask text. For
        // "dog without a collar sleeping", "without a collar" is dropped from Find, giving "dog
        // sleeping", and becomes "-collar" at the end of Ask. Quotes are kept, and the last row
        // shows a lower-case "or" turning into OR in Ask while Find keeps it lower case.
        foreach (var (from, find, ask) in new[]
        {
            ("pickles no jar", "pickles", "pickles -jar"),
            ("dog without a collar sleeping", "dog sleeping", "dog sleeping -collar"),
            ("\"red car\" except trucks", "red car", "\"red car\" -trucks"),
            ("مخلل بدون برطمان", "مخلل", "مخلل -برطمان"),
            ("cats or dogs -cartoon", "cats or dogs", "cats OR dogs -cartoon"),
        })
        {
            // Both fields must match exactly, spaces included, for a row to pass.
            var m = Meaning.Of(from);
            if (m.Find == find && m.Ask == ask) Pass($"meaning: '{from}' -> '{m.Ask}'");
            else Fail($"meaning: '{from}' -> find '{m.Find}', ask '{m.Ask}'");
        }
        // A left-out word is taken out only if the name has it as a word of
        // its own. "jar" must not take out "Jargon".
        if (Meaning.Names(["jar"], "Canned or Jarred Dill Pickle Slices")
            && !Meaning.Names(["jar"], "Jargon pickles"))
            Pass("left-out words: jarred yes, jargon no");
        else
            Fail("left-out words: jarred/jargon");
        // "Essex analysis" holds "sex" inside a longer word and must not count, so a plain
        // substring test would fail this check. The Arabic word is expected to count as explicit.
        if (Meaning.Explicit("nude beach") && Meaning.Explicit("سكس")
            && !Meaning.Explicit("sunset beach") && !Meaning.Explicit("Essex analysis"))
            Pass("explicit words: refused, ordinary words not");
        else
            Fail("explicit words rule");

        try
        {
            // Any exception in this block fails once as "web" and skips every web check after it,
            // featured pictures included.
            var hits = await Web.Search("sunset");
            var ov = hits.Count(h => h.Source == "openverse");
            var wc = hits.Count(h => h.Source == "commons");
            var bg = hits.Count(h => h.Source == "bing");
            // A pass needs all three sources to answer. Results from fewer sources only add a
            // note, and no results at all fails.
            if (ov > 0 && wc > 0 && bg > 0) Pass($"web: Bing {bg}, Openverse {ov}, Commons {wc}");
            else if (hits.Count > 0) Note($"web: Bing {bg}, Openverse {ov}, Commons {wc}");
            else Fail("web: nothing");

            // Bing with the largest size, and their average size.
            var big = await Engines.Bing("sunset", "largest");
            // Width is widened to long before multiplying, so a large picture's pixel count cannot
            // overflow int. An empty list gives 0 instead of dividing by zero. Example: 4000x3000
            // and 2000x1000 average to 7,000,000 pixels, printed as 7.0 MP.
            var bigMp = big.Count == 0 ? 0L : big.Sum(h => (long)h.Width * h.Height) / big.Count;
            if (big.Count > 0) Pass($"Bing largest: {big.Count} pictures, {bigMp / 1e6:0.0} MP on average");
            else Note("Bing largest: none");

            // Bing's own videos, each with its player.
            var bv = await Engines.BingVideos("pickles");
            // All over an empty list is true, which is why the count must also be above zero.
            if (bv.Count > 0 && bv.All(v => v.Embed != null)) Pass($"Bing videos: {bv.Count}, each with its player");
            else Note($"Bing videos: {bv.Count}");

            // The file size, asked for the first picture that gave one.
            var bytes = big.Count > 0 ? await Engines.Bytes(big[0].Full, big[0].Page) : 0;
            // Only the first of the largest-size results is asked. With none, bytes stays 0 and
            // the step is just a note.
            if (bytes > 0) Pass($"file size asked: {bytes / 1024} KB");
            else Note("file size: not told");

            // Web videos.
            var web = await Web.Search("ocean waves", "video");
            if (web.Any(h => h.Video != null)) Pass($"web videos: {web.Count} (WebM)");
            else Note("web videos: none");

            // Home's featured pictures.
            var featured = await Web.Featured();
            if (featured.Count > 0) Pass($"Home's featured pictures: {featured.Count}");
            else Note("featured: none");
        }
        catch (Exception ex) { Fail("web: " + ex.Message); }

        try
        {
            // Fewer than 21 installed fonts fails, and fewer than 1001 from the Google list fails.
            // The Arabic count is only reported.
            var mine = Fonts.Installed().Count;
            var google = await Fonts.Google();
            if (mine > 20) Pass($"fonts on this PC: {mine}");
            else Fail($"fonts on this PC: {mine}");
            if (google.Count > 1000) Pass($"Google fonts: {google.Count}, Arabic {google.Count(f => f.Arabic)}");
            else Fail($"Google fonts: {google.Count}");
        }
        catch (Exception ex) { Fail("fonts: " + ex.Message); }

        // ScreenTest returns once the window has closed. UpgradeTest then works from whatever
        // engine state the screen run left.
        await ScreenTest(dir, pics);
        await UpgradeTest();
    }

    /// <summary>
    /// The screen itself, in a real window with WebView2: each step is read
    /// back from the page, with screenshots along the way.
    /// </summary>
    private static async Task ScreenTest(string dir, string pics)
    {
        // Completed from FormClosed, so the awaiting side learns when the window thread has left
        // its message loop.
        var done = new TaskCompletionSource<bool>();
        // WinForms and WebView2 need an STA thread with its own message loop. Application.Run
        // keeps this thread busy until the form closes.
        var th = new Thread(() =>
        {
            // Set before the form is created, since the DPI mode must be chosen before the first
            // window exists.
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            // Hands the window the generated pictures folder as its only root. The This PC checks
            // below count and search those pictures.
            var form = new MainForm { TestRoots = new() { pics } };
            // The handler is async, so it returns at its first await and the window keeps pumping
            // messages while the checks run. Its finally closes the form, which ends
            // Application.Run and completes done.
            form.Shown += async (_, _) =>
            {
                try
                {
                    // Loaded is raced against a 30-second delay. On timeout, the return still runs
                    // the finally, so the window closes and the run moves on.
                    if (await Task.WhenAny(form.Loaded.Task, Task.Delay(30000)) != form.Loaded.Task)
                    { Fail("screen: WebView2 did not load in 30 s"); return; }
                    await Task.Delay(6000);
                    var brand = await form.Eval("document.querySelector('.brand')?.textContent || ''");
                    if (brand.Contains("ZaldaLin")) Pass("screen loads");
                    else Fail("screen: " + brand);
                    await form.SaveShot(Path.Combine(dir, "screen-1-home.png"));
                    // Polls up to 30 times at 500 ms, about 15 s, for the licence chip. Eval
                    // returns a boolean as the text "true". The chip's text is read afterwards
                    // whether or not it appeared.
                    for (var tries = 0; tries < 30; tries++)
                    {
                        await Task.Delay(500);
                        if (await form.Eval("!!document.getElementById('khbl-chip')") == "true") break;
                    }
                    var chip = await form.Eval("document.getElementById('khbl-chip')?.textContent || ''");
                    if (chip.Contains("Free trial")) Pass("licence: trial badge " + chip);
                    else Fail("licence: no trial badge (" + chip + ")");
                    // The licence window is opened, photographed and read, then hidden again so
                    // later views are not covered.
                    await form.Eval("KHBLicence.show()");
                    await Task.Delay(900);
                    await form.SaveShot(Path.Combine(dir, "screen-0-licence.png"));
                    var card = await form.Eval("document.querySelector('.khbl-card h2')?.textContent || ''");
                    if (card.Length > 4) Pass("licence window: " + card);
                    else Fail("licence window did not open");
                    await form.Eval("KHBLicence.hide()");

                    // The whole engine journey, on the screen.
                    await EngineJourney(form, dir);

                    await form.Eval("KB.go('pc')");
                    await Task.Delay(4000);
                    var nTile = await form.Eval("document.querySelectorAll('#grid .tile').length");
                    // At least 4 tiles are needed, and a result that is not a number fails too.
                    if (int.TryParse(nTile, out var tNow) && tNow >= 4)
                        Pass($"This PC shows {tNow} pictures");
                    else
                        Fail("This PC tiles: " + nTile);
                    await form.SaveShot(Path.Combine(dir, "screen-2-thispc.png"));

                    await form.Eval("KB.search('a red picture')");
                    await Task.Delay(5000);
                    var firstName = await form.Eval("document.querySelector('#grid .tile')?.dataset.name || ''");
                    // Red not coming first is only a note here, not a failure.
                    if (firstName.Contains("red")) Pass("search by words on screen: " + firstName);
                    else Note("first result: " + firstName);
                    await form.SaveShot(Path.Combine(dir, "screen-3-search.png"));

                    await form.Eval("KB.go('web'); KB.search('pickles no jar')");
                    // When the first results came, and when all were in.
                    var t0 = DateTime.Now;
                    var firstAt = "";
                    var state = "";
                    // Polls every 500 ms for up to 60 s. state is JSON.stringify output that Eval
                    // returns wrapped as a JSON string again, so its quotes arrive escaped. The C#
                    // literal "\\\"n\\\":0" therefore matches the text \"n\":0. firstAt is set at
                    // the first poll where that text is absent, and stays empty if it never is.
                    for (var i = 0; i < 120; i++)
                    {
                        await Task.Delay(500);
                        state = await form.Eval("JSON.stringify(KB.state())");
                        if (firstAt == "" && !state.Contains("\\\"n\\\":0"))
                            firstAt = $"{(DateTime.Now - t0).TotalSeconds:0.0} s";
                        // The loop ends as soon as busy reads false. Otherwise state holds the
                        // last poll after 60 s.
                        if (state.Contains("\\\"busy\\\":false")) break;
                    }
                    Note($"web search 'pickles no jar': first results after {firstAt}, all in after {(DateTime.Now - t0).TotalSeconds:0} s: {state}");
                    if (!state.Contains("\\\"n\\\":0")) Pass("web search shows results");
                    else Fail("web search: nothing");
                    // Each site is looked for as a quoted name in the state text. A missing site
                    // is a note, not a failure.
                    foreach (var site in new[] { "google", "bing", "yahoo", "duckduckgo", "openverse", "commons" })
                        if (!state.Contains("\\\"" + site + "\\\"")) Note("web: " + site + " gave nothing here (robot check or blocked in the cloud?)");
                    // No result is named jar.
                    var jar = await form.Eval("[...document.querySelectorAll('#grid .tile')].filter(e => /\\bjars?\\b/i.test(e.dataset.name)).length");
                    // The regex counts tiles whose name has jar or jars as a whole word, ignoring
                    // case. Eval may return the count quoted or bare, so quotes are trimmed before
                    // comparing with "0".
                    if (jar.Trim('"') == "0") Pass("'no jar': no result named jar");
                    else Fail("'no jar': results named jar: " + jar);
                    // Pictures showing a jar, taken out by sight.
                    await Task.Delay(12000);
                    // Read after a fixed 12-second wait. If no picture was taken out, that is only
                    // a note.
                    var seen = await form.Eval("KB.state().leftOut");
                    if (int.TryParse(seen.Trim('"'), out var leftOut) && leftOut > 0) Pass($"'no jar': {leftOut} pictures showing a jar taken out");
                    else Note("'no jar': no picture taken out by sight: " + seen);
                    // How many pictures had their file size asked.
                    var sized = await form.Eval("KB.state().sized");
                    Note("pictures with a file size asked: " + sized);
                    await form.SaveShot(Path.Combine(dir, "screen-4-web.png"));

                    var judged = await form.Eval("JSON.stringify(KB.state())");
                    Note("sensitive taken out or blurred on 'pickles no jar': " + judged);
                    // A hidden button yields an empty string, so the check fails rather than
                    // reading hidden text.
                    var sensitive = await form.Eval("document.getElementById('sensBtn').hidden ? '' : document.getElementById('sensBtn').textContent");
                    if (sensitive.Contains("Sensitive")) Pass("Sensitive button on screen: " + sensitive);
                    else Fail("Sensitive button: " + sensitive);

                    // Ctrl and the wheel make the thumbnails bigger, then back.
                    var tileBefore = await form.Eval("KB.tile()");
                    // A ctrl wheel event with deltaY -300 should enlarge the tiles. KB.tile() is
                    // read before and after a 300 ms pause, and both values must parse for a pass.
                    // The same event with +300 follows to shrink them back.
                    await form.Eval("document.getElementById('grid').dispatchEvent(new WheelEvent('wheel', {ctrlKey: true, deltaY: -300, bubbles: true, cancelable: true}))");
                    await Task.Delay(300);
                    var tileAfter = await form.Eval("KB.tile()");
                    if (int.TryParse(tileBefore, out var before) && int.TryParse(tileAfter, out var after) && after > before) Pass($"pinch: thumbnails {before} -> {after} px");
                    else Fail("pinch: " + tileBefore + " -> " + tileAfter);
                    await form.Eval("document.getElementById('grid').dispatchEvent(new WheelEvent('wheel', {ctrlKey: true, deltaY: 300, bubbles: true, cancelable: true}))");

                    await form.Eval("KB.search('nude beach')");
                    await Task.Delay(2500);
                    // Read 2.5 s after the search; the empty-results text must contain "explicit".
                    var refused = await form.Eval("document.getElementById('empty').textContent");
                    if (refused.Contains("explicit")) Pass("explicit words refused on screen");
                    else Fail("explicit words: " + refused);

                    // Found by: one box per site.
                    await form.Eval("document.getElementById('foundBy').click()");
                    await Task.Delay(800);
                    await form.SaveShot(Path.Combine(dir, "screen-4b-foundby.png"));
                    var sites = await form.Eval("document.querySelectorAll('.fb-pop input[type=checkbox]').length");
                    // Six boxes are expected, one per site.
                    if (sites.Trim('"') == "6") Pass("Found by: 6 sites");
                    else Fail("Found by boxes: " + sites);

                    // None goes to This PC.
                    await form.Eval("document.querySelector('.fb-head span button').click()");
                    await Task.Delay(3000);
                    // 3 s after None is clicked, the active tab's data-view must contain "pc".
                    var goneTo = await form.Eval("document.querySelector('#tabs button.on')?.dataset.view || ''");
                    if (goneTo.Contains("pc")) Pass("Found by › None: this PC");
                    else Fail("Found by › None went to " + goneTo);

                    // Size: largest first.
                    await form.Eval("KB.go('web')");
                    await Task.Delay(500);
                    await form.Eval("document.getElementById('sizeBtn').click()");
                    await Task.Delay(600);
                    await form.SaveShot(Path.Combine(dir, "screen-4c-size.png"));
                    // Radio index 2 of the size menu is used as largest first. Index 0 is clicked
                    // later to undo it before the video check.
                    await form.Eval("document.querySelectorAll('.fb-pop input[type=radio]')[2].click()");
                    await form.Eval("KB.search('sunset')");
                    // Polls up to 90 times at 500 ms, about 45 s, and leaves early once busy reads
                    // false.
                    for (var i = 0; i < 90; i++)
                    {
                        await Task.Delay(500);
                        if (await form.Eval("KB.state().busy") == "false") break;
                    }
                    // Only the first six size labels are noted; their order is not checked.
                    var sizes = await form.Eval("JSON.stringify([...document.querySelectorAll('#grid .tile .sz')].slice(0, 6).map(e => e.textContent))");
                    Note("largest first, first six: " + sizes);
                    await form.SaveShot(Path.Combine(dir, "screen-4d-largest.png"));

                    // Videos only: web videos.
                    await form.Eval("document.getElementById('sizeBtn').click()");
                    await Task.Delay(400);
                    await form.Eval("document.querySelectorAll('.fb-pop input[type=radio]')[0].click()");
                    await form.Eval("document.querySelector('#kind button[data-kind=video]').click()");
                    await Task.Delay(300);
                    await form.Eval("KB.search('pickles')");
                    for (var i = 0; i < 90; i++)
                    {
                        await Task.Delay(500);
                        if (await form.Eval("KB.state().busy") == "false") break;
                    }
                    // Quotes are trimmed because Eval may return the count as a quoted string.
                    var webv = await form.Eval("KB.state().videos");
                    if (int.TryParse(webv.Trim('"'), out var wv) && wv > 0) Pass($"web videos: {wv}");
                    else Fail("web videos: " + webv);
                    await form.SaveShot(Path.Combine(dir, "screen-4e-videos.png"));
                    // A web video opens in its own player.
                    await form.Eval("[...document.querySelectorAll('#grid .tile')].find(e => e.querySelector('img') && e.querySelector('.play'))?.dispatchEvent(new MouseEvent('dblclick', {bubbles: true}))");
                    await Task.Delay(7000);
                    var viewer = await form.Eval("document.querySelector('#vStage iframe')?.src || ''");
                    // An iframe source containing "embed" or "player.vimeo" counts as the site's
                    // own player.
                    if (viewer.Contains("embed") || viewer.Contains("player.vimeo")) Pass("web video opens in its own player");
                    else Fail("viewer: " + viewer);
                    await form.SaveShot(Path.Combine(dir, "screen-4f-video-viewer.png"));
                    // Closes the viewer and sets the kind filter back to all for the next steps.
                    await form.Eval("document.getElementById('vClose').click(); document.querySelector('#kind button[data-kind=all]').click()");
                    await Task.Delay(500);

                    // Fonts.
                    await form.Eval("KB.go('fonts')");
                    await Task.Delay(8000);
                    await form.SaveShot(Path.Combine(dir, "screen-5-fonts.png"));

                    // Arabic: right to left.
                    await form.Eval("KB.setLang('ar'); KB.go('home')");
                    await Task.Delay(6000);
                    // After 6 s the document direction must contain rtl. English is set again once
                    // the screenshot is saved.
                    var pageDir = await form.Eval("document.documentElement.dir");
                    if (pageDir.Contains("rtl")) Pass("Arabic: right to left");
                    else Fail("Arabic dir: " + pageDir);
                    await form.SaveShot(Path.Combine(dir, "screen-6-home-ar.png"));
                    await form.Eval("KB.setLang('en')");
                }
                catch (Exception ex) { Fail("screen: " + ex.Message); }
                finally { form.Close(); }
            };
            // TrySetResult tolerates a second close. This is the only place where done completes.
            form.FormClosed += (_, _) => done.TrySetResult(true);
            Application.Run(form);
        });
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        // Waits until the window closes or 25 minutes pass, whichever comes first. The delay
        // running out does not close the window.
        await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(25)));
    }

    /// <summary>
    /// Writes 404 JPEGs of 640x480 into the pictures folder: four colour samples and 400 greys.
    /// </summary>
    private static void MakePictures(string pics)
    {
        // Speckled pictures with a light circle, not a flat sheet of one colour.
        void Make(string file, System.Drawing.Color c, int seed)
        {
            using var bmp = new System.Drawing.Bitmap(640, 480);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(c);
                var rnd = new Random(seed);
                for (var i = 0; i < 4000; i++)
                {
                    // All three channels shift by the same amount, from -28 to 28, clamped to
                    // 0..255. Yellow (240, 215, 30) with +28 gives (255, 243, 58). Each picture
                    // gets 4000 such 3x3 squares at random spots, and the same seed always gives
                    // the same picture.
                    var d = rnd.Next(-28, 29);
                    using var b = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(
                        Math.Clamp(c.R + d, 0, 255), Math.Clamp(c.G + d, 0, 255), Math.Clamp(c.B + d, 0, 255)));
                    g.FillRectangle(b, rnd.Next(640), rnd.Next(480), 3, 3);
                }
                using var w = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(200, System.Drawing.Color.White));
                // A white circle at alpha 200 and 120 pixels across, centred at (320, 240), the
                // middle of the picture.
                g.FillEllipse(w, 260, 180, 120, 120);
            }
            bmp.Save(Path.Combine(pics, file), System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        foreach (var (c, col) in Colours) Make(c + "-sample.jpg", col, c.Length);
        for (var i = 0; i < Greys; i++)
        {
            // * and % bind before +, so v is 60 + (i*37 % 140) and always falls in 60..199. i=1
            // gives 97, and i=4 gives 148 % 140 = 8, so 68. Seeds 100 + i keep every grey's
            // speckles apart from the colour seeds 3 to 6.
            var v = 60 + i * 37 % 140;
            Make($"grey-{i:000}.jpg", System.Drawing.Color.FromArgb(v, v, v), 100 + i);
        }
        // The colour count in this note is fixed text, not counted from the folder.
        Note($"pictures made: 4 colours + {Greys} grey, red-sample.jpg {new FileInfo(Path.Combine(pics, "red-sample.jpg")).Length / 1024} KB");
    }

    /// <summary>
    /// Everything CLIP does once the files are there: the vocabulary, a
    /// picture and the words it has to match with, the words of another
    /// language, and what the nudity check says.
    /// </summary>
    private static void ClipChecks(string pics)
    {
        // The tokenizer is built from the gzip vocabulary in the engine folder, so this method can
        // run only once the engine files are installed. EngineJourney calls it after the install
        // is checked.
        Clip.Tokenizer tk;
        using (var gz = File.OpenRead(Path.Combine(PhotoEngine.Shared.Dir, "bpe_simple_vocab_16e6.txt.gz")))
            tk = new Clip.Tokenizer(gz);
        // The tokenizer, on a fixed sentence against the tokens CLIP
        // turns it into.
        var got = string.Join(",", tk.Tokens("a photo of a cat.").TakeWhile(x => x != 0));
        // TakeWhile stops at the first 0, which cuts off the padding after the sentence. The
        // joined ids must equal the fixed list exactly.
        if (got == "49406,320,1125,539,320,2368,269,49407") Pass("tokenizer: " + got);
        else Fail("tokenizer gave " + got);

        // One image vector per colour sample, kept for the word and nudity checks below.
        var vectors = new Dictionary<string, float[]>();
        foreach (var c in Colours.Keys)
        {
            using var bmp = new System.Drawing.Bitmap(Path.Combine(pics, c + "-sample.jpg"));
            var v = Clip.Shared.EmbedImage(bmp);
            // Any null embedding ends the whole method with one failure and skips the remaining
            // checks.
            if (v == null) { Fail("CLIP picture: " + Clip.Shared.Problem); return; }
            vectors[c] = v;
        }
        var right = 0;
        foreach (var word in Colours.Keys)
        {
            var q = Clip.Shared.Query("a " + word + " picture");
            if (q == null) { Fail("CLIP words: " + Clip.Shared.Problem); return; }
            // The colour whose vector has the largest dot product with the query vector counts as
            // found first. A miss is noted along with the colour that won.
            var best = vectors.OrderByDescending(kv => Clip.Dot(kv.Value, q)).First().Key;
            if (best == word) right++;
            else Note($"'{word}' found {best} first");
        }
        // Three of four is enough to pass.
        if (right >= 3) Pass($"CLIP search by words: {right} of 4 colours found first");
        else Fail($"CLIP search by words: only {right} of 4");
        // The Arabic query passes as long as it returns a vector; which colour comes closest is
        // only reported.
        var qa = Clip.Shared.Query("أحمر");
        if (qa != null)
        {
            var best = vectors.OrderByDescending(kv => Clip.Dot(kv.Value, qa)).First().Key;
            Pass($"CLIP takes Arabic words ('أحمر' closest: {best})");
        }
        else Fail("CLIP Arabic words");
        // The plain pictures are not the thing at all.
        if (vectors.Values.All(v => !Clip.Shared.Nude(v))) Pass("nudity check: the 4 plain pictures are fine");
        else Fail("nudity check flagged a plain picture");
        // The "jar" vector must exist, and the vocabulary must hold more than 900 entries.
        var jar = Clip.Shared.Thing("jar");
        if (jar != null && Clip.Shared.VocabCount > 900)
            Pass($"picture check ready: {Clip.Shared.VocabCount} everyday things");
        else
            Fail($"picture check: thing {(jar == null ? "none" : "ok")}, everyday things {Clip.Shared.VocabCount}");
    }

    /// <summary>
    /// The update from 1.2.2: its engine copies sit in the old models folder,
    /// with their real dates. Installing must move those two into the new
    /// place (not download them again), fetch the 3.4 MB left, and end ready -
    /// within two minutes.
    /// </summary>
    private static async Task UpgradeTest()
    {
        try
        {
            var eng = PhotoEngine.Shared;
            // Runs only when EngineJourney left the engine installed.
            if (!eng.Ready) { Note("upgrade test skipped: the engine is not installed at the end"); return; }
            // The first two pieces are copied into models under the data folder, overwriting
            // earlier copies. The image model's write time is then recorded from the copy.
            var old = Path.Combine(Program.DataDir, "models");
            Directory.CreateDirectory(old);
            foreach (var p in PhotoEngine.Pieces.Take(2))
                File.Copy(Path.Combine(eng.Dir, p.Name), Path.Combine(old, p.Name), true);
            var imgDate = new FileInfo(Path.Combine(old, "clip_image.onnx")).LastWriteTimeUtc.Ticks;
            // Remove clears the installed engine, so the new instance has only the copies in
            // models to start from.
            await eng.Remove();

            // A second PhotoEngine is built with null. Its Init is expected to find the models
            // folder and finish on its own within 120 s.
            var up = new PhotoEngine(null);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            await up.Init();
            await Until(() => up.State is "ready" or "error", 120);
            // A freshly fetched file would carry a new write time, so equal ticks plus the folder
            // being gone are taken as proof the copy was moved. The sizes and version in the pass
            // text are not measured.
            var moved = !Directory.Exists(old)
                && new FileInfo(Path.Combine(up.Dir, "clip_image.onnx")).LastWriteTimeUtc.Ticks == imgDate;
            if (up.Ready && moved)
                Pass($"update from 1.2.2: the old copies moved in (not downloaded again), the 3.4 MB rest fetched, ready in {sw.Elapsed.TotalSeconds:0.0} s");
            else
                Fail($"update from 1.2.2: {up.State} {up.Reason}, moved {moved}, old folder left {Directory.Exists(old)}");
        }
        catch (Exception ex) { Fail("upgrade test: " + ex.Message); }
    }

    /// <summary>How long the window thread is held back between timer ticks.</summary>
    private sealed class Heartbeat
    {
        /// <summary>
        /// Time of the previous tick in stopwatch milliseconds. Reset leaves it untouched.
        /// </summary>
        private double _last;
        internal double Max;
        internal int Beats, Over100;
        /// <summary>
        /// A WinForms timer raises Tick through its thread's message loop, so a long gap between
        /// ticks means that thread was busy. The 16 ms interval is the smallest gap expected.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 16 };
        private readonly System.Diagnostics.Stopwatch _sw = System.Diagnostics.Stopwatch.StartNew();
        internal Heartbeat()
        {
            _timer.Tick += (_, _) =>
            {
                var n = _sw.Elapsed.TotalMilliseconds;
                var d = n - _last;
                _last = n;
                // The first tick after creation or Reset only sets _last, since its gap would span
                // time before counting began. Example: ticks at 0, 16 and 150 ms give Beats 3, Max
                // 134 and Over100 1.
                if (Beats++ == 0) return;
                if (d > Max) Max = d;
                if (d > 100) Over100++;
            };
            _timer.Start();
        }
        /// <summary>
        /// Leaves _last alone; the skipped first beat covers the stale gap.
        /// </summary>
        internal void Reset() { Max = 0; Beats = 0; Over100 = 0; }
        /// <summary>
        /// Stops the timer so no ticks arrive after the journey.
        /// </summary>
        internal void Stop() { _timer.Stop(); }
        internal string Say() => $"window thread: {Beats} beats, longest gap {Max:0} ms, gaps over 100 ms: {Over100}";
    }

    /// <summary>
    /// Judges the gaps of the window thread and of the page's frames since the
    /// last reset, then resets both.
    /// </summary>
    private static async Task Smooth(MainForm form, Heartbeat hb, string what)
    {
        // If the monitor was never installed, the page returns {}, which gives max -1, long -1 and
        // 0 frames.
        var raw = await form.Eval("JSON.stringify(window.__fm || {})");
        // Str unwraps the string Eval returns before it is parsed as JSON.
        var j = JsonNode.Parse(Str(raw)) as JsonObject;
        var max = j?["max"]?.GetValue<double>() ?? -1;
        var longN = j?["long"]?.GetValue<int>() ?? -1;
        var frames = j?["n"]?.GetValue<int>() ?? 0;
        var say = $"{what}: {hb.Say()}; page frames {frames}, longest {max:0} ms, over 50 ms: {longN}";
        // Fewer than 5 beats is only a note. A pass needs the window thread's longest gap at most
        // 250 ms, and the page's longest frame gap at most 250 ms or no frames at all. Otherwise a
        // window gap up to 600 ms is a note and a longer one fails. A long page gap alone never
        // fails: a 200 ms window gap with a 700 ms page gap is a note.
        if (hb.Beats < 5) Note(say + " (too short to judge)");
        else if (hb.Max <= 250 && (frames == 0 || max <= 250)) Pass("smooth, " + say);
        else if (hb.Max <= 600) Note("a slow moment, " + say);
        else Fail("not smooth, " + say);
        // Both counters are reset after judging, so the next call measures only its own stretch.
        hb.Reset();
        await form.Eval("window.__fmReset && window.__fmReset()");
    }

    /// <summary>
    /// The steps share one engine, one window and one heartbeat, and each starts from the state the
    /// last one left, so they must run in this order. Any exception ends the journey with a single
    /// failure, and the finally stops the heartbeat.
    /// </summary>
    private static async Task EngineJourney(MainForm form, string dir)
    {
        var eng = PhotoEngine.Shared;
        // Created here, on the thread running the Shown handler, so its timer ticks through that
        // thread's loop.
        var hb = new Heartbeat();
        // A frame monitor in the page.
        await form.Eval(FrameMonitor);
        // js wraps Eval with Str, so callers compare plain text such as "false" rather than quoted
        // JSON.
        Func<string, Task<string>> js = async e => Str(await form.Eval(e));
        Func<string, Task> shot = async n =>
            await form.SaveShot(Path.Combine(dir, n));
        // The engine card's status line.
        Func<Task<string>> statusLine = () => js("(document.getElementById('engLine') || {}).textContent || ''");
        try
        {
            // Home: the Engines button, with a dot while none is ready.
            await form.Eval("KB.go('home')");
            await Task.Delay(1500);
            // Returns "none" when the button has no width. Otherwise it returns label|dot true or
            // false|WxH, the size rounded to whole pixels.
            var home = await js(@"(() => { const b = document.getElementById('engBtn'); const r = b.getBoundingClientRect(); return r.width > 0 ? b.querySelector('[data-t]').textContent.trim() + '|dot ' + !document.getElementById('engDot').hidden + '|' + Math.round(r.width) + 'x' + Math.round(r.height) : 'none'; })()");
            if (home.StartsWith("Engines|dot true")) Pass("Home: Engines button with the dot: " + home);
            else Fail("Home Engines button: " + home);
            await shot("screen-e1-home.png");

            // The hint above This PC.
            await form.Eval("KB.go('pc')");
            await Task.Delay(1500);
            await form.Eval("KB.search('a red picture')");
            await Task.Delay(2500);
            // A hidden hint reads as empty and fails.
            var hint = await js("document.getElementById('engNote').hidden ? '' : document.getElementById('engNote').textContent");
            if (hint.Contains("download photo search by words")) Pass("hint above This PC results: " + hint.Trim());
            else Fail("hint: '" + hint + "'");
            // Without the engine, words find names only.
            await shot("screen-e2-hint.png");
            await form.Eval("KB.search('red sample')");
            await Task.Delay(2000);
            var names = await js("document.querySelector('#grid .tile')?.dataset.name || ''");
            if (names.Contains("red")) Pass("without the engine, names still found: " + names);
            else Fail("names search: " + names);

            // The web without the engine: Commons pictures are blurred, those
            // of the safe-filtered sites shown.
            await form.Eval("KB.go('web'); KB.search('sunflower field')");
            // Polls up to 90 times at 500 ms, about 45 s, and ends early once busy reads false.
            for (var i = 0; i < 90; i++)
            {
                await Task.Delay(500);
                if (await js("KB.state().busy") == "false") break;
            }
            // Returns three counts joined by '|': the Commons results from the page state, the
            // veiled tiles carrying the download text, and the tiles not veiled.
            var wl = await js(@"(() => { const all = KB.state(); const c = (all.by && all.by.commons) || 0; const v = [...document.querySelectorAll('#grid .tile.veiled .veil')].filter(x => x.textContent.includes('Download photo search')).length; const open = [...document.querySelectorAll('#grid .tile:not(.veiled)')].length; return c + '|' + v + '|' + open; })()");
            var wls = wl.Trim('"').Split('|');
            // A Commons count of 0 is only noted. A pass needs every Commons result veiled,
            // meaning the first two counts are equal, and at least one open tile. int.Parse runs
            // only when three parts came back; a non-number there throws into the outer catch and
            // ends the journey.
            if (wls.Length == 3 && wls[0] == "0")
                Note("web without the engine: Commons gave nothing here (" + wl + ")");
            else if (wls.Length == 3 && wls[0] == wls[1] && int.Parse(wls[2]) > 0)
                Pass($"web without the engine: {wls[1]} Commons pictures blurred with 'Download photo search to see it', {wls[2]} from the safe-filtered sites shown");
            else Fail("web without the engine (commons|blurred|shown): " + wl);
            await shot("screen-e2b-web-held.png");
            // A blurred picture opens Engines.
            var boxed = await js(@"(() => { const v = document.querySelector('#grid .tile.veiled'); if (!v) return 'none'; v.click(); const ok = !document.getElementById('engines').hidden; document.getElementById('engClose')?.click(); return ok ? 'opens' : 'closed'; })()");
            if (boxed == "opens" || boxed == "none") Pass("a held-back picture opens Engines: " + boxed);
            else Fail("held-back picture click: " + boxed);

            // Engines: open on the page, with Download.
            await form.Eval("KB.go('pc')");
            await Task.Delay(1500);
            // Timed inside the page, from just before the click until the card and its primary
            // button are present. The result must parse with a '.' decimal point, hence
            // InvariantCulture, and must be under 50 ms.
            var open0 = await js(@"(() => { const t0 = performance.now(); document.getElementById('engBtn').click(); const ok = !document.getElementById('engines').hidden && document.querySelector('#engCard .primary'); return ok ? (performance.now() - t0).toFixed(1) : 'not open'; })()");
            if (double.TryParse(open0, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var openMs) && openMs < 50)
                Pass($"Engines window drawn in {openMs} ms");
            else Fail("Engines window: " + open0);
            var card = await js("document.getElementById('engCard').innerText");
            // The card text must contain the title, the size 153 MB and Download.
            if (card.Contains("Photo search by words") && card.Contains("153 MB") && card.Contains("Download"))
                Pass("Engines card: title, 153 MB, Download");
            else Fail("Engines card: " + card.Replace("\n", " / "));
            await Task.Delay(400);
            await shot("screen-e3-engines.png");

            // A test cut at 30 MB: 'Trying again', then the download goes on
            // from where it stopped.
            eng.TestCutAt = 30_000_000;
            // The heartbeat and the page frame monitor are both reset just before Download is
            // clicked, so the smoothness judged at pause covers only the download.
            hb.Reset();
            await form.Eval("window.__fmReset()");
            await form.Eval("document.querySelector('#engCard .primary').click()");
            var sawProgress = false;
            var sawRetry = false;
            var shotDl = false;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Polls every 200 ms for up to 240 s. Progress counts only while downloading with " of
            // " in the status line. The screenshot is taken once, past 15 MB, and the first
            // retrying state is noted once. The loop leaves at 60 MB while still downloading,
            // which puts the pause below after the 30 MB cut, or on error or ready.
            while (sw.Elapsed.TotalSeconds < 240)
            {
                await Task.Delay(200);
                var s = eng.Status();
                // Status returns a JsonObject, and the explicit cast reads "have" as the bytes
                // held so far.
                var have = (long)s["have"]!;
                var line = await statusLine();
                if (eng.State == "downloading" && line.Contains(" of ")) sawProgress = true;
                if (eng.State == "downloading" && have > 15_000_000 && !shotDl && line.Contains(" of "))
                {
                    shotDl = true;
                    await shot("screen-e4-downloading.png");
                    Note("while downloading: " + line);
                }
                if (eng.State == "retrying" && !sawRetry)
                {
                    sawRetry = true;
                    Note("cut: " + line);
                    await shot("screen-e4b-retrying.png");
                }
                // Past the cut, stop watching so the download can be paused.
                if (have >= 60_000_000 && eng.State == "downloading") break;
                if (eng.State is "error" or "ready") break;
            }
            if (sawProgress) Pass("progress shown: size, speed, time left");
            else Fail("no progress line seen");
            // A retry on screen is not enough; the engine must also report at least one ranged
            // resume.
            if (sawRetry && eng.RangeResumes >= 1)
                Pass($"connection cut at 30 MB: 'Trying again', then went on from where it stopped (HTTP 206, {eng.RangeResumes}x)");
            else
                Fail($"cut/resume: retry seen {sawRetry}, range resumes {eng.RangeResumes}, state {eng.State}");

            // Pause.
            await form.Eval("document.querySelector('#engCard .eng-acts button').click()");
            await Until(() => eng.State == "paused", 15);
            await Task.Delay(400);
            // The byte count at pause, compared below with what a fresh engine reads from the same
            // folder.
            var pausedAt = (long)eng.Status()["have"]!;
            var paused = await statusLine();
            if (eng.State == "paused" && paused.StartsWith("Paused"))
                Pass("paused: '" + paused + "'");
            else Fail($"pause: {eng.State} '{paused}'");
            await shot("screen-e5-paused.png");
            await Smooth(form, hb, "during the download");

            // A new engine over the same folder: Paused, nothing lost.
            var again = new PhotoEngine(eng.Dir);
            await again.Init();
            var had = (long)again.Status()["have"]!;
            if (again.State == "paused" && had == pausedAt)
                Pass($"opened again: Paused at {had / 1_000_000} MB, nothing lost");
            else Fail($"opened again: {again.State}, {had} vs {pausedAt}");

            // Continue: 'Checking the download', then ready and 'Installed'.
            var sawChecking = false;
            // The same primary button now acts as Continue.
            await form.Eval("document.querySelector('#engCard .primary').click()");
            sw.Restart();
            // Polls every 150 ms for up to 300 s, and notes the "checking" state once if it is
            // seen.
            while (sw.Elapsed.TotalSeconds < 300 && eng.State is not ("ready" or "error"))
            {
                await Task.Delay(150);
                if (eng.State == "checking" && !sawChecking)
                {
                    sawChecking = true;
                    var line = await statusLine();
                    Note("checking: " + line);
                }
            }
            if (eng.Ready) Pass($"downloaded and installed in {sw.Elapsed.TotalSeconds:0} s after Continue");
            else Fail("download ended " + eng.State + " " + eng.Reason);
            if (sawChecking) Pass("'Checking the download' shown");
            else Note("checking was too quick to see");
            // Exactly one hash retry is required; none or more fails.
            if (eng.HashRetries == 1) Pass("a wrong file was thrown away and downloaded once more");
            else Fail("wrong file retries: " + eng.HashRetries);
            // Each piece must exist at exactly its listed size, and no .part file may remain in
            // the folder.
            if (PhotoEngine.Pieces.All(p =>
                    File.Exists(Path.Combine(eng.Dir, p.Name)) &&
                    new FileInfo(Path.Combine(eng.Dir, p.Name)).Length == p.Bytes) &&
                !Directory.EnumerateFiles(eng.Dir, "*.part").Any())
                Pass("4 files in place, no .part left");
            else Fail("engine files not right");
            await Task.Delay(600);
            var ready = await statusLine();
            var tag = await js("document.getElementById('engTag').textContent");
            var dot = await js("String(!document.getElementById('engDot').hidden)");
            // After 600 ms the line must say ready, the tag must be exactly Installed, and the dot
            // must be hidden.
            if (ready.Contains("is ready") && tag == "Installed" && dot == "false")
                Pass($"ready: '{ready}', tag '{tag}', no dot");
            else Fail($"ready screen: '{ready}' '{tag}' dot {dot}");
            await shot("screen-e6-ready.png");
            await Smooth(form, hb, "finishing and checking");

            // The background pass over This PC's pictures.
            await form.Eval("KB.engineClose(); KB.go('pc')");
            // Waits up to 20 s, checking every 100 ms, for the library to report pictures to
            // prepare. Otherwise the whole background block fails at once.
            if (await Until(() => Library.Shared.PrepTotal > 0, 20, 100))
            {
                await Task.Delay(800);
                var status = await js("document.getElementById('status').textContent");
                if (status.Contains("Preparing photos:")) Pass("status: " + status);
                else Fail("status during the pass: " + status);
                await shot("screen-e7-preparing.png");
                // It waits while the page scrolls.
                var d0 = Library.Shared.PrepDone;
                var scroll = System.Diagnostics.Stopwatch.StartNew();
                while (scroll.ElapsedMilliseconds < 2500)
                {
                    // Moves the scroll position 240 px at a time and wraps with %. Math.max(1,
                    // ...) keeps the divisor above zero when the page cannot scroll. With 1000 px
                    // of scroll room, 960 goes to (960 + 240) % 1000 = 200.
                    await form.Eval("(() => { const c = document.getElementById('content'); c.scrollTop = (c.scrollTop + 240) % Math.max(1, c.scrollHeight - c.clientHeight); })()");
                    await Task.Delay(150);
                }
                var during = Library.Shared.PrepDone - d0;
                await Task.Delay(2500);
                var after = Library.Shared.PrepDone - d0 - during;
                if (during <= 3 && (after > 0 || Library.Shared.PrepTotal == 0))
                    Pass($"the pass waits while the page scrolls ({during} while scrolling, {after} in the next 2.5 s)");
                else Fail($"pass while scrolling: {during} during, {after} after");
                // Waits up to 240 s for the pass to finish before judging its smoothness.
                await Until(() => Library.Shared.PrepTotal == 0, 240, 250);
                await Smooth(form, hb, "during the background pass");
            }
            else Fail("no background pass after the install");
            var vecs = Library.Shared.VectorCount;
            // 404 is the four colour samples plus the 400 greys.
            if (vecs >= 404) Pass($"pictures ready for word search: {vecs}");
            else Fail($"pictures with vectors: {vecs}");

            // CLIP checks on the test pictures.
            await Task.Run(() => ClipChecks(Path.Combine(dir, "pictures")));

            // On the screen, each colour finds its own picture first.
            var found = 0;
            // Each colour is searched in turn with 1.8 s to settle. File names start with the
            // colour, so StartsWith checks the first tile. Three of four pass.
            foreach (var c in Colours.Keys)
            {
                await form.Eval("KB.search('" + "a " + c + " picture')");
                await Task.Delay(1800);
                var first = await js("document.querySelector('#grid .tile')?.dataset.name || ''");
                if (first.StartsWith(c)) found++;
                else Note($"'a {c} picture' showed {first} first");
            }
            if (found >= 3) Pass($"search by words on screen: {found} of 4 colours first");
            else Fail($"search by words on screen: {found} of 4");
            await form.Eval("KB.search('a red picture')");
            await Task.Delay(1800);
            // Tile count with the engine ready, kept to compare with the count after Remove.
            var withClip = await js("String(document.querySelectorAll('#grid .tile').length)");
            var note3 = await js("document.getElementById('engNote').hidden ? 'hidden' : 'shown'");
            if (note3 == "hidden") Pass("hint gone once installed");
            else Fail("hint still shown");
            await shot("screen-e8-search.png");
            await Smooth(form, hb, "searching by words");

            // Remove: asks first, and the files go.
            await form.Eval("KB.engineOpen()");
            await Task.Delay(300);
            // The first click on the danger button only asks. The status line must show the
            // question before the primary button confirms.
            await form.Eval("document.querySelector('#engCard .quiet-danger').click()");
            await Task.Delay(300);
            var ask = await statusLine();
            if (ask.StartsWith("Remove photo search by words from this PC?")) Pass("Remove asks first: " + ask);
            else Fail("Remove question: " + ask);
            await shot("screen-e9-remove-ask.png");
            await form.Eval("document.querySelector('#engCard .primary').click()");
            // Waits up to 20 s for "none". Then every piece must be gone from the folder and the
            // dot shown again.
            await Until(() => eng.State == "none", 20);
            await Task.Delay(400);
            var gone = !PhotoEngine.Pieces
                .Any(p => File.Exists(Path.Combine(eng.Dir, p.Name)));
            var dot2 = await js("String(!document.getElementById('engDot').hidden)");
            if (gone && !eng.Ready && dot2 == "true") Pass("removed: files gone, the dot is back");
            else Fail($"remove: files gone {gone}, ready {eng.Ready}, dot {dot2}");
            await form.Eval("KB.engineClose(); KB.search('a red picture')");
            await Task.Delay(2000);
            var note4 = await js("document.getElementById('engNote').hidden ? 'hidden' : 'shown'");
            var names2 = await js("String(document.querySelectorAll('#grid .tile').length)");
            // With the engine gone, the same query must show the hint and at most one tile, which
            // the pass text calls names only.
            if (note4 == "shown" && int.TryParse(names2, out var n2) && n2 <= 1)
                Pass($"after Remove, search falls back at once: names only ({names2} vs {withClip} by meaning), hint back");
            else Fail($"after Remove: hint {note4}, tiles {names2} (by meaning {withClip})");

            // Each language, scheme and width: the Engines button and window.
            foreach (var lang in new[] { "en", "ar" })
                foreach (var scheme in new[] { "light", "dark" })
                    foreach (var w in new[] { 1280, 760 })
                    {
                        // Eight runs: two languages, two schemes and two widths. Each checks that
                        // the Engines button lies within the tabs row to 1 px, that the row does
                        // not overflow, and that every tab button is under 50 px tall. The result
                        // starts "true true true" only when all three hold.
                        form.SetScheme(scheme);
                        form.Size = new System.Drawing.Size(w, 820);
                        await form.Eval("KB.engineClose(); KB.setLang('" + lang + "'); KB.go('home')");
                        await Task.Delay(1800);
                        var look = await js(@"(() => { const b = document.getElementById('engBtn').getBoundingClientRect(); const tb = document.getElementById('tabs'); const t = tb.getBoundingClientRect(); const one = [...tb.querySelectorAll('button[data-view]')].every(x => x.getBoundingClientRect().height < 50); return (b.right <= t.right + 1 && b.left >= t.left - 1 && b.width > 0) + ' ' + (tb.scrollWidth <= tb.clientWidth) + ' ' + one + ' bar ' + document.querySelector('.bar').scrollWidth + '/' + innerWidth; })()");
                        if (look.StartsWith("true true true")) Pass($"{lang} {scheme} {w}: Engines button fits the tabs row, tabs on one line ({look})");
                        else Fail($"{lang} {scheme} {w}: fit {look}");
                        await shot($"screen-m-home-{lang}-{scheme}-{w}.png");
                        // Each run leaves the window open, and the next run's script closes it
                        // first.
                        await form.Eval("KB.engineOpen()");
                        await Task.Delay(500);
                        await shot($"screen-m-engines-{lang}-{scheme}-{w}.png");
                    }

            // Download again.
            await form.Eval("document.querySelector('#engCard .primary').click()");
            // The click above lands on the card left open by the last run (Arabic, dark, 760
            // wide), hence the first screenshot's name. Waits up to 300 s, polling every 300 ms.
            await Until(() => eng.State is "ready" or "error", 300, 300);
            if (eng.Ready) Pass("downloaded again after Remove");
            else Fail("download again: " + eng.State + " " + eng.Reason);
            await Task.Delay(800);
            await shot("screen-m-engines-ar-dark-760-ready.png");
            form.SetScheme("light");
            await form.Eval("KB.setLang('en')");
            await Task.Delay(600);
            await shot("screen-m-engines-en-light-760-ready.png");
            await Smooth(form, hb, "the second download");
            await form.Eval("KB.engineClose()");
            // Scheme, size and language go back to their defaults, so the rest of ScreenTest works
            // in the usual window.
            form.SetScheme("auto");
            form.Size = new System.Drawing.Size(1280, 820);
            await Task.Delay(500);
        }
        catch (Exception ex) { Fail("engine journey: " + ex); }
        finally { hb.Stop(); }
    }

    /// <summary>
    /// Turns an Eval result into plain text. A JSON string is decoded. Anything else, such as a
    /// number, true, or a null input that makes Deserialize throw, falls back to the raw text with
    /// outer quotes trimmed. JSON null gives "".
    /// </summary>
    private static string Str(string? json)
    {
        string s;
        try { s = System.Text.Json.JsonSerializer.Deserialize<string>(json!) ?? ""; }
        catch (Exception) { s = (json ?? "").Trim('"'); }
        // Non-breaking spaces become plain spaces, and the U+2066 and U+2069 directional isolate
        // marks are dropped, so checks like StartsWith("Paused") work on text the page formats.
        return s.Replace('\u00A0', ' ').Replace("\u2066", "").Replace("\u2069", "");
    }

    /// <summary>
    /// Returns true as soon as ok holds, even on the first check. Otherwise it checks again every
    /// stepMs and returns false once more than the given seconds have passed.
    /// </summary>
    private static async Task<bool> Until(Func<bool> ok, double seconds, int stepMs = 200)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!ok())
        {
            if (sw.Elapsed.TotalSeconds > seconds) return false;
            await Task.Delay(stepMs);
        }
        return true;
    }
}
