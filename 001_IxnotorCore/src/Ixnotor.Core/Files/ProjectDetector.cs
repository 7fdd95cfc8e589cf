/*
 * Decides whether a directory looks like a software project. ProjectMarkers.Load reads every rule
 * list, score and threshold once from an embedded JSON resource into the static Markers property.
 * Score checks a folder only through IProjectFolderProbe: any strong hit returns StrongScore at
 * once, and otherwise manifest and weak-name points are added up. Verdict compares that sum with
 * the threshold for the folder's position, and Ancestors lists the directories between a path and
 * a ceiling, nearest first.
 */
using System.Reflection;
using System.Text.Json;

namespace Ixnotor.Core.Files;

/// <summary>被判定目录所处的位置，决定使用哪一档门槛。</summary>
public enum ProjectPosition
{
    /// <summary>在被移动的范围之内。</summary>
    Inside,
    /// <summary>在根目录或更外层。</summary>
    RootOrAbove,
}

/// <summary>一次判定的结论（三档）。</summary>
public enum ProjectVerdict
{
    /// <summary>分数达到所在位置的门槛。</summary>
    Project,
    /// <summary>位于内部、有分数但未达门槛。</summary>
    Uncertain,
    /// <summary>
    /// Covers a zero score inside the moved range, and any score below the threshold at the root or
    /// above, even a positive one.
    /// </summary>
    None,
}

/// <summary>项目判定：按标记规则给目录打分，再按位置门槛得出结论。</summary>
public static class ProjectDetector
{
    /// <summary>判定结论为 Project 时即为项目。</summary>
    public static bool IsProject(IProjectFolderProbe folder, ProjectPosition position)
        => Verdict(folder, position) == ProjectVerdict.Project;

    /// <summary>工程判定构成条件——隐藏件、特定名、相对路径、扩展名、清单证据、弱关联。</summary>
    public static int Score(IProjectFolderProbe folder)
    {
        var markers = Markers;
        // Hidden names and relative paths are tested with Exists, because VisibleNames leaves
        // hidden entries out and a relative path can reach below the top level. A single hit ends
        // scoring with no further probing.
        if (markers.StrongHiddenNames.Any(folder.Exists) || markers.StrongRelativePaths.Any(folder.Exists)) return markers.StrongScore;

        var names = folder.VisibleNames;
        // Name tests ignore case; this set backs the strong-name, Unity-folder and weak-name
        // checks.
        var nameSet = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        // The Unity test passes only when every listed folder is visible and is a directory, not
        // just some of them.
        if (markers.StrongNames.Any(nameSet.Contains)
            || names.Any(name => markers.StrongExtensions.Contains(Extension(name)))
            || markers.UnityFolders.All(name => nameSet.Contains(name) && folder.IsDirectory(name))) return markers.StrongScore;

        var score = 0;
        foreach (var name in names)
        {
            // A file counts as a manifest by its exact name first, with the map keyed
            // case-insensitively; only when that fails is its extension tried. The matched entry
            // supplies the needles.
            if (!markers.Manifests.TryGetValue(name, out var needles)
                && !markers.ManifestExtensions.TryGetValue(Extension(name), out needles)) continue;
            // An empty needle list means the file's presence alone scores. Otherwise only the
            // first ManifestReadBytes bytes are read, and at least one needle must appear in them
            // under an ordinal, case-sensitive match.
            if (needles.Count > 0)
            {
                var text = folder.ReadPrefix(name, markers.ManifestReadBytes);
                if (text is null || !needles.Any(needle => text.Contains(needle, StringComparison.Ordinal))) continue;
            }
            // Each qualifying file adds ManifestScore, so two matching manifests count twice.
            score += markers.ManifestScore;
        }
        // The && binds before the ||. A weak name scores when it is visible, or, if it starts with
        // a dot and so may be missing from VisibleNames, when Exists finds it. Each hit adds
        // WeakScore.
        score += markers.WeakNames.Count(name => nameSet.Contains(name) || name.StartsWith('.') && folder.Exists(name)) * markers.WeakScore;
        return score;
    }

    /// <summary>
    /// 判定结论（三档）：分数达到所在位置的门槛为 <b>Project</b>；
    /// 未达门槛、位于内部且有分数为 <b>Uncertain</b>；其余为 <b>None</b>。
    /// </summary>
    public static ProjectVerdict Verdict(IProjectFolderProbe folder, ProjectPosition position)
    {
        var score = Score(folder);
        // The threshold is checked first. With an inside threshold of 3, a score of 3 gives
        // Project, 1 gives Uncertain and 0 gives None; at RootOrAbove the same 1 gives None.
        if (score >= Threshold(position)) return ProjectVerdict.Project;
        return position == ProjectPosition.Inside && score > 0
            ? ProjectVerdict.Uncertain : ProjectVerdict.None;
    }

    public static int Threshold(ProjectPosition position)
        => position == ProjectPosition.Inside
            ? Markers.InsideThreshold : Markers.RootOrAboveThreshold;

