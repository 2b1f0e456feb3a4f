/*
 * Loads style cards into a browser panel and applies the style the user picks to the composer.
 * LoadStylesAsync reads public styles (on a full reload only) and a 12-item page of private styles
 * through a CloudStyleLibraryClient. It then rebuilds or extends the card panel and keeps offset
 * and hasMore for the "more" button. LoadPreviewAsync fills card thumbnails one gate slot at a
 * time. ApplyStyleAsync downloads the chosen style's images, builds a PhotoStyleReference and
 * hands it to the composer. The studio session's Active flag, Lifetime token and StyleBusy flag
 * are shared by all of these, and detaching from the visual tree disposes that session.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AIVideoStudio.App;
using AIVideoStudio.App.ViewModels;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace AIVideoStudio.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>风格工作台：浏览公共/私有风格，点开即应用。</summary>
    private sealed partial class StyleStudioBrowser
    {
        public WrapPanel cards;
        /// <summary>
        /// Its count is shown as the card total and decides the empty-state message, so it is
        /// cleared together with cards.Children on a full reload.
        /// </summary>
        public readonly Dictionary<string, (StyleStudioCard Card, Button Button)> cardsByKey = new(StringComparer.Ordinal);
        public QuickStudioSession studio;
        public Button more;
        /// <summary>
        /// offset counts private styles fetched so far, not cards, and public styles never add to
        /// it; visiblePublicStyles holds the list from the last full reload.
        /// </summary>
        public bool loading; public int offset = 0; public IReadOnlyList<PublicStyle> visiblePublicStyles = Array.Empty<PublicStyle>(); public bool hasMore = true;
        public TextBlock count;
        public MainWindow window; public ComposerViewModel composer; public SemaphoreSlim previewGate; public Button refresh; public TextBlock status; public bool infoOpen;
        /// <summary>
        /// With append false it restarts at offset 0 and re-reads public styles; with append true
        /// it asks for the private page at the current offset. It returns at once while the session
        /// is inactive, a load is running, or a style is being applied, so repeated clicks cannot
        /// overlap.
        /// </summary>
        internal async Task LoadStylesAsync(bool append)
        {
            if (!studio.Active || loading || studio.StyleBusy) return;
            loading = true; UpdateControls();
            try
            {
                // Without a token it shows a sign-in prompt and returns; the finally block still
                // clears loading.
                var token = AIVideoStudio.App.Services.Settings!.CloudAccountToken;
                if (string.IsNullOrWhiteSpace(token))
                {
                    ShowStatus("登录后可选择风格。登录入口在左下角账户菜单。");
                    return;
                }
                ShowStatus(append ? "正在读取下一页…" : "正在加载风格…");
                // One client is made per load and passed to every card, so previews and applying a
                // style use the same cache directory.
                var client = new CloudStyleLibraryClient(AIVideoStudio.App.Services.HttpClient, ModelBaseUrl, token!, Path.Combine(AppPaths.RootDirectory, "style-library-cache"));
                IReadOnlyList<PublicStyle> publics = [];
                string? publicError = null;
                // Public styles are read only on a full reload, and a failure there is kept in
                // publicError so the private page still loads and shows.
                if (!append)
                {
                    try
                    {
                        // Admins read the manage listing, other users the public listing.
                        var isAdmin = AIVideoStudio.Core.Services.CloudAdmin.IsSignedInAsAdmin(AIVideoStudio.App.Services.Settings);
                        publics = isAdmin
                            ? await client.PublicManageAsync(studio.Lifetime.Token)
                            : await client.PublicListAsync(studio.Lifetime.Token);
                        if (isAdmin)
                        {
                            // For admins, entries without a source creation time but with a source
                            // style id are looked up; Distinct makes each private style fetched
                            // once, and the lookups run concurrently.
                            var missingTimes = publics.Where(style => style.SourceCreatedAt <= 0 && !string.IsNullOrWhiteSpace(style.SourceStyleId)).Select(style => style.SourceStyleId).Distinct(StringComparer.Ordinal).ToArray();
                            var times = (await Task.WhenAll(missingTimes.Select(async id =>
                            {
                                // A failed lookup yields 0 and is dropped by the filter below,
                                // while cancellation still propagates.
                                try { var private_ = await client.GetAsync(id, studio.Lifetime.Token); return (Id: id, CreatedAt: private_.CreatedAt); }
                                catch (OperationCanceledException) { throw; }
                                catch { return (Id: id, CreatedAt: 0L); }
                            }))).Where(item => item.CreatedAt > 0).ToDictionary(item => item.Id, item => item.CreatedAt, StringComparer.Ordinal);
                            // An entry with SourceCreatedAt 0 and SourceStyleId "a", where the
                            // lookup returned 1700, becomes a copy with SourceCreatedAt 1700;
                            // entries whose lookup failed keep 0.
                            publics = publics.Select(style => style.SourceCreatedAt <= 0 && style.SourceStyleId is string id && times.TryGetValue(id, out var created)
                                ? style with { SourceCreatedAt = created } : style).ToArray();
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { publicError = "公共风格读取失败，点刷新重试：" + ex.Message; }
                }
                // A page of 12 private styles, from offset 0 on a full reload.
                var page = await client.PageAsync(12, append ? offset : 0, studio.Lifetime.Token);
                // The session may have ended during the awaits; returning here leaves the panel as
                // it was.
                if (!studio.Active) return;
                // Clearing happens only after both reads succeeded, so a failed reload keeps the
                // old cards on screen.
                if (!append) { cards.Children.Clear(); cardsByKey.Clear(); offset = 0; }
                if (!append)
                    visiblePublicStyles = publics.Where(item => item.WithdrawnAt == 0).ToArray();

                // Newest first by source creation time, falling back to PublishedAt when that is
                // unknown: a style with source time 0 and PublishedAt 50 sorts after one with
                // source time 80.
                foreach (var style in visiblePublicStyles.OrderByDescending(x => x.SourceCreatedAt > 0 ? x.SourceCreatedAt : x.PublishedAt))
                    AddCard(new StyleStudioCard(null, style), client);
                // Private cards follow the public ones; VisiblePrivateStyles picks them from the
                // page, the visible public list and the admin flag.
                foreach (var style in MainWindow.VisiblePrivateStyles(page.Styles, visiblePublicStyles, AIVideoStudio.Core.Services.CloudAdmin.IsSignedInAsAdmin(AIVideoStudio.App.Services.Settings)))
                    AddCard(new StyleStudioCard(style, null), client);

                // offset advances by the styles fetched, not the cards added, so with 12 fetched
                // and 3 not shown the next page still starts 12 further on.
                offset += page.Styles.Count; hasMore = page.HasMore; more.IsVisible = hasMore;
                count.Text = cardsByKey.Count.ToString();
                // A public read error takes priority; otherwise an empty panel gets a message that
                // depends on hasMore, and a non-empty one clears the status.
                ShowStatus(publicError ?? (cardsByKey.Count == 0 ? (hasMore ? "这一页的风格尚未就绪，可以继续加载。" : "还没有可用风格，可到风格库创建。") : ""));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ShowStatus("风格读取失败，点刷新重试：" + ex.Message); }
            finally { loading = false; UpdateControls(); }
        }
        /// <summary>
        /// These async void handlers rely on LoadStylesAsync catching its own exceptions.
        /// </summary>
        internal async void OnRefreshClicked(object? a, Avalonia.Interactivity.RoutedEventArgs b) => await LoadStylesAsync(false);
        internal async void OnMoreClicked(object? a, Avalonia.Interactivity.RoutedEventArgs b) => await LoadStylesAsync(true);
        /// <summary>
        /// Each attach to the visual tree triggers a full reload.
        /// </summary>
        internal async void OnAttachedToVisualTree(object? a, VisualTreeAttachmentEventArgs b) => await LoadStylesAsync(false);
        internal void OnDetachedFromVisualTree(object? a, VisualTreeAttachmentEventArgs b)
        {
            // The handler is removed before Dispose so UpdateControls is no longer called for this
            // session.
            studio.Changed -= UpdateControls;
            studio.Dispose();
        }
        internal async void OnKeyDown(object? a, KeyEventArgs e)
        {
            // KeyModifiers is compared with ==, so only Cmd+Enter with no other modifier submits.
            if (e.KeyModifiers == KeyModifiers.Meta && e.Key == Key.Enter) { e.Handled = true; await window.Safe(() => studio.Submit()); }
        }
        internal async Task LoadPreviewAsync(StyleStudioCard card, CloudStyleLibraryClient client, ContentControl target)
        {
            try
            {
                // Waiting with the Lifetime token lets a cancelled session skip the wait; Release
                // sits in the inner finally so it only runs after the slot was taken.
                await previewGate.WaitAsync(studio.Lifetime.Token);
                try
                {
                    if (!studio.Active) return;
                    string hash;
                    if (card.Public is { } publicStyle)
                    {
                        hash = await LoadPublicStylePreviewAsync(client, publicStyle, true, studio.Lifetime.Token);
                    }
                    else
                    {
                        // Private previews try the cover, then the background, then the primary
                        // hero photo, each only while the hash is still empty.
                        var privateStyle = card.Private!;
                        hash = "";
                        if (privateStyle.Cover is { Sha256.Length: > 0 } privateCover)
                        {
                            // Cover and background failures are logged and fall through to the
                            // next source, while a hero failure reaches the outer catch.
                            try { hash = await client.CoverThumbnailAsync(privateStyle.StyleId, privateCover, studio.Lifetime.Token); }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex) { AIVideoStudio.App.Services.Logger.Write("风格封面缩略图读取失败（" + privateStyle.Name + "）：" + ex.Message); }
                        }
                        if (string.IsNullOrWhiteSpace(hash) && privateStyle.Background is { Sha256.Length: > 0 } privateBackground)
                        {
                            try { hash = await client.BackgroundThumbnailAsync(privateStyle.StyleId, privateBackground, studio.Lifetime.Token); }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception ex) { AIVideoStudio.App.Services.Logger.Write("风格背景缩略图读取失败（" + privateStyle.Name + "）：" + ex.Message); }
                        }
                        if (string.IsNullOrWhiteSpace(hash) && StyleHeroPhoto.Primary(privateStyle) is { } privateHero)
                            hash = await client.ThumbnailAsync(privateStyle.StyleId, privateHero, studio.Lifetime.Token);
                    }
                    if (studio.Active) target.Content = window.PhotoPreview(hash, 600);
                }
                finally { previewGate.Release(); }
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                // Any non-cancellation failure replaces the preview with placeholder text.
                if (studio.Active) target.Content = Text("封面暂不可用", 11, "#B2B9C9");
            }
        }
        internal async Task ApplyStyleAsync(StyleStudioCard card, CloudStyleLibraryClient client)
        {
            // Nothing happens when the session is not editable or the card is already the selected
            // style.
            if (!studio.Editable)
                return;
            if (card.Key == studio.StyleKey)
                return;
            // StyleBusy makes LoadStylesAsync refuse to run while a style is applied; finally
            // clears it and notifies again.
            studio.StyleBusy = true; studio.Notify();
            ShowStatus($"正在准备「{card.Title}」…");
            try
            {
                PhotoStyleReference reference;
                IReadOnlyList<string> photoPaths;
                IReadOnlyList<string>? coverPaths = null;
                if (card.Public is { } publicStyle)
                {
                    // A public style supplies one full-size reference image plus its cover path.
                    var path = await client.PublicReferenceAsync(publicStyle, thumbnail: false, studio.Lifetime.Token);
                    photoPaths = new[] { path };
                    coverPaths = new[] { await client.PublicCoverAsync(publicStyle, true, studio.Lifetime.Token) };
                    var metadata = JsonSerializer.SerializeToElement(new { shot_brief = publicStyle.Summary, subject_photo_uploaded = true });
                    reference = PhotoStyleReference.Capture(publicStyle.PublicId, publicStyle.DisplayTitle, metadata, publicStyle.Summary) with
                    {
                        IsPublic = true, BodyMetrics = publicStyle.BodyProfile?.ToMetrics()
                    };
                }
                else
                {
                    var privateStyle = card.Private!;
                    var isolatedDirectory = Path.Combine(AppPaths.JobsDirectory, "style-reference-isolated");
                    var paths = new List<string>();
                    // Up to 20 photos are downloaded one after another in StyleHeroPhoto.Ordered
                    // order.
                    var orderedPhotos = StyleHeroPhoto.Ordered(privateStyle).Take(20);
                    foreach (var photo in orderedPhotos)
                        paths.Add(await client.PhotoAsync(privateStyle.StyleId, photo, refresh: false, studio.Lifetime.Token));

                    photoPaths = paths.Select(path =>
                    {
                        // Each photo is copied to a new GUID-named file in the jobs directory with
                        // its extension kept, so the composer gets its own copies rather than the
                        // cache paths.
                        var safe = Path.Combine(isolatedDirectory,
                            Guid.NewGuid().ToString("N") + Path.GetExtension(path));
                        Directory.CreateDirectory(Path.GetDirectoryName(safe)!);
                        File.Copy(path, safe, overwrite: false);
                        return safe;
                    }).ToList();
                    reference = PhotoStyleReference.Capture(
                        privateStyle.StyleId,
                        privateStyle.Name,
                        privateStyle.Analysis,
                        privateStyle.Summary,
                        StyleHeroPhoto.Ordered(privateStyle)) with
                    {
                        BodyMetrics = privateStyle.BodyProfile?.ToMetrics(),
                        Companions = privateStyle.LinkedItems,
                        StyleBrief = StyleLightweightPresentation.Current(privateStyle) is { } summary
                            ? StylePhotoBrief.From(summary.Analysis)
                            : null
                    };
                }
                if (studio.Active)
                {
                    // An empty list or any unreadable path throws, which the catch below turns
                    // into an apply-failure status without touching the composer.
                    if (photoPaths.Count == 0 || ComposerViewModel.SplitReadable(photoPaths).readable.Count != photoPaths.Count)
                        throw new IOException("风格参考图无法完整读取，请刷新后重试。");
                    composer.SelectPhotoStyle(reference, photoPaths, coverPaths?.FirstOrDefault());
                    // 本次只替换风格身份图集；背景在「切换背景」里单选（那里的 × 只针对背景生效）。
                    composer.ActiveStyleShootSelection =
                        (card.Public is { } spub
                            ? StyleShootSelection.Of(spub, null, null)
                            : StyleShootSelection.Of(card.Private!, null, null) with
                                { Backgrounds = StyleBackgroundBatch.BackgroundsFor(card.Private!).Where(item => MainWindow.VisibleBackground(item)).ToArray() });
                    // The session records the new key only after the composer holds the style,
                    // then MatchModel runs for the card.
                    studio.SetStyle(card.Key);
                    await studio.MatchModel(card);
                    if (studio.Active) ShowStatus("");
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ShowStatus("风格应用失败，可重新选择：" + ex.Message); }
            finally { studio.StyleBusy = false; studio.Notify(); }
        }
    }

    // A style background is offered only with a stored image, as the background pickers drop the
    // others (MainWindow.PhotoBatchSession.cs, MainWindow.PhotoStyleGallery.cs: backgrounds without a hash are dropped).
    private static bool VisibleBackground(StyleBackground item) => !string.IsNullOrWhiteSpace(item.Sha256);
}
