using System.Text.Json;

namespace ZaldaLin;

/// <summary>One media file, as the page sees it.  References, never bytes —
/// the file stays where it is: <c>root</c> is an index of the root folder it
/// lives under and <c>path</c> is the file's path within it.  Size and mtime
/// ride along with it.</summary>
internal sealed class MediaItem
{
    /// <summary>
    /// The JSON names are what the page reads and writes; renaming one breaks that exchange even if
    /// the C# name stays.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")] public string Id { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("root")] public int Root { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("path")] public string Path { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("size")] public long Size { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("mtime")] public long MTime { get; set; }
    /// <summary>
    /// An entry read without "kind" keeps this default of "picture".
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("kind")] public string Kind { get; set; } = "picture";
}
