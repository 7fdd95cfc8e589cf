/*
 * Declares the abstractions that the file tools consume: a lookup from an installer's path, size
 * and modification time to an installed product, the folder probe that ProjectDetector scores, and
 * the kinds of leftovers.
 */
namespace Ixnotor.Core.Files;

/// <summary>查询安装包对应的已安装产品。</summary>
public interface IInstallerInspector
{
    InstalledProduct? InstalledFor(string installerPath, long size, DateTimeOffset modifiedAt);
}

/// <summary>项目判定需要的唯一能力：在一个具体目录上查询名字、存在性与文件开头的文本。</summary>
public interface IProjectFolderProbe
{
    bool Exists(string relativePath);
    bool IsDirectory(string name);
    /// <summary>可见（相对名，不含 hidden）的名字列表。</summary>
    IReadOnlyList<string> VisibleNames { get; }
    /// <summary>读取文件开头至多 bytes 字节的文本；读不到返回 null。</summary>
    string? ReadPrefix(string name, int bytes);
}

/// <summary>整理后留下的残余物种类。</summary>
public enum LeftoverKind
{
    EmptyFolder,
    DuplicateCopy,
    InstalledInstaller,
    ExtractedArchive
}
