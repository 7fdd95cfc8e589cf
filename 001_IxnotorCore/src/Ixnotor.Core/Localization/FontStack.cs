namespace Ixnotor.Core.Localization;

/// <summary>
/// Families are tried left to right, so Segoe UI renders Latin text and later CJK families only
/// supply glyphs it lacks.
/// </summary>
public static class FontStack
{
    private const string Latin = "Segoe UI Variable, Segoe UI";

    /// <summary>Return a comma-separated FontFamily list tuned for the selected language.</summary>
    public static string For(IxnotorLanguage language)
    {
        // Switches on the resolved language, not the raw argument.
        return IxnotorLocalizer.Resolve(language) switch
        {
            IxnotorLanguage.SimplifiedChinese =>
                "Segoe UI Variable, Segoe UI, Microsoft YaHei UI",
            IxnotorLanguage.Japanese =>
                "Segoe UI Variable, Segoe UI, Yu Gothic UI",
            IxnotorLanguage.Korean =>
                "Segoe UI Variable, Segoe UI, Malgun Gothic",
            _ =>
                // English fallback ships with all three CJK families so a Simplified Chinese
                // string written into resource text without an explicit language tag still
                // picks up a working OS font.
                "Segoe UI Variable, Segoe UI, Microsoft YaHei UI, Yu Gothic UI, Malgun Gothic",
        };
    }
}
