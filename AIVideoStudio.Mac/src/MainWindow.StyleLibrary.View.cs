using System.Net.Http;

using AIVideoStudio.Core.Services;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    sealed partial class StyleLibraryView(MainWindow owner, ResourceForm form, StyleLibraryStyle style, bool preparing)
    {
    }
}
