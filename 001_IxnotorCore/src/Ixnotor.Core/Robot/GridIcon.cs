namespace Ixnotor.Core.Robot;

/// <summary>An icon's cell in the desktop's own grid, in icons from the origin rather than pixels.</summary>
public readonly record struct GridIcon(string Id, int X, int Y);
