/*
 * Runs either a self-test, returning its exit code, or the normal startup: initialization,
 * self-install, a single-instance claim, then the main form's message loop.
 */
using Valnovik.Common;

namespace ZaldaLin;

internal static class Program
{
    internal static readonly ProductInfo Product = new("ZaldaLin", "ZaldaLin", "zaldalin", "1.2.3", "", "ZaldaLin", null);
    internal static readonly AppPaths Paths = AppPaths.ForCurrentUser(Product);
    /// <summary>
    /// Creates the directory on every read, so callers always get an existing path.
    /// </summary>
    internal static string DataDir { get { var dir = Paths.LocalDataDir; Directory.CreateDirectory(dir); return dir; } }

    [STAThread]
    private static int Main(string[] args)
    {
        var selfTestIdx = Array.IndexOf(args, "--selftest");
        // The argument after --selftest names the test directory; without one, ZaldaLin-test under
        // the temp path is used.
        if (selfTestIdx >= 0)
            return SelfTest.Run(selfTestIdx + 1 < args.Length ? args[selfTestIdx + 1]
                : Path.Combine(Path.GetTempPath(), "ZaldaLin-test"));

        ValnovikApp.Initialize();
        if (!SelfInstall.Run(Product, args)) return 0;

        using var instance = SingleInstance.Claim(Product);
        // A null claim ends the process before any form is built.
        if (instance is null) return 0;

        var form = new MainForm();
        ValnovikTheme.FollowInTitleBar(form);
        // A minimized window is restored before activation.
        instance.BringForwardOnRequest(form, () => { if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal; form.Activate(); }, null);
        Application.Run(form);
        return 0;
    }
}
