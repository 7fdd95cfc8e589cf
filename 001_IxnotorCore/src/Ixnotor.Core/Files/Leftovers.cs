/*
 * Derives cleanup candidates from a scanned file list and from the folders directly under each
 * root: empty folders, byte-identical copies with copy-style names, zip files whose contents
 * already sit extracted beside them, and .msi installers that an inspector reports as installed.
 * Find runs the four finders in turn, drops repeated Ids and drops anything whose parent folder is
 * less than a day old. StillValid reruns the same per-item check on each earlier result before
 * anything is acted on. All checks share one LeftoverGuards value for roots, kept and ignored
 * paths and the current time, and files count only after a minute without modification.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Ixnotor.Core.Rules;

namespace Ixnotor.Core.Files;

/// <summary>
/// 掃描結果再進一步推導的「軟體殘留」：兩份一模一樣的檔（第二份其實是複本）、解出來的壓縮檔、裝完的安裝程式，
/// 長時間空了的資料夾。只找出項目，從不寫進磁碟。
/// </summary>
public static partial class Leftovers
{
    /// <summary>
    /// Minimum folder age, used both for a candidate empty folder's own creation time and for the
    /// parent folder tested by InNewFolder.
    /// </summary>
    public static readonly TimeSpan FolderGracePeriod = TimeSpan.FromHours(24);
    /// <summary>
    /// A file modified less than this long before guards.Now is treated as still being written, and
    /// SettledFile rejects it.
    /// </summary>
    public static readonly TimeSpan FileSettlePeriod = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Depth limit for nested empty subfolders: with the candidate at depth 0, only subfolders at
    /// depths 1 to 3 are looked into.
    /// </summary>
    public const int EmptyDepthLimit = 4;
    /// <summary>
    /// Total number of entries IsEmptyFolder may visit across the whole recursion before it gives
    /// up and reports the folder as not empty.
    /// </summary>
    public const int EmptyEntryBudget = 64;

    /// <summary>
    /// Raw attribute bits, used only in masks; CloudOnly combines them with Offline so placeholders
    /// and offline files can be excluded in a single test.
    /// </summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;
    public const FileAttributes CloudOnly = FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess;

    /// <summary>
    /// Files that may sit in a folder without making it count as non-empty; names are matched
    /// without regard to case.
    /// </summary>
    private static readonly HashSet<string> Housekeeping = new(StringComparer.OrdinalIgnoreCase) { "Thumbs.db", ".DS_Store" };

    public static IReadOnlyList<Leftover> Find(IReadOnlyList<FileRecord> files, LeftoverGuards guards, ByteComparisonCache? cache = null, CancellationToken cancellationToken = default)
    {
        // With no cache supplied, byte comparison results are remembered in the shared cache
        // across calls.
        cache ??= ByteComparisonCache.Shared;
        var all = new List<Leftover>();
        all.AddRange(EmptyFolders(guards, cancellationToken));
        all.AddRange(DuplicateCopies(files, guards, cache, cancellationToken));
        all.AddRange(ExtractedArchives(files, guards, cancellationToken));
        all.AddRange(InstalledInstallers(files, guards, cancellationToken));
        // Each finder returns an empty list once cancellation is seen, so a late cancel could
        // leave a partial mix; discarding everything avoids returning it.
        if (cancellationToken.IsCancellationRequested) return [];
        var seen = new HashSet<string>();
        // The first item with a given Id wins, so empty folders take precedence over later kinds.
        // For an empty folder the parent tested is the root itself, so every item under a root
        // created in the last 24 hours is dropped.
        return all.Where(item => seen.Add(item.Id) && !InNewFolder(item.Path, guards.Now)).ToList();
    }

    /// <summary>
    /// 所在資料夾建立不到 24 小時（可能還在下載、解壓或匯出）就算新的；讀不到資料夾資訊也當成新的。
    /// </summary>
    public static bool InNewFolder(string path, DateTimeOffset now)
    {
        // Trailing separators are trimmed first so a folder path yields its parent rather than
        // itself.
        var directory = Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A path with no parent, such as a drive root, is never considered new.
        if (string.IsNullOrEmpty(directory)) return false;
        try
        {
            // A missing parent is not treated as new; the per-kind checks decide what happens to
            // such items.
            if (!Directory.Exists(directory)) return false;
            // Example: a folder created 10 hours before now gives 10 h < 24 h, so it is new.
            return now - new DateTimeOffset(Directory.GetCreationTimeUtc(directory), TimeSpan.Zero) < FolderGracePeriod;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // An unreadable parent counts as new, which keeps its items out of the results.
            return true;
        }
    }

    /// <summary>根目錄底下建立超過 24 小時、現在是空的資料夾（Thumbs.db、.DS_Store 不算內容）。</summary>
    public static IReadOnlyList<Leftover> EmptyFolders(LeftoverGuards guards, CancellationToken cancellationToken = default)
    {
        var found = new List<Leftover>();
        foreach (var root in guards.Roots)
        {
            if (cancellationToken.IsCancellationRequested) return [];
            IEnumerable<string> folders;
            // Only direct children of each root are candidates; the listing is materialised so
            // enumeration errors surface inside this try, and an unreadable root is skipped.
            try { folders = Directory.EnumerateDirectories(root).ToList(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { continue; }
            foreach (var folder in folders)
            {
                var leftover = EmptyFolder(folder, root, guards);
                if (leftover is not null) found.Add(leftover);
            }
        }
        // Results are sorted by display name, ignoring case, in the current culture.
        return found.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static Leftover? EmptyFolder(string path, string root, LeftoverGuards guards)
    {
        var normalized = WindowsPath.Normalize(path);
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Only a direct child of the given root qualifies. Dot-named folders are skipped, and so
        // is any path in the ignored set, which is keyed by the upper-cased normalized path.
        if (!WindowsPath.AreEqual(Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "", root)
            || name.StartsWith('.')
            || guards.Ignored.Contains(normalized.ToUpperInvariant()))
            return null;
        // Any root, kept folder or upcoming destination tested against this folder with
        // IsSameOrInside blocks it.
        foreach (var guarded in guards.Roots.Concat(guards.KeptFolders).Concat(guards.UpcomingDestinations))
        {
            if (WindowsPath.IsSameOrInside(guarded, normalized)) return null;
        }
        // The same test with the arguments reversed, so kept folders block in both directions.
        if (guards.KeptFolders.Any(kept => WindowsPath.IsSameOrInside(normalized, kept))) return null;

        DirectoryInfo directory;
        try
        {
            directory = new DirectoryInfo(path);
            if (!directory.Exists) return null;
            if ((directory.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint | RecallOnOpen | RecallOnDataAccess | CloudOnly)) != 0) return null; // 唯讀／隱藏／系統、接點／雲端佔位
            // The folder's own creation time must be at least 24 hours before guards.Now.
            if (guards.Now - new DateTimeOffset(directory.CreationTimeUtc, TimeSpan.Zero) < FolderGracePeriod) return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
        // 只看開放整理的根目錄，或本程式整理後清空的資料夾
        if (!guards.OpenRoots.Any(open => WindowsPath.AreEqual(open, root))
            && !guards.EmptiedByTidy.Any(emptied => WindowsPath.IsSameOrInside(emptied, normalized)))
            return null;
        // The budget is a fresh 64 for each candidate and is shared by reference across the
        // recursion.
        var budget = EmptyEntryBudget;
        if (!IsEmptyFolder(path, 0, ref budget)) return null;
        // Empty folders carry a size of 0 and use the folder's last write time.
        return new Leftover(LeftoverKind.EmptyFolder, path, root, 0, new DateTimeOffset(directory.LastWriteTimeUtc, TimeSpan.Zero));
    }

    private static bool IsEmptyFolder(string path, int depth, ref int budget)
    {
        IEnumerable<string> entries;
        // Any listing error makes the folder count as not empty.
        try { entries = Directory.EnumerateFileSystemEntries(path).ToList(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }

        foreach (var entry in entries)
        {
            // Every entry costs one unit of budget, including skipped housekeeping files. Example:
            // a folder holding 65 Thumbs.db-free empty subfolders fails at the 65th.
            if (--budget < 0) return false;
            var name = Path.GetFileName(entry);
            FileAttributes attributes;
            try { attributes = File.GetAttributes(entry); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
            var isDirectory = (attributes & FileAttributes.Directory) != 0;
            // Housekeeping files are skipped before any attribute test, so a hidden Thumbs.db
            // still does not count as content.
            if (!isDirectory && Housekeeping.Contains(name)) continue;
            // Any other file fails the test. A subfolder fails if it would reach depth 4, is
            // dot-named, or carries an excluded attribute; otherwise it must itself be empty,
            // recursively.
            if (!isDirectory || depth + 1 >= EmptyDepthLimit || name.StartsWith('.')
                || (attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint | RecallOnOpen | RecallOnDataAccess | CloudOnly)) != 0
                || !IsEmptyFolder(entry, depth + 1, ref budget)) return false;
        }
        return true;
    }

    /// <summary>副本檔名的字尾：「 (2)」「 2」「-2」「 copy」「 - 副本」等。</summary>
    [GeneratedRegex(@"^(.+?)(?: \(\d{1,3}\)| \d{1,3}|-\d{1,3}| (?:copy|副本|のコピー|복사본|kopie|copie|copia)(?: ?\d{1,3})?| - (?:copy|副本|コピー|복사본|kopie|copie|copia)(?: \(\d{1,3}\))?)$", RegexOptions.IgnoreCase)]
    private static partial Regex CopySuffix();

    /// <summary>去掉副檔名後的名稱若像「複本」，倒推原名；不像就回 null。</summary>
    public static string? OriginalName(string name)
    {
        // Only the last extension is set aside: "a.tar (2).gz" has stem "a.tar (2)".
        var extension = Path.GetExtension(name);
        var stem = extension.Length == 0 ? name : name[..^extension.Length];
        // The lazy first group with the anchored suffix leaves the whole suffix outside the name.
        // Examples: "report (2)" gives "report", "photo-12" gives "photo", "notes copy 3" gives
        // "notes".
        var match = CopySuffix().Match(stem);
        if (!match.Success) return null;
        var original = match.Groups[1].Value;
        // The extension is put back, so "report (2).pdf" maps to "report.pdf".
        return string.IsNullOrWhiteSpace(original) ? null : original + extension;
    }

    public static IReadOnlyList<Leftover> DuplicateCopies(IReadOnlyList<FileRecord> files, LeftoverGuards guards, ByteComparisonCache? cache = null, CancellationToken cancellationToken = default)
    {
        cache ??= ByteComparisonCache.Shared;
        // Only files lying directly in a root, with positive size and a non-temporary extension,
        // take part, both as copies and as originals.
        var candidates = TopLevel(files, guards)
            .Where(entry => entry.File.ByteSize > 0 && !Uncovered.TemporaryExtensions.Contains(entry.File.Extension))
            .ToList();
        // 用正規化後的完整路徑索引；同一路徑的後一筆會蓋掉前一筆
        var byPath = new Dictionary<string, FileRecord>(WindowsPath.Comparer);
        // Keys combine the file's directory with its Name, so the original is looked up in the
        // same root folder as the copy.
        foreach (var (file, directory) in candidates) byPath[WindowsPath.Combine(directory, file.Name)] = file;
        var found = new List<Leftover>();
        foreach (var (file, directory) in candidates)
        {
            if (cancellationToken.IsCancellationRequested) return [];
            var original = OriginalName(file.Name);
            if (original is null) continue;
            if (!byPath.TryGetValue(WindowsPath.Combine(directory, original), out var source)) continue;
            // A name that maps to itself is skipped, and a size mismatch rules out a match before
            // any bytes are read.
            if (WindowsPath.AreEqual(source.Path, file.Path) || source.ByteSize != file.ByteSize) continue;
            if (DuplicateCopy(file.Path, source.Path, directory, guards.Now, cache) is { } leftover) found.Add(leftover);
        }
        return found.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static Leftover? DuplicateCopy(string copy, string original, string root, DateTimeOffset now, ByteComparisonCache? cache)
    {
        // The copy must not be read-only, but the original may be; both must be settled and
        // non-empty.
        var settled = SettledFile(copy, now);
        var source = SettledFile(original, now, readOnlyAllowed: true);
        if (settled is null || source is null || settled.Value.Size != source.Value.Size) return null;
        // The key holds both paths, the size and both modification times, so a change to either
        // file forces a fresh comparison.
        var key = $"{copy}\0{original}\0{settled.Value.Size}\0{settled.Value.ModifiedAt.UtcTicks}\0{source.Value.ModifiedAt.UtcTicks}";
        bool same;
        if (cache?.Result(key) is { } cached) same = cached;
        else
        {
            // When reading fails, nothing is cached and no item is reported.
            if (SameBytes(copy, original) is not { } compared) return null;
            same = compared;
            cache?.Store(key, same);  // 只記「真的比完了」的結果
        }
        if (!same) return null;
        return new Leftover(LeftoverKind.DuplicateCopy, copy, root, settled.Value.Size, settled.Value.ModifiedAt) { OriginalPath = original };
    }

    public static bool? SameBytes(string a, string b)
    {
        try
        {
            // Buffer size 1 turns off FileStream's own buffering, since reads come in 1 MiB
            // chunks. The sharing flags let other processes keep the files open, or even delete
            // them.
            using var left = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
            using var right = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
            if (left.Length != right.Length) return false;
            var bufferA = new byte[1048576];
            var bufferB = new byte[1048576];
            while (true)
            {
                // ReadAtLeast fills the whole buffer unless the end is reached, so the two sides
                // stay aligned chunk by chunk.
                var count = left.ReadAtLeast(bufferA, bufferA.Length, throwOnEndOfStream: false);
                var other = right.ReadAtLeast(bufferB, bufferB.Length, throwOnEndOfStream: false);
                if (count != other) return false;
                // Both streams ending together with no mismatch seen means the contents are equal.
                if (count == 0) return true;
                if (!bufferA.AsSpan(0, count).SequenceEqual(bufferB.AsSpan(0, other))) return false;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    private sealed record ZipItem(string Path, long Size, DateTimeOffset ModifiedAt, bool IsDirectory);

    public static IReadOnlyList<Leftover> ExtractedArchives(IReadOnlyList<FileRecord> files, LeftoverGuards guards, CancellationToken cancellationToken = default)
    {
        var found = new List<Leftover>();
        foreach (var entry in TopLevel(files, guards).Where(entry => string.Equals(entry.File.Extension, "zip", StringComparison.OrdinalIgnoreCase)))
        {
            if (cancellationToken.IsCancellationRequested) return [];
            if (ExtractedArchive(entry.File.Path, entry.Root, guards.Now) is { } leftover) found.Add(leftover);
        }
        return found.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static Leftover? ExtractedArchive(string zip, string root, DateTimeOffset now)
    {
        if (SettledFile(zip, now) is not { } settled) return null;
        // An unreadable or rejected archive, an empty archive, or one holding only directory
        // entries gives no result.
        if (ZipItems(zip) is not { Count: > 0 } items || items.All(item => item.IsDirectory)) return null;
        var folder = Path.GetDirectoryName(zip)!;
        var stem = Path.GetFileNameWithoutExtension(zip);

        // 三種解壓慣例：解到與壓縮檔同名的資料夾、單一頂層資料夾直接解在旁邊、單一檔案直接解在旁邊。
        var candidates = new List<(string target, Func<string, string> relative)> { (Path.Combine(folder, stem), path => path) };
        // Example: "tool.zip" holding "tool-1.0/" and "tool-1.0/bin/x.exe" has the single top
        // "tool-1.0". Every entry starts with "tool-1.0/", so a second candidate is the folder
        // "tool-1.0" beside the zip, with that prefix stripped.
        var tops = items.Select(item => item.Path.Split('/')[0]).Distinct(StringComparer.Ordinal).ToList();
        if (tops.Count == 1 && items.All(item => item.Path.StartsWith(tops[0] + '/', StringComparison.Ordinal)))
            candidates.Add((Path.Combine(folder, tops[0]), path => path[(tops[0].Length + 1)..]));
        else if (items.Count == 1 && !items[0].IsDirectory)
            candidates.Add((Path.Combine(folder, items[0].Path), _ => ""));

        foreach (var (target, relative) in candidates)
        {
            // A target equal to the zip itself is skipped, for example a zip holding one file
            // named like the zip. The first candidate whose every entry matches on disk wins.
            if (WindowsPath.AreEqual(target, zip) || !items.All(item => Matches(item, target, relative(item.Path)))) continue;
            return new Leftover(LeftoverKind.ExtractedArchive, zip, root, settled.Size, settled.ModifiedAt) { ExtractedPath = target };
        }
        return null;
    }

    private static bool Matches(ZipItem item, string target, string relative)
    {
        // An empty relative path means the entry is the target itself, such as the top directory
        // entry or a single extracted file.
        var path = relative.Length == 0 ? target : Path.Combine(target, relative.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
        try
        {
            if (item.IsDirectory) return Directory.Exists(path);
            var file = new FileInfo(path);
            if (!file.Exists || file.Length != item.Size) return false;
            var difference = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero) - item.ModifiedAt;
            // Files must match in size and in last write time to within two seconds.
            return Math.Abs(difference.TotalSeconds) <= 2;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    private static List<ZipItem>? ZipItems(string zip)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            var items = new List<ZipItem>();
            foreach (var entry in archive.Entries)
            {
                // Backslashes are normalized so separators and prefixes can be tested uniformly.
                var fullName = entry.FullName.Replace('\\', '/');
                var basename = fullName.TrimEnd('/').Split('/')[^1];
                // macOS metadata entries under "__MACOSX/" and "._" files are ignored, since they
                // are not expected on disk.
                if (fullName.StartsWith("__MACOSX/", StringComparison.Ordinal) || basename.StartsWith("._", StringComparison.Ordinal)) continue;
                // A single empty, rooted, drive-qualified or ".." entry rejects the whole archive.
                if (fullName.Length == 0 || fullName.StartsWith('/') || fullName.Contains(':') || fullName.Split('/').Contains(".."))
                    return null; // 不安全的內容項目：拿不到完整清單就不判定
                items.Add(new ZipItem(fullName, entry.Length, entry.LastWriteTime, fullName.EndsWith('/')));
                // Archives with more than 20000 kept entries are rejected rather than checked.
                if (items.Count > 20000) return null;
            }
            return items;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { return null; }
    }

    /// <summary>根目錄上已經安裝過的 .msi 安裝檔，由安裝檢查器判定；沒有檢查器就不找。</summary>
    public static IReadOnlyList<Leftover> InstalledInstallers(IReadOnlyList<FileRecord> files, LeftoverGuards guards, CancellationToken cancellationToken = default)
    {
        var inspector = guards.Installers;
        if (inspector is null) return [];
        var found = new List<Leftover>();
        foreach (var entry in TopLevel(files, guards).Where(entry => string.Equals(entry.File.Extension, "msi", StringComparison.OrdinalIgnoreCase)))
        {
            if (cancellationToken.IsCancellationRequested) return [];
            if (InstalledInstaller(entry.File.Path, entry.Root, guards.Now, inspector) is { } leftover) found.Add(leftover);
        }
        return found.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static Leftover? InstalledInstaller(string installer, string root, DateTimeOffset now, IInstallerInspector inspector)
    {
        if (SettledFile(installer, now) is not { } settled) return null;
        // The inspector decides from the path, size and modification time; a null product means
        // not installed.
        var product = inspector.InstalledFor(installer, settled.Size, settled.ModifiedAt);
        if (product is null) return null;
        return new Leftover(LeftoverKind.InstalledInstaller, installer, root, settled.Size, settled.ModifiedAt)
        {
            AppName = product.Name,
            AppVersion = product.Version,
        };
    }

    /// <summary>
    /// 執行前再驗一次：用同樣的檢查重新判定，只留下現在仍然成立、大小與修改時間都沒變的項目。
    /// </summary>
    public static IReadOnlyList<Leftover> StillValid(IReadOnlyList<Leftover> items, LeftoverGuards guards)
        => items.Select<Leftover, Leftover?>(item =>
        {
            // This runs before the per-kind recheck and uses the current guards.Now, so the filter
            // from Find also applies again here.
            if (InNewFolder(item.Path, guards.Now)) return null;  // 剛建的資料夾裡的項目先不動
            var current = item.Kind switch
            {
                LeftoverKind.EmptyFolder => EmptyFolder(item.Path, item.RootPath, guards),
                LeftoverKind.DuplicateCopy => DuplicateCopy(item.Path, item.OriginalPath ?? "", item.RootPath, guards.Now, null),
                LeftoverKind.ExtractedArchive => ExtractedArchive(item.Path, item.RootPath, guards.Now),
                LeftoverKind.InstalledInstaller => guards.Installers is { } inspector ? InstalledInstaller(item.Path, item.RootPath, guards.Now, inspector) : null,
                _ => null,
            };
            if (current is null) return null;
            // 空資料夾不拿大小與修改時間去比
            var unchanged = item.Kind == LeftoverKind.EmptyFolder || (current.ByteSize == item.ByteSize && current.ModifiedAt == item.ModifiedAt);
            return unchanged ? current : null;
        }).OfType<Leftover>().ToList();

    private static IEnumerable<(FileRecord File, string Root)> TopLevel(IReadOnlyList<FileRecord> files, LeftoverGuards guards)
    {
        foreach (var file in files)
        {
            // Files in a project context and ignored paths are skipped; ignored entries are
            // matched as upper-cased normalized paths.
            if (file.ProjectContext.IsInProject || guards.Ignored.Contains(WindowsPath.Normalize(file.Path).ToUpperInvariant())) continue;
            var directory = WindowsPath.GetDirectoryName(file.Path);
            // Only files whose folder equals a root are kept, paired with the root string as it
            // appears in guards.
            var root = guards.Roots.FirstOrDefault(candidate => WindowsPath.AreEqual(candidate, directory));
            if (root is not null) yield return (file, root);
        }
    }

    private static (long Size, DateTimeOffset ModifiedAt)? SettledFile(string path, DateTimeOffset now, bool readOnlyAllowed = false)
    {
        try
        {
            var file = new FileInfo(path);
            // A missing or zero-length file never counts.
            if (!file.Exists || file.Length <= 0) return null;
            // Reparse points and cloud placeholders are always excluded; read-only files are
            // excluded unless the caller allows them.
            var excluded = FileAttributes.ReparsePoint | CloudOnly | (readOnlyAllowed ? 0 : FileAttributes.ReadOnly);
            if ((file.Attributes & excluded) != 0) return null;
            var modifiedAt = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero);
            // Example: a file modified 30 seconds before now is not yet settled, while one
            // modified 90 seconds before now is.
            return now - modifiedAt < FileSettlePeriod ? null : (file.Length, modifiedAt);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }
}
