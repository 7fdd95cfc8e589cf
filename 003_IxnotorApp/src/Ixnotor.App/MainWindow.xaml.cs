/*
 * The main window of a WinUI 3 desktop app: a custom title bar with a section picker, settings and
 * trial buttons over a frame that shows one of four pages, plus hosts for overlays, toasts,
 * banners and onboarding. The constructor sizes the window by DPI, builds the section buttons and
 * wires session, theme, scale and window events, and closing only hides the window unless the app
 * is quitting or a screenshot tour is running. Select is the single route to navigation and skips
 * a repeat of the current index, so callers that need a rebuild reset _selected to -1 first.
 * Whenever title-bar layout may shift, UpdateTitleBarRegions recomputes the rectangles that take
 * clicks instead of dragging the window. OpenRuleEditor leaves a one-shot request that
 * TakeAdvancedRequest hands out once.
 */
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Media.Animation;
using Ixnotor.App.Controls;
using Ixnotor.App.Pages;
using Ixnotor.Core;
using Ixnotor.Platform;
using Ixnotor.Platform.Execution;
using Ixnotor.Platform.Session;
using WinRT.Interop;

namespace Ixnotor.App;

#pragma warning disable CA1416 // caption buttons are Windows-only; the app is too

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Index of the advanced entry in Sections; it must stay in step with that array's order.
    /// </summary>
    private const int AdvancedSection = 3;
    /// <summary>
    /// Pending rule-editor request set by OpenRuleEditor, null when there is none; Rule may itself
    /// be null, with New saying whether a fresh rule is wanted.
    /// </summary>
    private (Guid? Rule, bool New)? _advancedRequest;

    /// <summary>
    /// Returns the pending request and clears it, so a second call gets null and each request is
    /// consumed once.
    /// </summary>
    public (Guid? Rule, bool New)? TakeAdvancedRequest()
    {
        var request = _advancedRequest;
        _advancedRequest = null;
        return request;
    }

    /// <summary>
    /// Keeps the XamlRoot.Changed handler from being attached again when the title bar's Loaded
    /// fires more than once.
    /// </summary>
    private bool _watchingScale;
    /// <summary>
    /// Floor in DIPs for the caption-button area, used when RightInset reports less outside full
    /// screen.
    /// </summary>
    private const double MinimumCaptionWidth = 138.0;

    /// <summary>
    /// Win32 call for the window's DPI; divided by 96 it gives the scale used before any XamlRoot
    /// exists.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);

    /// <summary>
    /// Label key and page type per section; the position is the index Select takes, and button i
    /// belongs to entry i.
    /// </summary>
    private static readonly (string Label, Type Page)[] Sections =
    [
        ("dashboard", typeof(HomePage)),
        ("整理", typeof(OrganizingPage)),
        ("历史", typeof(HistoryPage)),
        ("高级", typeof(AdvancedPage)),
    ];

    private readonly List<Button> _sectionButtons = [];
    /// <summary>
    /// -1 means no section is shown, so the next Select with any index navigates.
    /// </summary>
    private int _selected = -1;

    public MainWindow()
    {
        InitializeComponent();

        // Content is drawn into the title-bar area and AppTitleBar becomes the drag region, with
        // the system caption strip set to its collapsed height.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Collapsed;
        AppWindow.TitleBar.PreferredTheme = TitleBarTheme.UseDefaultAppMode;

        // The shell's own ground: one layer under the content from the top of the window.
        if (Content is Grid shell)
        {
            // Inserted at index 0 so it sits behind every other child of the shell grid, spanning
            // its three rows.
            var stage = Glass.Ground();
            Grid.SetRowSpan(stage, 3);
            shell.Children.Insert(0, stage);
        }

        SectionPicker.Background = Glass.GrooveFill;
        SectionPicker.BorderBrush = Glass.Hairline;
        SectionPicker.BorderThickness = new Thickness(1);

        AppWindow.SetIcon("Assets/AppIcon.png");
        // Example: at 144 DPI the scale is 1.5, so the window opens at 1965 × 1440 physical pixels
        // and its minimum becomes 1200 × 960.
        double scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        AppWindow.Resize(new SizeInt32((int)(1310 * scale), (int)(960 * scale)));
        ApplyMinimumSize(scale);

        for (int i = 0; i < Sections.Length; i++)
        {
            // A copy of the loop variable, so each click lambda captures its own index rather than
            // the final value of i.
            int section = i;
            // The first label uses a different lookup call from the rest; LabelChrome repeats the
            // same split when the language changes.
            var btn = new Button
            {
                Content = i == 0 ? L.K(Sections[section].Label) : L.P(Sections[section].Label),
                Height = 26,
                Padding = new Thickness(14, 0, 14, 0),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                FontFamily = Theme.Font,
                FontSize = 13,
                IsTabStop = false,
                AllowFocusOnInteraction = false,
            };
            btn.Click += (_, _) => Select(section);
            _sectionButtons.Add(btn);
            SectionButtons.Children.Add(btn);
        }
        Select(0);
        LabelChrome();

        // Session is asserted non-null here; onboarding is laid over the home page that Select(0)
        // has already loaded.
        if (!App.Session!.Settings.OnboardingCompleted)
            ShowOnboarding();

        SettingsButton.Content = new TablerIcon { Symbol = "settings", Size = 16, Foreground = ThemeBrush("IxnotorSecondaryText") };
        SettingsButton.Click += (_, _) => ShowSettings(false);
        TrialButton.Click += (_, _) => ShowLicense();
        // Session events go through App.OnUi before touching any control.
        App.Session.Changed += () => App.OnUi(UpdateTrialChrome);
        UpdateTrialChrome();

        App.Session.BackgroundTidied += result => App.OnUi(() => App.NotifyBackgroundTidy(result));

        AppTitleBar.SizeChanged += (_, _) => UpdateTitleBarRegionsSoon();
        AppTitleBar.Loaded += (_, _) =>
        {
            UpdateTitleBarRegions();
            // Only the region update runs on later Loaded events; the scale handler is attached
            // once.
            if (_watchingScale) return;
            _watchingScale = true;
            AppTitleBar.XamlRoot.Changed += (root, _) =>
            {
                // RasterizationScale changes when the window moves to a monitor with a different
                // DPI, so the minimum size and passthrough rectangles are redone at the new scale.
                ApplyMinimumSize(root.RasterizationScale);
                UpdateTitleBarRegionsSoon();
            };
        };
        AppWindow.Changed += (_, args) =>
        {
            if (args.DidSizeChange || args.DidPresenterChange)
                UpdateTitleBarRegionsSoon();
        };
        // Ixnotor still lives in the tray with the watchlist armed, so closing the window
        // puts it away rather than stopping the watch.
        AppWindow.Closing += (sender, args) =>
        {
            // A close goes through only while quitting or while a screenshot tour has an output
            // folder; otherwise it is cancelled and the window hidden.
            if (App.IsQuitting || ScreenshotTour.OutputFolder != null)
                return;
            args.Cancel = true;
            sender.Hide();
        };
        // Brushes set in code do not follow a theme switch by themselves, so the section buttons
        // and trial chrome are repainted.
        if (Content is FrameworkElement root)
            root.ActualThemeChanged += (_, _) =>
            {
                PaintSections();
                UpdateTrialChrome();
            };
    }

    /// <summary>
    /// Minimums are 800 × 640 DIPs in physical pixels; only an overlapped presenter takes them, so
    /// other presenters are left as they are.
    /// </summary>
    private void ApplyMinimumSize(double scale)
    {
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = (int)Math.Round(800 * scale);
            presenter.PreferredMinimumHeight = (int)Math.Round(640 * scale);
        }
    }

    /// <summary>
    /// Margins are worked out in DIPs, then the rectangles go back to physical pixels for the
    /// non-client API. Example: a RightInset of 207 px at scale 1.5 is 138 DIPs, so the settings
    /// button's right margin is 146 and the trial button's 190.
    /// </summary>
    private void UpdateTitleBarRegions()
    {
        var root = AppTitleBar.XamlRoot;
        // Until the title bar is in the visual tree there is no XamlRoot and nothing to measure.
        if (root is null) return;
        double scale = root.RasterizationScale;
        // RightInset is zero in full screen and everywhere the caption is not overlaid.
        double caption = AppWindow.TitleBar.RightInset / scale;
        if (caption < MinimumCaptionWidth && !IsFullScreen)
            caption = MinimumCaptionWidth;
        SettingsButton.Margin = new Thickness(0, 0, caption + 8, 0);
        TrialButton.Margin = new Thickness(0, 0,
            SettingsButton.Margin.Right + 44, 0);
        // Only these rectangles take clicks; the rest of AppTitleBar stays draggable, and a
        // collapsed trial button is left out so its space drags too.
        var passthrough = new List<RectInt32>
        {
            Rect(SectionPicker, scale),
            Rect(SettingsButton, scale),
        };
        if (TrialButton.Visibility == Visibility.Visible)
        {
            passthrough.Add(Rect(TrialButton, scale));
        }
        InputNonClientPointerSource.GetForWindowId(AppWindow.Id)
            .SetRegionRects(NonClientRegionKind.Passthrough, passthrough.ToArray());
    }

    private bool IsFullScreen => AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;

    /// <summary>The caption buttons settle a layout pass after their host does.</summary>
    private void UpdateTitleBarRegionsSoon()
    {
        UpdateTitleBarRegions();
        // Runs once now and again at low priority after pending layout, catching positions that
        // settle only on a later pass.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, UpdateTitleBarRegions);
    }

    /// <summary>
    /// Bounds relative to the window root in DIPs, scaled and rounded to pixels; e.g. a 100 × 26
    /// button at (40, 4) at scale 1.5 becomes (60, 6, 150, 39).
    /// </summary>
    private static RectInt32 Rect(FrameworkElement element, double scale)
    {
        var bounds = element.TransformToVisual(null)
            .TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
        return new RectInt32(
            (int)Math.Round(bounds.X * scale), (int)Math.Round(bounds.Y * scale),
            (int)Math.Round(bounds.Width * scale), (int)Math.Round(bounds.Height * scale));
    }

    /// <summary>
    /// Sets every section label and the settings tooltip and accessible name again, so
    /// ApplyLanguage can show a new language without rebuilding the buttons.
    /// </summary>
    private void LabelChrome()
    {
        for (int i = 0; i < _sectionButtons.Count; i++)
            _sectionButtons[i].Content = i == 0 ? L.K(Sections[i].Label) : L.P(Sections[i].Label);
        ToolTipService.SetToolTip(SettingsButton, L.K("settings"));
        AutomationProperties.SetName(SettingsButton, L.K("settings"));
    }

    /// <summary>A toast holds the last committed tidy, floating over any page until it is
    /// answered or dismissed. Both routes land here, so there is one undo of that kind.</summary>
    public void ShowUndoToast(TidyResult result, bool background)
    {
        // A tidy that completed nothing offers no undo and leaves any toast already shown in
        // place.
        if (result.Counts.Completed == 0)
            return;
        // ToastHost holds one toast at a time, so an older snapshot's undo disappears when a newer
        // one arrives.
        DismissUndoToast();
        // On the home section the bottom margin is 84 rather than 24.
        ToastHost.Margin = new Thickness(28, 0, 28, _selected == 0 ? 84 : 24);
        // The undo callback removes the toast before awaiting, so it cannot be pressed twice; the
        // reverted count reaches the page only when HomePage is the current content.
        ToastHost.Children.Add(new UndoToast(result, background, async () =>
        {
            DismissUndoToast();
            var outcome = await App.Session.UndoAsync(result.SnapshotId);
            if (outcome.Results.Count > 0)
                Support.Telemetry.Record("first_tidy_undone");
            (ContentFrame.Content as HomePage)?.ShowReverted(outcome.Results.Count);
        }, DismissUndoToast));
    }

    public void DismissUndoToast() => ToastHost.Children.Clear();

    /// <summary>The story a feature ends on, stated once. The words are already
    /// translated by the caller.</summary>
    public void ShowNote(string title)
    {
        // A note shares ToastHost with the undo toast, so showing one replaces any pending undo.
        DismissUndoToast();
        ToastHost.Margin = new Thickness(28, 0, 28, _selected == 0 ? 84 : 24);
        var note = new NoteCard(title, null, NoteLead.Icon("info-circle"),
            null, null, DismissUndoToast, NoteCard.WindowWidth, 14) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
        ToastHost.Children.Add(note);
        // A single-shot timer of four seconds; it removes only this note, so a toast that replaced
        // it in the meantime stays.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(4);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            if (ToastHost.Children.Contains(note))
                ToastHost.Children.Remove(note);
        };
        timer.Start();
    }

    /// <summary>One overlay at a time, so only one thing is ever answering the keyboard.</summary>
    public void ShowOverlay(OverlayPanel panel)
    {
        // Clearing first keeps a single overlay in the host.
        OverlayHost.Children.Clear();
        OverlayHost.Children.Add(panel);
    }

    public void CloseOverlay() => OverlayHost.Children.Clear();

    public void RefreshTrialChrome() => UpdateTrialChrome();

    public void ShowAbout() => ShowOverlay(new AboutDialog());

    public void ShowLicense() => ShowOverlay(new LicenseDialog());

    private void UpdateTrialChrome()
    {
        var session = App.Session;
        // Onboarding counts as active while its host has a child; during it the trial button and
        // both banners are held back.
        var onboarding = OnboardingHost.Children.Count > 0;
        TrialButton.Visibility = session.IsLicensed || onboarding ? Visibility.Collapsed : Visibility.Visible;

        // The button states the time left as plain text (群聊 feedback: a chip plus a
        // colour change both drew too much attention). Danger only once it has lapsed.
        TrialButton.Content = session.IsTrialExpired
            ? L.P("试用已结束 · 购买")
            : L.F("试用剩余 %d 天", session.TrialDaysRemaining);
        TrialButton.Foreground = ThemeBrush(session.IsTrialExpired ? "IxnotorDanger" : "IxnotorSecondaryText");

        // The banners are rebuilt from scratch on every call, so repeated session changes never
        // stack duplicate rows.
        BannerHost.Children.Clear();
        var banners = new StackPanel();
        BannerHost.Children.Add(banners);

        // Recorded on every refresh while the trial is expired, not once.
        if (session.IsTrialExpired)
            Support.Telemetry.Record("trial_expired_seen");

        // Crash notice in four columns: icon, message, report button and dismiss button.
        if (App.LastLaunchWasUnclean && !onboarding)
        {
            var row = new Grid { Height = 36, Padding = new Thickness(20, 0, 20, 0), ColumnSpacing = 10,
                Background = ThemeBrush("IxnotorPanel") };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TablerIcon { Symbol = "alert-triangle", Size = 16, Foreground = ThemeBrush("IxnotorWarning"), VerticalAlignment = VerticalAlignment.Center });
            var message = new TextBlock { Text = L.P("上次 Ixnotor 似乎意外退出了"), Style = Theme.TextStyle("IxnotorBody"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(message, 1);
            row.Children.Add(message);
            var host = Content as FrameworkElement ?? AppTitleBar;
            var reportBtn = Buttons.Text(host, L.P("导出诊断"), (_, _) =>
            {
                // Both buttons clear the flag and call UpdateTrialChrome again, which rebuilds the
                // banners without this row.
                App.LastLaunchWasUnclean = false;
                UpdateTrialChrome();
                ShowOverlay(new AboutDialog());
            });
            reportBtn.Height = 30;
            Grid.SetColumn(reportBtn, 2);
            row.Children.Add(reportBtn);
            var dismissBtn = Buttons.Text(host, L.P("忽略"), (_, _) =>
            {
                App.LastLaunchWasUnclean = false;
                UpdateTrialChrome();
            });
            dismissBtn.Height = 30;
            Grid.SetColumn(dismissBtn, 3);
            row.Children.Add(dismissBtn);
            banners.Children.Add(row);
        }

        // A null TrialEndingSoonDays shows no warning; otherwise the pattern binds the day count
        // for the message.
        if (session.TrialEndingSoonDays is { } daysLeft && !onboarding)
        {
            var row = new Grid { Height = 36, Padding = new Thickness(20, 0, 20, 0), ColumnSpacing = 10,
                Background = ThemeBrush("IxnotorPanel") };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TablerIcon { Symbol = "clock", Size = 16, Foreground = ThemeBrush("IxnotorWarning"), VerticalAlignment = VerticalAlignment.Center });
            var message = new TextBlock { Text = L.F("试用将在 %d 天后结束", daysLeft), Style = Theme.TextStyle("IxnotorBody"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(message, 1);
            row.Children.Add(message);
            // A green button on a warning strip read as an answer to it; an unaccented one
            // promises nothing. The host's palette, so it follows the theme.
            var host = Content as FrameworkElement ?? AppTitleBar;
            var buyBtn = Buttons.Text(host, L.P("购买"), (_, _) => ShowLicense());
            buyBtn.Height = 30;
            Grid.SetColumn(buyBtn, 2);
            row.Children.Add(buyBtn);
            banners.Children.Add(row);
        }

        // Trial notices change the height of the drag area, so its no-drag regions follow.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, UpdateTitleBarRegions);
    }

    public void ShowSettings(bool robot = false)
    {
        // ApplyLanguage is handed to the dialog as its callback; robot picks the opening tab,
        // general by default.
        ShowOverlay(new SettingsDialog(ApplyLanguage,
            robot ? SettingsDialog.Tab.Robot : SettingsDialog.Tab.General));
    }

    /// <summary>Retranslates whatever the chrome shows and rebuilds the current page.</summary>
    private void ApplyLanguage()
    {
        var session = App.Session;
        if (session != null) Theme.UseLanguage(session.Language);
        LabelChrome();
        UpdateTrialChrome();
        App.RegisterExplorerMenu();
        // Clearing _selected makes Select rebuild the page already shown, so it picks up the new
        // language.
        int page = _selected;
        _selected = -1;
        Select(page);
    }

    public void ShowOnboarding(OnboardingView.Step step = OnboardingView.Step.Welcome)
    {
        // Any existing onboarding view is replaced; step lets a caller open it partway through.
        OnboardingHost.Children.Clear();
        OnboardingHost.Children.Add(new OnboardingView(() => FinishOnboarding(), step));
        // One story while it is on screen — no second toolbar above it.
        SectionPicker.Visibility = Visibility.Collapsed;
        SettingsButton.Visibility = Visibility.Collapsed;
        // Runs after the view is added, so the onboarding check hides the trial button and
        // banners.
        UpdateTrialChrome();
    }

    private void FinishOnboarding()
    {
        Support.Telemetry.Record("onboarding_completed");
        OnboardingHost.Children.Clear();
        SectionPicker.Visibility = Visibility.Visible;
        SettingsButton.Visibility = Visibility.Visible;
        UpdateTrialChrome();
        // Back from first run is home, not the section the machine was left on.
        _selected = -1;
        Select(0);
        // The picker and settings button are visible again, so their passthrough rectangles are
        // recomputed once layout settles.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, UpdateTitleBarRegions);
    }

    public void OpenRuleEditor(Guid? rule, bool newRule = false)
    {
        _advancedRequest = (rule, newRule);
        // If the advanced section is already shown, the reset forces a fresh navigation so the
        // page can take the new request.
        if (_selected == AdvancedSection)
            _selected = -1;
        Select(AdvancedSection);
    }

    public void ShowSection(int index) => Select(index);

    /// <summary>What the tray and a fresh launch both land on: the window, uncovered, on the
    /// section that has something to say.</summary>
    public void ShowFromTray(int section = 0)
    {
        // A minimized window is restored first, then shown and activated before the section is
        // chosen.
        if (AppWindow.Presenter is OverlappedPresenter presenter
            && presenter.State == OverlappedPresenterState.Minimized)
            presenter.Restore(true);
        AppWindow.Show(true);
        Activate();
        // Select does nothing if that section is already current.
        Select(section);
    }

    public void ShowKeptPlaces()
    {
        ShowOverlay(new KeptPlacesDialog());
    }

    private void Select(int index)
    {
        // Repeat selections return early, which is why ApplyLanguage, FinishOnboarding and
        // OpenRuleEditor reset _selected first.
        if (index == _selected) return;
        _selected = index;
        PaintSections();

        // No transition: the Frame is where pages are mounted, and the default slide-and-fade
        // holds a broken element up. Instant reads as software, not as an animation that failed.
        ContentFrame.Navigate(Sections[index].Page, null, new SuppressNavigationTransitionInfo());
    }

    private void PaintSections()
    {
        var clear = new SolidColorBrush(Colors.Transparent);
        for (int i = 0; i < _sectionButtons.Count; i++)
        {
            // Only the selected button gets a fill and rim; every other button has a transparent
            // background and border and the subtler text brush.
            bool active = i == _selected;
            var btn = _sectionButtons[i];
            // Ink once — the selected section is the one with a ground under it.
            btn.Background = active ? Glass.Fill : clear;
            btn.BorderBrush = active ? Glass.Rim : clear;
            btn.Foreground = ThemeBrush(active ? "IxnotorText" : "IxnotorSubtleText");
        }
    }

    /// <summary>
    /// Looked up against the window content, so the brush matches the root element's current theme.
    /// </summary>
    private Brush ThemeBrush(string key) => Theme.Brush(Content as FrameworkElement, key);
}
