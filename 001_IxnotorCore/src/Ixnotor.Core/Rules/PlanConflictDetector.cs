/*
 * Resolves destination collisions across a batch of organization plans, taken in the given order.
 * Resolve first rebases each plan onto wherever earlier plans leave its file. It then reserves
 * every destination it hands out, and either marks a colliding plan skipped or gives it a numbered
 * destination from UniqueDestination. Conflicts and IndexByPlanId are views over those outcomes.
 * Disk checks go only through the caller's pathExists delegate, alongside the in-memory reserved
 * set.
 */
using Ixnotor.Core.Files;
using Ixnotor.Core.Models;

namespace Ixnotor.Core.Rules;

/// <summary>
/// IsSkipped is true only when a conflict was found under the Skip strategy; otherwise Plan carries
/// the possibly renamed destination.
/// </summary>
public sealed record ConflictOutcome(OrganizationPlan Plan, PlanConflict? Conflict, bool IsSkipped);

public static class PlanConflictDetector
{
    public static bool AffectsDestination(RuleActionKind kind) =>
        kind is RuleActionKind.MoveToFolder
            or RuleActionKind.CopyToFolder
            or RuleActionKind.ArchiveToFolder
            or RuleActionKind.RenameWithDate
            or RuleActionKind.RenameWithTemplate
            or RuleActionKind.MoveToTrash;

    public static IReadOnlyList<ConflictOutcome> Resolve(IEnumerable<OrganizationPlan> plans, ConflictStrategy strategy, Func<string, bool> pathExists)
    {
        // Normalized destinations already given to earlier plans in this call, so a later plan
        // aiming at one of them conflicts even when nothing exists on disk yet.
        var reserved = new HashSet<string>(WindowsPath.Comparer);
        // Maps a file id to the path the file occupies after the last plan seen for it, so a
        // second plan on the same file starts from where the first one put it.
        var currentPaths = new Dictionary<Guid, string>();
        var outcomes = new List<ConflictOutcome>();
        foreach (var plan in plans)
        {
            var rebased = PlanProjection.Rebased(plan, currentPaths.GetValueOrDefault(plan.File.Id) ?? plan.SourcePath);
            if (!AffectsDestination(plan.ActionKind))
            {
                outcomes.Add(new ConflictOutcome(rebased, null, false));
                currentPaths[rebased.File.Id] = PlanProjection.OutputPath(rebased);
                continue;
            }

            var destination = rebased.DestinationPath;
            var conflict = ConflictIfAny(rebased, destination, reserved, pathExists);
            // Any strategy other than Skip falls through to renaming. A skipped plan reserves
            // nothing and leaves the file's tracked path as it was.
            if (conflict is not null && strategy == ConflictStrategy.Skip)
            {
                outcomes.Add(new ConflictOutcome(rebased, conflict, true));
                continue;
            }

            var unique = UniqueDestination(destination, reserved, pathExists);
            rebased = rebased with { DestinationPath = unique };
            // Reserving only after the name is chosen makes every later plan in the batch steer
            // around it.
            reserved.Add(WindowsPath.Normalize(unique));
            outcomes.Add(new ConflictOutcome(rebased, conflict, false));
            currentPaths[rebased.File.Id] = PlanProjection.OutputPath(rebased);
        }

        return outcomes;
    }

    public static IReadOnlyList<PlanConflict> Conflicts(IEnumerable<OrganizationPlan> plans, ConflictStrategy strategy, Func<string, bool> pathExists) =>
        [.. Resolve(plans, strategy, pathExists).Select(outcome => outcome.Conflict).OfType<PlanConflict>()];

    public static IReadOnlyDictionary<Guid, PlanConflict> IndexByPlanId(IEnumerable<PlanConflict> conflicts)
    {
        var index = new Dictionary<Guid, PlanConflict>();
        foreach (var conflict in conflicts)
        {
            // TryAdd keeps the first conflict for each plan id and drops any later one.
            index.TryAdd(conflict.PlanId, conflict);
        }

        return index;
    }

    public static string UniqueDestination(string path, IReadOnlySet<string> reserved, Func<string, bool> pathExists)
    {
        if (!pathExists(path) && !reserved.Contains(WindowsPath.Normalize(path)))
        {
            return path;
        }

        var directory = WindowsPath.GetDirectoryName(path);
        var fileName = WindowsPath.GetFileName(path);
        var stem = WindowsPath.GetFileNameWithoutExtension(fileName);
        var extension = WindowsPath.GetExtension(fileName);
        // Tries numbered names 1 through 999 in the same directory. After that it falls back to an
        // uppercase GUID prefixed to the original file name, which is not checked again.
        for (var number = 1; number <= 999; number++)
        {
            var candidate = WindowsPath.Combine(directory, extension.Length == 0 ? $"{stem}-{number}" : $"{stem}-{number}.{extension}");
            if (!pathExists(candidate) && !reserved.Contains(WindowsPath.Normalize(candidate)))
            {
                return candidate;
            }
        }

        return WindowsPath.Combine(directory, Guid.NewGuid().ToString().ToUpperInvariant() + "-" + fileName);
    }

    private static PlanConflict? ConflictIfAny(OrganizationPlan plan, string original, IReadOnlySet<string> reserved, Func<string, bool> pathExists)
    {
        var takenInPlan = reserved.Contains(WindowsPath.Normalize(original));
        var onDisk = pathExists(original);
        if (!takenInPlan && !onDisk)
        {
            return null;
        }

        // When both hold, existence on disk decides the kind. The suggested path matches what
        // Resolve then assigns, because reserved does not change in between.
        return new PlanConflict(plan.Id, plan.File.Name, original, UniqueDestination(original, reserved, pathExists), onDisk ? ConflictKind.DestinationExistsOnDisk : ConflictKind.ReservedByEarlierPlan);
    }
}
