/*
 * Walks folders on disk and turns each file the classifier accepts into a FileRecord tagged with
 * the project that contains it. Scan recurses through ScanDirectory, and Record builds a single
 * record on demand. Both resolve the enclosing project through ProjectContextFor, which asks
 * VerdictFor about the folders above the root and then each folder from the root down to the
 * file's directory. Project verdicts and git-tracked file sets are cached per instance and cleared
 * only at the start of each Scan, so Record calls made between scans reuse what was stored
 * earlier. DiskFolderProbe answers the detector's questions about one folder by reading it from
 * disk.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Ixnotor.Core.Files;

namespace Ixnotor.Platform.Files;

public sealed class FileScanner
{
    /// <summary>
    /// Upper bound passed to ProjectDetector.Ancestors when looking above the scan root; defaults
    /// to the normalized user profile folder.
    /// </summary>
    private readonly string _ancestorCeiling;
    /// <summary>
    /// Folders that must never count as projects; it is invoked on every uncached verdict, but
    /// excluded results are cached like any other.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>> _notProjects;
    /// <summary>
    /// Keyed by "position|directory" because one folder can get different verdicts inside the root
    /// than at or above it.
    /// </summary>
    private readonly Dictionary<string, ProjectVerdict> _projectMarkerCache = new(WindowsPath.Comparer);
    /// <summary>
    /// A null value means the project root has no .git entry or git failed; the null is cached so
    /// git is not run again for that root.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>?> _gitTrackedCache = new(WindowsPath.Comparer);

    public FileScanner(
        string? ancestorCeiling = null,
        Func<IReadOnlyCollection<string>>? notProjects = null)
    {
        _ancestorCeiling = WindowsPath.Normalize(ancestorCeiling ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        _notProjects = notProjects ?? (() => Array.Empty<string>());
    }

    public IReadOnlyList<FileRecord> Scan(
        string folder,
        bool includesSubfolders = false,
        int limit = int.MaxValue,
        CancellationToken cancellationToken = default,
        Action<string, int>? walking = null,
        bool includesSourceApplication = true)
    {
        // Clearing both caches lets each scan see disk changes made since the previous one.
        _projectMarkerCache.Clear();
        _gitTrackedCache.Clear();
        var root = WindowsPath.Normalize(Path.GetFullPath(folder));
        var records = new List<FileRecord>();
        // A missing folder yields an empty list rather than an exception.
        if (!Directory.Exists(root)) return records;
        // Every recursion level appends to the same list, and the limit is checked against its
        // Count.
        ScanDirectory(root, root, includesSubfolders, includesSourceApplication, limit, records, cancellationToken, walking);
        return records;
    }

    public FileRecord? Record(string path, string watchedFolder)
    {
        var file = new FileInfo(path);
        // Missing files and entries that ShouldSkipEntry rejects give null, not a record.
        if (!file.Exists || ShouldSkipEntry(file.Attributes)) return null;
        var root = WindowsPath.Normalize(Path.GetFullPath(watchedFolder));
        // The project is resolved from the file's own directory, relative to the watched root.
        var project = ProjectContextFor(WindowsPath.GetDirectoryName(WindowsPath.Normalize(file.FullName)), root);
        return MakeRecord(file, root, WithGitStatus(project, file.FullName));
    }

    private void ScanDirectory(
        string directory,
        string root,
        bool includesSubfolders,
        bool includesSourceApplication,
        int limit,
        List<FileRecord> records,
        CancellationToken cancellationToken,
        Action<string, int>? walking)
    {
        // Checked on entry so recursion stops as soon as the limit is reached or cancellation is
        // requested.
        if (cancellationToken.IsCancellationRequested || records.Count >= limit) return;
        IEnumerable<FileSystemInfo> entries;
        try
        {
            // AttributesToSkip is None so hidden and system entries still come back and
            // ShouldSkipEntry decides. A directory that cannot be opened is skipped silently.
            entries = new DirectoryInfo(directory)
                .EnumerateFileSystemInfos("*", new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.None,
                    RecurseSubdirectories = false,
                    ReturnSpecialDirectories = false
                });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return;
        }

        // Resolved once per directory and reused for every file in it.
        var project = ProjectContextFor(directory, root);
        walking?.Invoke(directory, records.Count);
        foreach (var entry in entries)
        {
            // Progress is reported on entering each directory, and again whenever the running
            // count sits on a non-zero multiple of 200 inside a large one.
            if (walking is not null && records.Count > 0 && records.Count % 200 == 0)
                walking(directory, records.Count);
            if (cancellationToken.IsCancellationRequested || records.Count >= limit) return;
            FileAttributes attributes;
            // An entry deleted since enumeration can throw here; it is skipped.
            try { attributes = entry.Attributes; }
            catch (IOException) { continue; }
            if (ShouldSkipEntry(attributes)) continue;

            if (entry is DirectoryInfo directoryInfo)
            {
                // The name check first runs with no project information, as a cheap filter before
                // the child's project context is worked out.
                if (!includesSubfolders || FileClassifier.ShouldSkipDirectory(directoryInfo.Name, null)) continue;
                var child = WindowsPath.Normalize(directoryInfo.FullName);
                var childProject = ProjectContextFor(child, root);
                // Build artifacts inside a Project are noise even when the folder name is not known.
                if (childProject.IsBuildArtifact || FileClassifier.ShouldSkipDirectory(directoryInfo.Name, childProject.IsInProject)) continue;
                ScanDirectory(child, root, includesSubfolders, includesSourceApplication, limit, records, cancellationToken, walking);
            }
            else if (entry is FileInfo file)
            {
                // Inclusion depends on both the lowercased extension and the directory's project
                // context.
                if (!FileClassifier.ShouldIncludeFile(WindowsPath.GetExtension(file.Name).ToLowerInvariant(), project))
                    continue;
                records.Add(MakeRecord(file, root, WithGitStatus(project, file.FullName), includesSourceApplication));
            }
        }
    }

    /// <summary>
    /// Passing false for includesSourceApplication skips reading the Zone.Identifier stream
    /// entirely.
    /// </summary>
    private static FileRecord MakeRecord(FileInfo file, string root, ProjectContext project, bool includesSourceApplication = true)
    {
        var extension = WindowsPath.GetExtension(file.Name).ToLowerInvariant();
        return new FileRecord
        {
            Path = WindowsPath.Normalize(file.FullName),
            Name = file.Name,
            Extension = extension,
            Category = FileClassifier.Category(extension),
            ByteSize = file.Length,
            ModifiedAt = file.LastWriteTimeUtc,
            CreatedAt = file.CreationTimeUtc,
            FolderPath = root,
            // A Project file's Zone.Identifier is download provenance (where the Archive came from),
            // not an authoring signal.
            SourceApplication = project.IsInProject || !includesSourceApplication ? null : ZoneIdentifier.SourceUrl(file.FullName),
            ProjectContext = project
        };
    }

    /// <summary>
    /// Rejects hidden or system entries, cloud placeholders that are online only, and directories
    /// that are reparse points, so recursion never follows directory links. Reparse-point files are
    /// kept.
    /// </summary>
    public static bool ShouldSkipEntry(FileAttributes attributes) =>
        (attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0 ||
        CloudFiles.IsOnlineOnly(attributes) ||
        ((attributes & FileAttributes.ReparsePoint) != 0 && (attributes & FileAttributes.Directory) != 0);

    private ProjectContext ProjectContextFor(string directory, string root)
    {
        // Only paths strictly below the root count as Inside. The root itself and everything above
        // it count as RootOrAbove.
        var position = (string path) =>
            !WindowsPath.AreEqual(path, root) && WindowsPath.IsSameOrInside(path, root)
                ? ProjectPosition.Inside
                : ProjectPosition.RootOrAbove;
        // The ancestor list is reversed and placed ahead of the root-down chain, and the first
        // match in that combined order wins.
        var ancestors = ProjectDetector.Ancestors(root, _ancestorCeiling).Reverse().ToList();
        var descendants = new List<string>();
        // Climbs from the directory up to the root, stopping at the root or at a path whose parent
        // is empty or itself. Example: root C:\w and directory C:\w\a\b collect C:\w\a\b, C:\w\a,
        // C:\w, which the reversal below turns root-first. A directory outside the root collects
        // nothing.
        for (var current = WindowsPath.Normalize(directory); WindowsPath.IsSameOrInside(current, root); current = WindowsPath.GetDirectoryName(current))
        {
            descendants.Add(current);
            if (WindowsPath.AreEqual(current, root)) break;
            var parent = WindowsPath.GetDirectoryName(current);
            if (parent.Length == 0 || WindowsPath.AreEqual(parent, current)) break;
        }
        descendants.Reverse();

        var candidates = ancestors.Concat(descendants).ToList();
        // The first candidate judged a Project becomes the anchor, so an outer project shadows any
        // nested one.
        var anchorDirectory = candidates.FirstOrDefault(path => VerdictFor(path, position(path)) == ProjectVerdict.Project);
        if (anchorDirectory is null)
        {
            // With no project, the first Uncertain folder is still reported through
            // UncertainFolderPath on an otherwise empty context.
            var safeguardDirectory = candidates.FirstOrDefault(path => VerdictFor(path, position(path)) == ProjectVerdict.Uncertain);
            return safeguardDirectory is not null ? ProjectContext.None with { UncertainFolderPath = safeguardDirectory } : ProjectContext.None;
        }
        // Build-artifact status is judged relative to the anchor, not the scan root.
        return new ProjectContext(true, anchorDirectory, FileClassifier.IsInsideBuildArtifact(directory, anchorDirectory), null);
    }

    private ProjectVerdict VerdictFor(string directory, ProjectPosition position)
    {
        // Example key: "Inside|C:\w\a".
        var key = $"{position}|{directory}";
        if (_projectMarkerCache.TryGetValue(key, out var cached)) return cached;
        var verdict = _notProjects().Any(path => WindowsPath.AreEqual(path, directory))
            ? ProjectVerdict.None
            : ProjectDetector.Verdict(new DiskFolderProbe(directory), position);
        _projectMarkerCache[key] = verdict;
        return verdict;
    }

    /// <summary>
    /// Shares the verdict cache with scans and always asks with the RootOrAbove position.
    /// </summary>
    public bool IsProjectDirectory(string directory) =>
        VerdictFor(WindowsPath.Normalize(directory), ProjectPosition.RootOrAbove) == ProjectVerdict.Project;

    private ProjectContext WithGitStatus(ProjectContext project, string filePath)
    {
        // Git is consulted only for contexts that require rule protection and have a known root.
        if (!project.RequiresRuleProtection || project.ProjectRootPath is null) return project;
        var root = project.ProjectRootPath;
        if (!_gitTrackedCache.TryGetValue(root, out var tracked))
        {
            // A .git entry can be a folder or a file, so both are checked.
            tracked = Directory.Exists(Path.Combine(root, ".git")) || File.Exists(Path.Combine(root, ".git"))
                ? GitTrackedFiles(root)
                : null;
            _gitTrackedCache[root] = tracked;
        }
        if (tracked is null) return project;

        // Strips the root and one separator, then switches to forward slashes to match git's
        // output. Example: root C:\w\p and file C:\w\p\src\a.cs give "src/a.cs", matched
        // case-insensitively.
        var relative = WindowsPath.Normalize(filePath)[(root.TrimEnd('\\').Length + 1)..].Replace('\\', '/');
        return project with { IsGitTracked = tracked.Contains(relative) };
    }

    private static HashSet<string>? GitTrackedFiles(string projectRoot)
    {
        try
        {
            // -z makes git emit NUL-separated paths without quoting.
            using var process = Process.Start(new ProcessStartInfo("git", ["-C", projectRoot, "ls-files", "-z"])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process is null) return null;
            // Both pipes are drained asynchronously so a full buffer cannot stall git while
            // WaitForExit waits.
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            // After five seconds git is killed, and the null result is cached for that root.
            if (!process.WaitForExit(TimeSpan.FromSeconds(5)))
            {
                try { process.Kill(); } catch (InvalidOperationException) { }
                return null;
            }
            return process.ExitCode == 0
                ? new HashSet<string>(output.Result.Split('\0', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase)
                : null;
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or InvalidOperationException)
        {
            // Start failures, such as git not being installed, leave the project without git
            // status.
            return null;
        }
    }

}

/// <summary>Reads the one folder a probe is asked about, from disk.</summary>
internal sealed class DiskFolderProbe(string directory) : IProjectFolderProbe
{
    /// <summary>
    /// Names are read lazily, once per probe instance.
    /// </summary>
    private IReadOnlyList<string>? _names;

    public IReadOnlyList<string> VisibleNames => _names ??= ReadNames();

    public bool Exists(string relativePath)
    {
        // Relative paths may use forward slashes; they are converted before combining.
        var full = Path.Combine(directory, relativePath.Replace('/', '\\'));
        return File.Exists(full) || Directory.Exists(full);
    }

    public bool IsDirectory(string name) => Directory.Exists(Path.Combine(directory, name));

    /// <summary>
    /// Returns up to the requested number of bytes decoded as UTF-8. Shorter files give what
    /// exists, and unreadable ones give null.
    /// </summary>
    public string? ReadPrefix(string name, int bytes)
    {
        try
        {
            using var stream = File.OpenRead(Path.Combine(directory, name));
            var buffer = new byte[bytes];
            var read = stream.ReadAtLeast(buffer, bytes, throwOnEndOfStream: false);
            return System.Text.Encoding.UTF8.GetString(buffer, 0, read);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private List<string> ReadNames()
    {
        try
        {
            // Names starting with a dot and entries ShouldSkipEntry rejects are left out;
            // enumeration errors give an empty list.
            return new DirectoryInfo(directory)
                .EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None })
                .Where(entry => !entry.Name.StartsWith('.') && !FileScanner.ShouldSkipEntry(entry.Attributes))
                .Select(entry => entry.Name)
                .ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
