/*
 * Builds a settings overlay with two tab panels, General and Robot, above a footer showing update
 * status and an About link. BuildBody subscribes to update events, builds both panels into one
 * grid cell and then reveals only the selected one, while ShowTab just swaps which panel is
 * visible. Each control writes its change back through Session.UpdateSettings with a record copy,
 * and some toggles also show or hide dependent rows and the desktop notice in place. A language
 * change or an update-service event rebuilds the whole panel instead, so texts read from settings
 * at build time, such as the launch-at-login hint, refresh only then.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Ixnotor.App.Robot;
using Ixnotor.App.Updates;
using Ixnotor.Core.Licensing;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Robot;
using Ixnotor.Platform;
using Ixnotor.Platform.Session;
using Windows.Foundation;
using static Ixnotor.App.Updates.UpdateService;
using Colors = Microsoft.UI.Colors;

namespace Ixnotor.App.Controls;

public sealed class SettingsDialog : OverlayPanel
{
    /// <summary>
    /// Enum values in declaration order; LanguagePicker turns each one into a menu entry.
    /// </summary>
    private static readonly IxnotorLanguage[] Languages = Enum.GetValues<IxnotorLanguage>();
    private static readonly ScheduledScan[] Scans;
    /// <summary>
    /// Invoked after the stored language actually changes, before the panel is queued for a
    /// rebuild.
    /// </summary>
    private readonly Action _languageChanged;
    /// <summary>
    /// Selected tab: set by the constructor and ShowTab, read by ApplyTab and the header control.
    /// </summary>
    private Tab _tab;
    /// <summary>
    /// Both panel fields stay null until BuildBody runs; ApplyTab skips a null panel.
    /// </summary>
    private FrameworkElement? _general;
    private FrameworkElement? _robot;
    /// <summary>
    /// Keeps repeated BuildBody calls from attaching another Changed handler to the shared update
    /// service.
    /// </summary>
    private bool _followingUpdates;

    public SettingsDialog(Action languageChanged, Tab tab = Tab.General)
    {
        _languageChanged = languageChanged;
        _tab = tab;
    }

    protected override string Title => L.K("settings");

    private static IxnotorSession Session => App.Session;

    /// <summary>设置分成两个标签：通用和机器人。</summary>
    public enum Tab { General, Robot }

    /// <summary>
    /// The segmented control starts on _tab and reports picks to ShowTab, so the header and the
    /// panels stay in step.
    /// </summary>
    protected override FrameworkElement MakeHeaderCenter()
        => Segmented.Make(this, [(Tab.General, L.P("通用")), (Tab.Robot, L.P("机器人"))], _tab, ShowTab, 14, null);

    protected override void BuildBody(StackPanel content)
    {
        FollowUpdates();
        // 两组设置叠在同一格里，切换只改哪一组可见，窗口高度不变。
        var panels = new Grid();
        _general = GeneralSettings();
        _robot = RobotSettings();
        panels.Children.Add(_general);
        panels.Children.Add(_robot);
        // Must run after both fields are assigned; otherwise both panels would be drawn on top of
        // each other at full opacity.
        ApplyTab();

        content.Children.Add(panels);
        content.Children.Add(Footer());
    }

    /// <summary>
    /// Both panels stay in the tree, so switch states and picker selections on the hidden tab
    /// survive a tab change.
    /// </summary>
    private void ShowTab(Tab tab)
    {
        _tab = tab;
        ApplyTab();
    }

    /// <summary>只显示选中那一组；另一组透明、不可点，也不让读屏读到。</summary>
    private void ApplyTab()
    {
        foreach (var (panel, tab) in new[] { (_general!, Tab.General), (_robot!, Tab.Robot) })
        {
            if (panel is null) continue;
            var on = tab == _tab;
            // Opacity is used instead of collapsing, so the hidden panel still takes up layout
            // space and the shared cell keeps the taller panel's height.
            panel.Opacity = on ? 1 : 0;
            panel.IsHitTestVisible = on;
            // Raw removes the hidden panel from the automation tree, so screen readers cannot
            // reach its controls.
            AutomationProperties.SetAccessibilityView(panel, on ? AccessibilityView.Content : AccessibilityView.Raw);
        }
    }

    private StackPanel GeneralSettings()
    {
        var stack = new StackPanel { Spacing = 14 };
        // The hint is chosen from the launch-at-login state at build time and is not updated when
        // the switch flips.
        stack.Children.Add(Row(L.K("launchAtLogin"), L.P(App.LaunchesAtLogin ? "登录后自动以菜单栏形式启动 Ixnotor。" : "登录后不会自动启动 Ixnotor。"), Switch(App.LaunchesAtLogin, App.SetLaunchAtLogin, L.K("launchAtLogin"))));
        stack.Children.Add(Row(L.K("language"), L.K("languageDetail"), LanguagePicker()));
        stack.Children.Add(Row(L.K("scheduledScan"), L.K("scheduledScanDetail"), ScanPicker()));
        // 自动弹出已挂载的磁盘镜像。
        stack.Children.Add(Row(L.P("自动弹出磁盘镜像"), L.P("自动弹出已挂载的只读 dmg / iso 磁盘镜像。"), Switch(Session.Settings.AutoEjectDiskImages, on => Session.UpdateSettings(s => s with { AutoEjectDiskImages = on }), L.P("自动弹出磁盘镜像"))));
        // 后台整理完是否弹出提示。
        stack.Children.Add(Row(L.P("后台整理时提醒"), L.P("后台自动整理文件后，在菜单栏图标下方弹出提示，可直接撤销。"), Switch(Session.Settings.NotifyAfterBackgroundTidy, on => Session.UpdateSettings(s => s with { NotifyAfterBackgroundTidy = on }), L.P("后台整理时提醒"))));

        // 许可证这里只显示状态和"管理"入口，详情在许可证页里。
        var license = Session.License;
        // First match wins: licensed, then invalid, then deactivated, then an expired trial, and
        // otherwise the remaining-days text; for example, an unlicensed, valid, unexpired trial
        // with 5 days left shows the remaining-days phrase with 5.
        var status = Session.IsLicensed ? L.P("已激活") :
            license.Status == LicenseStatus.Invalid ? L.P("许可证无效") :
            license.Status == LicenseStatus.Deactivated ? L.P("已释放") :
            Session.IsTrialExpired ? L.P("试用已结束") : L.F("试用剩余 %d 天", Session.TrialDaysRemaining);
        // A null license message becomes an empty hint, and Row then adds no tooltip; if there is
        // no window, the button does nothing.
        stack.Children.Add(Row(status, license.Message ?? "", Buttons.Secondary(this, L.P("管理"), (_, _) => App.Window?.ShowLicense(), 28)));

        stack.Children.Add(Row(L.P("匿名使用统计"), L.P("只发送“完成了设置”这类事件名和版本号，不含文件名、路径或规则内容。"),
            Switch(Session.Settings.ShareAnonymousUsage, on => Session.UpdateSettings(s => s with { ShareAnonymousUsage = on }), L.P("匿名使用统计"))));
        return stack;
    }

    private StackPanel RobotSettings()
    {
        var s = Session.Settings;
        var stack = new StackPanel { Spacing = 14 };

        // 提示放在最后，但要先建好：常驻和定时整理的开关切换时都要更新它是否显示。
        var notice = DesktopNotice();
        // Toggling residency stores the value, refreshes the dock and recomputes whether the
        // desktop notice applies.
        stack.Children.Add(Row(L.P("机器人常驻桌面"), L.P("整理完停在桌面的座子上待命，点一下机器人就会出动。关闭时，整理完自动收起。"),
            Switch(s.RobotResident, on => { Session.UpdateSettings(st => st with { RobotResident = on }); RobotDock.Refresh(); notice.Visibility = NeedsNotice ? Visibility.Visible : Visibility.Collapsed; }, L.P("机器人常驻桌面"))));

        // 整理后排图标用的顺序，只在开了"排整齐"时显示。
        var order = Row(L.P("排序方式"), L.P("图标按这个顺序，从右上角往下、再往左排。"),
            Segmented.Make(this, [
                (DesktopArrangeKey.Kind, L.P("按种类")),
                (DesktopArrangeKey.Name, L.P("按名称")),
                (DesktopArrangeKey.DateModified, L.P("按修改日期")),
                (DesktopArrangeKey.DateAdded, L.P("按添加日期"))], s.RobotArrangeKey, key => Session.UpdateSettings(st => st with { RobotArrangeKey = key }), 10, L.P("排序方式")));
        // The order row is created before its switch so the switch lambda can capture it, and it
        // is added after the switch so it appears beneath it.
        order.Visibility = s.RobotArrangesIcons ? Visibility.Visible : Visibility.Collapsed;
        stack.Children.Add(Row(L.P("整理后把图标排整齐"), L.P("整理完文件后，机器人把桌面剩下的图标摆到整齐的格子里。只改图标的位置，不移动文件，可以撤销。桌面设成了“排序方式”或“叠放”时不起作用。"),
            Switch(s.RobotArrangesIcons, on => { Session.UpdateSettings(st => st with { RobotArrangesIcons = on }); order.Visibility = on ? Visibility.Visible : Visibility.Collapsed; }, L.P("整理后把图标排整齐"))));
        stack.Children.Add(order);

        // 重复只对定时整理有意义，关掉定时整理时跟着一起藏。
        var repeat = Row(L.P("重复"), L.P("哪些天到点出动。"),
            Segmented.Make(this, [
                (RobotDays.EveryDay, L.P("每天")),
                (RobotDays.Weekdays, L.P("工作日")),
                (RobotDays.Weekends, L.P("周末"))], s.RobotScheduleDays, days => Session.UpdateSettings(st => st with { RobotScheduleDays = days }), 10, L.P("重复")));
        // Starts hidden when the scheduled tidy is off; the schedule switch later shows or hides
        // it together with the time picker.
        repeat.Visibility = s.RobotScheduleEnabled ? Visibility.Visible : Visibility.Collapsed;

        // 出动时间用 24 小时制的时间选择器，按一天里的分钟数存。
        var time = new TimePicker { ClockIdentifier = "24HourClock", MinuteIncrement = 1, SelectedTime = TimeSpan.FromMinutes(s.RobotScheduleMinute), MinWidth = 0, Width = 124, Height = 30, FontFamily = Theme.Font, FontSize = 13, Visibility = s.RobotScheduleEnabled ? Visibility.Visible : Visibility.Collapsed };
        AutomationProperties.SetName(time, L.P("定时整理"));
        time.SelectedTimeChanged += (_, args) =>
        {
            // A cleared picker (null NewTime) leaves the stored minute unchanged.
            if (args.NewTime is not { } value) return;
            // Converts back to minutes since midnight, so 21:45 becomes 1305.
            var minute = (int)value.TotalMinutes;
            // Writes only on a real change, so picking the stored time again triggers no settings
            // update.
            if (minute != Session.Settings.RobotScheduleMinute)
                Session.UpdateSettings(st => st with { RobotScheduleMinute = minute });
        };

        var schedule = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        schedule.Children.Add(time);
        schedule.Children.Add(Switch(s.RobotScheduleEnabled, on =>
        {
            // 开启时重置判断基准:新规划的整理从现在起算,准点前已经整理的不补这次闹钟。
            Session.UpdateSettings(st => st with { RobotScheduleEnabled = on, RobotScheduleHandled = on ? DateTime.Now : st.RobotScheduleHandled });
            // One chained assignment shows or hides the time picker and the repeat row together.
            time.Visibility = repeat.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            notice.Visibility = NeedsNotice ? Visibility.Visible : Visibility.Collapsed;
        }, L.P("定时整理")));
        stack.Children.Add(Row(L.P("定时整理"),
            L.P("到点后机器人自己出来整理桌面。出动前在菜单栏图标下方倒数 15 秒，可以跳过这次；桌面上没有要整理的文件时不出动。"),
            schedule));
        stack.Children.Add(repeat);

        // 皮肤用一排预览图来选，看图比看名字好挑。
        var skins = new StackPanel { Spacing = 8 };
        skins.Children.Add(new TextBlock { Text = L.P("皮肤"), Style = Theme.TextStyle("IxnotorBody"), FontWeight = FontWeights.SemiBold, Foreground = Theme.Brush(this, "IxnotorText") });
        skins.Children.Add(SkinGallery());
        stack.Children.Add(skins);

        stack.Children.Add(Row(L.P("机器人速度"), L.P("机器人在桌面上移动的快慢。整理时也可以在控制台上用滑块调。"),
            Segmented.Make(this, [
                (RobotSpeed.Slow, L.P("慢速")),
                (RobotSpeed.Normal, L.P("标准")),
                (RobotSpeed.Fast, L.P("快速"))], s.RobotSpeed, speed => Session.UpdateSettings(st => st with { RobotSpeed = speed }), 10, L.P("机器人速度"))));

        stack.Children.Add(Row(L.P("控制台显示实时桌面画面"),
            L.P("需要屏幕录制权限。只截取壁纸和桌面图标，不会截到任何窗口；画面只在机器人整理时显示在控制台上，不保存、不上传。关闭时用壁纸和图标位置拼出缩略图。"),
            Switch(s.RobotLiveDesktop, on => Session.UpdateSettings(st => st with { RobotLiveDesktop = on }), L.P("控制台显示实时桌面画面"))));

        // Added last but created first so the residency and schedule switches could capture it.
        stack.Children.Add(notice);
        return stack;
    }

    /// <summary>机器人常驻或定时整理开着、而桌面又在后台自动整理时，才需要提醒：
    /// 文件一上桌面就被移走，机器人没有东西可收。</summary>
    private static bool NeedsNotice => (Session.Settings.RobotResident || Session.Settings.RobotScheduleEnabled) && Session.IsTidiedInBackground(KnownFolders.Desktop);

    private StackPanel DesktopNotice()
    {
        var notice = new StackPanel { Spacing = 8 };
        // Initial visibility uses the settings at build time; the two robot switches recompute it
        // later.
        notice.Visibility = NeedsNotice ? Visibility.Visible : Visibility.Collapsed;
        notice.Children.Add(new TextBlock { Text = L.P("桌面现在开着后台自动整理，文件一放上桌面就会被移走，机器人就没有东西可收了。可以只关掉桌面的后台整理，下载等其他文件夹照常自动整理。"), Style = Theme.TextStyle("IxnotorCaption"), Foreground = Theme.Brush(this, "IxnotorSecondaryText"), TextWrapping = TextWrapping.Wrap });
        // After background tidying stops for the desktop, the notice is hidden directly rather
        // than through NeedsNotice.
        var button = Buttons.Secondary(this, L.P("关闭桌面的后台整理"), (_, _) => { Session.StopTidyingInBackground(KnownFolders.Desktop); notice.Visibility = Visibility.Collapsed; }, 28);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        notice.Children.Add(button);
        return notice;
    }

    /// <summary>每种皮肤一块预览（RobotArt.ParkedPreview 给出的图片）加名字，点一下就换上。</summary>
    private Grid SkinGallery()
    {
        // Each skin gets an equal star-width column, so all tiles share the row evenly whatever
        // the skin count.
        var skins = Enum.GetValues<RobotSkin>();
        var row = new Grid { ColumnSpacing = 6 };
        var tiles = new List<(RobotSkin skin, Border tile, TextBlock caption)>();
        for (var i = 0; i < skins.Length; i++)
        {
            var skin = skins[i];
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var content = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
            // XamlRoot is null before the dialog is attached, in which case a scale of 1 is
            // assumed.
            var scale = XamlRoot?.RasterizationScale ?? 1;
            // The preview is requested at 45 pixels times at least 2, rounded up: scale 1 gives
            // 90, scale 2.5 gives 113 (112.5 rounded up); it is then displayed 45 high.
            var path = RobotArt.ParkedPreview(skin, (int)Math.Ceiling(45 * Math.Max(2, scale)), RobotArt.PreviewPart.Both);
            // Without a preview path, the tile shows only its caption.
            if (path is not null)
                content.Children.Add(new Image { Source = new BitmapImage(new Uri(path)), Height = 45, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center });
            var caption = new TextBlock { Text = L.P(RobotSkins.NamePhrase(skin)), Style = Theme.TextStyle("IxnotorCaption"), HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            content.Children.Add(caption);
            var tile = new Border { Child = content, Padding = new Thickness(0, 8, 0, 8), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1.5), Background = new SolidColorBrush(Colors.Transparent) };
            var button = new Button { Content = tile, Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = new SolidColorBrush(Colors.Transparent), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, CornerRadius = new CornerRadius(10) };
            // 悬停和按下时用控件填充色作底。
            button.Resources["ButtonBackgroundPointerOver"] = Theme.Brush(this, "IxnotorControlFill");
            button.Resources["ButtonBackgroundPressed"] = Theme.Brush(this, "IxnotorControlFill");
            // Screen readers announce the tile by its skin name, the same text as the caption.
            AutomationProperties.SetName(button, caption.Text);
            button.Click += (_, _) =>
            {
                // The highlight is refreshed before the equality check, so clicking the current
                // skin still re-marks it; only a different skin is stored and brings the dock up.
                MarkSkin(skin);
                if (skin == Session.Settings.RobotSkin) return;
                Session.UpdateSettings(s => s with { RobotSkin = skin });
                RobotDock.Show();
            };
            Grid.SetColumn(button, i);
            row.Children.Add(button);
            // MarkSkin walks this list to restyle every tile on each selection.
            tiles.Add((skin, tile, caption));
        }

        // Unselected tiles keep their 1.5 border with a transparent brush, so selecting a tile
        // does not shift its size.
        void MarkSkin(RobotSkin chosen)
        {
            foreach (var (skin, tile, caption) in tiles)
            {
                var on = skin == chosen;
                // 选中的那块描边和名字用强调色。
                tile.BorderBrush = on ? Theme.Brush(this, "IxnotorAccent") : new SolidColorBrush(Colors.Transparent);
                caption.Foreground = Theme.Brush(this, on ? "IxnotorAccent" : "IxnotorSecondaryText");
            }
        }
        // Marks the stored skin once at build time, before any click.
        MarkSkin(Session.Settings.RobotSkin);
        return row;
    }

    private Grid Footer()
    {
        // The footer reads update state only once; FollowUpdates rebuilds the panel so these
        // values refresh when the state changes.
        var updates = UpdateService.Shared;
        // Column 0 (star) holds the status text, column 1 the update action and column 2 the About
        // button.
        var footer = new Grid { Margin = new Thickness(0, 6, 0, 0), ColumnSpacing = 10 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // 最右边是打开关于页的文本按钮。
        var about = Buttons.Text(this, L.P("关于 Ixnotor"), (_, _) => App.Window?.ShowAbout());
        Grid.SetColumn(about, 2);
        footer.Children.Add(about);

        // No column is set, so the status lands in column 0 and is trimmed with an ellipsis when
        // space runs out.
        var status = new TextBlock
        {
            Text = updates.Status == State.Downloading
                ? $"{L.P("下载")} {(int)Math.Round(updates.Progress * 100)}%"
                : updates.Message ?? L.F("当前版本 %@", updates.CurrentVersion),
            Style = Theme.TextStyle("IxnotorCaption"), Foreground = Theme.Brush(this, "IxnotorSubtleText"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        footer.Children.Add(status);

        // Once an update is ready, the button offers restart-and-apply; otherwise it starts a
        // check and reads as checking while one is running.
        var action = updates.IsReady
            ? Buttons.Text(this, L.P("重启完成更新"), (_, _) => updates.ApplyAndRestart())
            : Buttons.Text(this, L.P(updates.Status == State.Checking ? "检查中…" : "检查更新"), async (_, _) => await updates.CheckAsync(true));
        // Enabled when an update is ready or the service allows a check.
        action.IsEnabled = updates.IsReady || updates.CanCheck;
        Grid.SetColumn(action, 1);
        footer.Children.Add(action);
        return footer;
    }

    /// <summary>更新状态一变就重建面板，让底部那行跟着检查和下载的进度走；面板卸载时取消订阅。</summary>
    private void FollowUpdates()
    {
        if (_followingUpdates) return;
        _followingUpdates = true;
        // The handler is kept in one local so the same delegate is removed on unload.
        Action rebuild = Rebuild;
        UpdateService.Shared.Changed += rebuild;
        Unloaded += (_, _) => UpdateService.Shared.Changed -= rebuild;
    }

    /// <summary>
    /// Title on the left in a wrapping star column, control on the right at its natural width, both
    /// centered vertically.
    /// </summary>
    private Grid Row(string title, string hint, FrameworkElement control)
    {
        var grid = new Grid { MinHeight = 32, ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock
        {
            Text = title, Style = Theme.TextStyle("IxnotorBody"), FontWeight = FontWeights.SemiBold, Foreground = Theme.Brush(this, "IxnotorText"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
        };
        // The hint appears only as a tooltip on the title, and only when it is non-empty.
        if (hint.Length > 0) ToolTipService.SetToolTip(label, hint);
        grid.Children.Add(label);
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    private ToggleSwitch Switch(bool isOn, Action<bool> changed, string name)
        => Switches.Make(this, isOn, changed, name);

    private Button LanguagePicker()
    {
        // System is labeled with its own key; every other language uses NativeName.
        var options = Languages.Select(language => (language, title: language == IxnotorLanguage.System ? L.K("languageSystem") : NativeName(language))).ToList();
        return MenuPicker(options, Session.Settings.Language, chosen =>
        {
            // Picking the language already in use changes nothing and causes no rebuild.
            if (chosen == Session.Settings.Language) return;
            Session.UpdateSettings(s => s with { Language = chosen });
            _languageChanged();
            // Queued on the dispatcher, so the rebuild happens after this click handler has
            // finished.
            DispatcherQueue.TryEnqueue(Rebuild);
        }, L.K("language"));
    }

    private Button ScanPicker()
    {
        var options = new[] { (ScheduledScan.Off, L.K("scheduledOff")), (ScheduledScan.ThirtyMinutes, L.K("scheduledThirtyMinutes")), (ScheduledScan.Hourly, L.K("scheduledHourly")) };
        return MenuPicker(options, Session.Settings.ScheduledScan, chosen =>
        {
            // Only a changed interval is stored.
            if (chosen != Session.Settings.ScheduledScan) Session.UpdateSettings(s => s with { ScheduledScan = chosen });
        }, L.K("scheduledScan"));
    }

    /// <summary>设置里的下拉菜单：按钮上显示当前值，点开挑一项。</summary>
    private Button MenuPicker<T>(IReadOnlyList<(T value, string title)> options, T selected, Action<T> changed, string name)
    {
        // When no option matches, FirstOrDefault yields a default tuple with a null title, so the
        // button shows an empty label.
        var text = new TextBlock { Text = options.FirstOrDefault(option => EqualityComparer<T>.Default.Equals(option.value, selected)).title ?? "", Style = Theme.TextStyle("IxnotorLabel"), Foreground = Theme.Brush(this, "IxnotorText"), VerticalAlignment = VerticalAlignment.Center };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(text);
        content.Children.Add(new TablerIcon { Symbol = "selector", Size = 12, Foreground = Theme.Brush(this, "IxnotorSubtleText"), VerticalAlignment = VerticalAlignment.Center });
        var button = Buttons.Glassy(new Button { Content = content, Height = 30, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(8) });
        AutomationProperties.SetName(button, name);

        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        // Tracks the latest pick inside this menu; the closure shares it with every item.
        var current = selected;
        foreach (var (value, title) in options)
        {
            var item = new ToggleMenuFlyoutItem { Text = title, IsChecked = EqualityComparer<T>.Default.Equals(value, current) };
            item.Click += (_, _) =>
            {
                current = value;
                text.Text = title;
                // Re-checks the clicked item and unchecks the rest, so the menu acts like a radio
                // group even when the checked entry is clicked again.
                foreach (var sibling in menu.Items.OfType<ToggleMenuFlyoutItem>()) sibling.IsChecked = sibling == item;
                // Called even when the same value is picked again; the callers filter out
                // unchanged values.
                changed(value);
            };
            menu.Items.Add(item);
        }
        button.Flyout = menu;
        return button;
    }

    /// <summary>语言菜单里各语言用自己的写法显示，不随界面语言变。</summary>
    private static string NativeName(IxnotorLanguage language) => language switch
    {
        IxnotorLanguage.English => "English",
        IxnotorLanguage.SimplifiedChinese => "中文",
        IxnotorLanguage.Japanese => "日本語",
        IxnotorLanguage.Korean => "한국어",
        IxnotorLanguage.French => "Français",
        IxnotorLanguage.German => "Deutsch",
        IxnotorLanguage.Italian => "Italiano",
        IxnotorLanguage.Spanish => "Español",
        _ => language.ToString()
    };
}
