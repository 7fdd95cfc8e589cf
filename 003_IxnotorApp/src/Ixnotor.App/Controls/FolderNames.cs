using Ixnotor.Core.Files;
using Ixnotor.Platform;

namespace Ixnotor.App.Controls;

/// <summary> A folder path as a person reads it: its own name, except the three the shell already names. </summary>
public static class FolderNames
{
    public static string Title(string path)
    {
        // Known folders are matched first so they get the localized name.
        if (WindowsPath.AreEqual(path, KnownFolders.Downloads)) return L.P("下载文件夹");
        if (WindowsPath.AreEqual(path, KnownFolders.Desktop)) return L.P("桌面");
        if (WindowsPath.AreEqual(path, KnownFolders.Documents)) return L.P("文档");
        var name = WindowsPath.GetFileName(path);
        // An empty name would leave the title blank, so the whole path is shown instead.
        return name.Length > 0 ? name : path;
    }
}
