/*
 * Prepares the images and text a style shoot uses, from either a published public style snapshot
 * or a private style, as picked in the caller's selection. Each public entry point checks
 * cancellation and calls the injected ownership callback before and after its core work. The core
 * work downloads reference, background, cover, body, phone and action-evidence images through the
 * cloud client, and reads makeup from the local makeup store. Public styles go through public
 * catalog routes and may consult their source style; private styles are refreshed, then a hero
 * photo is chosen. Most download failures are logged and replaced by a fallback, while
 * cancellation is rethrown.
 */
using static AIVideoStudio.App.Services;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;

namespace AIVideoStudio.Mac;

public sealed class StyleShootPreparation
{
    /// <summary>
    /// Makeup snapshots are looked up here by private style id, source style id or public id, and
    /// synced from the cloud for private and source styles.
    /// </summary>
    private readonly StyleMakeupStore _makeupStore;
    /// <summary>
    /// Root folder; prepared references are written under its cache/style-reference-face-blur
    /// subfolder.
    /// </summary>
    private readonly string _workspaceDirectory;
    /// <summary>
    /// Invoked at the start and end of both public methods, and forwarded as the callback of each
    /// makeup sync.
    /// </summary>
    private readonly Action _ownership;
    /// <summary>
    /// Chooses PublicManageAsync over PublicListAsync when a public snapshot without grooming is
    /// re-read from the catalog.
    /// </summary>
    private readonly bool _admin;

    public StyleShootPreparation(StyleMakeupStore makeupStore, string workspaceDirectory, Action ownership, bool admin)
    {
        _makeupStore = makeupStore;
        _workspaceDirectory = workspaceDirectory;
        _ownership = ownership;
        _admin = admin;
    }

    /// <summary>
    /// If the callback or the cancellation check throws after the core work has finished, the
    /// resolved reference is dropped and the exception reaches the caller instead.
    /// </summary>
    public async Task<StyleShootReference> ResolveAsync(
        CloudStyleLibraryClient client, StyleShootSelection selection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        _ownership();
        var reference = await ResolveCoreAsync(client, selection, token);
        token.ThrowIfCancellationRequested();
        _ownership();
        return reference;
    }

    /// <summary>只读取当前风格的妆发快照，不解析拍摄参考、摘要或工作区。</summary>
    public async Task<StyleMakeupAsset?> ResolveSavedMakeupAsync(
        CloudStyleLibraryClient client, StyleShootSelection selection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        _ownership();
        // Reads makeup only, so nothing is prepared under the workspace and no images besides the
        // grooming board are downloaded.
        var asset = await ResolveSavedMakeupCoreAsync(client, selection, token);
        token.ThrowIfCancellationRequested();
        _ownership();
        return asset;
    }

