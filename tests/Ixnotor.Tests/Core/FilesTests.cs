using Ixnotor.Core.Files;
using Xunit;

namespace Ixnotor.Tests.Core;

// Leftovers reads Windows folders; what runs here is the copy-name rule and the byte comparison on real temp files.
public class FilesTests
{
    [Theory]
    [InlineData("report (2).pdf", "report.pdf")]
    [InlineData("report copy.pdf", "report.pdf")]
    [InlineData("report - 副本.pdf", "report.pdf")]
    [InlineData("report-3.pdf", "report.pdf")]
    [InlineData("report.pdf", null)]
    public void A_copy_name_leads_back_to_its_original(string name, string? original)
    {
        Assert.Equal(original, Leftovers.OriginalName(name));
    }

    [Fact]
    public void Same_bytes_compares_whole_files_past_the_first_buffer()
    {
        var folder = Directory.CreateTempSubdirectory("ixnotor-bytes-").FullName;
        try
        {
            string Write(string name, byte[] bytes)
            {
                var path = Path.Combine(folder, name);
                System.IO.File.WriteAllBytes(path, bytes);
                return path;
            }

            // 3 MiB of random bytes, seeded so every run is the same. The flipped last byte is
            // meant to lie past the first read buffer, so a comparison that stopped early would
            // wrongly report equal.
            var bytes = new byte[3 * 1024 * 1024];
            new Random(7).NextBytes(bytes);
            var changed = bytes.ToArray();
            // XOR 1 flips the lowest bit of the last byte: same length, exactly one byte differs.
            changed[^1] ^= 1;
            var original = Write("a.bin", bytes);

            Assert.True(Leftovers.SameBytes(original, Write("a (2).bin", bytes)));
            Assert.False(Leftovers.SameBytes(original, Write("b.bin", changed)));
            // One byte shorter with an identical prefix: the length difference alone must give
            // false.
            Assert.False(Leftovers.SameBytes(original, Write("c.bin", bytes[..^1])));
            // An unreadable or missing file gives null, not false.
            Assert.Null(Leftovers.SameBytes(original, Path.Combine(folder, "missing.bin")));
        }
        finally
        {
            // Recursive delete in finally, so the temp files go even when an assertion fails.
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Test folder: a name without a dot counts as a directory, and ReadPrefix returns the same
    /// text for every file.
    /// </summary>
    private sealed class Folder(string[] names, string? text = null) : IProjectFolderProbe
    {
        public bool Exists(string relativePath) => names.Contains(relativePath, StringComparer.OrdinalIgnoreCase);
        public bool IsDirectory(string name) => !name.Contains('.');
        /// <summary>
        /// Dot names such as .git still pass Exists but are hidden from VisibleNames.
        /// </summary>
        public IReadOnlyList<string> VisibleNames => names.Where(name => !name.StartsWith('.')).ToList();
        public string? ReadPrefix(string name, int bytes) => text;
    }

    [Fact]
    public void A_folder_with_git_is_a_project_and_a_plain_one_is_not()
    {
        Assert.True(ProjectDetector.IsProject(new Folder([".git", "notes.txt"]), ProjectPosition.RootOrAbove));
        Assert.Equal(ProjectVerdict.None, ProjectDetector.Verdict(new Folder(["notes.txt", "photo.jpg", "Taxes"]), ProjectPosition.Inside));
        Assert.Equal(ProjectVerdict.Uncertain, ProjectDetector.Verdict(new Folder(["src", "README.md"]), ProjectPosition.Inside));
        Assert.Equal(ProjectVerdict.Project, ProjectDetector.Verdict(new Folder(["Dockerfile"], "FROM node:22"), ProjectPosition.Inside));
        Assert.Equal(ProjectVerdict.None, ProjectDetector.Verdict(new Folder(["Dockerfile"], "notes about docker"), ProjectPosition.Inside));
    }
}
