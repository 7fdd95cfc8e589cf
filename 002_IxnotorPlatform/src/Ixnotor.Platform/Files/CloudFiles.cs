using Ixnotor.Core.Files;

namespace Ixnotor.Platform.Files;

/// <summary>OneDrive-style placeholders: listed in the folder, but their bytes live in the cloud.</summary>
public static class CloudFiles
{
    /// <summary>Reading or moving such a file would download it first, so it is left alone.</summary>
    public static bool IsOnlineOnly(FileAttributes attributes) => (attributes & Leftovers.CloudOnly) != 0;
}
