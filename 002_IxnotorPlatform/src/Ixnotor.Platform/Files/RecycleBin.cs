using Ixnotor.Core.Files;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixnotor.Platform.Files;

/// <summary>The local volume has no recycle bin (network share, removable media).</summary>
public sealed class RecycleBinUnavailableException(string path)
    : IOException($"There is no recycle bin for \"{path}\"; Ixnotor will not delete it permanently instead.");

/// <summary>
/// Moves files and folders to the Windows recycle bin, and puts them back.
///
/// Files are sent through the shell with <c>FO_DELETE</c>, which the recycle bin sees exactly
/// as it sees Explorer's own Delete; no second copy exists at any point, for files and
/// folders alike.
///
/// Restoring deliberately does not go through the shell's Undelete verb: the file's content
/// (<c>$R…</c>) is moved back directly to the path the caller gives, and its record
/// (<c>$I…</c>) in <c>$Recycle.Bin\&lt;SID&gt;</c> is deleted afterwards.
///
/// Only bins on fixed local drives are used. Network shares and removable drives either have
/// no recycle bin or have one that keeps no per-object information to restore from.
/// </summary>
public static class RecycleBin
{
    /// <summary>
    /// Moves the file or folder at <paramref name="path"/> to the recycle bin.
    /// </summary>
    /// <returns>The recycle bin entry; its <see cref="RecycledItem.DataPath"/> is the file's
    /// location inside the bin (and disappears when the bin is emptied or the file is
    /// restored), and it is the handle for <see cref="Restore(RecycledItem, string)"/>.</returns>
    public static RecycledItem Recycle(string path)
    {
        // Normalising lets the path match the OriginalPath written into the bin's record.
        string full = WindowsPath.Normalize(Path.GetFullPath(path));
        // This is checked first, so a drive without a bin always throws and the item is never
        // deleted permanently.
        if (!HasRecycleBin(full))
            throw new RecycleBinUnavailableException(full);
        if (!File.Exists(full) && !Directory.Exists(full))
            throw new FileNotFoundException("File to recycle is missing", full);

        // The 2-second margin lets the record's deletion time be slightly earlier than this
        // reading of the clock.
        DateTimeOffset startedAt = DateTimeOffset.UtcNow.AddSeconds(-2);
        // pFrom is a list ended by an empty entry, so the single path needs two NULs after it.
        // FOF_ALLOWUNDO makes this a recycle; the other flags suppress every prompt and dialog.
        SHFILEOPSTRUCT operation = new()
        {
            wFunc = FO_DELETE,
            pFrom = full + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT
        };
        int result = SHFileOperation(ref operation);
        // An aborted operation is a failure even when the result is 0.
        if (result != 0 || operation.fAnyOperationsAborted)
            throw new IOException($"Could not move \"{full}\" to the recycle bin (shell error 0x{result:X}).");

        // The shell does not return the bin entry, so it is found by original path and deletion
        // time.
        return FindNewest(full, startedAt)
            ?? throw new IOException($"\"{full}\" left its folder but was not found in the recycle bin.");
    }

    /// <summary>
    /// Moves a recycled item back to <paramref name="targetPath"/>, which may be in a
    /// different folder than the one it was deleted from.
    ///
    /// If the target already exists under that name, the restored file is renamed to avoid it
    /// rather than overwriting whatever is there.
    /// </summary>
    public static string Restore(RecycledItem item, string targetPath)
    {
        bool directory = Directory.Exists(item.DataPath);
        if (!directory && !File.Exists(item.DataPath))
            throw new FileNotFoundException("The recycled file is no longer in the recycle bin", item.DataPath);
        // The free name is chosen first, so a restore never overwrites an existing file or folder.
        string target = UniquePath(WindowsPath.Normalize(targetPath));
        Directory.CreateDirectory(WindowsPath.GetDirectoryName(target));
        if (directory)
            Directory.Move(item.DataPath, target);
        else
            File.Move(item.DataPath, target);
        // The record is deleted only after the content has moved back, so a failed move leaves the
        // entry intact.
        try { File.Delete(item.InfoPath); }
        catch (IOException) { /* a stale info file is harmless */ }
        return target;
    }

    /// <summary>
    /// Restores a recycled file from nothing but its current location in the bin — what is
    /// recorded of an action — to <paramref name="targetPath"/>.
    /// </summary>
    public static string Restore(string dataPath, string targetPath)
    {
        string infoPath = InfoPathFor(dataPath);
        RecycledItem? item = File.Exists(infoPath) ? Read(infoPath) : null;
        // Without a readable record, Restore still works, because it uses only DataPath and
        // InfoPath.
        item ??= new RecycledItem(infoPath, dataPath, targetPath, DateTimeOffset.MinValue);
        return Restore(item, targetPath);
    }

