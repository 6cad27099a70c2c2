using System.Drawing;
using Microsoft.Win32;

namespace ZaldaLin.Tests;

/// <summary>
/// This PC's folders and the font install: the jobs that lean on the platform's paths and on the
/// Windows font table's stand-in.
/// </summary>
public class LocalTests
{
    static readonly char Sep = Path.DirectorySeparatorChar;

    [Fact]
    public async Task InstallingAGoogleFontPutsItsFilesAndRegistryValuesInPlace()
    {
        // The stand-in server answers css2 for the family from this machine's own font files.
        int n = await Fonts.Install("DejaVu Sans", new List<string> { "400", "700" });

        Assert.Equal(2, n);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts");
        Assert.NotNull(key);
        foreach (var (style, name) in new[] { ("400", "Regular"), ("700", "Bold") })
        {
            var file = Path.Combine(dir, "DejaVuSans-" + style + ".ttf");
            // A TrueType file begins with its sfnt version, 00 01 00 00.
            Assert.Equal(new byte[] { 0, 1, 0, 0 }, File.ReadAllBytes(file).Take(4).ToArray());
            Assert.Equal(file, key!.GetValue("DejaVu Sans " + name + " (TrueType)"));
        }
    }

    [Fact]
    public void DefaultRootsDropsAFolderInsideAnother()
    {
        var top = Folder("roots");
        var inner = Folder("roots", "Pictures", "Saved");
        var pictures = Folder("roots", "Pictures");
        var sibling = Folder("roots", "Pictures2");

        // The inner folder comes first, so the parent arriving later has to replace it.
        var roots = Library.DefaultRoots(new[] { inner, pictures + Sep, sibling, top + Sep + "Pictures" });

        Assert.Contains(pictures, roots);
        Assert.Contains(sibling, roots);
        Assert.DoesNotContain(inner, roots);
        Assert.Single(roots, r => r == pictures);
    }

    [Fact]
    public async Task AllWithAFolderGivesThatFolderOnly()
    {
        var root = Folder("library");
        var one = Folder("library", "One");
        var two = Folder("library", "Two");
        // "One2" starts with "One": only the separator keeps it out of One's filter.
        var one2 = Folder("library", "One2");
        var wanted = new[] { Picture(one, "a.png"), Picture(one, "b.png") };
        Picture(one2, "c.png");
        Picture(two, "d.png");

        Library.Shared.Start(new[] { root });
        var until = DateTime.UtcNow.AddSeconds(20);
        while (Library.Shared.Count < 4 && DateTime.UtcNow < until) await Task.Delay(50);

        Assert.Equal(4, Library.Shared.All().Count);
        Assert.Equal(wanted.OrderBy(p => p), Library.Shared.All("all", one).Select(i => i.Path).OrderBy(p => p));
        Assert.Equal(wanted.OrderBy(p => p), Library.Shared.All("picture", one + Sep).Select(i => i.Path).OrderBy(p => p));
        Assert.Empty(Library.Shared.All("video", one));
    }

    static string Folder(params string[] parts)
    {
        var dir = Path.Combine(new[] { TestEnv.Root, "local" }.Concat(parts).ToArray());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A noisy picture, well over the library's 8 KB floor for photos.</summary>
    static string Picture(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        var random = new Random(name.GetHashCode());
        using var bmp = new Bitmap(120, 120);
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                bmp.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }
}
