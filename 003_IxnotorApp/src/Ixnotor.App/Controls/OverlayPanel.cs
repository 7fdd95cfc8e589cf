using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using Ixnotor.Core.Models;

namespace Ixnotor.App.Controls;

// A scrim over the window, one rounded panel, and the ways out of it (the
// close button, Escape and a tap-away). The panel has a fixed width and
// scrolls header and body together when it outgrows the window.
public abstract class OverlayPanel : Grid
{
    protected abstract string Title { get; }

    // The body, below the header. Callers lay their own controls out in it.
    protected abstract void BuildBody(StackPanel body);

    protected OverlayPanel()
    {
        // Tap-away closes. Tapped fires anywhere inside this element, so
        // require that the gesture landed on the scrim itself: a tap on the
        // panel body or header must not close the panel.
        Tapped += (_, args) =>
        {
            if (ReferenceEquals(args.OriginalSource, this)) Close();
        };

        var escape = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Escape };
        escape.Invoked += (_, args) =>
        {
            // Marked handled so Escape stops here once the overlay has closed.
            args.Handled = true;
            Close();
        };
        KeyboardAccelerators.Add(escape);

        // The chrome is built in code with theme brushes, so it rebuilds on
        // a theme flip.
        ActualThemeChanged += (_, _) => Rebuild();
        // Loaded also runs Rebuild, so BuildBody runs on every load and every theme change.
        // Controls made there are recreated, and any state kept only in them is lost.
        Loaded += (_, _) => Rebuild();
    }

    // The header's centre column: SettingsDialog drops its tab switch
    // in here.
    protected virtual FrameworkElement? MakeHeaderCenter() => null;

    protected virtual double PanelWidth => 580;
    protected virtual Thickness PanelPadding => new(20, 16, 20, 20);

    // The corner curve is continuous on macOS; Windows' equivalent is a
    // per-panel size, so this is the knob a shape tunes.
    protected virtual double PanelCornerRadius => 12;

    protected virtual string? HeaderIcon => null;
    protected virtual bool HeaderShowsAppIcon => false;

    // A second line under the title, shown in the icon header only.
    protected virtual string? Subtitle => null;

    // Minimal surfaces drop the redundant in-panel
    // heading: the menu item has already said what this window is. The
    // header keeps its close button and any center column.
    protected virtual bool ShowsTitle => true;

    protected void Close() => App.Window?.CloseOverlay();

    protected void Rebuild()
    {
        // Drops the previous panel; otherwise each rebuild would stack another card on top.
        Children.Clear();
        // The scrim alpha is 0x73 ≈ 45% black in dark mode and 0x47 ≈ 28% in light mode.
        Background = new SolidColorBrush(ActualTheme == ElementTheme.Dark
            ? Color.FromArgb(0x73, 0x00, 0x00, 0x00)
            : Color.FromArgb(0x47, 0x1a, 0x1c, 0x22));

        // Grid children default to Stretch; a fixed width centred in the
        // window keeps the panel a card instead of filling the window.
        var panel = new Border
        {
            Width = PanelWidth,
            HorizontalAlignment = HorizontalAlignment.Center,
            // Sits up under the window chrome and grows into the space
            // beneath, so the card does not jump when its content changes
            // height.
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 100, 0, 24),

            // The mock's `radius-surface` (12px): fixed 20px reads as a
            // pill-ish card on wide panels.
            CornerRadius = new CornerRadius(PanelCornerRadius),

            // ToolTipBackground is a light grey on a light card in light
            // mode, so the header close button's ToolTip vanished — the
            // platform tooltip brush is not safe as a card fill.
            Background = Theme.Brush(this, "IxnotorModalPanel"),
            BorderBrush = Theme.Brush(this, "IxnotorHairline"),
            BorderThickness = new Thickness(1),
            // A theme shadow lifted 32px gives the card its elevation over
            // the scrim.
            Shadow = new ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 32)
        };

        var root = new StackPanel
        {
            Padding = PanelPadding,
            // Icon modals breathe 18px between header and body (HUD and
            // welcome refs); data-heavy panels keep the tighter 14.
            Spacing = HeaderIcon is null ? 14d : 18d
        };
        root.Children.Add(Header());

        // The top margin adds to the root spacing, so the header-to-body gap is 18 or 22 px.
        var body = new StackPanel { Spacing = 14d, Margin = new Thickness(0, 4, 0, 0) };
        BuildBody(body);
        root.Children.Add(body);

        // Horizontal scrolling is disabled so content is measured at the panel width and wraps
        // instead of overflowing sideways.
        panel.Child = new ScrollViewer
        {
            Content = root,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Children.Add(panel);
    }

    private Grid Header()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var heading = new TextBlock
        {
            Text = Title,
            FontFamily = Theme.Font,
            FontSize = 18,
            CharacterSpacing = -17,
            Foreground = Theme.Brush(this, "IxnotorText"),
            VerticalAlignment = VerticalAlignment.Center,
            // One line only: a long Subtitle once grew the header past 48px.
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Icon modals (welcome, rule editor): a badge plus a two-line
        // title. Panels that hide their title keep only the close button.
        if (ShowsTitle && HeaderIcon is not null)
        {
            var titleStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12
            };
            var badge = new Border
            {
                Width = (HeaderShowsAppIcon ? 44 : 38),
                Height = (HeaderShowsAppIcon ? 44 : 38),
                Child = HeaderShowsAppIcon
                    ? new Image
                    {
                        Source = new BitmapImage(new Uri("ms-appx:///Assets/AppIcon.png")),
                        Width = 44,
                        Height = 44,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    }
                    : new TablerIcon
                    {
                        Symbol = HeaderIcon!,
                        Size = 20,
                        Foreground = Theme.Brush(this, "IxnotorSecondaryText"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
            };
            var titleLines = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
            titleLines.Children.Add(heading);
            if (Subtitle is not null)
            {
                titleLines.Children.Add(new TextBlock
                {
                    Text = Subtitle,
                    Style = Theme.TextStyle("IxnotorLabel"),
                    Foreground = Theme.Brush(this, "IxnotorSubtleText"),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            titleStack.Children.Add(badge);
            titleStack.Children.Add(titleLines);
            grid.Children.Add(titleStack);
        }
        else if (ShowsTitle)
        {
            grid.Children.Add(heading);
        }

        // Compact headers take 28×28 (glyph 14). The
        // Fluent Border + a text ×
        // hover rectangle read as a badge floating below the chrome at this
        // smaller chrome size.
        var compact = HeaderIcon is null && ShowsTitle;
        var close = new Button
        {
            Width = compact ? 28 : 30,
            Height = compact ? 28 : 30,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            // The list row's hover brush is a backdrop-~4% value; used as
            // a solid behind a 30px button it painted a light disc that
            // bled past the panel corner.
            // No focus ring for a mouse-opened panel (Command-Pal pattern).
            IsTabStop = false,
            Content = new TablerIcon
            {
                Symbol = "x",
                Size = 14,
                Foreground = Theme.Brush(this, "IxnotorSubtleText")
            }
        };
        ToolTipService.SetToolTip(close, L.K("close"));
        AutomationProperties.SetName(close, L.K("close"));
        close.Click += (_, _) => Close();
        grid.Children.Add(close);
        Grid.SetColumn(close, 1);

        // The centre element spans both columns, so it sits in the middle
        // of the whole header rather than in the leftover span before the ✕.
        var center = MakeHeaderCenter();
        if (center is not null)
        {
            center.HorizontalAlignment = HorizontalAlignment.Center;
            center.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumnSpan(center, 2);
            grid.Children.Add(center);
        }
        return grid;
    }

    /// <summary>
    /// Wrapping caption text in the subtle brush, for intro lines inside a body.
    /// </summary>
    protected TextBlock Lead(string text) => new()
    {
        Text = text,
        Style = Theme.TextStyle("IxnotorCaption"),
        Foreground = Theme.Brush(this, "IxnotorSubtleText"),
        TextWrapping = TextWrapping.Wrap
    };
}
