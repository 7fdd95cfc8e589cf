/*
 * Immutable bundle of roots, folder lists, ignore set, optional installer inspector and clock;
 * only Roots is required, and the rest default to empty sets or the current time.
 */
namespace Ixnotor.Core.Files;

public sealed record LeftoverGuards
{
    public required IReadOnlyList<string> Roots { get; init; }
    public IReadOnlyList<string> KeptFolders { get; init; } = [];
    public IReadOnlyList<string> UpcomingDestinations { get; init; } = [];
    public IReadOnlySet<string> Ignored { get; init; } = new HashSet<string>();
    public IReadOnlyList<string> OpenRoots { get; init; } = [];

    /// <summary>Folders emptied during the current tidy pass.</summary>
    public IReadOnlySet<string> EmptiedByTidy { get; init; } =
        new HashSet<string>(WindowsPath.Comparer);

    public IInstallerInspector? Installers { get; init; }

    /// <summary>
    /// Read once when the record is built, so every reader of one record sees the same moment.
    /// </summary>
    public DateTimeOffset Now { get; init; } = DateTimeOffset.UtcNow;
}
