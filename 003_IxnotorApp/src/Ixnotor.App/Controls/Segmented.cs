using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ixnotor.App.Controls;

/// <summary>The one segmented control: a glass track of equal-width pill segments in which the chosen one reads
/// as a lifted, lit, etched crystal slab while the rest recede. Colors mutate in place, so callers can keep the
/// returned border in whatever layout they own.</summary>
public static class Segmented
{
    /// <summary>
    /// Options are matched with the default equality comparer. If selected matches no option, no
    /// segment starts lit. The name is applied to the track, and each segment is named by its
    /// label.
    /// </summary>
    public static Border Make<T>(FrameworkElement scope, IReadOnlyList<(T Value, string Label)> options, T selected,
                                  Action<T> changed, double segmentPadding = 14, string? name = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        var segments = new List<(T Value, Button Button, TextBlock Text)>();
        // Rewrites every segment on each call, so exactly the matching one is lit and all others
        // are transparent.
        void Refresh(T chosen)
        {
            foreach (var (value, button, text) in segments)
            {
                bool on = EqualityComparer<T>.Default.Equals(value, chosen);
                button.Background = on ? Glass.Fill : new SolidColorBrush(Colors.Transparent);
                button.BorderBrush = on ? Glass.Rim : new SolidColorBrush(Colors.Transparent);
                text.Foreground = Theme.Brush(scope, on ? "IxnotorText" : "IxnotorSubtleText");
                // The "selected" status lets screen readers announce the chosen segment. An empty
                // string clears it on the rest.
                AutomationProperties.SetItemStatus(button, on ? "selected" : "");
            }
        }
        foreach (var (value, label) in options)
        {
            var text = new TextBlock { Text = label, FontFamily = Theme.Font, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            var button = new Button
            {
                Content = text, Height = 26, MinWidth = 0, Padding = new Thickness(segmentPadding, 0, segmentPadding, 0),
                CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), IsTabStop = true,
            };
            // The control's own content hover and press fade for every segment alike against the groove.
            button.Resources["ButtonBackgroundPointerOver"] = Theme.Brush(scope, "IxnotorControlFill");
            button.Resources["ButtonBackgroundPressed"] = Theme.Brush(scope, "IxnotorControlFill");
            button.Resources["ButtonBorderBrushPointerOver"] = Theme.Brush(scope, "IxnotorHairline");
            AutomationProperties.SetName(button, label);
            // The highlight moves before the callback runs. Clicking the already chosen segment
            // still calls changed.
            button.Click += (_, _) => { Refresh(value); changed(value); };
            segments.Add((value, button, text));
            row.Children.Add(button);
        }
        // The initial paint has to follow the loop, because Refresh walks the filled segment list.
        Refresh(selected);
        var track = new Border
        {
            Child = row, Padding = new Thickness(2), CornerRadius = new CornerRadius(8),
            Background = Glass.GrooveFill, BorderBrush = Glass.Hairline, BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        if (name != null) AutomationProperties.SetName(track, name);
        return track;
    }
}
