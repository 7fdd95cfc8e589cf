/*
 * Holds an undo's outcome: where each operation's result landed, plus the first error caught, if
 * any.
 */
namespace Ixnotor.Platform.Execution;

public sealed record UndoOutcome(IReadOnlyList<(Guid OperationId, string LandedAt)> Results, Exception? FirstError);
