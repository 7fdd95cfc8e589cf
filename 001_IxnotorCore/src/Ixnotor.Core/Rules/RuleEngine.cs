/*
 * Turns file records and user-defined organization rules into a list of planned operations: moves,
 * copies, archives, compression, renames, tags and trash. The constructor builds path-keyed
 * lookups for content, tags and duplicates. Each BuildPlans overload compiles its rules and
 * exclusions once. For every file it then builds a normalized Context, applies the global
 * exclusions, the rule conditions and the rule's own exclusions, and skips files already filed at
 * a destination. A matching rule expands into chained plans, where each step sees the file as the
 * previous step left it. Files no rule claimed may get a category suggestion, and plans that
 * change nothing are dropped before returning.
 */
using Ixnotor.Core.Files;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Ixnotor.Core.Rules;

public sealed class RuleEngine
{
    /// <summary>
    /// Besides ASCII separators, this list includes the fullwidth comma and semicolon, line breaks
    /// and the pipe. For example, "pdf, docx|png" splits into three values.
    /// </summary>
    private static readonly char[] MultiValueSeparators = [',', '，', ';', '；', '\n', '\r', '|'];
    /// <summary>
    /// The pipe is left out because it is regex alternation, so the pattern "a|b" stays one value.
    /// </summary>
    private static readonly char[] RegexValueSeparators = [',', '，', ';', '；', '\n', '\r'];
    /// <summary>
    /// The cap is checked before each file and inside AppendWithinLimit. A whole batch is added
    /// whenever the count is below the cap, so the result can overshoot by one batch: 24,999 plans
    /// plus a three-step rule gives 25,002.
    /// </summary>
    public const int MaximumGeneratedPlanCount = 25_000;
    /// <summary>
    /// Only the single-rule BuildPlans uses this, as a budget for computing match explanations.
    /// </summary>
    public const int MaximumExplainedPlanCount = 160;
    /// <summary>
    /// MoveToTrash destinations are this prefix plus a backslash and the file name. They are never
    /// resolved or confined like folder destinations.
    /// </summary>
    public const string RecycleBinFolder = "shell:RecycleBinFolder";
    /// <summary>
    /// A match that exceeds this timeout is caught in MatchesRegex and counted as no match.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// ContainsDestinationVariable tests for any of these tokens. FixedDestinationPrefix cuts a
    /// path at the first component that holds one.
    /// </summary>
    public static readonly IReadOnlyList<string> DestinationVariables =
    [
        "{date}", "{year}", "{month}", "{day}", "{category}", "{kind}"
    ];

    /// <summary>
    /// Keys are normalized and compared with WindowsPath.Comparer, so lookups by Context.Path
    /// succeed for differently written paths.
    /// </summary>
    private readonly Dictionary<string, string> _contentByPath;
    private readonly Dictionary<string, List<string>> _tagsByPath;
    /// <summary>
    /// Only the IsDuplicateFile condition reads this set.
    /// </summary>
    private readonly HashSet<string> _duplicatePaths;
    private readonly IxnotorLanguage _language;
    /// <summary>
    /// Supplies the UTC "now" for day-based conditions and the local time zone for date variables
    /// in destinations.
    /// </summary>
    private readonly TimeProvider _clock;
    // The caller supplies a directory-level project check; by default a
    // folder is never treated as a project.
    private readonly Func<string, bool> _isProjectDirectory;

    public RuleEngine(
        IReadOnlyDictionary<string, string>? contentSearchIndex = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? tagNamesByPath = null,
        IEnumerable<string>? duplicateFilePaths = null,
        IxnotorLanguage language = IxnotorLanguage.System,
        TimeProvider? clock = null,
        Func<string, bool>? isProjectDirectory = null)
    {
        // When two input paths normalize to the same key, the later content overwrites the earlier
        // one.
        _contentByPath = new Dictionary<string, string>(WindowsPath.Comparer);
        foreach (var (path, content) in contentSearchIndex ?? new Dictionary<string, string>())
            _contentByPath[WindowsPath.Normalize(path)] = content;

        _tagsByPath = new Dictionary<string, List<string>>(WindowsPath.Comparer);
        // Tag lists whose paths normalize to the same key are concatenated. Duplicate tag names
        // are kept.
        foreach (var (path, tags) in tagNamesByPath ?? new Dictionary<string, IReadOnlyList<string>>())
        {
            var normalized = WindowsPath.Normalize(path);
            if (!_tagsByPath.TryGetValue(normalized, out var values))
                _tagsByPath[normalized] = values = [];
            values.AddRange(tags);
        }

        _duplicatePaths = new HashSet<string>(
            (duplicateFilePaths ?? []).Select(WindowsPath.Normalize),
            WindowsPath.Comparer);
        _language = language;
        _clock = clock ?? TimeProvider.System;
        _isProjectDirectory = isProjectDirectory ?? (static _ => false);
    }

