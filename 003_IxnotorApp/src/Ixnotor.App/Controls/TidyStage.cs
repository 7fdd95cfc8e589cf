/*
 * Draws an animated preview of a tidy run on one Canvas. Rebuild turns the current TidyPreview and
 * the control's width into folder tiles and file chips, and caches the tile frames and chip
 * scatter origins from TidyStageLayout. Draw then moves, scales and fades every element from the
 * single Progress value. Rebuild runs when Preview is set or the size changes. Progress and theme
 * changes only call Draw, so per-frame work reuses the cached geometry and element lists.
 */
using System.Linq;
using Ixnotor.Core.Preview;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixnotor.App.Controls;

/// The tidy choreography stage: each file chip flies from its scattered
/// origin into its destination folder tile, and the tile fills as the
/// chips land. The stage computes every frame from Progress and draws it
/// directly on one Canvas.
public sealed partial class TidyStage : UserControl
{
    /// The spread of the chips' staggered starts in the prototype's materialising reveal.
    private const double ChipStagger = 0.7;

    /// One Canvas: folder tiles first, then the chip cells. Z order among
    /// siblings is child order.
    private readonly Canvas _canvas = new();
    /// <summary>
    /// Chip cells in the same order as _preview.Chips and _origins; Draw relies on that shared
    /// index.
    /// </summary>
    private readonly List<(FrameworkElement Element, TidyPreview.Chip Chip)> _chips = [];
    /// <summary>
    /// Per tile: the stack panel, the full-folder image whose opacity shows the fill, the count
    /// text and the tile data.
    /// </summary>
    private readonly List<(StackPanel Element, Image Picture, TextBlock Count, TidyPreview.Tile Tile)> _tiles = [];

    private TidyPreview? _preview;
    private double _progress;
    /// <summary>
    /// Scatter start positions, one per chip, indexed like _chips.
    /// </summary>
    private (double X, double Y)[] _origins = [];
    /// <summary>
    /// Layout frame of each tile; Draw skips its work unless this count matches _tiles.
    /// </summary>
    private IReadOnlyList<(double X, double Y, double Width, double Height)> _tileFrames = [];

    /// The size every folder bitmap is drawn at.
    const double FolderWidth = 72, FolderHeight = 64;

    /// <summary>
    /// Menu text for the keep item, read only during Rebuild, so a change shows after the next
    /// Preview set or resize.
    /// </summary>
    public string KeepTitle { get; set; } = "";

    public TidyStage()
    {
        Content = _canvas;
        // A size change rebuilds every element, since the stage height and all frames depend on
        // the width.
        SizeChanged += (_, _) => Rebuild();
        // A theme change only reruns Draw; nothing is rebuilt.
        ActualThemeChanged += (_, _) => Draw();
    }

    public TidyPreview? Preview
    {
        get => _preview;
        set
        {
            _preview = value;
            // Setting null clears the canvas; a preview set before the control has a width draws
            // nothing until the first SizeChanged.
            Rebuild();
        }
    }

    /// <summary>
    /// Checked only in Rebuild: when set, each chip gets a context menu that passes the chip's Path
    /// to it, so assign it before Preview for the menus to exist.
    /// </summary>
    public Action<string>? Keep { get; set; }

    /// 0→1; TidyMotion gives every element its slice.
    public double Progress
    {
        get => _progress;
        set
        {
            // Stored clamped, then drawn at once; no rebuild is needed.
            _progress = TidyMotion.Clamp(value);
            Draw();
        }
    }

