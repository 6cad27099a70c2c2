using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZaldaLin;

/// <summary>
/// Thumbnails for any picture or video, through the Windows shell.
///
/// The shell is already where "the pictures on this PC" are decided -
/// Library, OneDrive, external drives - and it already has a thumbnail
/// for everything it can show, including the frame-grab for video.  Going
/// through it means one fast, small path per file instead of opening a
/// 30 MB photo and throwing almost all of it away.
/// </summary>
internal static class ShellThumb
{
    private const int SIIGBF_BIGGERSIZEOK = 0x01;
    /// <summary>
    /// With this flag the call fails instead of returning a generic icon, and that failure sends
    /// the file to Fallback.
    /// </summary>
    private const int SIIGBF_THUMBNAILONLY = 0x08;     // no icon fallback

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx, cy; public SIZE(int x, int y) { cx = x; cy = y; } }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        string path, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);

    /// <summary>
    /// The thumbnail the shell already renders for this file, or - when it
    /// has none, or the format is one it cannot read - a scaled re-draw of
    /// the file itself.
    /// </summary>
    internal static Bitmap? Get(string path, int side)
    {
        try
        {
            SHCreateItemFromParsingName(path, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out var item);
            // BIGGERSIZEOK lets the shell return an image larger than side without scaling it
            // down, so callers may get more than side pixels.
            int hr = item.GetImage(new SIZE(side, side), SIIGBF_BIGGERSIZEOK | SIIGBF_THUMBNAILONLY, out IntPtr hbm);
            if (hr != 0 || hbm == IntPtr.Zero)
            {
                Marshal.ReleaseComObject(item);
                return Fallback(path, side);
            }

            // FromHbitmap copies the pixels, so the HBITMAP can be released with DeleteObject
            // straight after.
            try { return Opaque(hbm); }
            finally { DeleteObject(hbm); Marshal.ReleaseComObject(item); }
        }
        catch (Exception) { return Fallback(path, side); }
    }

    /// <summary>
    /// GetImage returns a 32-bit bitmap whose alpha channel is left at zero
    /// for everything, which GDI draws as fully transparent - blank.
    /// Copy it onto a white surface by hand so every pixel is opaque.
    /// </summary>
    private static Bitmap Opaque(IntPtr hbm)
    {
        using var raw = Image.FromHbitmap(hbm);
        var bmp = new Bitmap(raw.Width, raw.Height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.DrawImage(raw, 0, 0, raw.Width, raw.Height);
        return bmp;
    }

    /// <summary>
    /// For anything the shell will not thumbnail.  A plain decode, then the
    /// same re-draw as the shell path so what Library sees is always the
    /// same kind of bitmap.
    /// </summary>
    private static Bitmap? Fallback(string path, int side)
    {
        try
        {
            using var src = Image.FromFile(path);
            Orient(src);
            // The factor is capped at 1, so small pictures are never enlarged. A 4000x3000 photo
            // with side 400 gives f = 0.1 and a 400x300 result.
            float f = Math.Min(1f, (float)side / Math.Max(src.Width, src.Height));
            // The floor of 1 keeps a very thin image from producing a zero-width or zero-height
            // bitmap.
            int w = Math.Max(1, (int)(src.Width * f)), h = Math.Max(1, (int)(src.Height * f));
            var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(bmp);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, w, h);
            return bmp;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Honour the camera's EXIF orientation, which Image.FromFile ignores.</summary>
    internal static void Orient(Image img)
    {
        // 0x0112 is the EXIF Orientation tag. Without it, the image is left as it is.
        if (!img.PropertyIdList.Contains(0x0112)) return;
        // Only the first byte is read. A missing value reads as 1, which means upright.
        byte o = img.GetPropertyItem(0x0112)?.Value?[0] ?? 1;
        var flip = o switch
        {
            2 => RotateFlipType.RotateNoneFlipX,
            3 => RotateFlipType.Rotate180FlipNone,
            4 => RotateFlipType.Rotate180FlipX,
            5 => RotateFlipType.Rotate90FlipX,
            6 => RotateFlipType.Rotate90FlipNone,
            7 => RotateFlipType.Rotate90FlipY,
            8 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone,
        };
        // Rotates in place before Fallback measures the image, so for portrait shots the swapped
        // width and height are the ones that get used.
        if (flip != RotateFlipType.RotateNoneFlipNone) img.RotateFlip(flip);
    }
}
