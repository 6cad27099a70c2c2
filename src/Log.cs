namespace ZaldaLin;

// Problems worth knowing about, one line each, in problems.log beside the
// program's data.
internal static class Log
{
    private static readonly object Gate = new();
    /// <summary>
    /// Writes are serialised so lines from different threads don't interleave.
    /// </summary>
    internal static void Write(string s)
    {
        // Logging failures are swallowed, so a log that can't be written never stops the caller.
        try { lock (Gate) File.AppendAllText(Path.Combine(Program.DataDir, "problems.log"), $"{DateTime.Now:s} {s}{Environment.NewLine}"); }
        catch (Exception) { }
    }
}
