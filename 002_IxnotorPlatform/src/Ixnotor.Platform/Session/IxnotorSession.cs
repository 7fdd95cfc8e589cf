/*
 * Holds the running application's state (settings, rules and exclusions, local tags, the operation
 * ledger) and ties scanning, planning, executing and undoing file moves together. A scan walks the
 * enabled folders and, only when some enabled rule needs them, stores duplicate paths and
 * extracted text in fields that the rule engine later reads. Plans are executed under a one-slot
 * semaphore shared by manual tidies, stepped tidies, undo and background automation. Each
 * execution writes a batch record and per-item logs to the ledger, and wraps its file changes in
 * the self-event suppressor. Settings and rule changes are saved at once, restart the watchers and
 * timer, and raise Changed.
 */
using System.Runtime.InteropServices;
using Ixnotor.Core.Files;
using Ixnotor.Core.History;
using Ixnotor.Core.Licensing;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Models;
using Ixnotor.Core.Monitoring;
using Ixnotor.Core.Preview;
using Ixnotor.Core.Rules;
using Ixnotor.Platform.Storage;
using Ixnotor.Platform.Files;
using Ixnotor.Platform.Execution;
using Ixnotor.Platform.Licensing;

namespace Ixnotor.Platform.Session;

/// <summary>
/// The whole running application as one object: settings, rules, the ledger, the scanner, and the
/// single lock that keeps a manual tidy and a background one from running at the same time.
/// </summary>
public sealed partial class IxnotorSession : IDisposable
{
    /// <summary>Where a scan is: files found so far, the folder being read, and its place among the watched folders.</summary>
    public readonly record struct ScanProgress(
        int Files,
        string Folder,
        int FolderIndex,
        int FolderCount);
    private readonly SessionPaths _paths;
    private readonly OperationLedger _ledger;
    private readonly FileScanner _scanner;
    private readonly LocalTagBook _tags;
    private readonly FolderWatcher _watcher;
    private readonly TimeProvider _clock;
    private readonly ILicenseService _licenses;
    private readonly LicenseKeyStore _licenseKey;
    /// <summary>
    /// The periodic background-tidy timer; RestartScheduledScan disposes and replaces it, and it
    /// stays null when no period applies.
    /// </summary>
    private ITimer? _scheduledScan;
    /// <summary>
    /// The total number of characters that one content index may hold across all files, not a
    /// per-file limit.
    /// </summary>
    private const long MaximumIndexedCharacters = 16_000_000;

    public AppSettings Settings { get; private set; }
    public IReadOnlyList<OrganizationRule> Rules { get; private set; }
    public IReadOnlyList<ExclusionRule> Exclusions { get; private set; }

    /// <summary>A background tidy has just changed the folders — every read model should reload.</summary>
    public event Action<TidyResult>? BackgroundTidied;

    /// <summary>Settings, rules, watchers or licence changed and the UI should follow.</summary>
    public event Action? Changed;

    // A folder we just moved files into must not immediately wake the watcher that moved them.
    private readonly SelfEventSuppressor _suppressor = new();
    // Manual tidy and background automation walk the same folders and write the same ledger.
    private readonly SemaphoreSlim _exclusive = new(1, 1);
    /// <summary>
    /// Paths that belong to any duplicate group found by the last scan that needed them; Engine()
    /// reads them until the next Scan replaces them.
    /// </summary>
    private IReadOnlySet<string> _duplicatePaths = new HashSet<string>();
    // Extracted text of every content-rule file. Extraction costs real time, so a scan parses each
    // file once and caches it by size and modification time: an unchanged file costs nothing on the
    // next scan, and a changed one is re-read rather than answered from a stale cache.
    private IReadOnlyDictionary<string, string> _contentIndex = new Dictionary<string, string>();
    /// <summary>
    /// Keyed by path with the Windows comparer, so casing differences in a path reuse the same
    /// entry.
    /// </summary>
    private readonly Dictionary<string, (long Size, DateTimeOffset Modified, string Text)> _contentCache =
        new(WindowsPath.Comparer);

    public IxnotorSession(SessionPaths paths, TimeProvider? clock = null, TimeSpan? watchDebounce = null,
        ILicenseService? licenses = null)
    {
        _paths = paths;
        // Without an injected clock or licence service, the session falls back to the system clock
        // and the built-in licence service.
        _clock = clock ?? TimeProvider.System;
        _licenses = licenses ?? new DodoLicenseService();
        _licenseKey = new LicenseKeyStore(paths.LicenseKeyPath);
        // The data folder is created before anything is loaded or saved, so the settings, rules,
        // tags and ledger files below have a folder to live in on first launch.
        Directory.CreateDirectory(paths.DataFolder);

        // Folder paths are rewritten to long-path form on load so that every later comparison
        // against LongPath.Of results matches.
        this.Settings = WithLongFolderPaths(AppSettings.Load(paths.SettingsPath));

        // The trial clock starts on first launch; seeding it here keeps it identical across every
        // surface that reads it without any of them needing to be opened first.
        if (this.Settings.TrialStartedAt is null)
        {
            this.Settings = this.Settings with { TrialStartedAt = _clock.GetUtcNow() };
            this.Settings.Save(paths.SettingsPath);
        }

        // LoadRules reads Settings.Language when it seeds presets, so it must run after Settings
        // is assigned.
        var loaded = LoadRules();
        this.Rules = loaded.Rules;
        this.Exclusions = loaded.Exclusions;

        // Rules saved by an older build gain the document-kind folder from the shipped presets.
        IReadOnlyList<OrganizationRule>? refreshed =
            PresetRestore.WithDocumentKindFolder(Rules, ShippedPresets());
        // A null result means no rule needed the folder, so the rules file is rewritten only when
        // something changed.
        if (refreshed is not null)
        {
            Rules = refreshed;
            AtomicFile.WriteAllText(_paths.RulesPath,
                RulePackageCodec.Encode(Rules, Exclusions));
        }

        RelocalizeBuiltInRules();
        this._scanner = new FileScanner(
            notProjects: () => Settings.NotProjectFolders.ToList());

        this._tags = LocalTagBook.FromJson(
            File.Exists(paths.LocalTagsPath) ? File.ReadAllText(paths.LocalTagsPath) : null);

        this._ledger = new OperationLedger(paths.LedgerPath);
        // Interrupted batches are recovered before the watcher exists, so no background tidy can
        // write to the ledger while recovery is under way.
        _ledger.RecoverInterruptedBatches(_clock.GetUtcNow());

        this._watcher = new FolderWatcher(_scanner, _suppressor, debounce: watchDebounce);
        // Watcher events start a background tidy without awaiting it; the returned task is
        // dropped.
        this._watcher.FilesReady += files => TidyInBackgroundAsync(files);
        // A rescan passes null files, which makes TidyInBackgroundAsync scan every background root
        // itself.
        this._watcher.RescanNeeded += _ => TidyInBackgroundAsync(files: null);
    }

