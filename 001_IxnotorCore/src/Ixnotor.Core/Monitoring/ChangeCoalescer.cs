using Ixnotor.Core.Files;

namespace Ixnotor.Core.Monitoring;

/// <summary>
/// A normalized coalesced path plus the still-watched root whose rule set should handle it.
/// </summary>
/// <param name="Path">The file's normalized full path.</param>
/// <param name="WatchedFolder">The still-watched root whose rule set should handle the change.</param>
/// <param name="Kind">Which filesystem change produced the entry.</param>
public sealed record FileChangeCandidate(string Path, string WatchedFolder, FileChangeKind Kind);

/// <summary>
/// Coalesces filesystem callbacks by normalized path, so a burst of notifications for one file
/// becomes a single candidate. <see cref="Drain"/> returns candidates in a stable alphabetical
/// order rather than filesystem enumeration order.
/// </summary>
public sealed class ChangeCoalescer
{
	/// <summary>
	/// Keys go through WindowsPath.Comparer, so any spellings that comparer treats as equal share
	/// one entry, and the later callback replaces the earlier one.
	/// </summary>
	private readonly Dictionary<string, FileChangeCandidate> _pending = new(WindowsPath.Comparer);
	private readonly Lock _lock = new();

	/// <summary>Adds or overwrites one change entry. Removed entries are dropped up front because a path gone before its callback runs has nothing to read.</summary>
	/// <param name="path">The path the filesystem callback reported.</param>
	/// <param name="watchedFolder">The watched root whose rule set should handle this change.</param>
	/// <param name="kind">Which filesystem change was reported.</param>
	public void Add(string path, string watchedFolder, FileChangeKind kind)
	{
		// A removal does not clear an entry that is already pending, so a file that was created
		// and then removed is still drained with its earlier kind.
		if (kind == FileChangeKind.Removed)
		{
			return;
		}
		var normalized = WindowsPath.Normalize(path);
		lock (_lock)
		{
			// Last write wins for both kind and watched folder, e.g. Created followed by Changed
			// drains as Changed.
			_pending[normalized] = new FileChangeCandidate(
				normalized, WindowsPath.Normalize(watchedFolder), kind);
		}
	}

	/// <summary>How many distinct paths are currently pending.</summary>
	public int Count
	{
		get
		{
			lock (_lock)
			{
				return _pending.Count;
			}
		}
	}

	/// <summary>Takes every pending entry as one alphabetically ordered batch and resets the list, so rule priority and logs follow display order rather than filesystem or hash order.</summary>
	/// <returns>The drained candidates, ordered by full path with ordinal, case-insensitive comparison.</returns>
	public IReadOnlyList<FileChangeCandidate> Drain()
	{
		lock (_lock)
		{
			// ToList copies the entries before the Clear below; a lazy query would enumerate the
			// emptied dictionary and return nothing. Sorting uses OrdinalIgnoreCase, not the key
			// comparer.
			var candidates = _pending.Values
				.OrderBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
				.ToList();
			// Clearing under the same lock as the copy means an Add that races with Drain lands
			// whole in either this batch or the next, never in neither.
			_pending.Clear();
			return candidates;
		}
	}

	/// <summary>Discards everything pending without evaluating it, used when a watcher's monitoring is switched off.</summary>
	public void Clear()
	{
		lock (_lock)
		{
			_pending.Clear();
		}
	}
}

/// <summary>
/// A short-lived ledger of paths this process just evaluated, so the filesystem's own
/// notification for a file's arrival doesn't re-run its rules a second time moments later.
/// Entries stop counting once the lookback has passed, so a file the user genuinely rewrites
/// later re-evaluates instead of being mistaken for the same arrival.
/// </summary>
/// <remarks>
/// Size-bounded and pruned opportunistically on each <see cref="Record"/> rather than by a
/// separate background timer.
/// </remarks>
public sealed class RecentEvaluationCache
{
	private readonly TimeProvider _clock;
	private readonly TimeSpan _lookback;
	private readonly TimeSpan _pruneRetention;
	private readonly TimeSpan _pruneInterval;
	private readonly Dictionary<string, DateTimeOffset> _dates;
	private readonly int _maximumCount;
	private DateTimeOffset _lastPruned;

	/// <summary>How many paths are currently recorded, including expired entries not yet pruned.</summary>
	public int Count => _dates.Count;

