using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Ixnotor.App.Controls;

/// <summary>
/// A real file's own shell thumbnail, cached by path, with a glyph shown until it loads
/// or when it cannot be read.
/// </summary>
public sealed class FileIcon : UserControl
{
    /// <summary>
    /// The cache is shared by every icon and ignores case, so paths that differ only in case share
    /// one bitmap.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Grid _root = new();
    private readonly TablerIcon _fallback = new();
    /// <summary>
    /// The image is added after the glyph, so it draws on top once it has a source.
    /// </summary>
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private string? _path;

    public FileIcon()
    {
        _root.Children.Add(_fallback);
        _root.Children.Add(_image);
        Content = _root;
        IsTabStop = false;
        ActualThemeChanged += (_, _) => _fallback.Foreground = Theme.Brush(this, "IxnotorSecondaryText");
        Loaded += (_, _) => _fallback.Foreground = Theme.Brush(this, "IxnotorSecondaryText");
    }

    public double Size
    {
        get => Width;
        set { Width = Height = value; _fallback.Size = value * 0.8; }
    }

    public string FallbackSymbol { get => _fallback.Symbol ?? "file"; set => _fallback.Symbol = value; }

    /// <summary> The file to show; empty shows only the fallback glyph. </summary>
    public string? Path
    {
        get => _path;
        // Every set starts a new load without awaiting it. An older load that finishes late is
        // dropped by the path check below.
        set { _path = value; _ = LoadAsync(value); }
    }

    private async Task LoadAsync(string? path)
    {
        // The old thumbnail is cleared first, so a new path never shows the previous file's image
        // while it loads.
        _image.Source = null;
        _fallback.Visibility = Visibility.Visible;
        if (string.IsNullOrEmpty(path)) return;
        if (!Cache.TryGetValue(path, out var bitmap))
        {
            try
            {
                var file = await StorageFile.GetFileFromPathAsync(path);
                using StorageItemThumbnail thumbnail = await file.GetThumbnailAsync(
                    ThumbnailMode.SingleItem, 64, ThumbnailOptions.ResizeThumbnail);
                // A null thumbnail keeps the glyph and caches nothing, so the same path is tried
                // again next time.
                if (thumbnail is null) return;
                bitmap = new BitmapImage();
                await bitmap.SetSourceAsync(thumbnail);
                // A bitmap is cached only after its source has been set.
                Cache[path] = bitmap;
            }
            // A missing or unreadable file keeps the fallback glyph; anything else is a real fault.
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or COMException or ArgumentException)
            {
                return;
            }
        }
        if (_path != path) return;       // the path may have changed during the await
        _image.Source = bitmap;
        _fallback.Visibility = Visibility.Collapsed;
    }
}
