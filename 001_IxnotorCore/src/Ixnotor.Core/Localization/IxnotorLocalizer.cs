/*
 * Looks up UI text for a chosen language from two embedded JSON resources, which are parsed once
 * on first use into a lazily built table. Keyed lookups (Text) and phrase lookups keyed by the
 * Chinese source text (Phrase) both check the override resource first, then the main table, then
 * fall back through English to the source or key. Format chains Phrase, a printf-style
 * substitution with culture-aware number output, and a pass that turns plural nouns after a
 * standalone "1 " into singular. The System value is turned into a concrete language from the
 * current UI culture before any code is chosen.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixnotor.Core.Localization;

public static partial class IxnotorLocalizer
{
    /// <summary>
    /// Nothing is parsed until the first lookup; a missing resource throws at that point, and
    /// Lazy's default thread-safe mode rethrows the same exception on later accesses.
    /// </summary>
    private static readonly Lazy<StringTable> Table = new(LoadTable);

    // 在拼进父串位置的名词复数形式 → 单数形式（消费点按语种登记）
    private static readonly Dictionary<string, (string Plural, string Singular)[]> SingularNouns = new()
    {
        ["en"] = new[]
        {
            ("files", "file"), ("icons", "icon"), ("items", "item"), ("folders", "folder"),
            ("rules", "rule"), ("operations", "operation"), ("plans", "plan"), ("groups", "group"),
            ("steps", "step"), ("apps", "app"), ("actions", "action"), ("logs", "log"),
            ("results", "result"), ("values", "value"), ("days", "day"),
            ("destinations", "destination"), ("exclusions", "exclusion"), ("copies", "copy")
        },
        ["fr"] = new[] { ("fichiers rangés", "fichier rangé"), ("fichiers", "fichier") },
        ["de"] = new[] { ("Dateien", "Datei") },
        ["es"] = new[] { ("archivos", "archivo") }
    };

    /// <summary>
    /// System falls to the last arm and goes through Resolve, which returns a concrete language
    /// from LanguageFor, so the recursion goes one level deep.
    /// </summary>
    public static string Code(this IxnotorLanguage language) => language switch
    {
        IxnotorLanguage.English => "en",
        IxnotorLanguage.SimplifiedChinese => "zh-Hans",
        IxnotorLanguage.Japanese => "ja",
        IxnotorLanguage.Korean => "ko",
        IxnotorLanguage.French => "fr",
        IxnotorLanguage.German => "de",
        IxnotorLanguage.Italian => "it",
        IxnotorLanguage.Spanish => "es",
        var auto => Resolve(auto).Code()
    };

    /// <summary>
    /// Only the prefix of the lowercased identifier is tested, so "zh-Hant-TW" also gives
    /// SimplifiedChinese and "fr-CA" gives French; an empty name (invariant culture) or any
    /// unlisted prefix gives English.
    /// </summary>
    public static IxnotorLanguage LanguageFor(string localeIdentifier) => localeIdentifier.ToLowerInvariant() switch
    {
        var locale when locale.StartsWith("zh", StringComparison.Ordinal) => IxnotorLanguage.SimplifiedChinese,
        var locale when locale.StartsWith("ja", StringComparison.Ordinal) => IxnotorLanguage.Japanese,
        var locale when locale.StartsWith("ko", StringComparison.Ordinal) => IxnotorLanguage.Korean,
        var locale when locale.StartsWith("fr", StringComparison.Ordinal) => IxnotorLanguage.French,
        var locale when locale.StartsWith("de", StringComparison.Ordinal) => IxnotorLanguage.German,
        var locale when locale.StartsWith("it", StringComparison.Ordinal) => IxnotorLanguage.Italian,
        var locale when locale.StartsWith("es", StringComparison.Ordinal) => IxnotorLanguage.Spanish,
        _ => IxnotorLanguage.English
    };

    public static IxnotorLanguage Resolve(IxnotorLanguage language) =>
        language != IxnotorLanguage.System ? language : LanguageFor(CultureInfo.CurrentUICulture.Name);

    /// <summary>
    /// Falls back to the key itself when nothing matches, so missing entries stay visible in the UI
    /// instead of throwing.
    /// </summary>
    public static string Text(string key, IxnotorLanguage language)
    {
        // Windows 侧文案微调优先（读 windows-overrides.json 的 keys 段）
        if (Table.Value.KeyOverrides.TryGetValue(key, out var windowsOverride) &&
            (windowsOverride.GetValueOrDefault(Code(language)) ?? windowsOverride.GetValueOrDefault("en")) is { } overridden)
        {
            return overridden;
        }

        if (!Table.Value.Keys.TryGetValue(key, out var translations))
        {
            return key;
        }

        // Example: a key with only a zh-Hans entry, asked for in German, finds no "de" or "en"
        // entry and returns the Chinese text.
        return translations.GetValueOrDefault(Code(language)) ??
               translations.GetValueOrDefault("en") ??
               translations.GetValueOrDefault("zh-Hans") ??
               key;
    }

    public static string Phrase(string source, IxnotorLanguage language)
    {
        // Windows 文案微调优先（读 windows-overrides.json）
        if (Table.Value.Overrides.TryGetValue(source, out var windowsOverride) &&
            (windowsOverride.GetValueOrDefault(Code(language)) ?? windowsOverride.GetValueOrDefault("en")) is { } overridden)
        {
            return overridden;
        }

        // 中文即源文本，不落到英文
        if (language.Code() == "zh-Hans" || !Table.Value.Phrases.TryGetValue(source, out var translations))
        {
            return source;
        }

        return translations.GetValueOrDefault(Code(language)) ?? translations.GetValueOrDefault("en") ?? source;
    }

    public static string Format(string source, IxnotorLanguage language, params object[] arguments)
    {
        // Translation comes first so the translated template's specifiers drive substitution;
        // singularizing comes last because the count only appears after substitution, e.g. "%d
        // files" with 1 gives "1 files" and then "1 file".
        return Singularized(FormatPrintf(Phrase(source, language), CultureFor(language), arguments), language);
    }

    /// <summary>带名词的模板子串遇上单数（1 个文件/1 item）时按语种修正。</summary>
    public static string Singularized(string text, IxnotorLanguage language)
    {
        // Languages without a noun list (zh-Hans, ja, ko, it) and texts without "1 " skip the
        // regex work entirely.
        if (!text.Contains("1 ", StringComparison.Ordinal) ||
            !SingularNouns.TryGetValue(Code(language), out var nouns))
        {
            return text;
        }

        foreach (var (plural, singular) in nouns)
        {
            // The lookbehind skips "11 files", "2.1 files" and "1,1 files"; the trailing \b keeps
            // "1 filesystem" unchanged.
            text = Regex.Replace(text, @"(?<![0-9.,])1 " + Regex.Escape(plural) + @"\b", "1 " + singular, RegexOptions.CultureInvariant);
        }

        return text;
    }

    public static CultureInfo CultureFor(IxnotorLanguage language) => CultureInfo.GetCultureInfo(Code(language));

    public static IReadOnlyCollection<string> AllKeys => Table.Value.Keys.Keys;

    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> AllPhrases => Table.Value.Phrases;

    /// <summary>按 printf 格式说明符替换，顺序无关；支持 %@/%d/%f/%u/%i 与 %N$@ 位置参数。</summary>
    public static string FormatPrintf(string template, IFormatProvider culture, params object[] arguments)
    {
        // consumed marks the end of the previous specifier; literal text between specifiers is
        // copied verbatim.
        var output = new StringBuilder(template.Length + 16);
        var sequential = 0;
        var consumed = 0;
        foreach (Match match in Specifier().Matches(template))
        {
            output.Append(template, consumed, match.Index - consumed);
            consumed = match.Index + match.Length;
            var conversion = match.Groups["conversion"].Value;
            if (conversion == "%")
            {
                output.Append('%');
                continue;
            }
            // %N$ is 1-based and does not advance the sequential counter, so "%2$@ %@" uses
            // argument 2 then argument 1; "%0$@" yields -1 and throws below.
            var index = match.Groups["position"].Success ? int.Parse(match.Groups["position"].Value, CultureInfo.InvariantCulture) - 1 : sequential++;
            if (index < 0 || index >= arguments.Length)
            {
                throw new FormatException($"\"{template}\" needs argument {index + 1}, got {arguments.Length}");
            }
            var value = arguments[index];
            // With "%.2f", 3.14159 gives "3.14" in English and "3,14" under the French culture;
            // without a precision six decimals are written.
            output.Append(conversion switch
            {
                "d" or "i" or "u" => Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(culture),
                "f" => Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("F" + (match.Groups["precision"].Success ? match.Groups["precision"].Value : "6"), culture),
                _ => Convert.ToString(value, culture) ?? ""
            });
        }
        // Appends whatever literal text follows the last specifier, or the whole template if there
        // was none.
        output.Append(template, consumed, template.Length - consumed);
        return output.ToString();
    }

    /// <summary>
    /// Returns conversion letters ordered by argument index with i and u folded into d, e.g. "%2$@
    /// has %1$d" gives ["d", "@"]; a repeated index keeps its last letter, and %% adds nothing.
    /// </summary>
    public static IReadOnlyList<string> ArgumentSignature(string template)
    {
        var map = new SortedDictionary<int, string>();
        var sequential = 0;
        foreach (Match match in Specifier().Matches(template))
        {
            var conversion = match.Groups["conversion"].Value;
            if (conversion == "%")
            {
                continue;
            }
            var index = match.Groups["position"].Success ? int.Parse(match.Groups["position"].Value, CultureInfo.InvariantCulture) - 1 : sequential++;
            map[index] = conversion is "i" or "u" ? "d" : conversion;
        }
        return map.Values.ToList();
    }

    /// <summary>
    /// Length modifiers ll, l and h are matched and dropped; "%%" matches with conversion "%" and
    /// becomes a literal percent sign.
    /// </summary>
    [GeneratedRegex(@"%(?:(?<position>\d+)\$)?(?:\.(?<precision>\d+))?(?:ll|l|h)?(?<conversion>[@dfisu%])")]
    private static partial Regex Specifier();

    /// <summary>
    /// The main resource must contain both "keys" and "phrases" sections (GetProperty throws
    /// otherwise), while missing override sections just yield empty dictionaries; JSON null values
    /// become empty strings.
    /// </summary>
    private static StringTable LoadTable()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Ixnotor.Core.strings.json")
                           ?? throw new InvalidOperationException("strings.json is not embedded");
        using var document = JsonDocument.Parse(stream);

        Dictionary<string, Dictionary<string, string>> Read(string section)
        {
            return document.RootElement.GetProperty(section).EnumerateObject()
                .ToDictionary(entry => entry.Name, entry => entry.Value.EnumerateObject()
                    .ToDictionary(value => value.Name, value => value.Value.GetString() ?? ""));
        }

        // The inner dictionaries are exposed through read-only interfaces so AllPhrases can hand
        // them out directly.
        var phrases = Read("phrases").ToDictionary(pair => pair.Key, pair => (IReadOnlyDictionary<string, string>)pair.Value);

        // Windows 文案微调：与 mac 翻译表共用一份 phrases，覆盖在其上而不分叉
        using var overridesStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Ixnotor.Core.windows-overrides.json")
                                    ?? throw new InvalidOperationException("windows-overrides.json is not embedded");
        using var overridesDocument = JsonDocument.Parse(overridesStream);
        Dictionary<string, Dictionary<string, string>> ReadOverrides(string section)
        {
            if (!overridesDocument.RootElement.TryGetProperty(section, out var element))
            {
                return new Dictionary<string, Dictionary<string, string>>();
            }
            return element.EnumerateObject().ToDictionary(entry => entry.Name, entry =>
                entry.Value.EnumerateObject().ToDictionary(value => value.Name, value => value.Value.GetString() ?? ""));
        }

        // The override file's "phrases" section feeds Phrase and its "keys" section feeds Text.
        return new StringTable(Read("keys"), phrases, ReadOverrides("phrases"), ReadOverrides("keys"));
    }

    /// <summary>
    /// Keys and Phrases map an entry to language code to text; the two override maps use the same
    /// shape and take precedence.
    /// </summary>
    private sealed record StringTable(
        Dictionary<string, Dictionary<string, string>> Keys,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Phrases,
        Dictionary<string, Dictionary<string, string>> Overrides,
        Dictionary<string, Dictionary<string, string>> KeyOverrides
    );
}
