/*
 * Turns file system notifications under watched folders into batches of settled FileRecords. Each
 * event that is not suppressed goes into one shared ChangeCoalescer and restarts a single debounce
 * delay shared by all folders. After a quiet period, pending paths are drained, filtered against
 * the suppressor and the recent-evaluation cache, and polled until their size and modified time
 * stop changing. The results are raised together through FilesReady, while a watcher error raises
 * RescanNeeded for its root.
 */
using System.IO;
using Ixnotor.Core.Files;
using Ixnotor.Core.Monitoring;

namespace Ixnotor.Platform.Files;

public sealed class FolderWatcher : IDisposable
{
    private readonly FileScanner _scanner;
    private readonly SelfEventSuppressor _suppressor;
    private readonly RecentEvaluationCache _recent;
    private readonly TimeSpan _debounce;
    private readonly TimeSpan _stabilityInterval;
    private readonly ChangeCoalescer _coalescer = new();
    /// <summary>
    /// Keyed by normalized root and guarded by _lock, as is the debounce source.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(WindowsPath.Comparer);
    private readonly Lock _lock = new();
    private CancellationTokenSource? _debounceDelay;

    public event Action<IReadOnlyList<FileRecord>>? FilesReady;
    public event Action<string>? RescanNeeded;

    public FolderWatcher(
        FileScanner scanner,
        SelfEventSuppressor suppressor,
        RecentEvaluationCache? recent = null,
        TimeSpan? debounce = null,
        TimeSpan? stabilityInterval = null)
    {
        _scanner = scanner;
        _suppressor = suppressor;
        _recent = recent ?? new RecentEvaluationCache();
        _debounce = debounce ?? TimeSpan.FromSeconds(1.5);
        _stabilityInterval = stabilityInterval ?? TimeSpan.FromMilliseconds(450);
    }

    public void Watch(string folder, bool includesSubfolders)
    {
        var root = WindowsPath.Normalize(Path.GetFullPath(folder));
        // Watching a folder again replaces its old watcher.
        Unwatch(root);
        var watcher = new FileSystemWatcher(root)
        {
            IncludeSubdirectories = includesSubfolders,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            InternalBufferSize = 64 * 1024
        };
        watcher.Created += (_, args) => Enqueue(args.FullPath, root, FileChangeKind.Created);
        watcher.Changed += (_, args) => Enqueue(args.FullPath, root, FileChangeKind.Changed);
        watcher.Renamed += (_, args) => Enqueue(args.FullPath, root, FileChangeKind.Renamed);
        watcher.Error += (_, _) => RescanNeeded?.Invoke(root);
        watcher.EnableRaisingEvents = true;
        lock (_lock) _watchers[root] = watcher;
    }

    public void Unwatch(string folder)
    {
        var key = WindowsPath.Normalize(folder);
        lock (_lock)
        {
            if (_watchers.Remove(key, out var watcher)) watcher.Dispose();
        }
    }

    public IReadOnlyCollection<string> WatchedFolders
    {
        get { lock (_lock) return _watchers.Keys.ToList(); }
    }

    private void Enqueue(string path, string root, FileChangeKind kind)
    {
        if (_suppressor.IsSuppressed(path)) return;
        _coalescer.Add(path, root, kind);
        CancellationTokenSource delay;
        // Cancelling the previous delay restarts the quiet period on every event, so only the last
        // pending flush runs.
        lock (_lock) { _debounceDelay?.Cancel(); _debounceDelay = delay = new CancellationTokenSource(); }
        _ = FlushAfterQuietPeriod(delay.Token);
    }

    private async Task FlushAfterQuietPeriod(CancellationToken token)
    {
        try { await Task.Delay(_debounce, token).ConfigureAwait(false); }
        catch (TaskCanceledException) { return; }

        var stable = new List<FileRecord>();
        foreach (var candidate in _coalescer.Drain())
        {
            if (_suppressor.IsSuppressed(candidate.Path) || _recent.Contains(candidate.Path)) continue;
            var record = await StableRecord(candidate.Path, candidate.WatchedFolder).ConfigureAwait(false);
            // Checked again because the stability polling can take over two seconds.
            if (record is null || _suppressor.IsSuppressed(record.Path)) continue;
            // Marking the path lets later repeat events for it be skipped while the cache still
            // holds it.
            _recent.Record(record.Path);
            stable.Add(record);
        }
        if (stable.Count > 0) FilesReady?.Invoke(stable);
    }

    private async Task<FileRecord?> StableRecord(string path, string watchedFolder)
    {
        (long Size, DateTimeOffset Modified)? previous = null;
        FileRecord? latest = null;
        // Takes up to five looks, one interval apart, and returns once two consecutive readable
        // looks match. Example: sizes 100, 200, 200 return on the third look. A file that never
        // settles returns its last readable record, and a vanished file returns null.
        for (var look = 0; look < 5; look++)
        {
            var current = _scanner.Record(path, watchedFolder);
            if (current is not null)
            {
                latest = current;
                var snapshot = (current.ByteSize, current.ModifiedAt);
                if (previous == snapshot) return current;
                previous = snapshot;
            }
            else if (!File.Exists(path)) return null;
            await Task.Delay(_stabilityInterval).ConfigureAwait(false);
        }
        return latest;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Cancelling stops any pending flush before the watchers go away.
            _debounceDelay?.Cancel();
            foreach (var watcher in _watchers.Values) watcher.Dispose();
            _watchers.Clear();
        }
    }
}