    /// <summary>
    /// Multi-rule entry point. Enabled rules are tried in order for each file, and several rules
    /// can add plans for one file unless a matching rule uses StopAfterMatch. Explanations, when
    /// requested, are computed for every plan with no budget.
    /// </summary>
    public IReadOnlyList<OrganizationPlan> BuildPlans(
        IEnumerable<FileRecord> files,
        IEnumerable<OrganizationRule> rules,
        IEnumerable<ExclusionRule> exclusions,
        bool includeSmartSuggestions = true,
        bool includeMatchExplanations = false,
        CancellationToken cancellationToken = default)
    {
        // Materializing once keeps the file sequence from being enumerated again by
        // SiblingSettledDestinations and the main loop.
        var fileList = files as IReadOnlyList<FileRecord> ?? files.ToList();
        var activeRules = rules.Where(static rule => rule.IsEnabled).ToList();
        var compiledRules = activeRules.Select(Compile).ToList();
        var compiledExclusions = Compile(exclusions);
        // Each rule maps to the destinations of the other enabled rules. The flattened union in
        // the next line is used for the suggestion check.
        var settledDestinationsByRule = SiblingSettledDestinations(activeRules, fileList);
        var settledDestinations = settledDestinationsByRule.Values.SelectMany(static paths => paths).ToList();

        var result = new List<OrganizationPlan>(Math.Min(fileList.Count, MaximumGeneratedPlanCount));
        // Caches the project-directory callback per monitored folder, so it runs at most once per
        // folder in this call.
        var suggestedProjectDirectories = new Dictionary<string, bool>(WindowsPath.Comparer);
        foreach (var file in fileList)
        {
            // Cancellation discards all partial work and returns an empty list, not a truncated
            // one.
            if (cancellationToken.IsCancellationRequested)
                return [];
            if (result.Count >= MaximumGeneratedPlanCount)
                return result.Where(IsExecutablePlan).ToList();
            var context = EvaluationContext(file);
            // A globally excluded file gets neither rule plans nor a smart suggestion.
            if (MatchesExclusions(file, context, compiledExclusions))
                continue;

            var matchedRule = false;
            foreach (var compiledRule in compiledRules)
            {
                if (cancellationToken.IsCancellationRequested)
                    return [];
                var rule = compiledRule.Rule;
                if (!Matches(file, context, compiledRule))
                    continue;
                if (MatchesExclusions(file, context, compiledRule.Exclusions))
                    continue;
                // This skip and the settled-destination skip below leave matchedRule false. A file
                // passed over this way can still receive a smart suggestion.
                if (IsAlreadyInTerminalMoveDestination(file, context.DirectoryPath, rule))
                    continue;
                if (IsInsideSettledDestination(context.DirectoryPath, settledDestinationsByRule.GetValueOrDefault(rule.Id) ?? []))
                    continue;

                // Set only after every skip check passes, so it means "produced plans", not merely
                // "conditions matched".
                matchedRule = true;
                AppendWithinLimit(Plans(file, compiledRule, includeMatchExplanations), result);
                if (rule.ConflictStrategy == RuleConflictStrategy.StopAfterMatch)
                    break;
            }

            if (matchedRule)
                continue;

            // A suggestion also requires the file not to sit inside any rule's move or archive
            // destination.
            if (includeSmartSuggestions
                && !IsInsideSettledDestination(context.DirectoryPath, settledDestinations))
            {
                var suggestion = SmartSuggestionPlan(file, context, suggestedProjectDirectories);
                if (suggestion is not null)
                    AppendWithinLimit([suggestion], result);
            }
        }

        // Drops plans whose destination equals their source, unless the action kind is meaningful
        // in place.
        return result.Where(IsExecutablePlan).ToList();
    }

    /// <summary>
    /// Single-rule variant. The loop is the same but there are no smart suggestions, and
    /// explanations are budgeted by MaximumExplainedPlanCount.
    /// </summary>
    public IReadOnlyList<OrganizationPlan> BuildPlans(
        IEnumerable<FileRecord> files,
        OrganizationRule rule,
        IEnumerable<ExclusionRule> exclusions,
        IEnumerable<OrganizationRule>? allRules = null,
        bool includeMatchExplanations = true,
        CancellationToken cancellationToken = default)
    {
        if (!rule.IsEnabled) return [];

        var fileList = files as IReadOnlyList<FileRecord> ?? files.ToList();
        var compiledRule = Compile(rule);
        var compiledExclusions = Compile(exclusions);
        var allRuleList = allRules?.ToList();
        // Without a non-empty allRules, the list holds only this rule. Its own entry excludes
        // itself, so settledDestinations ends up empty.
        var settledDestinations = SiblingSettledDestinations(allRuleList is { Count: > 0 } ? allRuleList : [rule], fileList)
            .GetValueOrDefault(rule.Id) ?? [];

        var result = new List<OrganizationPlan>(Math.Min(fileList.Count, MaximumGeneratedPlanCount));
        var remainingExplanations = MaximumExplainedPlanCount;
        foreach (var file in fileList)
        {
            if (cancellationToken.IsCancellationRequested)
                return [];
            if (result.Count >= MaximumGeneratedPlanCount)
                return result.Where(IsExecutablePlan).ToList();
            var context = EvaluationContext(file);
            if (MatchesExclusions(file, context, compiledExclusions)) continue;
            if (!Matches(file, context, compiledRule)) continue;
            if (MatchesExclusions(file, context, compiledRule.Exclusions)) continue;
            if (IsAlreadyInTerminalMoveDestination(file, context.DirectoryPath, rule)) continue;
            if (IsInsideSettledDestination(context.DirectoryPath, settledDestinations)) continue;
            // Explanations stop once the budget is spent. The budget can go negative: with 1 left,
            // a rule yielding three unblocked plans takes it to -2.
            var plans = Plans(file, compiledRule, includeMatchExplanations && remainingExplanations > 0);
            if (includeMatchExplanations)
                remainingExplanations -= plans.Count(static plan => !plan.IsExecutionBlocked);
            AppendWithinLimit(plans, result);
        }
        return result.Where(IsExecutablePlan).ToList();
    }

    /// <summary>
    /// All or nothing per batch, which keeps one file's chained steps together but lets the cap be
    /// exceeded.
    /// </summary>
    private static void AppendWithinLimit(IEnumerable<OrganizationPlan> plans, List<OrganizationPlan> result)
    {
        if (result.Count >= MaximumGeneratedPlanCount) return;
        result.AddRange(plans);
    }

    /// <summary>
    /// Compiles the rule on every call. The subfolder scope is applied, but neither global nor rule
    /// exclusions are.
    /// </summary>
    public bool Matches(FileRecord file, OrganizationRule rule) => Matches(file, EvaluationContext(file), Compile(rule));

    // Exclusions are not part of this match. MatchesEffective is the
    // counterpart that also respects the rule's own exclusions.
    public bool MatchesEffective(FileRecord file, OrganizationRule rule)
    {
        var context = EvaluationContext(file);
        var compiled = Compile(rule);
        return Matches(file, context, compiled) && !MatchesExclusions(file, context, compiled.Exclusions);
    }

    /// <summary>
    /// Compiles the exclusion list on every call. Disabled exclusions and ones without values never
    /// match.
    /// </summary>
    public bool IsExcluded(FileRecord file, IEnumerable<ExclusionRule> exclusions)
    {
        return MatchesExclusions(file, EvaluationContext(file), Compile(exclusions));
    }

    public RuleMatchExplanation MatchExplanation(FileRecord file, OrganizationRule rule)
    {
        return MatchExplanation(file, Compile(rule));
    }

