/*
 * Turns dates, byte counts, string lists and elapsed times into display text in one of the
 * supported languages. Most methods first pass the requested language through
 * IxnotorLocalizer.Resolve and then switch on the result, with English wording in each default
 * arm. Digits and month names are formatted through the culture that IxnotorLocalizer.CultureFor
 * returns. The methods are static and share no state, so they can be called in any order.
 */
namespace Ixnotor.Core.Localization;

public static class LocaleFormats
{
    public static string DayTitle(DateOnly day, DateOnly today, IxnotorLanguage language)
    {
        var locale = IxnotorLocalizer.Resolve(language);
        // Only today and the day before get a relative word; an older day, or any day after today,
        // falls through to a formatted date.
        if (day == today)
        {
            return Relative(locale).today;
        }

        if (day == today.AddDays(-1))
        {
            return Relative(locale).yesterday;
        }

        var culture = IxnotorLocalizer.CultureFor(locale);
        // The pattern is chosen by the resolved locale, while the culture supplies the month names
        // that MMM prints.
        var pattern = locale switch
        {
            IxnotorLanguage.SimplifiedChinese => "yyyy年M月d日",
            IxnotorLanguage.Japanese => "yyyy/MM/dd",
            IxnotorLanguage.Korean => "yyyy. M. d.",
            IxnotorLanguage.French => "d MMM yyyy",
            IxnotorLanguage.German => "dd.MM.yyyy",
            IxnotorLanguage.Italian => "d MMM yyyy",
            IxnotorLanguage.Spanish => "d MMM yyyy",
            _ => "MMM d, yyyy"
        };
        // The pattern has no time fields, so the midnight time of day never shows.
        return day.ToDateTime(TimeOnly.MinValue).ToString(pattern, culture);
    }

    /// <summary>
    /// Both this and Now are given the already resolved locale; any value without its own arm gets
    /// the English words.
    /// </summary>
    private static (string today, string yesterday) Relative(IxnotorLanguage language) => language switch
    {
        IxnotorLanguage.SimplifiedChinese => ("今天", "昨天"),
        IxnotorLanguage.Japanese => ("今日", "昨日"),
        IxnotorLanguage.Korean => ("오늘", "어제"),
        IxnotorLanguage.French => ("Aujourd’hui", "Hier"),
        IxnotorLanguage.German => ("Heute", "Gestern"),
        IxnotorLanguage.Italian => ("Oggi", "Ieri"),
        IxnotorLanguage.Spanish => ("Hoy", "Ayer"),
        _ => ("Today", "Yesterday")
    };

    /// <summary>
    /// A human byte size in the caller's language — the decimal separator follows it.  Units are
    /// the short decimal-multiple SI ones, which read the same in every language here, so only
    /// the digits are localized.
    /// </summary>
    public static string ByteSize(long bytes, IxnotorLanguage language)
    {
        // Unlike the other methods, the raw language goes straight to CultureFor without Resolve.
        var culture = IxnotorLocalizer.CultureFor(language);
        // Below 1000 the count is printed as a plain integer with no culture formatting.
        if (bytes < 1000)
        {
            return $"{bytes} B";
        }

        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        int unit = -1;
        // Divides at least once and stops at TB, so larger sizes show as thousands of TB. Example:
        // 1,500,000 bytes gives 1500 KB after one pass and 1.5 MB after the second.
        do
        {
            value /= 1000;
            unit++;
        } while (value >= 1000 && unit < units.Length - 1);

        // KB values and values of 10 or more are rounded to whole numbers; smaller MB-and-up
        // values keep at most one decimal, so 1.5 MB prints as "1,5 MB" in a culture that uses a
        // decimal comma.
        var number = unit == 0 || value >= 10
            ? Math.Round(value).ToString("0", culture)
            : value.ToString("0.#", culture);
        return $"{number} {units[unit]}";
    }

    /// <summary>
    /// A human list ("a, b, and c") in the caller's joining rules — Japanese separates without a
    /// conjunction, every other language here ends with one before the last item.
    /// </summary>
    public static string List(IReadOnlyList<string> items, IxnotorLanguage language)
    {
        // An empty list gives an empty string and a single item comes back unchanged, with no
        // conjunction.
        if (items.Count == 0)
        {
            return "";
        }

        if (items.Count == 1)
        {
            return items[0];
        }

        var locale = IxnotorLocalizer.Resolve(language);
        // English writes two items as "a and b" and three or more with a serial comma, "a, b, and
        // c". The final arm puts no comma before its conjunction, so German gives "a, b und c",
        // and any other value uses "and".
        return locale switch
        {
            IxnotorLanguage.SimplifiedChinese => string.Join("、", items.Take(items.Count - 1)) + "和" + items[^1],
            IxnotorLanguage.Japanese => string.Join("、", items),
            IxnotorLanguage.English => items.Count == 2
                ? items[0] + " and " + items[1]
                : string.Join(", ", items.Take(items.Count - 1)) + ", and " + items[^1],
            var other => string.Join(", ", items.Take(items.Count - 1)) + " " + other switch
            {
                IxnotorLanguage.Korean => "및",
                IxnotorLanguage.French => "et",
                IxnotorLanguage.German => "und",
                IxnotorLanguage.Italian => "e",
                IxnotorLanguage.Spanish => "y",
                _ => "and"
            } + " " + items[^1]
        };
    }

