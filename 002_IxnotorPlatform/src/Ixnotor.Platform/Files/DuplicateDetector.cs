using Ixnotor.Core.Files;

namespace Ixnotor.Platform.Files;

/// <summary>Files with exactly the same bytes: only files of the same size are compared at all.</summary>
public static class DuplicateDetector
{
    /// <summary>Groups of two or more paths whose contents are identical.</summary>
    public static IEnumerable<IEnumerable<string>> FindDuplicates(IEnumerable<FileRecord> files, CancellationToken cancellationToken)
    {
        var groups = new List<IEnumerable<string>>();
        // Empty files are all alike and say nothing about each other, so they are never duplicates.
        foreach (var sized in files.Where(file => file.ByteSize > 0).GroupBy(file => file.ByteSize).Where(group => group.Count() > 1))
        {
            // Each file joins the first group whose first file has the same bytes; unreadable files join none.
            var same = new List<List<string>>();
            foreach (var file in sized)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var group = same.FirstOrDefault(candidate => Leftovers.SameBytes(candidate[0], file.Path) == true);
                if (group is null) same.Add([file.Path]);
                else group.Add(file.Path);
            }
            groups.AddRange(same.Where(group => group.Count > 1));
        }
        return groups;
    }
}
