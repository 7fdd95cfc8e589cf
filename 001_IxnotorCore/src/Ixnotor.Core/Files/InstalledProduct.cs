namespace Ixnotor.Core.Files;

/// <summary>
/// A detected product: its name and version, either of which may be unknown.
/// </summary>
public sealed record InstalledProduct(string? Name, string? Version);
