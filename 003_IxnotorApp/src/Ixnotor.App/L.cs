/*
 * Short wrappers that pass the current language to IxnotorLocalizer.
 */
using Ixnotor.Core.Localization;

namespace Ixnotor.App;

/// <summary>Short helpers for localization in code-behind.</summary>
public static class L
{
    /// <summary>
    /// With no session, this falls back to resolving the System language setting.
    /// </summary>
    public static IxnotorLanguage Language => App.Session?.Language ?? IxnotorLocalizer.Resolve(IxnotorLanguage.System);

    public static string P(string source) => IxnotorLocalizer.Phrase(source, Language);
    public static string K(string key) => IxnotorLocalizer.Text(key, Language);
    public static string F(string source, params object[] arguments) => IxnotorLocalizer.Format(source, Language, arguments);
}
