/*
 * Builds the organizing settings page entirely in code and rebuilds the whole visual tree from
 * App.Session on every Render. The page has a header with a new-rule button, one switch row per
 * preset in catalog order, a custom section shown only when custom rules exist, and two links that
 * open the watched-folders and kept-places dialogs. Render runs on load, on theme change, and on
 * each session change while the page is loaded. Most switch toggles write to the session inside
 * Quietly, so their own change notification does not rebuild the page. Tapping a row that has a
 * rule opens the rule editor, unless the tap landed on its switch.
 */
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixnotor.App.Controls;
using Ixnotor.Core.Files;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;
using Ixnotor.Core.Rules;

namespace Ixnotor.App.Pages;

/// <summary>
/// 整理方式：预设的常见类型在列表里启停；你自己加的规则在下面。
/// 「不整理的文件和文件夹」单开一项。
/// </summary>
public sealed partial class OrganizingPage : Page
{
    /// <summary>
    /// While true, session change notifications are ignored. Quietly sets it for the length of one
    /// change.
    /// </summary>
    bool _quiet;
    /// <summary>
    /// Set on each Loaded so only the first Render afterwards plays entrance animations. Render
    /// clears it.
    /// </summary>
    bool _entering;

    public OrganizingPage()
    {
        InitializeComponent();
        ActualThemeChanged += (_, _) => Render();
        // Subscribing here and unsubscribing in Unloaded keeps the session from holding the page
        // while it is off screen. Each reload subscribes again and replays the entrance.
        Loaded += (_, _) => { App.Session.Changed += OnChanged; _entering = true; Render(); };
        Unloaded += (_, _) => App.Session.Changed -= OnChanged;
    }

    void OnChanged()
    {
        // App.OnUi hands Render to App, since the session may raise Changed off the UI thread.
        if (!_quiet) App.OnUi(Render);
    }

    /// <summary>
    /// A Changed raised while the change runs is dropped, because the switch already shows the new
    /// state. The finally block clears the flag even if the change throws.
    /// </summary>
    void Quietly(Action change)
    {
        _quiet = true;
        try { change(); }
        finally { _quiet = false; }
    }

    static void OpenEditor(Guid? rule = null, bool newRule = false) => App.Window?.OpenRuleEditor(rule, newRule);

