using System.Collections.Concurrent;

namespace ZaldaLin;

/// <summary>
/// Screens search-result thumbnails with the shared image model, flagging each as "sensitive" or
/// "left" (matches an excluded thing) for the search generation that queued it.
/// </summary>
internal static class Sight
{
	static int _gen;
	static int _workers;
	static int _looked;
	static bool _ready;
	static List<float[]> _things = new();
	internal static bool Ready => _ready;
	static readonly ConcurrentQueue<Web.Hit> Todo = new();

	internal static void Start(int gen, IReadOnlyList<string> not)
	{
		// Bumping the generation first lets workers from an older search stop at their next check;
		// they no longer count, so this search starts its own three.
		Interlocked.Exchange(ref _gen, gen);
		Interlocked.Exchange(ref _workers, 0);
		Todo.Clear();
		_looked = 0;
		_things = new();
		_ready = Clip.Shared.Problem is null && Clip.Shared.VocabReady();
		if (!_ready)
			return;
		var things = new List<float[]>();
		foreach (var t in not)
			if (Clip.Shared.Thing(t) is { } vector)
				things.Add(vector);
		_things = things;
	}

	internal static void Add(int gen, IEnumerable<Web.Hit> hits, Action<Web.Hit, string> seen)
	{
		if (gen != _gen || !_ready)
			return;
		foreach (var item in hits)
			if (!string.IsNullOrEmpty(item.Thumb))
				Todo.Enqueue(item);
		// The unsynchronized count check can let a fourth worker start when two callers race.
		while (_workers < 3)
		{
			Interlocked.Increment(ref _workers);
			_ = Task.Run(() => Work(gen, seen));
		}
	}

	async static Task Work(int gen, Action<Web.Hit, string> seen)
	{
		try
		{
			// Caps work at 600 thumbnails per search; the count is reset only by Start.
			while (gen == _gen && _looked < 600 && Todo.TryDequeue(out var hit))
			{
				Interlocked.Increment(ref _looked);
				var vector = await Look(hit);
				// A result finishing after a new search started is dropped so it never flags the
				// wrong list.
				if (vector is null || gen != _gen)
					continue;
				if (Clip.Shared.Nude(vector))
					seen(hit, "sensitive");
				else if (_things.Any(t => Clip.Shared.Shows(vector, t)))
					seen(hit, "left");
			}
		}
		catch (Exception ex)
		{
			Log.Write("sight: " + ex.Message);
		}
		finally
		{
			if (gen == _gen)
				Interlocked.Decrement(ref _workers);
		}
	}

	async static Task<float[]?> Look(Web.Hit h)
	{
		try
		{
			using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
			using var req = new HttpRequestMessage(HttpMethod.Get, h.Thumb);
			// Some page servers want the page as the referrer for all hotlinked images.
			if (Uri.TryCreate(h.Page, UriKind.Absolute, out var pg) && pg.Scheme.StartsWith("http"))
				req.Headers.Referrer = pg;
			using var res = await Engines.Browser.SendAsync(req, cts.Token);
			if (!res.IsSuccessStatusCode)
				return null;
			using var ms = new System.IO.MemoryStream(await res.Content.ReadAsByteArrayAsync(cts.Token));
			using var b = new Bitmap(ms);
			return Clip.Shared.EmbedImage(b);
		}
		catch (Exception)
		{
			// Any failure, including the eight-second timeout, yields null and the hit stays
			// unflagged.
			return null; // a thumbnail that won't load or isn't an image can't be seen
		}
	}
}
