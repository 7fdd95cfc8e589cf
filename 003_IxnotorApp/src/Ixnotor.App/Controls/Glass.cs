using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Ixnotor.App.Controls;

/// <summary>
/// The glass material: the brushes for control faces, rims, fields and switches, plus the
/// helpers that apply them to controls and the page's ground.
/// </summary>
public static class Glass
{
    /// <summary>
    /// The value is read as 0xAARRGGBB. For example, 0x80FF0000 gives alpha 128, red 255, green 0
    /// and blue 0.
    /// </summary>
    private static Windows.UI.Color Hex(uint argb) =>
        Windows.UI.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>A top-to-bottom gradient between two colours.</summary>
    private static LinearGradientBrush Vertical(uint top, uint bottom) => new()
    {
        StartPoint = new Windows.Foundation.Point(0, 0),
        EndPoint = new Windows.Foundation.Point(0, 1),
        GradientStops =
        {
            new GradientStop { Color = Hex(top), Offset = 0 },
            new GradientStop { Color = Hex(bottom), Offset = 1 },
        },
    };

    /// <summary>The control's face: dark slate at 60% on the page.</summary>
    public static Brush Fill => Vertical(0x995B5F67, 0x992A2D33);

    /// <summary>The control's rim: white fading from 28% to 12%.</summary>
    public static Brush Rim => Vertical(0x47FFFFFF, 0x1FFFFFFF);

    /// <summary>The pearl switch at rest: a light grey gradient.</summary>
    public static Brush Pearl => Vertical(0xFFE9EAED, 0xFFA9ADB5);

    /// <summary>The pearl switch's rim: white fading out to transparent.</summary>
    public static Brush PearlEdge => Vertical(0xE6FFFFFF, 0x00FFFFFF);

    /// <summary>A field at rest: 28% ink on the page, a groove cut into the ground.</summary>
    public static Brush GrooveFill => new SolidColorBrush(Hex(0x47000000));

    /// <summary>A field's rim: a faint white hairline, just enough to read the edge.</summary>
    public static Brush Hairline => new SolidColorBrush(Hex(0x12FFFFFF));

    /// <summary>The on state: a blue gradient from sky to deep blue.</summary>
    public static Brush Blue => Vertical(0xFF479DFC, 0xFF0062C7);

    /// <summary>The on state's rim: a lighter blue fading to a translucent deep blue.</summary>
    public static Brush BlueRim => Vertical(0xFF84BBFE, 0x990062C7);

    /// <summary>The knob in the on switch: a light pearl, so it reads as lifted off the blue.</summary>
    public static Brush PearlKnob => Vertical(0xFFF7FAFD, 0xFFC8CFD9);

