using System.Reflection;
using System.Text;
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
        if (markers.StrongHiddenNames.Any(folder.Exists) || markers.StrongRelativePaths.Any(folder.Exists)) return markers.StrongScore;

        var names = folder.VisibleNames;
        var nameSet = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        if (markers.StrongNames.Any(nameSet.Contains)
            || names.Any(name => markers.StrongExtensions.Contains(Extension(name)))
            || markers.UnityFolders.All(name => nameSet.Contains(name) && folder.IsDirectory(name))) return markers.StrongScore;

        var score = 0;
        foreach (var name in names)
        {
            if (!markers.Manifests.TryGetValue(name, out var needles)
                && !markers.ManifestExtensions.TryGetValue(Extension(name), out needles)) continue;
            if (needles.Count > 0)
            {
                var text = folder.ReadPrefix(name, markers.ManifestReadBytes);
                if (text is null || !needles.Any(needle => text.Contains(needle, StringComparison.Ordinal))) continue;
            }
            score += markers.ManifestScore;
        }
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

        var parent = WindowsPath.GetDirectoryName(current);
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
        var dot = name.LastIndexOf('.');
        return dot > 0 ? name[(dot + 1)..].ToLowerInvariant() : "";
    }

    public static ProjectMarkers Markers { get; } = ProjectMarkers.Load();
}

/// <summary>项目识别规则，从嵌入资源 project-markers.json 读取。</summary>
public sealed class ProjectMarkers
{
    public required IReadOnlyList<string> StrongHiddenNames { get; init; }
    public required IReadOnlyList<string> StrongNames { get; init; }
    public required IReadOnlyList<string> StrongRelativePaths { get; init; }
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
    public required int ManifestReadBytes { get; init; }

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
        IReadOnlyDictionary<string, IReadOnlyList<string>> Map(string key) =>
            json.GetProperty(key).EnumerateObject().ToDictionary(
                property => property.Name,
                property => (IReadOnlyList<string>)property.Value.EnumerateArray().Select(item => item.GetString()!).ToList(),
                StringComparer.OrdinalIgnoreCase);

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

/// <summary>
/// Windows 路径的纯字符串处理：不做真实文件访问、每个方法均为纯函数，
/// 比较不区分大小写，'/' 与 '\' 都当分隔符。
/// </summary>
public static class WindowsPath
{
    public const char Separator = '\\';
    public static StringComparison Comparison => StringComparison.OrdinalIgnoreCase;
    public static StringComparer Comparer => StringComparer.OrdinalIgnoreCase;

    public static bool IsFullyQualified(string path)
        => path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && IsSeparator(path[2])
            || (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]));

    public static bool IsRooted(string path)
        => path.Length > 0 && (IsSeparator(path[0]) || IsFullyQualified(path));

    public static bool IsSeparator(char character) => character is '/' or '\\';

    public static string Normalize(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        var (root, rest) = SplitRoot(path);
        var parts = new List<string>();
        foreach (var part in rest.Split('\\', '/'))
        {
            if (part.Length == 0 || part == ".") continue;
            if (part == "..")
            {
                if (parts.Count > 0 && parts[^1] != "..") parts.RemoveAt(parts.Count - 1);
                else if (root.Length == 0) parts.Add("..");   // 相对路径穿出起点须保留
            }
            else parts.Add(part);
        }
        var body = string.Join(Separator, parts);
        return root.Length == 0 ? body
            : root.EndsWith('\\') ? root + body
            : body.Length == 0 ? root : root + "\\" + body;
    }

    public static string Combine(string directory, string relative)
    {
        if (string.IsNullOrEmpty(relative)) return Normalize(directory);
        if (IsFullyQualified(relative)) return Normalize(relative);
        return Normalize(directory.TrimEnd('\\', '/') + "\\" + relative.TrimStart('\\', '/'));
    }

    public static string GetFileName(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        var cut = trimmed.LastIndexOfAny(['\\', '/']);
        return cut < 0 ? trimmed : trimmed[(cut + 1)..];
    }

    /// <summary>取父目录；盘符根返回自身，没有分隔符时返回空串。</summary>
    public static string GetDirectoryName(string path)
    {
        var normalized = Normalize(path);
        var cut = normalized.LastIndexOf('\\');
        if (cut < 0) return "";
        var parent = normalized[..cut];
        return parent.Length == 2 && parent[1] == ':' ? parent + "\\" : parent;
    }

    public static string GetExtension(string fileName)
    {
        var name = GetFileName(fileName);
        var dot = name.LastIndexOf('.');
        return dot > 0 && dot != name.Length - 1 ? name[(dot + 1)..] : "";
    }

    public static string GetFileNameWithoutExtension(string fileName)
    {
        var name = GetFileName(fileName);
        var extension = GetExtension(name);
        return extension.Length == 0 ? name : name[..^(extension.Length + 1)];
    }

    public static bool AreEqual(string left, string right)
        => string.Equals(Normalize(left), Normalize(right), Comparison);

    public static bool IsSameOrInside(string path, string ancestor)
    {
        var normalizedPath = Normalize(path);
        var normalizedAncestor = Normalize(ancestor).TrimEnd('\\');
        return string.Equals(normalizedPath, normalizedAncestor, Comparison)
            || normalizedPath.StartsWith(normalizedAncestor + "\\", Comparison);
    }

    /// <summary>把单个路径组件中 Windows 不允许的字符与控制字符换成 '-'，并去掉尾部空格 / 点。</summary>
    public static string SanitizeFileName(string name)
    {
        var builder = new StringBuilder(name.Length);
        foreach (var character in name)
            builder.Append(character is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*'
                || char.IsControl(character) ? '-' : character);
        return builder.ToString().TrimEnd(' ', '.');
    }

    private static (string Root, string Remainder) SplitRoot(string path)
    {
        if (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]))
        {
            var parts = path[2..].Split('\\', '/');
            var share = parts.Take(2).ToArray();
            return ("\\\\" + string.Join('\\', share), string.Join('\\', parts.Skip(2)));
        }
        if (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':')
            return (char.ToUpperInvariant(path[0]) + ":\\", path.Length > 2 ? path[2..] : "");
        if (IsSeparator(path[0])) return ("\\", path[1..]);
        return ("", path);
    }
}