	/// <summary>Builds an empty cache. The defaults are an eight-second lookback, a thirty-second retention and a ten-second pruning cadence.</summary>
	/// <param name="clock">The time source, injectable so tests can drive expiry deterministically instead of waiting on the wall clock.</param>
	/// <param name="lookback">How long a recorded path stays eligible for suppression.</param>
	/// <param name="pruneRetention">How old an entry must be before a pruning pass removes it.</param>
	/// <param name="pruneInterval">Minimum time between opportunistic pruning passes.</param>
	/// <param name="maximumCount">Upper bound on stored entries before the oldest-recorded ones are evicted, independent of time.</param>
	public RecentEvaluationCache(
		TimeProvider? clock = null,
		TimeSpan? lookback = null,
		TimeSpan? pruneRetention = null,
		TimeSpan? pruneInterval = null,
		int maximumCount = 10_000)
	{
		_clock = clock ?? TimeProvider.System;
		_lookback = lookback ?? TimeSpan.FromSeconds(8);
		_pruneRetention = pruneRetention ?? TimeSpan.FromSeconds(30);
		_pruneInterval = pruneInterval ?? TimeSpan.FromSeconds(10);
		// MinValue makes the first Record always run a pruning pass.
		_lastPruned = DateTimeOffset.MinValue;
		_maximumCount = maximumCount;
		_dates = new Dictionary<string, DateTimeOffset>(WindowsPath.Comparer);
	}

	/// <summary>Whether this process recorded that it evaluated <paramref name="path"/> within the lookback window.</summary>
	/// <param name="path">The arrival's full path.</param>
	/// <returns>True while the recorded timestamp is still younger than the lookback; an expired entry is removed as a side effect and reports false.</returns>
	public bool Contains(string path)
	{
		var normalized = WindowsPath.Normalize(path);
		if (!_dates.TryGetValue(normalized, out var recorded))
		{
			return false;
		}
		// The comparison is strict. With the 8-second default, an entry recorded at t=0 suppresses
		// up to t=7.999s and no longer at exactly t=8s.
		if (_clock.GetUtcNow() - recorded < _lookback)
		{
			return true;
		}
		// Contains mutates the cache, so checking a path can shrink Count.
		_dates.Remove(normalized);
		return false;
	}

	/// <summary>Records that <paramref name="path"/> was just evaluated now, then opportunistically prunes.</summary>
	/// <param name="path">The evaluated file's full path.</param>
	public void Record(string path)
	{
		var now = _clock.GetUtcNow();
		_dates[WindowsPath.Normalize(path)] = now;

		// Pruning is skipped only while the interval hasn't elapsed and the cache is within
		// capacity; exceeding capacity forces a pass early.
		if (now - _lastPruned < _pruneInterval && _dates.Count <= _maximumCount)
		{
			return;
		}
		// Entries older than the lookback but younger than the retention stay stored yet already
		// report false from Contains. The keys are copied first because the dictionary can't be
		// modified while it is enumerated.
		foreach (var key in _dates
			.Where(pair => now - pair.Value >= _pruneRetention)
			.Select(pair => pair.Key)
			.ToList())
		{
			_dates.Remove(key);
		}
		_lastPruned = now;

		// Example: with a 10,000 maximum and 10,003 entries left after the retention pass, the 3
		// oldest-recorded entries are evicted.
		var overflow = _dates.Count - _maximumCount;
		if (overflow <= 0)
		{
			return;
		}
		// Equal timestamps keep dictionary enumeration order, because OrderBy is stable.
		foreach (var key in _dates
			.OrderBy(pair => pair.Value)
			.Take(overflow)
			.Select(pair => pair.Key)
			.ToList())
		{
			_dates.Remove(key);
		}
	}

	/// <summary>Empties the cache, used when monitoring is switched off so stale evaluations from a prior session can't suppress a later run.</summary>
	public void Clear() => _dates.Clear();
}

/// <summary>
/// Absorbs the filesystem's own trailing notification for a file this process just moved or
/// rewrote itself. Unlike <see cref="RecentEvaluationCache"/>, a move's destination event can
/// arrive after callers assume the move is done, so <see cref="End"/> keeps each path
/// suppressed for a short hold after work finishes rather than releasing it the instant its
/// own counter hits zero. While <see cref="IsScanning"/> is set, held paths stay suppressed
/// even after their hold has elapsed.
/// </summary>
public sealed class SelfEventSuppressor
{
	private readonly TimeProvider _clock;
	private readonly TimeSpan _hold;
	private readonly Dictionary<string, int> _active;
	private readonly Dictionary<string, DateTimeOffset> _releaseAt;
	private readonly Lock _lock;

