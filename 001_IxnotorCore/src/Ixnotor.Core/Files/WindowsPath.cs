using System.Text;

namespace Ixnotor.Core.Files;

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
