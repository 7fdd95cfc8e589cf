using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Ixnotor.Core.Localization;

namespace Ixnotor.App;

// Ixnotor's colors live in XAML theme dictionaries, the same keys in both the Light
// and the Dark dictionary. XAML only resolves {ThemeResource} against ancestor
// context, so surfaces paint their colors in C# via the scope's actual
// theme, falling back to the application resources.
public static class Theme
{
    public static Brush Brush(FrameworkElement scope, string key)
    {
        string theme = scope?.ActualTheme == ElementTheme.Dark ? "Dark" : "Light";
        foreach (var dictionary in Application.Current.Resources.MergedDictionaries)
        {
            if (dictionary.ThemeDictionaries.TryGetValue(theme, out var themed)
                && themed is ResourceDictionary themedDictionary
                && themedDictionary.TryGetValue(key, out var value))
                return (Brush)value;
        }
        return (Brush)Application.Current.Resources[key];
    }

    public static Color Color(FrameworkElement scope, string key) =>
        Brush(scope, key) is SolidColorBrush solid ? solid.Color : Microsoft.UI.Colors.Transparent;

    // Per-language type: TextStyle styles carry this family explicitly.
    public static FontFamily Font => _font;
    private static FontFamily _font = new(FontStack.For(IxnotorLanguage.English));

    // Per text role, built on demand with the current family.
    private static readonly Dictionary<string, Style> Styles = new();

    // Drops explicit TextStyle styles so their next read rebuilds on the new
    // family.
    public static void UseLanguage(IxnotorLanguage language)
    {
        _font = new FontFamily(FontStack.For(language));
        Styles.Clear();
        Application.Current.Resources["IxnotorFont"] = _font;
    }

    // Every TextBlock-level style carries the family its glyphs need.
    public static Style TextStyle(string role)
    {
        if (Styles.TryGetValue(role, out var style)) return style;
        style = new Style(typeof(TextBlock))
        {
            BasedOn = (Style)Application.Current.Resources[role]
        };
        style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, _font));
        return Styles[role] = style;
    }
}