	/// <summary>Builds an empty suppressor. The default hold is five seconds.</summary>
	/// <param name="clock">The time source, injectable so tests can drive expiry deterministically.</param>
	/// <param name="hold">How long a path stays suppressed after its work ends.</param>
	public SelfEventSuppressor(TimeProvider? clock = null, TimeSpan? hold = null)
	{
		_clock = clock ?? TimeProvider.System;
		_hold = hold ?? TimeSpan.FromSeconds(5);
		IsScanning = false;
		_active = new Dictionary<string, int>(WindowsPath.Comparer);
		_releaseAt = new Dictionary<string, DateTimeOffset>(WindowsPath.Comparer);
		_lock = new Lock();
	}

	/// <summary>Whether a scan is currently running; while true, every path with a release hold stays suppressed.</summary>
	public bool IsScanning { get; set; }

	/// <summary>Marks every path about to be touched by this process's own work as suppressed, before the work starts.</summary>
	/// <remarks>
	/// Callers know only an action's *source* path up front: a move's destination (possibly
	/// suffixed on collision) is discovered afterward. <see cref="End"/> folds each such path
	/// into the same release-hold set even when it was never passed to <see cref="Begin"/>, so
	/// only the starting set here needs to be exact.
	/// </remarks>
	/// <param name="paths">Paths an in-flight action is about to create, move or rewrite.</param>
	public void Begin(IEnumerable<string> paths)
	{
		lock (_lock)
		{
			foreach (var path in paths.Select(WindowsPath.Normalize))
			{
				// This is a reference count: each Begin for a path needs a matching End before the
				// path stops being active.
				_active[path] = _active.GetValueOrDefault(path) + 1;
			}
		}
	}

	/// <summary>Marks every path the work touched as released, subject to the hold-off described above. Called from a <c>finally</c> so even a partially-failed action releases what it did finish.</summary>
	/// <param name="paths">The same source paths passed to <see cref="Begin"/> at the start.</param>
	/// <param name="finalPaths">Where each of those paths actually ended up — a move's (possibly suffixed) destination.</param>
	public void End(IEnumerable<string> paths, IEnumerable<string>? finalPaths = null)
	{
		// The deadline is computed once, so every path in this call shares the same release time.
		var releaseAt = _clock.GetUtcNow() + _hold;
		lock (_lock)
		{
			foreach (var path in paths.Select(WindowsPath.Normalize))
			{
				if (_active.TryGetValue(path, out var count))
				{
					// A path that was never Begin-ed skips this block and only receives a hold.
					if (count <= 1)
					{
						_active.Remove(path);
					}
					else
					{
						_active[path] = count - 1;
					}
				}
				// Recorded even when the path was never Begin-ed.
				_releaseAt[path] = releaseAt;
			}
			// Final paths only ever get holds, never active counts. A null argument is treated as
			// empty.
			foreach (var path in (finalPaths ?? []).Select(WindowsPath.Normalize))
			{
				_releaseAt[path] = releaseAt;
			}
		}
	}

	/// <summary>Whether <paramref name="path"/> is currently being touched by this process's own work, or was within the release hold-off of finishing one.</summary>
	/// <param name="path">The path an incoming notification carries.</param>
	/// <returns>True while the path is held — its own work is still running, its release hold hasn't elapsed yet, or a scan is running; an expired hold entry is dropped and reports false.</returns>
	public bool IsSuppressed(string path)
	{
		var normalized = WindowsPath.Normalize(path);
		lock (_lock)
		{
			// An outstanding Begin suppresses the path regardless of the clock or the scanning
			// flag.
			if (_active.ContainsKey(normalized))
			{
				return true;
			}
			if (!_releaseAt.TryGetValue(normalized, out var releaseAt))
			{
				return false;
			}
			// The comparison is strict. With the 5-second default, End at t=0 suppresses until
			// just before t=5s. While scanning, an expired hold is neither reported false nor
			// removed.
			if (_clock.GetUtcNow() < releaseAt || IsScanning)
			{
				return true;
			}
			// This is the only place a hold entry is removed.
			_releaseAt.Remove(normalized);
			return false;
		}
	}
}
