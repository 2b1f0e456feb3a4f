/*
 * Builds the garment library's look-board and video cards and keeps the pending-generation journal
 * on disk. Cards capture the current garment and revision when built, and their async loaders and
 * buttons check these again so that late work for a garment no longer shown is dropped.
 * SaveCompletedVideos copies each owned, non-deleted video asset into the output folder after a
 * SHA-256 check, tracking in-flight, saved and failed ids in shared maps that VideoCard reads for
 * its status text. InitializeGeneration loads the journal once; if that fails, the journalError it
 * sets blocks every later SavePending.
 */
namespace AIVideoStudio.Mac;

using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Services;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

public sealed partial class MainWindow
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// Builds a look-board card; in trash mode it stops after the title with restore and purge
        /// actions, otherwise it adds favorite, menu, photo and video controls.
        /// </summary>
        private Control BoardCard(JsonElement asset, long generation)
        {
            // Captures the garment at build time so the closures below can tell when the view has
            // since moved to another garment.
            var id = garment;
            var aid = Id(asset);
            var image = new Image { Name = "GarmentLookImage-" + aid, Height = 430, Stretch = Avalonia.Media.Stretch.Uniform };
            // The image loads only while the view is active, on the same garment and still on the
            // generation the card was built for.
            AttachBrowsingImage(image, token => Original(id, asset, token), () => Active && garment == id && generation == generatedRevision);
            // The title comes in two hops: asset parent_id to parent record, the parent's style_id
            // to the style record, whose name is shown.
            var parent = records.FirstOrDefault(x => Id(x) == S(asset, "parent_id"));
            var style = S(P(parent), "style_id");
            var title = S(P(records.FirstOrDefault(x => Id(x) == style)), "name");
            if (title.Length == 0) title = "商品搭配";
            var panel = Column();
            panel.Spacing = 8;
            var preview = Action("GarmentLookPreview-" + aid, "", () => Task.CompletedTask);
            owner.AttachImagePreview(preview, () => [new ImagePreviewEntry($"商品搭配 · {title}", ct => Original(id, asset, ct))], () => Active && garment == id);
            preview.Content = image;
            preview.Padding = new Thickness();
            preview.Margin = new Thickness();
            preview.HorizontalAlignment = HorizontalAlignment.Left;
            preview.HorizontalContentAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetName(preview, "查看完整搭配图：" + title);
            ToolTip.SetTip(preview, "双击查看完整搭配原图，可滚轮放大、拖动平移");
            panel.Children.Add(preview);
            ScrollViewer? attachedViewport = null;
            image.AttachedToVisualTree += (_, _) => attachedViewport = image.FindAncestorOfType<ScrollViewer>();
            image.DetachedFromVisualTree += (_, _) => attachedViewport = null;
            if (lookTrash)
            {
                panel.Children.Add(Text(title, 16, "#F2F3F5"));
                panel.Children.Add(TrashRestorePurgeActions(asset, generation));
                return panel;
            }
            var caption = Text(title, 16, "#F2F3F5");
            caption.Name = "GarmentLookCaption-" + aid;
            caption.TextWrapping = TextWrapping.Wrap;
            caption.MaxLines = 2;
            caption.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTip.SetTip(caption, title);
            var tools = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
            // The favorite action is added only when a style id was resolved.
            if (style.Length > 0) tools.Children.Add(FavoriteAction(style, aid));
            var more = Action("GarmentLookMore-" + aid, "更多", () => Task.CompletedTask);
            AutomationProperties.SetName(more, "更多搭配操作");
            var menu = new Flyout();
            var trash = CreateTrashAction(asset, generation, "delete");
            trash.Content = "删除当前搭配";
            // Both menu entries close the flyout on click so it doesn't stay open over the card
            // after an action.
            trash.Click += (_, _) => menu.Hide();
            var feedback = Action("GarmentLookFeedback-" + aid, "评价搭配图", () => ShowLookFeedback(aid));
            feedback.Click += (_, _) => menu.Hide();
            menu.Content = Column(feedback, trash);
            more.Flyout = menu;
            // Registers the menu per card and removes it on detach so the map holds only cards on
            // screen.
            lookBoardMenus[panel] = menu;
            panel.DetachedFromVisualTree += (_, _) => lookBoardMenus.Remove(panel);
            tools.Children.Add(more);
            var header = new Grid { ColumnDefinitions = new("*,Auto"), RowDefinitions = new("Auto,Auto"), ColumnSpacing = 8, RowSpacing = 6 };
            header.Children.Add(caption);
            Grid.SetColumn(tools, 1);
            header.Children.Add(tools);
            panel.Children.Add(header);
            void layout()
            {
                // Below 360 px the tools move under the caption in column 0; for example, a header
                // 300 px wide puts the tools in row 1, limits them to 160 px and lets the caption
                // take three lines.
                var narrow = header.Bounds.Width < 360;
                tools.MaxWidth = narrow ? 160 : 320;
                caption.MaxLines = narrow ? 3 : 2;
                Grid.SetRow(tools, narrow ? 1 : 0);
                Grid.SetColumn(tools, narrow ? 0 : 1);
            }
            header.SizeChanged += (_, _) => layout();
            // The ownership check is passed as a closure so UseLookBoard can run it later, after
            // awaits; true selects the photo flow, false the video flow.
            var camera = Action("GarmentLookPhoto-" + aid, "去拍照", () => UseLookBoard(() => CheckOwnership(id), id!, asset, true, title));
            camera.Classes.Add("primary");
            var video = Action("GarmentLookVideo-" + aid, "生成视频", () => UseLookBoard(() => CheckOwnership(id), id!, asset, false, title));
            ToolTip.SetTip(camera, "带入当前搭配图，进入拍照页面设置后生成");
            ToolTip.SetTip(video, "带入当前搭配图，进入拍视频页面设置后生成");
            var actions = new Grid { Name = "GarmentLookActions-" + aid, ColumnDefinitions = new("*,*"), ColumnSpacing = 6 };
            actions.Children.Add(camera);
            Grid.SetColumn(video, 1);
            actions.Children.Add(video);
            panel.Children.Add(actions);
            foreach (var item in tools.Children.OfType<Button>().Concat(new[] { camera, video }))
            {
                item.MinWidth = 0;
                item.MinHeight = 32;
                item.FontSize = 12;
                item.Padding = new(6, 4);
                item.Margin = new();
            }
            // Set after the loop, which had set every button to 32, so the two main actions end up
            // taller.
            camera.MinHeight = video.MinHeight = 40;
            camera.HorizontalAlignment = video.HorizontalAlignment = HorizontalAlignment.Left;
            return panel;
        }
        /// <summary>
        /// Skips assets already verified on disk, and any id already in savingVideos, so a video is
        /// never copied by two calls at once.
        /// </summary>
        private async Task SaveCompletedVideos(string id, long version)
        {
            foreach (var asset in records.Where(x => OwnedGalleryAsset(x) && S(P(x), "asset_type") == "VIDEO" && !Deleted(x)).ToArray())
            {
                var aid = Id(asset);
                // savingVideos.Add returns false when the id is already present, which marks a
                // save in progress.
                if (await VerifiedVideoOutput(asset) || !savingVideos.Add(aid)) continue;
                try
                {
                    var source = await MediaFile(id, asset);
                    CheckOwnership(id, version);
                    // Picks the latest pending video request for this garment whose style or look
                    // id equals the asset's parent_id, or whose style record has that same
                    // parent_id.
                    var request = pending.LastOrDefault(x => x.Garment == id && x.Kind == "VIDEO" && (x.Style == S(asset, "parent_id") || x.Look == S(asset, "parent_id") || S(records.FirstOrDefault(board => Id(board) == x.Style), "parent_id") == S(asset, "parent_id")));
                    // The output folder falls back from the request's own directory to the
                    // settings, then to the app default.
                    var directory = request?.OutputDirectory ?? Settings.OutputDirectory ?? AIVideoStudio.Core.Services.AppPaths.DefaultOutputDirectory;
                    // A path saved earlier is reused so a retry writes to the same file.
                    var output = videoOutputs.GetValueOrDefault(aid) ?? Path.Combine(directory, "搭配视频", session[..24], Safe(id), Safe(aid) + ".mp4");
                    // A failed hash check throws so the catch below records it as a save error.
                    if (!await AIVideoStudio.Core.Services.GarmentVideoOutput.CopyVerifiedAsync(source, output, S(P(asset), "sha256"), lifetime.Token)) throw new InvalidOperationException("视频完整性验证失败。");
                    CheckOwnership(id, version);
                    videoOutputs[aid] = output;
                    videoSaveErrors.Remove(aid);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { if (Active && garment == id) videoSaveErrors[aid] = ex.Message; }
                finally { savingVideos.Remove(aid); }
            }
        }
        /// <summary>
        /// True only when a path is recorded, the file exists and its SHA-256 equals the asset's
        /// sha256 in any letter case; an IOException while reading counts as not verified.
        /// </summary>
        private async Task<bool> VerifiedVideoOutput(JsonElement asset)
        {
            if (!videoOutputs.TryGetValue(Id(asset), out var path) || !File.Exists(path)) return false;
            try { await using var file = File.OpenRead(path); var hex = Convert.ToHexString(await SHA256.HashDataAsync(file, lifetime.Token)); CheckOwnership(); return hex.Equals(S(P(asset), "sha256"), StringComparison.OrdinalIgnoreCase); } catch (IOException) { return false; }
        }
        private Control VideoCard(JsonElement asset, long generation)
        {
            var id = garment;
            var aid = Id(asset);
            // The detail revision is captured so that playing, revealing and poster loading can
            // compare against it later.
            var version = detailRevision;
            var poster = new ContentControl { Width = 300, Height = 220, Content = Text("视频封面载入中…", 13, "#F2F3F5") };
            var panel = Column(
                poster,
                Text(videoSaveErrors.TryGetValue(aid, out var error) ? "保存失败，可刷新免费重试：" + error : videoOutputs.ContainsKey(aid) ? "视频已保存到输出目录" : "视频正在保存", 13, "#F2F3F5"),
                Action("GarmentVideoPlay-" + aid, "播放视频", () => PlayVideo(id!, asset, version)),
                Action("GarmentVideoReveal-" + aid, "在 Finder 显示", () => RevealVideo(id!, asset, version, aid)),
                lookTrash ? TrashRestorePurgeActions(asset, generation) : CreateTrashAction(asset, generation, "delete"));
            // The poster loads in the background and replaces the placeholder text when it
            // arrives.
            _ = LoadPosterAsync(id!, asset, aid, version, generation, poster);
            return Card(panel);
        }
        /// <summary>
        /// Without a chosen model, gender follows the selector: index 1 gives MALE, any other index
        /// gives FEMALE.
        /// </summary>
        private string Gender => stylingModel?.Gender ?? (stylingGender.SelectedIndex == 1 ? "MALE" : "FEMALE");
        private CloudGarmentClient.BoardModelReference? SelectedModel => stylingModel is null ? null : new(stylingModel.ModelId, stylingModel.Sha256);
        private void InitializeGeneration()
        {
            InitializeStylingPreferences();
            productColorChoice.SelectionChanged += ProductColorChanged;
            AutomationProperties.SetName(productColorChoice, "出图颜色");
            try
            {
                // A journal that deserializes to null is treated as malformed, the same as invalid
                // JSON.
                if (File.Exists(JournalFile)) pending.AddRange(JsonSerializer.Deserialize<List<PendingRequest>>(File.ReadAllText(JournalFile)) ?? throw new JsonException());
                // Every entry needs its Key and Garment; one missing value rejects the whole
                // journal.
                if (pending.Any(x => string.IsNullOrEmpty(x.Key) || string.IsNullOrEmpty(x.Garment))) throw new JsonException("任务缺少原始编号。");
                boardOrder = new(Path.Combine(cache, "board-gallery-order.json"));
            }
            catch (Exception ex)
            {
                // Setting journalError makes SavePending throw from now on, so no new state is
                // written over an unreadable journal.
                journalError = "任务记录无法读取，已暂停付费提交。请保留 pending.json 并联系支持：" + ex.Message;
                // On failure the board order uses a separate recovery file instead of the normal
                // one.
                boardOrder = new(Path.Combine(cache, "board-gallery-order-recovery.json"));
            }
            // Each timer tick retries recovery of pending generations.
            generationTimer.Tick += async (_, _) => await RecoverGeneration(false);
            generationTimer.Start();
            styleBatch.SelectionChanged += (_, _) => RenderStyleChoices();
            variants.ValueChanged += (_, _) => UpdateGenerationFee();
        }
        /// <summary>
        /// Writes the journal by replacing it whole: serialize into a uniquely named temporary
        /// file, flush it to disk, then move it over the journal.
        /// </summary>
        private void SavePending()
        {
            if (journalError != null) throw new InvalidOperationException(journalError);
            Directory.CreateDirectory(cache);
            var temporary = JournalFile + "." + Guid.NewGuid().ToString("N") + ".new";
            try
            {
                // CreateNew fails if the temporary name already exists instead of writing into
                // another file.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { JsonSerializer.Serialize(stream, pending); stream.Flush(true); }
                File.Move(temporary, JournalFile, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
