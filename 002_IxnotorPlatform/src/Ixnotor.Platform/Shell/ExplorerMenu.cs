using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;

namespace Ixnotor.Platform.Shell;

/// <summary>
/// Explorer integration for the current user: the tidy and keep verbs on files and folders,
/// the <c>ixnotor:</c> protocol and the Send To entry. Each launches Ixnotor with the words
/// the app's HandleArguments reads (<c>--tidy</c>, <c>--keep</c>, <c>--url</c>, <c>--send-to</c>).
/// </summary>
public static class ExplorerMenu
{
    private const string Classes = @"Software\Classes";
    private const string Protocol = "ixnotor";
    private static readonly string[] Owners = ["*", "Directory"];   // files, folders

    // Remembers the Send To shortcut, whose name follows the language.
    private const string Own = @"Software\Ixnotor";

    public static void Register(string exePath, string tidyLabel, string keepLabel)
    {
        foreach (var owner in Owners)
        {
            Verb($@"{owner}\shell\IxnotorTidy", tidyLabel, exePath, $"\"{exePath}\" --tidy \"%1\"");
            Verb($@"{owner}\shell\IxnotorKeep", keepLabel, exePath, $"\"{exePath}\" --keep \"%1\"");
        }
    }

    public static void RegisterProtocol(string exePath)
    {
        using (var key = Registry.CurrentUser.CreateSubKey($@"{Classes}\{Protocol}"))
        {
            key.SetValue("", "URL:Ixnotor");
            key.SetValue("URL Protocol", "");
        }
        Verb($@"{Protocol}\shell\open", null, exePath, $"\"{exePath}\" --url \"%1\"");
    }

    /// <summary>A shortcut in the SendTo folder; Explorer appends the chosen items to its words.</summary>
    public static void RegisterSendTo(string exePath, string label)
    {
        var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), label + ".lnk");
        using var own = Registry.CurrentUser.CreateSubKey(Own);
        if (own.GetValue("SendTo") is string old && !string.Equals(old, link, StringComparison.OrdinalIgnoreCase))
            File.Delete(old);
        ((IPersistFile)JumpList.Link(exePath, "--send-to", label, null)).Save(link, true);
        own.SetValue("SendTo", link);
    }

    public static void Unregister()
    {
        foreach (var owner in Owners)
        {
            Registry.CurrentUser.DeleteSubKeyTree($@"{Classes}\{owner}\shell\IxnotorTidy", false);
            Registry.CurrentUser.DeleteSubKeyTree($@"{Classes}\{owner}\shell\IxnotorKeep", false);
        }
        Registry.CurrentUser.DeleteSubKeyTree($@"{Classes}\{Protocol}", false);
        using (var own = Registry.CurrentUser.OpenSubKey(Own))
            if (own?.GetValue("SendTo") is string link) File.Delete(link);
        Registry.CurrentUser.DeleteSubKeyTree(Own, false);
    }

    private static void Verb(string path, string? label, string exePath, string command)
    {
        using var key = Registry.CurrentUser.CreateSubKey($@"{Classes}\{path}");
        if (label is not null) key.SetValue("", label);
        key.SetValue("Icon", exePath);
        using var run = key.CreateSubKey("command");
        run.SetValue("", command);
    }
}
