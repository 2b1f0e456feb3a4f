/*
 * Keeps an image-studio view in step with the shared studio and creation state. StudioChanged
 * rebuilds the source tiles only when the list of source paths changes, but it refreshes counts,
 * the identity portrait, the stage image, the labels and the task controls on every call. Resized
 * switches the grid between a three-column layout and a compact two-column layout with an overlaid
 * source panel. The import, shortcut and picker handlers run their async work through
 * pageRoot.Safe. Detached removes the StudioChanged and sourcesChanged subscriptions.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Mac;
using System.Text.Json;
using SkiaSharp;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaColors = Avalonia.Media.Colors;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow
{
    private sealed partial class ImageStudioView
    {
        public void StudioChanged()
        {
            var sources = PhotoPaths(creation.ImageTiles);
            // If the selected material is no longer among the sources, selection falls back to the
            // first source; with no sources, FirstOrDefault yields a default tuple, so the
            // selection becomes that tuple's default Item2.
            if (!sources.Any(x => x.Item2 == selectedMaterial)) selectedMaterial = sources.FirstOrDefault().Item2;
            // SequenceEqual compares the tuples element by element, so tiles are rebuilt only when
            // content or order differs; otherwise the existing tile controls are kept.
            if (!sources.SequenceEqual(renderedSources))
            {
                renderedSources = sources;
                tiles.Children.Clear();
                for (var index = 0; index < sources.Length; index++)
                {
                    var entry = sources[index];
                    var tile = new Grid { Width = 72, Height = 96 };
                    var open = pageRoot.Button(string.Empty, () => OpenSource(entry.Item2));
                    open.Name = $"StyleStudioSelectSource{index}";
                    open.Padding = new(0);
                    open.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    open.Margin = new(0);
                    open.Content = pageRoot.PhotoPreview(entry.Item2, 300, null, null, false, true, false);
                    AutomationProperties.SetName(open, "预览素材 " + (index + 1));
                    // The start index is looked up in renderedSources when the preview opens
                    // rather than being captured from the loop, so it reflects the list current at
                    // that moment.
                    pageRoot.AttachImagePreview(open, () => SourcePaths().Select(ImagePreviewEntry.Local).ToArray(), () => studio.Active, () => Array.IndexOf(renderedSources, entry));
                    // Like the preview, removal resolves the index at click time; Array.IndexOf
                    // returns -1 if the entry is no longer in renderedSources.
                    var remove = pageRoot.Button(string.Empty, () => RemoveMaterial(Array.IndexOf(renderedSources, entry)));
                    remove.Name = $"StyleStudioRemoveSource{index}";
                    remove.Content = OutlineIcon("关闭");
                    remove.Width = remove.Height = 24;
                    remove.MinWidth = remove.MinHeight = 24;
                    remove.Margin = new(2);
                    remove.Padding = new(5);
                    remove.HorizontalAlignment = HorizontalAlignment.Right;
                    remove.VerticalAlignment = VerticalAlignment.Top;
                    if (remove.Content is PathIcon icon) { icon.Width = icon.Height = 12; icon.Margin = new(0); }
                    AutomationProperties.SetName(remove, "移除素材 " + (index + 1));
                    ToolTip.SetTip(remove, "移除此图");
                    tile.Children.Add(open);
                    tile.Children.Add(remove);
                    tiles.Children.Add(tile);
                }
            }
            // Six is the source limit used by both count labels and by the add button's visibility
            // below.
            sourceCount.Text = $"{sources.Length} / 6";
            tileScroll.IsVisible = sources.Length > 0;
            sourceSummary.Text = $"{sources.Length} / 6 张素材 · {studio.IdentityLabel}";
            add.IsVisible = sources.Length < 6;
            // This gives the three buttons the studio's editable flag, and the next line narrows
            // reset further. For example, an editable studio with zero sources leaves add enabled
            // and reset disabled.
            add.IsEnabled = reset.IsEnabled = change.IsEnabled = studio.Editable;
            reset.IsEnabled = studio.Editable && sources.Length != 0;
            tiles.IsEnabled = studio.Editable;
            personLabel.Text = studio.IdentityLabel;
            var identityPath = creation.AppearanceImage.HasFile ? creation.AppearanceImage.Path : null;
            // The portrait is replaced only when the identity path changes. The preview's active
            // check compares portraitPath with the captured path, so a replaced preview stops
            // responding.
            if (portraitPath != identityPath)
            {
                portraitPath = identityPath;
                if (identityPath is null) portrait.Content = OutlineIcon("模特库");
                else
                {
                    var preview = pageRoot.PhotoPreview(identityPath, 180, null, null, false, true, false);
                    pageRoot.AttachImagePreview(preview,
                        () => new SingleItemList<ImagePreviewEntry>(ImagePreviewEntry.Local(identityPath)),
                        () => studio.Active && portraitPath == identityPath);
                    portrait.Content = preview;
                }
            }
            // Any preference other than "auto" or "outfit" is shown as locked.
            personHint.Text = studio.IdentityPreference == "auto" ? "按风格从公共模特库匹配"
                : studio.IdentityPreference == "outfit" ? "沿用商品图里的人脸与发型" : "已锁定，切换风格时保留";
            var results = studio.Results;
            // Clamping keeps the index valid. For example, ResultIndex 5 with 3 results gives 2,
            // and with zero results Math.Max(0, -1) makes the range 0..0. In that case the stage
            // falls back to the selected material.
            var current = Math.Clamp(studio.ResultIndex, 0, Math.Max(0, results.Count - 1));
            var path = results.Count > 0 ? results[current] : selectedMaterial;
            if (shownPath != path)
            {
                shownPath = path;
                if (path is null) stageImage.Content = null;
                else
                {
                    var preview = pageRoot.PhotoPreview(path, 1400, null, null, false, false, false);
                    // The preview list and its start index use the results when any exist,
                    // otherwise the source paths, and both are recomputed when the preview is
                    // opened.
                    pageRoot.AttachImagePreview(preview,
                        () => (studio.Results.Count > 0 ? studio.Results : SourcePaths()).Select(ImagePreviewEntry.Local).ToArray(),
                        () => studio.Active && shownPath == path,
                        () => (studio.Results.Count > 0 ? studio.Results : SourcePaths()).ToList().IndexOf(path));
                    stageImage.Content = preview;
                }
                // The ratio is reset for every new path and read from the file header only for
                // result images; source materials leave it at 0.
                actualRatio = 0;
                if (path != null && results.Count > 0)
                {
                    try
                    {
                        using var stream = File.OpenRead(path);
                        using var codec = SKCodec.Create(stream);
                        if (codec is not null)
                        {
                            // For example, a 1536 × 2048 result gives a ratio of 0.75 and the
                            // label "1536 × 2048".
                            actualRatio = (double)codec.Info.Width / codec.Info.Height;
                            stageRatio.Text = $"{codec.Info.Width} × {codec.Info.Height}";
                        }
                    }
                    catch (IOException) { }
                }
            }
            empty.IsVisible = path is null;
            // Before any result exists, the label shows the chosen aspect and resolution;
            // resolution index 1 maps to 4K and every other index maps to 2K.
            if (results.Count == 0) stageRatio.Text = $"{QuickStudioAspect(creation.ImageAspectRatioIndex)} · {(creation.ImageResolutionIndex == 1 ? "4K" : "2K")}";
            stageLabel.Text = results.Count > 0 ? "成片 · " + (studio.Job?.Record.Title ?? "本次拍摄")
                : sources.Length > 0
                    ? $"素材 {Array.FindIndex(sources, x => x.Item2 == selectedMaterial) + 1} / {sources.Length}"
                    : "还没有素材";
            stageLabel.MaxLines = 1;
            stageLabel.TextTrimming = TextTrimming.CharacterEllipsis;
            stageFooter.Text = results.Count > 0 ? "已自动保存 · 双击查看原图"
                : studio.Working ? "任务会在后台继续，可切换页面"
                : "拍摄后，成片会出现在这里";
            resultActions.IsVisible = results.Count > 0;
            previous.IsVisible = next.IsVisible = results.Count > 1;
            resultIndex.Text = $"{current + 1} / {results.Count}";
            // The task panel appears only after a submission, and only while work is running or
            // before any result has arrived.
            taskPanel.IsVisible = studio.HasSubmission && (studio.Working || results.Count == 0);
            progress.IsVisible = studio.Working;
            taskText.Text = studio.TaskMessage;
            cancel.IsVisible = studio.Job?.CanCancelLocally == true;
            recover.IsVisible = studio.Job?.CanRecoverImageShots == true;
            RenderHistory();
        }
        private async void ImportAsync()
        {
            if (sourceInput is not null) await pageRoot.Safe(sourceInput.PasteAsync);
        }
        private async void ShortcutPressed(KeyEventArgs e)
        {
            // Requires exactly the Meta modifier with no others, and ignores key presses coming
            // from text and numeric inputs so their own shortcuts still work.
            if (e.KeyModifiers != KeyModifiers.Meta || e.Source is TextBox or NumericUpDown) return;
            if (e.Key != Key.O) return;
            // The event is marked handled only for Meta+O; every other combination passes through.
            e.Handled = true;
            await pageRoot.Safe(ReferenceJsonAsync);
        }
        private void NavigationChanged(object? sender, NotifyCollectionChangedEventArgs e) => StudioChanged();
        private void Detached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            studio.Changed -= StudioChanged;
            creation.ImageTiles.CollectionChanged -= sourcesChanged;
        }
        private void Resized(object? sender, SizeChangedEventArgs e)
        {
            var width = viewport.Bounds.Width;
            // Below 880 px wide the layout goes compact, and below 570 px the compact style column
            // narrows from 264 to 208.
            compact = width < 880;
            root.Height = Math.Max(1, viewport.Bounds.Height);
            var shortWindow = viewport.Bounds.Height < 280;
            stage.RowSpacing = shortWindow ? 4 : 10;
            stage.Margin = shortWindow ? new(4) : new(4, 12);
            stageFooter.IsVisible = !shortWindow;
            root.ColumnDefinitions = new(compact ? width < 570 ? "*,208" : "*,264" : "272,*,300");
            root.RowDefinitions = new(compact ? "Auto,*" : "*");
            compactToolbar.IsVisible = compact;
            Grid.SetColumnSpan(compactToolbar, compact ? 2 : 3);
            Grid.SetColumn(left, 0); Grid.SetRow(left, compact ? 1 : 0); Grid.SetColumnSpan(left, compact ? 2 : 1);
            // In compact mode the source panel is at most 288 wide and leaves a 24 px gap. For
            // example, a width of 300 gives 276, and a width of 500 gives 288.
            left.Width = compact ? Math.Min(288, width - 24) : double.NaN;
            left.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
            // The raised ZIndex lets the compact source panel overlay the stage and style columns,
            // which share its row.
            left.ZIndex = compact ? 3 : 0;
            Grid.SetColumn(stage, compact ? 0 : 1); Grid.SetRow(stage, compact ? 1 : 0);
            Grid.SetColumn(stylePanel, compact ? 1 : 2);
            Grid.SetRow(stylePanel, compact ? 1 : 0);
            Grid.SetColumnSpan(stylePanel, 1);
            Grid.SetColumn(sourceBackdrop, 0);
            Grid.SetRow(sourceBackdrop, compact ? 1 : 0);
            Grid.SetColumnSpan(sourceBackdrop, compact ? 2 : 3);
            // The current open state is reapplied so the source panel and its backdrop match the
            // new layout.
            SetSourcesOpen(sourcesOpen, false);
        }
        private async void ChooseModelAsync() => await pageRoot.Safe(studio.ChooseModel);
        private async void ChooseStyleAsync() => await pageRoot.Safe(() => studio.UseAuto(selectedStyle()));
        private async Task ReferenceJsonAsync()
        {
            if (!studio.Editable) return;
            var operation = Interlocked.Read(ref pageRoot.creationOperationGeneration);
            IReadOnlyList<string> paths;
            if (pageRoot.CreationImagePicker is { } picker)
            {
                var path = await picker();
                // A custom picker returns at most one path; null becomes an empty list, and
                // nothing is applied.
                paths = path != null ? new SingleItemList<string>(path) : Array.Empty<string>();
            }
            else paths = await pageRoot.picker.PickImagesAsync();
            // Editability is checked again after the await because the studio may have started
            // work while the picker was open. The final predicate passed to PhotoApplyImagesAsync
            // keeps checking it during the apply.
            if (studio.Editable && operation == Interlocked.Read(ref pageRoot.creationOperationGeneration) && paths.Count > 0)
                await pageRoot.PhotoApplyImagesAsync(root, paths, AppendImages, true, studio.Lifetime.Token, () => studio.Editable);
        }
    }
}
