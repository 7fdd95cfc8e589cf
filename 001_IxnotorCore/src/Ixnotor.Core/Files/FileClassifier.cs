/*
 * Classifies files by lower-cased extension, given without a leading dot, into categories and
 * document kinds, and decides which directories and files a scan leaves out. Directory skipping
 * has three modes chosen by a nullable flag. File inclusion depends on a ProjectContext:
 * everything under a build-artifact directory is dropped, project files lose only generated
 * extensions, and loose files also lose source and config extensions. IsInsideBuildArtifact checks
 * each path segment below a project root against the artifact directory names.
 */
using Ixnotor.Core.Models;
namespace Ixnotor.Core.Files;

/// <summary>扫描与整理时用到的文件判断规则。</summary>
public static class FileClassifier
{
    /// <summary>
    /// Applies only when ShouldSkipDirectory gets a null inProject; every set here matches names
    /// ignoring case.
    /// </summary>
    public static readonly IReadOnlySet<string> SkippedDirectoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "vendor", "pods", "carthage", "deriveddata", "deriveddatacache", "site-packages", "caches", "cache",
        "developer", "xcode",
    };

    /// <summary>
    /// Applies only when inProject is true, so these names are skipped only inside a project.
    /// </summary>
    public static readonly IReadOnlySet<string> SkippedDirectoryNamesInProjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "out", "intermediate", "binaries", "saved", "logs", "tmp", "temp",
    };

    /// <summary>
    /// Outside a project these extensions are excluded, so source files such as "swift" or "json",
    /// which Category maps to Code, never reach it from there.
    /// </summary>
    public static readonly IReadOnlySet<string> SkippedFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "swift", "js", "ts", "tsx", "jsx", "py", "rb", "go", "rs", "java", "c", "h", "m", "mm", "cpp", "hpp",
        "cs", "php", "html", "css", "scss", "less", "json", "yaml", "yml", "toml", "lock", "plist",
        "xcconfig", "strings", "map", "log", "tmp", "cache", "response",
    };

    /// <summary>
    /// Inside a project only these generated extensions are excluded, so "json" is kept there.
    /// </summary>
    public static readonly IReadOnlySet<string> SkippedGeneratedFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "map", "log", "tmp", "cache",
    };

    /// <summary>
    /// A single path segment matching any of these names marks a whole directory as build output.
    /// </summary>
    public static readonly IReadOnlySet<string> ProjectBuildArtifactDirectoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".build", "target", "dist", "build", "intermediate", "binaries", "saved",
        "deriveddatacache", ".next", ".turbo", "__pycache__", "venv", ".venv", "bin", "obj", ".vs",
    };

    /// <summary>
    /// The extension is expected without a dot: "JPG" lowercases to "jpg" and gives Images, while
    /// ".jpg" matches nothing and gives Other.
    /// </summary>
    public static FileCategory Category(string extension) => extension.ToLowerInvariant() switch
    {
        "pdf" or "doc" or "docx" or "xls" or "xlsx" or "ppt" or "pptx" or "txt" or "md" or "markdown"
            or "rtf" or "pages" or "numbers" or "key" or "keynote" or "csv" or "odt" or "ods" or "odp" or "epub" => FileCategory.Documents,
        "png" or "jpg" or "jpeg" or "gif" or "webp" or "heic" or "heif" or "avif" or "tiff" or "tif" or "bmp"
            or "ico" or "svg" or "dng" or "cr2" or "cr3" or "nef" or "arw" or "raf" or "orf" or "rw2"
            or "snagx" or "lumaeshot" => FileCategory.Images,
        "mov" or "mp4" or "m4v" or "avi" or "mkv" or "webm" or "wmv" or "flv" => FileCategory.Videos,
        "mp3" or "wav" or "aac" or "m4a" or "flac" or "ogg" or "opus" or "wma" or "aiff" or "aif" => FileCategory.Audio,
        "zip" or "rar" or "7z" or "tar" or "gz" or "tgz" or "bz2" or "xz" or "zst" or "dmg" or "pkg" or "exe"
            or "msi" or "msix" or "appx" => FileCategory.Archives,
        "swift" or "js" or "ts" or "tsx" or "jsx" or "py" or "rb" or "go" or "rs" or "java" or "json" or "yaml" or "yml" => FileCategory.Code,
        _ => FileCategory.Other,
    };

    /// <summary>
    /// Returns null for every non-document, while "epub" is a Documents extension with no listed
    /// kind and so takes the fallback label.
    /// </summary>
    public static string? DocumentKind(string extension) => Category(extension) != FileCategory.Documents ? null : extension.ToLowerInvariant() switch
    {
        "xls" or "csv" or "ods" or "xlsx" or "numbers" => "表格",
        "pdf" => "PDF",
        "odt" or "doc" or "rtf" or "docx" or "pages" => "文字",
        "odp" or "ppt" or "key" or "pptx" or "keynote" => "幻灯片(PPT)",
        "md" or "markdown" => "Markdown",
        "txt" => "文本",
        _ => "其他",
    };

    /// <summary>
    /// A false flag never skips, whatever the name.
    /// </summary>
    public static bool ShouldSkipDirectory(string name, bool? inProject = null) => inProject switch
    {
        true => SkippedDirectoryNamesInProjects.Contains(name),
        false => false,
        null => SkippedDirectoryNames.Contains(name),
    };

    /// <summary>
    /// Build-artifact context wins over everything, so even a ".pdf" there is excluded.
    /// </summary>
    public static bool ShouldIncludeFile(string extension, ProjectContext project) => !project.IsBuildArtifact
        && (project.IsInProject ? !SkippedGeneratedFileExtensions.Contains(extension) : !SkippedFileExtensions.Contains(extension));

    /// <summary>项目根目录自己不是生成目录。</summary>
    public static bool IsInsideBuildArtifact(string directoryPath, string projectRootPath)
    {
        // Handles the root itself before the substring step, which would otherwise see an empty
        // relative path.
        if (WindowsPath.AreEqual(directoryPath, projectRootPath))
        {
            return false;
        }

        // Assumes the normalized directory path starts with the normalized root; for root "C:\P\"
        // and "C:\P\src\bin" the relative part is "\src\bin", whose segment "bin" makes the result
        // true.
        var relative = WindowsPath.Normalize(directoryPath).Substring(WindowsPath.Normalize(projectRootPath).TrimEnd('\\').Length);
        return relative.Trim('\\').Split('\\').Any(ProjectBuildArtifactDirectoryNames.Contains);
    }
}
