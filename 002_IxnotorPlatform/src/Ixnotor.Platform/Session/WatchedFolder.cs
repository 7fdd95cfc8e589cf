namespace Ixnotor.Platform.Session;

/// <summary>One folder you asked Ixnotor to look after: paused or not, and whether it is tidied in the background.</summary>
public sealed record WatchedFolder
{
    public required string Path { get; init; }

    public bool IsEnabled { get; init; } = true;

    public bool TidiesInBackground { get; init; } = true;
}
