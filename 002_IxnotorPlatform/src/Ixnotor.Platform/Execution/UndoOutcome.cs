namespace Ixnotor.Platform.Execution;

public sealed record UndoOutcome(IReadOnlyList<(Guid ActionId, string Message)> Results, Exception? FirstError);
