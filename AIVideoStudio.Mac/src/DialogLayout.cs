/*
 * Helpers that fit a dialog inside its owner's screen and owner window, and lay out a scrolling
 * body above a right-aligned row of action buttons. Fit converts the working area to
 * device-independent units through the screen scaling, falls back to owner bounds when no screen
 * is found, and caps the minimum, maximum and explicit sizes to that area.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace AIVideoStudio.Mac;

internal static class DialogLayout
{
    internal static Window Fit(Window dialog, Window owner)
    {
        var screen = owner.Screens.ScreenFromWindow(owner);
        double screenWidth = screen is null ? owner.Bounds.Width : screen.WorkingArea.Width / screen.Scaling;
        double screenHeight = screen is null ? owner.Bounds.Height : screen.WorkingArea.Height / screen.Scaling;
        // Usable width is the smaller of screen and owner minus 32, at least 1: screen 1440 and
        // owner 1000 give 968.
        double usableWidth = Math.Max(1, Math.Min(screenWidth - 32, owner.Bounds.Width - 32));
        double usableHeight = Math.Max(1, Math.Min(screenHeight - 64, owner.Bounds.Height - 48));
        // Minimums are raised to 320×180 but never above the usable space, so small owners can get
        // smaller dialogs.
        dialog.MinWidth = Math.Min(Math.Max(320, dialog.MinWidth), usableWidth);
        dialog.MinHeight = Math.Min(Math.Max(180, dialog.MinHeight), usableHeight);
        // MaxWidth follows only the screen, not the owner width.
        dialog.MaxWidth = Math.Min(dialog.MaxWidth, screenWidth - 32);
        dialog.MaxHeight = Math.Min(dialog.MaxHeight, usableHeight);
        // NaN means auto size and is left unchanged.
        if (!double.IsNaN(dialog.Width)) dialog.Width = Math.Min(dialog.Width, usableWidth);
        if (!double.IsNaN(dialog.Height)) dialog.Height = Math.Min(dialog.Height, usableHeight);
        return dialog;
    }

    internal static Grid WithFooter(Control body, Control footer, Thickness margin, double spacing = 16)
    {
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = spacing, Margin = margin };
        // Horizontal scrolling is disabled so the body wraps to the dialog width while the footer
        // stays visible.
        grid.Children.Add(new ScrollViewer
        {
            Content = body,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        });
        Grid.SetRow(footer, 1);
        grid.Children.Add(footer);
        return grid;
    }

    internal static WrapPanel Actions(params Control[] controls)
    {
        var panel = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            ItemSpacing = 8,
            LineSpacing = 8
        };
        foreach (var control in controls) panel.Children.Add(control);
        return panel;
    }
}
