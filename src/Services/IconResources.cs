using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ObsaRex.Services;

/// <summary>
/// Icons for the window (app.ico) and the tray (tray.ico), both loaded from
/// the application's resources.
/// </summary>
public static class IconResources
{
    private const string Pack = "pack://application:,,,/app.ico";
    private const string TrayPack = "pack://application:,,,/tray.ico";

    /// <summary>
    /// Signed-out tray icon: the brand mark desaturated to greyscale, with the
    /// alpha channel passed through so transparent areas stay transparent.
    /// </summary>
    public static Icon TrayIcon(bool authed)
    {
        // Signed in, or when the greyscale render fails, the colour tray icon is returned
        // unchanged.
        Icon src = TrayIcon();
        if (authed) return src;
        try
        {
            // Never below 16 pixels, so the bitmap keeps a usable size if the reported small-icon
            // width is smaller.
            int size = Math.Max(16, System.Windows.Forms.SystemInformation.SmallIconSize.Width);
            // 32-bit ARGB keeps the source's transparency through the colour matrix.
            using var raw = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(raw))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                using var small = src.ToBitmap();

                // Y' = 0.299R + 0.587G + 0.114B applied to each channel:
                // saturation 0 (greyscale) with the alpha channel passed through.
                var m = new ColorMatrix(new[]
                {
                    new[] { 0.299f, 0.299f, 0.299f, 0f, 0f },
                    new[] { 0.587f, 0.587f, 0.587f, 0f, 0f },
                    new[] { 0.114f, 0.114f, 0.114f, 0f, 0f },
                    new[] { 0f,     0f,     0f,     1f, 0f },
                    new[] { 0f,     0f,     0f,     0f, 1f },
                });
                using var attrs = new ImageAttributes();
                attrs.SetColorMatrix(m);
                g.DrawImage(small,
                    new Rectangle(0, 0, size, size), 0, 0,
                    small.Width, small.Height, GraphicsUnit.Pixel, attrs);
            }
            // Icon.FromHandle does not own the handle, so the clone is an owned copy and the
            // native icon can be destroyed straight after.
            var handle = raw.GetHicon();
            using var icon = Icon.FromHandle(handle);
            var clone = (Icon)icon.Clone();
            DestroyIcon(handle);
            // The colour icon was loaded for this call only; the shared stock icon stays.
            if (!ReferenceEquals(src, SystemIcons.Application)) src.Dispose();
            return clone;
        }
        catch
        {
            // Any drawing or handle failure falls back to the colour icon.
            return src;
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr handle);

    public static BitmapImage WindowIcon()
        => new(new Uri(Pack));

    public static Icon TrayIcon()
    {
        try
        {
            var stream = System.Windows.Application.GetResourceStream(new Uri(TrayPack))?.Stream;
            // A missing resource yields the stock application icon rather than null.
            if (stream is null) return SystemIcons.Application;
            using (stream)
            {
                // Pick the encoded frame closest to the small-icon size
                // instead of taking the first frame.
                return new Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize);
            }
        }
        catch
        {
            return SystemIcons.Application;
        }
    }
}