    /// <summary>Whether <paramref name="path"/> is on a fixed local drive, which has a bin.</summary>
    public static bool HasRecycleBin(string path)
    {
        string? root = Path.GetPathRoot(path);
        // Relative paths have no root, and UNC shares have no bin.
        if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
            return false;
        try
        {
            // DriveInfo throws ArgumentException for a root it cannot use as a drive.
            return new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The current user's recycle bin folder on <paramref name="path"/>'s drive.</summary>
    public static string BinFolder(string path)
    {
        string root = Path.GetPathRoot(Path.GetFullPath(path))!;
        // Each user has a separate subfolder of $Recycle.Bin named by their SID.
        string sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value
            ?? throw new InvalidOperationException("No user SID");
        return Path.Combine(root, "$Recycle.Bin", sid);
    }

    /// <summary>
    /// The most recently deleted recycle bin entry for <paramref name="originalPath"/> at or
    /// after <paramref name="notBefore"/> — the one <see cref="Recycle"/> just created.
    /// </summary>
    /// <remarks>
    /// Compared with <c>WindowsPath.AreEqual</c>: a path written or compared in a different
    /// form for the same file (<c>/</c> separators, <c>\\?\UNC\…</c>, mixed case) would
    /// otherwise never match its own recycle record.
    /// </remarks>
    public static RecycledItem? FindNewest(string originalPath, DateTimeOffset notBefore)
    {
        string bin = BinFolder(originalPath);
        if (!Directory.Exists(bin))
            return null;
        RecycledItem? newest = null;
        foreach (string info in Directory.EnumerateFiles(bin, "$I*"))
        {
            RecycledItem? item = Read(info);
            // On equal deletion times the first record found is kept.
            if (item is not null && item.DeletedAt >= notBefore
                && WindowsPath.AreEqual(item.OriginalPath, originalPath)
                && (newest is null || item.DeletedAt > newest.DeletedAt))
                newest = item;
        }
        return newest;
    }

    /// <summary>Reads a <c>$I…</c> recycle bin record, or <c>null</c> if it is not one.</summary>
    public static RecycledItem? Read(string infoPath)
    {
        try { return Parse(File.ReadAllBytes(infoPath), infoPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Parses the recycle bin's file format: version 1 (Windows Vista/7) and version 2
    /// (Windows 10 and later).
    ///
    /// <code>
    /// int64  version             1 or 2
    /// int64  size of the file
    /// time64 deleted at, 100-ns intervals since 1601
    /// v1: 520 bytes   UTF-16LE full path, NUL-terminated
    /// v2: int32 character count, then that many UTF-16LE characters (also NUL-terminated)
    /// </code>
    /// </summary>
    public static RecycledItem? Parse(byte[] data, string infoPath)
    {
        // Version, size and deletion time take 8 bytes each, 24 in all.
        if (data.Length < 24)
            return null;
        long version = BitConverter.ToInt64(data, 0);
        DateTimeOffset deletedAt = DateTimeOffset.FromFileTime(BitConverter.ToInt64(data, 16));
        string originalPath;
        if (version == 1)
        {
            // 520 bytes is 260 UTF-16 characters.
            if (data.Length < 24 + 520)
                return null;
            originalPath = Encoding.Unicode.GetString(data, 24, 520).TrimEnd('\0');
        }
        else if (version == 2)
        {
            if (data.Length < 28)
                return null;
            // The count is in characters, so 12 characters read as 24 bytes, clamped to the bytes
            // actually present.
            int byteCount = Math.Min(BitConverter.ToInt32(data, 24) * 2, data.Length - 28);
            originalPath = Encoding.Unicode.GetString(data, 28, byteCount).TrimEnd('\0');
        }
        else
        {
            return null;
        }
        return new RecycledItem(infoPath, DataPathFor(infoPath), originalPath, deletedAt);
    }

    /// <summary><c>$I…</c> → <c>$R…</c>: the file's record and its content are two files.</summary>
    public static string DataPathFor(string infoPath) =>
        Path.Combine(Path.GetDirectoryName(infoPath)!, "$R" + Path.GetFileName(infoPath)[2..]);

    public static string InfoPathFor(string dataPath) =>
        Path.Combine(Path.GetDirectoryName(dataPath)!, "$I" + Path.GetFileName(dataPath)[2..]);

    /// <summary>
    /// The "$R" test is case-sensitive, unlike the folder test.
    /// </summary>
    public static bool IsRecycledDataPath(string path) =>
        path.Contains(@"\$Recycle.Bin\", StringComparison.OrdinalIgnoreCase)
        && Path.GetFileName(path).StartsWith("$R", StringComparison.Ordinal);

    // ---- shell ----

    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;          // don't report progress
    private const ushort FOF_NOCONFIRMATION = 0x0010;  // don't ask before deleting
    private const ushort FOF_ALLOWUNDO = 0x0040;       // that's what makes it the recycle bin
    private const ushort FOF_NOERRORUI = 0x0400;       // don't ask to retry

    /// <summary>
    /// Field order and sizes must match the native structure; fAnyOperationsAborted is a 4-byte
    /// BOOL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    /// <summary><paramref name="path"/> if it is free, otherwise a free name beside it with a number added.</summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return path;
        string directory = WindowsPath.GetDirectoryName(path);
        string stem = WindowsPath.GetFileNameWithoutExtension(path);
        string extension = WindowsPath.GetExtension(path);
        // Numbered names run from stem-1 to stem-999, keeping the extension.
        for (int n = 1; n <= 999; n++)
        {
            string candidate = WindowsPath.Combine(directory,
                extension.Length == 0 ? $"{stem}-{n}" : $"{stem}-{n}.{extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
                return candidate;
        }
        // After 999 taken names, a GUID prefix gives a name that is free in practice.
        return WindowsPath.Combine(directory,
            $"{Guid.NewGuid()}-{WindowsPath.GetFileName(path)}");
    }
}

/// <summary>One deletion that <see cref="RecycleBin.Restore(RecycledItem, string)"/> can undo.</summary>
public sealed record RecycledItem(string InfoPath, string DataPath, string OriginalPath, DateTimeOffset DeletedAt);
