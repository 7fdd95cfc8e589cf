/*
 * Builds the body of the license overlay, showing either a trial-and-activation form or an
 * activated view, depending on the shared session's license state. Each builder creates new
 * controls every time it runs, so the fields _input, _busy and _deviceExpanded carry state from
 * one build to the next. ActivateAsync and DeactivateAsync set _busy and call Rebuild to show
 * spinners and disabled controls. They then await the session call, passing a callback that turns
 * a null or failed result into a localized message, and clear _busy before scheduling another
 * Rebuild through App.OnUi.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Ixnotor.App.Support;
using Ixnotor.Core.Licensing;
using Ixnotor.Platform.Licensing;
using Ixnotor.Platform.Session;
using System;
using System.Threading.Tasks;
using VirtualKey = Windows.System.VirtualKey;

namespace Ixnotor.App.Controls;

/// <summary>許可證。</summary>
public sealed class LicenseDialog : OverlayPanel
{
    protected override string Title => L.P("许可证");
    protected override string Subtitle => L.P("管理当前 Mac 的授权状态");
    protected override string HeaderIcon => "key";
    /// <summary>
    /// The overlay title is hidden once activated; the activated view then shows its own heading
    /// text inside the card.
    /// </summary>
    protected override bool ShowsTitle => !IsActivated;
    protected override double PanelWidth => 444;
    protected override Thickness PanelPadding => new(24);
    protected override double PanelCornerRadius => 20;

    /// <summary>
    /// Read from App.Session on every access rather than cached, so each build sees the current
    /// session object.
    /// </summary>
    private static IxnotorSession Session => App.Session;
    /// <summary>已激活；過期不算。</summary>
    private static bool IsActivated =>
        Session.IsLicensed ||
        (Session.License.HasActivatedRecord && Session.License.Status != LicenseStatus.Invalid);

    /// <summary>
    /// IsActivated is evaluated on each build, so the Rebuild after a successful activation
    /// switches this panel to the activated view.
    /// </summary>
    protected override void BuildBody(StackPanel body)
    {
        if (IsActivated) Activated(body); else NotActivated(body);
    }

    /// <summary>
    /// Holds the typed key across rebuilds so text survives the busy-state redraw. It is cleared
    /// only after activation succeeds.
    /// </summary>
    private string _input = "";

    private void NotActivated(StackPanel body)
    {
        var stack = new StackPanel { Spacing = 16 };

        // 狀態
        var expired = Session.IsTrialExpired;
        // A fixed 32 px column for the hourglass icon and a star column for the status text.
        var status = new Grid { ColumnSpacing = 12 };
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        status.Children.Add(new TablerIcon
        {
            Symbol = expired ? "hourglass-off" : "hourglass",
            Size = 20,
            Foreground = Theme.Brush(this, expired ? "IxnotorDanger" : "IxnotorSecondaryText"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var statusText = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        // When not expired, L.F fills the %d placeholder with Session.TrialDaysRemaining.
        statusText.Children.Add(Strong(expired ? L.P("试用已结束") : L.F("试用剩余 %d 天", Session.TrialDaysRemaining)));
        statusText.Children.Add(Caption(L.P(expired ? "规则、历史和撤销记录都会保留，购买后立即恢复使用。" : "试用期内全部功能可用。")));
        Grid.SetColumn(statusText, 1);
        status.Children.Add(statusText);
        stack.Children.Add(Card(status));

        // Telemetry is recorded before the launcher opens PurchaseUrl. The launcher's result is
        // not checked.
        var buy = Buttons.Primary(this, L.P("购买 Ixnotor"), async (_, _) =>
        {
            Telemetry.Record("checkout_opened");
            await Windows.System.Launcher.LaunchUriAsync(new Uri(PurchaseUrl));
        });
        buy.HorizontalAlignment = HorizontalAlignment.Stretch;
        stack.Children.Add(buy);

        stack.Children.Add(Label(L.P("一个许可证可以在多台电脑上使用。"), center: true));
        stack.Children.Add(Label(L.P("已有许可证密钥？")));

        // 密鑰框 + 激活
        var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Seeded from _input so a rebuild keeps the entered key. The field is disabled while an
        // activation or deactivation is in progress.
        var field = new TextBox
        {
            Text = _input,
            PlaceholderText = L.P("粘贴邮件中的许可证密钥"),
            FontFamily = Theme.Font,
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            IsEnabled = !_busy,
            Height = 36,
            Padding = new Thickness(14, 8, 14, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        Glass.GrooveField(field);
        var actButton = ActivateButton();
        // Enabled only when idle and the trimmed input is non-empty. For example, "   " trims to
        // length 0 and leaves the button disabled. The untrimmed _input is what gets passed to the
        // session.
        actButton.IsEnabled = !_busy && _input.Trim().Length > 0;
        field.TextChanged += (_, _) =>
        {
            // Enablement is recomputed in place instead of calling Rebuild, so the TextBox is not
            // replaced while the user is typing.
            _input = field.Text;
            actButton.IsEnabled = !_busy && _input.Trim().Length > 0;
        };
        // Enter follows the same rule as the button: it starts activation only when the button is
        // enabled.
        field.KeyDown += async (_, e) => { if (e.Key == VirtualKey.Enter && actButton.IsEnabled) await ActivateAsync(); };
        row.Children.Add(field);
        Grid.SetColumn(actButton, 1);
        row.Children.Add(actButton);
        stack.Children.Add(row);

        // Shows the session's last license message, in the danger color only when the status is
        // Invalid.
        if (!string.IsNullOrEmpty(Session.License.Message))
            stack.Children.Add(Caption(Session.License.Message, danger: Session.License.Status == LicenseStatus.Invalid));

        body.Children.Add(stack);
    }

    /// <summary>
    /// Set during an activate or deactivate call. Both async methods return early when it is set,
    /// and the builders read it to show spinners and disable inputs.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// When _busy, a 12 px ProgressRing precedes the label. The caller decides whether the button
    /// is enabled.
    /// </summary>
    private Button ActivateButton()
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        if (_busy) content.Children.Add(new ProgressRing { IsActive = true, Width = 12, Height = 12 });
        content.Children.Add(new TextBlock
        {
            Text = L.P("激活"),
            FontFamily = Theme.Font,
            FontSize = 14,
            Foreground = Theme.Brush(this, "IxnotorText"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var button = Buttons.Glassy(new Button
        {
            Content = content,
            Height = 36,
            Padding = new Thickness(16, 0, 16, 0),
            CornerRadius = new CornerRadius(8),
        });
        // Reentry is blocked by the _busy check at the top of ActivateAsync.
        button.Click += async (_, _) => await ActivateAsync();
        return button;
    }

    /// <summary>
    /// Whether the device section is open. The header click toggles it, and deactivation resets it
    /// to collapsed.
    /// </summary>
    private bool _deviceExpanded;

    private void Activated(StackPanel body)
    {
        // The negative top margin shifts the activated content 10 px upward.
        var stack = new StackPanel { Spacing = 18, Margin = new Thickness(0, -10, 0, 0) };
        var lic = Session.License;

        var hero = new Grid { ColumnSpacing = 14 };
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hero.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var lock_ = Glass.Icon("GlassPrivacy", 48);
        lock_.VerticalAlignment = VerticalAlignment.Center;
        hero.Children.Add(lock_);

        var heroText = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        heroText.Children.Add(new TextBlock
        {
            Text = L.P("所有工具已解锁"),
            FontFamily = Theme.Font,
            FontSize = 17,
            CharacterSpacing = -18,
            Foreground = Theme.Brush(this, "IxnotorText"),
        });
        var keyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Falls back to a placeholder prompt when no key display is available.
        var keyText = Session.LicenseKeyDisplay ?? L.P("等待输入许可证密钥");
        keyRow.Children.Add(new TextBlock
        {
            Text = keyText,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 11,
            Foreground = Theme.Brush(this, "IxnotorSubtleText"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 250,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var copy = IconButton("copy", L.P("复制许可证密钥"), () =>
        {
            var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
            pkg.SetText(keyText);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
        });
        // Copying is disabled when LicenseKeyDisplay is null, so the placeholder text is never put
        // on the clipboard.
        copy.IsEnabled = Session.LicenseKeyDisplay != null;
        keyRow.Children.Add(copy);
        heroText.Children.Add(keyRow);
        Grid.SetColumn(heroText, 1);
        hero.Children.Add(heroText);
        if (_busy) // 更新進行中：右側轉圈提示
        {
            // The spinner occupies the third, auto-sized column of the hero grid.
            var busy = new ProgressRing { IsActive = true, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(busy, 2);
            hero.Children.Add(busy);
        }
        stack.Children.Add(Card(hero));

        var device = new StackPanel { Spacing = 8 };
        // The header is a borderless, transparent button, so the whole row is clickable.
        var header = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
        };
        var headerRow = new Grid();
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.Children.Add(Label(L.P("设备信息")));
        var chev = new TablerIcon { Symbol = _deviceExpanded ? "chevron-up" : "chevron-down", Size = 12, Foreground = Theme.Brush(this, "IxnotorSubtleText") };
        Grid.SetColumn(chev, 1);
        headerRow.Children.Add(chev);
        header.Content = headerRow;
        // Overriding the pointer-over and pressed backgrounds to transparent stops the header from
        // showing the default button highlight.
        header.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(Colors.Transparent);
        header.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(Colors.Transparent);
        // Flipping the flag and rebuilding is the only way the expanded section appears or
        // disappears.
        header.Click += (_, _) => { _deviceExpanded = !_deviceExpanded; Rebuild(); };
        device.Children.Add(header);

        if (_deviceExpanded)
        {
            var info = new Grid { ColumnSpacing = 12 };
            info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            info.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            info.Children.Add(new TablerIcon { Symbol = "device-laptop", Size = 22, Foreground = Theme.Brush(this, "IxnotorSecondaryText"), VerticalAlignment = VerticalAlignment.Center });
            var deviceText = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
            // Uses the activation name if present, otherwise a generic label for the current
            // machine.
            deviceText.Children.Add(Strong(lic.ActivationName ?? L.P("当前 Mac")));
            // ActivatedAt is converted to local time and formatted with the "D" long-date pattern
            // of the current UI culture. When it is null, a plain activated label is shown
            // instead.
            deviceText.Children.Add(Caption(lic.ActivatedAt?.ToLocalTime().ToString("D", System.Globalization.CultureInfo.CurrentUICulture) ?? L.P("已激活")));
            Grid.SetColumn(deviceText, 1);
            info.Children.Add(deviceText);
            var deactivate = DeactivateButton();
            Grid.SetColumn(deactivate, 2);
            info.Children.Add(deactivate);
            device.Children.Add(new Border
            {
                Child = info,
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(12),
                Background = Theme.Brush(this, "IxnotorControlFill"),
            });
        }
        stack.Children.Add(device);

        body.Children.Add(stack);
    }

    /// <summary>
    /// The icon and text use the danger brush. The button is disabled while busy.
    /// </summary>
    private Button DeactivateButton()
    {
        var fg = Theme.Brush(this, "IxnotorDanger");
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new TablerIcon { Symbol = "power", Size = 13, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = L.P("停用"), Style = Theme.TextStyle("IxnotorLabel"), Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
        var button = Buttons.Glassy(new Button
        {
            Content = content,
            Height = 30,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(8),
            IsEnabled = !_busy,
        });
        button.Click += async (_, _) => await DeactivateAsync();
        return button;
    }

    /// <summary>
    /// _busy is set and Rebuild called before the await, so the field and buttons are disabled and
    /// the spinner is visible during the request. The callback maps a null error to a success
    /// message. Otherwise it maps a LicenseRejectedException to its own message, and any other
    /// error to the first line of its inner exception's message, or of its own message if there is
    /// no inner exception.
    /// </summary>
    private async Task ActivateAsync()
    {
        if (_busy) return;
        _busy = true;
        Rebuild();
        var ok = await Session.ActivateAsync(_input, error => error == null
            ? L.P("许可证已激活。")
            : L.F("许可证激活失败：%@", Describe(error)));
        // _busy is cleared before the final rebuild so the next build shows enabled controls.
        _busy = false;
        // The key is discarded only on success. A failed attempt keeps the text so the user can
        // correct it.
        if (ok) { _input = ""; Telemetry.Record("license_activated"); }
        App.OnUi(Rebuild);
    }

    /// <summary>
    /// Follows the same guard, busy, await, clear, rebuild sequence as ActivateAsync, with
    /// release-specific messages.
    /// </summary>
    private async Task DeactivateAsync()
    {
        if (_busy) return;
        _busy = true;
        Rebuild();
        await Session.DeactivateAsync(error => error == null
            ? L.P("当前 Mac 的许可证激活已释放。")
            : L.F("释放许可证失败：%@", Describe(error)));
        _busy = false;
        // Collapsing the device section means a later activated view opens with its details
        // closed.
        _deviceExpanded = false;
        App.OnUi(Rebuild);
    }

    /// <summary>域名拒絕給人話（其他類型走原訊息）。</summary>
    private static string Describe(Exception error) => error is LicenseRejectedException rejected
        ? rejected.Message
        : (error.InnerException ?? error).Message.Split('\n')[0];

    /// <summary>
    /// A rounded card with 14 px padding on the control-fill brush. It wraps the status row and the
    /// hero row.
    /// </summary>
    private Border Card(FrameworkElement content) => new()
    {
        Child = content,
        Padding = new Thickness(14),
        CornerRadius = new CornerRadius(12),
        Background = Theme.Brush(this, "IxnotorControlFill"),
    };

    /// <summary>
    /// A 22 px transparent icon button. The same name is used as both tooltip and automation name,
    /// so pointer users and assistive technology get the same label.
    /// </summary>
    private Button IconButton(string icon, string name, Action action)
    {
        var button = new Button
        {
            Content = new TablerIcon { Symbol = icon, Size = 12, Foreground = Theme.Brush(this, "IxnotorSecondaryText") },
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
        };
        ToolTipService.SetToolTip(button, name);
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Semibold wrapping body text in the primary text brush, used for headings inside cards.
    /// </summary>
    private TextBlock Strong(string text) => new()
    {
        Text = text,
        Style = Theme.TextStyle("IxnotorBody"),
        FontWeight = FontWeights.SemiBold,
        Foreground = Theme.Brush(this, "IxnotorText"),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Wrapping caption text. Setting danger swaps the subtle brush for the danger brush.
    /// </summary>
    private TextBlock Caption(string text, bool danger = false) => new()
    {
        Text = text,
        Style = Theme.TextStyle("IxnotorCaption"),
        Foreground = Theme.Brush(this, danger ? "IxnotorDanger" : "IxnotorSubtleText"),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Setting center aligns both the block and its text lines to the center. Otherwise both are
    /// left-aligned.
    /// </summary>
    private TextBlock Label(string text, bool center = false) => new()
    {
        Text = text,
        Style = Theme.TextStyle("IxnotorLabel"),
        Foreground = Theme.Brush(this, "IxnotorSubtleText"),
        TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = center ? HorizontalAlignment.Center : HorizontalAlignment.Left,
        TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
    };

    /// <summary>
    /// The address opened by the buy button.
    /// </summary>
    public const string PurchaseUrl = "https://store.example/#pricing";
}