    void Render()
    {
        var session = App.Session;
        // The flag is copied and reset first, so later renders caused by session or theme changes
        // appear without animation.
        var entering = _entering;
        _entering = false;
        // The index staggers entrances: the title is 0, presets take 1, 2, 3 and so on, and the
        // links block is 10. Custom rows never animate.
        T Appear<T>(T element, int index) where T : UIElement => entering ? Motion.Entrance(element, index) : element;

        var page = new StackPanel { MaxWidth = 680, Margin = new Thickness(40, 28, 40, 40), Spacing = 28 };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titleColumn = new StackPanel { Spacing = 8 };
        titleColumn.Children.Add(Appear(new TextBlock { Text = L.P("整理方式"), Style = Theme.TextStyle("IxnotorTitle") }, 0));
        titleColumn.Children.Add(new TextBlock
        {
            Text = L.P("选择 Ixnotor 帮你整理哪些文件"),
            Style = Theme.TextStyle("IxnotorLead"),
        });
        header.Children.Add(titleColumn);
        var newButton = NewButton();
        Grid.SetColumn(newButton, 1);
        header.Children.Add(newButton);
        page.Children.Add(header);

        var flat = FlatList();
        int index = 1;
        // A preset may have no stored rule yet. In that case the row shows the starter's
        // destination and stays off.
        foreach (var preset in PresetCatalog.DisplayOrder)
        {
            var stored = PresetCatalog.IndexOfRule(session.Rules, preset.Id);
            var rule = stored >= 0 ? session.Rules[stored] : null;
            // The destination falls back from the stored rule's ActionValue, to the preset
            // starter's ActionValue, to "".
            var raw = rule?.ActionValue ?? session.PresetStarter(preset.Id)?.ActionValue ?? "";
            raw = RuleEngine.DisplayedDestination(raw, session.Language, DateTimeOffset.Now);
            // With an empty destination only the match text is shown. Otherwise the detail reads
            // "match → destination".
            var detail = raw.Length == 0 ? L.P(preset.MatchSource) : L.P(preset.MatchSource) + " → " + raw;
            bool isOn = rule?.IsEnabled ?? false;

            void Changed(bool isOn)
            {
                // With no stored rule the change stays audible. The Render it triggers then picks
                // up the rule the session now holds and wires this row to the editor.
                if (rule == null) session.SetPreset(preset.Id, isOn);
                else Quietly(() => session.SetPreset(preset.Id, isOn));
            }

            var row = SwitchRow(preset.Icon, L.P(preset.TitleSource), detail, isOn, Changed, opens: rule != null);
            if (rule != null) OpensEditor(row, rule.Id);
            flat.Children.Add(Appear(row, index++));
        }
        page.Children.Add(flat);

        var custom = PresetCatalog.CustomRules(session.Rules);
        if (custom.Count > 0)
        {
            var column = new StackPanel { Spacing = 8 };
            column.Children.Add(new TextBlock { Text = L.P("自定义"), Style = Theme.TextStyle("IxnotorLabel") });
            var customFlat = FlatList();
            foreach (var rule in custom)
            {
                var title = string.IsNullOrWhiteSpace(rule.Name) ? L.P("未命名规则") : rule.Name;
                void Changed(bool isOn) => Quietly(() => session.SetRuleEnabled(rule.Id, isOn));
                var row = SwitchRow("adjustments-horizontal", title, Summary(rule), rule.IsEnabled, Changed, true);
                // Rules not supported on Windows are only dimmed. They can still be toggled and
                // edited.
                if (!rule.IsSupportedOnWindows) row.Opacity = 0.6;
                OpensEditor(row, rule.Id);
                customFlat.Children.Add(row);
            }
            column.Children.Add(customFlat);
            page.Children.Add(column);
        }

        var links = FlatList();
        var folders = session.Settings.Folders;
        var folderLink = LinkRow("folder", L.P("监控文件夹"),
            folders.Count == 0 ? L.P("尚未选择文件夹") : LocaleFormats.List(folders.Select(f => FolderNames.Title(f.Path)).ToList(), session.Language));
        folderLink.Tapped += (_, _) => { App.Window!.ShowOverlay(new WatchedFoldersDialog()); };
        links.Children.Add(folderLink);

        var keptPlaces = session.KeptPlaces;
        // Only the last path segment of each kept place is listed, so two places with the same
        // final name look alike here.
        var keptDetail = LocaleFormats.List(keptPlaces.Select(place => WindowsPath.GetFileName(place.Value)).ToList(), session.Language);
        var keptLink = LinkRow("folder-minus", L.P("不整理的文件和文件夹"),
            keptPlaces.Count == 0 ? L.P("放在这里的，任何整理方式都不会动") : keptDetail);
        keptLink.Tapped += (_, _) => { App.Window!.ShowOverlay(new KeptPlacesDialog()); };
        links.Children.Add(keptLink);
        page.Children.Add(Appear(links, 10));

        // Replacing Content discards every row from the previous render along with its handlers.
        Content = PageScroller.Wrap(page);
    }

    static string Summary(OrganizationRule rule)
    {
        // Extra conditions count the additional ones plus every condition inside every group. For
        // example, 2 additional conditions and groups of 1 and 3 conditions give "+6".
        var extra = rule.AdditionalConditions.Count + rule.ConditionGroups.Sum(group => group.Conditions.Count);
        var condition = L.P(RawValueEnumConverter<RuleConditionKind>.Raw(rule.ConditionKind));
        var c = rule.ConditionValue.Trim();
        if (c.Length > 0) condition += " " + c;
        if (extra > 0) condition += $" +{extra}";

        var action = L.P(RawValueEnumConverter<RuleActionKind>.Raw(rule.ActionKind));
        // The action value is appended only for kinds that take one, so a stale value on another
        // kind stays hidden.
        if (RuleSummary.TakesValue(rule.ActionKind))
        {
            var v = rule.ActionValue.Trim();
            if (v.Length > 0) action += " " + v;
        }
        if (rule.ActionSteps.Count > 0) action += $" +{rule.ActionSteps.Count}";
        // The result looks like "kind value +6 → action value +1", with the condition and action
        // names localized.
        return condition + " → " + action;
    }

