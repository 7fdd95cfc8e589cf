/*
 * Lists the folders held in session settings, one row per folder, and lets the person change them
 * in place. Each row has a switch for background tidying and a context menu to pause or remove the
 * folder. Every change goes through the session first. The list is then redrawn from the session's
 * settings by Fill, except for the switch, which updates its own status label directly. Adding a
 * folder opens the system folder picker and does nothing if the person cancels.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Ixnotor.App.Controls;
using Ixnotor.Platform.Session;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Ixnotor.App.Pages;

public sealed class WatchedFoldersDialog : OverlayPanel
{
    /// <summary>
    /// Starts empty so the field is never null; BuildBody replaces it with the styled list before
    /// the first Fill.
    /// </summary>
    private StackPanel _list = new();

    protected override string Title => L.P("监控文件夹");

    private static IxnotorSession Session => App.Session;

    protected override void BuildBody(StackPanel body)
    {
        body.Children.Add(Lead(L.P("开关控制是否在后台自动整理，关掉后仍会扫描，可以手动整理。白名单文件夹不受任何规则控制。")));

        _list = new StackPanel { Spacing = 2, Margin = new Thickness(-8, 0, -8, 0) };
        Fill();

        body.Children.Add(_list);

        var add = Buttons.Secondary(this, L.P("添加文件夹"), async (_, _) => await AddFolderAsync(), height: 30);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(add);
    }

    private void Fill()
    {
        // Clears and rebuilds every row from the session's current settings, so any change made
        // through the session shows after a call here.
        _list.Children.Clear();

        // With no folders, a caption stands in for the list and the loop below adds nothing.
        if (Session.Settings.Folders.Count == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Text = L.P("尚未选择文件夹"),
                Style = Theme.TextStyle("IxnotorCaption"),
                Margin = new Thickness(8, 8, 0, 8),
            });
        }

        foreach (var folder in Session.Settings.Folders)
            _list.Children.Add(Row(folder));
    }

    private Grid Row(WatchedFolder folder)
    {
        // A transparent background, rather than none, lets the whole row receive pointer events
        // for the hover highlight and the context menu.
        var row = new Grid
        {
            ColumnSpacing = 12,
            MinHeight = 50,
            Padding = new Thickness(8, 4, 4, 4),
            Background = new SolidColorBrush(Colors.Transparent),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var paused = !folder.IsEnabled;
        row.Children.Add(new TablerIcon
        {
            Symbol = "folder",
            Size = 18,
            Foreground = Theme.Brush(this, paused ? "IxnotorSubtleText" : "IxnotorSecondaryText"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = FolderNames.Title(folder.Path),
            Style = Theme.TextStyle("IxnotorBody"),
            Foreground = Theme.Brush(this, paused ? "IxnotorSubtleText" : "IxnotorText"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(new TextBlock
        {
            Text = folder.Path,
            Style = Theme.TextStyle("IxnotorCaption"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // Paused outranks the background setting: a paused folder reads as paused whatever
        // TidiesInBackground holds, and only an enabled, auto-tidying folder gets the stronger
        // colour.
        var status = new TextBlock
        {
            Text = paused ? L.P("已暂停") : L.P(folder.TidiesInBackground ? "自动整理" : "只手动整理"),
            Style = Theme.TextStyle("IxnotorLabel"),
            Foreground = Theme.Brush(this, folder.IsEnabled && folder.TidiesInBackground ? "IxnotorSecondaryText" : "IxnotorSubtleText"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 2);
        row.Children.Add(status);

        // Handlers look the folder up in the session by this path, so they act on its current
        // settings rather than on the record this row was drawn from.
        var path = folder.Path;
        var toggle = Switches.Make(this, folder.TidiesInBackground, on =>
        {
            // Only the status label changes here, without a full Fill; its colour depends on the
            // switch value alone because the switch is disabled for paused folders.
            Session.UpdateFolder(path, f => f with { TidiesInBackground = on });
            status.Text = L.P(on ? "自动整理" : "只手动整理");
            status.Foreground = Theme.Brush(this, on ? "IxnotorSecondaryText" : "IxnotorSubtleText");
        }, name: L.P("后台自动整理"));
        toggle.IsEnabled = folder.IsEnabled;
        ToolTipService.SetToolTip(toggle, L.P("后台自动整理"));
        Grid.SetColumn(toggle, 3);
        row.Children.Add(toggle);

        var menu = new MenuFlyout();
        var pauseItem = new MenuFlyoutItem { Text = L.P(folder.IsEnabled ? "暂停照看" : "恢复照看") };
        pauseItem.Click += (_, _) =>
        {
            // Pausing and removing alter several parts of the row or drop it entirely, so the
            // whole list is rebuilt.
            Session.UpdateFolder(path, f => f with { IsEnabled = !f.IsEnabled });
            Fill();
        };
        var removeItem = new MenuFlyoutItem { Text = L.P("移除") };
        removeItem.Click += (_, _) =>
        {
            Session.RemoveFolder(path);
            Fill();
        };
        menu.Items.Add(pauseItem);
        menu.Items.Add(removeItem);

        row.ContextFlyout = menu;
        row.PointerEntered += (_, _) => row.Background = Theme.Brush(this, "IxnotorControlFill");
        row.PointerExited += (_, _) => row.Background = new SolidColorBrush(Colors.Transparent);

        return row;
    }

    private async Task AddFolderAsync()
    {
        var picker = new FolderPicker { FileTypeFilter = { "*" } };
        // A desktop WinUI window must hand its window handle to the picker before the picker can
        // be shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Window));
        var folder = await picker.PickSingleFolderAsync();

        // Null when the person cancels the picker, in which case nothing is added or redrawn.
        if (folder is not null)
        {
            Session.AddFolder(folder.Path);
            Fill();
        }
    }
}
