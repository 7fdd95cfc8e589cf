/*
 * Keeps true/false outcomes of byte comparisons under string keys in one process-wide concurrent
 * dictionary. Result returns null on a miss so that a cached false stays distinct from a miss, and
 * Store empties the whole cache once the limit is reached.
 */
using System.Collections.Concurrent;

namespace Ixnotor.Core.Files;

/// <summary>
/// 一个上限严格的缓存——<b>只给字节比对要用</b>。这里只存布尔**结果**，不存文件内容。
///
/// 这里**没有淘汰逻辑**——上限满了就整个清掉、从头缓存。
/// </summary>
public sealed class ByteComparisonCache
{
    /// <summary>共用的那一份。</summary>
    public static readonly ByteComparisonCache Shared = new();

    private readonly ConcurrentDictionary<string, bool> _results;
    private int _limit;

    /// <summary>缓存必须装得下一轮的全部比较，默认上限 2000 条。</summary>
    public ByteComparisonCache(int limit = 2000)
    {
        _limit = limit;
        _results = new ConcurrentDictionary<string, bool>();
    }

    /// <summary>取缓存；没缓存返回 null（而非 false——false 是个有效结果）。</summary>
    public bool? Result(string key) => _results.TryGetValue(key, out var cached) ? cached : null;

    public void Store(string key, bool value)
    {
        // With the default limit of 2000, a store made while 2000 entries are held empties the
        // cache and leaves only the new entry.
        if (_results.Count >= _limit)
            _results.Clear();                     // 上限严格——满了整个清掉
        _results[key] = value;
    }
}
