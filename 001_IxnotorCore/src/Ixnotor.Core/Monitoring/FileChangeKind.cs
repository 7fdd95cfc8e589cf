/*
 * Kinds of file-system change reported by monitoring.
 */
namespace Ixnotor.Core.Monitoring;

/// <summary>监视到的文件变化种类。</summary>
public enum FileChangeKind
{
    Created,
    Changed,
    Renamed,
    Removed
}
