/*
 * Builds the about-and-feedback overlay card: a header configured through the OverlayPanel
 * overrides, three label/value rows and two buttons. The feedback button hands a pre-filled mailto
 * draft to the system launcher. The export button asks for a .txt destination, builds the
 * diagnostics text off the UI thread with Report, writes it and reveals it in Explorer. Report
 * reads the shared App.Session, crash log folder and update service, reduces them to flags,
 * counts, kinds and extensions, and passes the result to DiagnosticsReport.Text for formatting.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixnotor.App.Updates;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;
using Ixnotor.Core.Support;
using Ixnotor.Platform.Session;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixnotor.App.Controls;

/// <summary>
/// The dialog for 反馈与关于 — the floating card from the mockups, not a system dialog.
/// </summary>
public sealed class AboutDialog : OverlayPanel
{
    /// <summary>
    /// Recipient of the mailto draft built in SendFeedbackAsync.
    /// </summary>
    public const string SupportEmail = "feedback@support.example";

    protected override string Title => "Ixnotor";
    protected override string Subtitle => "Wise files, organized nights.";
    protected override string HeaderIcon => "sparkles";
    protected override bool HeaderShowsAppIcon => true;
    protected override double PanelWidth => 380;
    protected override Thickness PanelPadding => new(24);
    protected override double PanelCornerRadius => 20;

    /// <summary>
    /// Fills the area below the header that the base panel draws from the overrides above. The site
    /// and developer rows pass a url so they render as links, while the version row passes null and
    /// stays plain text.
    /// </summary>
    protected override void BuildBody(StackPanel body)
    {
        var lines = new StackPanel { Spacing = 10, Margin = new Thickness(0, 4, 0, 0) };
        lines.Children.Add(Line(L.P("官网"), "https://product-site.example", "https://product-site.example"));
        lines.Children.Add(Line(L.P("开发者"), "Example Studio", "https://studio.example"));
        lines.Children.Add(Line(L.P("版本"), $"v{UpdateService.Shared.CurrentVersion}", null));
        body.Children.Add(lines);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(Buttons.Secondary(this, L.P("发送反馈"),
            async (_, _) => await SendFeedbackAsync(), 28));
        var export = Buttons.Secondary(this, L.P("导出诊断"), async (_, _) => await ExportAsync(), 28);
        ToolTipService.SetToolTip(export,
            L.P("一份文本报告：版本、设置、规则结构和最近的整理结果，不含文件名和文件内容。"));
        row.Children.Add(export);
        body.Children.Add(row);
    }

    /// <summary>One label/value pair; the website is a real link, the version is selectable text
    /// (a link that does nothing when pressed is worse than no link).</summary>
    private Grid Line(string title, string value, string? url)
    {
        var grid = new Grid();
        // A fixed 52-unit label column keeps every value starting at the same x across rows, and
        // the star column takes whatever width the panel leaves.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(new TextBlock
        {
            Text = title,
            Style = Theme.TextStyle("IxnotorLabel"),
            Foreground = Theme.Brush(this, "IxnotorSubtleText"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        FrameworkElement content;
        // A null url is the switch between a plain TextBlock and a HyperlinkButton wrapping the
        // same styled text.
        if (url is null)
        {
            content = new TextBlock
            {
                Text = value,
                Style = Theme.TextStyle("IxnotorBody"),
                Foreground = Theme.Brush(this, "IxnotorText"),
            };
        }
        else
        {
            // 纯文字：去掉 WinUI 链接按钮的悬停小方块；按下时变透明即可。
            var link = new HyperlinkButton
            {
                Content = new TextBlock
                {
                    Text = value,
                    Style = Theme.TextStyle("IxnotorBody"),
                    Foreground = Theme.Brush(this, "IxnotorText"),
                },
                NavigateUri = new Uri(url),
                Padding = new Thickness(0),
                MinHeight = 0,
            };
            // These keys go into the button's own resource dictionary, so only this link loses its
            // hover and pressed backgrounds and other HyperlinkButtons keep the theme defaults.
            link.Resources["HyperlinkButtonBackgroundPointerOver"] =
                new SolidColorBrush(Colors.Transparent);
            link.Resources["HyperlinkButtonBackgroundPressed"] =
                new SolidColorBrush(Colors.Transparent);
            content = link;        }
        // Set after the branch so both kinds of content get the same alignment.
        content.VerticalAlignment = VerticalAlignment.Center;
        content.HorizontalAlignment = HorizontalAlignment.Left;
        // Puts the value in the star column; the title TextBlock has no column set, so it sits in
        // column 0.
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>
    /// Opens a pre-filled draft in the user's mail app — never sends anything itself, and never
    /// includes file contents: the prefilled diagnostics are version and OS only.
    /// </summary>
    private static async Task SendFeedbackAsync()
    {
        var version = UpdateService.Shared.CurrentVersion;
        // Escaping turns spaces, newlines and symbols such as '&' into percent codes, so the
        // subject and body stay single query values in the mailto URI instead of splitting it.
        var subject = Uri.EscapeDataString($"Ixnotor for Windows {version}");
        var body = Uri.EscapeDataString("\n\n—\n" +
            $"Ixnotor {version} · Windows {Environment.OSVersion.Version}");
        // Only hands the URI to whatever app handles mailto; any sending happens there, after the
        // user reviews the draft.
        await Windows.System.Launcher.LaunchUriAsync(
            new Uri($"mailto:{SupportEmail}?subject={subject}&body={body}"));
    }

    private async Task ExportAsync()
    {
        // The suggested name is the localized title followed by today's date in yyyy-MM-dd form.
        var saver = new FileSavePicker
        {
            SuggestedFileName = $"{L.P("Ixnotor 诊断")} {DateTime.Now:yyyy-MM-dd}",
        };
        saver.FileTypeChoices.Add(L.P("文本"), new List<string> { ".txt" });
        // A desktop WinUI picker has to be tied to a window handle before it is shown, otherwise
        // the pick call throws.
        InitializeWithWindow.Initialize(saver, WindowNative.GetWindowHandle(App.Window));
        var file = await saver.PickSaveFileAsync();
        // Null means the user cancelled, so nothing is built or written.
        if (file is null) return;
        try
        {
            // Report runs on a pool thread so reading history and the crash folder does not block
            // the UI.
            var text = await Task.Run(Report);
            await File.WriteAllTextAsync(file.Path, text);
            // The /select switch opens Explorer with the saved file highlighted, and the quotes
            // keep paths with spaces as one argument. The returned Process is disposed at once
            // because only the launch matters.
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + file.Path + "\"")?.Dispose();
        }
        catch (Exception ex)
        {
            // The full exception goes to the crash log, while the bubble shows only the message's
            // first line. The bubble is skipped when there is no tray.
            CrashLog.Write("diagnostics", ex);
            App.Tray?.ShowBubble(L.F("导出诊断失败：%@", ex.Message.Split('\n')[0]));
        }
    }

    /// <summary>
    /// Collects every value on the calling thread and returns the formatted text. ExportAsync calls
    /// it inside Task.Run.
    /// </summary>
    public static string Report()
    {
        var session = App.Session;
        var license = session.License;
        var history = session.History();
        // Sorts crash files by name in descending order and keeps up to five full paths. A missing
        // folder gives an empty list instead of an exception.
        var crashNames = Directory.Exists(CrashLog.Folder)
            ? new DirectoryInfo(CrashLog.Folder).GetFiles("crash-*.txt")
                .OrderByDescending(f => f.Name).Take(5).Select(f => f.FullName).ToList()
            : new List<string>();

        var generated = DateTimeOffset.Now;
        // Appends " (not installed)" when the update service reports the app is not installed.
        var appVersion = UpdateService.Shared.CurrentVersion
            + (UpdateService.Shared.IsInstalled ? "" : " (not installed)");
        var os = Environment.OSVersion.Version.ToString();
        var lang = $"{IxnotorLocalizer.Code(session.Language)} (setting {session.Settings.Language}), system {System.Globalization.CultureInfo.CurrentUICulture.Name}";
        var unclean = App.LastLaunchWasUnclean;
        // Timestamps use the round-trip "O" format. A null LastValidatedAt prints "never", and the
        // invalid-since part appears only when InvalidSince has a value.
        var licText = $"{license.Status}, active {(session.IsLicensed ? "yes" : "no")}, last validated {license.LastValidatedAt?.ToString("O") ?? "never"}"
            + (license.InvalidSince is { } i ? $", invalid since {i:O}" : "");
        // Expiry is checked first, so an expired trial reads "expired" even when a license is
        // active.
        var trial = $"{session.TrialStartedAt:yyyy-MM-dd} → {session.TrialEndsAt:yyyy-MM-dd}, {(session.IsTrialExpired ? "expired" : session.IsLicensed ? "licensed" : "running")}";
        var settings = new[]
        {
            ("launch at login", App.LaunchesAtLogin ? "on" : "off"),
            ("background tidying", session.Settings.BackgroundAutomationEnabled ? "running" : "stopped"),
            ("scheduled scan", session.Settings.ScheduledScan.ToString()),
            ("background tidy bubble", session.Settings.NotifyAfterBackgroundTidy ? "on" : "off"),
            ("anonymous usage", session.Settings.ShareAnonymousUsage ? "on" : "off"),
            ("onboarding completed", session.Settings.OnboardingCompleted ? "yes" : "no"),
        };
        var folders = session.Settings.Folders
            .Select(f => new DiagnosticsReport.Folder(f.Path, f.IsEnabled, f.TidiesInBackground))
            .ToList();
        // Each rule lists its condition kinds plus one summary entry such as "2 group(s)" when it
        // has condition groups. The groups themselves are not expanded.
        var rules = session.Rules.Select(rule =>
            new DiagnosticsReport.Rule(rule.Name, rule.IsEnabled,
                rule.AllConditionKinds.Select(k => k.ToString())
                    .Concat(rule.ConditionGroups.Count > 0 ? new[] { $"{rule.ConditionGroups.Count} group(s)" } : Array.Empty<string>())
                    .ToList(),
                rule.AllActionKinds.Select(k => k.ToString()).ToList(),
                rule.AllowsBackgroundExecution, rule.IncludesSubfolders, rule.PresetId)).ToList();
        // 记录从不外传，只报各类型的条数。
        var exclusions = session.Exclusions
            .GroupBy(e => e.Kind.ToString())
            .Select(g => (g.Key, g.Count()))
            .OrderBy(g => g.Key)
            .ToList();
        // Keeps the 50 newest operations by CreatedAt and only the source file's extension without
        // its dot, e.g. "notes.Final.PDF" gives "PDF".
        var ops = history.OrderByDescending(log => log.CreatedAt).Take(50)
            .Select(log => new DiagnosticsReport.Operation(log.CreatedAt,
                log.Outcome.ToString(), log.ExecutionOrigin.ToString(), log.ActionKind.ToString(),
                log.RuleName, Path.GetExtension(log.SourcePath).TrimStart('.'), log.ErrorMessage))
            .ToList();
        return DiagnosticsReport.Text(new DiagnosticsReport.Input(
            generated, appVersion, os, lang,
            unclean, licText, trial,
            settings, folders, rules, exclusions,
            ops, crashNames,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
    }
}
