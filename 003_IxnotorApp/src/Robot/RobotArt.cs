using System.Drawing;
using System.Drawing.Imaging;
using Ixnotor.Core.Robot;

namespace Ixnotor.App.Robot;

/// <summary>机器人的图：各图层的资源文件（Assets/Robot，按 RobotSkins.Asset 取名），和设置里皮肤一栏的预览图。</summary>
public static class RobotArt
{
    public enum PreviewPart { Both, Body, Dock }

    private static string Folder => Path.Combine(AppContext.BaseDirectory, "Assets", "Robot");

    /// <summary>图层的图片文件：皮肤自己的图，没画好的用石墨底图。</summary>
    internal static string Asset(RobotSkin skin, string layer)
    {
        var skinned = Path.Combine(Folder, skin.Asset(layer) + ".png");
        return File.Exists(skinned) ? skinned : Path.Combine(Folder, layer + ".png");
    }

    /// <summary>停在座子上的样子：座子和机身按 pixels 见方拼成一张 PNG（缓存在本地），没有图时返回 null。</summary>
    public static string? ParkedPreview(RobotSkin skin, int pixels, PreviewPart part)
    {
        string[] layers = part switch
        {
            PreviewPart.Body => ["RobotBody"],
            PreviewPart.Dock => ["RobotStation"],
            _ => ["RobotStation", "RobotBody"],
        };
        var files = layers.Select(layer => Asset(skin, layer)).Where(File.Exists).ToList();
        if (files.Count == 0 || pixels <= 0) return null;

        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixnotor", "robot", $"{skin}-{part}-{pixels}.png");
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
}