    // MARK: Settings and rules

    public IxnotorLanguage Language => IxnotorLocalizer.Resolve(Settings.Language);

    /// <summary>Watched folders that aren't paused.</summary>
    public IEnumerable<WatchedFolder> EnabledFolders => Settings.Folders.Where(folder => folder.IsEnabled);

    /// <summary>
    /// Whether any rule wants the folders organised beneath the ones being watched directly — the
    /// scan then reaches project folders and whatever they hold.
    /// </summary>
    public bool ScansSubfolders =>
        Rules.Any(rule => rule.IsEnabled && rule.IncludesSubfolders);

    /// <summary>Whether any rule reasons about duplicates; only then does a scan look for them.</summary>
    public bool NeedsDuplicateAnalysis =>
        Rules.Any(rule => rule.IsEnabled && rule.AllConditionKinds.Contains(RuleConditionKind.IsDuplicateFile));

    /// <summary>
    /// Flattens every duplicate group into one set, so each member of each group counts as a
    /// duplicate path.
    /// </summary>
    private static IReadOnlySet<string> DuplicatePaths(IEnumerable<FileRecord> files, CancellationToken cancellationToken) =>
        DuplicateDetector.FindDuplicates(files, cancellationToken)
            .SelectMany(group => group)
            .ToHashSet(WindowsPath.Comparer);

    /// <summary>Whether any rule looks inside files.</summary>
    public bool NeedsContentSearch =>
        Rules.Any(rule => rule.IsEnabled &&
                          rule.AllConditionKinds.Contains(RuleConditionKind.ContentContains));

