using Ixnotor.Core.Files;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixnotor.Platform.Files;

/// <summary>
/// Recognises Windows Installer packages (.msi) by what they install, through the Windows
/// Installer service that already stands behind them.
///
/// An .msi has no <c>VERSIONINFO</c>. Its properties are what the product's entry in
/// Programs and Features carries: the product name, the version, and — what lets every
/// download be recognised — the upgrade code, which is constant across every version of
/// the product.
///
/// A package's properties are read once per path, size and modification time, and cached.
/// </summary>
public sealed class MsiInstallers : IInstallerInspector
{
    public static readonly MsiInstallers Shared = new();
    private const uint ERROR_SUCCESS = 0;
    private const uint ERROR_MORE_DATA = 234;
    /// <summary>Installed and usable for the current user.</summary>
    private const int INSTALLSTATE_DEFAULT = 5;
    private readonly ConcurrentDictionary<string, Contents?> _contents = new(StringComparer.OrdinalIgnoreCase);

    private sealed record Contents(string ProductCode, string? UpgradeCode, string Version, string Name);

    public InstalledProduct? InstalledFor(string installerPath, long size, DateTimeOffset modifiedAt)
    {
        // Size and UTC modification time are part of the key, so a file replaced at the same path
        // is read again. The NUL separator cannot occur in a Windows path.
        string key = $"{installerPath}\0{size}\0{modifiedAt.UtcTicks}";
        // This bounds the cache by dropping it whole once it passes 300 entries, rather than
        // evicting single entries.
        if (_contents.Count > 300)
            _contents.Clear();
        // A null result is cached too, so an unreadable package is not reopened until its size or
        // time changes. ConcurrentDictionary may run Read more than once for the same key under
        // contention.
        Contents? contents = _contents.GetOrAdd(key, _ => Read(installerPath));
        return contents is null ? null : Installed(contents);
    }

    private static InstalledProduct? Installed(Contents contents)
    {
        // Either the product itself is installed, or the package is a downloaded upgrade of
        // it — and one upgrade replaces every earlier version, so every new package of a
        // product resolves to whichever of its versions is installed.
        foreach (string productCode in RelatedProducts(contents))
        {
            // Advertised, absent or otherwise partial installs do not count as installed.
            if (MsiQueryProductStateW(productCode) != INSTALLSTATE_DEFAULT)
                continue;
            string? version = ProductInfo(productCode, "VersionString");
            // An installed version older than the package means this download is not installed
            // yet, so the search goes on to the next related product.
            if (version is not null && AtLeast(version, contents.Version))
                return new InstalledProduct(ProductInfo(productCode, "ProductName") ?? contents.Name, version);
        }
        return null;
    }

    /// <summary>The product itself first, then every product installed by the same upgrade code.</summary>
    private static IEnumerable<string> RelatedProducts(Contents contents)
    {
        yield return contents.ProductCode;
        if (contents.UpgradeCode is null)
            yield break;
        // A product code is a braced GUID of 38 characters, so 39 leaves room for the terminator.
        StringBuilder buffer = new(39);
        for (uint index = 0; ; index++)
        {
            buffer.Clear();
            // Any status other than success ends the enumeration, including the normal end of the
            // list.
            if (MsiEnumRelatedProductsW(contents.UpgradeCode, 0, index, buffer) != ERROR_SUCCESS)
                yield break;
            string productCode = buffer.ToString();
            // The package's own product code was already yielded first.
            if (!string.Equals(productCode, contents.ProductCode, StringComparison.OrdinalIgnoreCase))
                yield return productCode;
        }
    }

