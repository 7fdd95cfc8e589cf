/*
 * Runs the main screen of the app: it scans the enabled folders, previews a tidy, applies and
 * undoes it, and lets the user trash leftover files. A private state value decides what `Render`
 * draws, and nearly every change of state ends in `Render`, which clears `_root` and rebuilds the
 * whole tree from the cached scan results. `CheckAsync` and `RefreshQuietlyAsync` run the
 * session's scan, plan, preview, uncovered and leftover steps on a worker thread, then store the
 * results in fields that later renders and handlers read. One progress value is shared by the drag
 * bar, the stage, the status text and two frame-driven animations. The `_scanning` flag keeps
 * scans from overlapping and disables the controls that would start another scan.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Ixnotor.App.Controls;
using Ixnotor.App.Support;
using Ixnotor.Core.Files;
using Ixnotor.Core.History;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Preview;
using Ixnotor.Core.Rules;
using Ixnotor.Platform;
using Ixnotor.Platform.Session;
using System.Diagnostics;
using Windows.System;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixnotor.App.Pages;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// The minimum time the tidy animation plays for. It is a floor, not a cap: real work that
    /// takes longer is never rushed.
    /// </summary>
    private static readonly TimeSpan MinimumTidyDuration = TimeSpan.FromMilliseconds(900);
    /// <summary>
    /// The screens the page can show; `Render` switches on this value, and Pending and Tidying
    /// share the stage layout.
    /// </summary>
    private enum State
    {
        FirstUse,
        Checking,
        Pending,
        Tidying,
        Done,
        Reverted,
        Deferred,
        AllTidy,
        Leftovers,
    }

    /// <summary>
    /// True while `TrashLeftoversAsync` is running; it blocks a second trash and keeps the trash
    /// button disabled.
    /// </summary>
    private bool _trashing;
    /// <summary>
    /// The preview on the stage. `RenderStage` recomputes it unless a tidy is running, so a running
    /// tidy keeps the preview it started with; Done and `Defer` read it afterwards.
    /// </summary>
    private TidyPreview? _stagePreview;
    /// <summary>
    /// These element references point into the current render only; `Render` nulls them before
    /// rebuilding, so later updates never reach a discarded tree.
    /// </summary>
    private TidyStage? _stage;
    private DominoBar? _bar;
    private TextBlock? _status;
    /// <summary>
    /// The last tidy result; `UndoAsync` needs its snapshot id, and the Done screen dereferences it
    /// without a null check.
    /// </summary>
    private TidyResult? _result;
    private int _revertedCount;
    private int _deferredCount;
    /// <summary>
    /// True while a scan runs; a second `CheckAsync` or `RefreshQuietlyAsync` returns early while
    /// it is set.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// The latest scan progress report. The tickers read it; it is reset to null at the start of a
    /// visible scan.
    /// </summary>
    private IxnotorSession.ScanProgress? _scan;
    private TextBlock? _lead;
    private StackPanel? _actions;
    private const double IconSize = 22;
    private const double QuietSize = 19;
    /// <summary>
    /// Leftovers found by the last scan. Ignoring an item trims it locally without a rescan.
    /// </summary>
    private IReadOnlyList<Leftover> _leftovers = [];
    /// <summary>
    /// Holds the ids the user unticked rather than the ticked ones, so every leftover starts
    /// selected and new items need no entry.
    /// </summary>
    private readonly HashSet<string> _unticked = [];
    /// <summary>
    /// The screen to return to when the leftovers list closes.
    /// </summary>
    private State _beforeLeftovers = State.AllTidy;

    /// <summary>
    /// Builds a new list each time. For example, 5 leftovers with 2 unticked ids gives 3 items.
    /// </summary>
    private IReadOnlyList<Leftover> SelectedLeftovers => [.. _leftovers.Where(item => !_unticked.Contains(item.Id))];

    /// <summary>
    /// Adds a link under the stage or the all-tidy header that opens the leftovers list, or nothing
    /// when there are no leftovers.
    /// </summary>
    private void AddLeftoversNote(StackPanel column, bool centered = false)
    {
        if (_leftovers.Count == 0) return;
        var brush = Theme.Brush(this, "IxnotorSubtleText");
        var note = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        note.Children.Add(Motion.TabularDigits(new TextBlock
        {
            Text = L.F("可以收尾：%d 项残留", _leftovers.Count),
            Style = Theme.TextStyle("IxnotorCaption"),
            Foreground = brush,
        }));
        note.Children.Add(new TablerIcon
        {
            Symbol = "chevron-right", Size = 11,
            Foreground = brush, VerticalAlignment = VerticalAlignment.Center,
        });
        var link = QuietButton(note);
        link.HorizontalAlignment = centered ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        // Enabled only on the two screens the link is drawn on, and only when no scan is running.
        // A finishing `CheckAsync` overwrites `_state` unconditionally, so a list opened mid-scan
        // would be replaced.
        link.IsEnabled = (_state == State.Pending || _state == State.AllTidy) && !_scanning;
        link.Click += (_, _) => OpenLeftovers();
        column.Children.Add(link);
    }

    /// <summary>
    /// Clears the unticks so every item starts selected, and remembers the current screen for
    /// `CloseLeftovers`.
    /// </summary>
    private void OpenLeftovers()
    {
        if (_leftovers.Count == 0) return;
        _unticked.Clear();
        _beforeLeftovers = _state;
        _state = State.Leftovers;
        Render();
    }

    /// <summary>
    /// Returns to the remembered screen and redraws it.
    /// </summary>
    private void CloseLeftovers()
    {
        _state = _beforeLeftovers;
        Render();
    }

    /// <summary>
    /// Draws the leftovers list: a header with the count, one row per item, and the trash and back
    /// buttons.
    /// </summary>
    private void RenderLeftovers(StackPanel column, StackPanel actions)
    {
        column.Children.Add(Header(
            L.F("%d 项残留可以收尾", _leftovers.Count),
            L.P("空文件夹、重复的下载、已经装好的安装包、已经解压的压缩包。只放进废纸篓，可以撤销。"),
            number: _leftovers.Count, tint: "IxnotorSuccess"));

        // The negative side margins cancel the rows' 16-pixel padding, so the hover fill spans
        // past the column while the text stays aligned with it.
        var rows = new StackPanel { Margin = new Thickness(-16, 0, -16, 0) };
        foreach (var item in _leftovers) rows.Children.Add(LeftoverRow(item));
        column.Children.Add(Motion.Entrance(rows, index: 2));

        int selected = SelectedLeftovers.Count;
        // The trash button must be the first child of `actions`, because `Tick` finds it by that
        // position to update its label without a redraw.
        var trash = Buttons.Primary(this, L.F("放进废纸篓（%d）", selected), async (_, _) => await TrashLeftoversAsync());
        trash.IsEnabled = selected > 0 && !_trashing;
        var back = Buttons.Text(this, L.P("返回"), (_, _) => CloseLeftovers());
        // Escape closes the list through the back button's accelerator. Marking it handled keeps
        // the key from being processed again.
        var escape = new KeyboardAccelerator { Key = VirtualKey.Escape };
        escape.Invoked += (_, e) => { e.Handled = true; CloseLeftovers(); };
        back.KeyboardAccelerators.Add(escape);
        actions.Children.Add(trash);
        actions.Children.Add(back);
    }

    /// <summary>
    /// Builds one row in five columns: checkbox, kind icon, name with detail (the star column), a
    /// show-in-Explorer button, and an ignore button.
    /// </summary>
    private Grid LeftoverRow(Leftover item)
    {
        var row = new Grid
        {
            ColumnSpacing = 10,
            Padding = new Thickness(16, 0, 16, 0),
            MinHeight = 48,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Colors.Transparent),
        };
        foreach (var width in new GridLength[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = width });

        // The box reflects `_unticked`, so a row rebuilt by `Render` keeps the user's choice.
        var box = new CheckBox
        {
            IsChecked = !_unticked.Contains(item.Id),
            MinWidth = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Glass.StyleCheckBox(box);
        AutomationProperties.SetName(box, item.Name);
        // Checked and Unchecked go to `Tick`, which updates the selection and the trash button in
        // place without rebuilding the list.
        box.Checked += (_, _) => Tick(item, true);
        box.Unchecked += (_, _) => Tick(item, false);
        row.Children.Add(box);

        var icon = new TablerIcon
        {
            Symbol = Symbol(item.Kind), Size = 18,
            Foreground = Theme.Brush(this, "IxnotorSubtleText"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(icon, 1);
        row.Children.Add(icon);

        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = item.Name,
            Style = Theme.TextStyle("IxnotorBody"), FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Brush(this, "IxnotorText"),
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
        });
        text.Children.Add(new TextBlock
        {
            Text = Detail(item),
            Style = Theme.TextStyle("IxnotorCaption"),
            Foreground = Theme.Brush(this, "IxnotorSubtleText"),
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1,
        });
        Grid.SetColumn(text, 2);
        row.Children.Add(text);

        var show = QuietButton(new TablerIcon { Symbol = "search", Size = 14, Foreground = Theme.Brush(this, "IxnotorSubtleText") });
        show.Width = show.Height = 28;
        ToolTipService.SetToolTip(show, L.P("在访达中显示"));
        AutomationProperties.SetName(show, L.P("在访达中显示"));
        // Opens Explorer with the item selected; the path is quoted so spaces survive. The
        // returned process handle is not needed and is disposed at once, if there is one.
        show.Click += (_, _) => Process.Start("explorer.exe", "/select,\"" + item.Path + "\"")?.Dispose();
        Grid.SetColumn(show, 3);
        row.Children.Add(show);

        // Ignoring tells the session to skip this item from now on, drops it from the local list
        // without rescanning, and closes the list if it was the last item.
        var ignore = Buttons.Text(this, L.P("忽略"), (_, _) =>
        {
            Session.IgnoreLeftover(item);
            _unticked.Remove(item.Id);
            _leftovers = [.. _leftovers.Where(other => other.Id != item.Id)];
            if (_leftovers.Count == 0) CloseLeftovers();
            else Render();
        });
        ToolTipService.SetToolTip(ignore, L.P("以后不再提这一项"));
        ignore.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(ignore, 4);
        row.Children.Add(ignore);

        // Clicking anywhere else on the row toggles its checkbox.
        row.Tapped += (_, e) =>
        {
            // Taps that start inside the show, ignore or checkbox controls are left to those
            // controls; otherwise a checkbox click would toggle twice and a button click would
            // also toggle the row.
            if (e.OriginalSource is FrameworkElement source && (IsInside(source, show) || IsInside(source, ignore) || IsInside(source, box)))
                return;
            // An unset or false box becomes checked and a checked one becomes unchecked; the
            // change raises Checked or Unchecked, so `Tick` runs.
            box.IsChecked = box.IsChecked != true;
        };
        // The hover fill is resolved on each enter, so it follows the current theme.
        row.PointerEntered += (_, _) => row.Background = Theme.Brush(this, "IxnotorControlFill");
        row.PointerExited += (_, _) => row.Background = new SolidColorBrush(Colors.Transparent);
        return row;
    }

    /// <summary>
    /// Records the tick, then refreshes the trash button's count and enabled state in place.
    /// </summary>
    private void Tick(Leftover item, bool on)
    {
        if (on) _unticked.Remove(item.Id);
        else _unticked.Add(item.Id);
        // Relies on `RenderLeftovers` adding the trash button first; on any other screen the
        // pattern fails or the first child isn't a button, and nothing changes.
        if (_actions?.Children.FirstOrDefault() is Button trash)
        {
            int count = SelectedLeftovers.Count;
            trash.Content = L.F("放进废纸篓（%d）", count);
            trash.IsEnabled = count > 0 && !_trashing;
        }
    }

    /// <summary>
    /// Takes a snapshot of the selection before leaving the list, hands it to the session together
    /// with the current plans, reports the outcome, then rescans.
    /// </summary>
    private async Task TrashLeftoversAsync()
    {
        var selected = SelectedLeftovers;
        // Empty selections and repeat clicks while a trash runs are ignored.
        if (selected.Count == 0 || _trashing) return;
        _trashing = true;
        // The list closes before the await, so the user is back on the previous screen while the
        // files are moved.
        CloseLeftovers();
        try
        {
            // A null result means the session declined because the items had changed since the
            // scan, and only a note is shown; otherwise the undo toast offers to restore them.
            var (result, _) = await Session.TrashLeftoversAsync(selected, _plans);
            if (result is null) App.Window?.ShowNote(L.P("这些残留已经有了变化，没有放进废纸篓。"));
            else App.Window?.ShowUndoToast(result, false);
        }
        finally
        {
            _trashing = false;
        }
        // The rescan runs after the `finally` block, so `_trashing` is already false and the new
        // leftovers replace the trashed ones.
        await CheckAsync();
    }

    /// <summary>
    /// Builds the row's second line from the leftover's kind: the folder's root title for empty
    /// folders, and the related file name, app, or extract target plus its size for the others.
    /// </summary>
    private static string Detail(Leftover item)
    {
        return item.Kind switch
        {
            LeftoverKind.EmptyFolder => L.P("空文件夹") + " · " + FolderNames.Title(item.RootPath),
            LeftoverKind.DuplicateCopy => L.F("和「%@」完全相同", System.IO.Path.GetFileName(item.OriginalPath ?? "")) + " · " + Size(item.ByteSize),
            LeftoverKind.InstalledInstaller => L.F("已安装「%@」%@", item.AppName ?? "", item.AppVersion ?? "") + " · " + Size(item.ByteSize),
            _ => L.F("已解压到「%@」", System.IO.Path.GetFileName((item.ExtractedPath ?? "").TrimEnd('\\', '/'))) + " · " + Size(item.ByteSize),
        };
    }

    /// <summary>
    /// Maps each leftover kind to its icon; unlisted kinds get the archive icon.
    /// </summary>
    private static string Symbol(LeftoverKind kind) => kind switch
    {
        LeftoverKind.EmptyFolder => "folder",
        LeftoverKind.DuplicateCopy => "copy",
        LeftoverKind.InstalledInstaller => "package",
        _ => "file-zip",
    };

    /// <summary>
    /// Formats a byte count in the session's language.
    /// </summary>
    private static string Size(long bytes) => LocaleFormats.ByteSize(bytes, Session.Language);

    /// <summary>
    /// Walks up the visual tree from `element` and returns true when `container` is that element or
    /// one of its ancestors.
    /// </summary>
    private static bool IsInside(FrameworkElement element, FrameworkElement container)
    {
        for (DependencyObject? node = element; node is not null; node = VisualTreeHelper.GetParent(node))
            if (ReferenceEquals(node, container)) return true;
        return false;
    }

    /// <summary>A borderless button, bare content, for inline row actions.</summary>
    private static Button QuietButton(UIElement content)
    {
        // A transparent, zero-padding button whose content is its only visible part.
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(0),
            MinHeight = 0,
            MinWidth = 0,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        // Overrides the theme's hover and pressed brushes on this button alone, so no fill flashes
        // when it is pointed at or clicked. `SourcePiles`, `NoteMenu` and `AddUncoveredNote`
        // repeat this.
        foreach (var state in new[] { "PointerOver", "Pressed" })
        {
            button.Resources["ButtonBackground" + state] = new SolidColorBrush(Colors.Transparent);
            button.Resources["ButtonBorderBrush" + state] = new SolidColorBrush(Colors.Transparent);
        }
        return button;
    }

    /// <summary>
    /// Per-folder previews that have at least one file to move; this is a new list each time it is
    /// read.
    /// </summary>
    private IReadOnlyList<TidyPreview> Candidates => _previews.Where(preview => preview.Count > 0).ToList();

    /// <summary>
    /// Builds the page in code: `_root` is the whole content, and `Render` replaces its children.
    /// </summary>
    public HomePage()
    {
        InitializeComponent();
        Content = _root;
        _root.SizeChanged += (_, e) => PlaceActions(e.NewSize.Height);
        // Brushes are resolved when elements are built, so a theme change needs a full redraw.
        ActualThemeChanged += (_, _) => Render();
        // After a background tidy, rescans only on the Pending and All tidy screens so other
        // screens are not replaced. It is marshalled to the UI thread, and the same delegate
        // instance is kept so `Unloaded` can remove it.
        Action<TidyResult> rescan = tidied => App.OnUi(() =>
        {
            if (_state == State.Pending || _state == State.AllTidy) _ = CheckAsync();
        });
        Loaded += async (_, _) =>
        {
            App.Session.BackgroundTidied += rescan;
            await CheckAsync();
        };
        Unloaded += (_, _) => App.Session.BackgroundTidied -= rescan;
    }

    private static IxnotorSession Session => App.Session;

    /// <summary>
    /// Full rescan. It shows FirstUse when no folder is enabled; otherwise it runs scan, plans,
    /// previews, uncovered groups and leftovers on a worker thread, stores them, and chooses
    /// Pending or All tidy.
    /// </summary>
    private async Task CheckAsync()
    {
        // This check comes before the `_scanning` guard, so removing the last folder shows the
        // first-use screen even during a scan.
        if (!Session.EnabledFolders.Any())
        {
            _state = State.FirstUse;
            Render();
            return;
        }
        if (_scanning) return;
        // From All tidy the scan runs quietly: the screen stays, and its ticker puts the file
        // count in the lead text instead of switching to the Checking screen.
        bool quiet = _state == State.AllTidy;
        _scanning = true;
        _scan = null;
        if (!quiet) _state = State.Checking;
        Render();
        // Created on the UI thread, so each report is posted back to it and `_scan` is only
        // written there.
        var progress = new Progress<IxnotorSession.ScanProgress>(value => _scan = value);
        var (files, plans, previews, uncovered, leftovers) = await Task.Run(() =>
        {
            var scanned = Session.Scan(progress, CancellationToken.None);
            var built = Session.BuildPlans(scanned);
            return (scanned, built, Session.Previews(built), Session.UncoveredGroups(scanned, built), Session.Leftovers(scanned, built, CancellationToken.None));
        });
        _scanning = false;
        _files = files;
        _plans = plans;
        _uncovered = uncovered;
        _leftovers = leftovers;
        _previews = previews;
        // Keeps only the excluded folders that still have candidates. For example, excluded {A, B}
        // with candidates A and C leaves {A}.
        _excludedSources.RemoveWhere(source => !Candidates.Any(preview => WindowsPath.AreEqual(preview.FolderPath, source)));
        _state = Candidates.Count == 0 ? State.AllTidy : State.Pending;
        if (_state == State.Pending) Telemetry.Record("preview_shown");
        // A new preview starts at the unsorted end of the drag bar.
        _progress = 0;
        Render();
    }

    /// <summary>
    /// Marks a file to stay where it is, drops its plans, and recomputes the previews and uncovered
    /// groups from the cached files without rescanning the disk.
    /// </summary>
    private async Task KeepAsync(string path)
    {
        Session.Keep(path);
        var plans = _plans.Where(plan => !WindowsPath.AreEqual(plan.SourcePath, path)).ToList();
        _plans = plans;
        var (previews, uncovered) = await Task.Run(() => (Session.Previews(plans), Session.UncoveredGroups(_files, plans)));
        _previews = previews;
        _uncovered = uncovered;
        // If the user has left the stage meanwhile, the data is updated but nothing is redrawn.
        if (_state != State.Pending) return;
        if (Candidates.Count == 0) _state = State.AllTidy;
        Render();
    }

    /// <summary>
    /// Rescan for the undone screen: no progress reports and no change of state. All exclusions are
    /// cleared, and only the Reverted screen is redrawn, so its folder piles reflect the restored
    /// files.
    /// </summary>
    private async Task RefreshQuietlyAsync()
    {
        if (_scanning) return;
        _scanning = true;
        var (files, plans, previews, uncovered, leftovers) = await Task.Run(() =>
        {
            var scanned = Session.Scan(CancellationToken.None);
            var built = Session.BuildPlans(scanned);
            return (scanned, built, Session.Previews(built), Session.UncoveredGroups(scanned, built), Session.Leftovers(scanned, built, CancellationToken.None));
        });
        _scanning = false;
        _files = files;
        _plans = plans;
        _previews = previews;
        _uncovered = uncovered;
        _leftovers = leftovers;
        _excludedSources.Clear();
        if (_state == State.Reverted) Render();
    }

    /// <summary>
    /// Opens the uncovered-files panel. When it closes, the uncovered groups are recomputed from
    /// cached data; a rule change triggers a rescan and otherwise a redraw, both only on the
    /// Pending or All tidy screens.
    /// </summary>
    private void ShowUncovered()
    {
        App.Window?.ShowOverlay(new UncoveredPanel(_uncovered, changedRules =>
        {
            _uncovered = Session.UncoveredGroups(_files, _plans);
            if (changedRules && (_state == State.Pending || _state == State.AllTidy)) _ = CheckAsync();
            else if (_state == State.Pending || _state == State.AllTidy) Render();
        }));
    }

    /// <summary>
    /// Merges the previews of all folders that are not excluded. If every folder is excluded, the
    /// first candidate is used so the stage is never empty while candidates exist.
    /// </summary>
    private TidyPreview SelectedPreview()
    {
        var selected = Candidates.Where(preview => !_excludedSources.Contains(preview.FolderPath)).ToList();
        if (selected.Count == 0) selected = [.. Candidates.Take(1)];
        return TidyPreview.Merged(selected, count => L.F("其他 %d 处", count));
    }

    /// <summary>
    /// Applies the stage's preview. Each completed item advances `_target` on the UI thread, and
    /// the follow animation chases it; the Done screen appears only once the animation reaches the
    /// end.
    /// </summary>
    private async Task TidyAsync()
    {
        var preview = _stagePreview;
        if (preview is null || preview.Count <= 0) return;
        _state = State.Tidying;
        int total = preview.Count;
        int done = 0;
        Render();
        // Starts the follow animation from zero, and runs it no faster than the minimum duration.
        _target = 0;
        StartFollowing();
        var result = await Session.TidyAsync(preview.Plans, _ =>
        {
            App.OnUi(() =>
            {
                done++;
                // For example, 2 of 8 files done gives a target of 0.25, and the status shows the
                // padded counts.
                _target = (double)done / total;
                if (_status is not null)
                    _status.Text = L.F("整理中 · %@ / %@",
                        StableNumber.Padded(done, total), StableNumber.Padded(total, total));
            });
        });
        _result = result;
        if (result.Counts.Completed > 0) Telemetry.Record("first_tidy_applied");
        App.Window?.ShowUndoToast(result, false);
        // The callback is set before the target reaches 1, so the frame that first sees full
        // progress also finds the callback and switches to Done.
        _animationDone = () => { _state = State.Done; Render(); };
        _target = 1;
    }

    /// <summary>
    /// Undoes the last tidy by its snapshot, shows the Reverted screen with the number of restored
    /// items, then refreshes the data quietly.
    /// </summary>
    private async Task UndoAsync()
    {
        if (_result is null) return;
        App.Window?.DismissUndoToast();
        var outcome = await Session.UndoAsync(_result.SnapshotId);
        _revertedCount = outcome.Results.Count;
        if (_revertedCount > 0) Telemetry.Record("first_tidy_undone");
        _result = null;
        _state = State.Reverted;
        Render();
        await RefreshQuietlyAsync();
    }

    /// <summary>
    /// Shows the Reverted screen for an undo started from elsewhere; the refresh is not awaited.
    /// </summary>
    public void ShowReverted(int count)
    {
        _revertedCount = count;
        _result = null;
        _state = State.Reverted;
        Render();
        _ = RefreshQuietlyAsync();
    }

    /// <summary>
    /// Leaves the files in place and shows how many were on the stage.
    /// </summary>
    private void Defer()
    {
        _deferredCount = _stagePreview?.Count ?? 0;
        _state = State.Deferred;
        Render();
    }

    /// <summary>
    /// Desktop pickers need the owning window handle before they are shown. The "*" filter is there
    /// because the picker expects at least one file-type filter. A cancelled pick returns null and
    /// changes nothing.
    /// </summary>
    private async Task ChooseFolderAsync()
    {
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.Downloads,
        };
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Window!));
        var folder = await picker.PickSingleFolderAsync();
        if (folder is not null) await AddFolderAsync(folder.Path);
    }

    /// <summary>
    /// Enables the folder in the session and rescans at once.
    /// </summary>
    private async Task AddFolderAsync(string path)
    {
        Session.AddFolder(path);
        await CheckAsync();
    }

    /// <summary>
    /// The handler is removed before it is added, so repeated tidies never attach it twice.
    /// </summary>
    private void StartFollowing()
    {
        _animationStart = DateTimeOffset.UtcNow;
        CompositionTarget.Rendering -= OnFollowFrame;
        CompositionTarget.Rendering += OnFollowFrame;
    }

    /// <summary>
    /// Follows the work's progress, but never faster than <see cref="MinimumTidyDuration"/> allows.
    /// </summary>
    private void OnFollowFrame(object? sender, object? args)
    {
        // Elapsed time as a fraction of the minimum duration, or 1 when animations are off. For
        // example, 450 ms in with the work already finished shows 0.5.
        double elapsed = Motion.AnimationsEnabled
            ? (DateTimeOffset.UtcNow - _animationStart).TotalMilliseconds / MinimumTidyDuration.TotalMilliseconds
            : 1;
        SetProgress(Math.Min(_target, elapsed));
        // The 0.999 threshold allows for rounding in the last frame; the callback exists only
        // after the work has finished, so full progress alone does not end the tidy.
        if (_progress >= 0.999 && _animationDone is { } done)
        {
            CompositionTarget.Rendering -= OnFollowFrame;
            _animationDone = null;
            done();
        }
    }

    /// <summary>
    /// Eases progress from its current value to `target` over `duration`, or jumps straight to it
    /// when animations are off.
    /// </summary>
    private void AnimateTo(double target, TimeSpan duration)
    {
        if (!Motion.AnimationsEnabled)
        {
            SetProgress(target);
            return;
        }
        _animationFrom = _progress;
        _target = target;
        _animationDuration = duration;
        _animationStart = DateTimeOffset.UtcNow;
        CompositionTarget.Rendering -= OnSnapFrame;
        CompositionTarget.Rendering += OnSnapFrame;
    }

    private void OnSnapFrame(object? sender, object? args)
    {
        // Dividing one TimeSpan by another gives the elapsed fraction, clamped to the 0 to 1
        // range.
        double t = TidyMotion.Clamp((DateTimeOffset.UtcNow - _animationStart) / _animationDuration);
        SetProgress(TidyMotion.Lerp(_animationFrom, _target, TidyMotion.Ease(t)));
        if (t >= 1) CompositionTarget.Rendering -= OnSnapFrame;
    }

    /// <summary>
    /// `_target` is shared by the follow and snap animations, and `_progress` is the value last
    /// pushed to the screen.
    /// </summary>
    private double _progress, _target;
    private DateTimeOffset _animationStart;
    private double _animationFrom;
    private TimeSpan _animationDuration;
    /// <summary>
    /// Runs once, when the follow animation reaches the end after the work has finished.
    /// </summary>
    private Action? _animationDone;

    /// <summary>
    /// Clamps the value and pushes it to the stage and the bar; the status text follows only on
    /// Pending, because during a tidy it shows counts instead.
    /// </summary>
    private void SetProgress(double value)
    {
        _progress = TidyMotion.Clamp(value);
        if (_stage is not null) _stage.Progress = _progress;
        if (_bar is not null) _bar.Progress = _progress;
        if (_status is not null && _state == State.Pending) _status.Text = StatusText();
    }

    /// <summary>
    /// The two ends get fixed words and the middle a percentage; for example, 0.5 gives 50.
    /// </summary>
    private string StatusText()
    {
        if (_progress < 0.03) return L.P("散乱");
        if (_progress > 0.97) return L.P("已归位");
        return L.F("预览中 · %d%%", (int)Math.Round(_progress * 100));
    }

    #region Rendering

    /// <summary>
    /// The only child of the page; every render replaces its children.
    /// </summary>
    private readonly Grid _root = new();
    private IReadOnlyList<TidyPreview> _previews = [];
    private IReadOnlyList<FileRecord> _files = [];
    private IReadOnlyList<OrganizationPlan> _plans = [];
    private IReadOnlyList<UncoveredGroup> _uncovered = [];
    /// <summary>
    /// The page starts on the Checking screen, and `Loaded` starts the first scan.
    /// </summary>
    private State _state = State.Checking;
    /// <summary>
    /// Folder paths the user removed from the merged preview, compared with Windows path rules.
    /// </summary>
    private readonly HashSet<string> _excludedSources = new(WindowsPath.Comparer);

    /// <summary>
    /// Rebuilds the page for the current state: normalizes impossible states, drops references to
    /// the old tree, stops the ticker, builds the column and its action row, then wraps them in the
    /// scroller.
    /// </summary>
    private void Render()
    {
        // A stage with nothing to show falls back to All tidy, and an empty leftovers list to the
        // remembered screen.
        if (_state == State.Pending && Candidates.Count == 0) _state = State.AllTidy;
        if (_state == State.Leftovers && _leftovers.Count == 0) _state = _beforeLeftovers;

        _root.Children.Clear();
        _stage = null;
        _bar = null;
        _status = null;
        _lead = null;
        _actions = null;
        // Stops the old screen's ticker so it does not update elements that are gone.
        _tickerTimer?.Stop();
        _tickerTimer = null;

        var column = new StackPanel { MaxWidth = 680, Margin = new Thickness(40, 28, 40, 28), Spacing = 20 };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };

        switch (_state)
        {
            case State.FirstUse:
                Center(column);
                column.Children.Add(Header(L.P("先选一个文件夹"),
                    L.P("Ixnotor 只会查看你选择的文件夹；任何整理都会先预览，也可以随时撤销"), centered: true, tint: "IxnotorSuccess"));
                column.Children.Add(Row(Buttons.Primary(this, L.P("选择文件夹"), async (_, _) => await ChooseFolderAsync())));
                var suggestions = Row();
                foreach (var suggestion in IxnotorSession.SuggestedFolders()) suggestions.Children.Add(Suggestion(suggestion.Path));
                column.Children.Add(suggestions);
                break;
            case State.Checking:
                Center(column);
                column.Children.Add(ScanTicker());
                break;
            case State.Pending:
            case State.Tidying:
                RenderStage(column, actions);
                break;
            // Done screen. The large number is shown only when nothing failed; a failure gets the
            // warning icon and a plain headline.
            case State.Done:
                Center(column);
                var counts = _result!.Counts;
                bool failed = counts.Failed > 0;
                string headline = failed
                    ? L.F("已整理 %d 个，%d 个失败", counts.Completed, counts.Failed)
                    : L.F("已整理 %d 个文件", counts.Completed);
                column.Children.Add(Header(headline,
                    L.F("用了 %d 秒。不满意可以一键撤销，文件会回到原来的位置", Math.Max(1, (int)Math.Ceiling(_result.Duration.TotalSeconds))),
                    centered: true,
                    number: failed ? null : counts.Completed,
                    icon: failed ? "alert-triangle-filled" : "circle-check-filled",
                    tint: failed ? "IxnotorWarning" : "IxnotorSuccess"));
                if (_stagePreview is { } preview)
                {
                    // Shows the settled preview, placed at full progress once it has loaded.
                    var stage = new TidyStage { Preview = preview.Settled() };
                    stage.Loaded += (_, _) => stage.Progress = 1;
                    column.Children.Add(Motion.Entrance(stage, index: 2));
                    AddProtectedNote(column, preview.ProtectedCount, preview.ProtectedProjects);
                }
                var undo = Buttons.Secondary(this, L.P("撤销"), async (_, _) => await UndoAsync());
                undo.Content = Labelled("arrow-back-up", L.P("撤销"));
                actions.Children.Add(undo);
                actions.Children.Add(Buttons.Text(this, L.P("检查新文件"), async (_, _) => await CheckAsync()));
                break;
            case State.Reverted:
                Center(column);
                column.Children.Add(Header(L.P("已撤销，文件回到原位"), L.F("%d 个文件回到了原来的位置", _revertedCount), centered: true, tint: "IxnotorSuccess"));
                // With more than one folder left after the undo, every pile is drawn as included,
                // and picking one excludes all the others and opens the stage for that folder
                // alone.
                if (Candidates.Count > 1)
                    column.Children.Add(SourcePiles(_ => true, folder =>
                    {
                        _excludedSources.Clear();
                        foreach (var other in Candidates.Where(p => !WindowsPath.AreEqual(p.FolderPath, folder))) _excludedSources.Add(other.FolderPath);
                        _state = State.Pending;
                        _progress = 0;
                        Render();
                    }, centered: true));
                var again = Buttons.Secondary(this, L.P("检查新文件"), async (_, _) => await CheckAsync());
                again.IsEnabled = !_scanning;
                actions.Children.Add(again);
                break;
            case State.Deferred:
                Center(column);
                column.Children.Add(Header(L.P("稍后再整理"), L.F("%d 个文件留在原处，随时可以回来整理", _deferredCount), centered: true, tint: "IxnotorSuccess"));
                // Returns to the stage with the same data, starting from the unsorted end.
                actions.Children.Add(Buttons.Secondary(this, L.P("现在整理"), (_, _) =>
                {
                    _state = State.Pending;
                    _progress = 0;
                    Render();
                }));
                break;
            case State.Leftovers:
                RenderLeftovers(column, actions);
                break;
            case State.AllTidy:
                Center(column);
                column.Children.Add(Header(L.P("一切都很整齐"), AllTidyLead(), centered: true, tint: "IxnotorSuccess"));
                // During a quiet scan, the lead text shows the growing file count; reports with no
                // files yet are skipped.
                if (_scanning) StartTicker(() =>
                {
                    if (_lead is null || _scan is not { } progress) return;
                    if (progress.Files <= 0) return;
                    _lead.Text = L.F("已查看 %d 个文件", progress.Files);
                });
                // On All tidy, the protected notes add up counts and project lists across every
                // preview, not just the staged one.
                AddProtectedNote(column, _previews.Sum(preview => preview.ProtectedCount),
                    _previews.SelectMany(preview => preview.ProtectedProjects).ToList(), centered: true);
                AddUncoveredNote(column, centered: true);
                AddLeftoversNote(column, centered: true);
                var recheck = Buttons.Secondary(this, L.P("检查新文件"), async (_, _) => await CheckAsync());
                recheck.IsEnabled = !_scanning;
                actions.Children.Add(recheck);
                break;
        }

        // Only a non-empty action row is kept; its margin uses 960 as a height until layout has
        // measured `_root`.
        if (actions.Children.Count > 0)
        {
            _actions = actions;
            PlaceActions(_root.ActualHeight > 0 ? _root.ActualHeight : 960);
        }

        _root.Children.Add(PageScroller.Wrap(column, _actions));
    }

    /// <summary>
    /// The bottom margin is 20% of the height, capped at 160: 600 gives 120 and 1000 gives 160.
    /// </summary>
    private void PlaceActions(double height)
    {
        if (_actions is not null) _actions.Margin = new Thickness(0, 0, 0, Math.Min(160, height * 0.20));
    }

    /// <summary>
    /// Picks the lead text: the live file count during a quiet scan, else the most recent history
    /// batch that moved files, else a standing line.
    /// </summary>
    private string AllTidyLead()
    {
        if (_scanning && _scan is { } progress && progress.Files > 0)
            return L.F("已查看 %d 个文件", progress.Files);
        var last = Session.HistoryBatches().Where(batch => batch.CompletedCount > 0).MaxBy(batch => batch.Date);
        if (last is not null)
            return L.F("上次整理：%@，移动了 %d 个文件",
                LocaleFormats.RelativePast(last.Date, DateTimeOffset.Now, Session.Language), last.CompletedCount);
        return L.P("有新文件需要整理时，会在这里告诉你");
    }

    /// <summary>
    /// Draws the stage: header, folder piles, status row, the stage itself, notes, the drag bar,
    /// and either the buy button or the tidy and later buttons.
    /// </summary>
    private void RenderStage(StackPanel column, StackPanel actions)
    {
        bool tidying = _state == State.Tidying;
        // During a tidy the preview is frozen, so a redraw can't change which files the running
        // tidy reports on.
        if (!tidying) _stagePreview = SelectedPreview();
        var preview = _stagePreview!;
        string source = LocaleFormats.List(preview.SourceFolders.Select(FolderTitle).ToList(), Session.Language);
        column.Children.Add(Header(L.F("%d 个文件可以整理", preview.Count),
            L.F("来自「%@」。拖动滑块，先看整理后的样子；点击按钮之前不会移动任何文件", source),
            number: preview.Count, icon: null));

        if (Candidates.Count > 1)
        {
            var sources = SourcePiles(folder => !_excludedSources.Contains(folder), folder =>
            {
                // Refuses to exclude the last included folder; for example, with 3 candidates and
                // 2 excluded, a click on the remaining one does nothing.
                if (!_excludedSources.Contains(folder) && Candidates.Count(p => !_excludedSources.Contains(p.FolderPath)) <= 1) return;
                // Toggles: if the folder was excluded it is included again, otherwise it is
                // excluded.
                if (!_excludedSources.Remove(folder)) _excludedSources.Add(folder);
                _progress = 0;
                Render();
            });
            // The piles ignore input during a tidy.
            sources.IsHitTestVisible = !tidying;
            column.Children.Add(sources);
        }

        var stageColumn = new StackPanel { Spacing = 8 };
        var statusRow = new Grid { ColumnSpacing = 12 };
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        statusRow.Children.Add(Motion.TabularDigits(new TextBlock
        {
            Text = L.F("%@ · %d 个文件", source, preview.Count),
            Style = Theme.TextStyle("IxnotorLabel"), Foreground = Theme.Brush(this, "IxnotorSubtleText"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        }));
        _status = Motion.TabularDigits(new TextBlock
        {
            Style = Theme.TextStyle("IxnotorLabel"), Foreground = Theme.Brush(this, "IxnotorSubtleText"),
        });
        // During a tidy the status starts at zero of the total; `TidyAsync` advances it.
        _status.Text = tidying ? L.F("整理中 · %@ / %@",
            StableNumber.Padded(0, preview.Count), StableNumber.Padded(preview.Count, preview.Count)) : StatusText();
        Grid.SetColumn(_status, 1);
        statusRow.Children.Add(_status);
        stageColumn.Children.Add(statusRow);

        _stage = new TidyStage
        {
            KeepTitle = L.P("留在原处，以后不整理"),
            Keep = tidying ? null : path => _ = KeepAsync(path),
            Preview = preview,
            Progress = _progress,
        };
        stageColumn.Children.Add(_stage);
        column.Children.Add(Motion.Entrance(stageColumn, index: 2));
        AddProtectedNote(column, preview.ProtectedCount, preview.ProtectedProjects);
        AddUncertainNote(column, preview.UncertainFolders);
        AddUncoveredNote(column);
        AddLeftoversNote(column);

        _bar = new DominoBar
        {
            Progress = _progress,
            IsEnabled = !tidying, HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Dragging stops any snap animation so it does not fight the pointer.
        _bar.Scrubbed += value => { CompositionTarget.Rendering -= OnSnapFrame; SetProgress(value); };
        // On release the bar snaps to the nearer end in 150 ms; 0.5 or more goes to fully sorted.
        _bar.Released += value => AnimateTo(value >= 0.5 ? 1 : 0, TimeSpan.FromMilliseconds(150));
        var barRow = new Grid { ColumnSpacing = 14 };
        barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        barRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        barRow.Children.Add(new TextBlock { Text = L.P("拖动预览"), Style = Theme.TextStyle("IxnotorLabel"), VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(_bar, 1);
        barRow.Children.Add(_bar);
        column.Children.Add(barRow);

        // Without an entitlement the only action is the license screen, so no tidy can start.
        if (!Session.HasEntitlement)
        {
            actions.Children.Add(Buttons.Primary(this, L.F("购买后整理（%d）", preview.Count), (_, _) => App.Window?.ShowLicense()));
        }
        else
        {
            var tidy = Buttons.Primary(this, L.F("整理这些（%d）", preview.Count), async (_, _) => await TidyAsync());
            var defer = Buttons.Text(this, L.P("稍后"), (_, _) => Defer());
            tidy.IsEnabled = defer.IsEnabled = !tidying;
            actions.Children.Add(tidy);
            actions.Children.Add(defer);
        }
    }

    /// <summary>
    /// One ticker at a time; `StartTicker` and `Render` each stop the previous one.
    /// </summary>
    private DispatcherTimer? _tickerTimer;

    /// <summary>
    /// Runs <paramref name="tick"/> on a timer for as long as a scan is in progress.
    /// </summary>
    private void StartTicker(Action tick, TimeSpan? interval = null)
    {
        _tickerTimer?.Stop();
        // The ticks default to 450 ms apart.
        var timer = new DispatcherTimer { Interval = interval ?? TimeSpan.FromMilliseconds(450) };
        timer.Tick += (_, _) =>
        {
            // The timer stops itself once no scan is running and the Checking screen has gone.
            if (!_scanning && _state != State.Checking)
            {
                timer.Stop();
                return;
            }
            tick();
        };
        timer.Start();
        _tickerTimer = timer;
    }

    /// <summary>
    /// Keeps the end of a long path. For example, a 70-character path with max 64 becomes the
    /// ellipsis plus its last 63 characters.
    /// </summary>
    private static string HeadTrimmed(string path, int max) =>
        path.Length <= max ? path : "…" + path[^(max - 1)..];

    /// <summary>The scanning ticker: a breathing dot, the current folder, a counter.</summary>
    private StackPanel ScanTicker()
    {
        // Builds the Checking screen: a title with the file count, and a line holding the dot, the
        // current folder and the folder position.
        var stack = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
        var title = Motion.TabularDigits(new TextBlock
        {
            Text = L.P("正在检查…"), Style = Theme.TextStyle("IxnotorDisplay"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        stack.Children.Add(title);

        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 520 };
        var dot = new Ellipse { Width = 6, Height = 6, Fill = Theme.Brush(this, "IxnotorAccent"), VerticalAlignment = VerticalAlignment.Center, Opacity = 0.3 };
        var detail = new TextBlock { Style = Theme.TextStyle("IxnotorCaption"), Foreground = Theme.Brush(this, "IxnotorSubtleText"), MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 440 };
        var position = Motion.TabularDigits(new TextBlock { Style = Theme.TextStyle("IxnotorCaption"), Foreground = Theme.Brush(this, "IxnotorSubtleText") });
        line.Children.Add(dot);
        line.Children.Add(detail);
        line.Children.Add(position);
        stack.Children.Add(line);

        DateTimeOffset started = DateTimeOffset.UtcNow;
        StartTicker(() =>
        {
            // The dot breathes rather than blinks.
            double phase = (DateTimeOffset.UtcNow - started).TotalSeconds / 0.9;
            // Opacity follows a cosine from 0.3 up to 1 and back every 1.8 seconds: 0.3 at the
            // start, 1 at 0.9 s. With animations off the dot stays fully opaque.
            dot.Opacity = Motion.AnimationsEnabled ? 0.3 + 0.7 * (0.5 - 0.5 * Math.Cos(phase * Math.PI)) : 1;
            if (_scan is not { } progress) return;
            // The count is grouped in the culture of the session's language.
            title.Text = progress.Files > 0
                ? L.F("正在检查 · %@ 个文件", progress.Files.ToString("N0", IxnotorLocalizer.CultureFor(Session.Language)))
                : L.P("正在检查…");
            detail.Text = HeadTrimmed(progress.Folder, 64);
            // The folder index is zero-based, so the first of three shows as 1 / 3; with a single
            // folder the position is left blank.
            position.Text = progress.FolderCount > 1
                ? $"· {progress.FolderIndex + 1} / {progress.FolderCount}"
                : "";
        }, TimeSpan.FromMilliseconds(Motion.AnimationsEnabled ? 50 : 450));
        return stack;
    }

    /// <summary>
    /// Source folders drawn as piles of file icons; clicking a pile hands its folder to <paramref name="pick"/>.
    /// </summary>
    private StackPanel SourcePiles(Func<string, bool> isIncluded, Action<string> pick, bool centered = false)
    {
        // One button per candidate folder, ordered by path ignoring case, each with up to three
        // fanned file icons and a label with the folder's count.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 28,
            HorizontalAlignment = centered ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            Padding = new Thickness(4),
        };
        foreach (var preview in Candidates.OrderBy(p => p.FolderPath, StringComparer.OrdinalIgnoreCase))
        {
            bool included = isIncluded(preview.FolderPath);
            var pile = new Grid { Width = 72, Height = 36, Opacity = included ? 1 : 0.45, RenderTransform = new ScaleTransform { CenterX = 36, CenterY = 18 } };
            var list = preview.Chips.Take(3).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                // Offsets are centred on zero: three icons give -1, 0 and 1, so an included pile
                // fans by 12 degrees and 16 pixels per step with the outer icons lowered 3 pixels;
                // excluded piles barely spread.
                double offset = i - (list.Count - 1) / 2d;
                pile.Children.Add(new FileIcon
                {
                    Path = list[i].Path, FallbackSymbol = list[i].Icon, Size = 30,
                    RenderTransform = new CompositeTransform { Rotation = included ? offset * 12 : offset * 2, TranslateX = included ? offset * 16 : offset * 2, TranslateY = included ? Math.Abs(offset) * 3 : 0 },
                    RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
                });
            }
            var label = new TextBlock { Style = Theme.TextStyle("IxnotorLabel"), HorizontalAlignment = HorizontalAlignment.Center, MaxLines = 1 };
            label.Inlines.Add(new Run { Text = FolderTitle(preview.FolderPath) + " ", Foreground = Theme.Brush(this, included ? "IxnotorAccent" : "IxnotorSubtleText") });
            label.Inlines.Add(new Run { Text = preview.Count.ToString(), Foreground = Theme.Brush(this, "IxnotorSubtleText") });
            var button = new Button { Content = new StackPanel { Spacing = 6, Children = { pile, label } }, Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), Padding = new Thickness(4) };
            foreach (var state in new[] { "PointerOver", "Pressed" })
            {
                button.Resources["ButtonBackground" + state] = new SolidColorBrush(Colors.Transparent);
                button.Resources["ButtonBorderBrush" + state] = new SolidColorBrush(Colors.Transparent);
            }
            // The hover zoom scales around the pile's centre, which the scale transform was given
            // when the pile was built.
            var scale = (ScaleTransform)pile.RenderTransform;
            button.PointerEntered += (_, _) => scale.ScaleX = scale.ScaleY = 1.06;
            button.PointerExited += (_, _) => scale.ScaleX = scale.ScaleY = 1;
            AutomationProperties.SetName(button, $"{FolderTitle(preview.FolderPath)}, {preview.Count}");
            string folder = preview.FolderPath;
            button.Click += (_, _) => pick(folder);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>
    /// Builds a title and lead. When `number` appears in the title, the title is split around its
    /// first occurrence: the digits are set large, the surrounding words small and quiet. For
    /// example, a count of 12 in "12 files" sets the "12" large and the rest small.
    /// </summary>
    private StackPanel Header(string title, string lead, bool centered = false, int? number = null, string? icon = null, string tint = "IxnotorSuccess")
    {
        var align = centered ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        var stack = new StackPanel { Spacing = 8, HorizontalAlignment = centered ? HorizontalAlignment.Center : HorizontalAlignment.Stretch };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = align };
        TablerIcon? mark = null;
        if (icon is not null)
        {
            mark = new TablerIcon { Symbol = icon, Size = IconSize, Foreground = Theme.Brush(this, tint), VerticalAlignment = VerticalAlignment.Center };
            titleRow.Children.Add(mark);
        }
        // The count is set large; the words around it are set smaller and quieter.
        var text = Motion.TabularDigits(new TextBlock { Style = Theme.TextStyle("IxnotorDisplay"), TextWrapping = TextWrapping.Wrap });
        string? numeral = number?.ToString();
        // An ordinal search for the number's digits; a localized title without them falls back to
        // plain text.
        int at = numeral is null ? -1 : title.IndexOf(numeral, StringComparison.Ordinal);
        if (numeral is not null && at >= 0)
        {
            // When the title has words besides the number, the icon is top-aligned and its top
            // margin is derived from the text's baseline, recomputed on each size change and never
            // negative.
            if (mark is not null && title.Length > numeral.Length)
            {
                // Aligns the icon with the digits' ink rather than the line box.
                mark.VerticalAlignment = VerticalAlignment.Top;
                text.SizeChanged += (_, _) => mark.Margin = new Thickness(
                    0, Math.Max(0, text.BaselineOffset - 6.84 - 11), 0, 0);
            }
            var quiet = Theme.Brush(this, "IxnotorSecondaryText");
            if (at > 0) text.Inlines.Add(new Run { Text = title[..at], FontSize = QuietSize, Foreground = quiet });
            // Negative character spacing, in thousandths of an em, tightens the large digits.
            text.Inlines.Add(new Run { Text = numeral, FontSize = 64, CharacterSpacing = -31 });
            if (at + numeral.Length < title.Length)
                text.Inlines.Add(new Run { Text = title[(at + numeral.Length)..], FontSize = QuietSize, Foreground = quiet });
        }
        else
        {
            text.Text = title;
        }
        titleRow.Children.Add(text);
        stack.Children.Add(titleRow);
        // Every header replaces `_lead`, so the tickers update the lead of the header drawn last.
        _lead = new TextBlock { Text = lead, Style = Theme.TextStyle("IxnotorLead"), TextAlignment = centered ? TextAlignment.Center : TextAlignment.Start, HorizontalAlignment = align };
        stack.Children.Add(Motion.Entrance(_lead, index: 1));
        return Motion.Entrance(stack);
    }

    /// <summary>
    /// Notes how many protected files were skipped. Without projects it is a plain line; with
    /// projects it is a menu in which each item marks one project folder as not a project and
    /// rescans.
    /// </summary>
    private void AddProtectedNote(StackPanel column, int count, IReadOnlyList<string> projects, bool centered = false)
    {
        if (count <= 0) return;
        string headline = L.F("已跳过 %d 个受保护的文件", count);
        if (projects.Count == 0)
        {
            var line = Row(
                new TablerIcon { Symbol = "shield-half-filled", Size = 14, Foreground = Theme.Brush(this, "IxnotorSubtleText"), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = headline, Style = Theme.TextStyle("IxnotorCaption") });
            line.Spacing = 6;
            line.HorizontalAlignment = centered ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            column.Children.Add(line);
            return;
        }
        column.Children.Add(NoteMenu("shield-half-filled", headline, centered,
            projects.Select(project => (L.F("「%@」不是项目，可以整理", FolderTitle(project)), (Action)(() => _ = MarkNotProjectAsync(project))))));
    }

    /// <summary>
    /// Lists folders that may be projects; each menu item protects one folder and rescans.
    /// </summary>
    private void AddUncertainNote(StackPanel column, IReadOnlyList<string> folders)
    {
        if (folders.Count == 0) return;
        column.Children.Add(NoteMenu("folder-question", L.F("%d 个文件夹可能是项目，自动整理时不会动", folders.Count), false,
            folders.Select(folder => (L.F("保护「%@」，以后不整理", FolderTitle(folder)), (Action)(() => _ = KeepFolderAsync(folder))))));
    }

    /// <summary>
    /// A flat button whose flyout lists `items`; each menu item runs its action when clicked.
    /// </summary>
    private Button NoteMenu(string icon, string text, bool centered, IEnumerable<(string Title, Action Action)> items)
    {
        var brush = Theme.Brush(this, "IxnotorSubtleText");
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new TablerIcon { Symbol = icon, Size = 14, Foreground = brush, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(Motion.TabularDigits(new TextBlock { Text = text, Style = Theme.TextStyle("IxnotorCaption"), Foreground = brush }));
        content.Children.Add(new TablerIcon { Symbol = "chevron-down", Size = 11, Foreground = brush, VerticalAlignment = VerticalAlignment.Center });
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        foreach (var item in items)
        {
            var menuItem = new MenuFlyoutItem { Text = item.Title };
            menuItem.Click += (_, _) => item.Action();
            menu.Items.Add(menuItem);
        }
        var button = new Button
        {
            Content = content, Flyout = menu,
            Padding = new Thickness(0), MinHeight = 0,
            Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
            HorizontalAlignment = centered ? HorizontalAlignment.Center : HorizontalAlignment.Left,
        };
        foreach (var state in new[] { "PointerOver", "Pressed" })
        {
            button.Resources["ButtonBackground" + state] = new SolidColorBrush(Colors.Transparent);
            button.Resources["ButtonBorderBrush" + state] = new SolidColorBrush(Colors.Transparent);
        }
        return button;
    }

    /// <summary>
    /// Keeps a whole folder out of tidying, then rescans so its files leave the preview.
    /// </summary>
    private async Task KeepFolderAsync(string folder)
    {
        Session.Keep(folder);
        await CheckAsync();
    }

    /// <summary>
    /// Clears a folder's project mark, then rescans so its files can be planned.
    /// </summary>
    private async Task MarkNotProjectAsync(string folder)
    {
        Session.MarkNotProject(folder);
        await CheckAsync();
    }

    private void AddUncoveredNote(StackPanel column, bool centered = false)
    {
        // Sums the files across all uncovered groups; nothing is drawn when the sum is zero.
        int count = _uncovered.Sum(group => group.Count);
        if (count <= 0) return;
        var brush = Theme.Brush(this, "IxnotorSubtleText");
        var note = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        note.Children.Add(Motion.TabularDigits(new TextBlock
        {
            Text = L.F("还有 %d 个文件没有整理方式", count),
            Style = Theme.TextStyle("IxnotorCaption"),
            Foreground = brush,
        }));
        note.Children.Add(new TablerIcon
        {
            Symbol = "chevron-right", Size = 11, Foreground = brush,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var link = new Button
        {
            Content = note,
            Padding = new Thickness(0), MinHeight = 0,
            Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
            HorizontalAlignment = centered ? HorizontalAlignment.Center : HorizontalAlignment.Left,
        };
        foreach (var state in new[] { "PointerOver", "Pressed" })
        {
            link.Resources["ButtonBackground" + state] = new SolidColorBrush(Colors.Transparent);
            link.Resources["ButtonBorderBrush" + state] = new SolidColorBrush(Colors.Transparent);
        }
        link.Click += (_, _) => ShowUncovered();
        column.Children.Add(link);
    }

    /// <summary>A suggested folder as an icon button.</summary>
    private Button Suggestion(string path)
    {
        string title, icon;
        // The Downloads, Desktop and Documents folders get fixed names and icons; any other path
        // uses its folder title and a plain folder icon.
        if (WindowsPath.AreEqual(path, KnownFolders.Downloads)) { title = L.P("下载文件夹"); icon = "circle-arrow-down"; }
        else if (WindowsPath.AreEqual(path, KnownFolders.Desktop)) { title = L.P("桌面"); icon = "layout-bottombar"; }
        else if (WindowsPath.AreEqual(path, KnownFolders.Documents)) { title = L.P("文稿"); icon = "file-text"; }
        else { title = FolderTitle(path); icon = "folder"; }
        var button = Buttons.Secondary(this, title, async (_, _) => await AddFolderAsync(path), height: 30);
        button.Content = Labelled(icon, title);
        return button;
    }

    /// <summary>
    /// Icon-and-text button content used by the undo and suggestion buttons.
    /// </summary>
    private static StackPanel Labelled(string icon, string text)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new TablerIcon { Symbol = icon, Size = 15, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// A centred horizontal row with 8 pixels between children.
    /// </summary>
    private static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    private static void Center(StackPanel column) => column.VerticalAlignment = VerticalAlignment.Center;
    private static string FolderTitle(string path) => FolderNames.Title(path);
    #endregion
}
