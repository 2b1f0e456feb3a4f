/*
 * Adds to the partial main window a private enum that names the four targets a catalog picker can
 * serve.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using SkiaSharp;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls.Presenters;
using Avalonia.Styling;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    /// <summary>
    /// Being private, these targets can be used only inside MainWindow's own partial parts.
    /// </summary>
    private enum CatalogPickerTarget { PhotoSources, PhotographyReferences, VideoSources, VideoBatch }
}
