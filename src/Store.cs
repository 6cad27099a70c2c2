/*
 * Keeps settings, bookmarks and recent queries as JSON files in the program's data folder. Each
 * public call reads the whole file, changes it in memory and writes it back through Read and
 * Write, which share one lock.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaldaLin;

internal static class Store
{
	static readonly object Gate = new();
	static string PathOf(string name) => Path.Combine(Program.DataDir, name);

	/// <summary>
	/// A missing file, a file holding JSON null, or one that fails to read or parse gives the
	/// fallback, and errors are logged instead of thrown.
	/// </summary>
	static JsonNode? Read(string name, JsonNode fallback)
	{
		lock (Gate)
		{
			try
			{
				if (File.Exists(PathOf(name)))
					return JsonNode.Parse(File.ReadAllText(PathOf(name))) ?? fallback;
			}
			catch (Exception ex)
			{
				Log.Write(name + ": " + ex.Message);
			}
			return fallback;
		}
	}

	static void Write(string name, JsonNode value)
	{
		lock (Gate)
		{
			// Writing a ".part" file and then moving it over the target keeps the previous file
			// whole if writing stops partway.
			var tmp = PathOf(name) + ".part";
			File.WriteAllText(tmp, value.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
			File.Move(tmp, PathOf(name), overwrite: true);
		}
	}

	internal static JsonObject Settings() => Read("settings.json", new JsonObject()) as JsonObject ?? new JsonObject();

	internal static void Set(string key, JsonNode? value)
	{
		var all = Settings();
		// Cloning detaches the node, because a JsonNode can belong to only one parent tree.
		all[key] = value?.DeepClone();
		Write("settings.json", all);
	}

	internal static List<string> ExtraFolders()
	{
		var list = Settings()["folders"] as JsonArray;
		return list?.Select(x => x?.ToString() ?? "").Where(x => x.Length > 0).ToList() ?? new List<string>();
	}

	internal static JsonArray Bookmarks() => Read("bookmarks.json", new JsonArray()) as JsonArray ?? new JsonArray();

	internal static void Bookmark(JsonObject item, bool on)
	{
		var list = Bookmarks();
		var key = item["key"]?.ToString() ?? "";
		// Removing entries with the same key first means turning a bookmark on moves it to the
		// front instead of adding a duplicate.
		foreach (var old in list.Where(x => x?["key"]?.ToString() == key).ToList())
			list.Remove(old);
		if (on)
			list.Insert(0, item.DeepClone());
		Write("bookmarks.json", list);
	}

	internal static JsonArray Recent() => Read("recent.json", new JsonArray()) as JsonArray ?? new JsonArray();

	internal static void AddRecent(string q)
	{
		q = q.Trim();
		if (q.Length == 0)
			return;
		var list = Recent();
		// Matching ignores case, so "Cats" replaces an earlier "cats", and the trim below keeps
		// only the 12 newest.
		foreach (var old in list.Where(x => string.Equals(x?.ToString(), q, StringComparison.OrdinalIgnoreCase)).ToList())
			list.Remove(old);
		list.Insert(0, q);
		while (list.Count > 12)
			list.RemoveAt(list.Count - 1);
		Write("recent.json", list);
	}
}
