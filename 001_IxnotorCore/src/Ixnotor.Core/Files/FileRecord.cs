using Ixnotor.Core.Models;

namespace Ixnotor.Core.Files;

/// <summary>
/// A file as the indexer knows it, at the moment it was seen. Plain immutable
/// data on purpose: it stays detached from <c>FileInfo</c> and never holds a
/// handle on anything.
/// </summary>
public sealed record FileRecord
{
    /// <summary>
    /// Generated fresh for every new record. Stable identity across rescans
    /// (matching a file to the same file seen last time) is not the record's
    /// concern.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Full path, normalized to a canonical Windows form.</summary>
    public required string Path { get; init; }

    /// <summary>File name including extension.</summary>
    public required string Name { get; init; }

    /// <summary>Extension without the leading dot, e.g. <c>png</c>. Empty for extensionless files.</summary>
    public required string Extension { get; init; }

    /// <summary>Category the extension maps to at scan time.</summary>
    public required FileCategory Category { get; init; }

    /// <summary>Size in bytes. MB is a display-time conversion, see <see cref="SizeInMB"/>.</summary>
    public long ByteSize { get; init; }

    /// <summary>Last-write time.</summary>
    public DateTimeOffset ModifiedAt { get; init; }

    /// <summary>
    /// Creation time, or null when it is not known.
    /// </summary>
    public DateTimeOffset? CreatedAt { get; init; }

    /// <summary>When the file entered its current folder, unlike <see cref="CreatedAt"/> which reports the birth date. Null when it can't be determined.</summary>
    public DateTimeOffset? AddedAt { get; init; }

    /// <summary>Best arrival estimate available — falls back to birth time, then last modified, if there's no separate record of when the file landed in its current folder.</summary>
    public DateTimeOffset ArrivalDate => AddedAt ?? CreatedAt ?? ModifiedAt;

    /// <summary>
    /// The folder this file was indexed from — the path the user picked.
    /// Same normalization as <see cref="Path"/>.
    /// </summary>
    public required string FolderPath { get; init; }

    /// <summary>
    /// Whatever originally fetched the file into the folder. Null when no
    /// source could be determined.
    /// </summary>
    public string? SourceApplication { get; init; }

    /// <summary>
    /// The file's Finder tag names. Empty when the file has none.
    /// </summary>
    public IReadOnlyList<string> FinderTags { get; init; } = [];

    /// <summary>
    /// Where this file sits relative to a project, if anywhere — see
    /// <see cref="Files.ProjectContext"/>, and
    /// <see cref="ProjectContext.RequiresRuleProtection"/> for the actual gate
    /// applied to rules. A record that never sets this keeps
    /// <see cref="ProjectContext.None"/>.
    /// </summary>
    public ProjectContext ProjectContext { get; init; } = ProjectContext.None;

    /// <summary>Computed, not stored: ByteSize / 1,048,576.</summary>
    public double SizeInMB => ByteSize / 1_048_576.0;

    /// <summary>
    /// Convenience for callers (tests especially) that just want a record at a
    /// path without stating each field individually — derives <see cref="Name"/>
    /// and <see cref="Extension"/> from the path itself, and defaults everything
    /// else to "nothing interesting" (the Unix epoch when no modification time is
    /// given) rather than making each caller pass values it doesn't care about.
    /// </summary>
    public static FileRecord At(
        string path,
        string folderPath,
        FileCategory category,
        long byteSize = 0,
        DateTimeOffset? modifiedAt = null) => new()
        {
            Path = WindowsPath.Normalize(path),
            Name = WindowsPath.GetFileName(path),
            Extension = WindowsPath.GetExtension(path),
            Category = category,
            ByteSize = byteSize,
            ModifiedAt = modifiedAt ?? DateTimeOffset.UnixEpoch,
            FolderPath = WindowsPath.Normalize(folderPath),
        };
}