    /// <summary>只读取私有/公共风格的妆发快照。</summary>
    private async Task<StyleMakeupAsset?> ResolveSavedMakeupCoreAsync(
        CloudStyleLibraryClient client, StyleShootSelection selection, CancellationToken ct)
    {
        // For a private style the store entry is returned even when the sync fails, so a stale
        // local copy, or null, still comes back.
        if (selection.Private is { } privateStyle)
        {
            try { await _makeupStore.SyncAsync(client, privateStyle, ct, () => _ownership()); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { Logger.Write($"模特妆发：来源私有风格同步失败：{exception.Message}"); }
            return _makeupStore.Get(privateStyle.StyleId);
        }

        // A selection carrying neither a private nor a public snapshot has no makeup to offer.
        if (selection.Public is not { } style) return null;

        // Fallback order: the snapshot's own grooming board, then the source style's grooming
        // downloaded under the public id, then the local entry for the source style id, then the
        // local entry for the public id. A hash counts only when it is 64 characters long, the
        // length of a hex SHA-256.
        if (style.Grooming is { Sha256.Length: 64 } copiedGrooming)
        {
            try
            {
                var path = await client.PublicGroomingBoardAsync(style, false, ct);
                return new StyleMakeupAsset(style.PublicId, "", "", path, copiedGrooming.Sha256, copiedGrooming.Description, "", "", false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { Logger.Write($"模特妆发：公共风格妆发下载失败：{exception.Message}"); }
        }

        StyleLibraryStyle? sourceStyle = null;
        if (!string.IsNullOrWhiteSpace(style.SourceStyleId))
        {
            // If the source style cannot be read, sourceStyle stays null and both source-based
            // steps below are skipped, leaving only the public-id lookup.
            try { sourceStyle = await client.GetAsync(style.SourceStyleId, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { Logger.Write($"模特妆发：公共风格源读取失败：{exception.Message}"); }
        }

        if (sourceStyle?.Grooming is { Sha256.Length: 64 } linkedGrooming)
        {
            try
            {
                var path = await client.PublicGroomingBoardAsync(style.PublicId, linkedGrooming.Sha256, linkedGrooming.Mime, false, ct);
                return new StyleMakeupAsset(style.PublicId, "", "", path, linkedGrooming.Sha256, linkedGrooming.Description, "", "", false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { Logger.Write($"模特妆发：来源风格妆发下载失败：{exception.Message}"); }
        }

        // A local source-style entry wins over the public-id entry, but only when the source style
        // itself was fetched.
        if (sourceStyle is not null)
        {
            var localMakeup = _makeupStore.Get(sourceStyle.StyleId);
            if (localMakeup is not null) return localMakeup;
        }

        return _makeupStore.Get(style.PublicId);
    }

    /// <summary>
    /// Null list fields become empty lists, and string.Join treats null scalar fields as empty
    /// strings. The result therefore keeps extra spaces: Summary "A" with every other field null
    /// gives "A" followed by six spaces.
    /// </summary>
    private static string BriefText(StylePhotoBrief? brief) => brief is null ? "" : string.Join(" ", brief.Summary,
        brief.Photography, brief.HairMakeupAndMood,
        string.Join(" ", brief.Traits ?? Array.Empty<string>()),
        string.Join(" ", brief.StyleKeywords ?? Array.Empty<string>()),
        string.Join(" ", brief.SilhouetteAndWearing ?? Array.Empty<string>()),
        string.Join(" ", brief.KeyElements ?? Array.Empty<string>()));

    /// <summary>单张背景的可读标签。</summary>
    private static string BackgroundLabel(StyleBackground? background, string? fallbackType = null)
    {
        // Type is trimmed and lower-cased before matching. A type of " Studio_White " maps to 白棚.
        // An empty type falls back to fallbackType. An unknown type yields 已选背景 only when a
        // background object exists; otherwise it yields an empty string.
        var type = background?.Type?.Trim().ToLowerInvariant() ?? "";
        if (string.IsNullOrWhiteSpace(type)) type = (fallbackType ?? "").Trim().ToLowerInvariant();
        return type switch { "studio_white" => "白棚", "studio_plain" => "灰棚", "environment" => "环境", _ => background is null ? "" : "已选背景", };
    }

    /// <summary>多张所选背景的可读标签；多张表示进入轮换策略。</summary>
    private static string BackgroundLabel(IReadOnlyList<StyleBackground> backgrounds, string? fallbackType = null) => backgrounds.Count switch
    {
        0 => "",
        1 => BackgroundLabel(backgrounds[0], fallbackType),
        _ => $"{backgrounds.Count} 张（轮换）",
    };

    /// <summary>主图全身优先；同时保留站/走/坐/倚/拿/转/看等动态证据，让摄影参考继续进入图生图。</summary>
    private static async Task<IReadOnlyList<string>> CollectActionEvidenceAsync(
        CloudStyleLibraryClient client, StyleLibraryStyle style, IEnumerable<string?> existing, CancellationToken ct)
    {
        // Existing paths are kept only if they are non-blank, exist on disk and are not already
        // listed, compared case-insensitively. The order is kept, so the caller's first path stays
        // first.
        var paths = new List<string>();
        foreach (var path in existing)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)
                && !paths.Contains(path, StringComparer.OrdinalIgnoreCase)) paths.Add(path);
        }
        // Five is the cap on evidence images. When the caller's paths already reach it, no photo
        // is downloaded.
        if (paths.Count >= 5) return paths;

        // A photo qualifies when its summary contains any of these cues as a case-insensitive
        // substring. "standing" therefore also matches a summary that says "outstanding".
        var cues = new[] {
            "坐", "站", "走", "迈步", "倚", "靠", "拿", "握", "提", "插兜", "手", "转身", "回头", "看", "望", "伸展", "摆姿",
            "pose", "sitting", "standing", "walking", "stride", "leaning", "holding", "hands", "pocket", "turning", "looking", "gesture", "arm" };
        foreach (var photo in style.Photos)
        {
            // The cap is checked before each download, and a failed download adds nothing. With
            // three existing paths, downloading continues until two more succeed or the photos run
            // out.
            if (paths.Count >= 5) break;
            var summary = photo.Summary ?? "";
            if (!cues.Any(cue => summary.Contains(cue, StringComparison.OrdinalIgnoreCase))) continue;
            try
            {
                // Downloaded paths are deduplicated but, unlike the caller's paths, not checked
                // with File.Exists.
                var path = await client.PhotoAsync(style.StyleId, photo, false, ct);
                if (!paths.Contains(path, StringComparer.OrdinalIgnoreCase)) paths.Add(path);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { Logger.Write($"风格拍摄：读取动作证据失败（{style.Name}）：{exception.Message}"); }
        }
        return paths;
    }

    /// <summary>
    /// Has three outcomes: a product-only fallback when the selection has no snapshot, the
    /// public-style branch, and the private-style branch. Only the two style branches fill the
    /// image slots of StyleShootReference.
    /// </summary>
    private async Task<StyleShootReference> ResolveCoreAsync(CloudStyleLibraryClient client, StyleShootSelection selection, CancellationToken cancellationToken)
    {
        // Both branches pass this folder to PrepareHiddenReference, so prepared copies of public
        // and private references share one cache location.
        var privateDirectory = Path.Combine(_workspaceDirectory, "cache", "style-reference-face-blur");
        if (selection.Private is null && selection.Public is null)
        {
            Logger.Write("风格拍摄：没有可用的风格来源，按目标商品兜底。");
            // The fallback reference has no brief and an empty reference path, so the shoot relies
            // on the target product alone.
            return new StyleShootReference(
                PhotoStyleReference.CaptureSingle(selection.StyleId, selection.Name, false, null),
                "");
        }
        if (selection.IsPublic)
        {
            // IsPublic with only a private snapshot is treated as an error rather than falling
            // through to the private branch.
            var style = selection.Public ?? throw new InvalidOperationException("公共风格快照不可用。");
            // 公共风格只使用发布时固定的拍摄参考。运行时下载仍须来自公共目录签名
            // 快照并通过 SHA256 校验，避免源风格后续被替换后风格感“刷新”。
            if (style.Grooming is null)
            {
                try
                {
                    // The catalog is searched by PublicId. The snapshot is replaced only when the
                    // fresh entry carries grooming, so a match without grooming leaves the
                    // original snapshot in use.
                    var current = (await (_admin ? client.PublicManageAsync(cancellationToken) : client.PublicListAsync(cancellationToken)))
                        .FirstOrDefault(item => item.PublicId == style.PublicId);
                    if (current?.Grooming is not null)
                    {
                        style = current;
                        Logger.Write($"风格拍摄：已刷新公共风格快照的固定妆发（{style.DisplayTitle}）。");
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { Logger.Write($"风格拍摄：公共风格快照刷新失败（{style.DisplayTitle}）：{exception.Message}"); }
            }
            // 优先使用发布时固定，并由公共目录路由重新核验的随机参考；读取失败才使用固定缩略图。
            // 两条路径都不暴露服务端源路径，也不回退到本地源风格目录。任一路径的网络或校验
            // 失败都按当前商品兜底，不能让公共风格改用其他私有风格。
            var referencePath = "";
            try { referencePath = await client.PublicReferenceVariantAsync(style, cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception)
            {
                Logger.Write($"公共风格随机参考读取失败（{style.DisplayTitle}）：{exception.Message}；回退固定参考。");
                try { referencePath = await client.PublicReferenceAsync(style, false, cancellationToken); }
                catch (OperationCanceledException) { throw; }
                catch (Exception fallbackException) { Logger.Write($"公共风格参考不可用（{style.DisplayTitle}），按目标商品兜底：{fallbackException.Message}"); }
            }
            // 背景选择来自已发布快照；这里再次交给公共图片路由读取，
            // 确保运行时不会跳过已固定的所选背景。
            // 用户选的背景必须优先由公共目录读取；退回默认背景只是旧记录或读取失败的兜底。
            var publicBackgrounds = new List<string>();
            // Each selected background is fetched on its own, so one failure drops only that
            // image. Duplicate paths are skipped case-insensitively, keeping the selection order
            // for rotation.
            foreach (var background in selection.SelectedBackgrounds)
            {
                try
                {
                    var path = await client.PublicBackgroundAsync(style, background, false, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(path) && !publicBackgrounds.Contains(path, StringComparer.OrdinalIgnoreCase)) publicBackgrounds.Add(path);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { Logger.Write($"公共风格所选背景读取失败（{style.DisplayTitle}）：{exception.Message}"); }
            }
            // The snapshot's default background is used only when no selected background produced
            // a path, including when nothing was selected.
            if (publicBackgrounds.Count == 0 && style.Background is not null)
            {
                try
                {
                    var path = await client.PublicBackgroundAsync(style, false, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(path)) publicBackgrounds.Add(path);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { Logger.Write($"公共风格背景读取失败（{style.DisplayTitle}），回退封面：{exception.Message}"); }
            }
            // Null when no background resolved, which the cover fallback below turns into an empty
            // string.
            var backgroundPath = publicBackgrounds.FirstOrDefault();
            string coverPath;
            try { coverPath = await client.PublicCoverAsync(style, false, cancellationToken); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception)
            {
                Logger.Write($"公共风格封面读取失败（{style.DisplayTitle}）：{exception.Message}");
                coverPath = "";
            }
            // The cover slot falls back to the first background, then to an empty string, so it is
            // never null.
            if (string.IsNullOrWhiteSpace(coverPath))
                coverPath = backgroundPath ?? "";
            StylePhotoBrief? brief = null;
            // A failed brief leaves brief null; the reference below is still built, with no brief
            // text.
            try { brief = (await client.PublicPhotoBriefAsync(style, cancellationToken)).Brief; }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { Logger.Write($"公共风格摘要不可用（{style.DisplayTitle}），按目标商品兜底：{exception.Message}"); }
            var reference = PhotoStyleReference.CaptureSingle(
                selection.StyleId, selection.Name, true, brief, false,
                StyleCompanionBinding.ItemsFromPublic(style.Companions));
            // The source style feeds the manual hero, body and phone evidence, action evidence,
            // makeup and body metrics. Each of those steps checks for null, because this read may
            // fail.
            StyleLibraryStyle? sourceStyle = null;
            if (!string.IsNullOrWhiteSpace(style.SourceStyleId))
            {
                // 优先使用用户原本发布的手动 Hero。
                try { sourceStyle = await client.GetAsync(style.SourceStyleId, cancellationToken); }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { Logger.Write($"风格拍摄：公共风格源读取失败（{style.DisplayTitle}）：{exception.Message}"); }
            }
            StyleLibraryPhoto? sourcePhoto = null;
            if (sourceStyle is not null)
            {
                var manualPhoto = StyleHeroPhoto.Manual(sourceStyle);
                if (manualPhoto is not null)
                {
                    try
                    {
                        var path = await client.PhotoAsync(sourceStyle.StyleId, manualPhoto, false, cancellationToken);
                        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                        { sourcePhoto = manualPhoto; referencePath = path; Logger.Write($"风格拍摄：公共风格使用手动 Hero 作为风格参考（{Path.GetFileName(path)}）。"); }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exception) { Logger.Write($"风格拍摄：公共风格 Hero 读取失败（{style.DisplayTitle}）：{exception.Message}"); }
                }
            }


            // Runs after the hero override, so the prepared copy is made from whichever image
            // finally won.
            var preparedPublicReferencePath = string.IsNullOrWhiteSpace(referencePath) ? "" : PrepareHiddenReference(referencePath, privateDirectory);
            string? bodyReferencePath = null;
            string? phoneReferencePath = null;
            StyleLibraryPhoto? bestPhoto = null;
            string? bestRawPath = null;
            CaptureLook? captureLook = null;
            // One try covers the hero download, the capture look and the phone photo, so a failed
            // hero download also leaves captureLook and phoneReferencePath null.
            if (sourceStyle is not null && sourceStyle.Photos.Count > 0)
            {
                try
                {
                    // Only the top-ranked full-body id is used; bestRawPath later fills the
                    // best-raw slot of the result and may be reused as the body reference.
                    var ranked = BoardStyleAnchor.FullBodyPhotoIds(sourceStyle.Photos, sourceStyle.RepresentativePhotoIds?.ToArray());
                    var heroPhoto = ranked.Count > 0 ? sourceStyle.Photos.FirstOrDefault(item => item.PhotoId == ranked[0]) : null;
                    if (heroPhoto is not null)
                    {
                        bestPhoto = heroPhoto;
                        bestRawPath = await client.PhotoAsync(sourceStyle.StyleId, heroPhoto, false, cancellationToken);
                    }

                    var evidenceParts = sourceStyle.Photos.Select(item => item.Summary ?? "").ToArray();
                    var cameraSignature = brief?.CameraSignature;
                    var evidenceParts0 = evidenceParts;
                    var photographyText = brief?.Photography ?? style.Summary;
                    captureLook = CaptureLookPolicy.Resolve(cameraSignature, evidenceParts0, photographyText);
                    var cues = new[] { "自拍", "对镜", "手机", "试衣间", "浴室", "网红", "博主", "咖啡", "3/4", "半身", "街拍" };
                    // Removing 半身裙 before matching stops that word from hitting the 半身 cue. The
                    // phone photo is the first summary match, and it is downloaded only if the
                    // capture look counts as a phone capture.
                    var phonePhoto = sourceStyle.Photos.FirstOrDefault(photoItem => cues.Any(cue => (photoItem.Summary ?? "").Replace("半身裙", "").Contains(cue, StringComparison.OrdinalIgnoreCase)));
                    if (phonePhoto is not null && CaptureLookPolicy.IsPhoneCapture(captureLook))
                        phoneReferencePath = await client.PhotoAsync(sourceStyle.StyleId, phonePhoto, false, cancellationToken);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { Logger.Write($"风格拍摄：公共风格源证据读取失败（{style.DisplayTitle}）：{exception.Message}"); }
            }
            // Without a source style the evidence list is just referencePath, unfiltered, so it
            // can hold an empty string. With one, blank and missing paths are dropped by
            // CollectActionEvidenceAsync.
            var publicEvidencePaths = sourceStyle is not null
                ? await CollectActionEvidenceAsync(client, sourceStyle, new[] { referencePath, bestRawPath, phoneReferencePath }, cancellationToken)
                : new[] { referencePath };

            StyleMakeupAsset? sourceMakeup = null;
            if (sourceStyle is not null)
            {
                // A failed sync or a null result falls back to the local entry for the source
                // style id.
                try { sourceMakeup = await _makeupStore.SyncAsync(client, sourceStyle, cancellationToken, () => _ownership()); }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { Logger.Write($"风格拍摄：来源私人风格妆发同步失败（{sourceStyle.Name}）：{exception.Message}"); }
                sourceMakeup ??= _makeupStore.Get(sourceStyle.StyleId);
            }

            string? publicMakeupPath = null;
            string? publicMakeupDescription = null;
            // 公共目录发布时把源风格妆板复制到公共文件名下。优先用
            // 当前公共妆板入口直接下载；快照没有妆发时才回退到源风格。
            var publicGroomingHash = style.Grooming?.Sha256;
            var publicGroomingMime = style.Grooming?.Mime;
            var publicGroomingDescription = style.Grooming?.Description;
            // Grooming order: the snapshot's hash, then the source style's fixed grooming when its
            // hash is 64 characters. The mime and description travel with whichever hash wins.
            if (string.IsNullOrWhiteSpace(publicGroomingHash))
            {
                var sourceGrooming = sourceStyle?.Grooming;
                if (sourceGrooming is { Sha256.Length: 64 })
                {
                    publicGroomingHash = sourceGrooming.Sha256;
                    publicGroomingMime = sourceGrooming.Mime;
                    publicGroomingDescription = sourceGrooming.Description;
                    Logger.Write($"风格拍摄：公共风格 {style.DisplayTitle} 的快照没有妆发，使用来源风格 {sourceStyle!.Name} 的固定妆发。");
                }
            }
            // The board is always requested under the public id, even when the hash came from the
            // source style.
            if (publicGroomingHash is { Length: 64 })
            {
                try
                {
                    var path = await client.PublicGroomingBoardAsync(style.PublicId, publicGroomingHash, publicGroomingMime ?? "", false, cancellationToken);
                    publicMakeupPath = path;
                    publicMakeupDescription = publicGroomingDescription;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception) { Logger.Write($"风格拍摄：公共风格妆发下载失败（{style.DisplayTitle}）：{exception.Message}"); }
            }
            // Third choice is the synced or local source makeup, used only when no public board
            // path was obtained.
            if (string.IsNullOrWhiteSpace(publicMakeupPath) && sourceMakeup is not null)
            {
                // Public API/mirror gaps must not strip the supplier's fixed groom.
                publicMakeupPath = sourceMakeup.Path;
                publicMakeupDescription = sourceMakeup.Description;
                Logger.Write($"风格拍摄：公共风格 {style.DisplayTitle} 使用来源私人风格 {sourceStyle?.Name ?? style.SourceStyleId} 的本地固定妆发。");
            }
            // Last choice is the local entry for the public id; both makeup values may still end
            // up null.
            if (string.IsNullOrWhiteSpace(publicMakeupPath))
            {
                var publicAsset = _makeupStore.Get(style.PublicId);
                publicMakeupPath = publicAsset?.Path;
                publicMakeupDescription = publicAsset?.Description;
            }

            // With a manual hero, the body reference is the same file as the style reference.
            if (sourcePhoto is not null)
            {
                bodyReferencePath = referencePath;
                Logger.Write("风格拍摄：身体参考沿用同一张手动 Hero，不再另选全身图，也不重复发送 body 图。");
            }
            else if (sourceStyle is not null && sourceStyle.Photos.Count > 0)
            {
                var bodySelection = BodyReferenceSelector.Select(
                    BodyReferenceSelector.FromStylePhotos(sourceStyle.Photos, null));
                // Only a FullBody selection yields a candidate. Any other kind except None takes
                // the branch that sends no body image.
                var bodyCandidate = bodySelection.Kind == BodyReferenceKind.FullBody ? bodySelection.Candidate : null;
                var publicBodyCandidate = bodyCandidate is null ? null
                    : sourceStyle.Photos.FirstOrDefault(item => item.PhotoId == bodyCandidate.PhotoId);
                if (bodySelection.Kind == BodyReferenceKind.None)
                {
                    bodyReferencePath = null;
                    Logger.Write($"风格拍摄：公共风格参考没有人物（{bodySelection.Reason}），身体使用默认成人兜底。");
                }
                else if (publicBodyCandidate is null)
                {
                    bodyReferencePath = null;
                    Logger.Write($"风格拍摄：公共风格没有通过准入的全身源图（{bodySelection.Reason}），身体沿用风格参考人物，不额外发送 body 图。");
                }
                else if (publicBodyCandidate.PhotoId == bestPhoto?.PhotoId && bestRawPath is not null)
                {
                    bodyReferencePath = bestRawPath;
                    Logger.Write($"风格拍摄：身体参考使用通过准入的全身源图（{Path.GetFileName(bodyReferencePath)}）。");
                }
                else
                {
                    // This download sits outside any try, so its failure ends the whole resolution
                    // instead of falling back.
                    bodyReferencePath = await client.PhotoAsync(sourceStyle.StyleId, publicBodyCandidate, false, cancellationToken);
                    Logger.Write($"风格拍摄：身体参考使用通过准入的全身源图（{Path.GetFileName(bodyReferencePath)}）。");
                }
            }
            else
            {
                bodyReferencePath = null;
                Logger.Write("风格拍摄：公共风格读不到源图分类，无法确认全身；身体沿用风格参考人物，不额外发送 body 图。");
            }
            var publicHero = sourcePhoto?.Summary ?? "";
            // The headless check sees the title, brief text and summary, the source photo
            // summaries when available, and the manual hero's summary or an empty string.
            var headlessReference = StyleHeadlessPolicy.LooksHeadlessForReference(new[] { style.DisplayTitle, BriefText(brief), style.Summary }, sourceStyle?.Photos.Select(item => item.Summary).ToArray(), publicHero);
            if (headlessReference) Logger.Write($"风格拍摄：公共摄影参考按无头/商品裁切处理（{Path.GetFileName(referencePath)}）。");
            // The best-raw and phone slots fall back to referencePath. The label follows the
            // selection count even if selected downloads failed. Without a selection it is built
            // from the snapshot's default type with a null background, so an unknown type gives an
            // empty label.
            return new StyleShootReference(reference, preparedPublicReferencePath,
                coverPath, backgroundPath, bestRawPath ?? referencePath, phoneReferencePath ?? referencePath, captureLook, headlessReference, publicEvidencePaths,
                selection.SelectedBackgrounds.Count > 0
                    ? BackgroundLabel(selection.SelectedBackgrounds, style.Background?.Type)
                    : BackgroundLabel((StyleBackground?)null, style.Background?.Type),
                publicMakeupPath,
                publicMakeupDescription, publicBackgrounds, bodyReferencePath,
                style.BodyProfile?.ToMetrics() ?? sourceStyle?.BodyProfile?.ToMetrics());
        }

        var privateStyle = selection.Private ?? throw new InvalidOperationException("私有风格快照不可用。");
        // A failed refresh keeps the snapshot that came with the selection.
        try { privateStyle = await client.GetAsync(privateStyle.StyleId, cancellationToken); }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) { Logger.Write($"私有风格选择：刷新背景失败（{privateStyle.Name}）：{exception.Message}"); }
        // A private style without photos gets a product fallback. Its brief comes from the
        // lightweight analysis, else a summary-only brief, else null.
        if (privateStyle.Photos.Count == 0)
        {
            Logger.Write($"风格拍摄：{privateStyle.Name} 没有可用照片，按目标商品兜底。");
            var lightweightAnalysis = StyleLightweightPresentation.Current(privateStyle)?.Analysis;
            var briefFromLightweight = lightweightAnalysis is not null
                ? StylePhotoBrief.From(lightweightAnalysis)
                : string.IsNullOrWhiteSpace(privateStyle.Summary) ? null
                : new StylePhotoBrief(privateStyle.Summary, null, null, "", "", null, null, null, "");
            return new StyleShootReference(
                PhotoStyleReference.CaptureSingle(privateStyle.StyleId, privateStyle.Name, false, briefFromLightweight, false, StyleCompanionBinding.ItemsFromStyle(privateStyle)),
                "");
        }
        var representativeIds = StyleHeroPhoto.Ids(privateStyle).ToHashSet(StringComparer.Ordinal);
        var heroPhotos = representativeIds.Count > 0
            ? privateStyle.Photos.Where(photo => representativeIds.Contains(photo.PhotoId)).ToArray()
            : Array.Empty<StyleLibraryPhoto>();
        if (heroPhotos.Length == 0) heroPhotos = privateStyle.Photos.ToArray();
        // 运行时优先使用手动 Hero，否则只从显式可见的代表图集合中随机选取。
        var photo = StyleHeroPhoto.Manual(privateStyle) ?? heroPhotos[Random.Shared.Next(heroPhotos.Length)];
        // Unlike most downloads here, a failure of this one is not caught and ends the resolution.
        var rawStylePath = await client.PhotoAsync(privateStyle.StyleId, photo, false, cancellationToken);
        var preparedPrivateReferencePath = PrepareHiddenReference(rawStylePath, privateDirectory);
        var backgrounds = ResolveSelectedBackgrounds(privateStyle, selection.SelectedBackgrounds);
        // Backgrounds are resolved before the preview, so the label, the paths and the rotation
        // all come from the same ordered list.
        var previews = await ResolvePrivatePreviewAsync(client, privateStyle, backgrounds, cancellationToken);
        var previewPath = previews.PreviewPath;
        var backgroundPaths = previews.BackgroundPaths;
        var firstBackgroundPath = backgroundPaths.FirstOrDefault();
        var lightweight = StyleLightweightPresentation.Current(privateStyle)?.Analysis;
        // Same brief rule as the no-photo case: lightweight analysis, else summary, else null.
        var privateBrief = lightweight is not null
            ? StylePhotoBrief.From(lightweight)
            : string.IsNullOrWhiteSpace(privateStyle.Summary) ? null
            : new StylePhotoBrief(privateStyle.Summary, null, null, "", "", null, null, null, "");
        var privateReference = PhotoStyleReference.CaptureSingle(
            privateStyle.StyleId, privateStyle.Name, false, privateBrief, false, StyleCompanionBinding.ItemsFromStyle(privateStyle));
        string? bodyRefPath = null, phoneRefPath = null;
        StyleLibraryPhoto? bestPrivatePhoto = null;
        try
        {
            // The top-ranked full-body photo fills bodyRefPath, reusing rawStylePath when it is
            // the chosen hero; a failure leaves bodyRefPath null.
            var ranked = BoardStyleAnchor.FullBodyPhotoIds(
                    privateStyle.Photos, representativeIds.ToArray());
            var top = ranked.Count > 0 ? privateStyle.Photos.FirstOrDefault(item => item.PhotoId == ranked[0]) : null;
            bestPrivatePhoto = top;
            if (top is not null && top.PhotoId == photo.PhotoId)
            {
                bodyRefPath = rawStylePath;
            }
            else if (top is not null)
            {
                bodyRefPath = await client.PhotoAsync(privateStyle.StyleId, top, false, cancellationToken);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) { Logger.Write($"风格拍摄：读取全身参考失败（{privateStyle.Name}）：{exception.Message}"); }

        string? privateBodyReferencePath = null;
        // With a manual hero, photo is that hero, so rawStylePath is the manual image and is
        // reused as the body reference.
        if (StyleHeroPhoto.Manual(privateStyle) is not null)
        {
            privateBodyReferencePath = rawStylePath;
            Logger.Write("风格拍摄：身体参考使用手动 Hero（与风格参考同一张），不再另选全身图，也不重复发送 body 图。");
        }
        else
        {
            var bodySelection = BodyReferenceSelector.Select(
                BodyReferenceSelector.FromStylePhotos(privateStyle.Photos, representativeIds.ToArray()));
            var bodyCandidate = bodySelection.Kind == BodyReferenceKind.FullBody ? bodySelection.Candidate : null;
            var privateBodyPhoto = bodyCandidate is null ? null
                : privateStyle.Photos.FirstOrDefault(item => item.PhotoId == bodyCandidate.PhotoId);
            if (bodySelection.Kind == BodyReferenceKind.None)
            {
                Logger.Write($"风格拍摄：参考图没有人物（{bodySelection.Reason}），身体使用默认成人兜底。");
            }
            else if (privateBodyPhoto is null)
            {
                Logger.Write($"风格拍摄：没有通过准入的全身源图（{bodySelection.Reason}），身体沿用风格参考人物，不额外发送 body 图。");
            }
            else if (privateBodyPhoto.PhotoId == photo.PhotoId)
            {
                Logger.Write("风格拍摄：身体参考与风格参考同源，只发送一张图（同源去重）。");
            }
            else
            {
                // The body image already downloaded for the top-ranked photo is reused when it
                // matches; otherwise a fresh download runs, outside any try.
                privateBodyReferencePath = privateBodyPhoto.PhotoId == bestPrivatePhoto?.PhotoId && bodyRefPath is not null
                    ? bodyRefPath
                    : await client.PhotoAsync(privateStyle.StyleId, privateBodyPhoto, false, cancellationToken);
                Logger.Write($"风格拍摄：身体参考使用通过准入的全身源图（{Path.GetFileName(privateBodyReferencePath)}）。");
            }
        }

        var lookEvidence = privateStyle.Photos.Select(item => item.Summary ?? "").ToArray();
        var look = CaptureLookPolicy.Resolve(privateBrief?.CameraSignature, lookEvidence, privateBrief?.Photography ?? privateStyle.Summary);
        try
        {
            // The same cues as the public branch, plus instagram and tiktok; 半身裙 is again removed
            // so it does not match 半身.
            var cues = new[] { "自拍", "对镜", "手机", "试衣间", "浴室", "网红", "博主", "咖啡", "3/4", "半身", "街拍", "instagram", "tiktok" };
            var phoneByCue = privateStyle.Photos.FirstOrDefault(photoItem => cues.Any(cue => (photoItem.Summary ?? "").Replace("半身裙", "").Contains(cue, StringComparison.OrdinalIgnoreCase)));
            if (phoneByCue is not null && CaptureLookPolicy.IsPhoneCapture(look))
            {
                phoneRefPath = phoneByCue.PhotoId == photo.PhotoId
                    ? rawStylePath
                    : await client.PhotoAsync(privateStyle.StyleId, phoneByCue, false, cancellationToken);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) { Logger.Write($"风格拍摄：读取手机拍摄证据失败（{privateStyle.Name}）：{exception.Message}"); }
        // 证据优先主参考身份/色彩；全身参考只补真实走/站斜拍动作。
        var privateEvidencePaths = await CollectActionEvidenceAsync(client, privateStyle,
            new[] { rawStylePath, bodyRefPath, phoneRefPath }, cancellationToken);
        try { await _makeupStore.SyncAsync(client, privateStyle, cancellationToken, () => _ownership()); }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) { Logger.Write($"风格拍摄：妆发云端同步失败（继续用本地）：{exception}"); }
        // Uses the summary of the chosen hero photo as the hero text, alongside the name, brief
        // text, summary and all photo summaries.
        var privateHeadlessReference = StyleHeadlessPolicy.LooksHeadlessForReference(new[] { privateStyle.Name, BriefText(privateBrief), privateStyle.Summary },
            privateStyle.Photos.Select(photoItem => photoItem.Summary).ToArray(), photo.Summary);
        if (privateHeadlessReference)
            Logger.Write($"风格拍摄：摄影参考按无头/商品裁切处理（{Path.GetFileName(rawStylePath)}）。");

        // Here the best-raw slot holds the top-ranked full-body image, while the body slot holds
        // the admitted body reference; the two may differ or be null independently.
        return new StyleShootReference(privateReference, preparedPrivateReferencePath,
            previewPath, firstBackgroundPath, bodyRefPath ?? rawStylePath, phoneRefPath ?? rawStylePath, look, privateHeadlessReference,
            privateEvidencePaths,
            // 显示和生成使用同一份已排序快照；轮换也取同一列表的其余下标。
            BackgroundLabel(backgrounds), _makeupStore.Get(privateStyle.StyleId)?.Path,
            _makeupStore.Get(privateStyle.StyleId)?.Description, backgroundPaths,
            privateBodyReferencePath,
            privateStyle.BodyProfile?.ToMetrics());
    }

    /// <summary>
    /// Returns whatever PrepareHeadSafe returns. The log line is written only when that path
    /// differs from rawPath, compared case-insensitively.
    /// </summary>
    private static string PrepareHiddenReference(string rawPath, string directory)
    {
        var prepared = StyleReferenceFaceBlur.PrepareHeadSafe(
            rawPath, directory, message => Logger.Write(message), preSquareCrop: true);
        if (!string.Equals(prepared, rawPath, StringComparison.OrdinalIgnoreCase))
            Logger.Write($"风格拍摄：隐藏参考整头已不透明遮盖（保留构图、身体与背景）（{Path.GetFileName(rawPath)}）。");
        return prepared;
    }

    /// <summary>按用户所选背景在当前风格的背景清单中取出对应项；没有可用项时退回默认背景。</summary>
    private static IReadOnlyList<StyleBackground> ResolveSelectedBackgrounds(StyleLibraryStyle style, IReadOnlyList<StyleBackground>? requested)
    {
        // Requests are matched by ordinal id, first against Backgrounds, then against the default
        // background. With requests [A, X, A], available [A, B] and default B, X is unknown and
        // the second A is a duplicate, giving [A].
        IReadOnlyList<StyleBackground> available = style.Backgrounds ?? Array.Empty<StyleBackground>();
        var selected = new List<StyleBackground>();
        foreach (var request in requested ?? Array.Empty<StyleBackground>())
        {
            var match = available.FirstOrDefault(background => string.Equals(background.BackgroundId, request.BackgroundId, StringComparison.Ordinal));
            if (match is not null)
            {
                AddBackground(selected, match);
            }
            else if (style.Background is { } current && string.Equals(current.BackgroundId, request.BackgroundId, StringComparison.Ordinal))
            {
                AddBackground(selected, current);
            }
        }
        // When nothing matched, the fallback is the default, then the first active background,
        // then the first one. With no backgrounds at all, AddBackground ignores the null and the
        // list stays empty.
        if (selected.Count == 0)
        {
            AddBackground(selected, style.Background
                ?? available.FirstOrDefault(background => background.Active)
                ?? available.FirstOrDefault());
        }
        return selected;
    }

    /// <summary>读取私有风格的所选背景，并给界面挑一张预览：封面优先，其次首张背景，最后首图。</summary>
    private static async Task<(string? PreviewPath, IReadOnlyList<string> BackgroundPaths)> ResolvePrivatePreviewAsync(
        CloudStyleLibraryClient client, StyleLibraryStyle style, IReadOnlyList<StyleBackground> selectedBackgrounds, CancellationToken cancellationToken)
    {
        var backgroundPaths = new List<string>();
        foreach (var background in selectedBackgrounds)
        {
            // Backgrounds without a hash are skipped without a download attempt.
            if (string.IsNullOrWhiteSpace(background.Sha256)) continue;
            try
            {
                var path = await client.BackgroundAsync(style.StyleId, background, cancellationToken);
                if (!string.IsNullOrWhiteSpace(path) && !backgroundPaths.Contains(path, StringComparer.OrdinalIgnoreCase)) backgroundPaths.Add(path);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { Logger.Write($"私有风格背景读取失败（{style.Name}）：{exception.Message}"); }
        }
        var firstBackgroundPath = backgroundPaths.FirstOrDefault();
        // A cover that fails to download falls through to the first background rather than ending
        // the preview search.
        if (style.Cover is { } cover && !string.IsNullOrWhiteSpace(cover.Sha256))
        {
            try { return (await client.CoverAsync(style.StyleId, cover, cancellationToken), backgroundPaths); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) { Logger.Write($"私有风格封面读取失败（{style.Name}）：{exception.Message}"); }
        }
        if (!string.IsNullOrWhiteSpace(firstBackgroundPath))
        {
            Logger.Write($"私有风格「{style.Name}」没有封面，界面显示所选背景。");
            return (firstBackgroundPath, backgroundPaths);
        }
        // The background paths are returned in every outcome, even when no preview is found.
        if (style.Photos.Count == 0) return (null, backgroundPaths);
        try
        {
            Logger.Write($"私有风格「{style.Name}」没有背景/封面，界面显示首图；生成仍使用隐藏随机参考。");
            // Only the preview uses true as the third argument; every reference download in this
            // class passes false.
            return (await client.PhotoAsync(style.StyleId, style.Photos[0], true, cancellationToken), backgroundPaths);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            Logger.Write($"私有风格首图读取失败（{style.Name}）：{exception.Message}");
            return (null, backgroundPaths);
        }
    }

    /// <summary>
    /// Keeps the first occurrence of each ordinal id and ignores null, so callers may pass a
    /// fallback chain that ends in null.
    /// </summary>
    private static void AddBackground(List<StyleBackground> selected, StyleBackground? background)
    {
        if (background is null || selected.Any(item => string.Equals(item.BackgroundId, background.BackgroundId, StringComparison.Ordinal)))
        {
            return;
        }
        selected.Add(background);
    }
}
