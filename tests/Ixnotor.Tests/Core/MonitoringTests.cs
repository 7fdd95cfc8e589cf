/*
 * Tests the two pieces between raw folder events and planning. The coalescer merges a burst of
 * events into one drained entry per file. The suppressor hides paths the app is moving itself, for
 * a hold period. A fake clock drives that hold, so time moves only when the test moves it.
 */
using Ixnotor.Core.Files;
using Ixnotor.Core.Monitoring;
using Xunit;

namespace Ixnotor.Tests.Core;

// FolderWatcher feeds the coalescer; IxnotorSession wraps its own moves in the suppressor.
public class MonitoringTests
{
    /// <summary>
    /// A frozen clock: the suppressor sees time pass only when a test advances Now.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void A_burst_of_events_for_one_file_drains_once_in_path_order()
    {
        var coalescer = new ChangeCoalescer();
        coalescer.Add(@"C:\D\b.pdf", @"C:\D", FileChangeKind.Created);
        // This is the same file as the first entry, written with a different case, forward slashes
        // and a trailing separator on the folder. It merges into one entry, and the later kind and
        // spelling win.
        coalescer.Add(@"c:/D/B.pdf", @"C:\D\", FileChangeKind.Changed);
        coalescer.Add(@"C:\D\a.pdf", @"C:\D", FileChangeKind.Renamed);
        // A removal does not come out of the drain at all.
        coalescer.Add(@"C:\D\gone.pdf", @"C:\D", FileChangeKind.Removed);

        var drained = coalescer.Drain();

        // Drained entries are ordered by path, so a.pdf, added last, comes before B.pdf.
        Assert.Equal([("a.pdf", FileChangeKind.Renamed), ("B.pdf", FileChangeKind.Changed)],
            drained.Select(candidate => (WindowsPath.GetFileName(candidate.Path), candidate.Kind)));
        // The folder written with a trailing separator is normalized to the same watched folder as
        // the others.
        Assert.All(drained, candidate => Assert.Equal(@"C:\D", candidate.WatchedFolder));
        // Drain empties the coalescer, so a second drain returns nothing.
        Assert.Empty(coalescer.Drain());
    }

    [Fact]
    public void Own_moves_are_not_seen_again_until_the_hold_runs_out()
    {
        var clock = new Clock();
        var suppressor = new SelfEventSuppressor(clock, TimeSpan.FromSeconds(5));

        suppressor.Begin([@"C:\D\a.pdf"]);
        // Paths are matched case-insensitively.
        Assert.True(suppressor.IsSuppressed(@"c:\d\A.PDF"));
        suppressor.End([@"C:\D\a.pdf"], [@"C:\D\Docs\a-1.pdf"]);
        // Four seconds after End is inside the five-second hold, so the new destination is still
        // hidden.
        clock.Now += TimeSpan.FromSeconds(4);
        Assert.True(suppressor.IsSuppressed(@"C:\D\Docs\a-1.pdf"));
        // At six seconds past End the hold has run out for both the source and the destination.
        clock.Now += TimeSpan.FromSeconds(2);
        Assert.False(suppressor.IsSuppressed(@"C:\D\a.pdf"));
        Assert.False(suppressor.IsSuppressed(@"C:\D\Docs\a-1.pdf"));
    }
}
