using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace Ixnotor.Platform.Files;

/// <summary>
/// Disk images Windows has mounted (double-clicked .iso, attached .vhd / .vhdx), and ejecting
/// them. Only read-only images are ever ejected on the user's behalf: an .iso is a snapshot
/// of a download (an installer, a driver disc) that stays mounted long after it was used,
/// while a .vhd / .vhdx is a writable disk that may be in use by WSL, Docker or a backup.
/// </summary>
public static class DiskImages
{
    public enum EjectResult { Ejected, Busy, Refused }

    /// <summary>The image files of every attached virtual disk.</summary>
    public static IEnumerable<string> Attached
    {
        get
        {
            uint size = 0;
            char[] buffer = [];
            uint error;
            while ((error = GetAllAttachedVirtualDiskPhysicalPaths(ref size, buffer)) == ERROR_INSUFFICIENT_BUFFER)
                buffer = new char[size / 2 + 1];
            return error == 0 ? new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries) : [];
        }
    }

    /// <summary>Whether <paramref name="image"/> may be ejected unasked: a read-only (.iso) image.</summary>
    public static bool IsEligible(string image) =>
        image.EndsWith(".iso", StringComparison.OrdinalIgnoreCase);

    /// <summary>Detaches <paramref name="image"/>; <see cref="EjectResult.Busy"/> when something
    /// still has files open on it.</summary>
    public static EjectResult Eject(string image)
    {
        var type = new VirtualStorageType();   // unknown device and vendor: the extension decides
        uint error = OpenVirtualDisk(ref type, image, VIRTUAL_DISK_ACCESS_DETACH, 0, 0, out var handle);
        using (handle)
        {
            if (error == 0) error = DetachVirtualDisk(handle, 0, 0);
        }
        return error switch
        {
            0 => EjectResult.Ejected,
            ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION or ERROR_BUSY or ERROR_OPEN_FILES or ERROR_DEVICE_IN_USE
                => EjectResult.Busy,
            _ => EjectResult.Refused
        };
    }

    private const uint VIRTUAL_DISK_ACCESS_DETACH = 0x00040000;
    private const uint ERROR_SHARING_VIOLATION = 32;
    private const uint ERROR_LOCK_VIOLATION = 33;
    private const uint ERROR_INSUFFICIENT_BUFFER = 122;
    private const uint ERROR_BUSY = 170;
    private const uint ERROR_OPEN_FILES = 2401;
    private const uint ERROR_DEVICE_IN_USE = 2404;

    [StructLayout(LayoutKind.Sequential)]
    private struct VirtualStorageType
    {
        public uint DeviceId;
        public Guid VendorId;
    }

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetAllAttachedVirtualDiskPhysicalPaths(ref uint pathsBufferSizeInBytes, [Out] char[] pathsBuffer);

    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern uint OpenVirtualDisk(ref VirtualStorageType virtualStorageType, string path,
        uint virtualDiskAccessMask, uint flags, nint parameters, out SafeFileHandle handle);

    [DllImport("virtdisk.dll")]
    private static extern uint DetachVirtualDisk(SafeFileHandle virtualDiskHandle, uint flags, uint providerSpecificFlags);
}
