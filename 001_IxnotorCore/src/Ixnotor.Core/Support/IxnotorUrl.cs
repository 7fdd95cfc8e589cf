// Every entry the world has into Ixnotor, in one shape.
//
// The action is named either by the host (`ixnotor://undo`) or, when the
// host is empty or `finder`, by the first word of the path.

namespace Ixnotor.Core.Support;

/// <summary>What the world asked for, parsed.</summary>
public sealed record IxnotorUrl(IxnotorUrl.Action Command, IReadOnlyList<string> Paths, string? Section)
{
    public enum Action
    {
        /// <summary>Open the app, optionally at a section.</summary>
        Open,
        /// <summary>Scan the given paths.</summary>
        Scan,
        /// <summary>Organize the given paths.</summary>
        Organize,
        /// <summary>Monitor the given paths.</summary>
        Monitor,
        /// <summary>Hand the request to the robot.</summary>
        Robot,
        /// <summary>Undo the most recent tidy (`ixnotor://undo`).</summary>
        Undo,
    }

    /// <summary>Null for text that is not an absolute ixnotor URL, or that names no known action.</summary>
    public static IxnotorUrl? Parse(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || !string.Equals(uri.Scheme, "ixnotor", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // `ixnotor://undo` puts the action in the host; `ixnotor:/undo` and
        // `ixnotor://finder/undo` put it in the path. Either is what the person meant.
        var words = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
        var source = string.Equals(uri.Host, "finder", StringComparison.OrdinalIgnoreCase) ? words.FirstOrDefault() ?? "" : uri.Host is { Length: > 0 } host ? host : (words.FirstOrDefault() ?? "");
        if (!Enum.TryParse<Action>(source, ignoreCase: true, out var action) || int.TryParse(source, out _))
        {
            return null;
        }
        var query = Query(uri.Query);
        // `?path=` may repeat, one path each; `?paths=` carries several,
        // separated by line breaks.
        var paths = query.Where(pair => pair.Key == "path").Select(pair => pair.Value)
            .Concat(query.Where(pair => pair.Key == "paths").SelectMany(pair => pair.Value.Split('\n', '\r')))
            .Select(path => path.Trim()).Where(path => path.Length > 0).ToList();
        var section = query.FirstOrDefault(pair => pair.Key == "section").Value;
        return new IxnotorUrl(action, paths, string.IsNullOrWhiteSpace(section) ? null : section);
    }

    private static List<KeyValuePair<string, string>> Query(string query)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = part.IndexOf('=');
            pairs.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString((at < 0 ? part : part[..at]).Replace('+', ' ')).ToLowerInvariant(), Uri.UnescapeDataString((at < 0 ? "" : part[(at + 1)..]).Replace('+', ' '))));
        }
        return pairs;
    }

    /// <summary>The index of the app section a name refers to, or null for none.</summary>
    public static int? SectionIndex(string? section) => section?.ToLowerInvariant() switch
    {
        "dashboard" or "overview" or "home" => 0,
        "howtotidy" or "rules" or "organizing" => 1,
        "logs" or "history" => 2,
        _ => null,
    };
}
