/*
 * Resolves each robot layer image, falling back to the base layer file, and builds two kinds of
 * PNG: a square preview of the parked robot cached on disk, and a desktop picture for the console
 * glass built in memory. Asset is the one path resolver; ParkedPreview and RobotWindow.Picture
 * both read through it, so a skin without its own file shows the base layer instead. ParkedPreview
 * reuses its cached file until a source layer is newer. DesktopPicture builds a new stream on
 * every call and leaves disposing it to the caller.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Ixnotor.Core.Robot;
using Ixnotor.Platform.Desktop;

namespace Ixnotor.App.Robot;

/// <summary>机器人的图：各图层的资源文件（Assets/Robot，按 RobotSkins.Asset 取名），设置里皮肤一栏的预览图，
/// 和控制台玻璃上的桌面画面。</summary>
public static class RobotArt
{
    public enum PreviewPart { Both, Body, Dock }

    /// <summary>
    /// Resolved from the executable's folder, so lookup does not depend on the working directory.
    /// </summary>
    private static string Folder => Path.Combine(AppContext.BaseDirectory, "Assets", "Robot");

    /// <summary>图层的图片文件：皮肤自己的图，没画好的用石墨底图。</summary>
    internal static string Asset(RobotSkin skin, string layer)
    {
        var skinned = Path.Combine(Folder, skin.Asset(layer) + ".png");
        // If the skin's own file is missing, the base path is returned even when that file is
        // absent too, so callers still check File.Exists.
        return File.Exists(skinned) ? skinned : Path.Combine(Folder, layer + ".png");
    }

    /// <summary>停在座子上的样子：座子和机身按 pixels 见方拼成一张 PNG（缓存在本地），没有图时返回 null。</summary>
    public static string? ParkedPreview(RobotSkin skin, int pixels, PreviewPart part)
    {
        // Order matters: the station is drawn first and the body last, on top of it.
        string[] layers = part switch
        {
            PreviewPart.Body => ["RobotBody"],
            PreviewPart.Dock => ["RobotStation"],
            _ => ["RobotStation", "RobotBody"],
        };
        var files = layers.Select(layer => Asset(skin, layer)).Where(File.Exists).ToList();
        // A zero or negative size could not make a bitmap, so it returns null just as when no art
        // exists.
        if (files.Count == 0 || pixels <= 0) return null;

        // The file name holds skin, part and size, so each combination gets its own cached file.
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixnotor", "robot", $"{skin}-{part}-{pixels}.png");
        // The cached file is reused only while it is at least as new as every source layer, so
        // replacing an asset forces a redraw.
        if (File.Exists(cache) && File.GetLastWriteTimeUtc(cache) >= files.Max(File.GetLastWriteTimeUtc)) return cache;
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        using (var canvas = new Bitmap(pixels, pixels))
        {
            using (var graphics = Graphics.FromImage(canvas))
            {
                foreach (var file in files)
                {
                    // 每层底边居中贴齐；停在座子上时机身小一圈。
                    using var layer = System.Drawing.Image.FromFile(file);
                    // With two layers the last one is the body, fitted into 75% of the square: at
                    // pixels 96, a 200×100 body gets fit = min(72/200, 72/100) = 0.36 and is drawn
                    // 72×36 at x 12, y 60.
                    var size = pixels * (files.Count > 1 && file == files[^1] ? 0.75 : 1);
                    var fit = Math.Min(size / layer.Width, size / layer.Height);
                    float width = (float)(layer.Width * fit), height = (float)(layer.Height * fit);
                    graphics.DrawImage(layer, (pixels - width) / 2, pixels - height, width, height);
                }
            }
            canvas.Save(cache, ImageFormat.Png);
        }
        return cache;
    }

    /// <summary>控制台玻璃上的桌面画面：area 这块桌面缩成 width×height 像素的 PNG，只在内存里。
    /// live 时截桌面图标那层窗口自己（只有壁纸和图标，截不到任何窗口）；否则拿当前壁纸，把各图标的位置标上去。</summary>
    internal static MemoryStream DesktopPicture(bool live, Box area, int width, int height)
    {
        using var canvas = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(canvas))
        {
            graphics.Clear(Color.Black);
            var glass = new Rectangle(0, 0, width, height);
            var view = live ? DesktopIcons.ListView() : 0;
            // 0 means no icon-list window was found; in live mode, if the window is missing or its
            // rect can't be read, neither branch draws and the glass stays black.
            if (view != 0 && GetWindowRect(view, out var bounds))
            {
                using var shot = new Bitmap(bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
                using (var capture = Graphics.FromImage(shot))
                {
                    var dc = capture.GetHdc();
                    PrintWindow(view, dc, 2 /* PW_RENDERFULLCONTENT */);
                    capture.ReleaseHdc(dc);
                }
                // The source rectangle moves area from desktop coordinates into the capture's own:
                // with the window's left edge at 0 and area.X 100, sampling starts 100 pixels into
                // the shot.
                graphics.DrawImage(shot, glass, new RectangleF((float)(area.X - bounds.Left), (float)(area.Y - bounds.Top),
                    (float)area.Width, (float)area.Height), GraphicsUnit.Pixel);
            }
            else if (!live)
            {
                if (DesktopIcons.Wallpaper() is { } file && File.Exists(file))
                {
                    using var wallpaper = System.Drawing.Image.FromFile(file);
                    graphics.DrawImage(wallpaper, glass);
                }
                if (DesktopIcons.Read() is { } snapshot)
                {
                    // Marks use the same factor as the wallpaper stretch, so an icon at area.X
                    // lands at x 0 on the glass.
                    float scaleX = (float)(width / area.Width), scaleY = (float)(height / area.Height);
                    using var mark = new SolidBrush(Color.FromArgb(200, 255, 255, 255));
                    foreach (var icon in snapshot.Icons)
                        graphics.FillRectangle(mark, (float)(icon.X - area.X) * scaleX, (float)(icon.Y - area.Y) * scaleY, snapshot.IconSize * scaleX, snapshot.IconSize * scaleY);
                }
            }
        }
        var png = new MemoryStream();
        canvas.Save(png, ImageFormat.Png);
        // The stream is rewound so a reader such as BitmapImage.SetSource starts at the PNG
        // header.
        png.Position = 0;
        return png;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] private static extern bool PrintWindow(nint hwnd, nint dc, uint flags);
}
