/*
 * Tests the web search end to end against the local server that the test setup starts when
 * KBM_WEB_BASE is unset. ByName keeps each list that Web.Search hands its callback, grouped by the
 * source name it arrived under. The tests then compare those per-source lists with the merged list
 * that Web.Search returns, and check the word and size filters, video embed links, Openverse and
 * Commons fields, the byte count from Engines.Bytes, and the file and credits line that Web.Save
 * writes.
 */
namespace ZaldaLin.Tests;

/// <summary>
/// The web search (Web.Search over Engines, Openverse and Commons), the file size and saving,
/// against the stand-in server of stubs/web and its sample media folder.
/// </summary>
public class WebTests
{
    // Every list the search hands its callback, gathered by the name it came under.
    static async Task<Dictionary<string, List<Web.Hit>>> ByName(string q, string kind = "all")
    {
        var by = new Dictionary<string, List<Web.Hit>>();
        await Web.Search(q, kind, 0, null, "", (name, hits) =>
        {
            // The lock guards the shared dictionary, so callbacks that run at the same time cannot
            // corrupt it.
            lock (by)
            {
                // A name's first list creates its entry and later lists append to it, so a source
                // that calls back more than once still ends up with all its hits under one key.
                if (!by.TryGetValue(name, out var l)) by[name] = l = new();
                l.AddRange(hits);
            }
        });
        return by;
    }

    [Fact]
    public async Task EachSiteAnswersUnderItsOwnNameWithWholeResults()
    {
        var by = await ByName("sunset");

        foreach (var site in Web.All)
        {
            Assert.True(by.TryGetValue(site, out var hits) && hits.Count > 0, site + " gave nothing");
            Assert.All(hits, h => Assert.Equal(site, h.Source));
        }
        foreach (var site in new[] { "google", "bing", "yahoo", "duckduckgo" })
        {
            var big = Assert.Single(by[site], h => h.Title == "sunset over the sea");
            Assert.Equal(("picture", 1920, 1080, "127.0.0.1"), (big.Kind, big.Width, big.Height, big.Site));
            Assert.EndsWith("/media/sunset%20over%20the%20sea.jpg", big.Full);
            Assert.Contains("/thumb/", big.Thumb);
            Assert.Contains("/page/", big.Page);
        }
    }

    [Fact]
    public async Task VideosComeWithTheirPlayerOrTheirWebM()
    {
        var by = await ByName("ocean waves", "video");

        foreach (var site in new[] { "google", "bing", "yahoo" })
        {
            var v = Assert.Single(by[site]);
            Assert.Equal(("video", "0:02"), (v.Kind, v.Dur));
            Assert.Contains("/thumb/ocean%20waves.jpg", v.Thumb);
            // The watch page's id becomes the player's.
            Assert.StartsWith("https://www.youtube.com/watch?v=", v.Page);
            // The id is the text after the last '=', so for example watch?v=abc is expected to
            // give embed/abc.
            Assert.Equal("https://www.youtube.com/embed/" + v.Page.Split('=').Last(), v.Embed);
        }
        var wc = Assert.Single(by["commons"]);
        Assert.Equal("video", wc.Kind);
        Assert.EndsWith("/media/ocean%20waves.webm", wc.Video);
        Assert.Equal("https://player.vimeo.com/video/76979871", Engines.Embed("https://vimeo.com/76979871"));
        // An address on a host Embed does not know yields null rather than a guessed player link.
        Assert.Null(Engines.Embed("https://example.com/watch?v=abc"));
    }

    [Fact]
    public async Task AMinusWordDropsAResultThatNamesIt()
    {
        Assert.Contains(await Web.Search("pickles"), h => h.Title == "pickle jar");

        // The engines are asked "pickles -jar"; Openverse and Commons only "pickles", so the search
        // itself must take out what they give.
        var noJar = await Web.Search("pickles no jar");
        // Commons must still give results, which shows the minus word removed only the matching
        // hits rather than its whole list.
        Assert.Contains(noJar, h => h.Source == "commons");
        Assert.DoesNotContain(noJar, h => h.Title.Contains("jar"));
    }

    [Fact]
    public async Task SizeLargeDropsSmallPictures()
    {
        Assert.Contains(await Web.Search("sunset"), h => h.Title == "sunset beach");

        var large = await Web.Search("sunset", "picture", 0, null, "large");
        Assert.Contains(large, h => h.Title == "sunset over the sea");
        // The cast to long keeps the product from overflowing int; for example, 1920 × 1080 =
        // 2,073,600 clears the 2,000,000 bound, while any picture below it fails.
        Assert.All(large, h => Assert.True((long)h.Width * h.Height >= 2_000_000, h.Source + ": " + h.Title));
    }

    [Fact]
    public async Task TheMergeInterleavesAndKeepsEachIdOnce()
    {
        var by = await ByName("sunset");
        var merged = await Web.Search("sunset");

        // The distinct count equals the total only if no Id appears twice in the merged list.
        Assert.Equal(merged.Count, merged.Select(h => h.Id).Distinct().Count());
        // Sorting both sides shows the merge has exactly the set of ids that all the callbacks
        // delivered, with none lost or added.
        Assert.Equal(by.Values.SelectMany(l => l).Select(h => h.Id).Distinct().OrderBy(x => x), merged.Select(h => h.Id).OrderBy(x => x));
        // Every site's first result comes before any site's second.
        Assert.Equal(Web.All.OrderBy(x => x), merged.Take(Web.All.Length).Select(h => h.Source).OrderBy(x => x));
    }

    [Fact]
    public async Task OpenverseCommonsAndFeaturedReadTheirAnswers()
    {
        var by = await ByName("red car");

        var ov = Assert.Single(by["openverse"]);
        Assert.Equal(("CC0 (public domain)", 400, 240), (ov.License, ov.Width, ov.Height));
        Assert.StartsWith("ov-", ov.Id);
        var wc = Assert.Single(by["commons"]);
        Assert.Equal(("red car", "picture", "CC0"), (wc.Title, wc.Kind, wc.License));
        Assert.False(string.IsNullOrEmpty(wc.Creator) || wc.Creator.Contains('<'));   // the Artist's link, as text
        Assert.StartsWith("wc-", wc.Id);

        var featured = await Web.Featured();
        Assert.NotEmpty(featured);
        Assert.All(featured, h => Assert.Equal(("commons", "picture"), (h.Source, h.Kind)));
    }

    [Fact]
    public async Task BytesTellsTheSizeAndSaveWritesTheFileAndItsCredits()
    {
        var hit = Assert.Single(await Engines.Bing("red car", ""));
        var bytes = await Engines.Browser.GetByteArrayAsync(hit.Full);

        Assert.Equal(bytes.Length, await Engines.Bytes(hit.Full, hit.Page));
        // A name the server does not have gives 0 rather than an exception.
        Assert.Equal(0, await Engines.Bytes(hit.Full.Replace("red%20car", "no%20such%20file"), hit.Page));

        var path = await Web.Save(hit);
        Assert.Equal(".png", Path.GetExtension(path));
        Assert.Equal(bytes, File.ReadAllBytes(path));
        // Each save appends to Credits.txt in the saved file's folder, so the newest entry is the
        // last line.
        var line = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(path)!, "Credits.txt")).Last();
        Assert.StartsWith(Path.GetFileName(path) + "  -  red car  -  by unknown", line);
        Assert.EndsWith(hit.Page, line);
    }
}