    /// <summary>Whether the installed version is the same or newer than the download's.</summary>
    public static bool AtLeast(string installed, string wanted)
    {
        string[] a = installed.Split('.');
        string[] b = wanted.Split('.');
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            // Missing or non-numeric parts count as 0, so "1.2" equals "1.2.0". Parts compare as
            // numbers, so AtLeast("1.10", "1.9") is true.
            long x = i < a.Length && long.TryParse(a[i], out long v) ? v : 0;
            long y = i < b.Length && long.TryParse(b[i], out long w) ? w : 0;
            if (x != y)
                return x > y;
        }
        return true;   // the same version
    }

    private static Contents? Read(string path)
    {
        // A null persist mode opens the database read-only. A file that is not a Windows Installer
        // database gives null here.
        if (MsiOpenDatabaseW(path, IntPtr.Zero, out IntPtr database) != ERROR_SUCCESS)
            return null;
        try
        {
            if (MsiDatabaseOpenViewW(database,
                "SELECT `Property`, `Value` FROM `Property`", out IntPtr view) != ERROR_SUCCESS)
                return null;
            try
            {
                if (MsiViewExecute(view, IntPtr.Zero) != ERROR_SUCCESS)
                    return null;
                Dictionary<string, string> properties = new(StringComparer.Ordinal);
                // Fetching stops at the first status other than success, which includes the end of
                // the rows.
                while (MsiViewFetch(view, out IntPtr record) == ERROR_SUCCESS)
                {
                    try
                    {
                        string? name = RecordString(record, 1);
                        // Rows whose name or value cannot be read are skipped. A repeated name
                        // keeps its last value.
                        if (name is not null && RecordString(record, 2) is { } value)
                            properties[name] = value;
                    }
                    finally
                    {
                        MsiCloseHandle(record);
                    }
                }
                // ProductCode and ProductVersion are required. UpgradeCode is optional, and the
                // name falls back to the file name.
                if (!properties.TryGetValue("ProductCode", out string? productCode)
                    || !properties.TryGetValue("ProductVersion", out string? version))
                    return null;
                return new Contents(productCode, properties.GetValueOrDefault("UpgradeCode"), version,
                    properties.GetValueOrDefault("ProductName") ?? Path.GetFileNameWithoutExtension(path));
            }
            finally
            {
                // Handles close in the reverse order of opening: each record, then the view, then
                // the database.
                MsiCloseHandle(view);
            }
        }
        finally
        {
            MsiCloseHandle(database);
        }
    }

    private static string? RecordString(IntPtr record, uint field)
    {
        uint length = 0;
        StringBuilder probe = new(1);
        // A zero length only asks for the size. The length returned excludes the terminator.
        uint status = MsiRecordGetStringW(record, field, probe, ref length);
        if (status is not (ERROR_MORE_DATA or ERROR_SUCCESS))
            return null;
        // A 5-character value reports 5, so the buffer holds 6 and the length passed in says 6.
        StringBuilder buffer = new((int)length + 1);
        length++;
        return MsiRecordGetStringW(record, field, buffer, ref length) == ERROR_SUCCESS ? buffer.ToString() : null;
    }

    private static string? ProductInfo(string productCode, string property)
    {
        uint length = 0;
        // A null buffer with length 0 asks for the value's length only.
        uint status = MsiGetProductInfoW(productCode, property, null, ref length);
        if (status is not (ERROR_MORE_DATA or ERROR_SUCCESS))
            return null;
        StringBuilder buffer = new((int)length + 1);
        length++;
        return MsiGetProductInfoW(productCode, property, buffer, ref length) == ERROR_SUCCESS ? buffer.ToString() : null;
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiOpenDatabaseW(string szDatabasePath, IntPtr szPersist, out IntPtr phDatabase);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiDatabaseOpenViewW(IntPtr hDatabase, string szQuery, out IntPtr phView);

    [DllImport("msi.dll")]
    private static extern uint MsiViewExecute(IntPtr hView, IntPtr hRecord);

    [DllImport("msi.dll")]
    private static extern uint MsiViewFetch(IntPtr hView, out IntPtr phRecord);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiRecordGetStringW(IntPtr hRecord, uint iField, StringBuilder szValueBuf,
        ref uint pcchValueBuf);

    [DllImport("msi.dll")]
    private static extern uint MsiCloseHandle(IntPtr hAny);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern int MsiQueryProductStateW(string szProduct);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfoW(string szProduct, string szAttribute, StringBuilder? lpValueBuf,
        ref uint pcchValueBuf);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProductsW(string lpUpgradeCode, uint dwReserved, uint iProductIndex,
        StringBuilder lpProductBuf);
}
