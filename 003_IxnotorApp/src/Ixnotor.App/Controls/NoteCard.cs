/*
 * Builds a fixed-height notification card used for toasts and the tray popover: a Grid with a
 * vertical gradient background, a four-column row (lead, title and detail, optional action button,
 * optional close button) and a thin bar along the bottom. The NoteLead record picks which lead
 * element the constructor builds. After construction, the owner drives the card through write-only
 * properties: Remaining shortens the bar, Held switches the bar to a flat color and shows the
 * close button, and Ring swaps the bar for a circular progress ring around the lead. Title and
 * detail colors come from theme resources on load and again on each theme change.
 */
using System;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Ixnotor.App.Controls;

/// What stands in the lead slot of a note card.
public readonly record struct NoteLead(NoteLead.Kind What, string? Symbol = null) {
    /// <summary>
    /// Only Symbol uses the record's Symbol string; the constructor's default branch renders it as
    /// a TablerIcon.
    /// </summary>
    public enum Kind {
        FolderFull,
        FolderEmpty,
        Robot,
        AppIcon,
        Symbol,
    }

    public static NoteLead FolderFull => new(Kind.FolderFull);
    public static NoteLead FolderEmpty => new(Kind.FolderEmpty);
    public static NoteLead Robot => new(Kind.Robot);
    public static NoteLead AppIcon => new(Kind.AppIcon);
    /// Any Tabler glyph.
    public static NoteLead Icon(string tabler) => new(Kind.Symbol, tabler);
}

/// A toast or the tray popover card: a two-stop gradient card, the lead,
/// the texts, and a line at the bottom that measures the toast's life.
public sealed class NoteCard : Grid {
    /// Tray card width and the toast width.
    public const double TrayWidth = 340;
    public const double WindowWidth = 440;
    /// <summary>
    /// Every card gets this height whatever width it is given.
    /// </summary>
    public const double NoteHeight = 64;

