/*
 * Derives the app's per-user file locations from a data folder, which defaults to an Ixnotor
 * folder under local application data, and keeps a caller-supplied presets folder alongside it.
 */
namespace Ixnotor.Platform.Session;

/// <summary>Where everything of yours lives on this machine (never in anyone's cloud).</summary>
public sealed record SessionPaths(string DataFolder, string PresetsFolder)
{
    public static SessionPaths Default(string presetsFolder) => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnotor"),
        presetsFolder);

    public string SettingsPath => Path.Combine(DataFolder, "settings.json");
    public string RulesPath => Path.Combine(DataFolder, "rules.json");
    /// <summary>
    /// Unlike the other paths, the ledger sits one folder deeper, in an OperationLedger subfolder
    /// of the data folder.
    /// </summary>
    public string LedgerPath => Path.Combine(DataFolder, "OperationLedger", "ledger.sqlite");
    public string LicenseKeyPath => Path.Combine(DataFolder, "license.key");
    public string LocalTagsPath => Path.Combine(DataFolder, "local-tags.json");
}
