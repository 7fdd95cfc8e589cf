/*
 * Shows a bottom-centred notice after a tidy run, with an undo button and a countdown. The
 * constructor builds a title and summary from the run's completed logs into a NoteCard. Loaded
 * starts a 100 ms timer, and each tick shortens the remaining time unless the pointer is over the
 * toast. When the time runs out, the timer stops and the dismiss callback runs; Unloaded also
 * stops the timer.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Ixnotor.Core.History;
using Ixnotor.Platform.Session;

namespace Ixnotor.App.Controls;

/// The 5.5 s undo notice docked at the window foot. Hovering holds it;
/// when the time runs out it dismisses itself.
public sealed class UndoToast : Grid
{
    /// <summary>
    /// At 100 ms per tick this is 55 ticks of countdown.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(5.5);

    readonly NoteCard _card;
    readonly Action _dismiss;
    DispatcherQueueTimerHolder? _clock;
    TimeSpan _left;
    bool _held;

    public UndoToast(TidyResult result, bool background, Action undo, Action dismiss)
    {
        _left = Lifetime;
        _dismiss = dismiss;

        // Only completed operations decide the wording.
        var moves = result.Logs
            .Where(log => log.Outcome == OperationLogOutcome.Completed).ToList();
        // The trash wording needs at least one completed move and all of them MoveToTrash; an
        // empty list falls back to the sorted wording.
        bool recycle = moves.Count > 0
            && moves.All(log => log.ActionKind == Core.Models.RuleActionKind.MoveToTrash);
        string title = recycle
            ? L.F("已放进废纸篓 %d 项", result.Counts.Completed)
            : L.F(background ? "通知：后台整理了 %d 个文件" : "已整理 %d 个文件",
                result.Counts.Completed);

        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        // Rounded and lifted so the theme shadow shows.
        CornerRadius = new CornerRadius(14);
        Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
        Translation = new(0, 0, 24);
        if (Motion.AnimationsEnabled)
            Transitions = new()
            {
                new Microsoft.UI.Xaml.Media.Animation.EntranceThemeTransition { FromVerticalOffset = 18 },
            };

        _card = new NoteCard(
            title,
            recycle ? NoteText.NameSummary(result.Logs, L.Language)
                    : NoteText.DestinationSummary(result.Logs, L.Language),
            recycle ? NoteLead.Icon("trash") : NoteLead.FolderFull,
            L.P("撤销"), undo, dismiss, NoteCard.WindowWidth, 14);
        ToolTipService.SetToolTip(_card, L.P("撤销本次整理"));
        Children.Add(_card);

        // Hovering pauses rather than resets: the card and the tick both see the held flag, and
        // _left keeps its value.
        PointerEntered += (_, _) => _card.Held = _held = true;
        PointerExited += (_, _) => _card.Held = _held = false;

        Loaded += (_, _) => Start();
        // Stopping here leaves _left unchanged, so a later Loaded starts a fresh timer that
        // resumes from the time left.
        Unloaded += (_, _) => _clock?.Stop();
    }

    void Start()
    {
        _clock = new(DispatcherQueue, () =>
        {
            if (_held) return; // hovering holds the countdown
            _left -= TimeSpan.FromMilliseconds(100);
            // TimeSpan division gives the fraction left, e.g. 2.2 s of 5.5 s is 0.4.
            _card.Remaining = Math.Max(0, _left / Lifetime);
            if (_left <= TimeSpan.Zero)
            {
                _clock?.Stop();
                _dismiss();
            }
        });
    }

    /// Wraps the dispatcher queue timer: created on Loaded, stopped on
    /// Unloaded.
    private sealed class DispatcherQueueTimerHolder
    {
        private readonly DispatcherQueueTimer _timer;

        public DispatcherQueueTimerHolder(DispatcherQueue queue, Action tick)
        {
            // The timer starts as soon as the holder is built and ticks every 100 ms on the
            // dispatcher queue until Stop.
            _timer = queue.CreateTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(100);
            _timer.IsRepeating = true;
            _timer.Tick += (_, _) => tick();
            _timer.Start();
        }

        public void Stop() => _timer.Stop();
    }
}
