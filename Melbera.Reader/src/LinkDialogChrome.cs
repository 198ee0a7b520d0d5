using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Melbera.Reader;

/// <summary>
/// Shared window frame of the code-built dialogs: the caller sets the width, the height follows
/// the content up to the work area, and the content scrolls beyond that.
/// </summary>
public static class LinkDialogChrome
{
    public static void Apply(Window window, string title, Panel content)
    {
        window.Title = title;
        window.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        window.SizeToContent = SizeToContent.Height;
        window.MaxHeight = SystemParameters.WorkArea.Height - 40;
        window.ResizeMode = ResizeMode.NoResize;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.Background = Brushes.White;
    }
}