    /// <summary>
    /// A past point in time as a short relative phrase ("3 minutes ago" / "now"), chosen by
    /// the size of the gap between <paramref name="when"/> and <paramref name="now"/>.
    /// </summary>
    public static string RelativePast(DateTimeOffset when, DateTimeOffset now, IxnotorLanguage language)
    {
        var locale = IxnotorLocalizer.Resolve(language);
        var elapsed = now - when;
        // A time later than now is clamped to zero, so it reads as "now".
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Whole days are truncated and bucketed as 365-day years, 30-day months and 7-day weeks;
        // 45 days gives count 1 at level 4, "1 month ago". Level runs from -1 for seconds, hence
        // the level + 1 array index below.
        var days = (int)elapsed.TotalDays;
        var (count, level) = days switch
        {
            >= 365 => (days / 365, 5),
            >= 30 => (days / 30, 4),
            >= 7 => (days / 7, 3),
            >= 1 => (days, 2),
            _ when elapsed.TotalHours >= 1 => ((int)elapsed.TotalHours, 1),
            _ when elapsed.TotalMinutes >= 1 => ((int)elapsed.TotalMinutes, 0),
            _ => ((int)elapsed.TotalSeconds, -1)
        };

        // Only a gap under one second becomes the now word; 30 seconds gives "30 seconds ago".
        if (level == -1 && count == 0)
        {
            return Now(locale);
        }

        // The Chinese and Korean arms attach the unit directly to the number, and the Japanese arm
        // puts a space between them. The European arms use the singular only when count is exactly
        // 1.
        return locale switch
        {
            IxnotorLanguage.SimplifiedChinese => count + new[] { "秒钟前", "分钟前", "小时前", "天前", "周前", "个月前", "年前" }[level + 1],
            IxnotorLanguage.Japanese => count + " " + new[] { "秒前", "分前", "時間前", "日前", "週間前", "か月前", "年前" }[level + 1],
            IxnotorLanguage.Korean => count + new[] { "초 전", "분 전", "시간 전", "일 전", "주 전", "개월 전", "년 전" }[level + 1],
            IxnotorLanguage.French => $"il y a {count} {(count == 1 ? new[] { "seconde", "minute", "heure", "jour", "semaine", "mois", "an" } : new[] { "secondes", "minutes", "heures", "jours", "semaines", "mois", "ans" })[level + 1]}",
            IxnotorLanguage.German => $"vor {count} {(count == 1 ? new[] { "Sekunde", "Minute", "Stunde", "Tag", "Woche", "Monat", "Jahr" } : new[] { "Sekunden", "Minuten", "Stunden", "Tagen", "Wochen", "Monaten", "Jahren" })[level + 1]}",
            IxnotorLanguage.Italian => $"{count} {(count == 1 ? new[] { "secondo", "minuto", "ora", "giorno", "settimana", "mese", "anno" } : new[] { "secondi", "minuti", "ore", "giorni", "settimane", "mesi", "anni" })[level + 1]} fa",
            IxnotorLanguage.Spanish => $"hace {count} {(count == 1 ? new[] { "segundo", "minuto", "hora", "día", "semana", "mes", "año" } : new[] { "segundos", "minutos", "horas", "días", "semanas", "meses", "años" })[level + 1]}",
            _ => $"{count} {(count == 1 ? new[] { "second", "minute", "hour", "day", "week", "month", "year" } : new[] { "seconds", "minutes", "hours", "days", "weeks", "months", "years" })[level + 1]} ago"
        };
    }

    private static string Now(IxnotorLanguage language) => language switch
    {
        IxnotorLanguage.SimplifiedChinese => "现在",
        IxnotorLanguage.Japanese => "今",
        IxnotorLanguage.Korean => "지금",
        IxnotorLanguage.French => "maintenant",
        IxnotorLanguage.German => "jetzt",
        IxnotorLanguage.Italian => "ora",
        IxnotorLanguage.Spanish => "ahora",
        _ => "now"
    };
}
