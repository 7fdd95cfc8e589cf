using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Ixnotor.Core.Preview;
using Windows.System;

namespace Ixnotor.App.Controls;

/// <summary> A record of quiet blocks: the fallen track at rest, a rising tower toward Build. </summary>
/// <remarks>
/// This CONTROL advances nothing — a caller drives <see cref="Progress"/>. The width is
/// divided into a fixed count of slots, one block per slot.
/// Emphasis applies only during interaction.
/// </remarks>
public sealed class DominoBar : UserControl
{
    /// <summary>
    /// There is one rectangle per slot, in the same order as the canvas children. Draw indexes both
    /// by slot.
    /// </summary>
    private readonly Canvas _canvas;
    private readonly List<Rectangle> _blocks;
    private const double RestHeight = 20, FullHeight = 44;
    private double _progress, _emphasis;
    private bool _dragging, _hovering;

    /// <summary> The fraction of the record built, 0 (rest) – 1 (full). </summary>
    public double Progress
    {
        get => _progress;
        set
        {
            _progress = TidyMotion.Clamp(value);
            Draw();
        }
    }

    /// <summary> Fires while the pointer or keyboard moves the fraction; the caller sets <see cref="Progress"/>. </summary>
    public event Action<double>? Scrubbed;

    /// <summary> Fires when the scrub gesture ends on its own; the fraction announced is the preview fraction. </summary>
    public event Action<double>? Released;

    public DominoBar()
    {
        // The background is transparent rather than null so the gaps between blocks still take
        // pointer presses.
        _canvas = new Canvas { Height = FullHeight, Background = new SolidColorBrush(Colors.Transparent) };
        _blocks = new List<Rectangle>();
        Content = _canvas;
        Height = FullHeight;
        IsTabStop = true;
        UseSystemFocusVisuals = false;             // a white-scrim record under the default dotted ring is not quiet
        // The slot count follows the width, so a resize replaces every block.
        SizeChanged += (_, _) => Rebuild();
        ActualThemeChanged += (_, _) => Draw();    // theme colors are read again on every draw
        PointerEntered += (_, _) => { _hovering = true; UpdateEmphasis(); };
        PointerExited += (_, _) => { _hovering = false; UpdateEmphasis(); };
        PointerPressed += OnPressed;
        PointerMoved += OnMoved;
        PointerReleased += OnReleasedPointer;
        // Losing capture ends a drag just like a release. The _dragging guard makes sure Released
        // fires only once per gesture.
        PointerCaptureLost += (_, _) =>
        {
            if (!_dragging) return;
            _dragging = false;
            UpdateEmphasis();
            Released?.Invoke(_progress);
        };
        GotFocus += (_, _) => UpdateEmphasis();
        LostFocus += (_, _) => UpdateEmphasis();
        KeyDown += OnKeyDown;
        AutomationProperties.SetName(this, L.P("整理预览进度"));
    }

    private bool Interactive => IsEnabled;
    /// <summary>
    /// Emphasis is only 0 or 1. Draw blends its sizes between those ends, for example a band height
    /// of 20 at 0 and 44 at 1.
    /// </summary>
    private void UpdateEmphasis() { _emphasis = Interactive && (_hovering || _dragging || FocusState != FocusState.Unfocused) ? 1 : 0; Draw(); }

    private void OnPressed(object sender, PointerRoutedEventArgs args)
    {
        if (!Interactive) return;
        _dragging = true;
        CapturePointer(args.Pointer);
        // Taking focus lets the arrow keys keep scrubbing after the press. Emphasis also stays on
        // while the bar is focused.
        Focus(FocusState.Programmatic);
        Scrub(args);
    }

    private void OnMoved(object sender, PointerRoutedEventArgs args)
    {
        if (_dragging) Scrub(args);
    }

    private void OnReleasedPointer(object sender, PointerRoutedEventArgs args)
    {
        if (!_dragging) return;
        // _dragging is cleared before capture is released, so the PointerCaptureLost handler
        // returns early instead of firing Released a second time.
        _dragging = false;
        ReleasePointerCapture(args.Pointer);
        UpdateEmphasis();
        Released?.Invoke(_progress);
    }