    /// <summary>
    /// Re-evaluates each condition separately so the caller can see which ones passed. Indices are
    /// positions within the top-level list or within each group.
    /// </summary>
    private RuleMatchExplanation MatchExplanation(FileRecord file, CompiledRule compiledRule)
    {
        var context = EvaluationContext(file);
        var topLevelResults = compiledRule.Conditions
            .Select((condition, index) => new RuleConditionMatchResult(index, condition.Condition, Matches(file, context, condition)))
            .ToList();

        var groupResults = compiledRule.Groups
            .Select((group, index) =>
            {
                var conditions = group.Conditions
                    .Select((condition, conditionIndex) => new RuleConditionMatchResult(conditionIndex, condition.Condition, Matches(file, context, condition)))
                    .ToList();
                // An empty group counts as failing, as it does in Matches(CompiledGroup).
                var isMatch = conditions.Count > 0 && (group.MatchMode == RuleMatchMode.All
                    ? conditions.All(static result => result.IsMatch)
                    : conditions.Any(static result => result.IsMatch));
                return new RuleConditionGroupMatchResult(index, group.MatchMode, conditions, isMatch);
            })
            .ToList();

        // The overall flag combines conditions and groups only. The IncludesSubfolders scope check
        // done by Matches is not part of it. The list is never empty, because Compile always
        // prepends the primary condition.
        var parts = topLevelResults.Select(r => r.IsMatch).Concat(groupResults.Select(r => r.IsMatch)).ToList();
        var isRuleMatch = compiledRule.Rule.MatchMode == RuleMatchMode.All
            ? parts.All(static matches => matches)
            : parts.Any(static matches => matches);

        return new RuleMatchExplanation(
            compiledRule.Rule.MatchMode,
            topLevelResults,
            groupResults,
            isRuleMatch);
    }

    private bool Matches(FileRecord file, Context context, CompiledRule rule)
    {
        // Without subfolders, the file's own directory must equal the normalized monitored folder.
        // A file one level down fails even if every condition holds.
        if (!rule.Rule.IncludesSubfolders && !string.Equals(context.DirectoryPath, context.MonitoredFolderPath, WindowsPath.Comparison))
            return false;

        // In Any mode one passing condition or group suffices. In All mode every condition and
        // every group must pass.
        if (rule.Rule.MatchMode == RuleMatchMode.Any)
        {
            return rule.Conditions.Any(condition => Matches(file, context, condition))
                || rule.Groups.Any(group => Matches(file, context, group));
        }
        return rule.Conditions.All(condition => Matches(file, context, condition))
            && rule.Groups.All(group => Matches(file, context, group));
    }

    private bool Matches(FileRecord file, Context context, CompiledGroup group)
    {
        // In an All rule an empty group makes the whole rule fail. In an Any rule it is simply
        // ignored.
        if (group.Conditions.Count == 0) return false;
        return group.MatchMode == RuleMatchMode.Any
            ? group.Conditions.Any(condition => Matches(file, context, condition))
            : group.Conditions.All(condition => Matches(file, context, condition));
    }

    private bool Matches(FileRecord file, Context context, CompiledCondition compiled)
    {
        var condition = compiled.Condition;
        // Of the kinds that take no value, only IsDuplicateFile can be true. Any other such kind
        // evaluates false, or true when negated.
        if (!condition.Kind.RequiresValue())
        {
            var matchesFixedCondition = condition.Kind == RuleConditionKind.IsDuplicateFile
                && _duplicatePaths.Contains(context.Path);
            return condition.IsNegated ? !matchesFixedCondition : matchesFixedCondition;
        }
        var values = compiled.Values;
        // A condition with no parsed values is false whether or not it is negated.
        if (values.Count == 0) return false;
        var now = _clock.GetUtcNow();

        // A null result means the value could not be used, for example an unparsable number or a
        // missing CreatedAt. The next check turns it into false, ignoring negation. Numeric and
        // day kinds read only the first value.
        bool? matches = condition.Kind switch
        {
            RuleConditionKind.NameMatchesRegex => compiled.Expressions.Any(expression => MatchesRegex(expression, file.Name)),
            RuleConditionKind.LargerThanMB => TryNumber(values[0], out var size) ? file.SizeInMB > size : null,
            RuleConditionKind.SmallerThanMB => TryNumber(values[0], out var size) ? file.SizeInMB < size : null,
            RuleConditionKind.ModifiedWithinDays => TryDays(values[0], out var days) ? file.ModifiedAt >= now.AddDays(-days) : null,
            RuleConditionKind.ModifiedBeforeDays => TryDays(values[0], out var days) ? file.ModifiedAt < now.AddDays(-days) : null,
            RuleConditionKind.CreatedWithinDays => TryDays(values[0], out var days)
                && file.CreatedAt is { } createdAt ? createdAt >= now.AddDays(-days) : null,
            RuleConditionKind.CreatedBeforeDays => TryDays(values[0], out var days)
                && file.CreatedAt is { } createdAt ? createdAt < now.AddDays(-days) : null,
            RuleConditionKind.IsDuplicateFile => false,
            _ => values.Any(value => MatchesTextValue(value, condition.Kind, file, context))
        };
        if (matches is not { } result) return false;
        return condition.IsNegated ? !result : result;
    }

    /// <summary>
    /// Checks one value against the file. The caller ORs across values, so a condition with several
    /// values matches when any one of them does. A file missing from the tag or content map never
    /// matches those kinds.
    /// </summary>
    private bool MatchesTextValue(string value, RuleConditionKind kind, FileRecord file, Context context)
    {
        return kind switch
        {
            RuleConditionKind.FileExtension => string.Equals(file.Extension, value.Trim('.'), StringComparison.OrdinalIgnoreCase),
            RuleConditionKind.NameEquals => string.Equals(file.Name, value, StringComparison.CurrentCultureIgnoreCase),
            RuleConditionKind.NameContains => ContainsIgnoringCase(file.Name, value),
            RuleConditionKind.NameBeginsWith => file.Name.StartsWith(value, StringComparison.CurrentCultureIgnoreCase),
            RuleConditionKind.NameEndsWith => file.Name.EndsWith(value, StringComparison.CurrentCultureIgnoreCase),
            RuleConditionKind.NameMatchesRegex => TryRegex(value) is { } expression && MatchesRegex(expression, file.Name),
            RuleConditionKind.Category => RawValueEnumConverter<FileCategory>.Raw(file.Category) is var raw
                && (string.Equals(raw, value, StringComparison.CurrentCultureIgnoreCase) || string.Equals(Localized(raw), value, StringComparison.CurrentCultureIgnoreCase)),
            RuleConditionKind.SourceApplication => file.SourceApplication is { } source && ContainsIgnoringCase(source, value),
            RuleConditionKind.LocalTag => _tagsByPath.TryGetValue(context.Path, out var tags) && tags.Any(tag => ContainsIgnoringCase(tag, value)),
            RuleConditionKind.FinderTag => file.FinderTags.Any(tag => ContainsIgnoringCase(tag, value)),
            RuleConditionKind.FolderPathContains => ContainsIgnoringCase(context.DirectoryPath, value.Replace('/', '\\'))
                || ContainsIgnoringCase(context.Path, value.Replace('/', '\\')),
            RuleConditionKind.ContentContains => _contentByPath.TryGetValue(context.Path, out var content) && ContainsIgnoringCase(content, value),
            _ => false
        };
    }

