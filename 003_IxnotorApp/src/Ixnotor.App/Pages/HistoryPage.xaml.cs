/*
 * Builds the history screen entirely in code and rebuilds it whenever the page loads, the theme
 * changes or the session raises Changed, with session updates routed through App.OnUi before
 * Render runs. Render groups the session's batches by day and makes one row per batch through Row;
 * Files and Location fill the per-file table shown under an expanded row. The set of expanded
 * batch ids lives in the page rather than in the rebuilt controls, so an open row stays open
 * across rebuilds. Undo goes through the session, which then raises Changed and causes a full
 * re-render.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixnotor.App.Controls;
using Ixnotor.Core.Files;
using Ixnotor.Core.History;
using Ixnotor.Core.Localization;
using Ixnotor.Platform.Files;

namespace Ixnotor.App.Pages;

public sealed partial class HistoryPage : Page
{
    /// <summary>
    /// Caps how many file rows an expanded batch shows; any logs beyond this are summarised as a
    /// count in one extra row.
    /// </summary>
    private const int ExpandedFileLimit = 30;

    /// <summary>
    /// Batch ids whose file table is open; Render reads it to restore expansion because every
    /// rebuild discards the old controls.
    /// </summary>
    private readonly HashSet<string> _expanded = new();
    /// <summary>
    /// Page-wide flag, so one in-flight undo blocks clicks on every row's button, not just the one
    /// clicked.
    /// </summary>
    private bool _undoing;
    /// <summary>
    /// Set on each Loaded and cleared by the next Render, so only the first render after loading
    /// plays the group entrance animation.
    /// </summary>
    private bool _entering;

    public HistoryPage()
    {
        InitializeComponent();
        ActualThemeChanged += (_, _) => Render();
        Loaded += (_, _) =>
        {
            // Subscribing here and removing in Unloaded keeps exactly one handler per load, even
            // if the page is loaded again later.
            App.Session.Changed += OnChanged;
            _entering = true;
            Render();
        };
        Unloaded += (_, _) => App.Session.Changed -= OnChanged;
    }

    private void OnChanged() => App.OnUi(Render);

    private void Render()
    {
        var session = App.Session;
        var culture = IxnotorLocalizer.CultureFor(session.Language);
        var batches = session.HistoryBatches();

        var stack = new StackPanel
        {
            MaxWidth = 680,
            Margin = new Thickness(40, 28, 40, 40),
            Spacing = 20,
        };

        var header = new StackPanel { Spacing = 8 };
        header.Children.Add(new TextBlock { Text = L.P("历史"), Style = Theme.TextStyle("IxnotorTitle") });
        header.Children.Add(new TextBlock
        {
            Text = batches.Count == 0 ? L.P("整理过的文件会按批次出现在这里") : L.P("每次整理是一行，最近的一次可以撤销"),
            Style = Theme.TextStyle("IxnotorLead"),
        });
        stack.Children.Add(header);

        var today = DateOnly.FromDateTime(DateTime.Today);
        // The flag is read and cleared before the loop, so later renders (theme change, undo)
        // rebuild without animating.
        var animate = _entering;
        _entering = false;
        var index = 0;
        foreach (var day in HistoryBatch.GroupedByDay(batches))
        {
            var group = new StackPanel { Spacing = 8 };
            group.Children.Add(new TextBlock
            {
                Text = LocaleFormats.DayTitle(day.Date, today, session.Language),
                Style = Theme.TextStyle("IxnotorLabel"),
            });

            // The negative margin cancels the rows' 16-pixel side padding, so row text lines up
            // with the day label while the hover fill extends past it.
            var list = new StackPanel { Margin = new Thickness(-16, 0, -16, 0) };
            foreach (var batch in day.Batches)
                list.Children.Add(Row(batch, culture));
            group.Children.Add(list);

            // Each day group gets its 1-based position, starting at 1 for the first group.
            stack.Children.Add(animate ? Motion.Entrance(group, ++index) : group);
        }

        Content = PageScroller.Wrap(stack);
    }

    private FrameworkElement Row(HistoryBatch batch, CultureInfo culture)
    {
        var expanded = _expanded.Contains(batch.Id);

        var line = new Grid
        {
            ColumnSpacing = 12,
            MinHeight = 44,
            Padding = new Thickness(16, 0, 16, 0),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };
        // Columns are fixed-width time, stretching summary, chevron, then the undo button, which
        // is present only when CanUndo is true.
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var time = Motion.TabularDigits(new TextBlock
        {
            Text = batch.Date.ToLocalTime().ToString("t", culture),
            Style = Theme.TextStyle("IxnotorCaption"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        line.Children.Add(time);

        var note = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        note.Children.Add(new TextBlock
        {
            Text = Summary(batch, culture),
            Style = Theme.TextStyle("IxnotorBody"),
            Foreground = Theme.Brush(this, batch.IsUndone ? "IxnotorSubtleText" : "IxnotorText"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextDecorations = batch.IsUndone ? Windows.UI.Text.TextDecorations.Strikethrough : Windows.UI.Text.TextDecorations.None,
        });
        if (batch.IsUndone)
            note.Children.Add(new TextBlock { Text = L.P("已撤销"), Style = Theme.TextStyle("IxnotorCaption") });
        Grid.SetColumn(note, 1);
        line.Children.Add(note);

        var chevron = new TablerIcon
        {
            Symbol = "chevron-right",
            Size = 12,
            Foreground = Theme.Brush(this, "IxnotorSubtleText"),
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new RotateTransform
            {
                Angle = expanded ? 90 : 0,
                CenterX = 6,
                CenterY = 6,
            },
        };
        Grid.SetColumn(chevron, 2);
        line.Children.Add(chevron);

        if (batch.CanUndo)
        {
            var undo = new Button
            {
                Content = new TextBlock { Text = L.P("撤销"), Style = Theme.TextStyle("IxnotorBody"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Theme.Brush(this, "IxnotorText") },
                Padding = new Thickness(4, 2, 4, 2),
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Clears the hover and pressed backgrounds so the button shows only its text against
            // the row's own hover fill.
            undo.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            undo.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            undo.Click += async (_, _) =>
            {
                if (_undoing) return;
                _undoing = true;
                // The finally block resets the flag even if the undo throws, so the button does
                // not stay locked after a failure.
                try { await App.Session.UndoAsync(); }
                finally { _undoing = false; }
            };
            ToolTipService.SetToolTip(undo, L.P("撤销本次整理"));
            Grid.SetColumn(undo, 3);
            line.Children.Add(undo);
        }

        line.PointerEntered += (_, _) => line.Background = Motion.HoverFill(this);
        line.PointerExited += (_, _) => line.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);

        var block = new StackPanel();
        block.Children.Add(line);

        if (expanded)
            block.Children.Add(Files(batch));

        // Expansion is toggled in place without calling Render, so the rest of the page keeps its
        // state; _expanded is still updated so later renders match.
        line.Tapped += (_, args) =>
        {
            // 撤销由按钮处理，点到按钮不展开
            for (var node = args.OriginalSource as DependencyObject; node is not null && node != line; node = VisualTreeHelper.GetParent(node))
                if (node is Button) return;

            // The chevron was created with a RotateTransform above, so this cast always succeeds
            // for this row.
            var rotate = (RotateTransform)chevron.RenderTransform!;
            if (_expanded.Remove(batch.Id))
            {
                rotate.Angle = 0;
                // The file table is always the block's second child; the count check keeps a
                // collapse from failing if it is absent.
                if (block.Children.Count > 1) block.Children.RemoveAt(1);
            }
            else
            {
                _expanded.Add(batch.Id);
                rotate.Angle = 90;
                var files = Files(batch);
                if (Motion.AnimationsEnabled)
                {
                    // The table starts invisible and fades in to full opacity over 180 ms; with
                    // animations off it simply appears.
                    files.Opacity = 0;
                    block.Children.Add(files);
                    var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
                    var animation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(180) };
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(animation, files);
                    Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(animation, "Opacity");
                    storyboard.Children.Add(animation);
                    storyboard.Begin();
                }
                else
                {
                    block.Children.Add(files);
                }
            }
        };

        return block;
    }

    private static string Summary(HistoryBatch batch, CultureInfo culture)
    {
        var text = batch.Summary(App.Session.Language);
        // Destinations are appended after a middle dot only when there are any; for example a
        // summary with two destinations becomes the summary, " · ", and the listed pair.
        if (batch.Destinations.Count == 0) return text;
        return text + " · " + LocaleFormats.List(batch.Destinations, App.Session.Language);
    }

    private FrameworkElement Files(HistoryBatch batch)
    {
        // Two equal columns, original location on the left and new location on the right, with a
        // label row at row 0.
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 6, Margin = new Thickness(16, 4, 16, 14) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var row = 0;
        // Local helper that places an element at the current value of row, adding Auto-height row
        // definitions until that row exists.
        void Add(FrameworkElement element, int column)
        {
            while (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        Add(new TextBlock { Text = L.P("原位置"), Style = Theme.TextStyle("IxnotorLabel") }, 0);
        Add(new TextBlock { Text = L.P("新位置"), Style = Theme.TextStyle("IxnotorLabel") }, 1);

        // Each log takes one row starting at row 1; only the destination is marked as failed, in
        // the danger colour.
        foreach (var log in batch.Logs.Take(ExpandedFileLimit))
        {
            row++;
            Add(Location(log.SourcePath, failed: false), 0);
            Add(Location(log.DestinationPath, failed: log.Outcome == OperationLogOutcome.Failed), 1);
        }

        // With 45 logs, rows 1 through 30 show files and row 31 reports the remaining 15.
        if (batch.Logs.Count > ExpandedFileLimit)
        {
            row++;
            Add(new TextBlock
            {
                Text = L.F("…另外 %d 个", batch.Logs.Count - ExpandedFileLimit),
                Style = Theme.TextStyle("IxnotorCaption"),
            }, 0);
        }

        return grid;
    }

    private StackPanel Location(string path, bool failed)
    {
        // A path inside the recycle bin shows a fixed label in place of the file name and leaves
        // the folder line empty.
        var inRecycle = RecycleBin.IsRecycledDataPath(path);
        var stack = new StackPanel { Spacing = 1 };
        stack.Children.Add(new TextBlock
        {
            Text = inRecycle ? L.P("废纸篓") : WindowsPath.GetFileName(path),
            Style = Theme.TextStyle("IxnotorCaption"),
            Foreground = Theme.Brush(this, failed ? "IxnotorDanger" : "IxnotorSecondaryText"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        stack.Children.Add(new TextBlock
        {
            Text = inRecycle ? "" : ShortFolder(WindowsPath.GetDirectoryName(path)),
            Style = Theme.TextStyle("IxnotorCaption"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return stack;
    }

    private static string ShortFolder(string folder)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A folder at or under the user profile gets its profile prefix replaced by a tilde; with
        // a profile of C:\Users\me, C:\Users\me\Documents becomes ~\Documents and the profile
        // itself becomes ~. TrimEnd keeps a trailing backslash on the profile path from shifting
        // the cut.
        return WindowsPath.IsSameOrInside(folder, home) ? "~" + folder[home.TrimEnd('\\').Length..] : folder;
    }
}
