namespace Ixnotor.Platform.Desktop;

/// <summary>One icon on a desktop, with the slot the user last saw it in.</summary>
public sealed record DesktopIcon(string Path, int X, int Y);
