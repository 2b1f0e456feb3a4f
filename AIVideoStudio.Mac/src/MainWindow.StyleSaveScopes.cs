/*
 * Holds the state objects that the garment library's dialogs and image loaders work through: one
 * loads reference thumbnails, one saves a board image to the cloud style library, one asks the
 * user to pick a value, and one lists styles with lazily loaded photo previews. Each scope keeps
 * the garment id and the revision and generation counters it was opened with, and checks them
 * again after every await. When the view has moved on, the result is dropped or the window is
 * closed, so no stale data reaches the UI. Thumbnail loads wait on a shared SemaphoreSlim, decode
 * to a fixed width, and hand each bitmap to a tracked collection that disposes it on clear or
 * close. An OperationCanceledException on a stale scope ends the work quietly, while one on a
 * current scope is shown to the user as a timeout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Collections.Concurrent;
using System.Net.Http;
using System.IO.Compression;
using System.Text.Json;
using AIVideoStudio.Core.Services;
using SkiaSharp;

namespace AIVideoStudio.Mac;
public sealed partial class MainWindow : Window
{
    private sealed partial class GarmentLibraryView
    {
        internal sealed partial class ImageLoadScope
        {
            /// <summary>
            /// Predicate over image/bitmap pairs that is true when Owned rejects the pair's Image,
            /// so callers can pick out entries to drop.
            /// </summary>
            internal bool NotOwned(KeyValuePair<Image, Bitmap> entry)
            {
                return !Owned(entry.Key);
            }

            /// <summary>
            /// Closes the window as soon as EnsureOpen signals cancellation; any other exception is
            /// not caught here.
            /// </summary>
            internal void OnStateChanged(object sender, EventArgs e)
            {
                try { EnsureOpen(); }
                catch (OperationCanceledException) { win.Close(); }
            }

            /// <summary>
            /// Loads one reference thumbnail into image and records it in images. The Owned and
            /// EnsureCurrent checks are repeated after each await and after the decode, because the
            /// dialog or the garment can change while the call is suspended.
            /// </summary>
            internal async Task LoadImageFromAsync(Image image, JsonElement asset)
            {
                // The workers and loading counts are undone in the finally block, so they stay
                // balanced on every exit path, including early returns and exceptions.
                workers++;
                loading.Add(image);
                // Marks whether the gate was actually acquired. If WaitAsync throws on
                // cancellation, the finally block must not release a slot this call never took.
                var entered = false;
                Bitmap bitmap = null;
                try
                {
                    try
                    {
                        await view.photoGate.WaitAsync(token);
                        entered = true;
                        EnsureCurrent();
                        // An image no longer owned is taken out of scheduled, so a later pass can
                        // queue it again.
                        if (!Owned(image)) { scheduled.Remove(image); return; }
                        var path = await view.Original(id, asset, token);
                        EnsureCurrent();
                        if (!Owned(image)) { scheduled.Remove(image); return; }
                        using var stream = File.OpenRead(path);
                        // Paired layouts use smaller tiles, so they decode to 160 px wide instead
                        // of 300. The smaller decode keeps memory low for thumbnails.
                        bitmap = Bitmap.DecodeToWidth(stream, paired ? 160 : 300, BitmapInterpolationMode.HighQuality);
                        EnsureCurrent();
                        if (!Owned(image)) { scheduled.Remove(image); return; }
                        // Setting bitmap to null after handing it to images and the Image passes
                        // ownership on, so the finally block does not dispose a bitmap that is
                        // being displayed. If Add throws, bitmap is still set and gets disposed.
                        images.Add(image, bitmap);
                        image.Source = bitmap;
                        bitmap = null;
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception)
                    {
                        // The error text is written only while the scope is still current;
                        // otherwise the failure is dropped silently.
                        try { EnsureCurrent(); error.Text = "参考图预览暂不可用，请取消后重试。"; }
                        catch (OperationCanceledException) { }
                    }
                }
                finally
                {
                    // Disposes a bitmap that was decoded but never claimed, for example when
                    // ownership was lost after decoding.
                    bitmap?.Dispose();
                    if (entered) view.photoGate.Release();
                    workers--;
                    loading.Remove(image);
                }
            }
        }

        /// <summary>
        /// Captures one asset so its SameAsset method can serve as an Array.FindIndex predicate
        /// without a lambda.
        /// </summary>
        internal sealed class AssetLookup
        {
            public JsonElement asset;
            public ImageLoadScope loader;

            /// <summary>
            /// Returns the first position in loader.refs whose Id equals the captured asset's Id,
            /// or -1 when none matches.
            /// </summary>
            internal int IndexOfAsset()
            {
                return Array.FindIndex(loader.refs, SameAsset);
            }

            internal bool SameAsset(JsonElement candidate)
            {
                return Id(candidate) == Id(asset);
            }
        }

        /// <summary>
        /// Binds an asset and its loader so the original-file read can be passed around as a method
        /// taking only a CancellationToken.
        /// </summary>
        internal sealed class OriginalReader
        {
            public JsonElement asset;
            public ImageLoadScope loader;

            internal Task<string> ReadAsync(CancellationToken ct)
            {
                return loader.view.Original(loader.id, asset, ct);
            }
        }

        /// <summary>
        /// Backs the save-to-style-library dialog. Mode 0 creates a new style from name, and mode 1
        /// adds the board to one of destinations. operation cancels the in-flight requests when the
        /// window closes.
        /// </summary>
        internal sealed class StyleSaveScope
        {
            public GarmentLibraryView view;
            public string id;
            public JsonElement board;
            public Button sourceButton;
            public bool closed;
            public CancellationTokenSource operation;
            public long version;
            public long selection;
            public CloudStyleLibraryClient styleClient;
            public string path;
            public TextBox name;
            public TextBlock nameLabel;
            public ComboBox mode;
            public ComboBox existing;
            public TextBlock existingLabel;
            public Button save;
            public bool busy;
            public (string, string, int)[] destinations;
            public Window win;
            public Task saving;
            public StackPanel form;
            public TextBlock error;
            public string boardId;
            public Image preview;

            /// <summary>
            /// Current means all of these hold: the window is open, operation is not cancelled, and
            /// the view still shows the same garment with the same detail revision and catalog
            /// generation.
            /// </summary>
            internal bool IsCurrent()
            {
                return !closed && !operation.IsCancellationRequested && view.Active && view.garment == id && view.detailRevision == version && view.catalogGeneration == selection;
            }

            internal void EnsureCurrent()
            {
                if (!IsCurrent()) throw new OperationCanceledException();
            }

            /// <summary>
            /// Translates failures from read. Any exception that arrives after the scope went stale
            /// becomes a plain cancellation. A cancellation while still current is reported as a
            /// TimeoutException with a user-facing message. Other exceptions on a current scope
            /// propagate unchanged.
            /// </summary>
            internal async Task<T> ReadAsync<T>(Func<Task<T>> read)
            {
                try
                {
                    return await read();
                }
                catch (Exception) when (!IsCurrent())
                {
                    throw new OperationCanceledException();
                }
                catch (OperationCanceledException e) when (IsCurrent())
                {
                    throw new TimeoutException("读取风格库超时，请检查连接后重试。", e);
                }
            }

            internal Task<List<StyleLibraryStyle>> ListStylesAsync()
            {
                return styleClient.ListAsync(operation.Token);
            }

            internal Task<string> ReadBoardAsync()
            {
                return view.Original(id, board, operation.Token);
            }

            internal IReadOnlyList<ImagePreviewEntry> PreviewEntries()
            {
                return new[] { ImagePreviewEntry.Local(path) };
            }

            internal void UpdateState()
            {
                name.IsVisible = nameLabel.IsVisible = mode.SelectedIndex == 0;
                existing.IsVisible = existingLabel.IsVisible = mode.SelectedIndex == 1;
                // Save is enabled only when the scope is current and not busy. A new name must be
                // non-blank and at most 100 characters after trimming (for example "  Summer  "
                // counts as 6). An existing choice must index into destinations.
                save.IsEnabled = IsCurrent() && !busy && (mode.SelectedIndex == 0
                    ? !string.IsNullOrWhiteSpace(name.Text) && name.Text.Trim().Length <= 100
                    : existing.SelectedIndex >= 0 && existing.SelectedIndex < destinations.Length);
            }

            internal void OnModeChanged(object sender, SelectionChangedEventArgs e)
            {
                UpdateState();
            }

            internal void OnNameChanged(object sender, TextChangedEventArgs e)
            {
                UpdateState();
            }

            internal void OnExistingChanged(object sender, SelectionChangedEventArgs e)
            {
                UpdateState();
            }

            internal void OnCancel(object sender, RoutedEventArgs e)
            {
                win.Close();
            }

            /// <summary>
            /// The busy check prevents a second concurrent import. The task is kept in saving, and
            /// SaveAsync handles its own failures.
            /// </summary>
            internal void OnSave(object sender, RoutedEventArgs e)
            {
                if (busy || !save.IsEnabled || !IsCurrent()) return;
                saving = SaveAsync();
            }

            /// <summary>
            /// Exactly one of styleId and newName is set before the import. The form stays locked
            /// until the finally block decides whether the dialog is still alive.
            /// </summary>
            internal async Task SaveAsync()
            {
                EnsureCurrent();
                string styleId = null;
                string newName = null;
                if (mode.SelectedIndex == 0)
                {
                    ValidateName(name.Text, 100);
                    newName = name.Text.Trim();
                }
                else
                {
                    // A selection outside destinations returns before any state is touched, so
                    // busy never gets stuck.
                    if (existing.SelectedIndex < 0 || existing.SelectedIndex >= destinations.Length) return;
                    styleId = destinations[existing.SelectedIndex].Item1;
                }
                busy = true;
                form.IsEnabled = false;
                save.IsEnabled = false;
                error.Text = "";
                save.Content = "正在保存…";
                try
                {
                    EnsureCurrent();
                    // Every ImportBoardAsync call receives operation.Token, so closing the window
                    // cancels the request.
                    var style = await styleClient.ImportBoardAsync(id, boardId, styleId, newName, operation.Token);
                    EnsureCurrent();
                    sourceButton.Content = "★ 已存入风格库";
                    ToolTip.SetTip(sourceButton, "已保存到风格库「" + style.Name + "」");
                    view.status.Text = "已保存到风格库「" + style.Name + "」。可前往提取风格，分析后用于新款。";
                    // Closing sets closed through OnClosed, after which IsCurrent is false and the
                    // finally block skips restoring the form.
                    win.Close();
                }
                catch (OperationCanceledException)
                {
                    // A cancellation while still current means no reply arrived, but the import
                    // may have finished on the server. The message therefore asks the user to
                    // check the library before retrying.
                    if (!IsCurrent()) { win.Close(); return; }
                    error.Text = "请求超时，未收到保存确认。请先检查风格库，再决定是否重试。";
                }
                catch (Exception e)
                {
                    if (IsCurrent()) { error.Text = e.Message + " 请检查连接后重试。"; return; }
                    win.Close();
                }
                finally
                {
                    busy = false;
                    // The form is restored only if the dialog is still current, so controls of a
                    // closed or superseded window are left alone.
                    if (IsCurrent())
                    {
                        form.IsEnabled = true;
                        save.Content = "保存到风格库";
                        UpdateState();
                    }
                }
            }

            /// <summary>
            /// Cancelling operation aborts a pending list, read or import. Clearing the preview
            /// releases the image it displayed.
            /// </summary>
            internal void OnClosed(object sender, EventArgs e)
            {
                closed = true;
                operation.Cancel();
                preview.Source = null;
            }
        }

        /// <summary>
        /// Backs a small choice dialog. chosen stays null unless a choice button runs while the
        /// dialog is still open and current.
        /// </summary>
        internal sealed class ChoiceDialogScope
        {
            public GarmentLibraryView view;
            public string id;
            public long version;
            public long selection;
            public ComboBox mode;
            public bool closed;
            public string chosen;
            public Window win;

            /// <summary>
            /// Beyond the catalog check, the view must still hold this very pairMode ComboBox
            /// instance, compared by reference; a rebuilt control counts as stale.
            /// </summary>
            internal void EnsureCurrent()
            {
                view.CheckCatalog(id, version, selection);
                if (!ReferenceEquals(view.pairMode, mode)) throw new OperationCanceledException();
            }

            internal void EnsureOpen()
            {
                EnsureCurrent();
                if (closed) throw new OperationCanceledException();
            }

            /// <summary>
            /// The button's action checks EnsureOpen first, so a click that arrives after the
            /// dialog went stale records nothing.
            /// </summary>
            internal Button ChoiceButton(string name, string label, string value)
            {
                return view.Action(name, label, () =>
                {
                    EnsureOpen();
                    chosen = value;
                    win.Close();
                    return Task.CompletedTask;
                });
            }

            internal void OnClosed(object sender, EventArgs e)
            {
                closed = true;
            }

            /// <summary>
            /// Unlike the choice buttons, this uses EnsureCurrent, because a closed window needs no
            /// closing.
            /// </summary>
            internal void OnStateChanged(object sender, EventArgs e)
            {
                try { EnsureCurrent(); }
                catch (OperationCanceledException) { win.Close(); }
            }
        }

        internal sealed partial class StylePickerScope
        {
            public GarmentLibraryView view;
            public string id;
            public long revision;
            public long catalog;
            public CloudStyleLibraryClient stylesClient;
            public bool isAdmin;
            public List<(Image, Bitmap)> bitmaps;
            public WrapPanel images;
            public HashSet<Image> scheduled;
            public bool closed;
            public int previewVersion;
            public ScrollViewer outerScroll;
            public ScrollViewer previewScroll;
            public SemaphoreSlim gate;
            public TextBlock error;
            public CancellationTokenSource previewScope;
            public CancellationTokenSource previewLifetime;
            public List<CancellationTokenSource> previewScopes;
            public StyleLibraryStyle previewStyle;
            public TextBlock summary;
            public List<Task> previewTasks;
            public TextBlock count;
            public Button confirm;
            public Window win;
            public string frozenGender;
            public LibraryModel frozenModel;
            public string[] frozenSources;

            /// <summary>
            /// Unlike StyleSaveScope, this check ignores closed, so callers that care also test
            /// closed themselves.
            /// </summary>
            internal bool IsCurrent()
            {
                return view.Active && view.garment == id && view.detailRevision == revision && view.catalogGeneration == catalog;
            }

            internal void EnsureCurrent()
            {
                if (!IsCurrent()) throw new OperationCanceledException();
            }

            /// <summary>
            /// The result is checked with EnsureCurrent after read. A stale result therefore turns
            /// into a cancellation through the first filter. Any cancellation while current is
            /// reported as a timeout.
            /// </summary>
            internal async Task<T> ReadAsync<T>(Func<Task<T>> read)
            {
                try
                {
                    var result = await read();
                    EnsureCurrent();
                    return result;
                }
                catch (Exception) when (!IsCurrent())
                {
                    throw new OperationCanceledException();
                }
                catch (OperationCanceledException e)
                {
                    throw new TimeoutException("读取风格库超时，请检查连接后重试。", e);
                }
            }

            internal Task<List<StyleLibraryStyle>> ListStylesAsync()
            {
                // Listing uses the view's lifetime token, not previewLifetime, so closing the
                // picker does not cancel it.
                return stylesClient.ListAsync(view.lifetime.Token);
            }

            internal Task<List<PublicStyle>> ListPublicStylesAsync()
            {
                return isAdmin ? stylesClient.PublicManageAsync(view.lifetime.Token) : stylesClient.PublicListAsync(view.lifetime.Token);
            }

            /// <summary>
            /// Each Image's Source is cleared before its bitmap is disposed, so no control keeps
            /// rendering a disposed bitmap. scheduled is emptied so the next style can schedule
            /// fresh loads.
            /// </summary>
            internal void ClearPreview()
            {
                foreach (var (image, bitmap) in bitmaps)
                {
                    image.Source = null;
                    bitmap.Dispose();
                }
                bitmaps.Clear();
                images.Children.Clear();
                scheduled.Clear();
            }

            internal bool IsPreviewCurrent(int version)
            {
                return !closed && IsCurrent() && version == previewVersion;
            }

            /// <summary>
            /// An image counts as visible only inside its Border and only when that Border lies
            /// within both the preview scroller and the outer scroller.
            /// </summary>
            internal bool IsImageVisible(Image image)
            {
                return image.Parent is Border border && outerScroll != null
                    && IsWithinViewport(border, previewScroll) && IsWithinViewport(border, outerScroll);
            }

            /// <summary>
            /// Loads one style photo at most once per scheduling. The version is checked against
            /// previewVersion at each step, so loads started for a previously shown style are
            /// discarded.
            /// </summary>
            internal async Task LoadPhotoAsync(StyleLibraryStyle style, StyleLibraryPhoto photo, Image image, int version, CancellationToken token)
            {
                var entered = false;
                try
                {
                    await gate.WaitAsync(token);
                    entered = true;
                    if (!IsPreviewCurrent(version)) return;
                    // Skips the download for an image scrolled out of view while waiting for the
                    // gate, and frees its scheduled slot so it can load on a later scroll.
                    if (!IsImageVisible(image)) { scheduled.Remove(image); return; }
                    var path = await stylesClient.PhotoAsync(style.StyleId, photo, true, token);
                    if (!IsPreviewCurrent(version) || token.IsCancellationRequested) return;
                    using var stream = File.OpenRead(path);
                    var bitmap = Bitmap.DecodeToWidth(stream, 160, BitmapInterpolationMode.HighQuality);
                    // Visibility is rechecked after decoding. A bitmap decoded for an image that
                    // has since scrolled away is disposed rather than kept.
                    if (!IsPreviewCurrent(version) || !IsImageVisible(image))
                    {
                        bitmap.Dispose();
                        scheduled.Remove(image);
                        return;
                    }
                    bitmaps.Add((image, bitmap));
                    image.Source = bitmap;
                }
                catch (OperationCanceledException)
                {
                    // No message is shown when the token was cancelled, because that means the
                    // preview was replaced or closed. A cancellation on a live token is treated as
                    // a timeout.
                    if (IsPreviewCurrent(version) && !token.IsCancellationRequested) error.Text = "读取参考图预览超时，请检查连接后重试。";
                }
                catch (Exception)
                {
                    if (IsPreviewCurrent(version)) error.Text = "参考图预览暂不可用，请检查连接后重试。";
                }
                finally
                {
                    if (entered) gate.Release();
                }
            }

            /// <summary>
            /// Replaces the preview with a library style. The tiles are built empty here, and
            /// LoadVisiblePhotos fills those that are on screen once layout is valid.
            /// </summary>
            internal void ShowStyle(StyleLibraryStyle style)
            {
                var scope = new StylePreviewScope { picker = this, style = style };
                if (closed || !IsCurrent()) return;
                // Raising previewVersion makes every in-flight LoadPhotoAsync for the old style
                // fail its IsPreviewCurrent check.
                scope.version = ++previewVersion;
                previewScope?.Cancel();
                // The new scope is linked to previewLifetime, so closing the picker also cancels
                // it. Every scope is kept in previewScopes.
                previewScope = CancellationTokenSource.CreateLinkedTokenSource(previewLifetime.Token);
                previewScopes.Add(previewScope);
                ClearPreview();
                error.Text = "";
                previewStyle = scope.style;
                summary.Text = S(scope.style.Analysis, "summary");
                previewScroll.Offset = default;
                // At most 20 photos are shown. Each sits in an 80×106 Border, which IsImageVisible
                // and LoadVisiblePhotos rely on.
                foreach (var photo in scope.style.Photos.Take(20))
                {
                    var photoScope = new StylePhotoScope { preview = scope, photo = photo };
                    var image = new Image { Name = "GarmentLibraryStylePhoto-" + photoScope.photo.PhotoId, Width = 80, Height = 106, Stretch = Stretch.Uniform };
                    view.owner.AttachImagePreview(image, scope.Entries, scope.IsShown, photoScope.Index);
                    images.Children.Add(new Border { Width = 80, Height = 106, Child = image });
                }
            }

            /// <summary>
            /// Shows a public style from background, cover and, for admins only, reference images,
            /// each added only when present.
            /// </summary>
            internal void ShowPublicStyle(PublicStyle style)
            {
                var scope = new PublicStylePreviewScope { picker = this, style = style };
                if (closed || !IsCurrent()) return;
                scope.version = ++previewVersion;
                previewScope?.Cancel();
                previewScope = CancellationTokenSource.CreateLinkedTokenSource(previewLifetime.Token);
                previewScopes.Add(previewScope);
                scope.token = previewScope.Token;
                ClearPreview();
                // previewStyle is null for public styles, so LoadVisiblePhotos leaves their images
                // alone.
                previewStyle = null;
                summary.Text = scope.style.Summary;
                error.Text = "";
                previewScroll.Offset = default;
                if (scope.style.Background != null) scope.AddImage("GarmentLibraryPublicBackground", scope.ReadBackgroundPreview, scope.ReadBackgroundOriginal);
                if (scope.style.Cover != null) scope.AddImage("GarmentLibraryPublicCover", scope.ReadCoverPreview, scope.ReadCoverOriginal);
                if (isAdmin && scope.style.Reference != null) scope.AddImage("GarmentLibraryPublicReference", scope.ReadReferencePreview, scope.ReadReferenceOriginal);
            }

            /// <summary>
            /// Keeps only on-screen photos decoded. Bitmaps for tiles that left the viewport are
            /// released, and tiles that entered it are scheduled.
            /// </summary>
            internal void LoadVisiblePhotos()
            {
                if (closed || !IsCurrent() || previewStyle == null) return;
                var style = previewStyle;
                // Returns while the preview scroller's arrangement is invalid, because viewport
                // checks against stale layout would give wrong visibility.
                if (previewScope == null || !previewScroll.IsArrangeValid) return;
                var version = previewVersion;
                // ToArray takes a snapshot first, because bitmaps is modified inside the loop.
                // Evicted images also leave scheduled, so scrolling back reloads them.
                foreach (var entry in bitmaps.Where(x => !IsImageVisible(x.Item1)).ToArray())
                {
                    entry.Item1.Source = null;
                    entry.Item2.Dispose();
                    bitmaps.Remove(entry);
                    scheduled.Remove(entry.Item1);
                }
                // Pairs tiles with photos in the same order and with the same 20 limit that
                // ShowStyle used; Zip stops at the shorter sequence.
                foreach (var (image, photo) in images.Children.OfType<Border>().Select(border => (Image)border.Child).Zip(style.Photos.Take(20)))
                {
                    // scheduled.Add returns false for a tile already queued, so the frequent
                    // scroll and layout events never start duplicate loads.
                    if (IsImageVisible(image) && scheduled.Add(image))
                        previewTasks.Add(LoadPhotoAsync(style, photo, image, version, previewScope.Token));
                }
            }

            internal void OnPreviewScrolled(object sender, ScrollChangedEventArgs e)
            {
                LoadVisiblePhotos();
            }

            /// <summary>
            /// Layout updates fire often. They are still needed, because tiles become measurable
            /// only after layout, and the scheduled set makes repeat calls cheap.
            /// </summary>
            internal void OnPreviewLayoutUpdated(object sender, EventArgs e)
            {
                LoadVisiblePhotos();
            }

            /// <summary>
            /// Recounts the ticked boxes in checks on each change. Confirm requires at least one
            /// ticked style and a picker that is open and current.
            /// </summary>
            internal void OnCheckChanged(object sender, RoutedEventArgs e)
            {
                var selectedCount = checks.Count(x => x.Item2.IsChecked.GetValueOrDefault());
                count.Text = $"已选 {selectedCount} 个风格 · 点击名称预览，勾选可多选";
                confirm.IsEnabled = !closed && IsCurrent() && selectedCount > 0;
            }

            internal void OnCancel(object sender, RoutedEventArgs e)
            {
                win.Close();
            }

            internal void OnConfirm(object sender, RoutedEventArgs e)
            {
                if (!confirm.IsEnabled || !IsCurrent()) return;
                selected = checks.Where(x => x.Item2.IsChecked.GetValueOrDefault()).Select(x => x.Item1).ToArray();
                // Gender, model and a copied array of sources are captured at confirm time, so
                // later changes in the view do not alter what this selection is applied with.
                frozenGender = view.Gender;
                frozenModel = view.stylingModel;
                frozenSources = view.primarySources.ToArray();
                win.Close();
            }

            internal void OnOuterScrolled(object sender, ScrollChangedEventArgs e)
            {
                LoadVisiblePhotos();
            }

            internal void OnOuterLayoutUpdated(object sender, EventArgs e)
            {
                LoadVisiblePhotos();
            }

            internal void OnStateChanged(object sender, EventArgs e)
            {
                if (!IsCurrent()) win.Close();
            }

            /// <summary>
            /// Raising previewVersion and cancelling previewLifetime stops every pending photo load
            /// before ClearPreview disposes the bitmaps already shown.
            /// </summary>
            internal void OnClosed(object sender, EventArgs e)
            {
                closed = true;
                previewVersion++;
                previewLifetime.Cancel();
                ClearPreview();
            }
        }
    }
}
