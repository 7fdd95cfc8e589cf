using System.Runtime.InteropServices;

namespace Ixnotor.Platform;

/// <summary>
/// The shell's own folders, where the user (or their organisation) has put them: Downloads and
/// Screenshots can be moved anywhere, so they are asked of the shell rather than guessed.
/// </summary>
public static partial class KnownFolders
{
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");
    private static readonly Guid ScreenshotsId = new("B7BEDE81-DF94-4682-A7D8-57A52620B86F");

    public static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    public static string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    /// <summary>Throws <see cref="COMException"/> or <see cref="FileNotFoundException"/> when the shell cannot resolve it.</summary>
    public static string Downloads => Known(DownloadsId);

    /// <summary>Null when this user has no Screenshots folder yet.</summary>
    public static string? Screenshots
    {
        get
        {
            try
            {
                string path = Known(ScreenshotsId);
                return Directory.Exists(path) ? path : null;
            }
            catch (Exception error) when (error is COMException or IOException)
            {
                return null;
            }
        }
    }

    private static string Known(Guid id)
    {
        Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(id, 0, nint.Zero, out nint path));
        try
        {
            return Marshal.PtrToStringUni(path)!;
        }
        finally
        {
            Marshal.FreeCoTaskMem(path);
        }
    }

    [LibraryImport("shell32.dll")]
    private static partial int SHGetKnownFolderPath(in Guid id, uint flags, nint token, out nint path);
}