    /// <summary>
    /// A bundled icon from the app's Glass assets, square at the given size and centred.
    /// </summary>
    public static Image Icon(string name, double size = 64) => new()
    {
        Source = new BitmapImage(new Uri($"ms-appx:///Assets/Glass/{name}.png")),
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>
    /// A practical field: the groove fill and hairline rim, kept in every visual state.
    /// </summary>
    public static void GrooveField(TextBox box)
    {
        // Each read of GrooveFill or Hairline builds a new brush, so the property and the state
        // resources never share an instance.
        box.Background = GrooveFill;
        box.BorderBrush = Hairline;
        box.BorderThickness = new Thickness(1);
        box.CornerRadius = new CornerRadius(8);

        // The TextBox template swaps to these keys per state. Without "Focused", focusing the
        // field would bring back the default look.
        foreach (var state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            box.Resources["TextControlBackground" + state] = GrooveFill;
            box.Resources["TextControlBorderBrush" + state] = Hairline;
        }
    }

    /// <summary>
    /// Switches: blue with a pearl knob when on, the groove with a dark grey knob when off,
    /// in every visual state.
    /// </summary>
    public static void StyleSwitches(ResourceDictionary resources)
    {
        // These keys go into the given dictionary, so they affect every ToggleSwitch that resolves
        // its brushes from it. Each state gets its own brush instances.
        foreach (var state in new[] { "", "PointerOver", "Pressed", "Disabled" })
        {
            resources["ToggleSwitchFillOn" + state] = Blue;
            resources["ToggleSwitchStrokeOn" + state] = BlueRim;
            resources["ToggleSwitchKnobFillOn" + state] = PearlKnob;

            resources["ToggleSwitchFillOff" + state] = GrooveFill;
            resources["ToggleSwitchStrokeOff" + state] = Hairline;
            resources["ToggleSwitchKnobFillOff" + state] = Vertical(0xFF6A6E76, 0xFF3F4249);
        }
    }

    /// <summary>
    /// The checkbox takes the switch's on state and off state: blue with a white check when
    /// checked, the groove with a faint white rim when unchecked.
    /// </summary>
    public static void StyleCheckBox(CheckBox box)
    {
        var resources = box.Resources;
        var white = new SolidColorBrush(Colors.White);
        var off = new SolidColorBrush(Hex(0x3DFFFFFF));
        foreach (var state in new[] { "", "PointerOver", "Pressed", "Disabled" })
        {
            resources["CheckBoxCheckBackgroundFillChecked" + state] = Blue;
            resources["CheckBoxCheckBackgroundStrokeChecked" + state] = BlueRim;
            resources["CheckBoxCheckGlyphForegroundChecked" + state] = white;

            resources["CheckBoxCheckBackgroundFillUnchecked" + state] = GrooveFill;
            resources["CheckBoxCheckBackgroundStrokeUnchecked" + state] = off;
        }
    }

    /// <summary>
    /// The app's one accent: a pearl grey scale, from near white in the lightest shade to
    /// slate in the darkest.
    /// </summary>
    public static void UsePearlAccent(ResourceDictionary resources)
    {
        // Overriding the system accent keys here makes accent-coloured controls use the pearl
        // scale instead of the user's accent. Light3 is the lightest shade and Dark3 the darkest.
        resources["SystemAccentColor"] = Hex(0xFFC9CCD2);
        resources["SystemAccentColorLight1"] = Hex(0xFFD5D7DC);
        resources["SystemAccentColorLight2"] = Hex(0xFFDFE0E4);
        resources["SystemAccentColorLight3"] = Hex(0xFFE9EAED);
        resources["SystemAccentColorDark1"] = Hex(0xFFA9ADB5);
        resources["SystemAccentColorDark2"] = Hex(0xFF8A8F99);
        resources["SystemAccentColorDark3"] = Hex(0xFF6A6E76);
    }

    /// <summary>
    /// The ground of the page: a faint light lobe plus a static grain, built at the device's
    /// own resolution and regenerated only when the page grows.
    /// </summary>
    public static FrameworkElement Ground()
    {
        // The ground never takes hits, so clicks reach the content laid over it.
        var ground = new Grid { IsHitTestVisible = false };

        // One faint white lobe above the top left corner, fading out across the page.
        ground.Background = new RadialGradientBrush
        {
            Center = new Windows.Foundation.Point(0.2, -0.1),
            GradientOrigin = new Windows.Foundation.Point(0.2, -0.1),
            RadiusX = 0.9,
            RadiusY = 1.1,
            GradientStops =
            {
                new GradientStop { Color = Hex(0x12FFFFFF), Offset = 0 },
                new GradientStop { Color = Hex(0x00FFFFFF), Offset = 1 },
            },
        };

        var grain = new GrainLayer();
        ground.Children.Add(grain.View);
        // The grain is rebuilt on resize, but Fit only acts when the page grows.
        ground.SizeChanged += (_, args) => grain.Fit(args.NewSize);
        return ground;
    }

    /// <summary>The noise as a tiled image, sized to follow the page.</summary>
    private sealed class GrainLayer
    {
        /// <summary>
        /// The tile is 256 × 256 BGRA pixels, which is 262,144 bytes. It is built once, kept in a
        /// static field and shared by every layer.
        /// </summary>
        private const int Tile = 256;
        private static byte[]? _tile;
        private int _width, _height;

        public Image View { get; }

        public GrainLayer()
        {
            View = new Image
            {
                IsHitTestVisible = false,
                Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            };
        }

        /// <summary>
        /// The noise's range, and the headroom that scales the darkening half of it.
        /// </summary>
        private const double Strength = 3, GroundLevel = 24;

        private static byte[] NoiseTile()
        {
            if (_tile is not null) return _tile;
            var pixels = new byte[Tile * Tile * 4];
            // A fixed seed gives the same grain on every run.
            var random = new Random(7);
            for (var index = 0; index < pixels.Length; index += 4)
            {
                // The wave lies in [-3, 3).
                var wave = (random.NextDouble() * 2 - 1) * Strength;
                // Positive waves are scaled over 231 and drawn as a white lift; negative ones
                // are scaled over the ground level and drawn as ink alpha only.
                var magnitude = (byte)Math.Round(wave >= 0 ? wave * 255.0 / 231 : -wave * 255.0 / GroundLevel);
                // A wave of 2 gives magnitude round(2.21) = 2, drawn as white 2 at alpha 2. A wave
                // of -3 gives round(31.9) = 32, drawn as black at alpha 32. The colour never
                // exceeds the alpha, which premultiplied BGRA requires.
                var lift = wave >= 0 ? magnitude : (byte)0;
                pixels[index] = lift;
                pixels[index + 1] = lift;
                pixels[index + 2] = lift;
                pixels[index + 3] = magnitude;
            }
            return _tile = pixels;
        }

        /// <summary>Re-generates the sheet only when the page outgrows it (grow-only).</summary>
        public void Fit(Windows.Foundation.Size size)
        {
            // Before the image is in a tree there is no XamlRoot, so the scale falls back to 1.
            var scale = View.XamlRoot?.RasterizationScale ?? 1;
            var width = (int)Math.Ceiling(size.Width * scale);
            var height = (int)Math.Ceiling(size.Height * scale);
            // Empty sizes are ignored. Each side only grows, so a page that gets wider but shorter
            // keeps the taller sheet.
            if (width <= 0 || height <= 0 || (width <= _width && height <= _height)) return;
            _width = Math.Max(width, _width);
            _height = Math.Max(height, _height);

            var tile = NoiseTile();
            var pixels = new byte[_width * _height * 4];
            for (var row = 0; row < _height; row++)
            {
                // Rows wrap every 256, so row 300 reads tile row 44.
                var source = (row % Tile) * Tile * 4;
                var target = row * _width * 4;
                for (var column = 0; column < _width; column += Tile)
                {
                    // The last copy in a row is cut to fit. A width of 600 copies 256, 256 and
                    // then 88 pixels.
                    var wide = Math.Min(Tile, _width - column) * 4;
                    Buffer.BlockCopy(tile, source, pixels, target + column * 4, wide);
                }
            }
            var bitmap = new WriteableBitmap(_width, _height);
            using (var stream = bitmap.PixelBuffer.AsStream())
                stream.Write(pixels, 0, pixels.Length);
            // Writing to the pixel buffer does not show anything until Invalidate is called.
            bitmap.Invalidate();
            View.Source = bitmap;
            // Dividing by the scale maps one bitmap pixel to one physical pixel. A 1000 px sheet
            // at scale 1.5 is laid out at about 667 units.
            View.Width = _width / scale;
            View.Height = _height / scale;
        }
    }
}
