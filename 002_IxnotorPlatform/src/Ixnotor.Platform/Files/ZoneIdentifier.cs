namespace Ixnotor.Platform.Files;

/// <summary>
/// Where a file was downloaded from, from Windows' mark of the web (the Zone.Identifier
/// alternate data stream) that every browser leaves on what it downloads.
///
/// A payment or tax document saved from the messenger that sent it looks identical to one
/// that came through the sender's website. The sender's address is the strongest cue there is
/// that what the file says is true, and unlike a date in the path it is also a cue the user
/// cannot supply — Ixnotor writes nothing there.
/// </summary>
public static class ZoneIdentifier
{
    /// <summary>
    /// The URL the file was downloaded from, or the referring page's where the record has no
    /// usable host URL; <c>null</c> for files without a record, on drives without alternate
    /// data streams, or where the record names neither.
    /// </summary>
    public static string? SourceUrl(string path)
    {
        try
        {
            using FileStream stream = new(path + ":Zone.Identifier", FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite);
            using StreamReader reader = new(stream);
            return Parse(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            return null;   // no record, or no such stream (FAT32, a network share)
        }
    }

    public static string? Parse(string content)
    {
        string? hostUrl = null;
        string? referrer = null;
        // Trim removes the \r that CRLF line endings leave after the split.
        foreach (string line in content.Split('\n'))
        {
            string entry = line.Trim();
            // A repeated key keeps its last value.
            if (entry.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase))
                hostUrl = entry["HostUrl=".Length..];
            else if (entry.StartsWith("ReferrerUrl=", StringComparison.OrdinalIgnoreCase))
                referrer = entry["ReferrerUrl=".Length..];
        }
        // "about:internet" names no real host, so the referring page is used instead.
        string? url = string.IsNullOrWhiteSpace(hostUrl) || hostUrl == "about:internet" ? referrer : hostUrl;
        return string.IsNullOrWhiteSpace(url) ? null : url;
    }
}
