/*
 * Checks the localizer's static helpers against the embedded string tables: key and phrase lookup
 * with its fallbacks, language-code mapping, the argument-signature check over every phrase, and
 * printf-style formatting with singular fixing. The tests need no setup and share no state except
 * the embedded tables.
 */
using System.Globalization;
using Ixnotor.Core.Localization;
using Xunit;

namespace Ixnotor.Tests.Core;

// IxnotorLocalizer over the embedded strings.json and windows-overrides.json, as L.P / L.F call it.
public class LocalizationTests
{
    [Fact]
    public void Embedded_tables_translate_keys_and_phrases_and_pass_unknown_text_through()
    {
        Assert.Equal(("Close", "关闭"), (IxnotorLocalizer.Text("close", IxnotorLanguage.English), IxnotorLocalizer.Text("close", IxnotorLanguage.SimplifiedChinese)));
        // A phrase missing from the tables comes back unchanged, placeholder included, even for a
        // language that has a table.
        Assert.Equal("no such phrase %d", IxnotorLocalizer.Phrase("no such phrase %d", IxnotorLanguage.French));
        // Chinese is the source text; other languages fall back to English; Windows wording overrides the Mac's.
        Assert.Equal(("其他", "Other"), (IxnotorLocalizer.Phrase("其他", IxnotorLanguage.SimplifiedChinese), IxnotorLocalizer.Phrase("其他", IxnotorLanguage.German)));
        Assert.Equal(("在文件资源管理器中显示", "Show in File Explorer"),
            (IxnotorLocalizer.Phrase("在访达中显示", IxnotorLanguage.SimplifiedChinese), IxnotorLocalizer.Phrase("在访达中显示", IxnotorLanguage.English)));
        // A Traditional Chinese culture name still resolves to SimplifiedChinese, and Code gives
        // Japanese as the short tag "ja".
        Assert.Equal((IxnotorLanguage.SimplifiedChinese, "ja"), (IxnotorLocalizer.LanguageFor("zh-Hant-TW"), IxnotorLocalizer.Code(IxnotorLanguage.Japanese)));
    }

    [Fact]
    public void Every_English_phrase_takes_the_arguments_of_its_source()
    {
        // This guards the Assert.All below, which would pass with nothing to check if the phrase
        // table came back empty.
        Assert.NotEmpty(IxnotorLocalizer.AllPhrases);
        // Each entry is keyed by its source text. Its English value must ask for the same
        // arguments as the key, so a caller that formats the English text with the source's
        // arguments gets no mismatch.
        Assert.All(IxnotorLocalizer.AllPhrases, phrase =>
            Assert.Equal(IxnotorLocalizer.ArgumentSignature(phrase.Key), IxnotorLocalizer.ArgumentSignature(phrase.Value["en"])));
    }

    [Fact]
    public void Formatting_fills_positional_arguments_and_makes_one_singular()
    {
        // Positional specifiers pick arguments by index, not by order: %2$@ takes "Docs" and %1$d
        // takes 3, which gives "Docs got 3".
        Assert.Equal("Docs got 3", IxnotorLocalizer.FormatPrintf("%2$@ got %1$d", CultureInfo.InvariantCulture, 3, "Docs"));
        // Only a count that is exactly 1 is made singular: "1 files" becomes "1 file", while "21
        // files" stays plural even though it ends in 1.
        Assert.Equal("Moved 1 file, 21 files", IxnotorLocalizer.Singularized("Moved 1 files, 21 files", IxnotorLanguage.English));
    }
}
