namespace Ixnotor.Core.Files;

using Ixnotor.Core.Models;

/// <summary>
/// Where a file ended up in relation to a project. This is orthogonal to
/// <see cref="FileRecord.Category"/>: a C# source file is in <c>Code</c> whether
/// it's a throwaway demo or the product's own source. It only becomes
/// protected project content once it's inside a project folder.
/// </summary>
/// <param name="UncertainFolderPath">
/// The shallowest folder the indexer was unsure about while walking upward. Only
/// reported on a miss (<see cref="IsInProject"/> false). A path can escape the
/// index, but the indexer never descends into a folder it couldn't identify, so
/// a file below an unfamiliar folder can be neither confirmed nor ruled out as
/// project-internal, regardless of any file the walk did manage to inspect.
/// <c>null</c> when <see cref="IsInProject"/> is set.
/// </param>
public sealed record ProjectContext(
    bool IsInProject,
    string? ProjectRootPath,
    bool IsBuildArtifact,
    bool? IsGitTracked = null,
    string? UncertainFolderPath = null)
{
    /// <summary>
    /// Not inside any known project — a loose file, or just one we can't tell. No
    /// project root, not a build artifact and unknown tracking state: the
    /// "nothing found" value.
    /// </summary>
    public static readonly ProjectContext None = new(
        IsInProject: false,
        ProjectRootPath: null,
        IsBuildArtifact: false,
        IsGitTracked: null);

    /// <summary>
    /// Whether this file is project content that rules must be kept away from:
    /// inside a project and not a build artifact. Checked against a rule's action
    /// kind by <see cref="Blocks"/>.
    /// </summary>
    public bool RequiresRuleProtection => IsInProject && !IsBuildArtifact;

    /// <summary>
    /// Whether a rule action of this kind must be refused for this file. Defers to
    /// <see cref="RuleKindSupport"/> for which kinds need protection at all, then
    /// refuses all protected project content unless project files are allowed, in
    /// which case only <i>tracked</i> project content stays protected.
    /// </summary>
    public bool Blocks(RuleActionKind kind, bool allowsProjectFiles)
    {
        // Both checks come before consent is looked at, so allowsProjectFiles never matters here
        // for kinds that need no project protection, for build artifacts, or for files outside a
        // project. Those are never blocked, even when IsGitTracked is true. A miss with
        // UncertainFolderPath set also passes this check, because RequiresRuleProtection only
        // looks at IsInProject. Such files are set aside by HoldsBackUnattended instead.
        if (!RuleKindSupport.RequiresProjectWriteProtection(kind) || !RequiresRuleProtection)
            return false;

        // Without consent every protected project file is blocked; with it, only
        // files known to be tracked still are, and untracked or unknown ones are
        // left to the rule.
        return allowsProjectFiles ? IsGitTracked == true : true;
    }

    /// <summary>
    /// Whether a scheduled run should set this file aside rather than act on it:
    /// the action kind needs project protection and the indexer couldn't rule out
    /// that the file lies inside a project (<see cref="UncertainFolderPath"/> is set).
    /// </summary>
    public bool HoldsBackUnattended(RuleActionKind kind) =>
        RuleKindSupport.RequiresProjectWriteProtection(kind)
        && UncertainFolderPath is not null;
}
