/*
 * Opens a modal picker of the user's private library styles and the non-withdrawn public styles,
 * and applies every checked style to the current garment once the user confirms. After loading
 * both lists it builds one row per style; clicking a name downloads that style's reference image
 * into the cache and adds it to a preview strip, whose images are read and decoded lazily, three
 * at a time, when visible. Closing the dialog cancels and awaits all preview work and frees its
 * bitmaps before anything is applied. Gender, styling model and reference sources are frozen at
 * confirm, and each later step aborts as cancelled if they, the garment or the view's lifetime
 * change.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using AIVideoStudio.App;
using AIVideoStudio.Core.Services;
using AIVideoStudio.Core.Video;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        /// <summary>
        /// 列出风格，多选一组作为约束参考一起搭配，可选公共风格。
        /// </summary>
        private async Task OpenGarmentLibraryViewAsync()
        {
            // Returns silently while another generation is being prepared, when the product is
            // archived, or when no garment is selected; the garment id is captured for the whole
            // flow.
            if (generationPreparing || Archived(product) || garment is not { } id) return;
            // The detail revision and catalog generation are snapshotted here; EnsureCurrent
            // passes them to CheckCatalog after each await, so the flow is checked against the
            // state it started from.
            long revision = detailRevision; var catalog = catalogGeneration;
            EnsureCurrent();

            // 独立读取风格库，每次打开重新拉取最新。
            var client = new CloudStyleLibraryClient(owner.GarmentHttpClient ?? Services.HttpClient, ModelBaseUrl, Services.Settings.CloudAccountToken ?? "", Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
            // A failure loading private styles is not caught, so the dialog never opens in that
            // case.
            List<StyleLibraryStyle> styles = await client.ListAsync(lifetime.Token);
            EnsureCurrent();

            bool isAdmin = CloudAdmin.IsSignedInAsAdmin(Services.Settings);
            IReadOnlyList<PublicStyle> allPublic = [];
            string? publicError = null;
            // A failure loading public styles only becomes a message in the dialog's error line;
            // cancellation is rethrown so closing the view still stops the flow.
            try { allPublic = await client.PublicListAsync(lifetime.Token); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { publicError = "公共风格读取失败，已保留私有风格：" + ex.Message; }
            EnsureCurrent();
            // Only public styles with WithdrawnAt of zero and a non-null reference are offered.
            PublicStyle[] publics = allPublic.Where(style => style.WithdrawnAt == 0 && style.Reference is not null).ToArray();
            // Private styles come first; public ones follow newest first, using SourceCreatedAt
            // and falling back to PublishedAt when it is zero, so SourceCreatedAt 0 with
            // PublishedAt 500 sorts as 500. Public keys get a "public:" prefix so they stay apart
            // from private style ids in control names.
            var choices = VisiblePrivateStyles(styles, publics, isAdmin)
                .Select(style => new LibraryStyleChoice(style.StyleId, style.Name, style, null))
                .Concat(publics.OrderByDescending(style => style.SourceCreatedAt > 0
                    ? style.SourceCreatedAt
                    : style.PublishedAt)
                    .Select(style => new LibraryStyleChoice(
                        $"public:{style.PublicId}",
                        style.DisplayTitle, null, style)))
                .ToArray();

            // Each choice is paired with its checkbox; both UpdateSelection and the confirm button
            // read the checked state from this list.
            var checks = new List<(LibraryStyleChoice Choice, CheckBox Check)>();
            TextBlock count = Text("已选 0 个风格 · 点击名称预览，勾选可多选", 13, "#F2F3F5");
            count.Name = "GarmentLibraryStylesCount";

            var rows = Column();
            WrapPanel images = new() { ItemSpacing = 6, LineSpacing = 6 }; images.Name = "GarmentLibraryStylesPreview";
            TextBlock summary = Text("", 13, "#F2F3F5"); summary.Name = "GarmentLibraryStylesSummary"; summary.MaxLines = 4;
            TextBlock error = Text(publicError ?? "", 13, "#F0A894"); error.Name = "GarmentLibraryStylesError";
            // The dialog is created with an empty Border as placeholder; its real content is set
            // once the layout below is built.
            Window win = owner.ModelDialog("多选自定义风格", new Border(), 500, 620); win.Name = "GarmentLibraryStylesDialog";
            win.MinWidth = 320; win.MinHeight = 400;
            Button cancel = new() { Name = "GarmentLibraryStylesCancel", Content = "取消" };
            Button use = new() { Name = "GarmentLibraryStylesConfirm", Content = "选用所选风格", IsEnabled = false };
            use.Classes.Add("primary");

            // Preview work is cancelled through this linked source when the window closes or the
            // dialog is torn down, independently of the view's lifetime.
            using var previewLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var previewTasks = new List<Task>();
            var protectedTasks = new List<Task>();
            var bitmaps = new List<(Image Image, Bitmap Bitmap)>();
            var previewScopes = new List<CancellationTokenSource>();
            CancellationTokenSource? previewScope = null;
            Image? previewStyle = null;
            // Holds images whose load is in progress, so overlapping passes never load the same
            // image twice; an image leaves the set when its load ends, allowing a later pass to
            // retry it.
            var scheduled = new HashSet<Image>();
            // At most three preview files are read and decoded at once.
            using var gate = new SemaphoreSlim(3);
            ScrollViewer previewScroll = new() { Name = "GarmentLibraryStyleReferences", Content = images, Height = 150, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            ScrollViewer? outerScroll = null;
            int previewVersion = 0; var closed = false;
            // Re-runs the scheduler every 100 ms so images that come into view without a scroll or
            // layout event still load.
            DispatcherTimer refreshTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
            previewScroll.ScrollChanged += (_, _) => ScheduleProtectedPreviewImages(); previewScroll.LayoutUpdated += (_, _) => ScheduleProtectedPreviewImages();
            void ScheduleProtectedPreviewImages()
            {
                // Every pass is kept so teardown can await all of them before disposing their
                // cancellation scopes.
                var task = ResolveProtectedPreviewImagesAsync(images, previewLifetime.Token);
                protectedTasks.Add(task);
                TrackUiTask(task, "window", "预览图片后台处理完成后界面异常：");
            }
            Task ResolveProtectedPreviewImagesAsync(Panel panel, CancellationToken token)
            {
                if (previewStyle is null || panel.Children.Any(child => ReferenceEquals(child, previewStyle))) {
                    previewStyle = panel.Children.OfType<Image>().FirstOrDefault(image => image.Tag is string);
                }
                // With no active preview image nothing is loaded.
                var active = previewStyle;
                if (active is null) return Task.CompletedTask;
                // The viewport is taken from the scroll offset and size; the active image is
                // always included, other images only when their bounds intersect it and they are
                // not already loading.
                var viewport = new Rect(new Point(previewScroll.Offset.X, previewScroll.Offset.Y), previewScroll.Viewport);
                return Task.WhenAll(panel.Children.OfType<Image>()
                    .Where(image => ReferenceEquals(image, active) || (image.Bounds.Intersects(viewport) && !scheduled.Contains(image))).Select(async image =>
                {
                    // False means another pass already holds this image.
                    if (!scheduled.Add(image)) return;
                    CancellationTokenSource? scope = null;
                    try
                    {
                        // The per-image scope follows the view's lifetime, the dialog's preview
                        // lifetime and the pass token; scopes are stored and disposed only after
                        // all preview tasks have finished.
                        scope = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, previewLifetime.Token, token);
                        previewScopes.Add(scope); var workScope = scope;
                        // The slot is released only in the inner finally, so a wait cancelled
                        // before acquiring a slot never releases one.
                        await gate.WaitAsync(workScope.Token);
                        try
                        {
                            var bytes = await ResolveProtectedReferenceAsync(image.Tag as string, workScope.Token);
                            // A missing or empty file leaves the image blank; it leaves the
                            // scheduled set and a later pass can try again.
                            if (bytes.Length == 0) return;
                            workScope.Token.ThrowIfCancellationRequested();
                            // Decoded at 240 pixels wide; the stream is disposed as soon as
                            // decoding ends.
                            Bitmap bitmap; using (MemoryStream stream = new(bytes)) bitmap = Bitmap.DecodeToWidth(stream, 240);
                            bool attached = false; try
                            {
                                TrackUiTask(Ui(() =>
                                {
                                    // The bitmap is not attached once the dialog is closed or the
                                    // image has been removed from the strip.
                                    if (!Active || closed || !images.Children.Contains(image)) return;
                                    // When the active image loads, every other preview image is
                                    // removed, so the strip shows only the style being previewed.
                                    if (ReferenceEquals(image, previewStyle))
                                    {
                                        foreach (var stale in images.Children.OfType<Image>().Except([image]).ToArray()) images.Children.Remove(stale);
                                    }
                                    // Attached bitmaps are recorded so ReleasePreviewBitmaps can
                                    // dispose them on teardown.
                                    image.Source = bitmap; bitmaps.Add((image, bitmap)); attached = true;
                                }), "window", "预览图片加载后主线程界面异常：");
                            }
                            catch
                            {
                                // If handing the attach to the UI thread throws, the decoded
                                // bitmap is disposed before rethrowing.
                                bitmap.Dispose();
                                throw;
                            }
                            if (!attached) bitmap.Dispose();
                        }
                        finally { gate.Release(); }
                    }
                    finally { if (ReferenceEquals(previewScope, scope)) previewScope = null; scheduled.Remove(image); }
                }));
            }
            void UpdateSelection()
            {
                LibraryStyleChoice[] chosen = [.. checks.Where(item => item.Check.IsChecked == true).Select(item => item.Choice)];
                // With zero or one style checked, the active image's source is reapplied on the UI
                // thread so the next pass reloads it.
                if (chosen.Length <= 1 && previewStyle?.Tag is string sourceUrl)
                    _ = Ui(() => ApplyProtectedImageSource(previewStyle, sourceUrl, System.Threading.CancellationToken.None));
                count.Text = chosen.Length == 0 ? "已选 0 个风格 · 点击名称预览，勾选可多选" : $"已选 {chosen.Length} 个风格，接近 4 个时会风格平均";
                // Confirming needs at least one checked style.
                use.IsEnabled = chosen.Length > 0;
                ScheduleProtectedPreviewImages();
            }
            // Preview downloads are collected so teardown can await them.
            void PreviewPrivateStyle(StyleLibraryStyle style) => previewTasks.Add(ShowReferenceImageAsync(PrivateReference(style), style.Name, lifetime.Token, previewLifetime.Token));
            void PreviewPublicStyle(PublicStyle style) => previewTasks.Add(ShowReferenceImageAsync(ct => client.PublicReferenceAsync(style, true, ct), style.DisplayTitle, lifetime.Token, previewLifetime.Token));
            // A private style is previewed by its hero photo, or its first photo.
            Func<CancellationToken, Task<string>> PrivateReference(StyleLibraryStyle style) => ct =>
                (style.Photos.FirstOrDefault(photo => photo.PhotoId == style.HeroPhotoId) ?? style.Photos.FirstOrDefault()) is { } photo
                    ? client.PhotoAsync(style.StyleId, photo, false, ct) : Task.FromResult("");
            // The reference image is downloaded into the style cache; its local path is the image's
            // source (Tag), which the protected loader above reads once it is in view.
            async Task ShowReferenceImageAsync(Func<CancellationToken, Task<string>> download, string title, CancellationToken viewToken, CancellationToken dialogToken)
            {
                // The download stops when either the view or the dialog is cancelled.
                using var both = CancellationTokenSource.CreateLinkedTokenSource(viewToken, dialogToken);
                var path = await download(both.Token);
                // An empty path, as for a private style without photos, adds no image.
                if (!Active || closed || string.IsNullOrEmpty(path)) return;
                var image = new Image { Tag = path, Height = 140, Stretch = Stretch.Uniform };
                images.Children.Add(image);
                // The new image becomes the active one, so once it loads the older previews are
                // removed.
                previewStyle = image;
                summary.Text = title;
                ScheduleProtectedPreviewImages();
            }
            // Reads a preview source (a cached local file) for decoding.
            static async Task<byte[]> ResolveProtectedReferenceAsync(string? source, CancellationToken token) =>
                string.IsNullOrEmpty(source) || !File.Exists(source) ? [] : await File.ReadAllBytesAsync(source, token);
            // Points the image at its source again, so the next pass reloads it.
            void ApplyProtectedImageSource(Image image, string source, CancellationToken _)
            {
                image.Tag = source;
                ScheduleProtectedPreviewImages();
            }
            // UI work run from background continuations, and their failures logged.
            static Task Ui(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();
            // Only faulted tasks are logged, with the given message followed by the base
            // exception's message; callers never await the result.
            static void TrackUiTask(Task task, string area, string message) =>
                _ = task.ContinueWith(t => AIVideoStudio.App.Services.Logger.Write(message + t.Exception!.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);

            // Control names carry the choice key, and each checkbox gets an automation name built
            // from the style name.
            foreach (var choice in choices) {
                CheckBox check = new() { Name = "GarmentLibraryStyleCheck-" + choice.Key }; AutomationProperties.SetName(check, "选择风格：" + choice.Name);
                // Private rows show how many reference photos the style has; public rows are
                // marked as public.
                Button name = new() { Name = "GarmentLibraryStyleName-" + choice.Key, Content = choice.Public is null ? choice.Name + " · " + choice.Private!.Photos.Count + " 张参考图" : "公共 · " + choice.Name, HorizontalAlignment = HorizontalAlignment.Stretch };
                name.Click += (_, _) =>
                {
                    if (choice.Private is { } privateStyle) PreviewPrivateStyle(privateStyle);
                    else PreviewPublicStyle(choice.Public!);
                };
                checks.Add((choice, check));
                // Exceptions from a selection change are swallowed only once the view is no longer
                // active.
                check.IsCheckedChanged += (sender, _) => { try { UpdateSelection(); } catch when (!Active) { } };
                Grid row = new() { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 8 }; row.Children.Add(check);
                Grid.SetColumn(name, 1); row.Children.Add(name); rows.Children.Add(row);
            }
            // With nothing to list, a hint to finish analysing styles in the library is shown
            // instead.
            if (choices.Length == 0) rows.Children.Add(Text("还没有整组分析完成的风格，请先到风格库提取全部参考照片。", 14, "#F2F3F5"));
            // 确认时用到的性别/模型/参考资料来源，在点击"选用"当下冻结。
            LibraryStyleChoice[] selected = [];
            var frozenGender = "";
            LibraryModel? frozenModel = null;
            string[] frozenSources = [];
            cancel.Click += (_, _) => win.Close(false);
            // Confirm re-reads the checked styles and freezes gender, styling model and a copy of
            // the primary sources at click time; the later checks compare against these values.
            use.Click += (_, _) =>
            {
                selected = [.. checks.Where(item => item.Check.IsChecked == true).Select(item => item.Choice)];
                if (selected.Length == 0) return;
                frozenGender = Gender; frozenModel = stylingModel; frozenSources = [.. primarySources];
                win.Close(true);
            };

            Grid dialog = new() { RowDefinitions = new("Auto,*,Auto"), Margin = new(24) };
            dialog.Children.Add(Text("多选自定义风格", 24, "#F2F3F5"));
            outerScroll = new() { Name = "GarmentLibraryStylesScroll", Content = Column(count,
                new ScrollViewer { Content = rows, Height = 170 }, previewScroll, summary, error, Text("选用不扣费。确认后将勾选风格带入当前商品，再设置张数、确认费用并生成搭配图。", 13, "#F2F3F5")), Margin = new(0, 16) };
            Grid.SetRow(outerScroll, 1); dialog.Children.Add(outerScroll);
            outerScroll.ScrollChanged += (_, _) => ScheduleProtectedPreviewImages(); outerScroll.LayoutUpdated += (_, _) => ScheduleProtectedPreviewImages();
            var buttons = Row(cancel, use); buttons.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetRow(buttons, 2); dialog.Children.Add(buttons);
            win.Content = dialog;
            refreshTimer.Tick += (_, _) => ScheduleProtectedPreviewImages();
            // Closing by any route marks the dialog closed and cancels preview work still running.
            win.Closed += (_, _) => { closed = true; previewLifetime.Cancel(); };
            dialogs.Add(win);
            try
            {
                EnsureCurrent();
                if (choices.Length != 0)
                {
                    // The first listed style is previewed automatically when the dialog opens.
                    if (choices[0].Private is { } first) PreviewPrivateStyle(first);
                    else PreviewPublicStyle(choices[0].Public!);
                }
                refreshTimer.Start();
                await win.ShowDialog(owner);
            }
            finally
            {
                // Teardown stops the timer, marks the dialog closed, cancels previews and frees
                // bitmaps before waiting, so no new image is attached after this point.
                refreshTimer.Stop(); closed = true; var version = unchecked(previewVersion + 1); previewVersion = version; previewLifetime.Cancel(); ReleasePreviewBitmaps(); dialogs.Remove(win);
                // Even if a preview download faulted, the inner finally still awaits every
                // protected pass and only then disposes the scopes, so no running task holds a
                // disposed token.
                try { await Task.WhenAll(previewTasks); }
                finally
                {
                    try { await Task.WhenAll(protectedTasks.ToArray()); } catch { }
                    foreach (var scope in previewScopes) scope.Dispose();
                }
            }
            EnsureCurrent();
            // Cancelling or closing the dialog without confirming leaves the selection empty and
            // ends here.
            if (selected.Length == 0) return;

            // The flag makes reopening the picker return at once while styles are being applied.
            generationPreparing = true;
            try {
                EnsureFrozenState();
                // With no reference sources frozen, ConfirmReferences is awaited first; a failure
                // after the garment, view, gender, model or sources changed becomes a
                // cancellation, and a cancellation not caused by the view's lifetime becomes a
                // TimeoutException with a retry message.
                if (frozenSources.Length == 0)
                {
                    try { await ConfirmReferences(); }
                    catch (Exception) when (!FrozenConfirmationValid() || Gender != frozenGender || stylingModel != frozenModel
                        || !primarySources.SequenceEqual(frozenSources)) {
                        throw new OperationCanceledException();
                    }
                    catch (OperationCanceledException looksLikeTimeout) when (!lifetime.IsCancellationRequested
                        && (looksLikeTimeout.CancellationToken.IsCancellationRequested
                        || looksLikeTimeout.InnerException is TimeoutException)) {
                        throw new TimeoutException("参考资料准备超时，未收到确认。请先检查商品参考资料，再主动重试。", looksLikeTimeout);
                    }
                    // After confirming, the catalog, gender and model are checked again and the
                    // newly confirmed sources are frozen.
                    CheckCatalog(id, revision, catalog);
                    if (Gender != frozenGender || stylingModel != frozenModel) throw new OperationCanceledException();
                    frozenSources = [.. primarySources];
                }
                EnsureFrozenState();
                if (frozenSources.Length == 0) throw new InvalidOperationException("请先确认当前商品参考资料。");
                // applied collects distinct record ids, names holds the display name of the first
                // style yielding each id, and failed collects per-style messages.
                HashSet<string> applied = []; List<string> names = []; List<string> failed = [];
                foreach (var choice in selected)
                {
                    EnsureFrozenState();
                    // A single style's failure is recorded and the loop continues; if the frozen
                    // state changed meanwhile, the whole operation aborts as a cancellation, and
                    // any other cancellation is reported as an unconfirmed timeout for that style.
                    try
                    {
                        // Private styles are applied by style id and public ones by public id,
                        // each call getting its own copy of the frozen sources.
                        JsonElement dict = choice.Private is { } privateStyle
                            ? await client.ApplyGroupToGarmentAsync(privateStyle.StyleId, id, [.. frozenSources], frozenGender, lifetime.Token)
                            : await client.ApplyPublicGroupToGarmentAsync(choice.Public!.PublicId, id, [.. frozenSources], frozenGender, lifetime.Token);
                        EnsureFrozenState();
                        var id2 = Id(dict);
                        // A response without a usable record id counts as a failure of this style.
                        if (string.IsNullOrWhiteSpace(id2)) throw new InvalidOperationException("未收到有效风格记录编号，请检查风格库后重试。");
                        // Records are added once per id, and Clone keeps the element usable
                        // independently of the document it came from.
                        if (!records.Any(r => Id(r) == id2)) records.Add(dict.Clone());
                        if (applied.Add(id2)) names.Add(choice.Name);
                    }
                    catch when (!FrozenConfirmationValid() || Gender != frozenGender || stylingModel != frozenModel
                        || !primarySources.SequenceEqual(frozenSources)) { throw new OperationCanceledException(); }
                    catch (OperationCanceledException) { failed.Add(choice.Name + "（请求超时，未收到确认，请检查后重试）"); }
                    catch (Exception ex) { failed.Add(choice.Name + "（" + ex.Message + "）"); }
                }
                EnsureFrozenState();
                // The current style selection is replaced only when at least one style was
                // applied; otherwise it stays as it was.
                if (applied.Count > 0)
                {
                    selectedStyles.Clear(); selectedStyles.UnionWith(applied);
                    selectedLibraryStyleName.Text = string.Join("、", names); ToolTip.SetTip(selectedLibraryStyleName, selectedLibraryStyleName.Text);
                    selectedLibraryStylePhoto.Source = null; selectedLibraryStylePhoto.IsVisible = false;
                    SetStyleSourceMode(true); styleBatch.SelectedIndex = 1; RenderStyleChoices(); UpdateGenerationFee();
                }
                // The status joins the success count, or a failure notice, with the list of
                // unfinished styles.
                status.Text = (applied.Count > 0 ? $"已选用 {applied.Count} 个自定义风格，可设置张数后生成搭配图。" : "选用失败。")
                    + (failed.Count > 0 ? "未完成：" + string.Join("、", failed) + " 请检查后重试。" : "");
            }
            finally { generationPreparing = false; if (Active) UpdateGenerationFee(); }

            void EnsureCurrent() => CheckCatalog(id, revision, catalog);
            // The frozen confirmation holds only while the view is active, the same garment is
            // selected and the view's lifetime is not cancelled.
            bool FrozenConfirmationValid() => Active && garment == id && !lifetime.IsCancellationRequested;
            void EnsureFrozenState()
            {
                // Sources are not compared here; the catch filters compare them separately.
                if (!FrozenConfirmationValid() || Gender != frozenGender || stylingModel != frozenModel) throw new OperationCanceledException();
            }
            void ReleasePreviewBitmaps()
            {
                // Each image's source is cleared before its bitmap is disposed.
                foreach (var (image, bitmap) in bitmaps) { image.Source = null; bitmap.Dispose(); }
                bitmaps.Clear();
            }
        }
    }
}
