/*
 * Shows first run as a single card stepping from a welcome, to the background-tidying switch, to a
 * folder checklist, rebuilding its whole content from _step each time Render runs. Render runs on
 * load, on theme change, after Go and after a folder is picked. The switch hands its value to
 * Session.UpdateSettings as soon as it is flipped, while folder choices live only in _folders and
 * _unticked until Finish passes the ticked ones to CompleteOnboarding and then calls the finished
 * callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Ixnotor.App.Controls;
using Ixnotor.Core.Files;
using Ixnotor.Platform.Session;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixnotor.App.Pages;

/// <summary>
/// First run, one step at a time: a welcome, background tidying on or off, then the folders to
/// watch. Finishing saves the chosen folders and marks onboarding done.
/// </summary>
public sealed class OnboardingView : UserControl
{
    public enum Step { Welcome, Background, Folders }

    /// <summary>
    /// Called only after CompleteOnboarding has been given the chosen folders.
    /// </summary>
    private readonly Action _finished;
    private Step _step;
    // Folders already watched, then the suggested ones; all ticked until unticked.
    private readonly List<string> _folders;
    /// <summary>
    /// Records the unticked folders rather than the ticked ones, so every listed or newly added
    /// folder counts as chosen until the user clears its box.
    /// </summary>
    private readonly HashSet<string> _unticked = new(WindowsPath.Comparer);

    private static IxnotorSession Session => App.Session;

    public OnboardingView(Action finished, Step step)
    {
        _finished = finished;
        _step = step;
        // Already watched folders come first, including paused ones, then the suggestions;
        // Distinct keeps the first of any two paths WindowsPath.Comparer finds equal, so a
        // suggested folder that is already watched appears once, in its watched place.
        _folders = Session.Settings.Folders.Select(folder => folder.Path)
            .Concat(IxnotorSession.SuggestedFolders().Select(folder => folder.Path))
            .Distinct(WindowsPath.Comparer).ToList();
        // The scrim colour is picked from ActualTheme inside Render, so a theme change must
        // rebuild the content to update it.
        ActualThemeChanged += (_, _) => Render();
        Loaded += (_, _) => Render();
    }

    private void Go(Step step)
    {
        _step = step;
        Render();
    }

    private void Render()
    {
        var column = new StackPanel { Spacing = 14 };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        // Any step other than Welcome and Background, that is Folders, falls to this case.
        switch (_step)
        {
            case Step.Welcome:
                Head(column, "sparkles", L.P("欢迎使用 Ixnotor"),
                    L.P("Ixnotor 按规则整理你选择的文件夹；任何整理都会先预览，也可以随时撤销"));
                actions.Children.Add(Buttons.Primary(this, L.P("继续"), (_, _) => Go(Step.Background)));
                break;
            case Step.Background:
                Head(column, "bolt", L.P("后台自动整理"),
                    L.P("开启后，Ixnotor 在托盘里安静运行，新文件一到就按规则归位，整理后会通知你。关掉后仍可以手动整理。"));
                // The setting is saved on every flip, so it holds even if the user goes back or
                // never finishes onboarding.
                var toggle = Switches.Make(this, Session.Settings.BackgroundAutomationEnabled,
                    on => Session.UpdateSettings(settings => settings with { BackgroundAutomationEnabled = on }), L.P("后台自动整理"));
                column.Children.Add(Line(new TextBlock { Text = L.P("后台自动整理"), Style = Theme.TextStyle("IxnotorBody"), VerticalAlignment = VerticalAlignment.Center }, toggle));
                actions.Children.Add(Buttons.Primary(this, L.P("继续"), (_, _) => Go(Step.Folders)));
                actions.Children.Add(Buttons.Text(this, L.P("返回"), (_, _) => Go(Step.Welcome)));
                break;
            default:
                Head(column, "folder", L.P("选择要照看的文件夹"),
                    L.P("Ixnotor 只会查看你选择的文件夹。以后可以在“监控文件夹”里添加、暂停或移除。"));
                // Rows are rebuilt on every render, but their ticks come from _unticked, so
                // choices survive going back, a theme change or adding a folder.
                foreach (var path in _folders) column.Children.Add(FolderRow(path));
                var add = Buttons.Secondary(this, L.P("添加文件夹"), async (_, _) => await AddFolderAsync(), height: 30);
                add.HorizontalAlignment = HorizontalAlignment.Left;
                column.Children.Add(add);
                actions.Children.Add(Buttons.Primary(this, L.P("开始使用"), (_, _) => Finish()));
                actions.Children.Add(Buttons.Text(this, L.P("返回"), (_, _) => Go(Step.Background)));
                break;
        }
        column.Children.Add(actions);

        // The same scrim and card as the overlays, so first run reads as one panel above the window.
        var card = new Border
        {
            Width = 520,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(28, 24, 28, 24),
            CornerRadius = new CornerRadius(12),
            Background = Theme.Brush(this, "IxnotorModalPanel"),
            BorderBrush = Theme.Brush(this, "IxnotorHairline"),
            BorderThickness = new Thickness(1),
            Shadow = new ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 32),
            Child = Motion.Entrance(column),
        };
        // The alpha bytes make the scrim about 45% black in the dark theme (0x73 = 115 of 255) and
        // about 28% of a dark grey in the light theme (0x47 = 71 of 255).
        Content = new Grid
        {
            Background = new SolidColorBrush(ActualTheme == ElementTheme.Dark
                ? Color.FromArgb(0x73, 0x00, 0x00, 0x00)
                : Color.FromArgb(0x47, 0x1a, 0x1c, 0x22)),
            Children = { card },
        };
    }

    private void Head(StackPanel column, string icon, string title, string lead)
    {
        column.Children.Add(new TablerIcon { Symbol = icon, Size = 28, Foreground = Theme.Brush(this, "IxnotorAccent"), HorizontalAlignment = HorizontalAlignment.Left });
        column.Children.Add(new TextBlock { Text = title, Style = Theme.TextStyle("IxnotorTitle"), TextWrapping = TextWrapping.Wrap });
        column.Children.Add(new TextBlock { Text = lead, Style = Theme.TextStyle("IxnotorLead"), TextWrapping = TextWrapping.Wrap });
    }

    private static Grid Line(FrameworkElement text, FrameworkElement control)
    {
        var line = new Grid { ColumnSpacing = 12, MinHeight = 40 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The text stays in the default column 0, which takes the remaining width, while the
        // control sits in the auto-sized column 1 at the right.
        Grid.SetColumn(control, 1);
        line.Children.Add(text);
        line.Children.Add(control);
        return line;
    }

    private CheckBox FolderRow(string path)
    {
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = FolderNames.Title(path), Style = Theme.TextStyle("IxnotorBody") });
        text.Children.Add(new TextBlock { Text = path, Style = Theme.TextStyle("IxnotorCaption"), TextTrimming = TextTrimming.CharacterEllipsis });
        var box = new CheckBox { IsChecked = !_unticked.Contains(path), Content = text, MinHeight = 44 };
        Glass.StyleCheckBox(box);
        AutomationProperties.SetName(box, FolderNames.Title(path));
        // These handlers attach after IsChecked is set, so the initial value does not touch
        // _unticked.
        box.Checked += (_, _) => _unticked.Remove(path);
        box.Unchecked += (_, _) => _unticked.Add(path);
        return box;
    }

    private async Task AddFolderAsync()
    {
        // A FolderPicker needs at least one file type filter before it can be shown.
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        // In a desktop app the picker must be tied to the window's handle before it opens.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Window));
        var folder = await picker.PickSingleFolderAsync();
        // A null folder means the user closed the picker without choosing.
        if (folder is null) return;
        // Picking a folder already listed adds no second row but ticks it again in the next step.
        if (!_folders.Contains(folder.Path, WindowsPath.Comparer)) _folders.Add(folder.Path);
        _unticked.Remove(folder.Path);
        Render();
    }

    private void Finish()
    {
        // Passes the folders still ticked, in the order they are listed.
        Session.CompleteOnboarding(_folders.Where(path => !_unticked.Contains(path)));
        _finished();
    }
}
