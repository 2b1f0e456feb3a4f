/*
 * Declares an immutable record that holds the text, kind, button labels and control names
 * describing one app dialog.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;

namespace AIVideoStudio.Mac;

/// <summary>
/// Only Title and Message are required; Kind defaults to Info, Secondary, Cancel, Meta and Detail
/// default to null, and Primary and the three control names fall back to fixed strings.
/// </summary>
internal sealed record AppDialogRequest(
    string Title,
    string Message,
    AppDialogKind Kind = AppDialogKind.Info,
    string Primary = "知道了",
    string? Secondary = null,
    string? Cancel = null,
    string? Meta = null,
    string? Detail = null,
    string Name = "AppDialog",
    string PrimaryName = "AppDialogPrimary",
    string CancelName = "AppDialogCancel");
