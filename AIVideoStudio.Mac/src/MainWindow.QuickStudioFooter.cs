/*
 * Builds the quick-studio footer bar and checks whether a confirmed person still matches the
 * current material. CreationQuickFooter binds a few controls directly to the composer. It fills
 * the rest from the session in Apply, which runs once at build time and again on every Changed
 * event until the grid leaves the visual tree. Footer width then decides whether the parameter
 * summary shows. HasConfirmedQuickStudioPerson compares the stored confirmation with the current
 * session, epoch and a fingerprint of the composer's image files.
 */
using AIVideoStudio.App.ViewModels; using AIVideoStudio.Core.Models; using Avalonia; using Avalonia.Automation; using Avalonia.Collections; using Avalonia.Controls; using Avalonia.Controls.Primitives; using Avalonia.Controls.Shapes; using Avalonia.Input; using Avalonia.Interactivity; using Avalonia.Layout; using Avalonia.LogicalTree; using Avalonia.Media; using Avalonia.Media.Imaging; using Avalonia.Platform.Storage; using Avalonia.Threading; using Avalonia.VisualTree; using CommunityToolkit.Mvvm.ComponentModel; using CommunityToolkit.Mvvm.Input; using SkiaSharp; using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.ComponentModel; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Net.Http;
using System.Security.Cryptography;
using System.Net.Http.Json; using System.Runtime.InteropServices; using System.Text; using System.Text.Encodings.Web; using System.Text.Json; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks;
namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private Border CreationQuickFooter(QuickStudioSession studio)
    {
        var s = studio; var c = s.Composer;
        var costLabel = Text("预计费用", 11, "#B2B9C9"); var amount = Text("", 20, "#F2F3F5"); amount.Name = "StyleStudioQuoteAmount";
        // The tooltip is bound to CostStatusText, so it updates by itself, unlike the amount,
        // which Apply fills.
        var cost = Column(costLabel, amount); cost.Spacing = 0; ToolTip.SetTip(cost, BoundText(c, nameof(c.CostStatusText), 12, "#A2A7B0"));
        var count = Text("", 11, "#D3D6E1"); var resolution = Text("", 11, "#D3D6E1"); var aspect = Text("", 11, "#D3D6E1");
        var compactParameters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 }; compactParameters.VerticalAlignment = VerticalAlignment.Center; compactParameters.Children.Add(count); compactParameters.Children.Add(resolution); compactParameters.Children.Add(aspect);
        var prompt = Text("", 12, "#B2B9C9"); prompt.Name = "StyleStudioReadiness"; prompt.MaxLines = 2; prompt.TextTrimming = TextTrimming.CharacterEllipsis; prompt.VerticalAlignment = VerticalAlignment.Center;
        var more = new Button { Name = "StyleStudioMoreSettings", Content = Row(OutlineIcon("设置"), Text("更多设置", 12, "#F2F3F5")), MinHeight = 36 }; AutomationProperties.SetName(more, "拍摄设置：张数、清晰度和画幅"); // Count, quality, framing, and shot direction live behind this individually named control.
        var fields = new Grid { Width = 270, RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"), RowSpacing = 14 }; fields.Children.Add(Text("本次拍摄", 16, "#F2F3F5"));
        // The count is limited to JobRecord's min and max. The empty label makes Add place it
        // without a caption, and a NaN width lets it stretch to the column.
        var count4 = Number(c, nameof(c.ImageGenerationCount), JobRecord.MinImageGenerationCount, JobRecord.MaxImageGenerationCount); count4.Name = "StyleStudioCountSetting"; count4.Width = double.NaN; count4.HorizontalAlignment = HorizontalAlignment.Stretch; Add("", count4, 1);
        // Item order is the bound index: resolution 0 is 2K and 1 is 4K; aspect 0 follows the
        // reference, and 1 to 4 are 3:4, 9:16, 16:9 and 1:1. Apply maps the display values the
        // same way, so both must change together.
        Add("清晰度", Choice("StyleStudioResolutionSetting", nameof(c.ImageResolutionIndex), "2K", "4K"), 2); Add("画幅", Choice("StyleStudioAspectSetting", nameof(c.ImageAspectRatioIndex), "跟随参考", "3:4", "9:16", "16:9", "1:1"), 3);
        more.Flyout = new Flyout { Placement = PlacementMode.TopEdgeAlignedRight, Content = new ScrollViewer { MaxHeight = 620, Width = 420, Content = Column(fields, PhotoTextCompanionInput(c), PhotoCaptureSettings(c), PhotoFramingSettings(c), PhotoShotScriptSettings(c)) } };
        var submit = Button("拍摄", s.Submit); submit.Name = "StyleStudioQuickSubmit"; submit.Height = 40; submit.MinWidth = 120; submit.Classes.Add("primary");
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center }; actions.Children.Add(more); actions.Children.Add(submit);
        // The four columns hold cost, parameter summary, readiness (taking the leftover width) and
        // actions; the second row is the cost warning spanning all four.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto"), ColumnSpacing = 18, RowSpacing = 8, MinHeight = 58 };
        grid.Children.Add(cost); Grid.SetColumn(compactParameters, 1); grid.Children.Add(compactParameters); Grid.SetColumn(prompt, 2); grid.Children.Add(prompt); Grid.SetColumn(actions, 3); grid.Children.Add(actions);
        var warning = BoundText(c, nameof(c.CostWarning), 11, "#E6BB66"); Grid.SetRow(warning, 1); Grid.SetColumnSpan(warning, 4); grid.Children.Add(warning);
        // A labelled field of the settings flyout; an empty label leaves the control alone.
        void Add(string label, Control control, int row) { Control field = label.Length == 0 ? control : Column(Text(label, 12, "#B2B9C9"), control); Grid.SetRow(field, row); fields.Children.Add(field); }
        // A choice bound both ways to one of the composer's index properties.
        ComboBox Choice(string name, string property, params string[] items)
        {
            var box = new ComboBox { Name = name, ItemsSource = items, HorizontalAlignment = HorizontalAlignment.Stretch };
            // Setting Source to the composer makes the binding independent of the box's
            // DataContext.
            box.Bind(SelectingItemsControl.SelectedIndexProperty, new Avalonia.Data.Binding(property) { Source = c, Mode = Avalonia.Data.BindingMode.TwoWay });
            return box;
        }
        // The footer shows what the session shows: the running shot's values while it works,
        // the composer's otherwise.
        void Apply()
        {
            costLabel.Text = s.QuoteLabel; amount.Text = s.DisplayQuote;
            // Any resolution value other than 1 reads as 2K.
            count.Text = $"{s.DisplayCount} 张"; resolution.Text = s.DisplayResolution == 1 ? "4K" : "2K";
            // Values outside 1 to 4, such as 0 or 7, fall back to following the reference.
            aspect.Text = s.DisplayAspect switch { 1 => "3:4", 2 => "9:16", 3 => "16:9", 4 => "1:1", _ => "跟随参考" };
            // The settings flyout is locked with the session's Editable flag, so shot settings
            // can't be changed while it is off.
            prompt.Text = s.Readiness; submit.IsEnabled = s.CanShoot; more.IsEnabled = s.Editable;
        }
        // Removing the handler on detach stops the session from keeping the footer alive and from
        // updating controls no longer shown.
        s.Changed += Apply; grid.DetachedFromVisualTree += (_,_) => s.Changed -= Apply; var footer = SharedActionBar("StyleStudioQuickFooter", grid);
        // Layout only reacts to size changes, while the explicit Apply call fills the text before
        // the first Changed event.
        footer.SizeChanged += (_,e) => ApplyStyleStudioFooterLayout(grid, e.NewSize.Width, compactParameters, prompt, actions, warning); Apply(); return footer;
    }
    /// <summary>
    /// A footer narrower than the cost, parameters, readiness and actions together drops the
    /// parameter summary (the flyout still holds every setting).
    /// </summary>
    private static void ApplyStyleStudioFooterLayout(Grid grid, double width, Control parameters, Control prompt, Control actions, Control warning)
    {
        // A 759-wide footer hides the summary; 760 shows it.
        parameters.IsVisible = width >= 760;
    }
    /// <summary>
    /// All four conditions must hold: a non-empty stored fingerprint, the same session object, an
    /// unchanged epoch (read atomically), and a fingerprint recomputed now that equals the stored
    /// one. When there are no images, the recomputed value is null and never matches.
    /// </summary>
    private bool HasConfirmedQuickStudioPerson => quickStudioConfirmedFaceFingerprint.Length > 0 && quickStudioSession == ModelSession && quickStudioEpoch == Interlocked.Read(ref photoBatchSessionEpoch) && quickStudioConfirmedFaceFingerprint == QuickStudioMaterialFingerprint(vm.Composer.AllImagePaths);
    private static string? QuickStudioMaterialFingerprint(IReadOnlyList<string> paths)
    {
        // No images means no fingerprint, so nothing can count as confirmed.
        if (paths.Count == 0) return null;
        try
        {
            // File identity, length, and timestamp intentionally make a dropped
            // clone miss a confirmation made for the original artwork.
            var values = paths.Select(path => { var file = new FileInfo(path); return file.Exists ? $"{file.FullName}:{file.Length}:{file.LastWriteTimeUtc.Ticks}" : null; }).ToArray();
            // A single missing file voids the whole fingerprint. Paths are joined in list order,
            // so two files give "pathA:len:ticks|pathB:len:ticks", and the same files in a
            // different order produce a different value.
            return values.All(x => x is not null) ? string.Join("|", values) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }
}
