/*
 * Polls every 30 seconds for a due schedule slot and marks it handled at once. If the desktop has
 * at least one unblocked plan, it shows a 15-second countdown card in the corner and then launches
 * the robot. _busy stops ticks from overlapping while planning, counting down or the launch is
 * under way. A skip, a missing entitlement or a robot already out still uses up the slot.
 */
using System.Diagnostics;
using Ixnotor.App.Controls;
using Ixnotor.Core.Robot;
using Ixnotor.Platform;
using Ixnotor.Platform.Desktop;
using Microsoft.UI.Dispatching;

namespace Ixnotor.App.Robot;

/// <summary>定时整理：到了设置里的时间（RobotSchedule 的当天或前一天的那一格，一小时内还算数），
/// 先在通知区旁倒数 15 秒，可以跳过；桌面上没有要整理的文件时不出动。每一格只处理一次，记在 RobotScheduleHandled。</summary>
public static class RobotScheduler
{
    private static readonly TimeSpan Countdown = TimeSpan.FromSeconds(15);
    private static DispatcherQueueTimer? _timer;
    private static bool _busy;

    public static void Start(DispatcherQueue queue)
    {
        _timer = queue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(30);
        _timer.IsRepeating = true;
        // The tick starts the check without awaiting it; _busy covers overlap between ticks.
        _timer.Tick += (_, _) => _ = CheckAsync();
        _timer.Start();
    }

    private static async Task CheckAsync()
    {
        if (_busy || App.Session is not { } session) return;
        var settings = session.Settings;
        if (!settings.RobotScheduleEnabled
            || settings.RobotSchedule.DueSlot(DateTime.Now, settings.RobotScheduleHandled) is not { } slot) return;
        // Recorded before the entitlement and robot checks, so each slot is tried once whether or
        // not the robot goes out.
        session.UpdateSettings(s => s with { RobotScheduleHandled = slot });
        if (!session.HasEntitlement || DesktopRobot.IsOut) return;
        _busy = true;
        try
        {
            // Planning runs off the UI thread, and the await comes back for the card and the
            // launch.
            var plans = await Task.Run(() => session.PlanSelection([KnownFolders.Desktop]));
            if (plans.Any(plan => !plan.IsExecutionBlocked) && await CountdownAsync())
                await DesktopRobot.LaunchAsync(false, false);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>通知区旁的倒数卡片：机器人头像外一圈倒数环，标题报剩下的秒数；点“跳过”返回 false。</summary>
    private static async Task<bool> CountdownAsync()
    {
        var skipped = false;
        var card = new NoteCard(L.F("机器人 %d 秒后出动整理桌面", (int)Countdown.TotalSeconds), L.P("倒数结束后开始整理，这次不想整理可以跳过"),
            NoteLead.Robot, L.P("跳过"), () => skipped = true, null, NoteCard.TrayWidth, 8) { Ring = 1 };
        var (x, y, width, height) = DesktopIcons.PrimaryWorkArea();
        var scale = RobotWindow.SystemScale;
        double cardWidth = NoteCard.TrayWidth * scale, cardHeight = NoteCard.NoteHeight * scale, gap = 12 * scale;
        // The card sits in the bottom-right corner of the primary work area with a 12-pixel gap,
        // all converted to desktop pixels with the system scale.
        var window = new RobotWindow(new Box(x + width - cardWidth - gap, y + height - cardHeight - gap, cardWidth, cardHeight), clickThrough: false);
        window.Stage.Children.Add(card);
        var clock = Stopwatch.StartNew();
        while (!skipped && clock.Elapsed < Countdown)
        {
            // Ring and title follow elapsed time, not loop count: at 5.2 s the ring is about 0.65
            // and the title reads ceiling(9.8) = 10.
            card.Ring = 1 - clock.Elapsed / Countdown;
            card.Title = L.F("机器人 %d 秒后出动整理桌面", (int)Math.Ceiling((Countdown - clock.Elapsed).TotalSeconds));
            await Task.Delay(100);
        }
        window.Close();
        return !skipped;
    }
}
