/*
 * Computes organization plans in the background the first time the overlay loads, then lists them
 * with counts of executable and protected items and offers to execute the unblocked ones. The
 * constructor wires a Loaded handler that runs the supplied plan function against App.Session,
 * stores the result and calls Rebuild. BuildBody shows a progress state while the plans are still
 * null, and the results once they exist. Confirming closes the panel, passes only the executable
 * plans to TidyAsync and then shows an undo toast with the result.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixnotor.App.Controls;
using Ixnotor.App.Support;
using Ixnotor.Core.Rules;
using Ixnotor.Platform.Session;

namespace Ixnotor.App.Pages;

/// <summary>规则页 / 首屏 Dry Run 与执行前预览。</summary>
public sealed class DryRunPanel : OverlayPanel
{
    /// <summary>
    /// Caps the rendered rows; with 250 plans, 100 rows are shown followed by a "… 150" line.
    /// </summary>
    private const int ShownRows = 100;
    private readonly string _title;
    private readonly string _emptyTitle;
    private readonly string _emptyHint;
    private IReadOnlyList<OrganizationPlan>? _plans;
    /// <summary>
    /// Set before the await, so a second Loaded event arriving during or after the computation does
    /// not start it again.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Dry-runs the given rule and supplies rule-specific empty-state texts.
    /// </summary>
    public DryRunPanel(Guid ruleId)
        : this(L.P("Dry Run"), session => session.DryRun(ruleId), L.P("当前规则没有命中项目"), L.P("可以调整条件、动作或先选择文件夹并扫描后再运行 Dry Run。"))
    {
    }

    /// <summary>
    /// The plan function runs on a thread-pool thread, so it must not touch UI objects; an empty
    /// emptyHint omits the hint line.
    /// </summary>
    public DryRunPanel(string title, Func<IxnotorSession, IReadOnlyList<OrganizationPlan>> plan, string emptyTitle, string emptyHint)
    {
        _title = title;
        _emptyTitle = emptyTitle;
        _emptyHint = emptyHint;
        Loaded += async (_, _) =>
        {
            if (_started)
            {
                return;
            }
            _started = true;
            // Session is read on the UI thread and captured for the background call.
            var session = App.Session;
            _plans = await Task.Run(() => plan(session));
            Rebuild();
        };
    }

    protected override string Title => _title;

    protected override void BuildBody(StackPanel body)
    {
        // Null means the plans are still being computed; an empty list means they were computed
        // and nothing matched.
        if (_plans == null)
        {
            body.Children.Add(Lead(L.P("正在扫描已启用文件夹并生成模拟整理结果。")));
            body.Children.Add(new ProgressBar { IsIndeterminate = true, Foreground = Theme.Brush(this, "IxnotorAccent") });
            return;
        }

        // Blocked plans are excluded from execution and counted as protected; for example, 10 hits
        // with 3 blocked show 可执行 7 and 受保护 3.
        var executable = _plans.Where(plan => !plan.IsExecutionBlocked).ToList();
        var blocked = _plans.Count - executable.Count;
        body.Children.Add(Lead($"{L.P("命中项目")} {_plans.Count}" + "  ·  " + $"{L.P("可执行")} {executable.Count}" + "  ·  " + $"{L.P("受保护")} {blocked}"));
        if (_plans.Count == 0)
        {
            var empty = new StackPanel { Spacing = 4, Margin = new Thickness(0, 8, 0, 8) };
            empty.Children.Add(new TextBlock { Text = _emptyTitle, Style = Theme.TextStyle("IxnotorBody"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Theme.Brush(this, "IxnotorText") });
            if (_emptyHint.Length > 0)
            {
                empty.Children.Add(Lead(_emptyHint));
            }
            body.Children.Add(empty);
        }
        else
        {
            var list = new StackPanel { Spacing = 2 };
            foreach (var plan in _plans.Take(ShownRows))
            {
                list.Children.Add(PlanRow(plan));
            }
            if (_plans.Count > ShownRows)
            {
                list.Children.Add(Lead("… " + L.F("%d 项", _plans.Count - ShownRows)));
            }
            body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        }
        if (blocked > 0)
        {
            body.Children.Add(Lead(L.P("项目保护开启时，项目目录内文件只会进入 Dry Run，不会被实际执行。")));
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        actions.Children.Add(Buttons.Text(this, L.P("完成"), (_, _) => Close()));
        // Without entitlement, the primary button opens the license view instead of executing, and
        // its label shows the executable count.
        var primary = App.Session.HasEntitlement
            ? Buttons.Primary(this, L.P("确认执行"), async (_, _) => await RunAsync(executable))
            : Buttons.Primary(this, L.F("购买后整理（%d）", executable.Count), (_, _) => App.Window?.ShowLicense());
        // Disabled when there are no hits or every hit is blocked.
        primary.IsEnabled = executable.Count > 0;
        ToolTipService.SetToolTip(primary, L.P("按当前 Dry Run 结果真实执行此规则"));
        actions.Children.Add(primary);
        body.Children.Add(actions);
    }

    private Grid PlanRow(OrganizationPlan plan)
    {
        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TablerIcon { Symbol = plan.IsExecutionBlocked ? "shield-half-filled" : "file", Size = 15, Foreground = Theme.Brush(this, plan.IsExecutionBlocked ? "IxnotorWarning" : "IxnotorSecondaryText"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(new TextBlock { Text = Ixnotor.Core.Files.WindowsPath.GetFileName(plan.SourcePath), Style = Theme.TextStyle("IxnotorBody"), Foreground = Theme.Brush(this, "IxnotorText"), TextTrimming = TextTrimming.CharacterEllipsis });
        // GetDirectoryName can return null, for example for a root path; an empty directory falls
        // back to showing the full destination. Source C:\In\a.txt with destination
        // C:\In\Docs\a.txt shows Docs\a.txt.
        var directory = Path.GetDirectoryName(plan.SourcePath) ?? "";
        var relative = directory.Length > 0 ? Path.GetRelativePath(directory, plan.DestinationPath) : plan.DestinationPath;
        // Blocked rows show the block reason in place of the action and relative destination.
        var reason = plan.IsExecutionBlocked ? plan.ExecutionBlockReason : $"{L.P(RuleSummary.Raw(plan.ActionKind))} · {relative}";
        text.Children.Add(new TextBlock { Text = reason, Style = Theme.TextStyle("IxnotorCaption"), Foreground = Theme.Brush(this, plan.IsExecutionBlocked ? "IxnotorWarning" : "IxnotorSubtleText"), TextTrimming = TextTrimming.CharacterEllipsis });
        // The tooltip always gives both full paths, since the visible text is trimmed.
        ToolTipService.SetToolTip(text, plan.SourcePath + "\n→ " + plan.DestinationPath);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    private async Task RunAsync(IReadOnlyList<OrganizationPlan> plans)
    {
        // The panel closes first, so the outcome appears only through the undo toast shown
        // afterwards.
        Close();
        var result = await App.Session.TidyAsync(plans);
        // Telemetry is recorded only when at least one item completed.
        if (result.Counts.Completed > 0)
        {
            Telemetry.Record("first_tidy_applied");
        }
        App.Window?.ShowUndoToast(result, false);
    }
}
