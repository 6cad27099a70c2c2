using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace ZaldaLin.Tests;

/// <summary>
/// Set up once, before any test touches the program: its data, fonts and pictures go to a temp
/// folder, and the stand-in server for the outside sites runs unless KBM_WEB_BASE names one.
/// </summary>
internal static class TestEnv
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "zaldalin-tests-" + Process.GetCurrentProcess().Id);
    internal static string Repo = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        // Mono takes the user's folders from these, so Program.DataDir, the user fonts folder,
        // Pictures, Videos and Desktop all land under Root. It reads HOME only once, at its start.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        foreach (var (key, name) in new[] { ("XDG_PICTURES_DIR", "Pictures"), ("XDG_VIDEOS_DIR", "Videos"), ("XDG_DESKTOP_DIR", "Desktop") })
            Environment.SetEnvironmentVariable(key, Path.Combine(Root, name));
        Environment.SetEnvironmentVariable("HOME", Root);
        Repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(Repo, "ZaldaLin.csproj"))) Repo = Path.GetDirectoryName(Repo.TrimEnd('/'))!;
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KBM_WEB_BASE"))) StartServer();
    }

    static void StartServer()
    {
        // The engine's pieces: the right sizes, other bytes, as design.md says.
        var downloads = Path.Combine(Root, "downloads");
        Directory.CreateDirectory(downloads);
        foreach (var p in PhotoEngine.Pieces)
            using (var f = File.Create(Path.Combine(downloads, p.Url.Substring(p.Url.LastIndexOf('/') + 1))))
                f.SetLength(p.Bytes);
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var server = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(Repo, "stubs/web/bin/Debug/net10.0/WebStub.dll")}\" --port {port} --downloads \"{downloads}\" --parent {Process.GetCurrentProcess().Id}")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        while (server.StandardOutput.ReadLine() is { } line && !line.StartsWith("listening")) { }
        Environment.SetEnvironmentVariable("KBM_WEB_BASE", $"http://127.0.0.1:{port}/web/");
        Environment.SetEnvironmentVariable("KBM_ENGINE_BASE", $"http://127.0.0.1:{port}/engine/");
    }
}
