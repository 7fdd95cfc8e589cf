using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ixnotor.App.Controls;

// Wraps a full-width page column, with an optional footer below it, in a
// vertical scroller. The frame follows the viewport's width and is at least
// as tall as it, so short content fills the window and tall content scrolls
// instead of compressing.
public static class PageScroller
{
    public static ScrollViewer Wrap(FrameworkElement column, FrameworkElement? footer = null)
    {
        // Stretch lets the column fill the frame, whose width is pinned to the viewport below.
        column.HorizontalAlignment = HorizontalAlignment.Stretch;

        // The column takes the star row, so the footer stays at the bottom
        // of a short page.
        var frame = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
        // With no footer the grid has no row definitions, so the column fills its single implicit
        // row.
        frame.Children.Add(column);
        if (footer is not null)
        {
            frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(footer, 1);
            frame.Children.Add(footer);
        }

        var scroller = new ScrollViewer
        {
            Content = frame,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };

        // The frame tracks the viewport: exactly as wide, at least as tall.
        scroller.SizeChanged += (_, args) =>
        {
            // Horizontal scrolling is disabled, so a fixed width makes content wrap to the window.
            // A minimum height gives the star row room to push the footer down.
            frame.Width = args.NewSize.Width;
            frame.MinHeight = args.NewSize.Height;
        };

        return scroller;
    }
}
