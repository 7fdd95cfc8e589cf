/*
 * Enumerates the kinds of undo step, from moving back to removing a local tag.
 */
namespace Ixnotor.Core.History;

/// <summary>撤销步骤类型——决定撤销动作调用哪个安全 API。</summary>
public enum UndoStepKind
{
    MoveBack,
    RestoreFromRecycleBin,
    RecycleCopy,
    RemoveLocalTag,
    None
}
