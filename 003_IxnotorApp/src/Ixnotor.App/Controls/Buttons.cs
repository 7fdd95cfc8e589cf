/*
 * Builds WinUI buttons in a few fixed visual weights. Primary, Secondary, Text and Neutral all go
 * through Make, which reads theme brushes from the scope element, pins the template's per-state
 * brush keys, and wires hover and disabled opacity. Primary and Secondary then pass the button to
 * Dress, which lays a glass fill and rim over those brushes. Glassy gives a button built elsewhere
 * the same dressing and opacity behavior.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;

namespace Ixnotor.App.Controls;

/// <summary> Three sanctioned button weights, applied hard: primary | secondary | text. </summary>
public static class Buttons
{
    /// <summary> Pearl fill with accent text — the single most important action. </summary>
    public static Button Primary(FrameworkElement scope, string text, RoutedEventHandler click)
    {
        // Dress overwrites every background state that Make set, so from the accent keys only the
        // foreground survives.
        var button = Make(scope, text, click, "IxnotorAccent", "IxnotorAccentText",
            height: 36, padding: 18);
        Dress(button, Glass.Pearl, Glass.PearlEdge);
        button.FontWeight = FontWeights.SemiBold;
        return button;
    }

    /// <summary> Control fill — secondary, equally weighted actions. </summary>
    public static Button Secondary(FrameworkElement scope, string text, RoutedEventHandler click, double height = 36)
    {
        // Height sets padding and size: the default 36 gets padding 16 and font 14, while 30 gets
        // padding 10 and font 13.
        var button = Make(scope, text, click, "IxnotorAccentSoft", "IxnotorText",
            height: height, padding: height >= 36 ? 16 : 10);
        Dress(button, Glass.Fill, Glass.Rim);
        return button;
    }

    /// <summary> Dresses an existing button in glass fill and rim, with the usual hover and disabled opacity. </summary>
    public static Button Glassy(Button button)
    {
        // A disabled button rests at 40% opacity, and Settle restores that after a hover.
        void Settle() => button.Opacity = button.IsEnabled ? 1 : 0.4;

        Dress(button, Glass.Fill, Glass.Rim);
        // A default CornerRadius is all zeros, so only an unrounded button gets 8 and an explicit
        // radius is kept.
        if (button.CornerRadius == default) button.CornerRadius = new CornerRadius(8);
        button.PointerEntered += (_, _) => button.Opacity = 0.92;
        button.PointerExited += (_, _) => Settle();
        button.IsEnabledChanged += (_, _) => Settle();
        // Settle runs on Loaded so a button disabled before it is shown starts dimmed.
        button.Loaded += (_, _) => Settle();
        return button;
    }

    private static void Dress(Button button, Brush fill, Brush edge)
    {
        button.Background = fill;
        button.BorderBrush = edge;
        button.BorderThickness = new Thickness(1);
        // The empty suffix is the rest state; unlike Make, the Disabled border brush is set here
        // too.
        foreach (var state in new[] { "", "PointerOver", "Pressed", "Disabled" })
        {
            button.Resources["ButtonBackground" + state] = fill;
            button.Resources["ButtonBorderBrush" + state] = edge;
        }
    }

    /// <summary> No box at all — a quiet link-weight action. </summary>
    public static Button Text(FrameworkElement scope, string text, RoutedEventHandler click)
        => Make(scope, text, click, null, "IxnotorAccent", height: 36, padding: 10);

    /// <summary> Neutral chip for dense containers (destination rows): quieter than secondary. </summary>
    public static Button Neutral(FrameworkElement scope, string text, RoutedEventHandler click)
        => Make(scope, text, click, "IxnotorControlFill", "IxnotorSecondaryText", height: 30, padding: 10);

    private static Button Make(FrameworkElement scope, string text, RoutedEventHandler click,
        string? fillKey, string textKey, double height, double padding)
    {
        var fill = fillKey is null ? new SolidColorBrush(Colors.Transparent) : Theme.Brush(scope, fillKey);
        var foreground = Theme.Brush(scope, textKey);
        var button = new Button
        {
            Content = text,
            Height = height,
            Padding = new Thickness(padding, 0, padding, 0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            FontFamily = Theme.Font,
            FontSize = height >= 36 && fillKey == "IxnotorAccentSoft" ? 14 : 13,
            Background = fill,
            Foreground = foreground,
        };
        // Per-state keys in the button's own resources make the default template resolve to these
        // brushes, so hover and press keep the chosen colors and only change opacity.
        foreach (var state in new[] { "", "PointerOver", "Pressed" })
        {
            button.Resources["ButtonBackground" + state] = fill;
            button.Resources["ButtonForeground" + state] = foreground;
            button.Resources["ButtonBorderBrush" + state] = new SolidColorBrush(Colors.Transparent);
        }
        // The disabled state keeps the same colors; opacity 0.4 is its only visual cue.
        button.Resources["ButtonBackgroundDisabled"] = fill;
        button.Resources["ButtonForegroundDisabled"] = foreground;
        button.PointerEntered += (_, _) => button.Opacity = 0.92;
        button.PointerExited += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.4;
        button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.4;
        button.Loaded += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.4;
        button.Click += click;
        return button;
    }
}
