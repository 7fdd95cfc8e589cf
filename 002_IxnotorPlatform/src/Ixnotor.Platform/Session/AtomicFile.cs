namespace Ixnotor.Platform.Session;

/// <summary>
/// Replaces a file without ever leaving a half-written one behind: write beside it as a temporary,
/// then swap it in over the existing file when there is one.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, content);
        // File.Replace needs an existing destination, so a first write moves the temporary file
        // into place instead.
        if (File.Exists(path))
            File.Replace(temp, path, destinationBackupFileName: null);
        else
            File.Move(temp, path);
    }
}
