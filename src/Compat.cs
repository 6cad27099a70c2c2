namespace ZaldaLin;

// What newer .NET has and net48 lacks, for the calls the program makes.
internal static class Compat
{
    extension(Environment)
    {
        internal static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(Application)
    {
        // Windows Forms on net48 takes its DPI mode from the manifest; nothing to switch at run time.
        internal static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(nint)
    {
        internal static nint Zero => IntPtr.Zero;
    }
}

internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

// net48's handler has no connect timeout of its own; the property is kept so callers read as on newer .NET.
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    internal TimeSpan ConnectTimeout { get; set; }
}

// net48's FileStream is not IAsyncDisposable; inside the program's namespace this one is taken, so
// `await using` stands as written.
internal sealed class FileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize)
    : System.IO.FileStream(path, mode, access, share, bufferSize), IAsyncDisposable
{
    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
}