    static Image FolderImage(string name) => new()
    {
        Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
            new Uri("ms-appx:///Assets/Folder/" + name + ".png")),
        Width = FolderWidth,
        Height = FolderHeight,
        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
    };

    void Rebuild()
    {
        _canvas.Children.Clear();
        _chips.Clear();
        _tiles.Clear();
        double width = ActualWidth;
        if (_preview is null || width <= 0) return;
        // The stage height comes from the chip count and width and is set on both the control and
        // the canvas.
        double height = TidyStageLayout.Height(_preview.Chips.Count, width);
        Height = height;
        _canvas.Height = height;
        // The geometry helpers iterate the input; measure it once for the
        // per-frame Draw calls that reuse the cache below.
        _tileFrames = TidyStageLayout.TileFrames(_preview.Tiles.Count, width, height);
        // Each chip's Seed feeds the scatter, and ToArray keeps the result index-aligned with the
        // chips added below.
        _origins = TidyStageLayout.ScatterOrigins(
            _preview.Chips.Select(chip => chip.Seed).ToList(), width).ToArray();

        // Each tile stacks two frames of one art: the empty folder and a
        // full one on top whose opacity is the materialise fade.
        foreach (var tile in _preview.Tiles)
        {
            var full = FolderImage("FolderFull");
            full.Opacity = 0; // the full folder fades in from 0
            var art = new Grid { Width = FolderWidth, Height = FolderHeight, HorizontalAlignment = HorizontalAlignment.Center };
            art.Children.Add(FolderImage("FolderEmpty"));
            art.Children.Add(full);
            var name = new TextBlock
            {
                Text = tile.Name,
                Style = Theme.TextStyle("IxnotorBody"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxLines = 1,
            };
            var count = Motion.TabularDigits(new TextBlock
            {
                Style = Theme.TextStyle("IxnotorCaption"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            // The ScaleTransform is created here so Draw can cast it and change its centre and
            // scale each frame.
            var element = new StackPanel
            {
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Bottom,
                Children = { art, name, count },
                RenderTransform = new Microsoft.UI.Xaml.Media.ScaleTransform(),
            };
            _tiles.Add((element, full, count, tile));
            _canvas.Children.Add(element);
        }

        foreach (var chip in _preview.Chips)
        {
            // The 164 × 36 size is what Draw's landing offset of 82 assumes, and the centred
            // CompositeTransform lets Draw rotate and shrink the chip about its middle.
            var cell = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Width = 164,
                Height = 36,
                RenderTransform = new Microsoft.UI.Xaml.Media.CompositeTransform(),
                RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
                Children =
                {
                    new FileIcon { Path = chip.Path, FallbackSymbol = chip.Icon, Size = 26, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock
                    {
                        Text = chip.Name,
                        Style = Theme.TextStyle("IxnotorCaption"),
                        Foreground = Theme.Brush(this, "IxnotorText"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxWidth = 130,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };
            if (Keep is { } keep)
            {
                var item = new MenuFlyoutItem { Text = KeepTitle };
                item.Click += (_, _) => keep(chip.Path);
                cell.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    Microsoft.UI.Colors.Transparent); // keeps the cell hit-testable
                cell.ContextFlyout = new MenuFlyout
                {
                    Items = { item },
                };
            }
            _chips.Add((cell, chip));
            _canvas.Children.Add(cell);
        }

        Draw();
    }

    void Draw()
    {
        // Skips drawing until Rebuild has built tiles matching the cached frames, e.g. after
        // Rebuild returned early while stale frames remain.
        if (_preview is null || _tileFrames.Count != _tiles.Count) return;
        // Each chip gets its own progress slice from the shared _progress, staggered by its index
        // across ChipStagger.
        double[] chipProgress = _chips.Select((_, index) => TidyMotion.Staggered(_progress, index, _chips.Count, ChipStagger)).ToArray();

        for (int index = 0; index < _tiles.Count; index++)
        {
            var (element, full, countText, tile) = _tiles[index];
            var frame = _tileFrames[index];
            // Indices of chips headed for this tile; a chip whose Tile is out of range flies to
            // the last frame below but counts toward no tile.
            var arriving = Enumerable.Range(0, _chips.Count).Where(chip => _chips[chip].Chip.Tile == index).ToList();
            // A landed chip counts fully and one in flight counts 60% of its progress; e.g. two
            // chips, one landed and one at 0.5, give (1 + 0.3) / 2 = 0.65. A tile with no chips
            // follows _progress itself.
            double materialise = arriving.Count == 0 ? _progress : arriving.Average(chip =>
                chipProgress[chip] >= 0.999 ? 1 : chipProgress[chip] * 0.6);
            // With tile.Count 10 and materialise 0.65 this is Math.Round(6.5), which rounds to
            // even and shows 6.
            int materialised = (int)Math.Round(tile.Count * materialise);
            // The landing pulses of all chips on this tile add up, clamped so several landings
            // together keep the tile's scale between 0.88 and 1.2.
            double pulse = Math.Clamp(arriving.Sum(chip => TidyMotion.LandingPulse(chipProgress[chip])), -0.12, 0.2);

            element.Width = frame.Width;
            element.Height = frame.Height;
            Canvas.SetLeft(element, frame.X);
            Canvas.SetTop(element, frame.Y);
            // Tiles start at 0.8 opacity and reach full opacity once progress is 0.4.
            element.Opacity = .8 + .2 * TidyMotion.Clamp(_progress / .4);
            // The full folder is completely shown once materialise reaches 0.4; e.g. 0.65 * 2.5
            // clamps to 1.
            full.Opacity = TidyMotion.Clamp(materialise * 2.5);
            var scale = (Microsoft.UI.Xaml.Media.ScaleTransform)element.RenderTransform;
            scale.CenterX = frame.Width / 2;
            scale.CenterY = frame.Height - 42; // on the cabinet's aperture
            scale.ScaleX = scale.ScaleY = 1 + pulse;
            // Before any file lands, one figure space stands in for each digit of tile.Count, e.g.
            // two spaces for 12.
            countText.Text = materialised <= 0
                ? new string('\u2007', tile.Count.ToString().Length) // figure spaces hold the width
                : StableNumber.Padded(materialised, tile.Count);
        }

        for (int index = 0; index < _chips.Count; index++)
        {
            var (element, chip) = _chips[index];
            double progress = chipProgress[index];
            var origin = _origins[index];
            // Math.Min keeps an out-of-range Tile index on the last frame.
            var target = _tileFrames[Math.Min(chip.Tile, _tileFrames.Count - 1)];
            // 82 is half the cell width, which centres the cell on the tile; e.g. a tile at X 100
            // with width 200 gives 118, so the cell spans 118 to 282 around 200.
            double landingX = target.X + target.Width / 2 - 82; // Canvas.Left of the 164-px cell
            // The landing point is 8 px below the tile frame's top.
            double landingY = target.Y + 8;
            Canvas.SetLeft(element, TidyMotion.Lerp(origin.X, landingX, progress));
            Canvas.SetTop(element, TidyMotion.Lerp(origin.Y, landingY, progress));
            var transform = (Microsoft.UI.Xaml.Media.CompositeTransform)element.RenderTransform;
            // The seeded tilt unwinds to zero as the chip flies, and the chip shrinks to 35% of
            // its size.
            transform.Rotation = TidyStageLayout.Tilt(chip.Seed) * (1 - progress);
            transform.ScaleX = transform.ScaleY = TidyMotion.Lerp(1, .35, progress);
            // Over the last fifth of the flight the chip fades linearly, e.g. progress 0.9 halves
            // FlightOpacity; from 0.999 on it is hidden outright.
            element.Opacity = progress >= .999
                ? 0
                : TidyMotion.FlightOpacity(progress)
                    * (1 - Math.Max(0, (progress - .8) / .2));
        }

    }
}
