/*
 * Shows, inside an overlay panel, the places the session keeps out of every kind of organizing,
 * plus folders marked as not being projects, and lets the user change both lists. BuildBody
 * creates the list panel and calls Fill, which clears and rebuilds every row from App.Session.
 * Each remove, restore or add action first changes the session and then calls Fill again, so rows
 * follow session state instead of being edited in place. Adding goes through the system folder
 * picker, so only folders can be added here.
 */
namespace Ixnotor.App.Pages;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixnotor.App.Controls;
using Ixnotor.Core.Files;
using Windows.Storage.Pickers;

public sealed class KeptPlacesDialog : OverlayPanel
{
    /// <summary>
    /// BuildBody replaces this panel, and Fill clears and refills whichever panel the field holds
    /// at that moment.
    /// </summary>
    StackPanel _list = new();

    protected override string Title
    {
        get
        {
            return L.P("不整理的文件和文件夹");
        }
    }

    protected override void BuildBody(StackPanel body)
    {
        body.Children.Add(Lead(L.P("放在这里的，任何整理方式都不会动，后台整理也一样。")));
        // The -8 side margins cancel the rows' own left padding of 8, so row icons line up with
        // the lead text above.
        _list = new StackPanel { Spacing = 2, Margin = new Thickness(-8, 0, -8, 0) };
        Fill();
        body.Children.Add(_list);
        var add = Buttons.Secondary(this, L.P("添加"), async (_, _) => await AddFolderAsync(), 30);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(add);
    }

    void Fill()
    {
        _list.Children.Clear();
        foreach (var place in App.Session.KeptPlaces)
        {
            var row = new Grid { MinHeight = 46, Padding = new Thickness(8, 4, 4, 4), ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Anything that is not an existing file gets the folder icon, including a kept path
            // that has since been deleted.
            bool file = File.Exists(place.Value);
            row.Children.Add(new TablerIcon
            {
                Symbol = file ? "file" : "folder",
                Size = 18,
                Foreground = Theme.Brush(this, "IxnotorSecondaryText"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = WindowsPath.GetFileName(place.Value), Style = Theme.TextStyle("IxnotorBody") });
            text.Children.Add(new TextBlock { Text = WindowsPath.GetDirectoryName(place.Value), Style = Theme.TextStyle("IxnotorCaption"), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            var remove = new Button
            {
                Content = new TablerIcon { Symbol = "trash", Size = 16, Foreground = Theme.Brush(this, "IxnotorDanger") },
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Width = 40,
                Height = 40,
            };
            ToolTipService.SetToolTip(remove, L.P("移除"));
            AutomationProperties.SetName(remove, L.P("移除"));
            // The handler captures this row's place, so it removes the right entry; the rebuild
            // then drops this row together with its button.
            remove.Click += (_, _) =>
            {
                App.Session.StopKeeping(place.Id);
                Fill();
            };
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
            _list.Children.Add(row);
        }

        // These folders are still organized, but not treated as projects. Their rows use a
        // question-folder icon and a restore button instead of delete.
        foreach (string path in App.Session.Settings.NotProjectFolders)
        {
            var row = new Grid { MinHeight = 46, Padding = new Thickness(8, 4, 4, 4), ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TablerIcon
            {
                Symbol = "folder-question",
                Size = 18,
                Foreground = Theme.Brush(this, "IxnotorSecondaryText"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = WindowsPath.GetFileName(path), Style = Theme.TextStyle("IxnotorBody") });
            text.Children.Add(new TextBlock { Text = L.P("不当作项目，照常整理"), Style = Theme.TextStyle("IxnotorCaption"), TextTrimming = TextTrimming.CharacterEllipsis });
            // The caption line shows a status message instead of the parent folder, so the full
            // path is reachable only through this tooltip.
            ToolTipService.SetToolTip(text, path);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            var restore = Buttons.Text(this, L.P("恢复保护"), (_, _) =>
            {
                // Rebuilding afterwards removes this row, assuming the session drops the path from
                // NotProjectFolders.
                App.Session.RestoreProjectProtection(path);
                Fill();
            });
            restore.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(restore, 2);
            row.Children.Add(restore);
            _list.Children.Add(row);
        }
    }

    async Task AddFolderAsync()
    {
        // FolderPicker throws when FileTypeFilter is empty, so one wildcard entry is needed even
        // though only folders are picked.
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        // In a desktop WinUI app, a picker has to be bound to the owning window's handle before it
        // is shown, or the call fails.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        var folder = await picker.PickSingleFolderAsync();
        // A cancelled picker returns null, which leaves the session and the list unchanged.
        if (folder is not null)
        {
            App.Session.Keep(folder.Path);
            Fill();
        }
    }
}