    void OpensEditor(Grid row, Guid ruleId)
    {
        row.Tapped += (_, args) =>
        {
            var source = args.OriginalSource as DependencyObject;
            // This walks up from the tapped element toward the row. Hitting a ToggleSwitch on the
            // way means the tap was a toggle, so the editor stays closed. If the source is not a
            // DependencyObject, the editor opens.
            while (source != null && source != row)
            {
                if (source is ToggleSwitch) return;
                source = VisualTreeHelper.GetParent(source);
            }
            OpenEditor(ruleId);
        };
    }

    /// <summary>
    /// The negative horizontal margin cancels the rows' 16-pixel padding. Row text lines up with
    /// the header while the hover fill extends past it.
    /// </summary>
    static StackPanel FlatList() => new() { Margin = new Thickness(-16, 0, -16, 0) };

    Button NewButton()
    {
        var contentRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        contentRow.Children.Add(new TablerIcon
        {
            Symbol = "plus",
            Size = 13,
            Foreground = Theme.Brush(this, "IxnotorText"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        contentRow.Children.Add(new TextBlock
        {
            Text = L.P("新建"),
            Style = Theme.TextStyle("IxnotorBody"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The text is left empty because Content is replaced with an icon and label. The
        // accessible name is therefore set separately.
        var button = Buttons.Secondary(this, "", (_, _) => OpenEditor(newRule: true), height: 30);
        button.Content = contentRow;
        button.VerticalAlignment = VerticalAlignment.Top;
        AutomationName(button, L.P("新建"));
        return button;
    }

    Grid SwitchRow(string icon, string title, string detail, bool isOn, Action<bool> changed, bool opens = false)
    {
        var row = BaseRow(icon, title, detail, opens);
        // The toggle goes in column 3, after the optional chevron column. Passing the title gives
        // the switch a name that identifies its row.
        var toggle = Switches.Make(this, isOn, changed, title);
        Grid.SetColumn(toggle, 3);
        row.Children.Add(toggle);
        return row;
    }

    Grid LinkRow(string icon, string title, string detail)
        => BaseRow(icon, title, detail, chevron: true);

    /// <summary>
    /// The four columns are a fixed 20-pixel icon, the stretching text, an optional chevron, and an
    /// optional switch. The icon stays in column 0 by default.
    /// </summary>
    Grid BaseRow(string icon, string title, string detail, bool chevron,
        double iconSize = 15, string iconBrush = "IxnotorSecondaryText")
    {
        var row = new Grid
        {
            ColumnSpacing = 10,
            MinHeight = 52,
            Padding = new Thickness(16, 6, 16, 6),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TablerIcon
        {
            Symbol = icon,
            Size = iconSize,
            Foreground = Theme.Brush(this, iconBrush),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock { Text = title, Style = Theme.TextStyle("IxnotorBody"), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // When the detail is empty the caption line is left out, so the title stands alone.
        if (detail.Length > 0)
            texts.Children.Add(new TextBlock { Text = detail, Style = Theme.TextStyle("IxnotorCaption"), TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);

        if (chevron)
        {
            var arrow = new TablerIcon
            {
                Symbol = "chevron-right",
                Size = 11,
                Foreground = Theme.Brush(this, "IxnotorSubtleText"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            };
            Grid.SetColumn(arrow, 2);
            row.Children.Add(arrow);
        }

        // Hover swaps in Motion's fill, and exit restores transparency instead of the page's
        // background.
        row.PointerEntered += (_, _) => row.Background = Motion.HoverFill(this);
        row.PointerExited += (_, _) => row.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        return row;
    }

    /// <summary>
    /// Assistive tools read this name when a control's content is not plain text.
    /// </summary>
    static void AutomationName(DependencyObject element, string name)
        => Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(element, name);
}
