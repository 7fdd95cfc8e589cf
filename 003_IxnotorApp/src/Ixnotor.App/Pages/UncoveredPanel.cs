/*
 * Groups uncovered files by extension and gives each group one action, so a caller's list of
 * groups becomes a panel of rows. BuildBody draws up to six rows. Each row looks up an existing
 * covering rule, or failing that a covering preset, to pick its single action. Handle runs that
 * action and records the extension in _handled, so the rebuilt row shows a check mark instead of
 * buttons. Ignore removes the group from _groups instead. When the panel unloads, the caller's
 * callback learns whether any rule was created or switched on.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Ixnotor.App.Controls;
using Ixnotor.Core.Models;
using Ixnotor.Core.Rules;
using Ixnotor.Platform.Session;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixnotor.App.Pages;

/// <summary>
/// Every <em>kind</em> of file currently uncovered, with one action each; grouped so two
/// thousand loose files can be answered by four choices rather than two thousand.
/// </summary>
public sealed class UncoveredPanel : OverlayPanel
{
    /// <summary>
    /// At most six groups get a row; with nine groups, six rows show and a caption counts the other
    /// three.
    /// </summary>
    private const int VisibleLimit = 6;

    /// <summary>
    /// Receives _changedRules when the panel unloads, telling the caller whether any rule or preset
    /// was switched on or created here.
    /// </summary>
    private readonly Action<bool> _closed;
    private List<UncoveredGroup> _groups;
    private bool _changedRules;
    /// <summary>
    /// Maps extension to true if a rule was created for it, or false if an existing rule or preset
    /// was switched on; Row reads it to draw a finished row in place of buttons.
    /// </summary>
    private readonly Dictionary<string, bool> _handled = new(StringComparer.Ordinal);

    public UncoveredPanel(IReadOnlyList<UncoveredGroup> groups, Action<bool> closed)
    {
        // Copied with ToList so that Ignore can remove groups without touching the caller's list.
        _groups = groups.ToList();
        _closed = closed;
        // Hooked to Unloaded rather than to the Done button, so the callback also runs when the
        // panel leaves the tree by other means.
        Unloaded += (_, _) => _closed(_changedRules);
    }

    protected override string Title => L.P("没有整理方式的文件");

    protected override double PanelWidth => 560;
    protected override Thickness PanelPadding => new(26);
    protected override double PanelCornerRadius => 16;

    private static IxnotorSession Session => App.Session;

    protected override void BuildBody(StackPanel body)
    {
        body.Spacing = 20;
        body.Children.Add(Lead(L.P("按类型列出。可以为一类文件新建整理方式，或打开已有但关闭的那一条。")));

        var list = new StackPanel { Spacing = 6 };

        // The row stays in place once it has been handled, so a stray click cannot move the
        // ground from under the next one.
        var engine = Session.Engine();
        // One engine is fetched per build and shared by every row's rule and preset lookups.
        foreach (var group in _groups.Take(VisibleLimit))
            list.Children.Add(Row(group, engine));

        if (_groups.Count > VisibleLimit)
        {
            list.Children.Add(new TextBlock
            {
                Text = L.F("另有 %d 类", _groups.Count - VisibleLimit),
                Style = Theme.TextStyle("IxnotorCaption"),
                Foreground = Theme.Brush(this, "IxnotorSubtleText"),
                Margin = new Thickness(0, 2, 0, 0),
            });
        }

        body.Children.Add(list);

        var done = Buttons.Text(this, L.P("完成"), (_, _) => Close());
        done.HorizontalAlignment = HorizontalAlignment.Right;
        body.Children.Add(done);
    }

    private Grid Row(UncoveredGroup group, RuleEngine engine)
    {
        var ext = group.Extension;
        // Null when no rule covers this extension; otherwise its IsEnabled decides between a plain
        // label and a switch-on button below.
        var existing = Uncovered.ExistingRule(ext, Session.Rules, engine);
        // Offered only when no rule exists: a rule that covers the same kind of file means
        // the person has already described it, and adding a preset would duplicate it.
        var preset = existing is null
            ? Uncovered.PresetCovering(ext, p => Session.PresetStarter(p.Id), engine)
            : null;

        var grid = new Grid { ColumnSpacing = 12, MinHeight = 36 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // An empty extension stands for files without one and gets its own label, not a bare dot.
        grid.Children.Add(new TextBlock
        {
            Text = ext.Length == 0 ? L.P("无扩展名") : "." + ext,
            Style = Theme.TextStyle("IxnotorBody"),
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Brush(this, "IxnotorText"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var count = Motion.TabularDigits(new TextBlock
        {
            Text = L.F("%d 个文件", group.Count),
            Style = Theme.TextStyle("IxnotorCaption"),
            Foreground = Theme.Brush(this, "IxnotorSubtleText"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(count, 1);
        grid.Children.Add(count);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        // Once handled, the row shows only a check and whether the rule was created or switched
        // on; neither the action nor Ignore is offered again.
        if (_handled.TryGetValue(ext, out var created))
        {
            actions.Spacing = 4;
            actions.Children.Add(new TablerIcon
            {
                Symbol = "check",
                Size = 13,
                Foreground = Theme.Brush(this, "IxnotorAccent"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            actions.Children.Add(new TextBlock
            {
                Text = L.P(created ? "已创建" : "已打开"),
                Style = Theme.TextStyle("IxnotorCaption"),
                Foreground = Theme.Brush(this, "IxnotorAccent"),
            });
            return grid;
        }

        if (existing is { IsEnabled: true })
        {
            // A rule that already covers this kind of file and runs: there is nothing to do,
            // and offering a second one would only pile effects on top of each other.
            actions.Children.Add(new TextBlock
            {
                Text = L.F("已有「%@」", RuleName(existing)),
                Style = Theme.TextStyle("IxnotorCaption"),
                Foreground = Theme.Brush(this, "IxnotorSubtleText"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 260,
            });
            return grid;
        }

        // Order of preference: switch on the disabled covering rule, else switch on a preset that
        // would cover the extension, else create a new rule; files with no extension get none of
        // these and are left with Ignore alone.
        if (existing is not null)
        {
            actions.Children.Add(Buttons.Neutral(this, L.F("打开「%@」", RuleName(existing)), (_, _) =>
                Handle(ext, created: false, () => Session.SetRuleEnabled(existing.Id, true))));
        }
        else if (preset is not null)
        {
            actions.Children.Add(Buttons.Neutral(this, L.F("打开「%@」", L.P(preset.TitleSource)), (_, _) =>
                Handle(ext, created: false, () => Session.SetPreset(preset.Id, true))));
        }
        else if (ext.Length > 0)
        {
            actions.Children.Add(Buttons.Neutral(this, L.P("创建整理方式"), (_, _) =>
                Handle(ext, created: true, () => Session.CreateRuleFor(ext))));
        }

        // Ignore drops every group with this extension and closes the panel once none remain,
        // rather than leaving an empty list.
        actions.Children.Add(Buttons.Text(this, L.P("忽略"), (_, _) =>
        {
            Session.IgnoreUncovered(ext);
            _groups.RemoveAll(other => other.Extension == ext);
            if (_groups.Count == 0) Close(); else Rebuild();
        }));

        // Runs after all buttons are added, so the action button and Ignore share one height; rows
        // returned earlier with labels only are never reached.
        foreach (var button in actions.Children.OfType<Button>())
            button.Height = 28;

        return grid;
    }

    /// <summary>
    /// Applies the change first, then flags rules as changed for the close callback and records the
    /// outcome before rebuilding, so the rebuilt row finds the extension in _handled.
    /// </summary>
    private void Handle(string ext, bool created, Action change)
    {
        change();
        _changedRules = true;
        _handled[ext] = created;
        Rebuild();
    }

    private static string RuleName(OrganizationRule rule)
    {
        // A rule made from a preset is named by its preset's localised title, even if its own Name
        // differs; otherwise the trimmed Name is used, or a placeholder when that is blank.
        if (rule.PresetId is { } id && PresetCatalog.All.FirstOrDefault(preset => preset.Id == id) is { } preset)
            return L.P(preset.TitleSource);

        var name = rule.Name.Trim();
        return name.Length > 0 ? name : L.P("未命名规则");
    }
}
