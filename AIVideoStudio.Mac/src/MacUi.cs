using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AIVideoStudio.Mac;

/// <summary>Alerts and the operational log, reached from any top-level window.</summary>
public static class MacUi
{
    /// <summary>Shows a modal alert over the window; the title and header may be empty.</summary>
    public static void MacAlert(this TopLevel owner, string title, string header, string message)
    {
        var close = new Button { Content = "好", HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 72 };
        var body = new StackPanel { Margin = new Avalonia.Thickness(22), Spacing = 14 };
        if (!string.IsNullOrWhiteSpace(header)) body.Children.Add(new TextBlock { Text = header, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(close);
        var alert = new Window
        {
            Title = string.IsNullOrWhiteSpace(title) ? "冒泡AI" : title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = body
        };
        close.Click += (_, _) => alert.Close();
        if (owner is Window window) _ = alert.ShowDialog(window);
        else alert.Show();
    }

    /// <summary>One line in the program log under a category, with the detail (such as a stack trace) after it.</summary>
    public static void MacOperationalLog(this TopLevel owner, string category, string message, string detail)
        => AIVideoStudio.App.Services.Logger.Write($"[{category}] {message}" + (string.IsNullOrWhiteSpace(detail) ? "" : Environment.NewLine + detail));
}
