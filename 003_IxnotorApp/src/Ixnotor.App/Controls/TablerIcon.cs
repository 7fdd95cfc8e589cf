/*
 * Draws a named icon from TablerIcons.All on a 24-unit canvas that a Viewbox scales to Size.
 * Changing Symbol, Size or Foreground rebuilds the whole canvas, and an unknown or null symbol
 * leaves it empty.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Markup;
using Windows.UI;

namespace Ixnotor.App.Controls;

/// <summary>One Tabler icon as a Canvas of Paths (outline strokes, filled shape). Foreground colours every part.</summary>
public sealed class TablerIcon : UserControl
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(string), typeof(TablerIcon), new PropertyMetadata(null, (d, _) => ((TablerIcon)d).Rebuild()));
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(TablerIcon), new PropertyMetadata(16d, (d, _) => ((TablerIcon)d).Rebuild()));

    /// <summary>
    /// The Viewbox stays as Content throughout; only its child canvas is replaced.
    /// </summary>
    readonly Viewbox _box = new();

    public TablerIcon()
    {
        IsTabStop = false;
        Content = _box;
        // Paths capture the Foreground brush when built, so a foreground change must rebuild them.
        RegisterPropertyChangedCallback(Control.ForegroundProperty, (_, _) => Rebuild());
        // Default property values raise no change callback, so the first build happens here.
        Rebuild();
    }

    public string? Symbol { get => (string?)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

    void Rebuild()
    {
        _box.Width = _box.Height = Size;
        // With Size 16, the 24-unit grid draws at two-thirds scale.
        var canvas = new Canvas { Width = 24, Height = 24 };
        if (Symbol is not null && TablerIcons.All.TryGetValue(Symbol, out var parts))
            foreach (var p in parts)
            {
                // Parses each path-data string into a Geometry.
                var path = new Microsoft.UI.Xaml.Shapes.Path { Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), p.Data) };
                if (p.Filled) path.Fill = Foreground;
                else { path.Stroke = Foreground; path.StrokeThickness = 2; path.StrokeStartLineCap = PenLineCap.Round; path.StrokeEndLineCap = PenLineCap.Round; path.StrokeLineJoin = PenLineJoin.Round; }
                canvas.Children.Add(path);
            }
        _box.Child = canvas;
    }
}
