/*
 * Switches the detail production view to a new scope by dropping the shown products and
 * re-rendering, then reloads them if nothing else is running.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AIVideoStudio.Core.Services;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow:Window{ 
private sealed partial class DetailProductionView
{
/// <summary>
/// Ignored after disposal or when the ticket no longer matches epoch. Restore runs only if
/// operation is null and Root is in a visual tree; otherwise restored stays false.
/// </summary>
private void ChangeScope(long ticket,string nextScope){if(disposed||ticket!=Interlocked.Read(ref epoch))return;operation?.Cancel();scope=nextScope;products.Clear();Render();restored=false;if(operation is null&&Root.GetVisualRoot() is not null){restored=true;Restore();}}
}
}
