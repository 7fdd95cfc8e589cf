/*
 * Statuses for operation batches, their origins and the outcomes of single log entries. Each enum
 * is serialized through RawValueEnumConverter, which uses the Chinese display text in its RawValue
 * attributes as the JSON literal.
 */
using System.Text.Json.Serialization;
using Ixnotor.Core.Models;

namespace Ixnotor.Core.History;

/// <summary>操作状态（JSON 字面量为中文展示名）。</summary>
[JsonConverter(typeof(RawValueEnumConverter<OperationBatchStatus>))]
public enum OperationBatchStatus
{
    [RawValue("执行中")] Running,
    [RawValue("已完成")] Completed,
    [RawValue("部分失败")] PartialFailed,
    [RawValue("已中断")] Interrupted,
    [RawValue("失败")] Failed,
}

/// <summary>操作来源。</summary>
[JsonConverter(typeof(RawValueEnumConverter<OperationExecutionOrigin>))]
public enum OperationExecutionOrigin { [RawValue("手动执行")] Manual, [RawValue("后台自动执行")] Background }

/// <summary>操作日志中单条记录的结果。</summary>
[JsonConverter(typeof(RawValueEnumConverter<OperationLogOutcome>))]
public enum OperationLogOutcome
{
    /// <summary>
    /// This literal also appears on OperationBatchStatus.Completed; each enum has its own
    /// converter, so the two literals never collide.
    /// </summary>
    [RawValue("已完成")] Completed,
    [RawValue("失败")] Failed,
    [RawValue("跳过")] Skipped,
    [RawValue("中断")] Interrupted,
}