    /// <summary>
    /// Extracts text from every file a content rule can read. Cached by size and modification time,
    /// so only new or changed files are read again. A file that yields no text is absent — the rule
    /// does not match it.
    /// </summary>
    private IReadOnlyDictionary<string, string> ContentIndex(IEnumerable<FileRecord> files,
        CancellationToken cancellationToken)
    {
        // The lock serialises cache access, because scans, selections, dry runs and background
        // tidies can all build an index.
        lock (_contentCache)
        {
            var index = new Dictionary<string, string>(WindowsPath.Comparer);
            // The index as a whole stays within a character budget; a document that would overflow
            // it is skipped, and smaller ones after it can still fit.
            long indexed = 0L;
            foreach (FileRecord file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!ContentExtractor.CanRead(file.Extension)) continue;

                string text;
                // A hit needs both the size and the modification time to match; an edit that keeps
                // the size but changes the time is extracted again.
                if (_contentCache.TryGetValue(file.Path, out var cached) &&
                    cached.Size == file.ByteSize && cached.Modified == file.ModifiedAt)
                {
                    text = cached.Text;
                }
                else
                {
                    text = ContentExtractor.Extract(file.Path, file.Extension);
                    // Empty results are cached too, so a file that yields no text is not re-read
                    // while it stays unchanged.
                    _contentCache[file.Path] = (file.ByteSize, file.ModifiedAt, text);
                }

                // The budget is checked per file: with 15,999,000 characters indexed, a
                // 2,000-character text is skipped, but a later 500-character one still fits.
                if (!string.IsNullOrEmpty(text) && indexed + text.Length <= MaximumIndexedCharacters)
                {
                    index[file.Path] = text;
                    indexed += text.Length;
                }
            }
            // A cache far larger than the current index is dropped and rebuilt as files are read again.
            if (_contentCache.Count > 4 * Math.Max(index.Count, 1000))
            {
                _contentCache.Clear();
            }
            return index;
        }
    }

    /// <summary>
    /// Whether any rule decides by where a file was downloaded from; only then does a scan read
    /// that origin.
    /// </summary>
    public bool NeedsSourceApplication =>
        Rules.Any(rule => rule.IsEnabled &&
                          rule.AllConditionKinds.Contains(RuleConditionKind.SourceApplication));

    public void UpdateSettings(Func<AppSettings, AppSettings> change)
    {
        IxnotorLanguage before = Language;
        // WithLongFolderPaths runs on every change, so folders added through any setter are stored
        // in long-path form.
        Settings = WithLongFolderPaths(change(Settings));
        Settings.Save(_paths.SettingsPath);
        // Built-in rules are relocalized only when the resolved language actually differs, while
        // watching always restarts.
        if (Language != before)
            RelocalizeBuiltInRules();
        RestartWatching();
        Changed?.Invoke();
    }

    /// <summary>
    /// Hands PresetRestore a predicate saying whether a rule's fixed destination folder already
    /// exists: a rooted path is checked as given, a relative one under any configured folder with
    /// '/' turned into '\', and an empty one counts as missing.
    /// </summary>
    private bool RelocalizeBuiltInRules()
    {
        List<string> roots = Settings.Folders.Select(folder => folder.Path).ToList();
        IReadOnlyList<OrganizationRule>? relocalized = PresetRestore.Relocalized(
            Rules, ShippedPresets(), Language, destination =>
            {
                string folder = PresetRestore.FixedFolder(destination);
                if (folder.Length == 0) return false;
                if (Path.IsPathRooted(folder)) return Directory.Exists(folder);
                return roots.Any(root => Directory.Exists(Path.Combine(root, folder.Replace('/', '\\'))));
            });
        // A null result means nothing was relocalized, so the rules file is left untouched.
        if (relocalized is null) return false;
        Rules = relocalized;
        AtomicFile.WriteAllText(_paths.RulesPath, RulePackageCodec.Encode(Rules, Exclusions));
        return true;
    }

    /// <summary>
    /// Builds one preset list per non-default language from files named presets.&lt;code&gt;.json;
    /// a language without a file is simply absent from the dictionary.
    /// </summary>
    private Dictionary<IxnotorLanguage, IReadOnlyList<OrganizationRule>> ShippedPresets()
    {
        var presets = new Dictionary<IxnotorLanguage, IReadOnlyList<OrganizationRule>>();
        foreach (IxnotorLanguage language in Enum.GetValues<IxnotorLanguage>().Where(language => language != default))
        {
            string file = Path.Combine(_paths.PresetsFolder, "presets." + IxnotorLocalizer.Code(language) + ".json");
            if (!File.Exists(file)) continue;
            // Only preset rules are kept, each copied through CopyForImport with its PresetId set
            // again on the copy, so it can be matched against installed rules.
            presets[language] = RulePackageCodec.Decode(File.ReadAllText(file)).Rules
                .Where(rule => rule.PresetId is not null)
                .Select(rule => RulePackageCodec.CopyForImport(rule, rule.Name, "", false) with { PresetId = rule.PresetId })
                .ToList();
        }
        return presets;
    }

    public void UpdateRules(IReadOnlyList<OrganizationRule> rules, IReadOnlyList<ExclusionRule>? exclusions = null)
    {
        // Rules are replaced wholesale and written atomically before watching restarts, since
        // ScansSubfolders and the content, duplicate and source needs all derive from them.
        Rules = rules;
        // A null exclusions argument keeps the current exclusions.
        Exclusions = exclusions ?? Exclusions;
        AtomicFile.WriteAllText(_paths.RulesPath, RulePackageCodec.Encode(Rules, Exclusions));
        RestartWatching();
        Changed?.Invoke();
    }

    public void SetPreset(string presetId, bool enabled) =>
        UpdateRules(PresetCatalog.SetPreset(Rules, presetId, enabled, () => StarterRule(presetId)));

    public void SetRuleEnabled(Guid ruleId, bool enabled) =>
        UpdateRules(Rules.Select(rule => rule.Id == ruleId ? rule with { IsEnabled = enabled } : rule).ToList());

    public void AddRule(OrganizationRule rule) =>
        UpdateRules(Rules.Prepend(rule).ToList());

    public void UpdateRule(Guid ruleId, Func<OrganizationRule, OrganizationRule> change) =>
        UpdateRules(Rules.Select(rule => rule.Id == ruleId ? change(rule) : rule).ToList());

    public void RemoveRule(Guid ruleId) =>
        UpdateRules(Rules.Where(rule => rule.Id != ruleId).ToList());

    public string ExportRules() => RulePackageCodec.Encode(Rules, Exclusions);

    /// <summary>
    /// Imported rules and exclusions are appended after the existing ones and never replace them;
    /// the returned pair counts the imported rules and exclusions.
    /// </summary>
    public (int, int) ImportRules(string json)
    {
        RuleExportPackage package = RulePackageCodec.Decode(json);
        List<OrganizationRule> rules = package.Rules
            .Select(rule => RulePackageCodec.CopyForImport(rule,
                IxnotorLocalizer.Phrase("导入规则", Language), IxnotorLocalizer.Phrase("导入", Language), true))
            .ToList();
        List<ExclusionRule> exclusions = package.Exclusions
            .Select(exclusion => RulePackageCodec.CopyForImport(exclusion))
            .ToList();
        UpdateRules(Rules.Concat(rules).ToList(), Exclusions.Concat(exclusions).ToList());
        return (rules.Count, exclusions.Count);
    }

    /// <summary>
    /// Tries the preset file for the current language, then the English one; returns null if
    /// neither file exists or no rule carries the requested PresetId.
    /// </summary>
    private OrganizationRule? StarterRule(string presetId)
    {
        string file = Path.Combine(_paths.PresetsFolder, "presets." + IxnotorLocalizer.Code(Language) + ".json");
        if (!File.Exists(file))
            file = Path.Combine(_paths.PresetsFolder, "presets.en.json");
        if (!File.Exists(file))
            return null;
        OrganizationRule? preset = RulePackageCodec.Decode(File.ReadAllText(file)).Rules
            .FirstOrDefault(candidate => candidate.PresetId == presetId);
        return preset is null
            ? null
            : RulePackageCodec.CopyForImport(preset, preset.Name, "", false) with { PresetId = presetId };
    }

    public IReadOnlyList<ExclusionRule> KeptPlaces =>
        Exclusions.Where(exclusion => exclusion.Kind == ExclusionKind.FolderPath).ToList();

    public void AddFolder(string path)
    {
        string full = LongPath.Of(path);
        // Duplicates are detected after long-path normalisation, so adding an already watched
        // folder does nothing.
        if (Settings.Folders.Any(folder => WindowsPath.AreEqual(folder.Path, full))) return;
        UpdateSettings(settings => settings with
        {
            Folders = settings.Folders.Append(new WatchedFolder { Path = full }).ToList()
        });
    }

    public bool IsTidiedInBackground(string folder)
    {
        // Background tidying counts only when automation is on and the folder is both enabled and
        // set to tidy in background.
        if (!Settings.BackgroundAutomationEnabled) return false;
        string full = LongPath.Of(folder);
        return EnabledFolders.Any(watched =>
            watched.TidiesInBackground && WindowsPath.AreEqual(LongPath.Of(watched.Path), full));
    }

    public void StopTidyingInBackground(string folder)
    {
        string full = LongPath.Of(folder);
        // The matches are captured in a list first, because each UpdateFolder call replaces
        // Settings, saves it and restarts watching.
        foreach (WatchedFolder watched in Settings.Folders
                     .Where(candidate => WindowsPath.AreEqual(LongPath.Of(candidate.Path), full)).ToList())
        {
            UpdateFolder(watched.Path, current => current with { TidiesInBackground = false });
        }
    }

    public void UpdateFolder(string path, Func<WatchedFolder, WatchedFolder> change) =>
        UpdateSettings(settings => settings with
        {
            Folders = settings.Folders
                .Select(folder => WindowsPath.AreEqual(folder.Path, path) ? change(folder) : folder)
                .ToList()
        });

    public void RemoveFolder(string path) =>
        UpdateSettings(settings => settings with
        {
            Folders = settings.Folders.Where(folder => !WindowsPath.AreEqual(folder.Path, path)).ToList()
        });

    /// <summary>
    /// Replaces the folder list with exactly the chosen folders: entries already present are reused
    /// so their flags survive, repeats are dropped, and folders that were not chosen are removed.
    /// </summary>
    public void CompleteOnboarding(IEnumerable<string> folders)
    {
        var chosen = new List<WatchedFolder>();
        foreach (string path in folders.Select(folder => LongPath.Of(folder)))
        {
            if (chosen.Any(folder => WindowsPath.AreEqual(folder.Path, path))) continue;
            chosen.Add(Settings.Folders.FirstOrDefault(folder => WindowsPath.AreEqual(folder.Path, path))
                       ?? new WatchedFolder { Path = path });
        }
        UpdateSettings(settings => settings with { Folders = chosen, OnboardingCompleted = true });
    }

    private static AppSettings WithLongFolderPaths(AppSettings settings) =>
        settings with
        {
            Folders = settings.Folders.Select(folder => folder with { Path = LongPath.Of(folder.Path) }).ToList()
        };

    public void Keep(string path)
    {
        string normalized = LongPath.Of(path);
        // If an enabled kept entry for the path already exists nothing changes; otherwise any
        // other folder exclusion for that path is removed and a fresh entry appended.
        if (KeptPlaces.Any(kept => kept.IsEnabled && WindowsPath.AreEqual(kept.Value, normalized))) return;
        UpdateRules(Rules, Exclusions
            .Where(exclusion => exclusion.Kind != ExclusionKind.FolderPath || !WindowsPath.AreEqual(exclusion.Value, normalized))
            .Append(new ExclusionRule { Kind = ExclusionKind.FolderPath, Value = normalized })
            .ToList());
    }

    public void MarkNotProject(string path)
    {
        string normalized = WindowsPath.Normalize(path);
        // Not-project paths are stored after WindowsPath.Normalize and skipped if already listed.
        if (Settings.NotProjectFolders.Any(existing => WindowsPath.AreEqual(existing, normalized))) return;
        UpdateSettings(settings => settings with
        {
            NotProjectFolders = settings.NotProjectFolders.Append(normalized).ToList()
        });
    }

    public void RestoreProjectProtection(string path) =>
        UpdateSettings(settings => settings with
        {
            NotProjectFolders = settings.NotProjectFolders
                .Where(existing => !WindowsPath.AreEqual(existing, path))
                .ToList()
        });

    public void StopKeeping(Guid exclusionId) =>
        UpdateRules(Rules, Exclusions.Where(exclusion => exclusion.Id != exclusionId).ToList());

    private (IReadOnlyList<OrganizationRule> Rules, IReadOnlyList<ExclusionRule> Exclusions) LoadRules()
    {
        // An existing rules file always wins, even if it holds no rules; presets are only used
        // when there is no file.
        if (File.Exists(_paths.RulesPath))
        {
            RuleExportPackage package = RulePackageCodec.Decode(File.ReadAllText(_paths.RulesPath));
            return (package.Rules, package.Exclusions);
        }

        string presets = Path.Combine(_paths.PresetsFolder,
            "presets." + IxnotorLocalizer.Code(IxnotorLocalizer.Resolve(Settings.Language)) + ".json");
        if (!File.Exists(presets))
            presets = Path.Combine(_paths.PresetsFolder, "presets.en.json");
        IReadOnlyList<OrganizationRule> rules = File.Exists(presets)
            ? RulePackageCodec.Decode(File.ReadAllText(presets)).Rules
            : Array.Empty<OrganizationRule>();
        // On first run the seeded presets are written straight away, so later launches read the
        // rules file instead of the presets.
        AtomicFile.WriteAllText(_paths.RulesPath, RulePackageCodec.Encode(rules, Array.Empty<ExclusionRule>()));
        return (rules, Array.Empty<ExclusionRule>());
    }

    public static IReadOnlyList<WatchedFolder> SuggestedFolders() =>
        new[] { KnownFolders.Downloads, KnownFolders.Desktop, KnownFolders.Documents }
            .Where(Directory.Exists)
            .Select(path => new WatchedFolder { Path = WindowsPath.Normalize(path) })
            .ToList();

    // MARK: Scanning and planning

    public IReadOnlyList<FileRecord> Scan(CancellationToken cancellationToken = default) =>
        Scan(null, cancellationToken);

    public IReadOnlyList<FileRecord> Scan(IProgress<ScanProgress>? progress, CancellationToken cancellationToken = default)
    {
        // IsScanning stays set for the whole walk and is cleared in finally, even when the scan is
        // cancelled or throws.
        _suppressor.IsScanning = true;
        try
        {
            List<WatchedFolder> folders = EnabledFolders.ToList();
            var files = new List<FileRecord>();
            for (int i = 0; i < folders.Count; i++)
            {
                int before = files.Count;
                // Copies of the loop index and the running count are taken, because the progress
                // callback closes over them and would otherwise see later values of i.
                int index = i;
                progress?.Report(new ScanProgress(before, folders[i].Path, i, folders.Count));
                // Progress reports a running total: if the first folder gave 120 files and the
                // scanner has found 30 in the second, the report says 150.
                files.AddRange(_scanner.Scan(folders[i].Path, ScansSubfolders, int.MaxValue, cancellationToken,
                    progress is null
                        ? null
                        : new Action<string, int>((directory, found) =>
                            progress.Report(new ScanProgress(before + found, directory, index, folders.Count))),
                    NeedsSourceApplication));
                progress?.Report(new ScanProgress(files.Count, folders[i].Path, i, folders.Count));
            }

            // Both fields are replaced on every scan, with empty collections when no rule needs
            // them, so no earlier analysis carries over.
            _duplicatePaths = NeedsDuplicateAnalysis
                ? DuplicatePaths(files, cancellationToken)
                : new HashSet<string>();
            _contentIndex = NeedsContentSearch
                ? ContentIndex(files, cancellationToken)
                : new Dictionary<string, string>();
            return files;
        }
        finally
        {
            _suppressor.IsScanning = false;
        }
    }

    public IReadOnlyList<UncoveredGroup> UncoveredGroups(IReadOnlyList<FileRecord> files, IReadOnlyList<OrganizationPlan> plans) =>
        Uncovered.Build(files, plans, EnabledFolders.Select(folder => folder.Path), Settings.IgnoredUncoveredExtensions);

    public void CreateRuleFor(string extension)
    {
        string ext = extension.Trim().ToLowerInvariant();
        if (ext.Length == 0) return;
        // Any rule, enabled or not, already matching this extension by FileExtension condition
        // blocks a new one; the comparison trims and ignores case.
        if (Rules.Any(rule => rule.ConditionKind == RuleConditionKind.FileExtension &&
                              string.Equals(rule.ConditionValue.Trim(), ext, StringComparison.OrdinalIgnoreCase)))
            return;
        UpdateRules(Rules
            .Append(Uncovered.RuleFor(ext, IxnotorLocalizer.Format("%@ 文件整理", Language, ext.ToUpperInvariant())))
            .ToList());
    }

    public void IgnoreUncovered(string extension) =>
        UpdateSettings(settings => settings with
        {
            IgnoredUncoveredExtensions = settings.IgnoredUncoveredExtensions
                .Append(extension.ToLowerInvariant())
                .Distinct()
                .ToList()
        });

    /// <summary>
    /// Uses the duplicates and content text from the last Scan, so plans are only as current as
    /// that scan.
    /// </summary>
    public RuleEngine Engine() => Engine(_duplicatePaths, _contentIndex);

    private RuleEngine Engine(IReadOnlySet<string> duplicatePaths, IReadOnlyDictionary<string, string> contentIndex) =>
        new RuleEngine(contentIndex, LocalTags(), duplicatePaths, Language, null, _scanner.IsProjectDirectory);

    public IReadOnlyDictionary<string, IReadOnlyList<string>> LocalTags()
    {
        // Tags are read under the same lock that UpdateLocalTags holds while executions change and
        // save them on worker threads.
        lock (_tags)
        {
            return _tags.Snapshot();
        }
    }

    private void UpdateLocalTags(Action<LocalTagBook> change)
    {
        lock (_tags)
        {
            change(_tags);
            AtomicFile.WriteAllText(_paths.LocalTagsPath, _tags.ToJson());
        }
    }

    public IReadOnlyList<OrganizationPlan> PlanSelection(IEnumerable<string> paths)
    {
        var files = new List<FileRecord>();
        var seen = new HashSet<string>(WindowsPath.Comparer);
        foreach (string selected in paths)
        {
            string full = LongPath.Of(selected);
            IReadOnlyList<FileRecord> found;
            // A folder is scanned the way a watched folder would be, an existing file becomes a
            // single record, and any other path contributes nothing.
            if (Directory.Exists(full))
                found = _scanner.Scan(full, ScansSubfolders, int.MaxValue, default, null, NeedsSourceApplication);
            else if (File.Exists(full) && _scanner.Record(full, Path.GetDirectoryName(full)) is { } record)
                found = [record];
            else
                found = [];

            foreach (FileRecord file in found)
            {
                // Overlapping selections, such as a folder together with a file inside it, add
                // each file only once.
                if (seen.Add(file.Path))
                    files.Add(file);
            }
        }
        // Duplicates come from the last full scan, while content text is refreshed for the
        // selected files.
        return Engine(_duplicatePaths, WithFreshContent(files)).BuildPlans(files, Rules, Exclusions, true, false);
    }

    /// <summary>
    /// Fresh entries win on a path collision because they come last in the concatenation: if the
    /// old index holds "a" for a path and the fresh one holds "b", the result holds "b".
    /// </summary>
    private IReadOnlyDictionary<string, string> WithFreshContent(IReadOnlyList<FileRecord> files)
    {
        if (!NeedsContentSearch) return _contentIndex;
        IReadOnlyDictionary<string, string> fresh = ContentIndex(files, CancellationToken.None);
        return _contentIndex.Concat(fresh)
            .GroupBy(pair => pair.Key, WindowsPath.Comparer)
            .ToDictionary(group => group.Key, group => group.Last().Value, WindowsPath.Comparer);
    }

    public IReadOnlyList<OrganizationPlan> BuildPlans(IReadOnlyList<FileRecord> files) =>
        Engine().BuildPlans(files, Rules, Exclusions, true, false);

    public IReadOnlyList<OrganizationPlan> DryRun(Guid ruleId, CancellationToken cancellationToken = default)
    {
        OrganizationRule? rule = Rules.FirstOrDefault(candidate => candidate.Id == ruleId);
        if (rule is null) return Array.Empty<OrganizationPlan>();
        // The rule is forced on for the preview, so even a disabled rule shows what it would do.
        rule = rule with { IsEnabled = true };

        List<FileRecord> files;
        _suppressor.IsScanning = true;
        try
        {
            // The scan is widened if this rule alone needs subfolders or the download source, even
            // when no other rule does.
            files = EnabledFolders.SelectMany(folder => _scanner.Scan(folder.Path,
                    ScansSubfolders || rule.IncludesSubfolders, int.MaxValue, cancellationToken, null,
                    NeedsSourceApplication || rule.AllConditionKinds.Contains(RuleConditionKind.SourceApplication)))
                .ToList();
        }
        finally
        {
            _suppressor.IsScanning = false;
        }

        List<OrganizationRule> rules = Rules.Select(other => other.Id == ruleId ? rule : other).ToList();
        // Duplicates and content are computed here only when this rule needs them but the regular
        // scan would not have; the results are local and do not replace the session's fields.
        IReadOnlySet<string> duplicates =
            rule.AllConditionKinds.Contains(RuleConditionKind.IsDuplicateFile) && !NeedsDuplicateAnalysis
                ? DuplicatePaths(files, cancellationToken)
                : _duplicatePaths;
        IReadOnlyDictionary<string, string> content =
            rule.AllConditionKinds.Contains(RuleConditionKind.ContentContains) && !NeedsContentSearch
                ? ContentIndex(files, cancellationToken)
                : _contentIndex;
        return Engine(duplicates, content).BuildPlans(files, rule, Exclusions, rules, false, cancellationToken);
    }

    public (int Reach, int Claimed, int Measured) RuleReach(Guid ruleId, CancellationToken cancellationToken = default)
    {
        OrganizationRule? rule = Rules.FirstOrDefault(candidate => candidate.Id == ruleId);
        if (rule is null) return (0, 0, 0);
        IReadOnlyList<OrganizationPlan> reach = DryRun(ruleId, cancellationToken);
        // A disabled rule claims nothing, so the third value falls back to its reach rather than a
        // scan count.
        if (!rule.IsEnabled) return (reach.Count, 0, reach.Count);
        // This full Scan replaces the session's cached duplicates and content index.
        IReadOnlyList<FileRecord> files = Scan(cancellationToken);
        int claimed = BuildPlans(files).Count(plan => plan.Rule?.Id == ruleId);
        // Claimed is capped at the reach: with a reach of 40 and 35 files going to this rule in
        // the full plan, the result is (40, 35, number of scanned files).
        return (reach.Count, Math.Min(claimed, reach.Count), files.Count);
    }

    public OrganizationRule? PresetStarter(string presetId) => StarterRule(presetId);

    public OrganizationRule? BuiltInVersion(OrganizationRule rule) =>
        rule.PresetId is { } presetId ? StarterRule(presetId) : null;

    public bool IsModifiedPreset(OrganizationRule rule)
    {
        OrganizationRule? builtIn = BuiltInVersion(rule);
        // A rule counts as modified only if it differs from its built-in starter and matches no
        // shipped language version.
        return builtIn is not null &&
               PresetRestore.IsModified(rule, builtIn) &&
               PresetRestore.ShippedLanguage(rule, ShippedPresets()) is null;
    }

    public void RestoreDefault(Guid ruleId)
    {
        OrganizationRule? rule = Rules.FirstOrDefault(candidate => candidate.Id == ruleId);
        if (rule is null) return;
        OrganizationRule? starter = BuiltInVersion(rule);
        // Rules without a PresetId, and presets missing from the preset files, are left unchanged.
        if (starter is null) return;
        UpdateRule(ruleId, _ => PresetRestore.Restored(rule, starter));
    }

    public IReadOnlyList<TidyPreview> Previews(IReadOnlyList<OrganizationPlan> plans) =>
        TidyPreview.Build(plans, EnabledFolders.Select(folder => folder.Path),
            count => IxnotorLocalizer.Format("其他 %d 处", Language, count),
            kind => IxnotorLocalizer.Phrase(RawValueEnumConverter<RuleActionKind>.Raw(kind), Language));

    // MARK: Leftovers

    public IReadOnlyList<Leftover> Leftovers(IReadOnlyList<FileRecord> files, IReadOnlyList<OrganizationPlan> plans,
        CancellationToken cancellationToken = default)
    {
        // Excluded files are filtered out before leftover detection, so kept places never produce
        // leftovers.
        RuleEngine engine = Engine();
        return Ixnotor.Core.Files.Leftovers.Find(
            files.Where(file => !engine.IsExcluded(file, Exclusions)).ToList(),
            LeftoverGuards(plans),
            null,
            cancellationToken);
    }

    public async Task<(TidyResult?, int)> TrashLeftoversAsync(IReadOnlyList<Leftover> items, IReadOnlyList<OrganizationPlan> plans)
    {
        if (items.Count == 0) return (null, 0);
        LeftoverGuards guards = LeftoverGuards(plans);
        // Items are checked again against freshly built guards on a worker thread before anything
        // is moved to the Recycle Bin.
        IReadOnlyList<Leftover> stillValid = await Task.Run(
            () => Ixnotor.Core.Files.Leftovers.StillValid(items, guards)).ConfigureAwait(false);
        // The second value is how many items were dropped as no longer valid: 10 items with 7
        // still valid yield (result, 3); none valid yields (null, 10).
        if (stillValid.Count == 0) return (null, items.Count);
        TidyResult result = await TidyAsync(stillValid.Select(TrashPlan).ToList(), null, OperationExecutionOrigin.Manual)
            .ConfigureAwait(false);
        return (result, items.Count - stillValid.Count);
    }

    public void IgnoreLeftover(Leftover item) =>
        UpdateSettings(settings => settings with
        {
            IgnoredLeftovers = settings.IgnoredLeftovers.Append(item.Id).Distinct().TakeLast(500).ToList()
        });

    private LeftoverGuards LeftoverGuards(IReadOnlyList<OrganizationPlan> plans)
    {
        List<string> kept = Exclusions
            .Where(exclusion => exclusion.IsEnabled && exclusion.Kind == ExclusionKind.FolderPath)
            .Select(exclusion => exclusion.Value)
            .ToList();
        // The screenshots folder, when one is known, is guarded like a kept place.
        if (KnownFolders.Screenshots is { } screenshots)
            kept.Add(screenshots);

        // Folders that pending plans will fill are protected, but plans that trash or delete files
        // do not protect their destinations.
        List<string> upcoming = plans
            .Where(plan => plan.ActionKind is not (RuleActionKind.MoveToTrash or RuleActionKind.DeletePermanently))
            .Select(plan => WindowsPath.GetDirectoryName(plan.DestinationPath))
            .Distinct(WindowsPath.Comparer)
            .ToList();

        // Source folders of completed moves, renames, archives and trashes from recent history,
        // which are folders that a tidy may have emptied.
        HashSet<string> emptied = History()
            .Where(log => log.Outcome == OperationLogOutcome.Completed &&
                          (log.ActionKind is RuleActionKind.MoveToFolder or RuleActionKind.RenameWithDate or RuleActionKind.RenameWithTemplate or RuleActionKind.ArchiveToFolder
                              or RuleActionKind.MoveToTrash))
            .Select(log => WindowsPath.GetDirectoryName(log.SourcePath))
            .ToHashSet(WindowsPath.Comparer);

        var openRoots = new List<string>();
        // If Desktop resolves but Downloads throws, Desktop stays guarded and only Downloads is
        // skipped.
        try
        {
            openRoots.Add(KnownFolders.Desktop);
            openRoots.Add(KnownFolders.Downloads);
        }
        catch (Exception error) when (error is COMException or FileNotFoundException)
        {
            // A shell folder that cannot be resolved is simply not guarded.
        }

        return new LeftoverGuards
        {
            Roots = EnabledFolders.Select(folder => folder.Path).ToList(),
            KeptFolders = kept,
            UpcomingDestinations = upcoming,
            Ignored = Settings.IgnoredLeftovers.ToHashSet(),
            OpenRoots = openRoots,
            EmptiedByTidy = emptied,
            Installers = MsiInstallers.Shared,
            Now = _clock.GetUtcNow()
        };
    }

    private OrganizationPlan TrashPlan(Leftover item)
    {
        // Empty folders get no extension and the Other category; files are classified by their
        // extension.
        bool isFolder = item.Kind == LeftoverKind.EmptyFolder;
        string extension = isFolder ? "" : WindowsPath.GetExtension(item.Path);
        string note = item.Kind switch
        {
            LeftoverKind.EmptyFolder => IxnotorLocalizer.Phrase("空文件夹", Language),
            LeftoverKind.DuplicateCopy => IxnotorLocalizer.Format("和「%@」完全相同", Language,
                WindowsPath.GetFileName(item.OriginalPath ?? "")),
            LeftoverKind.InstalledInstaller => IxnotorLocalizer.Format("已安装「%@」%@", Language,
                item.AppName ?? "", item.AppVersion ?? ""),
            _ => IxnotorLocalizer.Format("已解压到「%@」", Language,
                WindowsPath.GetFileName(item.ExtractedPath ?? "")),
        };

        return new OrganizationPlan
        {
            File = new FileRecord
            {
                Path = item.Path,
                Name = item.Name,
                Extension = extension,
                Category = isFolder ? FileCategory.Other : FileClassifier.Category(extension),
                ByteSize = item.ByteSize,
                ModifiedAt = item.ModifiedAt ?? _clock.GetUtcNow(),
                FolderPath = item.RootPath
            },
            SourcePath = item.Path,
            DestinationPath = RuleEngine.RecycleBinFolder + "\\" + item.Name,
            ActionKind = RuleActionKind.MoveToTrash,
            Note = note
        };
    }

    // MARK: Tidying

    public async Task<TidyResult> TidyAsync(IReadOnlyList<OrganizationPlan> plans, Action<OperationLog>? onItem = null,
        OperationExecutionOrigin origin = OperationExecutionOrigin.Manual, CancellationToken cancellationToken = default)
    {
        // The wait honours cancellation, so a cancelled caller gives up without ever holding the
        // lock.
        await _exclusive.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Execution runs on the thread pool while the semaphore is held, and the semaphore is
            // released in finally even if execution throws.
            return await Task.Run(() => Execute(plans, origin, onItem, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _exclusive.Release();
        }
    }

    private TidyResult Execute(IReadOnlyList<OrganizationPlan> plans, OperationExecutionOrigin origin,
        Action<OperationLog>? onItem, CancellationToken cancellationToken)
    {
        DateTimeOffset started = _clock.GetUtcNow();
        var batch = new OperationBatchRecord
        {
            TotalCount = plans.Count,
            SnapshotId = Guid.NewGuid(),
            Origin = origin,
            CreatedAt = started,
            UpdatedAt = started
        };
        // The batch is saved before any file is touched, so the ledger has a record even if
        // execution stops partway.
        _ledger.Save(batch);

        List<string> touched = plans.SelectMany(plan => new[] { plan.SourcePath, plan.DestinationPath }).ToList();
        // Every source and destination path is suppressed before moving, so the watcher does not
        // react to this tidy's own changes.
        _suppressor.Begin(touched);
        IReadOnlyList<OperationLog> logs = Array.Empty<OperationLog>();
        try
        {
            logs = new OrganizationExecutor(Language, _clock).Execute(plans, Settings.ConflictStrategy, origin,
                batch.Id, batch.SnapshotId.Value, onItem, cancellationToken);
            _ledger.Save(logs);
            UpdateLocalTags(book => book.ApplyRun(logs));
        }
        finally
        {
            // Suppression is ended with the destinations the logs report; if the executor throws,
            // logs stays empty and the exception skips finalising the batch.
            _suppressor.End(touched, logs.Select(log => log.DestinationPath));
        }

        OperationLogOutcomeCounts counts = OperationLogOutcomeCounts.Of(logs);
        // Interrupted items are counted as skipped, and any interruption is passed to FinalStatus.
        _ledger.Save(batch with
        {
            Status = OperationBatchRecord.FinalStatus(counts.Completed, counts.Failed, counts.Interrupted > 0, false),
            UpdatedAt = _clock.GetUtcNow(),
            CompletedCount = counts.Completed,
            FailedCount = counts.Failed,
            SkippedCount = counts.Skipped + counts.Interrupted
        });
        Changed?.Invoke();
        return new TidyResult(batch.Id, batch.SnapshotId.Value, logs, _clock.GetUtcNow() - started);
    }

    /// <summary>
    /// Only saves the batch record; each step takes the semaphore on its own, so other tidies can
    /// run between steps.
    /// </summary>
    public SteppedTidy BeginSteppedTidy(int total)
    {
        DateTimeOffset now = _clock.GetUtcNow();
        var batch = new OperationBatchRecord
        {
            TotalCount = total,
            SnapshotId = Guid.NewGuid(),
            Origin = OperationExecutionOrigin.Manual,
            CreatedAt = now,
            UpdatedAt = now
        };
        _ledger.Save(batch);
        return new SteppedTidy(batch);
    }

    public async Task<OperationLog?> ApplyStepAsync(SteppedTidy run, OrganizationPlan plan)
    {
        // A finished run ignores further steps and returns null.
        if (run.Finished) return null;
        await _exclusive.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                string[] touched = [plan.SourcePath, plan.DestinationPath];
                _suppressor.Begin(touched);
                IReadOnlyList<OperationLog> logs = Array.Empty<OperationLog>();
                try
                {
                    // Each step executes a single plan under the run's batch and snapshot ids, so
                    // every step is recorded in the same batch.
                    logs = new OrganizationExecutor(Language, _clock).Execute([plan], Settings.ConflictStrategy,
                        OperationExecutionOrigin.Manual, run.Batch.Id, run.SnapshotId, null, default);
                    _ledger.Save(logs);
                    UpdateLocalTags(book => book.ApplyRun(logs));
                }
                finally
                {
                    _suppressor.End(touched, logs.Select(log => log.DestinationPath));
                }

                // Logs are appended under a lock, because Moved, Failed and FinishSteppedTidy read
                // them from other threads.
                lock (run.Logs)
                {
                    run.Logs.AddRange(logs);
                }
                // Returns the first log for the plan, or null if the executor produced none.
                return logs.FirstOrDefault();
            }).ConfigureAwait(false);
        }
        finally
        {
            _exclusive.Release();
        }
    }

    public TidyResult FinishSteppedTidy(SteppedTidy run)
    {
        List<OperationLog> logs;
        lock (run.Logs)
        {
            logs = run.Logs.ToList();
        }

        // The batch is written only once; later calls just return a result built from the logs
        // collected so far.
        if (!run.Finished)
        {
            run.Finished = true;
            OperationLogOutcomeCounts counts = OperationLogOutcomeCounts.Of(logs);
            // Plans never stepped through count as skipped: with a total of 10 and 6 logs, 4 are
            // added to the skipped count and flagged as an interruption.
            int notReached = Math.Max(0, run.Batch.TotalCount - logs.Count);
            _ledger.Save(run.Batch with
            {
                Status = OperationBatchRecord.FinalStatus(counts.Completed, counts.Failed, notReached > 0, false),
                UpdatedAt = _clock.GetUtcNow(),
                CompletedCount = counts.Completed,
                FailedCount = counts.Failed,
                SkippedCount = counts.Skipped + counts.Interrupted + notReached
            });
            Changed?.Invoke();
        }
        // The duration runs from the batch's creation, so it includes any time between steps.
        return new TidyResult(run.Batch.Id, run.SnapshotId, logs, _clock.GetUtcNow() - run.Batch.CreatedAt);
    }

    // MARK: History

    public List<OperationLog> History() => _ledger.LoadRecent(UndoTransactions.MaximumLoadedLogCount, UndoTransactions.MaximumNonCompletedLogCount);

    public IReadOnlyList<HistoryBatch> HistoryBatches()
    {
        List<OperationLog> history = History();
        // Batches are built together with the latest undoable transaction, taken from the same
        // loaded history.
        return HistoryBatch.Build(history, UndoTransactions.LatestUndo(history));
    }

    public async Task<UndoOutcome> UndoAsync(Guid? snapshotId = null)
    {
        await _exclusive.WaitAsync().ConfigureAwait(false);
        try
        {
            List<OperationLog> history = History();
            // Without a snapshot id the latest undoable transaction is used; an empty transaction
            // returns an empty outcome without touching any file.
            IReadOnlyList<OperationLog> transaction = snapshotId is { } snapshot
                ? UndoTransactions.UndoForSnapshot(history, snapshot)
                : UndoTransactions.LatestUndo(history);
            if (transaction.Count == 0)
                return new UndoOutcome(Array.Empty<(Guid, string)>(), null);

            List<string> touched = transaction
                .SelectMany(log => new[] { log.SourcePath, log.DestinationPath })
                .ToList();
            _suppressor.Begin(touched);
            var outcome = new UndoOutcome(Array.Empty<(Guid, string)>(), null);
            try
            {
                outcome = await Task.Run(() => OrganizationExecutor.Undo(transaction)).ConfigureAwait(false);
                // Undo results refer back to their logs by operation id, so each ledger update and
                // tag change uses its matching original log.
                Dictionary<Guid, OperationLog> byId = transaction.ToDictionary(log => log.Id);
                _ledger.Save(outcome.Results.Select(result => UndoTransactions.AfterUndo(byId[result.OperationId], result.LandedAt)));
                UpdateLocalTags(book => book.ApplyUndo(
                    outcome.Results.Select(result => (byId[result.OperationId], result.LandedAt))));
            }
            finally
            {
                // Suppression ends with the paths the files landed at after undo.
                _suppressor.End(touched, outcome.Results.Select(result => result.LandedAt));
            }

            Changed?.Invoke();
            return outcome;
        }
        finally
        {
            _exclusive.Release();
        }
    }

    // MARK: Watching

    public void StartWatching() => RestartWatching();

    public TimeSpan? ScheduledScanPeriod
    {
        get
        {
            // There is no schedule without background automation and an active licence or trial;
            // any other ScheduledScan value also means none.
            if (!Settings.BackgroundAutomationEnabled || !HasEntitlement) return null;
            return Settings.ScheduledScan switch
            {
                ScheduledScan.ThirtyMinutes => TimeSpan.FromMinutes(30),
                ScheduledScan.Hourly => TimeSpan.FromHours(1),
                _ => null,
            };
        }
    }

    private void RestartWatching()
    {
        // Every existing watch is removed first, so turning off automation or a folder leaves
        // nothing watching.
        foreach (string folder in _watcher.WatchedFolders)
            _watcher.Unwatch(folder);
        RestartScheduledScan();
        // The timer is rebuilt before this check, since ScheduledScanPeriod applies the same
        // condition.
        if (!Settings.BackgroundAutomationEnabled || !HasEntitlement) return;
        // Folders that no longer exist on disk are skipped rather than watched.
        foreach (WatchedFolder watched in EnabledFolders.Where(folder =>
                     folder.TidiesInBackground && Directory.Exists(folder.Path)))
        {
            _watcher.Watch(watched.Path, ScansSubfolders);
        }
    }

    private void RestartScheduledScan()
    {
        _scheduledScan?.Dispose();
        _scheduledScan = null;
        if (ScheduledScanPeriod is not { } period) return;
        // The timer fires first after one full period, then every period; each tick starts a
        // background tidy without awaiting it.
        _scheduledScan = _clock.CreateTimer(_ => TidyInBackgroundAsync(null), null, period, period);
    }

    private async Task TidyInBackgroundAsync(IReadOnlyList<FileRecord>? files)
    {
        // Rechecked on each run because watcher and timer events can arrive after automation or
        // entitlement has ended.
        if (!Settings.BackgroundAutomationEnabled || !HasEntitlement) return;
        List<string> backgroundRoots = EnabledFolders
            .Where(folder => folder.TidiesInBackground)
            .Select(folder => folder.Path)
            .ToList();
        // A null list from a rescan or timer tick means the background roots are scanned here.
        files ??= backgroundRoots
            .SelectMany(root => _scanner.Scan(root, ScansSubfolders, int.MaxValue, default, null, NeedsSourceApplication))
            .ToList();

        // Only records whose FolderPath equals a background root are kept, so records from other
        // watched folders are dropped.
        List<FileRecord> inRoots = files
            .Where(file => backgroundRoots.Any(root => WindowsPath.AreEqual(root, file.FolderPath)))
            .ToList();
        if (inRoots.Count == 0) return;

        // The engine builds plans, then PlanProjection keeps only the plans that may run in the
        // background.
        IReadOnlyList<OrganizationPlan> plans = PlanProjection.ExecutableBackgroundPlans(
            Engine(_duplicatePaths, WithFreshContent(inRoots)).BuildPlans(inRoots, Rules, Exclusions, false, false));
        if (plans.Count == 0) return;

        TidyResult result = await TidyAsync(plans, null, OperationExecutionOrigin.Background).ConfigureAwait(false);
        // Listeners hear of a background run only if at least one item completed or failed.
        if (result.Counts.Completed > 0 || result.Counts.Failed > 0)
            BackgroundTidied?.Invoke(result);
    }

    public void Dispose()
    {
        // The timer and watcher stop first so no new tidy starts, then the ledger and semaphore
        // are released.
        _scheduledScan?.Dispose();
        _watcher.Dispose();
        _ledger.Dispose();
        _exclusive.Dispose();
    }

    /// <summary>A tidy applied one plan at a time, recorded as a single batch.</summary>
    public sealed class SteppedTidy
    {
        /// <summary>
        /// Guarded by locking the list itself, in ApplyStepAsync, FinishSteppedTidy, Moved and
        /// Failed.
        /// </summary>
        internal List<OperationLog> Logs { get; } = [];

        internal SteppedTidy(OperationBatchRecord batch)
        {
            Batch = batch;
        }

        internal OperationBatchRecord Batch { get; }

        /// <summary>
        /// Set by FinishSteppedTidy; after that, ApplyStepAsync does nothing.
        /// </summary>
        internal bool Finished { get; set; }

        /// <summary>
        /// BeginSteppedTidy always sets a snapshot id, so the null-forgiving access holds for every
        /// run it creates.
        /// </summary>
        public Guid SnapshotId => Batch.SnapshotId!.Value;

        public int Moved
        {
            get
            {
                lock (Logs)
                {
                    return Logs.Count(log => log.Outcome == OperationLogOutcome.Completed);
                }
            }
        }

        public int Failed
        {
            get
            {
                lock (Logs)
                {
                    return Logs.Count(log => log.Outcome == OperationLogOutcome.Failed);
                }
            }
        }
    }
}