    /// <summary>
    /// A file is excluded if any one exclusion matches it. FolderPath matches the excluded folder
    /// itself and everything below it, compared against values already normalized in Compile.
    /// </summary>
    private static bool MatchesExclusions(FileRecord file, Context context, IReadOnlyList<CompiledExclusion> exclusions)
    {
        return exclusions.Any(exclusion => exclusion.Kind switch
        {
            ExclusionKind.FileExtension => exclusion.Values.Any(value => string.Equals(file.Extension, value, StringComparison.OrdinalIgnoreCase)),
            ExclusionKind.NameContains => exclusion.Values.Any(value => ContainsIgnoringCase(file.Name, value)),
            ExclusionKind.FolderPath => exclusion.Values.Any(excluded => WindowsPath.IsSameOrInside(context.Path, excluded)),
            _ => false
        });
    }

    /// <summary>
    /// Splits a raw condition string into values. For FileExtension, " .pdf, .DOCX ;png" gives
    /// ["pdf", "DOCX", "png"]. Kinds without multi-value support get the whole trimmed text as one
    /// value, and blank input gives an empty list, which makes the condition false.
    /// </summary>
    public static IReadOnlyList<string> ConditionValues(RuleConditionKind kind, string rawValue)
    {
        var trimmed = rawValue.Trim();
        if (trimmed.Length == 0) return [];
        if (!kind.SupportsMultipleValues()) return [trimmed];

        var separators = kind == RuleConditionKind.NameMatchesRegex
            ? RegexValueSeparators
            : MultiValueSeparators;
        return trimmed
            .Split(separators)
            .Select(value => kind == RuleConditionKind.FileExtension ? value.Trim().Trim('.') : value.Trim())
            .Where(static value => value.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Reports the patterns that the Regex constructor rejects, split exactly as Compile splits
    /// them.
    /// </summary>
    public static IReadOnlyList<string> InvalidRegexValues(string rawValue)
    {
        return ConditionValues(RuleConditionKind.NameMatchesRegex, rawValue)
            .Where(static pattern => TryRegex(pattern) is null)
            .ToList();
    }

    /// <summary>
    /// Splits like ConditionValues, but always on the full separator set. For FileExtension,
    /// leading and trailing dots are trimmed from each value.
    /// </summary>
    public static IReadOnlyList<string> ExclusionValues(ExclusionKind kind, string rawValue)
    {
        var trimmed = rawValue.Trim();
        if (trimmed.Length == 0) return [];
        if (!kind.SupportsMultipleValues()) return [trimmed];
        return trimmed
            .Split(MultiValueSeparators)
            .Select(value => kind == ExclusionKind.FileExtension ? value.Trim().Trim('.') : value.Trim())
            .Where(static value => value.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Builds one plan per action step. Each step is planned against currentFile, the file as the
    /// previous unblocked step left it. For example, a rename followed by a move moves the renamed
    /// name. A blocked step is still returned but does not advance currentFile.
    /// </summary>
    private List<OrganizationPlan> Plans(
        FileRecord file,
        CompiledRule compiledRule,
        bool includeMatchExplanation)
    {
        var rule = compiledRule.Rule;
        var currentFile = file;
        var matchExplanation = includeMatchExplanation
            ? MatchExplanation(file, compiledRule)
            : null;
        var result = new List<OrganizationPlan>();
        foreach (var step in ActionSequence(rule))
        {
            var plan = ProjectProtectedIfNeeded(Plan(currentFile, rule, step.Kind, step.Value), rule) with
            {
                MatchExplanation = matchExplanation
            };
            if (!plan.IsExecutionBlocked) currentFile = FileAfterApplying(plan);
            result.Add(plan);
        }
        return result;
    }

    /// <summary>
    /// The rule's primary action always runs first, followed by its additional steps in order.
    /// </summary>
    private static IEnumerable<RuleActionStep> ActionSequence(OrganizationRule rule)
    {
        return rule.ActionSteps.Prepend(new RuleActionStep
        {
            Kind = rule.ActionKind,
            Value = rule.ActionValue
        });
    }

    /// <summary>
    /// Resolves one action into a plan. Folder-type actions resolve and then confine their
    /// destination. Tag actions keep the source path and carry the tag in the note. Unknown kinds
    /// target the source path, which IsExecutablePlan drops unless the kind is exempt.
    /// </summary>
    private OrganizationPlan Plan(FileRecord file, OrganizationRule rule, RuleActionKind actionKind, string actionValue)
    {
        switch (actionKind)
        {
            case RuleActionKind.MoveToFolder:
            case RuleActionKind.CopyToFolder:
            case RuleActionKind.ArchiveToFolder:
            {
                // Archive uses a localized default folder when the value is blank. Move and copy
                // with a blank value resolve to the source folder itself, which the executable
                // filter then removes.
                var archiveSegment = actionKind == RuleActionKind.ArchiveToFolder ? Localized("归档") : "";
                // Confinement is judged on the expanded value, so variables are already filled in
                // when the destination is checked.
                var expanded = ExpandedDestination(actionValue, file);
                var directory = DestinationDirectory(expanded, archiveSegment, file.FolderPath);
                return ApplyDestinationConfinement(
                    PlanTo(WindowsPath.Combine(directory, file.Name)),
                    expanded);
            }
            case RuleActionKind.CompressToArchive:
            {
                var expanded = ExpandedDestination(actionValue, file);
                var directory = DestinationDirectory(expanded, Localized("归档/压缩包"), file.FolderPath);
                // The archive name is the stem plus ".zip". The file's own name is not carried
                // along, so later steps still see the uncompressed file.
                var archiveName = WindowsPath.GetFileNameWithoutExtension(file.Path) + ".zip";
                return ApplyDestinationConfinement(
                    PlanTo(WindowsPath.Combine(directory, archiveName)),
                    expanded);
            }
            case RuleActionKind.MoveToTrash:
                return PlanTo(RecycleBinFolder + "\\" + file.Name);
            case RuleActionKind.AssignLocalTag:
            {
                var value = actionValue.Trim();
                return PlanTo(file.Path,
                    note: value.Length == 0 ? rule.Name :
                        Format("添加标签：%@", value));
            }
            case RuleActionKind.AssignFinderTag:
            {
                var value = actionValue.Trim();
                return PlanTo(file.Path,
                    note: value.Length == 0 ? rule.Name :
                        Format("添加 Finder 标签：%@", value));
            }
            case RuleActionKind.RenameWithDate:
                return PlanTo(RenamedPath(file, "{date}-{name}.{ext}"));
            case RuleActionKind.RenameWithTemplate:
                return PlanTo(RenamedPath(file, actionValue));
            default:
                return PlanTo(file.Path);
        }

        // Captures file, rule and actionKind from the enclosing call. The note defaults to the
        // rule name.
        OrganizationPlan PlanTo(string destinationPath, string? note = null) => new()
        {
            File = file,
            Rule = rule,
            SourcePath = file.Path,
            DestinationPath = destinationPath,
            ActionKind = actionKind,
            ActionValue = actionValue,
            Note = note ?? rule.Name
        };
    }

    /// <summary>
    /// Only kinds that relocate or rename the file produce an updated record, with path, name,
    /// extension and folder taken from the destination. Copy, compress and tag steps leave later
    /// steps acting on the original path.
    /// </summary>
    private static FileRecord FileAfterApplying(OrganizationPlan plan)
    {
        return plan.ActionKind switch
        {
            RuleActionKind.MoveToFolder or RuleActionKind.ArchiveToFolder
                or RuleActionKind.RenameWithDate or RuleActionKind.RenameWithTemplate or RuleActionKind.MoveToTrash => plan.File with
                {
                    Path = plan.DestinationPath,
                    Name = WindowsPath.GetFileName(plan.DestinationPath),
                    Extension = WindowsPath.GetExtension(plan.DestinationPath),
                    FolderPath = WindowsPath.GetDirectoryName(plan.DestinationPath)
                },
            _ => plan.File
        };
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the rename clause keeps a rename whose paths
    /// WindowsPath.Comparison calls equal but which differ ordinally, such as a change of letter
    /// case if that comparison ignores case. Delete, tag and automation actions are always kept.
    /// </summary>
    private static bool IsExecutablePlan(OrganizationPlan plan)
    {
        return !string.Equals(plan.SourcePath, plan.DestinationPath, WindowsPath.Comparison)
            || plan.ActionKind is RuleActionKind.DeletePermanently or RuleActionKind.AssignLocalTag or RuleActionKind.AssignFinderTag
            || plan.ActionKind is RuleActionKind.RenameWithDate or RuleActionKind.RenameWithTemplate
                && !string.Equals(plan.SourcePath, plan.DestinationPath, StringComparison.Ordinal)
            || plan.ActionKind.IsAutomationAction();
    }

    private OrganizationPlan ProjectProtectedIfNeeded(OrganizationPlan plan, OrganizationRule rule)
    {
        // ProjectContext.Blocks decides. The rule's AllowsProjectFiles flag is passed to it.
        if (!plan.File.ProjectContext.Blocks(plan.ActionKind, rule.AllowsProjectFiles))
            return plan;

        // The blocked plan stays in the output with a reason, so callers can show why it will not
        // run.
        var reason = Localized("已跳过 · 位于项目内");
        return plan with { ExecutionBlockReason = reason, Note = reason };
    }

    /// <summary>
    /// Fills the template and keeps the file in its own directory. With date prefix P, "report.pdf"
    /// becomes "P-report.pdf". On a second run the stem already starts with "P-", so the original
    /// path comes back and IsExecutablePlan drops it.
    /// </summary>
    public string RenamedPath(FileRecord file, string template)
    {
        var stem = WindowsPath.GetFileNameWithoutExtension(file.Path);
        var trimmedTemplate = template.Trim();
        var effectiveTemplate = trimmedTemplate.Length == 0 ? "{date}-{name}.{ext}" : trimmedTemplate;
        // The date comes from the modification time in the machine's local time zone, not from the
        // injected clock.
        var datePrefix = file.ModifiedAt.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // This shortcut applies only to the default template. Custom templates are filled on every
        // run.
        if (effectiveTemplate == "{date}-{name}.{ext}" && stem.StartsWith(datePrefix + "-", StringComparison.Ordinal))
            return file.Path;

        var filledTemplate = effectiveTemplate
            .Replace("{date}", datePrefix, StringComparison.Ordinal)
            .Replace("{name}", stem, StringComparison.Ordinal)
            .Replace("{ext}", file.Extension, StringComparison.Ordinal)
            .Replace("{category}", Localized(RawValueEnumConverter<FileCategory>.Raw(file.Category)), StringComparison.Ordinal);
        var baseComponent = WindowsPath.SanitizeFileName(filledTemplate);
        var safeStem = stem.Length == 0 ? file.Name : stem;
        // If sanitizing empties the result, the original stem is used, or the whole name when the
        // stem is empty.
        var safeBase = baseComponent.Length == 0 ? safeStem : baseComponent;
        // Appends the extension unless the filled name already ends with it. Template
        // "{name}.{ext}" therefore yields "report.pdf" rather than "report.pdf.pdf", and "{date}"
        // yields "P.pdf".
        var fileName = file.Extension.Length == 0 || safeBase.EndsWith("." + file.Extension, StringComparison.OrdinalIgnoreCase)
            ? safeBase
            : safeBase + "." + file.Extension;
        return WindowsPath.Combine(WindowsPath.GetDirectoryName(file.Path), fileName);
    }

    /// <summary>
    /// InsideRoot when the resolved directory is the source folder or below it. Otherwise
    /// OutsideRoot if the value is rooted, and EscapesRoot for a relative value that still resolves
    /// outside the source folder.
    /// </summary>
    public DestinationConfinement Confinement(string configuredValue, string sourceFolder)
    {
        var trimmed = configuredValue.Trim();
        if (WindowsPath.IsSameOrInside(DestinationDirectory(trimmed, "", sourceFolder), sourceFolder))
            return DestinationConfinement.InsideRoot;
        return WindowsPath.IsRooted(trimmed) ? DestinationConfinement.OutsideRoot : DestinationConfinement.EscapesRoot;
    }

    private OrganizationPlan ApplyDestinationConfinement(OrganizationPlan plan, string configuredValue)
    {
        // A plan that is already blocked, for example by project protection, keeps its first
        // reason.
        if (plan.ExecutionBlockReason is not null) return plan;
        return Confinement(configuredValue, plan.File.FolderPath) switch
        {
            DestinationConfinement.EscapesRoot => plan with { ExecutionBlockReason = Localized("目的地逃出监控文件夹，已阻止执行") },
            DestinationConfinement.OutsideRoot => plan with { Origin = OrganizationPlanOrigin.ForegroundOnly },
            _ => plan
        };
    }

    /// <summary>
    /// Resolves a configured destination to a directory. A fully qualified value is used as is. A
    /// rooted value without a drive is joined to the source's first three characters, so "\Sorted"
    /// under "D:\Downloads" joins "D:\". For a UNC source it is joined to the whole source path. A
    /// blank value gives the source folder or its default subfolder. Anything else is treated as
    /// relative to the source.
    /// </summary>
    private static string DestinationDirectory(string configuredValue, string defaultRelativeFolder, string sourceFolder)
    {
        var trimmed = configuredValue.Trim();
        if (WindowsPath.IsFullyQualified(trimmed))
            return WindowsPath.Normalize(trimmed);
        if (WindowsPath.IsRooted(trimmed))
        {
            var normalizedSource = WindowsPath.Normalize(sourceFolder);
            return WindowsPath.Combine(
                normalizedSource.StartsWith(@"\\", StringComparison.Ordinal)
                    ? normalizedSource
                    : normalizedSource[..Math.Min(3, normalizedSource.Length)],
                trimmed);
        }

        // Strips leading and trailing slashes and spaces, so "/Docs/" resolves to the source
        // folder's "Docs" subfolder.
        var normalized = trimmed.Trim('/', '\\', ' ');
        if (normalized.Length == 0)
        {
            return defaultRelativeFolder.Length == 0
                ? WindowsPath.Normalize(sourceFolder)
                : WindowsPath.Combine(sourceFolder, defaultRelativeFolder);
        }
        return WindowsPath.Combine(sourceFolder, normalized);
    }

    /// <summary>
    /// Only the last move or archive step counts, since that is where the file ends up. Copy and
    /// compress steps are ignored. Destinations resolve against file.FolderPath, the monitored
    /// folder, not the file's current subfolder.
    /// </summary>
    private bool IsAlreadyInTerminalMoveDestination(FileRecord file, string currentDirectoryPath, OrganizationRule rule)
    {
        var terminalMove = ActionSequence(rule).LastOrDefault(step => step.Kind is RuleActionKind.MoveToFolder or RuleActionKind.ArchiveToFolder);
        if (terminalMove is null)
            return false;
        var archiveSegment = terminalMove.Kind == RuleActionKind.ArchiveToFolder ? Localized("归档") : "";

        // A file already sitting in the resolved destination is a successful no-op.
        var expanded = ExpandedDestination(terminalMove.Value, file);
        var fixedDirectory = DestinationDirectory(expanded, archiveSegment, file.FolderPath);
        if (string.Equals(currentDirectoryPath, fixedDirectory, WindowsPath.Comparison))
            return true;

        // A variable destination already has a fixed literal prefix ("Archive/{year}/{month}"
        // -> "Archive"). Everything beneath that prefix is an equally settled
        // destination of this same terminal action, whatever classification
        // later assigns each file's own subfolder. Without this, enabling
        // subfolder scanning re-sweeps every already-filed file into the next
        // file's subfolder (and back).
        var fixedPrefix = FixedDestinationPrefix(terminalMove.Value);
        // Without variables the prefix equals the value, which the exact check above already
        // covers. A variable in the first component leaves no usable prefix.
        if (fixedPrefix == terminalMove.Value || fixedPrefix.Trim('/', '\\', ' ').Length == 0)
            return false;
        var fixedPrefixDirectory = DestinationDirectory(fixedPrefix, archiveSegment, file.FolderPath);
        // Only strictly below the prefix counts. For "Archive/{year}/{month}", a file in
        // Archive\<year>\<month> is settled, but a file directly in Archive is not.
        return WindowsPath.IsSameOrInside(currentDirectoryPath, fixedPrefixDirectory)
            && !string.Equals(currentDirectoryPath, fixedPrefixDirectory, WindowsPath.Comparison);
    }

    /// For each enabled rule, the directories its sibling rules file matched
    /// files into: literal MoveToFolder/ArchiveToFolder destinations and the
    /// fixed (pre-variable) prefix of a variable destination.
    public IReadOnlyDictionary<Guid, IReadOnlyList<string>> SiblingSettledDestinations(
        IEnumerable<OrganizationRule> rules, IEnumerable<FileRecord> files)
    {
        var enabledRules = rules.Where(static rule => rule.IsEnabled).ToList();
        // Every distinct monitored folder among the files serves as a source root for resolving
        // relative destinations.
        var roots = files
            .Select(static file => WindowsPath.Normalize(file.FolderPath))
            .Distinct(WindowsPath.Comparer)
            .ToList();
        var destinationsByRule = enabledRules.ToDictionary(
            static rule => rule.Id,
            rule => MoveArchiveDestinations(rule, roots));
        // A rule's own destinations are left out and handled by IsAlreadyInTerminalMoveDestination
        // instead. With A to "Docs" and B to "Images" under root R, A gets [R\Images] and B gets
        // [R\Docs].
        return enabledRules.ToDictionary(
            static rule => rule.Id,
            rule => destinationsByRule
                .Where(pair => pair.Key != rule.Id)
                .SelectMany(static pair => pair.Value)
                .Distinct(WindowsPath.Comparer)
                .ToList() as IReadOnlyList<string>);
    }

    // A file already sitting inside any settled destination has already been
    // filed. Re-running a rule over it, a smart suggestion included, would only
    // re-confirm its place or shuffle it somewhere else.
    public static bool IsInsideSettledDestination(string directoryPath, IEnumerable<string> destinations)
    {
        // An empty list yields false.
        return destinations.Any(destination => WindowsPath.IsSameOrInside(directoryPath, destination));
    }

    /// <summary>
    /// Collects, across all source roots, the directories that a rule's move and archive steps
    /// resolve to. Variable destinations contribute only their fixed prefix.
    /// </summary>
    private List<string> MoveArchiveDestinations(OrganizationRule rule, IReadOnlyList<string> roots)
    {
        var moves = ActionSequence(rule)
            .Where(static step => step.Kind is RuleActionKind.MoveToFolder or RuleActionKind.ArchiveToFolder)
            .ToList();
        if (moves.Count == 0 || roots.Count == 0) return [];

        var destinations = new HashSet<string>(WindowsPath.Comparer);
        foreach (var move in moves)
        {
            var archiveSegment = move.Kind == RuleActionKind.ArchiveToFolder ? Localized("归档") : "";
            var fixedPrefix = FixedDestinationPrefix(move.Value);
            // Variable destinations with no literal prefix are skipped. A blank literal value
            // passes here but resolves to the root itself, and the unsafe check below then drops
            // it.
            if (fixedPrefix != move.Value && fixedPrefix.Trim('/', '\\', ' ').Length == 0)
                continue;
            // An absolute/UNC destination is independent of every source
            // folder, so it is added once.
            var destinationRoots = WindowsPath.IsFullyQualified(fixedPrefix.Trim())
                ? roots.Take(1)
                : roots;

            foreach (var sourceRoot in destinationRoots)
            {
                var fixedPrefixDirectory = DestinationDirectory(fixedPrefix, archiveSegment, sourceRoot);
                // A destination that resolves to a drive root or to a folder
                // containing one of the roots would suppress every file under
                // that root, so it is never treated as settled.
                if (!IsUnsafeSettledDestination(fixedPrefixDirectory, roots))
                    destinations.Add(fixedPrefixDirectory);
            }
        }
        return destinations.ToList();
    }

    private static bool IsUnsafeSettledDestination(string destination, IEnumerable<string> roots)
    {
        // An empty destination, or one of three characters or fewer ending in a backslash such as
        // "C:\", is always unsafe. Otherwise it is unsafe when any root lies at or below it:
        // "C:\Users" with root "C:\Users\me\Downloads" is dropped.
        if (destination.Length != 0 && (destination.Length > 3 || !destination.EndsWith('\\')))
            return roots.Any(root => WindowsPath.IsSameOrInside(root, destination));
        return true;
    }

    public static bool ContainsDestinationVariable(string value)
    {
        return DestinationVariables.Any(variable => value.Contains(variable, StringComparison.Ordinal));
    }

    /// <summary>
    /// Date variables use the file's ArrivalDate in the clock's local zone. The kind comes from
    /// FileClassifier.DocumentKind and stays empty when there is none, so the "{kind}" segment is
    /// removed.
    /// </summary>
    public string ExpandedDestination(string value, FileRecord file)
    {
        if (!ContainsDestinationVariable(value)) return value;
        var localArrival = TimeZoneInfo.ConvertTime(file.ArrivalDate, _clock.LocalTimeZone);
        var kindSegment = FileClassifier.DocumentKind(file.Extension) is { } kind ? Localized(kind) : "";
        return FillingDestinationVariables(
            value,
            localArrival,
            Localized(RawValueEnumConverter<FileCategory>.Raw(file.Category)),
            kindSegment);
    }

    /// <summary>
    /// Preview form for display. Category and kind become fixed localized placeholder phrases, and
    /// the date comes from the supplied now.
    /// </summary>
    public static string DisplayedDestination(
        string value,
        IxnotorLanguage language,
        DateTimeOffset now)
    {
        if (!ContainsDestinationVariable(value)) return value;
        return FillingDestinationVariables(
            value,
            now,
            IxnotorLocalizer.Phrase("类型", language),
            IxnotorLocalizer.Phrase("细分", language));
    }

    /// <summary>
    /// A value without variables comes back untrimmed. Otherwise a leading slash is kept and
    /// components are joined with '/' up to the first one holding a variable: "/Archive/{year}/x"
    /// gives "/Archive", and "{year}/Docs" gives "".
    /// </summary>
    public static string FixedDestinationPrefix(string value)
    {
        if (!ContainsDestinationVariable(value)) return value;
        var trimmed = value.Trim();
        var root = trimmed.StartsWith("/", StringComparison.Ordinal)
            || trimmed.StartsWith(@"\", StringComparison.Ordinal)
            ? trimmed[..1]
            : "";
        var components = trimmed
            .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .TakeWhile(static component => !ContainsDestinationVariable(component));
        return root + string.Join('/', components);
    }

    private static string FillingDestinationVariables(
        string value,
        DateTimeOffset date,
        string category,
        string kind)
    {
        // With no kind, any '/'-separated component that is exactly "{kind}" is dropped, so
        // "Docs/{kind}/{year}" becomes "Docs/{year}". Any other occurrence, including one after a
        // backslash, is simply erased.
        if (kind.Length == 0)
        {
            value = string.Join('/', value.Split('/').Where(component => component != "{kind}"))
                .Replace("{kind}", "", StringComparison.Ordinal);
        }
        var year = date.Year.ToString("D4", CultureInfo.InvariantCulture);
        var month = date.Month.ToString("D2", CultureInfo.InvariantCulture);
        var day = date.Day.ToString("D2", CultureInfo.InvariantCulture);
        // The sanitized category becomes "-" when it is empty, "." or "..", so it can never
        // produce an empty or parent-directory segment. Kind gets the same treatment except that
        // an empty kind stays empty.
        var safeCategory = WindowsPath.SanitizeFileName(category) is "" or "." or ".." ? "-" : WindowsPath.SanitizeFileName(category);
        var safeKind = WindowsPath.SanitizeFileName(kind) is "." or ".." ? "-" : WindowsPath.SanitizeFileName(kind);
        return value
            .Replace("{date}", $"{year}-{month}-{day}", StringComparison.Ordinal)
            .Replace("{year}", year, StringComparison.Ordinal)
            .Replace("{month}", month, StringComparison.Ordinal)
            .Replace("{day}", day, StringComparison.Ordinal)
            .Replace("{category}", safeCategory, StringComparison.Ordinal)
            .Replace("{kind}", safeKind, StringComparison.Ordinal);
    }

    private OrganizationPlan? SmartSuggestionPlan(
        FileRecord file,
        Context context,
        Dictionary<string, bool> projectDirectoryCache)
    {
        // Smart suggestions skip these categories.
        if (file.Category is FileCategory.Code) return null;

        // Suggestions apply only to files directly inside a watched folder.
        if (!string.Equals(context.DirectoryPath, context.MonitoredFolderPath, WindowsPath.Comparison)) return null;
        if (file.ProjectContext.IsInProject) return null;

        // The cache key is the normalized monitored folder, and the callback receives
        // file.FolderPath. Both name the same folder, because the file must sit directly in it to
        // get this far.
        if (!projectDirectoryCache.TryGetValue(context.MonitoredFolderPath, out var inProject))
            projectDirectoryCache[context.MonitoredFolderPath] = inProject = _isProjectDirectory(file.FolderPath);
        if (inProject) return null;

        var categoryShelf = Localized(RawValueEnumConverter<FileCategory>.Raw(file.Category));
        // The suggestion has no Rule. It moves the file into a subfolder named after its localized
        // category, and unlike rule plans it goes through neither project protection nor
        // destination confinement.
        return new OrganizationPlan
        {
            File = file,
            SourcePath = file.Path,
            DestinationPath = WindowsPath.Combine(WindowsPath.Combine(file.FolderPath, categoryShelf), file.Name),
            ActionKind = RuleActionKind.MoveToFolder,
            Note = Localized("智能分类建议")
        };
    }

    /// <summary>
    /// The normalized file.FolderPath serves as the monitored folder. The directory is derived from
    /// the normalized path, so the two can be compared directly for subfolder checks.
    /// </summary>
    private static Context EvaluationContext(FileRecord file)
    {
        var path = WindowsPath.Normalize(file.Path);
        return new Context(
            path,
            WindowsPath.GetDirectoryName(path),
            WindowsPath.Normalize(file.FolderPath));
    }

    /// <summary>
    /// The rule's primary condition is prepended to its additional ones, so Conditions always has
    /// at least one entry, while groups may be empty. Regexes and value lists are built here once
    /// per rule.
    /// </summary>
    private static CompiledRule Compile(OrganizationRule rule)
    {
        return new CompiledRule(
            rule,
            rule.AdditionalConditions.Prepend(new RuleCondition
            {
                Kind = rule.ConditionKind,
                Value = rule.ConditionValue,
                IsNegated = rule.IsConditionNegated
            }).Select(Compile).ToList(),
            rule.ConditionGroups
                .Select(group => new CompiledGroup(
                    group.MatchMode,
                    group.Conditions.Select(Compile).ToList()))
                .ToList(),
            Compile(rule.Exclusions));
    }

    private static CompiledCondition Compile(RuleCondition condition)
    {
        var values = ConditionValues(condition.Kind, condition.Value);
        // Invalid patterns are dropped here, so the Expressions list can be shorter than Values.
        var expressions = condition.Kind == RuleConditionKind.NameMatchesRegex
            ? values.Select(TryRegex).OfType<Regex>().ToList()
            : [];
        return new CompiledCondition(condition, values, expressions);
    }

    private static List<CompiledExclusion> Compile(IEnumerable<ExclusionRule> exclusions)
    {
        // Disabled exclusions and exclusions that parse to no values are dropped here, so
        // MatchesExclusions never sees them.
        return exclusions
            .Where(static exclusion => exclusion.IsEnabled)
            .Select(exclusion =>
            {
                var values = ExclusionValues(exclusion.Kind, exclusion.Value);
                // Folder values are normalized so that IsSameOrInside compares them in the same
                // form as Context.Path.
                if (exclusion.Kind == ExclusionKind.FolderPath)
                    values = values.Select(WindowsPath.Normalize).ToList();
                return new CompiledExclusion(exclusion.Kind, values);
            })
            .Where(static exclusion => exclusion.Values.Count > 0)
            .ToList();
    }

    private static Regex? TryRegex(string pattern)
    {
        // Regex parse errors derive from ArgumentException, so any invalid pattern yields null
        // instead of throwing.
        try { return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout); }
        catch (ArgumentException) { return null; }
    }

    private static bool MatchesRegex(Regex expression, string value)
    {
        try { return expression.IsMatch(value); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    /// <summary>
    /// Culture-aware and case-insensitive. An empty value returns index 0 and would match, but the
    /// value parsers never produce empty values.
    /// </summary>
    private static bool ContainsIgnoringCase(string text, string value) =>
        CultureInfo.CurrentCulture.CompareInfo.IndexOf(text, value, CompareOptions.IgnoreCase) >= 0;
    /// <summary>
    /// Invariant culture, so "1.5" parses while "1,5" does not.
    /// </summary>
    private static bool TryNumber(string value, out double number) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    /// <summary>
    /// Negative day counts are rejected, so the condition evaluates false.
    /// </summary>
    private static bool TryDays(string value, out double days) => TryNumber(value, out days) && days >= 0;

    private string Localized(string source) => IxnotorLocalizer.Phrase(source, _language);
    private string Format(string source, params object[] arguments) => IxnotorLocalizer.Format(source, _language, arguments);

    /// <summary>
    /// Path and DirectoryPath are normalized forms of the file's location. MonitoredFolderPath is
    /// its normalized FolderPath.
    /// </summary>
    private sealed record Context(string Path, string DirectoryPath, string MonitoredFolderPath);
    private sealed record CompiledCondition(
        RuleCondition Condition,
        IReadOnlyList<string> Values,
        IReadOnlyList<Regex> Expressions);
    private sealed record CompiledGroup(RuleMatchMode MatchMode, IReadOnlyList<CompiledCondition> Conditions);
    private sealed record CompiledExclusion(ExclusionKind Kind, IReadOnlyList<string> Values);
    private sealed record CompiledRule(
        OrganizationRule Rule,
        IReadOnlyList<CompiledCondition> Conditions,
        IReadOnlyList<CompiledGroup> Groups,
        IReadOnlyList<CompiledExclusion> Exclusions);
    /// <summary>
    /// The value returned by Confinement. ApplyDestinationConfinement blocks EscapesRoot plans and
    /// marks OutsideRoot plans ForegroundOnly.
    /// </summary>
    public enum DestinationConfinement { InsideRoot, EscapesRoot, OutsideRoot }
}
