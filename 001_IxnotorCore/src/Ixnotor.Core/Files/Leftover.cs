namespace Ixnotor.Core.Files;

/// <summary>
/// Something left behind in a scanned folder and never cleaned
/// up. What kind it is is <see cref="Kind"/>'s business, not a name in
/// <see cref="Path"/> for anything reading this to guess from.
/// </summary>
/// <param name="RootPath">The scan root that led here.</param>
public sealed record Leftover(
    LeftoverKind Kind,
    string Path,
    string RootPath,
    long ByteSize,
    DateTimeOffset? ModifiedAt)
{
    /// <summary>
    /// Stable across resumptions so the app never counts the same
    /// leftover twice: the normalized path, upper-cased.
    /// </summary>
    public string Id => WindowsPath.Normalize(Path).ToUpperInvariant();

    /// <summary>
    /// Trimming trailing separators first keeps a folder leftover from getting an empty name, so
    /// "C:\Temp\Cache\" yields "Cache".
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'));

    /// <summary>
    /// Optional details, null when unknown. Id never reads them, so filling them in later doesn't
    /// change which leftover this is.
    /// </summary>
    public string? OriginalPath { get; init; }
    public string? AppName { get; init; }
    public string? AppVersion { get; init; }
    public string? ExtractedPath { get; init; }
}