    private void Scrub(PointerRoutedEventArgs args)
    {
        var position = args.GetCurrentPoint(_canvas).Position.X;
        // Zero width gives 0 instead of dividing by zero. With a width of 300, x = 150 gives 0.5.
        Progress = ActualWidth > 0 ? position / ActualWidth : 0;
        UpdateEmphasis();
        Scrubbed?.Invoke(_progress);
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (!Interactive) return;
        // Left and Right step by 5%, so twenty presses cross the whole record. Keys raise only
        // Scrubbed and never Released.
        var delta = args.Key switch { VirtualKey.Left => -0.05, VirtualKey.Right => 0.05, _ => 0 };
        if (delta == 0) return;
        Progress += delta;
        Scrubbed?.Invoke(_progress);
        args.Handled = true;
    }

    /// <summary> One slot per about 8 px; never fewer than 24, so the record reads as a record, not a bar. </summary>
    private int Count => Math.Max(24, (int)(ActualWidth / 8));

    private void Rebuild()
    {
        _canvas.Children.Clear();
        _blocks.Clear();
        // No blocks exist until the first non-zero size. Draw returns early until then.
        if (ActualWidth <= 0) return;          // built on the first measure
        for (var s = 0; s < Count; s++)
        {
            var block = new Rectangle { RadiusX = 1.2, RadiusY = 1.2 };
            block.RenderTransform = new CompositeTransform();
            _blocks.Add(block);
            _canvas.Children.Add(block);
        }
        Draw();
    }

    /// <summary> Emphasis changes thickness and height and width; motion owns transform and color. </summary>
    private void Draw()
    {
        // At emphasis 0 the band is 20 high from top 12 with baseline 30. At emphasis 1 it is 44
        // high from top 0 with baseline 39.
        if (_blocks.Count == 0) return;
        var n = _blocks.Count;
        var slot = ActualWidth / n;                // each slot's width
        var emphasis = _emphasis;
        var thickness = 0.45 + 0.55 * emphasis;
        var restWidth = 2.4 + 0.8 * emphasis;
        var builtWidth = 3.2 + 1.8 * emphasis;
        var height = RestHeight + 24 * emphasis;
        var bandTop = (FullHeight - height) / 2;
        var baseline = bandTop + height - (2 + 3 * emphasis);
        var fallen = Theme.Color(this, "IxnotorBar");
        var resting = Theme.Color(this, "IxnotorSubtleText");
        var tip = Theme.Color(this, "IxnotorAccent");
        for (var s = 0; s < n; s++)
        {
            var fall = DominoMotion.Fallen(s, n, _progress);
            var build = DominoMotion.Built(s, n, _progress);
            var eased = DominoMotion.Ease(build);
            var restHeight = DominoMotion.Height(s, n) * thickness;
            // A fully built block stands two slots tall less 2, so 14 px for 8 px slots. The last
            // block stands one slot less 2, so 6 px.
            var builtHeight = s == n - 1 ? slot - 2 : 2 * slot - 2;
            var blockHeight = restHeight + (builtHeight - restHeight) * eased;
            var width = restWidth + (builtWidth - restWidth) * eased;
            var tilt = 90 - DominoMotion.RestTilt(s) * (1 - eased);
            // Odd slots rise by builtWidth + 1.2 as they build, 4.4 px at emphasis 0, which
            // staggers the tower.
            var setback = s % 2 == 0 ? 0.0 : builtWidth + 1.2;
            var hop = DominoMotion.Hop(build) * (6 + 9 * emphasis);
            var block = _blocks[s];
            block.Width = width;
            block.Height = Math.Max(1, blockHeight);
            // A block that has started to build blends from resting toward the accent. Otherwise
            // it blends from fallen toward resting as it falls.
            block.Fill = new SolidColorBrush(build > 0 ? Mix(resting, tip, eased) : Mix(fallen, resting, fall));
            // The right edge stays at s * slot + restWidth, so a block widens to the left.
            Canvas.SetLeft(block, s * slot + restWidth - width);
            Canvas.SetTop(block, baseline - setback * eased - hop - blockHeight);
            var transform = (CompositeTransform)block.RenderTransform;
            // The block rotates about its bottom-right corner, the same edge that stays put as it
            // widens.
            transform.CenterX = width;
            transform.CenterY = blockHeight;
            transform.Rotation = tilt * fall;
        }
    }

    private static Windows.UI.Color Mix(Windows.UI.Color from, Windows.UI.Color to, double t)
    {
        // Each channel is rounded on its own. Halfway from 0 to 255 gives 128.
        byte Lerp(byte a, byte b) => (byte)Math.Round(a + (b - a) * t);
        return Windows.UI.Color.FromArgb(Lerp(from.A, to.A), Lerp(from.R, to.R), Lerp(from.G, to.G), Lerp(from.B, to.B));
    }
}
