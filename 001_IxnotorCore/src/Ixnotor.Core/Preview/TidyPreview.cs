/*
 * Turns organization plans into preview scenes, one per watched folder. Build gives each plan to
 * the deepest folder that contains its source. MakePreview drops blocked and protected plans and
 * groups the rest by destination folder, or by action when the file stays put. MakeStage then
 * condenses the sorted groups into at most four tiles and sixteen sample chips. Merged rebuilds
 * one scene from several, and StableHash gives each chip a seed taken only from its lower-cased
 * path.
 */
using System.Globalization;
using System.Text;
using Ixnotor.Core.Files;
using Ixnotor.Core.Models;
using Ixnotor.Core.Rules;

namespace Ixnotor.Core.Preview;

/// <summary>
/// A read-only sandbox over one folder's proposed plans, grouped by destination and shown
/// on a capped stage of tiles, so any number of plans always fits one scene. The demo
/// stack runs off Chips while every number reads the full Plans.
/// </summary>
public sealed record TidyPreview(
    string FolderPath,
    string FolderName,
    IReadOnlyList<string> SourceFolders,
    IReadOnlyList<OrganizationPlan> Plans,
    int ProtectedCount,
    IReadOnlyList<TidyPreview.Group> Groups,
    IReadOnlyList<TidyPreview.Tile> Tiles,
    IReadOnlyList<TidyPreview.Chip> Chips)
{
    /// <summary>
    /// Tile cap: past this many groups, the first MaxTiles - 1 groups keep their own tiles and
    /// every smaller group shares the last one.
    /// </summary>
    public const int MaxTiles = 4;
    /// <summary>
    /// Chip cap: every tile keeps at least one chip and there are at most MaxTiles tiles, so the
    /// trimming in MakeStage can always get down to this limit.
    /// </summary>
    public const int MaxChips = 16;

    /// <summary>
    /// Project roots whose files the project context blocks from the plans' actions.
    /// </summary>
    public IReadOnlyList<string> ProtectedProjects { get; init; } = [];

    /// <summary>
    /// Project folders the context could not attribute with certainty and holds back unattended actions from.
    /// </summary>
    public IReadOnlyList<string> UncertainFolders { get; init; } = [];

    /// <summary>Plans the sandbox can offer (blocked and protected ones are left out).</summary>
    public int Count => Plans.Count;

    /// <summary>A copy of the scene with the chips cleared.</summary>
    public TidyPreview Settled() => this with { Chips = [] };

    /// <summary>
    /// Returns one scene per folder that owns at least one plan; folders that own none get no
    /// scene. Count only covers offered plans, so a folder whose plans are all blocked still
    /// appears but sorts last.
    /// </summary>
    public static IReadOnlyList<TidyPreview> Build(
        IEnumerable<OrganizationPlan> plans,
        IEnumerable<string> folders,
        Func<int, string> otherTileName,
        Func<RuleActionKind, string> actionName,
        Func<OrganizationPlan, bool>? isProtected = null)
    {
        // Normalizing once lets the dictionary keys and the OwningFolder checks compare paths in
        // the same form.
        var allFolders = folders.Select(WindowsPath.Normalize).ToList();
        var byFolder = new Dictionary<string, List<OrganizationPlan>>(WindowsPath.Comparer);
        foreach (var plan in plans)
        {
            var owner = OwningFolder(plan.SourcePath, allFolders);
            // A plan whose source lies outside every folder, or is itself a folder root, is
            // dropped without any count.
            if (owner is null)
            {
                continue;
            }

            if (!byFolder.TryGetValue(owner, out var bucket))
            {
                bucket = [];
                byFolder[owner] = bucket;
            }

            bucket.Add(plan);
        }

        return byFolder
            .Select(pair => MakePreview(pair.Key, pair.Value, otherTileName, actionName, isProtected))
            .OrderByDescending(preview => preview.Count)
            .ThenBy(preview => preview.FolderPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// One scene for selections that span more than one watched folder: the member
    /// folders' plans merge and group by destination, and group names shared by two
    /// groups gain their folder name as a suffix. Null when there are no previews.
    /// </summary>
    public static TidyPreview? Merged(IReadOnlyList<TidyPreview> previews, Func<int, string> otherTileName)
    {
        if (previews.Count == 0)
        {
            return null;
        }

        // A single scene comes back unchanged, with no name suffixes and its own stage.
        if (previews.Count == 1)
        {
            return previews[0];
        }

        // Keeps the order in which keys were first seen; SortGroups uses a stable OrderBy, so ties
        // of size and name keep this order.
        var keyOrder = new List<string>();
        var plansByKey = new Dictionary<string, List<OrganizationPlan>>(WindowsPath.Comparer);
        var nameByKey = new Dictionary<string, (string Name, string Folder)>(WindowsPath.Comparer);
        foreach (var preview in previews)
        {
            foreach (var group in preview.Groups)
            {
                // The same destination key from two folders merges into one group. Its name and
                // folder label come from the first preview that had it.
                if (!plansByKey.TryGetValue(group.Key, out var plans))
                {
                    plans = [];
                    plansByKey[group.Key] = plans;
                    keyOrder.Add(group.Key);
                    nameByKey[group.Key] = (group.Name, preview.FolderName);
                }

                plans.AddRange(group.Plans);
            }
        }

        // Counts keys per display name. Example: two different destinations both named "Archive"
        // from folders Inbox and Desktop become "Archive · Inbox" and "Archive · Desktop". Action
        // groups share one "action:" key across folders, so they merge instead of getting a
        // suffix.
        var nameCounts = keyOrder.GroupBy(key => nameByKey[key].Name).ToDictionary(group => group.Key, group => group.Count());
        var groups = SortGroups(keyOrder.Select(key =>
        {
            var (name, folder) = nameByKey[key];
            return new Group(key, nameCounts[name] > 1 ? $"{name} · {folder}" : name, plansByKey[key]);
        }));
        // The stage is rebuilt from the merged groups, so the tile and chip caps apply to the
        // whole selection.
        var (tiles, chips) = MakeStage(groups, otherTileName);
        // FolderPath is the first scene's; when the scenes come from Build, that is the folder
        // with the most offered plans.
        return new TidyPreview(
            previews[0].FolderPath,
            string.Join(", ", previews.Select(preview => preview.FolderName)),
            previews.SelectMany(preview => preview.SourceFolders).ToList(),
            previews.SelectMany(preview => preview.Plans).ToList(),
            previews.Sum(preview => preview.ProtectedCount),
            groups,
            tiles,
            chips)
        {
            ProtectedProjects = Unique(previews.SelectMany(preview => preview.ProtectedProjects)),
            UncertainFolders = Unique(previews.SelectMany(preview => preview.UncertainFolders)),
        };
    }

    /// <summary>The scene for one folder's plans; blocked and protected plans are counted but left out; <see cref="Merged"/> combines a multi-selection's scenes.</summary>
    public static TidyPreview MakePreview(
        string folderPath,
        IReadOnlyList<OrganizationPlan> folderPlans,
        Func<int, string> otherTileName,
        Func<RuleActionKind, string> actionName,
        Func<OrganizationPlan, bool>? isProtected = null)
    {
        // With isProtected null, the null-conditional yields null, which is not true, so only
        // blocked plans are filtered out.
        var offered = folderPlans.Where(plan => !plan.IsExecutionBlocked && isProtected?.Invoke(plan) != true).ToList();
        var groups = MakeGroups(offered, folderPath, actionName);
        var (tiles, chips) = MakeStage(groups, otherTileName);
        var name = WindowsPath.GetFileName(folderPath);
        // ProtectedProjects reads every plan in the folder, including filtered ones.
        // UncertainFolders reads only the offered plans.
        return new TidyPreview(
            folderPath,
            name.Length == 0 ? folderPath : name,
            [folderPath],
            offered,
            folderPlans.Count - offered.Count,
            groups,
            tiles,
            chips)
        {
            ProtectedProjects = Unique(folderPlans
                .Where(plan => plan.File.ProjectContext.Blocks(plan.ActionKind, plan.Rule?.AllowsProjectFiles ?? false)
                               && plan.File.ProjectContext.ProjectRootPath is not null)
                .Select(plan => plan.File.ProjectContext.ProjectRootPath!)),
            UncertainFolders = Unique(offered
                .Where(plan => plan.File.ProjectContext.HoldsBackUnattended(plan.ActionKind))
                .Select(plan => plan.File.ProjectContext.UncertainFolderPath!)),
        };
    }

    /// <summary>
    /// Removes duplicates under WindowsPath.Comparer and keeps each path's first occurrence in
    /// order.
    /// </summary>
    private static List<string> Unique(IEnumerable<string> paths) => paths.Distinct(WindowsPath.Comparer).ToList();

    /// <summary>The deepest root containing the path (descendants beat ancestors).</summary>
    public static string? OwningFolder(string path, IEnumerable<string> roots) =>
        roots.Where(root => WindowsPath.IsSameOrInside(path, root) && !WindowsPath.AreEqual(path, root))
            .OrderByDescending(root => root.Length)
            .FirstOrDefault();

    /// <summary>
    /// Groups are keyed with WindowsPath.Comparer, so destination paths that the comparer treats as
    /// equal share one group.
    /// </summary>
    private static List<Group> MakeGroups(
        IReadOnlyList<OrganizationPlan> plans,
        string folderPath,
        Func<RuleActionKind, string> actionName)
    {
        var keyOrder = new List<string>();
        var names = new Dictionary<string, string>(WindowsPath.Comparer);
        var members = new Dictionary<string, List<OrganizationPlan>>(WindowsPath.Comparer);
        foreach (var plan in plans)
        {
            var (key, name) = GroupIdentity(plan, folderPath, actionName);
            if (!members.TryGetValue(key, out var list))
            {
                list = [];
                members[key] = list;
                keyOrder.Add(key);
                names[key] = name;
            }

            list.Add(plan);
        }

        return SortGroups(keyOrder.Select(key => new Group(key, names[key], members[key])));
    }

    /// <summary>Largest groups first, then by name.</summary>
    private static List<Group> SortGroups(IEnumerable<Group> groups) =>
        groups.OrderByDescending(group => group.Plans.Count)
            .ThenBy(group => group.Name, StringComparer.Create(CultureInfo.CurrentCulture, CompareOptions.IgnoreCase))
            .ToList();

    /// <summary>Groups by where plans land; plans that stay in their source folder group by action instead.</summary>
    private static (string Key, string Name) GroupIdentity(
        OrganizationPlan plan,
        string folderPath,
        Func<RuleActionKind, string> actionName)
    {
        var sourceParent = WindowsPath.GetDirectoryName(plan.SourcePath);
        var destParent = WindowsPath.GetDirectoryName(plan.DestinationPath);
        // Only these four actions put the file in another place; every other action always groups
        // by its action name.
        var landsSomewhere = plan.ActionKind is RuleActionKind.MoveToFolder or RuleActionKind.CopyToFolder or RuleActionKind.ArchiveToFolder or RuleActionKind.CompressToArchive;
        // A move or copy whose destination parent equals the source parent is grouped by action as
        // well.
        if (landsSomewhere && !WindowsPath.AreEqual(sourceParent, destParent))
        {
            return (WindowsPath.Normalize(destParent), DisplayName(destParent, folderPath));
        }

        // The "action:" prefix keeps action keys apart from the path keys built just above.
        return ($"action:{RawValueEnumConverter<RuleActionKind>.Raw(plan.ActionKind)}", actionName(plan.ActionKind));
    }

    /// <summary>A destination shown relative to the sorted folder, or by its last two parts when it lies outside.</summary>
    public static string DisplayName(string directory, string folderPath)
    {
        // Example: folder C:\Work\Inbox with destination C:\Work\Inbox\Images\Raw gives "Images /
        // Raw". Destination D:\Sorted\Photos lies outside, so the drive part is dropped and the
        // last two parts give "Sorted / Photos".
        var path = WindowsPath.Normalize(directory).Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var source = WindowsPath.Normalize(folderPath).Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // The prefix test compares parts ordinally and ignores case. A destination equal to the
        // folder itself is not longer than it, so it takes the last-two-parts branch.
        var relative = path.Length > source.Length && path.Take(source.Length).SequenceEqual(source, StringComparer.OrdinalIgnoreCase)
            ? path[source.Length..]
            : path.Where(part => !part.EndsWith(':')).TakeLast(2).ToArray();
        // An empty result, such as a bare drive, falls back to the directory's file name.
        return relative.Length == 0 ? WindowsPath.GetFileName(directory) : string.Join(" / ", relative);
    }

    /// <summary>Stacks up to <see cref="MaxChips"/> demo chips proportional to each group's size; with more groups the smallest tiles merge into an "other folders" tile.</summary>
    private static (List<Tile> Tiles, List<Chip> Chips) MakeStage(
        IReadOnlyList<Group> groups,
        Func<int, string> otherTileName)
    {
        if (groups.Count == 0)
        {
            return ([], []);
        }

        List<(string Name, IReadOnlyList<OrganizationPlan> Plans, int MergedGroupCount)> tileEntries;
        if (groups.Count <= MaxTiles)
        {
            tileEntries = groups.Select(group => (group.Name, group.Plans, 1)).ToList();
        }
        else
        {
            // Example: groups of 10, 5, 3, 2 and 1 plans make tiles of 10, 5 and 3, plus an
            // "other" tile of 3 plans built with otherTileName(2).
            tileEntries = groups.Take(MaxTiles - 1).Select(group => (group.Name, group.Plans, 1)).ToList();
            var rest = groups.Skip(MaxTiles - 1).ToList();
            tileEntries.Add((otherTileName(rest.Count), rest.SelectMany(group => group.Plans).ToList(), rest.Count));
        }

        var tiles = tileEntries.Select(entry => new Tile(entry.Name, entry.Plans.Count, entry.MergedGroupCount)).ToList();

        // Max(1, …) guards the division, although every tile is built from at least one plan.
        var total = Math.Max(1, tileEntries.Sum(entry => entry.Plans.Count));
        // Each tile gets its proportional share of the chips, rounded half away from zero. The
        // share is at least one and never more than the tile has plans. Example: tiles of 100, 1,
        // 1 and 1 get 16, 1, 1 and 1, which adds up to 19.
        var share = tileEntries.Select(entry => Math.Min(entry.Plans.Count, Math.Max(1, (int)Math.Round((double)entry.Plans.Count / total * MaxChips, MidpointRounding.AwayFromZero)))).ToArray();
        // Removes one chip at a time from the largest share until the total fits. In the example
        // the 16 drops to 13.
        while (share.Sum() > MaxChips)
        {
            var largest = Array.IndexOf(share, share.Max());
            if (share[largest] <= 1)
            {
                break;
            }

            share[largest]--;
        }

        var perTile = tileEntries.Select((entry, tile) => Enumerable.Range(0, share[tile]).Select(k =>
        {
            // Picks evenly spaced plans: for 10 plans and 4 chips, k * 10 / 4 gives indices 0, 2,
            // 5 and 7.
            var plan = entry.Plans[Math.Min(entry.Plans.Count - 1, k * entry.Plans.Count / share[tile])];
            var path = WindowsPath.Normalize(plan.SourcePath);
            // The seed hashes the lower-cased path, so paths that differ only in case get the same
            // seed.
            return new Chip(path, WindowsPath.GetFileName(path), path, IconFor(plan.File), tile, StableHash(path.ToLowerInvariant()));
        }).ToList()).ToList();
        var chips = new List<Chip>();
        // Deals chips round-robin, level by level: each tile gives its first chip, then its
        // second, and so on. Each tile's list holds exactly its share, so the loop ends once all
        // chips are placed.
        for (var level = 0; chips.Count < share.Sum(); level++)
        {
            foreach (var tileChips in perTile.Where(tileChips => level < tileChips.Count))
            {
                chips.Add(tileChips[level]);
            }
        }

        return (tiles, chips);
    }

    /// <summary>FNV-1a, so the demo stack alternates file types deterministically.</summary>
    public static ulong StableHash(string text)
    {
        const ulong offsetBasis = 14695981039346656037;
        const ulong prime = 1099511628211;
        var hash = offsetBasis;
        // Hashes the UTF-8 bytes, so the result does not depend on how strings are stored in
        // memory. Each byte is XORed in and then multiplied, with overflow wrapping in the default
        // unchecked context.
        foreach (var value in Encoding.UTF8.GetBytes(text))
        {
            hash ^= value;
            hash *= prime;
        }

        return hash;
    }

    /// <summary>Deterministic value in [0, 1) from a seed (splitmix64 finalizer).</summary>
    public static double UnitValue(ulong seed)
    {
        // Adding the constant first means a zero seed still gets mixed.
        var z = seed + 0x9E3779B97F4A7C15;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
        // Keeps the top 53 bits and divides by 2^53, so the result fills a double's mantissa and
        // stays below 1.
        return ((z ^ (z >> 31)) >> 11) / (double)(1UL << 53);
    }

    /// <summary>
    /// The extension checks run first, so installers and PDFs override their category icon. The
    /// patterns carry no leading dot, so they match only an Extension written without one.
    /// </summary>
    public static string IconFor(FileRecord file) => file.Extension.ToLowerInvariant() switch
    {
        "exe" or "msi" or "dmg" or "pkg" or "iso" or "msix" or "appx" => "package",
        "pdf" => "file-type-pdf",
        _ => file.Category switch
        {
            FileCategory.Documents => "file-text",
            FileCategory.Images => "photo",
            FileCategory.Videos => "movie",
            FileCategory.Audio => "music",
            FileCategory.Archives => "file-zip",
            _ => "file",
        },
    };

    /// <summary>
    /// Key is either a normalized destination path or an "action:" key.
    /// </summary>
    public sealed record Group(string Key, string Name, IReadOnlyList<OrganizationPlan> Plans);

    /// <summary>
    /// MergedGroupCount is 1 for a tile with a single group, and the number of groups folded in for
    /// the "other" tile.
    /// </summary>
    public sealed record Tile(string Name, int Count, int MergedGroupCount);

    /// <summary>
    /// Tile is an index into Tiles. Id and Path both hold the normalized source path.
    /// </summary>
    public sealed record Chip(string Id, string Name, string Path, string Icon, int Tile, ulong Seed);
}
