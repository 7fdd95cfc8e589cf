using Ixnotor.Core.Files;
using Ixnotor.Core.Models;

namespace Ixnotor.Core.Rules;

/// <summary>
/// Where a plan's file is now, and where it will be after the plan runs. The two differ once an earlier plan of the same run has already moved the file: each plan still describes the file where it was found.
/// </summary>
public static class PlanProjection
{
    /// <summary>
    /// Moves a plan onto the file's current path, recomputing the destination for each kind of
    /// action so that the action's intent stays the same.
    /// </summary>
    public static OrganizationPlan Rebased(OrganizationPlan plan, string currentPath)
    {
        var current = WindowsPath.Normalize(currentPath);
        // The file was not moved by an earlier plan, so the plan is returned unchanged.
        if (string.Equals(WindowsPath.Normalize(plan.SourcePath), current, WindowsPath.Comparison))
        {
            return plan;
        }

        var name = WindowsPath.GetFileName(current);
        // Folder actions keep the planned folder but take the current name. Renames keep the
        // planned name in the current folder. For example, compressing C:\A\report.pdf against a
        // plan pointing to D:\Out\old.zip gives D:\Out\report.zip.
        var destination = plan.ActionKind switch
        {
            RuleActionKind.MoveToFolder or RuleActionKind.CopyToFolder or RuleActionKind.ArchiveToFolder or RuleActionKind.MoveToTrash =>
                WindowsPath.Combine(WindowsPath.GetDirectoryName(plan.DestinationPath), name),
            RuleActionKind.RenameWithDate or RuleActionKind.RenameWithTemplate =>
                WindowsPath.Combine(WindowsPath.GetDirectoryName(current), WindowsPath.GetFileName(plan.DestinationPath)),
            RuleActionKind.CompressToArchive =>
                WindowsPath.Combine(WindowsPath.GetDirectoryName(plan.DestinationPath), WindowsPath.GetFileNameWithoutExtension(current) + ".zip"),
            _ => current,
        };
        return plan with
        {
            SourcePath = current,
            DestinationPath = destination,
            File = plan.File with { Path = current, Name = name, Extension = WindowsPath.GetExtension(current).ToLowerInvariant() },
        };
    }

    /// <summary>
    /// What the background task may run right now: plans that are not blocked, not reserved for the foreground, not held back by their project, and whose rule allows unattended execution, with risky actions only where the rule's policy permits them.
    /// </summary>
    public static IReadOnlyList<OrganizationPlan> ExecutableBackgroundPlans(IEnumerable<OrganizationPlan> plans) =>
        [.. plans.Where(plan => !plan.IsExecutionBlocked
            && plan.Origin != OrganizationPlanOrigin.ForegroundOnly
            && !plan.File.ProjectContext.HoldsBackUnattended(plan.ActionKind)
            && plan.Rule is { AllowsBackgroundExecution: true } rule
            && (rule.BackgroundExecutionPolicy == RuleBackgroundExecutionPolicy.AllowRiskyActions || !rule.HasHighRiskBackgroundAction))];

    /// <summary>
    /// Where the file is after the plan runs. Copy, compress and any other action leave the source
    /// in place, so their output is the source path.
    /// </summary>
    public static string OutputPath(OrganizationPlan plan) => plan.ActionKind switch
    {
        RuleActionKind.MoveToFolder or RuleActionKind.ArchiveToFolder or RuleActionKind.RenameWithDate or RuleActionKind.RenameWithTemplate or RuleActionKind.MoveToTrash =>
            WindowsPath.Normalize(plan.DestinationPath),
        _ => WindowsPath.Normalize(plan.SourcePath),
    };
}
