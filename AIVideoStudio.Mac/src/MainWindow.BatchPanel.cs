/*
 * Builds the batch-generation panel inside MainWindow. Each RenderBatch call clears and rebuilds,
 * from the current BatchViewModel state, the video/image mode buttons, a 2×2 grid of source cards,
 * capture settings and a task pairing preview. Most controls are one-way snapshots of vm values
 * that write back through callbacks, and those callbacks do nothing once the panel is disposed or
 * a batch is running. Some changes, such as the two checkboxes, call RenderBatch again so that
 * sections depending on them are rebuilt. renderVersion lets handlers from an earlier render
 * detect that they are stale, and pickingIdentity keeps the model-library picker to one open at a
 * time. vm and owner start as null! and must be assigned before RenderBatch runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Transformation;
using static AIVideoStudio.App.Services;
using AIVideoStudio.App.ViewModels;
namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class BatchPanel
    {
        // The batch page's state, as BatchPage (MainWindow.BuyerShowBatch.cs) builds it.
        public BatchViewModel vm = null!;
        /// <summary>
        /// Supplies the shared builders (Button, BatchGallery, BatchSourceCard, Preview,
        /// PickLibraryModelAsync), and its view model's StatusBar receives messages from file
        /// drops.
        /// </summary>
        public MainWindow owner = null!;
        /// <summary>
        /// Holds the two mode buttons; it is emptied and refilled on every render.
        /// </summary>
        public WrapPanel modes = null!;
        /// <summary>
        /// Holds every other section. The whole form is disabled while a batch runs.
        /// </summary>
        public StackPanel form = null!;
        /// <summary>
        /// Summary of task and image totals, rewritten at the end of each render.
        /// </summary>
        public TextBlock count = null!;
        /// <summary>
        /// Once true, CanRender is false, so renders, pickers and all input callbacks return early.
        /// </summary>
        public bool disposed;
        /// <summary>
        /// Incremented by each RenderBatch. Closures keep the value from the render that built them
        /// and compare it to detect a rebuild.
        /// </summary>
        public int renderVersion;

        /// <summary>
        /// True only while PickIdentityAsync awaits the picker, which blocks a second concurrent
        /// pick.
        /// </summary>
        public bool pickingIdentity;

        private bool CanRender() => !disposed;

        /// <summary>
        /// SelectedIndex is set in the initializer before the handler is attached, so building the
        /// box never calls changed. A cleared selection (-1) is ignored, as is any change while
        /// disposed or running.
        /// </summary>
        private ComboBox ChoiceCards(string name, IReadOnlyList<string> choices, int index, Action<int> changed, bool enabled)
        {
            var input = new ComboBox { Name = name, ItemsSource = choices, SelectedIndex = index, IsEnabled = enabled, HorizontalAlignment = HorizontalAlignment.Stretch };
            input.SelectionChanged += (_, _) => { if (!disposed && !vm.IsRunning && input.SelectedIndex >= 0) changed(input.SelectedIndex); };
            return input;
        }

        /// <summary>
        /// Accepts whole numbers from 1 to maximum. The starting Value is set before the handler is
        /// attached, so only user edits reach changed. A null Value is skipped, and the decimal is
        /// cast to int.
        /// </summary>
        private NumericUpDown Number(string name, int value, int maximum, Action<int> changed)
        {
            var input = new NumericUpDown { Name = name, Minimum = 1, Maximum = maximum, Increment = 1, FormatString = "0", Value = value, Width = 120 };
            input.ValueChanged += (_, _) => { if (!disposed && !vm.IsRunning && input.Value is decimal current) changed((int)current); };
            return input;
        }

        /// <summary>
        /// Edits a copy of the current settings, changing only the image or the video tier, and
        /// persists it. It then refreshes the estimate so it reflects the new tier.
        /// </summary>
        private void ChangeQuality(bool image, string tier)
        {
            var settings = CloneCurrentSettings();
            if (image) settings.DefaultImageResolution = tier;
            else settings.DefaultVideoResolution = tier;
            SaveSettings(settings);
            vm.RefreshEstimateCommand.Execute(null);
        }

        private async Task PickIdentityAsync()
        {
            // One picker at a time; a batch that started or a panel that went away while it was open
            // drops the pick.
            if (pickingIdentity || !CanRender() || vm.IsRunning) return;
            // Set before the await and cleared in finally, so the guard is released even if the
            // picker throws.
            pickingIdentity = true;
            try
            {
                var picked = await owner.PickLibraryModelAsync(default, false, true);
                // A null result (picker dismissed) returns, and the state is checked again because
                // the panel or run state may have changed during the await.
                if (picked is not { } chosen || !CanRender() || vm.IsRunning) return;
                // An image batch keeps only the path as the appearance reference. A video batch
                // records both the path and the model's name.
                if (vm.IsImageBatch) vm.SetAppearanceImagePath(chosen.Path);
                else vm.SelectVideoLibraryModel(chosen.Path, chosen.Model.Name);
            }
            finally { pickingIdentity = false; }
        }

        /// <summary>
        /// Rebuilds every control from scratch and does not patch existing ones. Old controls are
        /// dropped with their handlers, and only bindings and the renderVersion check connect to
        /// later state.
        /// </summary>
        internal void RenderBatch()
        {
            if (!CanRender()) return;
            // Captured for the identity button below, so a button from an earlier render can tell
            // it is outdated.
            var version = ++renderVersion;
            modes.Children.Clear();
            form.Children.Clear();
            // The mode buttons sit outside form, so they are disabled separately a few lines down.
            form.IsEnabled = !vm.IsRunning;
            var video = owner.Button("生成视频", () => vm.IsImageBatch = false);
            var image = owner.Button("生成图片", () => vm.IsImageBatch = true);
            video.Content = Row(OutlineIcon("视频"), Text("生成视频", 14, "#F2F3F5"));
            image.Content = Row(OutlineIcon("图片"), Text("生成图片", 14, "#F2F3F5"));
            (vm.IsImageBatch ? image : video).Classes.Add("selected");
            video.IsEnabled = image.IsEnabled = !vm.IsRunning; modes.Children.Add(video); modes.Children.Add(image);
            // Layout: model source at row 0 column 0, reference at row 0 column 1, identity panel
            // at row 1 column 0, product images at row 1 column 1.
            var pick = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), RowDefinitions = new RowDefinitions("Auto,Auto"), ColumnSpacing = 16, RowSpacing = 16 };
            Control model;
            if (vm.IsImageBatch)
            {
                var sampleWrap = new WrapPanel();
                // At most 12 look cards are shown, whatever the number of previews.
                foreach (var look in vm.LookPreviews.Take(12))
                {
                    var card = Column(Text(look.Name, 13, "#F2F3F5"), owner.BatchGallery(look.Tiles.Select(x => x.Path), 72, 104));
                    card.Width = 156;
                    card.Margin = new Thickness(0, 0, 8, 8);
                    sampleWrap.Children.Add(card);
                }
                // Each subdirectory counts as one look, so the display's image unit "张图片" is
                // swapped for "个款".
                model = owner.BatchSourceCard("模特图目录 · 必选", "一个子目录一个款，可放同款的正面、背面和细节图。", vm.ImageDirectoryDisplay.Replace("张图片", "个款"), sampleWrap,
                    owner.Button("选择模特图目录", vm.PickImageDirectoryAsync));
            }
            else if (vm.ShowImageDirectory)
            {
                model = owner.BatchSourceCard("模特图目录 · 必选", "按文件顺序与参考视频配对。", vm.ImageDirectoryDisplay, owner.BatchGallery(vm.DirectoryImages.Select(x => x.Path), 72, 104), owner.Button("选择模特图目录", vm.PickImageDirectoryAsync));
            }
            else if (vm.ShowGroupPick)
            {
                model = owner.BatchSourceCard("多款模特图 · 必选", "整组图片按顺序生成多款合集。", vm.GroupDisplay, owner.BatchGallery(vm.GroupTiles.Select(x => x.Path), 72, 104),
                    owner.Button("选择多款图片", vm.PickGroupAsync));
            }
            else
            {
                var modelGallery = owner.BatchGallery(vm.SingleImageTiles.Where(x => !x.IsAddPlaceholder).Select(x => x.Path), 72, 104);
                model = owner.BatchSourceCard("模特图 · 必选", "同款多角度图片，共用于这一批任务。", vm.SingleImageDisplay, modelGallery, owner.Button("选择模特图", vm.PickSingleImagesAsync), owner.Button("清除", vm.ClearSingleImage));
            }
            // Image batches and directory pairing take a folder, and the other source modes take
            // image files.
            var modelKind = vm.IsImageBatch || vm.ShowImageDirectory ? FileInputKind.Folder : FileInputKind.Image;
            // Folder modes use only the first dropped path. Group mode replaces the group, and
            // single-image mode appends to the existing tiles.
            FileInputBehavior.Attach(model, modelKind, paths =>
            {
                if (vm.IsImageBatch || vm.ShowImageDirectory) vm.SetImageDirectory(paths[0]);
                else if (vm.ShowGroupPick) vm.SetGroupImagePaths(paths);
                else vm.AppendSingleImagePaths(paths);
                return Task.CompletedTask;
            }, message => owner.vm.StatusBar = message, () => !disposed && !vm.IsRunning, () => PhotoBatchSession(), vm.IsImageBatch || vm.ShowImageDirectory);
            pick.Children.Add(model);
            // Three cases: image batch uses a reference image directory, single-video mode uses
            // one video, and otherwise a video directory is paired in file order.
            Control reference = vm.IsImageBatch ? owner.BatchSourceCard("参考模特图目录 · 必选", "按款分配参考图；数量不足时从头循环。", vm.ReferenceImagesDisplay, owner.BatchGallery(vm.ReferenceImages.Select(x => x.Path), 72, 104), owner.Button("选择参考图片目录", vm.PickReferenceDirectoryAsync), owner.Button("清除", vm.ClearReferenceImages))
                : vm.ShowSingleVideo ? owner.BatchSourceCard("参考视频 · 必选", "参考视频决定动作与成片时长。", vm.SingleVideoDisplay, owner.BatchGallery(vm.SingleVideoPath is null ? Array.Empty<string>() : new[] { vm.SingleVideoPath }, 72, 104), owner.Button("选择视频", vm.PickSingleVideoAsync), owner.Button("清除", vm.ClearSingleVideo))
                    : owner.BatchSourceCard("参考视频目录 · 必选", "目录中的视频按文件顺序逐个配对。", vm.VideoDirectoryDisplay, owner.BatchGallery(vm.DirectoryVideos.Select(x => x.Path), 72, 104), owner.Button("选择视频目录", vm.PickVideoDirectoryAsync));
            // A folder is expected except in single-video mode, and every branch reads only
            // paths[0].
            FileInputBehavior.Attach(reference, vm.IsImageBatch || !vm.ShowSingleVideo ? FileInputKind.Folder : FileInputKind.Video, paths =>
            {
                if (vm.IsImageBatch) vm.SetReferenceDirectory(paths[0]);
                else if (vm.ShowSingleVideo) vm.SetSingleVideoPath(paths[0]);
                else vm.SetVideoDirectory(paths[0]);
                return Task.CompletedTask;
            }, message => owner.vm.StatusBar = message, () => !disposed && !vm.IsRunning, () => PhotoBatchSession(), single: true);
            Grid.SetColumn(reference, 1);
            pick.Children.Add(reference);
            // Captured at build time so the identity panel's drop check uses the mode this render
            // was built for.
            var photoIdentity = vm.IsImageBatch;
            // In video mode the button text is the current library model name.
            var start = owner.Button(photoIdentity ? "从模特库选择人物" : vm.VideoLibraryName, async () =>
            {
                // A re-render bumps renderVersion, so a stale button skips the picker instead of
                // opening it over a rebuilt panel.
                if (version == renderVersion) await PickIdentityAsync();
            });
            // The name differs by mode, so each variant can be located separately.
            start.Name = photoIdentity ? "BatchImageModelPick" : "BatchVideoModelPick";
            var identity = Column(Text("02 人物是谁", 16, "#F2F3F5"));
            if (vm.IsImageBatch)
            {
                identity.Children.Add(ChoiceCards("BatchImageIdentity", vm.ImageIdentityChoices, vm.ImageIdentityModeIndex, i => vm.ImageIdentityModeIndex = i, true));
                // Gallery, picker and upload/clear buttons appear only when the view model asks
                // for an appearance pick.
                if (vm.ShowImageAppearancePick)
                {
                    identity.Children.Add(owner.BatchGallery(vm.AppearanceImagePath is null ? Array.Empty<string>() : new[] { vm.AppearanceImagePath }, 72, 104));
                    identity.Children.Add(start);
                    identity.Children.Add(owner.Button("上传人物照片", vm.PickAppearanceImageAsync));
                    identity.Children.Add(owner.Button("清除人物参考", vm.ClearAppearanceImage));
                }
                identity.Children.Add(BoundText(vm, nameof(vm.IdentityCheckText), 12, "#A2A7B0"));
            }
            else
            {
                // The choice box and the library pick are shown independently, each on its own vm
                // flag.
                if (vm.ShowVideoIdentityChoice) identity.Children.Add(ChoiceCards("BatchVideoIdentity", vm.VideoIdentityChoices, vm.VideoIdentityIndex, i => vm.VideoIdentityIndex = i, true));
                if (vm.ShowVideoLibraryPick)
                {
                    identity.Children.Add(owner.BatchGallery(vm.VideoLibraryPath is null ? Array.Empty<string>() : new[] { vm.VideoLibraryPath }, 72, 104));
                    identity.Children.Add(start);
                }
                identity.Children.Add(Text(vm.VideoIdentityHint, 12, "#ADB4C7"));
            }
            var panel = Card(identity);
            panel.MinHeight = 220;
            // Drops here set the appearance image, but only for an image-batch render with the
            // appearance pick visible. They use ModelSession rather than PhotoBatchSession.
            FileInputBehavior.Attach(panel, FileInputKind.Image, paths =>
            {
                vm.SetAppearanceImagePath(paths[0]);
                return Task.CompletedTask;
            }, message => owner.vm.StatusBar = message, () => photoIdentity && !disposed && !vm.IsRunning && vm.ShowImageAppearancePick, () => ModelSession, single: true);
            Grid.SetRow(panel, 1);
            pick.Children.Add(panel);
            var discover = owner.BatchSourceCard("产品图 · 可选", "整批共用，补充服装、商品或配饰细节。", vm.ProductImageDisplay, owner.BatchGallery(vm.ProductImagePaths, 72, 104),
                owner.Button("产品图", vm.PickProductImagesAsync), owner.Button("清除", vm.ClearProductImages));
            FileInputBehavior.Attach(discover, FileInputKind.Image, paths =>
            {
                // Merges drops into the current list in order without duplicates. For example,
                // existing [a, b] plus dropped [b, c] gives [a, b, c].
                vm.SetProductImagePaths(vm.ProductImagePaths.Concat(paths).Distinct().ToArray());
                return Task.CompletedTask;
            }, message => owner.vm.StatusBar = message, () => !disposed && !vm.IsRunning, () => PhotoBatchSession());
            Grid.SetColumn(discover, 1);
            Grid.SetRow(discover, 1);
            pick.Children.Add(discover);
            // Presentation and pairing choices exist only for video batches.
            if (vm.IsVideoBatch)
            {
                var pairingCombo = new ComboBox { ItemsSource = vm.Shapes, DisplayMemberBinding = new Avalonia.Data.Binding("Title"), HorizontalAlignment = HorizontalAlignment.Left };
                // The only selection here bound two-way to vm, so its changes go through the
                // binding and skip the disposed/running guard.
                pairingCombo.Bind(ComboBox.SelectedItemProperty, new Avalonia.Data.Binding(nameof(vm.SelectedShape)) { Source = vm, Mode = Avalonia.Data.BindingMode.TwoWay });
                form.Children.Add(Card(Column(
                    Text("01 怎么展示", 17, "#F2F3F5"),
                    ChoiceCards("BatchVideoPresentation", vm.VideoPresentationChoices, vm.VideoPresentationIndex, i => vm.VideoPresentationIndex = i, true),
                    Text("批量配对方式", 13, "#F2F3F5"),
                    pairingCombo,
                    BoundText(vm, nameof(vm.ModeHint), 12, "#A2A7B0"))));
            }
            form.Children.Add(pick);
            var capture = Column(Text("拍摄设置", 17, "#F2F3F5"));
            if (vm.IsImageBatch)
            {
                var replicateBox = new CheckBox { Name = "BatchImageReplicate", Content = "复刻动作", IsChecked = vm.ImageReplicatePose };
                replicateBox.IsCheckedChanged += (_, _) =>
                {
                    // Writes and re-renders only when the value actually changed. The re-render
                    // adds or removes the accessory choice and switches the replicate hint.
                    if (vm.ImageReplicatePose != (replicateBox.IsChecked == true)) { vm.ImageReplicatePose = replicateBox.IsChecked == true; RenderBatch(); }
                };
                capture.Children.Add(Row(Text("每款图片张数", 14, "#F2F3F5"), Number("BatchImageCount", vm.ImageShotsPerModel, 30, value => vm.ImageShotsPerModel = value), replicateBox));
                // "4K" maps to index 1 and any other stored value to 0 (2K). A change is saved
                // through ChangeQuality, not on vm.
                capture.Children.Add(Column(Text("图片清晰度", 14, "#F2F3F5"), ChoiceCards("BatchImageResolution", new[] { "2K", "4K" }, Settings.DefaultImageResolution == "4K" ? 1 : 0, i => ChangeQuality(true, i == 1 ? "4K" : "2K"), true)));
                if (vm.ImageReplicatePose) capture.Children.Add(Column(Text("搭配方式", 14, "#F2F3F5"), ChoiceCards("BatchImageAccessories", vm.ImageAccessorySourceChoices, vm.ImageAccessorySourceIndex, i => vm.ImageAccessorySourceIndex = i, true)));
                // Size and visibility come from vm at render time, so the frame updates only on a
                // later render.
                var previewFrame = new Border { Name = "BatchImageAspectPreview", Width = vm.ImageAspectPreviewWidth, Height = vm.ImageAspectPreviewHeight, IsVisible = vm.ShowImageAspectPreview, BorderThickness = new Thickness(2), BorderBrush = Brush.Parse("#B69CFF"), CornerRadius = new CornerRadius(3) };
                var aspect = Row(
                    Column(Text("画幅", 14, "#F2F3F5"), ChoiceCards("BatchImageAspect", vm.ImageAspectChoices, vm.ImageAspectIndex, i => vm.ImageAspectIndex = i, true)),
                    previewFrame);
                capture.Children.Add(aspect);
                capture.Children.Add(Text("跟随时匹配各张摄影参考；指定比例时整批统一。", 12, "#ADB4C7"));
                capture.Children.Add(Text(vm.ImageReplicatePose ? "复刻：每款按出图张数连续分配参考图。" : "不复刻：每款取一张参考图，生成多个不同动作。", 12, "#ADB4C7"));
                capture.Children.Add(BoundText(vm, nameof(vm.IdentityCheckText), 12, "#A2A7B0"));
            }
            else
            {
                if (vm.ShowGroupCount) capture.Children.Add(Row(
                    Text("每组图片", 14, "#F2F3F5"), Number("BatchGroupSize", vm.GroupSize, 20, value => vm.GroupSize = value),
                    Text("生成组数", 14, "#F2F3F5"), Number("BatchGroupCount", vm.GroupCount, 100, value => vm.GroupCount = value)));
                // Enabled only in single-video mode; otherwise the box is shown read-only.
                capture.Children.Add(Column(Text("03 怎么拍", 14, "#F2F3F5"), ChoiceCards("BatchVideoCapture", vm.VideoCaptureChoices, vm.VideoCaptureIndex, i => vm.VideoCaptureIndex = i, vm.IsVideoSingle)));
                if (vm.ShowPreserveReferenceOutfit)
                {
                    var preserveBox = new CheckBox { Name = "BatchVideoPreserveReferenceOutfit", Content = "保留原视频服装（只换脸 / 发型）", IsChecked = vm.PreserveReferenceOutfit };
                    // Same pattern as the replicate box: update only on a real change, then
                    // rebuild.
                    preserveBox.IsCheckedChanged += (_, _) => { if (vm.PreserveReferenceOutfit != (preserveBox.IsChecked == true)) { vm.PreserveReferenceOutfit = preserveBox.IsChecked == true; RenderBatch(); } };
                    capture.Children.Add(preserveBox);
                }
                // "1080P" maps to index 1 and any other stored value to 0 (720P).
                capture.Children.Add(Column(Text("视频清晰度", 14, "#F2F3F5"), ChoiceCards("BatchVideoResolution", new[] { "720P", "1080P" }, Settings.DefaultVideoResolution == "1080P" ? 1 : 0, i => ChangeQuality(false, i == 1 ? "1080P" : "720P"), true)));
            }
            capture.Children.Add(Text("任务参数与单个任务一致。费用按所选张数、清晰度和实际生成结果计算。", 12, "#ADB4C7"));
            form.Children.Add(Card(capture));
            var preview = Column(Text("任务配对预览", 17, "#F2F3F5"), BoundText(vm, nameof(vm.PlanError), 12, "#F1706F"));
            // Only the first 30 pairs get rows; the note below reports the full count.
            foreach (var row in vm.PairPreview.Take(30))
            {
                // Columns: ordinal (70), thumbnail (74), matched material (fills the rest) and
                // task detail (140).
                var match = new Grid { ColumnDefinitions = new ColumnDefinitions("70,74,*,140"), ColumnSpacing = 10 };
                match.Children.Add(Text(row.Ordinal, 12, "#F2F3F5"));
                var thumb = owner.Preview(row.ImagePath, 64, 90);
                Grid.SetColumn(thumb, 1);
                match.Children.Add(thumb);
                // Image batches show the row's reference images. Video batches show the row's
                // video if it has one, else an empty gallery.
                IReadOnlyList<string> imagePaths = vm.IsImageBatch ? row.ReferenceImagePaths : row.HasVideo ? new[] { row.VideoPath } : Array.Empty<string>();
                var detail = Column(Text($"{row.ImageName}  →", 12, "#F2F3F5"), owner.BatchGallery(imagePaths, 48, 66));
                Grid.SetColumn(detail, 2);
                match.Children.Add(detail);
                var taskDetail = Text(vm.IsImageBatch ? $"{vm.ImageShotsPerModel} 张 · {Settings.DefaultImageResolution}" : row.VideoName, 12, "#ADB4C7");
                Grid.SetColumn(taskDetail, 3);
                match.Children.Add(taskDetail);
                preview.Children.Add(Card(match));
            }
            // Shown only past 30 rows. It tells the user that submission includes all tasks, not
            // just the previewed ones.
            if (vm.PairPreview.Count > 30) preview.Children.Add(Text($"仅预览前 30 项，共 {vm.PairPreview.Count} 个任务，提交时包含全部任务。", 12, "#F2F3F5"));
            // With no pairs, a prompt takes the place of the rows.
            if (vm.PairPreview.Count == 0) preview.Children.Add(Text("选择素材后，将在这里显示每个任务的素材配对。", 12, "#F2F3F5"));
            form.Children.Add(Card(preview));
            // Image batches multiply tasks by shots per look. For example, 5 tasks at 4 images
            // each shows "5 个任务 · 共 20 张图片".
            count.Text = vm.IsImageBatch ? $"{vm.PairPreview.Count} 个任务 · 共 {vm.PairPreview.Count * vm.ImageShotsPerModel} 张图片" : $"{vm.PairPreview.Count} 个视频任务";
        }
    }
}
