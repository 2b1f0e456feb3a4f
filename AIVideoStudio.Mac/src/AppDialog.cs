/*
 * Enumerates dialog kinds, from informational through danger and action prompts, and the results a
 * dialog reports.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AIVideoStudio.Mac;

internal enum AppDialogKind
{
    Info,
    Success,
    Warning,
    Error,
    Confirmation,
    Danger,
    Action
}

internal enum AppDialogResult
{
    None,
    Primary,
    Secondary,
    Cancel
}
