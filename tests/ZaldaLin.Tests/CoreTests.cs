/*
 * Checks how Meaning reads a typed search, how Store keeps its recent list and bookmarks, and how
 * PhotoEngine stops or waits before downloading anything. The download test steers the engine
 * through process environment variables: it clears KBM_TEST_FREE and restores KBM_ENGINE_BASE in
 * finally blocks, so later tests run as before. It waits on the engine's State with Until rather
 * than on a returned task.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace ZaldaLin.Tests;

/// <summary>
/// The rules the jobs rest on: what a typed search means, what Store keeps, and how the photo
/// engine's download stops or waits before it has anything.
/// </summary>
public class CoreTests
{
    [Fact]
    public void ATypedSearchBecomesWordsToFindAndAQueryToAsk()
    {
        // Each row is the typed text, the expected Find words and the expected Ask query. For
        // example, "pickles no jar" gives Find "pickles" and Ask "pickles -jar", and a lower-case
        // "or" stays in Find but becomes "OR" in Ask.
        foreach (var (from, find, ask) in new[]
        {
            ("pickles no jar", "pickles", "pickles -jar"),
            ("\"red car\" except trucks", "red car", "\"red car\" -trucks"),
            ("مخلل بدون برطمان", "مخلل", "مخلل -برطمان"),
            ("cats or dogs -cartoon", "cats or dogs", "cats OR dogs -cartoon"),
            ("shiba -\"red car\"", "shiba", "shiba -\"red car\""),
        })
        {
            var m = Meaning.Of(from);
            Assert.Equal((find, ask), (m.Find, m.Ask));
        }
        // A left-out word takes out a name only as a word of its own, with its endings.
        Assert.True(Meaning.Names(["jar"], "Canned or Jarred Dill Pickle Slices"));
        Assert.False(Meaning.Names(["jar"], "Jargon pickles"));
        Assert.True(Meaning.Explicit("nude beach"));
        Assert.False(Meaning.Explicit("Essex analysis"));
    }

    [Fact]
    public void RecentKeepsTwelveNewestFirstWithoutRepeats()
    {
        for (int i = 0; i < 14; i++) Store.AddRecent("search " + i);
        // Fourteen adds overflow the twelve places, so "search 0" and "search 1" fall off whatever
        // was kept before. This repeat of "search 5", in other case and with spaces, is expected
        // to be trimmed, moved to the front with its new casing, and to take out the old entry,
        // which still leaves twelve.
        Store.AddRecent("  SEARCH 5 ");

        var recent = Store.Recent().Select(x => x!.ToString()).ToList();
        Assert.Equal(12, recent.Count);
        Assert.Equal(new[] { "SEARCH 5", "search 13", "search 12" }, recent.Take(3));
        Assert.DoesNotContain("search 5", recent);
        Assert.DoesNotContain("search 1", recent);
    }

    [Fact]
    public void ABookmarkIsKeptOnceByKeyAndTakenOff()
    {
        Store.Bookmark(new JsonObject { ["key"] = "a", ["title"] = "old" }, true);
        Store.Bookmark(new JsonObject { ["key"] = "b" }, true);
        // A second bookmark with key "a" is expected to replace the first in its place, so "a"
        // stays ahead of "b" but carries the new title.
        Store.Bookmark(new JsonObject { ["key"] = "a", ["title"] = "new" }, true);
        Assert.Equal(new[] { "a", "b" }, Store.Bookmarks().Select(x => x!["key"]!.ToString()));
        Assert.Equal("new", Store.Bookmarks()[0]!["title"]!.ToString());

        Store.Bookmark(new JsonObject { ["key"] = "a" }, false);
        Assert.Equal(new[] { "b" }, Store.Bookmarks().Select(x => x!["key"]!.ToString()));
    }

    [Fact]
    public async Task TheDownloadStopsOnTooLittleSpaceAndWaitsWhenOffline()
    {
        var eng = new PhotoEngine(Path.Combine(TestEnv.Root, "engine-" + Guid.NewGuid().ToString("N")));
        // With KBM_TEST_FREE set to this value, the engine is expected to stop with reason "space"
        // before any bytes arrive.
        Environment.SetEnvironmentVariable("KBM_TEST_FREE", "50000000");
        try
        {
            eng.Start();
            await Until(() => eng.State == "error");
            Assert.Equal(("space", 0L), (eng.Reason, (long)eng.Status()["have"]!));
        }
        finally { Environment.SetEnvironmentVariable("KBM_TEST_FREE", null); }

        // A port nothing listens on: the connection is refused, and the first drop waits 2 s.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // The server address is saved here so the finally block can put it back for the tests that
        // download.
        var online = Environment.GetEnvironmentVariable("KBM_ENGINE_BASE");
        Environment.SetEnvironmentVariable("KBM_ENGINE_BASE", $"http://127.0.0.1:{port}/");
        try
        {
            eng.Start();
            await Until(() => eng.State == "retrying");
            Assert.Equal(2.0, (double)eng.Status()["wait"]!);
            // Pausing while the engine waits to retry is expected to leave it in state "none".
            await eng.Pause();
            Assert.Equal("none", eng.State);
        }
        finally { Environment.SetEnvironmentVariable("KBM_ENGINE_BASE", online); }
    }

    /// <summary>
    /// Polls every 50 ms for up to 20 s and returns quietly on timeout, so the assert that follows
    /// reports what went wrong.
    /// </summary>
    static async Task Until(Func<bool> ok)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!ok() && DateTime.UtcNow < until) await Task.Delay(50);
    }
}
