/*
 * Builds the product-video script page of MainWindow in Avalonia and wires it to a
 * ProductVideoViewModel. The page is one card with three sections: project overview, script
 * actions, and storyboard with a finished-video preview. BuildEmbeddedScriptWorkspace lays out
 * controls the caller supplies, stores a refresh delegate in productVideoWorkspaceRefresh, and
 * returns that refresh and the media player through out parameters. Button handlers call the view
 * model's async methods with productVideoLifetime's token, then refresh the view. Storyboard tiles
 * load their images only when attached to the visual tree and dispose them when detached. Older
 * list renderers, two modal edit dialogs, a cloud endpoint lookup and a style-preview fallback sit
 * alongside.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Mac.Platform;
using Avalonia;
using Avalonia.Controls;
using Grid = Avalonia.Controls.Grid;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Places the caller's controls into sections and builds the storyboard area and preview around
    /// them. It assigns the tile-and-player refresh to the shared field and runs it once before
    /// returning, so the panel is populated on first display.
    /// </summary>
    private Control BuildEmbeddedScriptWorkspace(
        ProductVideoViewModel vm,
        Control products,
        TextBox theme,
        TextBox scene,
        Button reference,
        CheckBox replicate,
        Button generateScripts,
        Button chooseStoryboard,
        Button submitVideo,
        Button openOutput,
        TextBlock status,
        TextBlock problem,
        Control history,
        out Action refresh,
        out MacMediaPlayer player)
    {
        // These assignments overwrite any Name the caller already set on the passed-in controls.
        reference.Name = "ProductVideoChooseReference";
        generateScripts.Name = "ProductVideoRegenerateScript";
        chooseStoryboard.Name = "ProductVideoGenerateStoryboard";
        submitVideo.Name = "ProductVideoGenerateVideo";
        openOutput.Name = "ProductVideoOpenOutput";
        replicate.Name = "ProductVideoReplicateReference";
        var summary = BoundText(vm, nameof(ProductVideoViewModel.ProjectSummary), 13, "#C7CEDD");
        summary.TextWrapping = TextWrapping.NoWrap;
        summary.TextTrimming = TextTrimming.CharacterEllipsis;
        var themeEditor = new Expander { Header = "主题与场景", IsExpanded = false };
        // The theme and scene inputs live in a collapsed expander; this button only toggles it, so
        // no dialog or view-model call is involved.
        var editTheme = Button("改主题", () =>
        {
            if (themeEditor is not null)
                themeEditor.IsExpanded = !themeEditor.IsExpanded;
        });
        editTheme.Name = "ProductVideoEditTheme";
        var projectHeader = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 12 };
        projectHeader.Children.Add(Column(Text("03  剧本与分镜", 18, "#F2F3F5"), summary));
        Grid.SetColumn(editTheme, 1);
        projectHeader.Children.Add(editTheme);
        var referenceName = BoundText(vm, nameof(ProductVideoViewModel.ReferenceVideoName), 12, "#DDE1EA");
        referenceName.TextTrimming = TextTrimming.CharacterEllipsis;
        // The refresh rebuilds only the tiles and the player source. The reference name label and
        // the replicate checkbox are left to their bindings.
        var clearReference = Button("清除", () => { vm.ReferenceVideoPath = null; RefreshProductVideoWorkspace(); });
        clearReference.Name = "ProductVideoClearReference";
        var referenceRow = new Grid { ColumnDefinitions = new("*,Auto,Auto"), ColumnSpacing = 8 };
        referenceRow.Children.Add(referenceName);
        Grid.SetColumn(reference, 1); referenceRow.Children.Add(reference);
        Grid.SetColumn(clearReference, 2); referenceRow.Children.Add(clearReference);
        replicate.Content = "复刻参考视频的镜头和动作";
        // The checkbox is enabled only while the view model's CanReplicateReference is true.
        replicate.Bind(InputElement.IsEnabledProperty,
            new Binding(nameof(ProductVideoViewModel.CanReplicateReference)) { Source = vm });
        var themeGrid = new Grid { ColumnDefinitions = new("*,*"), ColumnSpacing = 10 };
        var themePanel = Field("主题", theme);
        var scenePanel = Field("场景", scene);
        themeGrid.Children.Add(themePanel);
        Grid.SetColumn(scenePanel, 1); themeGrid.Children.Add(scenePanel);
        themeEditor.Content = themeGrid;
        var scriptActions = new Grid { ColumnDefinitions = new("*,*,*"), ColumnSpacing = 8 };
        var editScript = Button("编辑文案", async () =>
        {
            try
            {
                // First throws InvalidOperationException when no script card is selected, and the
                // catch below reports it. A cancelled dialog returns null, so nothing is saved.
                // Without a lifetime source the save runs with CancellationToken.None.
                var edit = await AskScriptEditAsync(vm.Scripts.First(card => card.IsSelected).Script);
                if (edit is null) return;
                await vm.SaveEditAsync(edit, productVideoLifetime?.Token ?? CancellationToken.None);
                RefreshProductVideoWorkspace();
            }
            catch (Exception error) { ShowProductVideoError(error); }
        });
        editScript.Name = "ProductVideoEditScript";
        scriptActions.Children.Add(generateScripts);
        Grid.SetColumn(editScript, 1); scriptActions.Children.Add(editScript);
        Grid.SetColumn(chooseStoryboard, 2); scriptActions.Children.Add(chooseStoryboard);
        chooseStoryboard.Classes.Add("primary");
        var countText = BoundText(vm, nameof(ProductVideoViewModel.StoryboardCountText), 13, "#CFC7F7");
        // Each cell is 132 wide, which is the tile's 124 width plus its 4 margin on both sides.
        // The 224 height leaves room under the 150-high frame for the number, a caption of at most
        // 36, and the button row.
        var shotHost = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 132,
            ItemHeight = 224,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var storyboardHost = shotHost;
        // Horizontal scrolling is disabled so the WrapPanel is measured against the viewport width
        // and wraps tiles into rows instead of growing one long line.
        var shotScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = storyboardHost,
            MinHeight = 210
        };
        var storyboardScroll = shotScroll;
        var storyboardEmpty = Text("先生成剧本，再生成分镜。每张分镜会按竖版画面展示在这里。", 12, "#AAB2C3");
        storyboardEmpty.MaxWidth = 480;
        // The player is handed back through the out parameter, so the caller controls playback of
        // the same instance.
        var mediaPlayer = new MacMediaPlayer { Width = 220, Height = 300, MinHeight = 250, ShowTransportControls = true };
        player = mediaPlayer;
        var videoState = BoundText(vm, nameof(ProductVideoViewModel.VideoStateText), 12, "#C7CEDD");
        var previewCard = Card(Column(Text("成片预览", 14, "#F2F3F5"), mediaPlayer, videoState,
            Text("分镜确认后直接合成；成片会自动保存到本机。", 11, "#AAB2C3")));
        previewCard.Width = 248;
        previewCard.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The fixed 248 column matches previewCard.Width.
        var storyboardArea = new Grid { ColumnDefinitions = new("*,248"), ColumnSpacing = 14 };
        var shotColumn = Column(countText, storyboardScroll, storyboardEmpty); shotColumn.Spacing = 8;
        storyboardArea.Children.Add(shotColumn);
        Grid.SetColumn(previewCard, 1); storyboardArea.Children.Add(previewCard);
        // Every size change re-evaluates the layout. UpdateStoryboardLayout returns early when the
        // arrangement already fits, so most calls do nothing.
        storyboardArea.SizeChanged += (_, _) => UpdateStoryboardLayout(storyboardArea.Bounds.Width);
        var videoActions = new Grid { ColumnDefinitions = new("*,Auto,Auto"), ColumnSpacing = 8 };
        var videoProblem = Column(status, problem); videoProblem.Spacing = 4;
        videoActions.Children.Add(videoProblem);
        Grid.SetColumn(submitVideo, 1); videoActions.Children.Add(submitVideo);
        Grid.SetColumn(openOutput, 2); videoActions.Children.Add(openOutput);
        var overview = ScriptSection("项目概览", Column(projectHeader, products, referenceRow, replicate, history));
        var scriptSection = ScriptSection("剧本操作", Column(themeEditor, scriptActions));
        var shotSection = ScriptSection("分镜与成片", Column(storyboardArea, videoActions));
        var sections = Column(overview, scriptSection, shotSection);
        sections.Spacing = 0;
        var panel = Card(sections);
        panel.Padding = new Thickness(16);
        panel.Name = "ProductVideoScriptPanel";
        // Rebuilds the storyboard tiles from the view model and points the preview at the local
        // copy of the finished video.
        productVideoWorkspaceRefresh = () =>
        {
            // All tiles are rebuilt on each refresh. Removed tiles detach and dispose their
            // bitmaps, and the new tiles load their images again when they attach.
            shotHost.Children.Clear();
            foreach (var slot in vm.StoryboardSlots)
                shotHost.Children.Add(ScriptStoryboardTile(vm, slot, shotHost));
            storyboardScroll.IsVisible = vm.HasStoryboardSlots;
            storyboardEmpty.IsVisible = !vm.HasStoryboardSlots;
            // The source is set only when the path differs, so a refresh that leaves the path
            // unchanged does not reload the player.
            if (mediaPlayer.CurrentSource != vm.CurrentLocalVideoPath) mediaPlayer.SetSource(vm.CurrentLocalVideoPath);
        };
        refresh = RefreshProductVideoWorkspace;
        RefreshProductVideoWorkspace();
        return panel;

        // Below 600 wide the preview card moves under the storyboard; a width of 0 (not yet
        // measured) keeps the two columns.
        void UpdateStoryboardLayout(double width)
        {
            // For example, a width of 450 gives narrow and moves the card to row 1, column 0. A
            // width of 800 gives two columns with the card in column 1.
            var narrow = width is > 0 and < 600;
            // Row 1 means the narrow layout is already applied and row 0 the wide one, so the
            // definitions are rebuilt only when the mode flips.
            if (Grid.GetRow(previewCard) == (narrow ? 1 : 0)) return;
            storyboardArea.ColumnDefinitions = new(narrow ? "*" : "*,248");
            storyboardArea.RowDefinitions = new(narrow ? "Auto,Auto" : "Auto");
            Grid.SetColumn(previewCard, narrow ? 0 : 1);
            Grid.SetRow(previewCard, narrow ? 1 : 0);
        }
    }

    // The refresh of the embedded script workspace built last; the page's buttons and tiles call
    // it after each step.
    private Action? productVideoWorkspaceRefresh;
    private void RefreshProductVideoWorkspace() => productVideoWorkspaceRefresh?.Invoke();

    // A failed product video step is shown in the notification bar and logged; a cancelled one
    // is not reported.
    private void ShowProductVideoError(Exception error)
    {
        if (error is OperationCanceledException) return;
        notification.Text = error.Message;
        // The log gets the whole exception text, while the notification bar shows only its
        // message.
        AIVideoStudio.App.Services.Logger.Write("剧本拍片操作失败：" + error);
    }

    /// <summary>
    /// Puts a heading with a one-pixel bottom rule above the content and spaces sections 14 apart
    /// through the bottom margin.
    /// </summary>
    private static StackPanel ScriptSection(string title, Control content)
    {
        var heading = new Border
        {
            BorderBrush = Brush.Parse("#465066"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 0, 0, 8),
            Child = Text(title, 14, "#CFC7F7")
        };
        var section = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 14) };
        section.Children.Add(heading);
        section.Children.Add(content);
        return section;
    }

    /// <summary>
    /// Builds one storyboard card: a 116×150 frame with placeholder text, an optional image, the
    /// slot number, a trimmed caption and, for finished slots, regenerate and delete buttons. The
    /// owner panel is accepted but not used in the body.
    /// </summary>
    private Control ScriptStoryboardTile(ProductVideoViewModel vm, ProductVideoStoryboardSlot slot,
        Avalonia.Controls.Panel owner)
    {
        var frame = new Grid { Width = 116, Height = 150, Background = Brush.Parse("#171B24") };
        // A slot with an image shows loading text until its bitmap arrives. Otherwise the slot's
        // own placeholder text stays.
        var placeholder = Text(slot.HasImage ? "载入分镜…" : slot.PlaceholderText, 11, "#AAB2C3");
        placeholder.HorizontalAlignment = HorizontalAlignment.Center;
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        frame.Children.Add(placeholder);
        var localPath = slot.HasImage
            ? slot.Url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                ? new Uri(slot.Url).LocalPath
                : File.Exists(slot.Url)
                    ? slot.Url
                    : null
            : null;
        // An image is added only when the slot has a local file or an absolute URI. Any other
        // value leaves just the placeholder.
        if (slot.HasImage && (localPath is not null || Uri.TryCreate(slot.Url, UriKind.Absolute, out _)))
        {
            var image = new Image { Width = 116, Height = 150, Stretch = Stretch.Uniform };
            frame.Children.Add(image);
            // The attached flag stops repeated attach events from loading twice. The detach
            // handler resets it so a reattached tile loads again.
            var attached = false;
            Avalonia.Media.Imaging.Bitmap? bitmap = null;
            frame.AttachedToVisualTree += async (_, _) =>
            {
                if (attached) return;
                attached = true;
                // A remote load that takes longer than 30 seconds is cancelled.
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                try
                {
                    // Local files are decoded directly. Remote images come through the view
                    // model's authenticated stream.
                    bitmap = localPath is not null
                        ? new Avalonia.Media.Imaging.Bitmap(localPath)
                        : new Avalonia.Media.Imaging.Bitmap(await vm.LoadAuthenticatedImageStreamAsync(slot, cancel.Token));
                    image.Source = bitmap;
                    placeholder.IsVisible = false;
                }
                catch { }
            };
            frame.DetachedFromVisualTree += (_, _) =>
            {
                // The source is cleared only if it still holds this tile's bitmap, and the bitmap
                // is then disposed.
                if (ReferenceEquals(image.Source, bitmap)) image.Source = null;
                bitmap?.Dispose();
                bitmap = null;
                attached = false;
            };
        }
        var number = Text(slot.PlaceholderNumber, 10, "#AAB2C3");
        var caption = Text(slot.CaptionCn, 12, "#F2F3F5");
        caption.MaxHeight = 36;
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        var stack = Column(frame, number, caption);
        stack.Spacing = 5;
        if (slot.HasImage)
        {
            var regenerate = Button("重出", async () =>
            {
                try
                {
                    // A null hint regenerates the image without extra guidance, unlike the hinted
                    // path in RenderScripts.
                    await vm.RegenerateImageAsync(slot.Index, null,
                        productVideoLifetime?.Token ?? CancellationToken.None);
                    RefreshProductVideoWorkspace();
                }
                catch (Exception error) { ShowProductVideoError(error); }
            });
            var delete = Button("删除", async () =>
            {
                try
                {
                    await vm.DeleteImageAsync(slot.Index, productVideoLifetime?.Token ?? CancellationToken.None);
                    RefreshProductVideoWorkspace();
                }
                catch (Exception error) { ShowProductVideoError(error); }
            });
            // Chained assignment gives both small buttons the same padding and font size.
            regenerate.Padding = delete.Padding = new Thickness(6, 3);
            regenerate.FontSize = delete.FontSize = 11;
            stack.Children.Add(Row(regenerate, delete));
        }
        var border = Card(stack);
        border.Width = 124;
        border.Margin = new Thickness(4);
        return border;
    }

    /// <summary>
    /// The base URL comes from the AIVIDEO_CLOUD_BASE_URL environment variable, then from settings,
    /// then from a built-in default. The account token is used unless it is blank, in which case
    /// the subaccount token is used. A null token becomes an empty string.
    /// </summary>
    private (string Url, string Token) ProductVideoEndpoint()
    {
        var settings = AIVideoStudio.App.Services.Settings;
        var raw = Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL")
            ?? settings.CloudBaseUrl
            ?? "https://studio-cloud.example:18444/cloud";
        var token = string.IsNullOrWhiteSpace(settings.CloudAccountToken)
            ? settings.CloudSubaccountToken
            : settings.CloudAccountToken;
        return (raw, token ?? "");
    }

    /// <summary>
    /// Rebuilds the product image previews from the view model. Each remove button edits the view
    /// model and then re-renders this same host and hint.
    /// </summary>
    private void RenderProducts(WrapPanel host, TextBlock hint, ProductVideoViewModel vm)
    {
        host.Children.Clear();
        hint.Text = vm.ProductImageCountText;
        foreach (var path in vm.ProductImages)
        {
            host.Children.Add(Column(Preview(path, 96, 116),
                Button("移除", () => { vm.RemoveProductImage(path); RenderProducts(host, hint, vm); })));
        }
    }

    /// <summary>
    /// Each material appears as a button labelled with its file name, and clicking it removes that
    /// material and redraws the list. The awaited completed task only makes the lambda async.
    /// </summary>
    private void RenderMaterials(WrapPanel host, ProductVideoViewModel vm)
    {
        host.Children.Clear();
        foreach (var path in vm.MaterialPaths)
        {
            host.Children.Add(Button(Path.GetFileName(path), async () =>
            {
                vm.RemoveMaterial(path);
                RenderMaterials(host, vm);
                await Task.CompletedTask;
            }));
        }
    }

    /// <summary>
    /// Rebuilds a script and storyboard list into host. The empty-state text appears only when
    /// there are no scripts and no storyboard slots. Each action re-renders the whole host when it
    /// finishes.
    /// </summary>
    private void RenderScripts(StackPanel host, ProductVideoViewModel vm)
    {
        host.Children.Clear();
        if (vm.Scripts.Count == 0 && !vm.HasStoryboardSlots)
            host.Children.Add(Text("先创建项目并生成剧本。", 12, "#AAB2C3"));
        foreach (var card in vm.Scripts)
        {
            // The label reflects the selection at render time. The re-render after choosing
            // updates every card's label.
            var choose = Button(card.IsSelected ? "已选中" : "选中这个剧本", async () =>
            {
                await vm.ChooseScriptAsync(card, productVideoLifetime!.Token);
                RenderScripts(host, vm);
            });
            var edit = Button("编辑剧本", async () =>
            {
                var change = await AskScriptEditAsync(card.Script);
                if (change is null) return;
                await vm.SaveEditAsync(change, productVideoLifetime!.Token);
                RenderScripts(host, vm);
            });
            host.Children.Add(Card(Column(
                Text(card.Title, 15, "#F2F3F5"),
                Text(card.Summary, 12, "#AAB2C3"),
                Text(card.ShotsText + " · " + card.Scene, 12, "#F2F3F5"),
                Row(choose, edit))));
        }
        if (vm.HasStoryboardSlots)
        {
            host.Children.Add(Text(vm.StoryboardCountText, 13, "#CFC7F7"));
            foreach (var slot in vm.StoryboardSlots)
            {
                // A finished slot shows its completion label, and an unfinished slot shows its
                // placeholder text.
                var label = Text($"{slot.PlaceholderNumber}：{slot.CaptionCn} {(slot.HasImage ? "已完成" : slot.PlaceholderText)}",
                    12, "#F2F3F5");
                // Slots without an image get only a label, with no actions.
                if (!slot.HasImage)
                {
                    host.Children.Add(Card(label));
                    continue;
                }
                // Copying the index fixes the value each handler uses to this slot.
                var index = slot.Index;
                var regenerate = Button("重新生成", async () =>
                {
                    await vm.RegenerateImageAsync(index, null, productVideoLifetime!.Token);
                    RenderScripts(host, vm);
                });
                var hinted = Button("补充说明", async () =>
                {
                    var hint = await AskStoryboardHintAsync(slot.CaptionCn);
                    if (hint is null) return;
                    await vm.RegenerateImageAsync(index, hint,
                        productVideoLifetime!.Token);
                    RenderScripts(host, vm);
                });
                var delete = Button("删除", async () =>
                {
                    await vm.DeleteImageAsync(index, productVideoLifetime!.Token);
                    RenderScripts(host, vm);
                });
                host.Children.Add(Card(Column(label, Row(regenerate, hinted, delete))));
            }
        }
    }

    /// <summary>
    /// Returns the trimmed hint, or null when the dialog is cancelled or closed. Accepting an empty
    /// box returns an empty string, not null, so the caller still regenerates.
    /// </summary>
    private async Task<string?> AskStoryboardHintAsync(string caption)
    {
        var dialog = new Window
        {
            Title = "补充分镜说明", Width = 500, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#21252B")
        };
        dialog = DialogLayout.Fit(dialog, this);
        var input = new TextBox
        {
            Watermark = "例如：人物转身后把镜头移到侧面，保留红色背景。",
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 96
        };
        string? result = null;
        var cancel = Button("取消", dialog.Close);
        cancel.IsCancel = true;
        var accept = Button("按说明重生成", () => { result = input.Text?.Trim(); dialog.Close(); });
        accept.Classes.Add("primary");
        dialog.Content = DialogLayout.WithFooter(Column(
            Text("只作用于这一张分镜，不会修改剧本和其他镜头。", 12, "#AAB2C3"), input),
            DialogLayout.Actions(cancel, accept), new Avalonia.Thickness(24), 16);
        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Edits only the title, angle, summary and scene. The result copies the original shots
    /// unchanged, and their total length is summed: shots of 3, 4 and 5 seconds give 12. Null means
    /// the dialog was cancelled.
    /// </summary>
    private async Task<ProductVideoScriptEdit?> AskScriptEditAsync(ProductVideoScript script)
    {
        var dialog = new Window
        {
            Title = "编辑剧本", Width = 560, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush.Parse("#21252B")
        };
        dialog = DialogLayout.Fit(dialog, this);
        // MaxLength caps the inputs at 60, 120, 300 and 80 characters.
        var title = new TextBox { Text = script.Title, MaxLength = 60 };
        var angle = new TextBox { Text = script.Angle, MaxLength = 120 };
        var summary = new TextBox
        {
            Text = script.VideoSummaryCn, MaxLength = 300,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72
        };
        var scene = new TextBox { Text = script.SceneCn, MaxLength = 80 };
        ProductVideoScriptEdit? result = null;
        var cancel = Button("取消", dialog.Close);
        cancel.IsCancel = true;
        var accept = Button("保存剧本", () =>
        {
            result = new ProductVideoScriptEdit(
                title.Text?.Trim() ?? "", angle.Text?.Trim() ?? "",
                summary.Text?.Trim() ?? "", scene.Text?.Trim() ?? "",
                script.Shots.ToArray(),
                script.Shots.Sum(x => x.Seconds));
            dialog.Close();
        });
        accept.Classes.Add("primary");
        dialog.Content = DialogLayout.WithFooter(Column(
            Field("标题", title), Field("主张", angle), Field("概述", summary), Field("统一场景", scene),
            Text("镜头动作和秒数暂沿用原剧本；保存后需要重新生成分镜。", 11, "#AAB2C3")),
            DialogLayout.Actions(cancel, accept), new Avalonia.Thickness(24), 16);
        await dialog.ShowDialog(this);
        return result;
    }

    /// <summary>
    /// Tries the style's cover first. On any failure other than cancellation it falls back to the
    /// background image when the style has one, and to its reference image otherwise. Errors from
    /// the fallback propagate.
    /// </summary>
    private static async Task<string?> LoadPublicStylePreviewAsync(
        CloudStyleLibraryClient client, PublicStyle style, bool thumbnail, CancellationToken ct)
    {
        try
        {
            return await client.PublicCoverAsync(style, thumbnail, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // If the token was cancelled but the failure arrived as another exception type, this
            // rethrows it as cancellation instead of starting the fallback.
            ct.ThrowIfCancellationRequested();
            return await (style.Background is not null
                ? client.PublicBackgroundAsync(style, thumbnail, ct)
                : client.PublicReferenceAsync(style, thumbnail, ct));
        }
    }
}
