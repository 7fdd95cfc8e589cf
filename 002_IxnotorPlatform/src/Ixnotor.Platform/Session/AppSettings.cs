using System.Text.Json;
using Ixnotor.Core;
using Ixnotor.Core.Localization;
using Ixnotor.Core.Licensing;
using Ixnotor.Core.Rules;
using Ixnotor.Core.Robot;

namespace Ixnotor.Platform.Session;

/// <summary>
/// Those few things a person expects an app to remember about how they like to work. Stored as
/// one JSON file, written whole on every change (a handful of bytes, rarely touched). The
/// folders are held as zero, one, or more: the wizard asks how many at first run; the tray and
/// settings manage them afterwards.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// This is empty rather than null when the key is absent, so callers can enumerate it without a
    /// check.
    /// </summary>
    public IReadOnlyList<WatchedFolder> Folders { get; init; } = [];

    public IxnotorLanguage Language { get; init; }

    public ConflictStrategy ConflictStrategy { get; init; }

    public ScheduledScan ScheduledScan { get; init; }

    /// <summary>
    /// Keys missing from an older file keep these initializers when it is read, so these four come
    /// back on rather than false.
    /// </summary>
    public bool LaunchAtLogin { get; init; } = true;
    public bool NotifyAfterBackgroundTidy { get; init; } = true;
    public bool ShareAnonymousUsage { get; init; } = true;
    public bool BackgroundAutomationEnabled { get; init; } = true;
    public bool OnboardingCompleted { get; init; }

    /// <summary>Folders you've said are not project folders: full names, case-insensitive, and
    /// (from the settings page) volume-agnostic. Saved when you say that a folder whose files
    /// were skipped as a project's is not a project.</summary>
    public IReadOnlyList<string> NotProjectFolders { get; init; } = [];

    /// <summary>
    /// A new or unreadable settings file starts unlicensed.
    /// </summary>
    public LicenseState License { get; init; } = LicenseState.Inactive;
    public DateTimeOffset? TrialStartedAt { get; init; }

    /// <summary>Eject a source volume (a just-mounted disk image) once Ixnotor has drained it.</summary>
    public bool AutoEjectDiskImages { get; init; }

    /// <summary>Has the one-time "I have a tiny robot; picture me tidying your desktop" offer
    /// been made? Shown once (the first time a tidy finds something), never again.</summary>
    public bool RobotIntroShown { get; init; }

    /// <summary>Has the robot switched on yet in this session? Lets the first summon reveal it
    /// with a little physical motion instead of appearing; shown at full size; fine for a
    /// session that loses its window position (it just stays as it last was).</summary>
    public bool RobotHasRun { get; init; }

    /// <summary>Should a robot-led tidy also line your desktop's icons up in the grid
    /// afterwards? A robot-only option (the tray's folder tidying never touches the desktop). Off
    /// by default: nothing is rearranged until you ask.</summary>
    public bool RobotArrangesIcons { get; init; }
    public bool RobotArrangeConfirmed { get; init; }

    /// <summary>Where you put the robot down on the desktop stage (the "dock he returns to"),
    /// device-independent X/Y from normal display coordinates, as a fraction of the area the
    /// robot works (monitor minus the taskbar) recorded as you pick him up, so he comes back to
    /// the same spot next time. Null until you first move him; then he starts at the bottom-right
    /// as shipped.</summary>
    public double? RobotDockAtX { get; init; }
    public double? RobotDockAtY { get; init; }

    public DesktopArrangeKey RobotArrangeKey { get; init; }

    public bool RobotLiveDesktop { get; init; } = true;

    /// <summary>How quickly the robot trots to work.</summary>
    public RobotSpeed RobotSpeed { get; init; } = RobotSpeed.Normal;

    /// <summary>How big the robot is on your desktop.</summary>
    public RobotSkin RobotSkin { get; init; }

    /// <summary>Leave the robot on your desktop for now (his last position, in his last size)
    /// and start him quietly next time, until you summon him again.</summary>
    public bool RobotResident { get; init; }

    /// <summary>Should the robot tidy your desktop on a schedule of his own?</summary>
    public bool RobotScheduleEnabled { get; init; }

    /// <summary>The scheduled tidy's time of day (minutes after midnight, local) and the days.</summary>
    public int RobotScheduleMinute { get; init; } = RobotSchedule.DefaultMinuteOfDay;
    public RobotDays RobotScheduleDays { get; init; }

    /// <summary>The moment of the last schedule-driven (not anytime) tidy, used so the same
    /// scheduled moment never runs twice; not changed when you tidy on your own.</summary>
    public DateTime? RobotScheduleHandled { get; init; }

    /// <summary>
    /// This is rebuilt from the minute and days on every read and kept out of the JSON, so the file
    /// holds only those two values.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public RobotSchedule RobotSchedule => new(RobotScheduleMinute, RobotScheduleDays);

    /// <summary>File types your rules don't cover that you've agreed to pass by
    /// (kept as-is and out of the review).</summary>
    public IReadOnlyList<string> IgnoredUncoveredExtensions { get; init; } = [];

    /// <summary>Leftovers you've left behind and don't want reviewed again, by full path
    /// (normalized, upper-case).</summary>
    public IReadOnlyList<string> IgnoredLeftovers { get; init; } = [];

    public static AppSettings Load(string path)
    {
        // A first run has no file yet, so it starts from defaults, with onboarding not completed.
        if (!File.Exists(path)) return new AppSettings();
        try
        {
            // A file holding only the JSON literal null deserializes to null, which also falls
            // back to defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), IxnotorJson.Options) ?? new AppSettings();
        }
        catch (JsonException)
        {
            // Set the damaged file aside so the next save clobbering it cannot destroy the evidence,
            // then continue from defaults rather than refusing to start. The damaged file is kept
            // as `settings.json.damaged-<utc stamp>`.
            File.Copy(path, $"{path}.damaged-{DateTime.UtcNow:yyyyMMddHHmmss}", overwrite: true);
            // Only malformed JSON is absorbed here; I/O and access errors still reach the caller.
            // Two failures in the same second get the same stamp, and the later copy replaces the
            // earlier one.
            return new AppSettings();
        }
    }

    /// <summary>
    /// The whole record is rewritten every time through a temporary file that is swapped in, so a
    /// crash mid-save leaves the previous file in place.
    /// </summary>
    public void Save(string path) => AtomicFile.WriteAllText(path, JsonSerializer.Serialize(this, IxnotorJson.Options));
}
