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
        Assert.Equal("Close", IxnotorLocalizer.Text("close", IxnotorLanguage.English));
        Assert.Equal("no such phrase %d", IxnotorLocalizer.Phrase("no such phrase %d", IxnotorLanguage.French));
        Assert.Equal((IxnotorLanguage.SimplifiedChinese, "ja"), (IxnotorLocalizer.LanguageFor("zh-Hant-TW"), IxnotorLocalizer.Code(IxnotorLanguage.Japanese)));
    }

    [Fact]
    public void Formatting_fills_positional_arguments_and_makes_one_singular()
    {
        Assert.Equal("Docs got 3", IxnotorLocalizer.FormatPrintf("%2$@ got %1$d", CultureInfo.InvariantCulture, 3, "Docs"));
        Assert.Equal("Moved 1 file, 21 files", IxnotorLocalizer.Singularized("Moved 1 files, 21 files", IxnotorLanguage.English));
    }
}
