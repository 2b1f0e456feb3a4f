/*
 * Builds a rounded card style for shooting-step panels; the caller supplies the card's name and
 * its content.
 */
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core;
using AIVideoStudio.Mac.Platform;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Security.Cryptography;
namespace AIVideoStudio.Mac;
public sealed partial class MainWindow
{
 #pragma warning disable IDE0060
 /// <summary>
 /// Fill and border share one translucent white, which gives a faint card with 16-unit corners and
 /// 12-unit inner padding.
 /// </summary>
 private static Border ShootingPanel(string name,Control content)=>new()
 {
  Name=name,
  Child=content,
  Background=Brush.Parse("#12FFFFFF"),
  BorderBrush=Brush.Parse("#12FFFFFF"),
  BorderThickness=new Thickness(1),
  CornerRadius=new CornerRadius(16),
  Padding=new Thickness(12),
  Margin=new Thickness(0)
 };
 #pragma warning restore IDE0060
}
