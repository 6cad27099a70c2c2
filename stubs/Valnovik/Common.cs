// Stand-in for Valnovik.Common, the maker's shared start-up library, which no registry serves.
// Only the members ZaldaLin calls, written from its callers.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Valnovik.Common;

public sealed record ProductInfo(string Name, string Title, string Id, string Version, string Company, string Folder, string? UpdateUrl);

public sealed class AppPaths
{
    public string LocalDataDir { get; }
    AppPaths(string local) { LocalDataDir = local; }

    // The per-user local data folder, then the product's own folder.
    public static AppPaths ForCurrentUser(ProductInfo product) =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), product.Folder));
}

public static class ValnovikApp
{
    // What a WinForms program sets before its first window.
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

public static class SelfInstall
{
    // There is no installer here: the program goes on from where it is.
    public static bool Run(ProductInfo product, string[] args) => true;
}

public static class ValnovikTheme
{
    // Title-bar colours belong to Windows' window manager; nothing to follow here.
    public static void FollowInTitleBar(Form form) { }
}

/// <summary>
/// One running copy per product and user: the claim is a listener on a loopback port derived from
/// both, and a second copy that finds it taken hands its arguments over that port and gives up.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    readonly TcpListener _listener;
    SingleInstance(TcpListener listener) { _listener = listener; }

    static int PortOf(ProductInfo product)
    {
        int h = 17;
        foreach (var c in product.Id + "/" + Environment.UserName) h = unchecked(h * 31 + c);
        return 20000 + (int)((uint)h % 40000);
    }

    public static SingleInstance? Claim(ProductInfo product)
    {
        int port = PortOf(product);
        var listener = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
        try
        {
            listener.Start();
            return new SingleInstance(listener);
        }
        catch (SocketException)
        {
            // Taken: tell the running copy, with this launch's arguments.
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                var args = Environment.GetCommandLineArgs().Skip(1);
                var bytes = Encoding.UTF8.GetBytes(string.Join("\n", args) + "\n\n");
                client.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (SocketException) { }
            return null;
        }
    }

    // Each later launch runs `forward` on the window's thread, then `withArgs` with its arguments.
    public void BringForwardOnRequest(Form form, Action forward, Action<string[]>? withArgs)
    {
        new Thread(() =>
        {
            while (true)
            {
                string[] args;
                try
                {
                    using var client = _listener.AcceptTcpClient();
                    using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                    var list = new List<string>();
                    for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine()) list.Add(line!);
                    args = list.ToArray();
                }
                catch (Exception) { return; }
                if (form.IsHandleCreated && !form.IsDisposed)
                    form.BeginInvoke(new Action(() => { forward(); withArgs?.Invoke(args); }));
            }
        }) { IsBackground = true, Name = "single instance" }.Start();
    }

    public void Dispose() => _listener.Stop();
}
