namespace Ixnotor.Core.Rules;

/// <param name="Extension">Lower case, without the dot; empty for files with no extension at all.</param>
/// <param name="Count">How many files in this folder use it.</param>
public sealed record UncoveredGroup(string Extension, int Count);