    /// <summary>被移目录（不含自身）到上限目录（不含）之间的祖先链，由近及远。</summary>
    public static IReadOnlyList<string> Ancestors(string root, string ceiling)
    {
        var result = new List<string>();
        var current = WindowsPath.Normalize(root);
        var end = WindowsPath.Normalize(ceiling);
        if (WindowsPath.AreEqual(current, end) || !WindowsPath.IsSameOrInside(current, end)) return result;   // 与上限相同或不在其下，没有祖先可走

        // The walk starts at the parent, so root itself is never listed, and the loop stops before
        // the ceiling. For example, root C:\a\b\c with ceiling C:\a yields only C:\a\b.
        var parent = WindowsPath.GetDirectoryName(current);
        // An empty parent ends the walk when no directory part is left.
        while (parent.Length > 0 && !WindowsPath.AreEqual(parent, end) && WindowsPath.IsSameOrInside(parent, end))
        {
            result.Add(parent);
            var next = WindowsPath.GetDirectoryName(parent);
            if (WindowsPath.AreEqual(next, parent)) break;   // 到盘符根了
            parent = next;
        }
        return result;
    }

    private static string Extension(string name)
    {
        // Returns the lowercased text after the last dot. Foo.CSPROJ gives csproj, while .env (dot
        // at index 0) and a name with no dot both give an empty string.
        var dot = name.LastIndexOf('.');
        return dot > 0 ? name[(dot + 1)..].ToLowerInvariant() : "";
    }

    /// <summary>
    /// This is built during type initialization. A missing resource or a malformed key surfaces as
    /// a TypeInitializationException on any later use of ProjectDetector.
    /// </summary>
    public static ProjectMarkers Markers { get; } = ProjectMarkers.Load();
}

/// <summary>项目识别规则，从嵌入资源 project-markers.json 读取。</summary>
public sealed class ProjectMarkers
{
    public required IReadOnlyList<string> StrongHiddenNames { get; init; }
    public required IReadOnlyList<string> StrongNames { get; init; }
    public required IReadOnlyList<string> StrongRelativePaths { get; init; }
    /// <summary>
    /// The stored entries carry no dot and are compared case-insensitively, which matches the form
    /// Extension returns.
    /// </summary>
    public required IReadOnlySet<string> StrongExtensions { get; init; }
    public required IReadOnlyList<string> UnityFolders { get; init; }
    public required IReadOnlyDictionary<string, IReadOnlyList<string>> Manifests { get; init; }
    public required IReadOnlyDictionary<string, IReadOnlyList<string>> ManifestExtensions { get; init; }
    public required IReadOnlyList<string> WeakNames { get; init; }
    public required int StrongScore { get; init; }
    public required int ManifestScore { get; init; }
    public required int WeakScore { get; init; }
    public required int InsideThreshold { get; init; }
    public required int RootOrAboveThreshold { get; init; }
    /// <summary>
    /// Sets the upper bound on the bytes ReadPrefix reads from each manifest that has needles.
    /// </summary>
    public required int ManifestReadBytes { get; init; }

    /// <summary>
    /// Every key must be present, because GetProperty throws on a missing one, and each list item
    /// must be a JSON string, because GetString throws on other kinds.
    /// </summary>
    internal static ProjectMarkers Load()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Ixnotor.Core.project-markers.json")
            ?? throw new InvalidOperationException("project-markers.json is not embedded");
        using var document = JsonDocument.Parse(stream);
        var json = document.RootElement;
        IReadOnlyList<string> List(string key)
        {
            return json.GetProperty(key).EnumerateArray().Select(item => item.GetString()!).ToList();
        }
        // Manifest maps ignore case in their keys, so two keys that differ only in case make
        // ToDictionary throw.
        IReadOnlyDictionary<string, IReadOnlyList<string>> Map(string key) =>
            json.GetProperty(key).EnumerateObject().ToDictionary(
                property => property.Name,
                property => (IReadOnlyList<string>)property.Value.EnumerateArray().Select(item => item.GetString()!).ToList(),
                StringComparer.OrdinalIgnoreCase);

        // Scores and thresholds sit in nested objects, while manifestReadBytes is a top-level
        // number.
        var scores = json.GetProperty("scores");
        var thresholds = json.GetProperty("thresholds");
        return new ProjectMarkers
        {
            StrongHiddenNames = List("strongHiddenNames"),
            StrongNames = List("strongNames"),
            StrongRelativePaths = List("strongRelativePaths"),
            StrongExtensions = new HashSet<string>(List("strongExtensions"), StringComparer.OrdinalIgnoreCase),
            UnityFolders = List("unityFolders"),
            Manifests = Map("manifests"),
            ManifestExtensions = Map("manifestExtensions"),
            WeakNames = List("weakNames"),
            StrongScore = scores.GetProperty("strong").GetInt32(),
            ManifestScore = scores.GetProperty("manifest").GetInt32(),
            WeakScore = scores.GetProperty("weak").GetInt32(),
            InsideThreshold = thresholds.GetProperty("inside").GetInt32(),
            RootOrAboveThreshold = thresholds.GetProperty("rootOrAbove").GetInt32(),
            ManifestReadBytes = json.GetProperty("manifestReadBytes").GetInt32(),
        };
    }
}
