/*
 * Runs the duplicate finder and the text extractor on real files. Each test gets a fresh temporary
 * folder, created with the instance and deleted in Dispose, so files never leak between tests.
 */
using System.IO.Compression;
using Ixnotor.Core.Files;
using Ixnotor.Core.Models;
using Ixnotor.Platform.Files;
using Xunit;

namespace Ixnotor.Tests.Platform;

// Duplicates and contents on real temp files; scanning itself walks Windows folders.
public sealed class FilesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("ixnotor-files-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Write(string name, string text)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Fills only what the detector reads from disk: path, name and byte size. Extension and
    /// category are fixed values.
    /// </summary>
    private FileRecord Record(string path) =>
        new() { Path = path, Name = Path.GetFileName(path), Extension = "", Category = FileCategory.Other,
                ByteSize = new FileInfo(path).Length, FolderPath = _folder };

    [Fact]
    public void Duplicates_are_files_with_the_same_bytes_not_just_the_same_size()
    {
        // "hello" and "world" are both 5 bytes but differ in content.
        string a = Write("a.txt", "hello"), copy = Write("a (2).txt", "hello"), other = Write("b.txt", "world");
        // Two empty files.
        string empty = Write("e.txt", ""), alsoEmpty = Write("f.txt", "");
        string c = Write("c.txt", "hi"), cCopy = Write("c copy.txt", "hi");

        // Each group is sorted, and the groups are ordered by their first path, so the comparison
        // does not depend on the detector's order.
        var groups = DuplicateDetector.FindDuplicates(
                new[] { a, other, copy, empty, alsoEmpty, c, cCopy }.Select(Record).ToList(), CancellationToken.None)
            .Select(group => group.Order().ToList())
            .OrderBy(group => group[0])
            .ToList();

        // The empty files form no group, and "world" stays out despite its equal size. "a (2).txt"
        // sorts before "a.txt" because a space comes before a dot.
        Assert.Equal([[copy, a], [cCopy, c]], groups);
    }

    [Fact]
    public void Text_is_read_from_plain_files_and_office_documents()
    {
        string docx = Path.Combine(_folder, "letter.docx");
        using (ZipArchive archive = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("word/document.xml").Open()))
        {
            // A minimal document part holding two paragraphs, "Dear" and "invoice 42".
            writer.Write("""<w:document xmlns:w="urn:w"><w:body><w:p><w:r><w:t>Dear</w:t></w:r></w:p><w:p><w:r><w:t>invoice 42</w:t></w:r></w:p></w:body></w:document>""");
        }

        Assert.True(ContentExtractor.CanRead("docx"));
        Assert.False(ContentExtractor.CanRead("png"));
        // Each piece of text is followed by one space, the last one included.
        Assert.Equal("Dear invoice 42 ", ContentExtractor.Extract(docx, "docx"));
        Assert.Equal("notes", ContentExtractor.Extract(Write("n.md", "notes"), "md"));
        // A file that is not a valid archive gives an empty string, not an exception.
        Assert.Equal("", ContentExtractor.Extract(Write("broken.docx", "not a zip"), "docx"));
        // A missing file also gives an empty string.
        Assert.Equal("", ContentExtractor.Extract(Path.Combine(_folder, "gone.txt"), "txt"));
    }

    [Theory]
    [InlineData(FileAttributes.Normal, false)]
    [InlineData(FileAttributes.Offline, true)]
    [InlineData((FileAttributes)0x400000, true)] // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS: OneDrive "online-only"
    [InlineData(FileAttributes.Hidden, true)]
    public void A_scan_passes_by_hidden_and_online_only_files(FileAttributes attributes, bool skipped)
    {
        // Normal alone is scanned. Offline, the recall-on-access bit and Hidden each cause a skip.
        Assert.Equal(skipped, FileScanner.ShouldSkipEntry(attributes));
    }
}
