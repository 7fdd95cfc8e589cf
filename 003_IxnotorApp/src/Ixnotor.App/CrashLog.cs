/*
 * Write saves one crash report per call as a timestamped text file under Folder, then prunes older
 * reports so ten remain.
 */
using Microsoft.UI.Xaml;
using System;
using System.IO;
using System.Linq;

namespace Ixnotor.App;

/// <summary>Writes crash reports to the local log folder and keeps only the ten newest.</summary>
public static class CrashLog
{
    public static void Write(string source, Exception exception, string? message = null)
    {
        // Any failure, in writing or pruning, is swallowed, so Write itself does not throw.
        try
        {
            Directory.CreateDirectory(Folder);
            var version = typeof(CrashLog).Assembly.GetName().Version?.ToString() ?? "?";
            var entry = $"{DateTimeOffset.Now:O}\n" +
                        $"Ixnotor {version} · {Environment.OSVersion} · {source}\n{message}\n{exception}\n";
            // The zero-padded stamp makes names sort chronologically, e.g. crash-20240102-… after
            // crash-20240101-….
            File.WriteAllText(Path.Combine(Folder, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt"), entry);
            // Descending name order puts the newest first; Skip(10) leaves those ten and deletes
            // the rest, including the file just written if older ones sort later.
            foreach (var old in new DirectoryInfo(Folder).GetFiles("crash-*.txt")
                .OrderByDescending(f => f.Name).Skip(10))
                old.Delete();
        }
        catch { }
    }

    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnotor", "logs");
}
