/*
 * Expands short 8.3 names in a path to their long form through GetLongPathNameW on Windows;
 * elsewhere it returns the normalized input.
 */
using System.Runtime.InteropServices;
using Ixnotor.Core.Files;

namespace Ixnotor.Platform.Files;

public static partial class LongPath
{
    public static string Of(string path)
    {
        var normalized = WindowsPath.Normalize(path);
        if (!OperatingSystem.IsWindows()) return normalized;
        var buffer = new char[1024];
        var length = GetLongPathNameW(normalized, buffer, (uint)buffer.Length);
        // Zero means failure, and a length at or above the buffer size means the buffer was too
        // small; both fall back to the input.
        if (length == 0 || length >= buffer.Length) return normalized;
        return WindowsPath.Normalize(new string(buffer, 0, (int)length));
    }

    [LibraryImport("kernel32.dll", EntryPoint = "GetLongPathNameW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint GetLongPathNameW(
        string shortPath,
        [Out] char[] longPath,
        uint bufferLength);
}