    /// <summary>
    /// Unpacks an AARRGGBB value from the highest byte down; each cast to byte keeps only the low
    /// eight bits of its shift, so shifting by 16 isolates the red channel.
    /// </summary>
    private static Windows.UI.Color Hex(uint argb) =>
        Windows.UI.Color.FromArgb(
            (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    private readonly TextBlock _title;
    private readonly TextBlock _detail;
    private readonly Grid _leadBox;
    private readonly Image? _robot;
    private readonly ProgressRing _ring;
    private readonly Border _lineTrack;
    private readonly Border _line;
    private readonly Button? _close;
    /// <summary>
    /// Full bar length (card width minus the 14px margin on each side); Remaining scales it.
    /// </summary>
    private readonly double _lineWidth;
    /// <summary>
    /// Starts at 1, so the bar is full length until Remaining is first set.
    /// </summary>
    private double _remaining = 1;
    /// <summary>
    /// Read by PaintLine to choose between the flat and the gradient bar brush.
    /// </summary>
    private bool _held;

    /// <paramref name="close"/> adds the "x" (shown while held);
    /// <paramref name="action"/> runs from the action button.
    public NoteCard(
        string title,
        string detail,
        NoteLead lead,
        string? actionTitle,
        Action? action,
        Action? close,
        double width,
        double cornerRadius) {
        Width = width;
        Height = NoteHeight;
        CornerRadius = new CornerRadius(cornerRadius);
        Background = new LinearGradientBrush {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(0, 1),
            GradientStops = {
                new GradientStop { Color = Hex(0xFF3B3E44), Offset = 0 },
                new GradientStop { Color = Hex(0xFF25282D), Offset = 1 },
            },
        };
        BorderThickness = new Thickness(1);
        // The border gradient ends at 0.4 of the height, so with the default pad spread the lower
        // part keeps the second stop's color.
        BorderBrush = new LinearGradientBrush {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(0, 0.4),
            GradientStops = {
                new GradientStop { Color = Hex(0x2EFFFFFF), Offset = 0 },
                new GradientStop { Color = Hex(0x12FFFFFF), Offset = 1 },
            },
        };
        // Gives assistive technology the title as the card's name; the Title setter keeps the two
        // in step.
        AutomationProperties.SetName(this, title);

        // Column 0 is fixed at 40 for the lead and column 1 takes the rest; the two Auto columns
        // shrink to nothing when their buttons are not added.
        Grid grid = new() { ColumnSpacing = 12, Padding = new Thickness(12, 0, 12, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Children.Add(grid);

        _leadBox = new Grid { Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Center };
        // Added first so the lead picture draws above it; it stays collapsed until Ring gets a
        // value.
        _ring = new ProgressRing {
            Width = 40, Height = 40,
            IsIndeterminate = false, Minimum = 0, Maximum = 100, Value = 100,
            Foreground = new SolidColorBrush(Hex(0xFF479DFC)),
            Background = new SolidColorBrush(Hex(0x14FFFFFF)),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _leadBox.Children.Add(_ring);
        switch (lead.What) {
            case NoteLead.Kind.FolderFull or NoteLead.Kind.FolderEmpty:
                _leadBox.Children.Add(Picture(
                    lead.What == NoteLead.Kind.FolderFull ? "Folder/FolderFull" : "Folder/FolderEmpty",
                    40, 36));
                break;
            case NoteLead.Kind.Robot:
                // Skin index from the session settings, or 0 when there is no session.
                string skin = Ixnotor.Core.Robot.RobotSkins.Asset(
                    App.Session?.Settings.RobotSkin ?? 0, "RobotBody");
                // Skin not rasterized → the default body.
                if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "Robot", skin + ".png"))) {
                    skin = "RobotBody";
                }
                // Kept in a field so the Ring setter can shrink and restore it.
                _robot = Picture("Robot/" + skin, 38, 38);
                _leadBox.Children.Add(_robot);
                break;
            case NoteLead.Kind.AppIcon:
                _leadBox.Children.Add(Picture("AppIcon", 36, 36));
                break;
            // Handles Kind.Symbol; lead.Symbol is passed through as is and may be null.
            default:
                TablerIcon icon = new() {
                    Symbol = lead.Symbol, Size = 22,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                icon.Loaded += (_, _) => icon.Foreground = Theme.Brush(icon, "IxnotorAccent");
                _leadBox.Children.Add(icon);
                break;
        }
        grid.Children.Add(_leadBox);

        StackPanel texts = new() { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        _title = new TextBlock {
            Text = title,
            Style = Theme.TextStyle("IxnotorBody"),
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        // A null or empty detail leaves an empty, collapsed line, so the title sits alone.
        _detail = new TextBlock {
            Text = detail ?? "",
            Style = Theme.TextStyle("IxnotorCaption"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible,
        };
        texts.Children.Add(_title);
        texts.Children.Add(_detail);
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        // Both the title and the callback are needed; if either is missing, no button is made and
        // column 2 stays empty.
        if (actionTitle != null && action != null) {
            Button button = Buttons.Secondary(this, actionTitle, (_, _) => action(), 26);
            button.FontSize = 12;
            button.VerticalAlignment = VerticalAlignment.Center;
            // Own button — the tap doesn't reach the card.
            button.Tapped += (_, args) => args.Handled = true;
            Grid.SetColumn(button, 2);
            grid.Children.Add(button);
        }

        if (close != null) {
            TablerIcon x = new() { Symbol = "x", Size = 12 };
            x.Loaded += (_, _) => x.Foreground = Theme.Brush(x, "IxnotorSubtleText");
            // Collapsed at first; only the Held setter makes it visible.
            _close = new Button {
                Content = x,
                Width = 22,
                Height = 26,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                IsTabStop = false,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed, // Held only.
            };
            ToolTipService.SetToolTip(_close, L.K("close"));
            AutomationProperties.SetName(_close, L.K("close"));
            _close.Click += (_, _) => close();
            // Own button.
            _close.Tapped += (_, args) => args.Handled = true;
            Grid.SetColumn(_close, 3);
            grid.Children.Add(_close);
        }

        // The line at the bottom (14px side margins).
        _lineWidth = width - 28;
        _lineTrack = new Border {
            Height = 2,
            CornerRadius = new CornerRadius(1),
            Margin = new Thickness(14, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new SolidColorBrush(Hex(0x0DFFFFFF)),
            IsHitTestVisible = false,
        };
        _line = new Border {
            Height = 2,
            CornerRadius = new CornerRadius(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = _lineWidth,
        };
        _lineTrack.Child = _line;
        Children.Add(_lineTrack);
        // _held is still false here, so the bar starts with the blue gradient.
        PaintLine();

        // Own text colors, re-read at theme switches.
        Loaded += (_, _) => Repaint();
        ActualThemeChanged += (_, _) => Repaint();
    }

    /// Sets the title and the card's automation name.
    public string Title {
        set {
            _title.Text = value;
            AutomationProperties.SetName(this, value);
        }
    }

    /// 0..1: the line's length.
    public double Remaining {
        set {
            // For example, with width 440 (_lineWidth 412) a value of 0.25 gives a 103px bar; 1.5
            // clamps to 1 and -0.2 to 0.
            _remaining = Math.Clamp(value, 0, 1);
            _line.Width = _lineWidth * _remaining;
        }
    }

    /// Shows the "x" and a slate line instead of the gradient.
    public bool Held {
        set {
            // Setting false collapses the "x" again; cards built without a close callback only
            // change the bar color.
            _held = value;
            if (_close != null) {
                _close.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
            // PaintLine builds a new brush on every call, so a repeated value still replaces the
            // background.
            PaintLine();
        }
    }

    /// A circular countdown around the lead (0..1) instead of the line;
    /// the robot's lead shrinks to 28 while it shows.
    public double? Ring {
        set {
            // Null hides the ring and restores the bottom bar; a value shows the ring and hides
            // the bar.
            _ring.Visibility = value.HasValue ? Visibility.Visible : Visibility.Collapsed;
            _lineTrack.Visibility = value.HasValue ? Visibility.Collapsed : Visibility.Visible;
            if (value.HasValue) {
                // Scales to the ring's 0..100 range; for example, 0.5 becomes 50 and 2 clamps to
                // 100.
                _ring.Value = Math.Clamp(value.Value, 0, 1) * 100;
            }
            if (_robot != null) {
                // Robot leads only; the other picture and icon leads keep their size inside the
                // 40px ring.
                _robot.Width = _robot.Height = value.HasValue ? 28 : 38;
            }
        }
    }

    private void Repaint() {
        // Resolved against this card, so its current theme decides the brushes.
        _title.Foreground = Theme.Brush(this, "IxnotorText");
        _detail.Foreground = Theme.Brush(this, "IxnotorSubtleText");
    }

    private void PaintLine() {
        // Held uses a solid slate color; otherwise a horizontal gradient runs from the darker blue
        // on the left to the lighter blue at the bar's end.
        _line.Background = _held
            ? new SolidColorBrush(Hex(0xFF5E636D))
            : new LinearGradientBrush {
                StartPoint = new Windows.Foundation.Point(0, 0),
                EndPoint = new Windows.Foundation.Point(1, 0),
                GradientStops = {
                    new GradientStop { Color = Hex(0xFF0062C7), Offset = 0 },
                    new GradientStop { Color = Hex(0xFF479DFC), Offset = 1 },
                },
            };
    }

    /// <summary>
    /// Loads Assets/&lt;asset&gt;.png from the app package; Uniform fits the image inside the given
    /// box without changing its aspect ratio.
    /// </summary>
    private static Image Picture(string asset, double width, double height) => new() {
        Source = new BitmapImage(new Uri("ms-appx:///Assets/" + asset + ".png")),
        Width = width,
        Height = height,
        Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };
}
