/*
 * Collects the composer's photo-shoot settings: framing choice and percentage weights, resolution,
 * line set, imported outfit and product images, background references, own voice, and photo and
 * reference batch summaries. Most members are computed getters. Each mutator raises change
 * notifications for the getters that depend on it. For example, SetFramingWeights rewrites the
 * shared weight array, notifies the mix and plan summaries, then saves a copy to local settings.
 * Image-aspect and outfit-identity reads run on the thread pool and resume on the captured context
 * before they update state. An outfit-identity result is dropped if its key, its revision or the
 * image list changed while it ran.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MediaKind = AIVideoStudio.Core.Providers.MediaKind;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class ComposerViewModel : ObservableObject
{
    private void QueueImageAspectReads()
    {
        // The cache is created lazily and ignores case, so two paths that differ only in letter
        // case share one entry and are read once.
        _imageAspectCache ??= new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in StyleReferenceImages)
        {
            var key = AspectCacheKey(item.Path);
            // TryAdd stores a null placeholder that marks the key as already requested, so
            // repeated calls never start a second read; the returned task is not awaited.
            if (key is not null && _imageAspectCache.TryAdd(key, null!)) ReadImageAspectAsync(item.Path, key);
        }
    }

    private async System.Threading.Tasks.Task ReadImageAspectAsync(string path, string key)
    {
        // Decoding runs off the calling thread; ConfigureAwait(true) brings the cache write and
        // the change notification back onto the captured context.
        var aspect = await System.Threading.Tasks.Task.Run(() =>
            ImageAspect.ResolveFromImage(path, null)).ConfigureAwait(true);
        // Replaces the null placeholder with the resolved aspect, then tells bindings to re-read
        // the aspect summary.
        _imageAspectCache![key] = aspect!;
        OnPropertyChanged(nameof(ImageAspectRatioSummary));
    }

    // ---- 风格拍摄台 ----

    /// <summary>景别下拉（对应 PhotoFraming）。</summary>
    public int ImageFramingIndex
    {
        get => _imageFramingIndex;
        set
        {
            // Out-of-range input is clamped to the last choice, e.g. 99 with six choices becomes
            // 5; if the clamped value is unchanged, SetProperty returns false and the dependent
            // properties are not re-notified.
            if (!SetProperty(ref _imageFramingIndex, Math.Clamp(value, 0, ImageFramingChoices.Count - 1))) return;
            OnPropertyChanged(nameof(ImageFraming));
            OnPropertyChanged(nameof(ImageFramingSummary));
        }
    }

    /// <summary>
    /// The dropdown index is cast straight to the enum, so the choice list order must match the
    /// PhotoFraming values.
    /// </summary>
    public PhotoFraming ImageFraming => (PhotoFraming)ImageFramingIndex;

    /// <summary>
    /// Replicating the reference pose overrides the chosen framing label.
    /// </summary>
    public string ImageFramingSummary =>
        ImageReplicatePose ? "跟随参考图" : ImageFramingChoices[ImageFramingIndex];

    /// <summary>
    /// 六项景别的百分比。
    /// 用几张图就按比例分配几张；为 0 的一项不拍。
    /// </summary>
    public IReadOnlyList<int> FramingWeights => _framingWeights;

    public string ImageFramingMixSummary
    {
        get
        {
            // Replicate mode ignores the weights entirely.
            if (ImageReplicatePose) return "复刻：跟随本张参考图";
            var parts = new List<string>();
            var total = 0;
            // Zero entries are skipped; e.g. weights {0,30,20,0,0,0} give "30% label1 · 20% label2
            // · 其余 50% 自动".
            for (var i = 0; i < _framingWeights.Length; i++)
            {
                if (_framingWeights[i] <= 0) continue;
                total += _framingWeights[i];
                parts.Add($"{_framingWeights[i]}% {FramingShortLabels[i]}");
            }
            // All zeros means automatic framing.
            if (parts.Count == 0) return "自动（跟随参考/风格）";
            // A total above 100 is only flagged in the text here; the scaling down happens in
            // BuildFramingPlan.
            if (total > 100) return string.Join(" · ", parts) + $" · 合计 {total}%（请调整）";
            if (total < 100) parts.Add($"其余 {100 - total}% 自动");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>设好的景别分配；保存到本机设置（与风格拍摄台共用）。全部为 0 = 自动。</summary>
    public void SetFramingWeights(IReadOnlyList<int> weights)
    {
        // Missing entries become 0 and each value is clamped to 0–100; extra input entries beyond
        // the array length are ignored.
        for (var i = 0; i < _framingWeights.Length; i++)
            _framingWeights[i] = i < weights.Count ? Math.Clamp(weights[i], 0, 100) : 0;
        OnPropertyChanged(nameof(FramingWeights));
        OnPropertyChanged(nameof(ImageFramingMixSummary));
        OnPropertyChanged(nameof(ImageFramingPlanSummary));
        // The array is cloned so the saved settings do not share the live array; the manual flag
        // is true only when some weight is positive, so all zeros is saved as automatic.
        var settings = Services.CloneCurrentSettings();
        settings.ImageFramingWeights = (int[])_framingWeights.Clone();
        settings.ImageFramingManual = _framingWeights.Any(weight => weight > 0);
        Services.SaveSettings(settings);
        Services.Logger.Write("景别分配：" + ImageFramingMixSummary + "（与风格拍摄台共用，已保存到本机设置）");
    }

    /// <summary>读出保存的景别分配（有手动设置过才采用）。</summary>
    private void ApplySavedFramingWeights()
    {
        var weights = Services.Settings.ImageFramingWeights;
        var manual = Services.Settings.ImageFramingManual;
        for (var i = 0; i < _framingWeights.Length; i++)
            _framingWeights[i] = manual && weights is { Length: 6 } ? Math.Clamp(weights[i], 0, 100) : 0;
        OnPropertyChanged(nameof(FramingWeights));
        OnPropertyChanged(nameof(ImageFramingMixSummary));
        OnPropertyChanged(nameof(ImageFramingPlanSummary));
    }

    /// <summary>按张数把百分比分配成每张的景别：向下取整后把最大的小数依次补到那一项。</summary>
    public IReadOnlyList<PhotoFraming> BuildFramingPlan(int count) => BuildFramingPlan(_framingWeights, count);

    public static IReadOnlyList<PhotoFraming> BuildFramingPlan(IReadOnlyList<int> source, int count)
    {
        // Trace for source {0,40,0,30,0,0} and count 3: the sum is 70, so index 0 gets the missing
        // 30, giving {30,40,0,30,0,0}; scaled shares are 0.9, 1.2, 0, 0.9, 0, 0; floors give one
        // shot to index 1, leaving 2 to hand out by largest fraction.
        if (count <= 0) return Array.Empty<PhotoFraming>();
        var source6 = new int[6];
        for (var i = 0; i < source6.Length && i < source.Count; i++) source6[i] = Math.Max(0, source[i]);
        var sum = source6.Sum();
        // With no positive weight, every shot uses HalfBody.
        if (sum <= 0) return Enumerable.Repeat(PhotoFraming.HalfBody, count).ToArray();
        if (sum > 100)
        {
            // Proportional scaling with rounding can leave the sum just off 100; e.g. three
            // weights of 50 become 33 each, and the resulting 99 is topped up to 100 on the next
            // step.
            var scale = 100.0 / sum;
            for (var i = 0; i < source6.Length; i++) source6[i] = (int)Math.Round(source6[i] * scale);
            sum = source6.Sum();
        }
        if (sum < 100) source6[0] += 100 - sum;       // 没写满——剩下的给第一项
        // In this order index 0 comes last, both in fraction ties and in the output sequence.
        var order = new[] { 1, 2, 3, 4, 5, 0 };       // 第 0 项收尾
        var scaled = source6.Select(weight => weight / 100.0 * count).ToArray();
        var counts = scaled.Select(value => (int)Math.Floor(value)).ToArray();
        var remaining = count - counts.Sum();
        var fractions = scaled.Select((value, index) => value - Math.Floor(value)).ToArray();
        // Continuing the trace: indexes 0 and 3 tie at 0.9, and the order puts index 3 first, so
        // it gets a shot; index 0 then gets the last one, giving counts {1,1,0,1,0,0}.
        while (remaining > 0)
        {
            var best = Enumerable.Range(0, 6)
                .Where(index => fractions[index] >= 0)
                .OrderByDescending(index => fractions[index])
                .ThenBy(index => Array.IndexOf(order, index))
                .FirstOrDefault(-1);
            // The loop stops if every index has already received its extra shot.
            if (best < 0) break;
            counts[best]++;
            // Setting the fraction to -1 keeps any index from gaining more than one rounding shot.
            fractions[best] = -1;                     // 同一项本次已经补过，不重复
            remaining--;
        }
        // The plan lists shots grouped by index in shooting order; the trace yields framings 1, 3,
        // 0.
        var plan = new List<PhotoFraming>();
        foreach (var index in order)
            for (var i = 0; i < counts[index]; i++) plan.Add((PhotoFraming)index);
        while (plan.Count < count) plan.Add(PhotoFraming.HalfBody);
        return plan.Take(count).ToArray();
    }

    /// <summary>下单按钮旁那行摘要：「2 张：全身 1 · 近景 1」；全部是默认景别时不显示。</summary>
    public static string DescribeFramingPlan(IReadOnlyList<int> source, int count)
    {
        // Returns an empty string when the count is zero or every shot is HalfBody.
        var plan = BuildFramingPlan(source, count);
        if (plan.Count == 0 || plan.All(framing => framing == PhotoFraming.HalfBody)) return "";
        // Counts each framing in the same order as the plan and omits framings with zero shots;
        // the trace above would read "3 张: label1 1 · label3 1 · label0 1".
        var fronts = new[] { 1, 2, 3, 4, 5, 0 }   // 与 BuildFramingPlan 同一拍摄顺序
            .Select(index => (index, total: plan.Count(framing => (int)framing == index)))
            .Where(item => item.total > 0)
            .Select(item => $"{FramingShortLabels[item.index]} {item.total}");
        return $"{count} 张：" + string.Join(" · ", fronts);
    }

    /// <summary>风格拍摄台这一行的样子：「3 张：正面半身 1 · 近景 1 · 小腿 1」。</summary>
    public string ImageFramingPlanSummary =>
        ImageReplicatePose ? "" : DescribeFramingPlan(_framingWeights, ImageGenerationCount);

    public int ImageResolutionIndex
    {
        // While no explicit choice is stored, the index follows the saved default: "4K" maps to 1
        // and anything else to 0.
        get => _imageResolutionIndex ?? (Services.Settings.DefaultImageResolution == "4K" ? 1 : 0);
        // Only two resolutions exist, so the value is clamped to 0–1; a real change refreshes
        // readiness.
        set { if (SetProperty(ref _imageResolutionIndex, Math.Clamp(value, 0, 1))) RefreshReadiness(); }
    }

    /// <summary>拍摄方案线号：未手动选择时，商品图用第一条线，人物图跟随本机设置。</summary>
    public int PhotoLineSetIndex
    {
        get => _photoLineSetIndex ?? (IsProductPhoto
            ? 0
            : PhotoLineSets.IndexOf(Services.Settings.PhotoLineSet));
        set
        {
            // Only two line sets can be selected by index, so input is clamped to 0–1.
            var clamped = Math.Clamp(value, 0, 1);
            if (SetProperty(ref _photoLineSetIndex, clamped))
                OnPropertyChanged(nameof(PhotoLineSetValue));
        }
    }

    /// <summary>
    /// Resolves the line for the current capture mode through the same rules as PhotoLineSetFor.
    /// </summary>
    public string PhotoLineSetValue => PhotoLineSetFor(IsProductPhoto ? PhotoCaptureMode.Product : PhotoCaptureMode.Model);

    /// <summary>某个拍摄类型用哪条线：手动选过就用它，否则商品图用 A、人物图跟随本机设置。</summary>
    public string PhotoLineSetFor(PhotoCaptureMode mode) => _photoLineSetIndex is { } index
        ? PhotoLineSets.FromIndex(index)
        : mode == PhotoCaptureMode.Product
            ? "A"
            : PhotoLineSets.NormalizeShootStyle(Services.Settings.PhotoLineSet);

    private string SelectedImageResolution => ImageResolutionIndex == 1 ? "4K" : "2K";

    public string ImageResolutionValue => SelectedImageResolution;

    // ---- 导入的整套搭配 / 产品图 ----

    public string? ImageImportedOutfitPath => HasImportedOutfit ? _importedOutfitPath : null;
    /// <summary>
    /// Shows the outfit file name without its extension, falling back to a fixed label when that
    /// yields null.
    /// </summary>
    public string ImageImportedOutfitSummary => HasImportedOutfit
        ? Path.GetFileNameWithoutExtension(_importedOutfitPath!) ?? "整套搭配"
        : "未导入整套搭配";
    public string? ImportedOutfitPreviewPath => ImageImportedOutfitPath;
    public string ImportedOutfitName => ImageImportedOutfitSummary;

    /// <summary>产品图槽：排除导入的整套搭配，末尾加「+」占位。</summary>
    public IReadOnlyList<LocalImageItem> ImageProductDetailTiles =>
        ProductImages.Where(i => !string.Equals(i.Path, _importedOutfitPath, StringComparison.OrdinalIgnoreCase))
            .Append(LocalImageItem.CreateAddPlaceholder()).ToList();

    /// <summary>释放导入的整套搭配（外观参考）。</summary>
    public void ClearImportedOutfit()
    {
        // The matching product image must be found before the path is cleared, because the match
        // compares against _importedOutfitPath.
        var existing = ProductImages.FirstOrDefault(i =>
            string.Equals(i.Path, _importedOutfitPath, StringComparison.OrdinalIgnoreCase));
        _importedOutfitPath = null;
        if (existing is not null) ProductImages.Remove(existing);
        RevalidateProductImages();
        RaiseProductImagesChanged();
        RefreshReadiness();
    }

    /// <summary>产品图增删后重新按输入上限检查。</summary>
    private void RevalidateProductImages()
    {
        // Checks images in list order and stops at the first failure, so only one problem (a limit
        // error or a read error message) is kept; it stays null when all images pass.
        _productImageProblem = null;
        foreach (var image in ProductImages)
        {
            try
            {
                var result = MediaProbe.ValidateAgainstLimits(MediaProbe.Probe(image.Path), Services.ActiveInputLimits?.For(MediaKind.Image));
                if (!result.IsValid) { _productImageProblem = result.ErrorText; return; }
            }
            catch (Exception error) { _productImageProblem = "产品图无法读取：" + error.Message; return; }
        }
    }

    private void RaiseModelPhotoChanged()
    {
        // Starts the identity and aspect reads before notifying, so the bindings see the updated
        // request state.
        QueueOutfitIdentityRead();
        QueueImageAspectReads();
        foreach (var property in new[]
        {
            nameof(IsImageIdentitySpecified), nameof(IsImageIdentityOutfit), nameof(IsImageIdentityRandom),
            nameof(CanUseRandomIdentity), nameof(RandomIdentitySummary),
            nameof(ImageOutfitIdentityChoices), nameof(ImageOutfitIdentityIndex),
            nameof(ImageIdentityPreviewPath), nameof(ImageIdentitySummary),
            nameof(ShowImageDirectorMode), nameof(UseImageDirectorMode), nameof(PhotoReferenceHelp),
            nameof(ShowImageCaptureLook), nameof(ShowPhotoFixedActions), nameof(PhotoFixedActionsEnabled),
            nameof(PhotoFixedActionsHint), nameof(PhotoFixedActionsSummary),
            nameof(ImageIdentitySourceLabel), nameof(ImageGenerationSummary),
            nameof(ImageShotSchedule), nameof(ImageShotScheduleHint),
            nameof(ImageImportedOutfitPath), nameof(ImageImportedOutfitSummary),
            nameof(ImportedOutfitPreviewPath), nameof(ImportedOutfitName), nameof(ImageProductDetailTiles),
            nameof(ImageAspectRatioSummary),
        })
            OnPropertyChanged(property);
    }

    private string? _outfitIdentityReadKey;
    private System.Threading.Tasks.Task? _outfitIdentityRead;

    private void QueueOutfitIdentityRead()
    {
        // Runs only for image tasks in outfit-identity mode, and only when HeadCrop.Faces is
        // non-null.
        if (!IsImageTask || !IsImageIdentityOutfit || HeadCrop.Faces == null) return;
        try
        {
            var paths = AllImagePaths.ToArray();
            // The key fingerprints the current image paths; because it is stored before the read
            // starts, an unchanged image set never triggers a second read.
            var key = ModelPhotoBatchSettings.IdentityFingerprint(paths);
            if (_outfitIdentityReadKey == key) return;
            _outfitIdentityReadKey = key;
            // The current choice revision is captured, so a user pick made during the read
            // invalidates the result.
            _outfitIdentityRead = ReadOutfitIdentityAsync(paths, key, _outfitIdentityChoiceRevision);
        }
        catch { /* 读不出就算了：整套搭配照样可用，只是不自动聚焦 */ }
    }

    private async System.Threading.Tasks.Task ReadOutfitIdentityAsync(string[] paths, string key, int revision)
    {
        try
        {
            // A found result is ignored if the key, the revision or the path list no longer
            // matches the state captured when the read began.
            var found = await System.Threading.Tasks.Task.Run(() =>
                ModelPhotoBatchSettings.FindOutfitIdentity(paths));
            // 读取期间图片或选择已变——结果作废
            if (found == null || _outfitIdentityReadKey != key || revision != _outfitIdentityChoiceRevision
                || !paths.SequenceEqual(AllImagePaths, StringComparer.OrdinalIgnoreCase)) return;
            // 把识别对象对准找到的那张
            _imageOutfitIdentityIndex = Math.Max(0, Array.IndexOf(paths, found));
            // This re-raise calls QueueOutfitIdentityRead again, but the key is unchanged, so it
            // returns without starting a new read.
            RaiseModelPhotoChanged();
        }
        catch { }
    }

    /// <summary>
    /// The owner key joins both account tokens, so a change to either one invalidates the chosen
    /// voice.
    /// </summary>
    private string OwnVoiceOwner => Services.Settings.CloudSubaccountToken + "|" + Services.Settings.CloudAccountToken;

    /// <summary>当前账号下选中的自己的音色；换了账号则为空。</summary>
    public string SelectedOwnVoiceId => _ownVoiceOwner == OwnVoiceOwner ? _ownVoiceId ?? "" : "";

    /// <summary>
    /// The summary follows SelectedOwnVoiceId, so after an account switch it shows the prompt text
    /// again.
    /// </summary>
    public string OwnVoiceSummary => SelectedOwnVoiceId.Length > 0
        ? $"已选：{_ownVoiceLabel} · 用于人物讲解或旁白"
        : "保存自己的音色，用于人物讲解或旁白";

    public void SelectOwnVoice(string voiceId, string label)
    {
        _ownVoiceId = voiceId;
        _ownVoiceLabel = label;
        // Records the account at selection time; switching accounts hides the selection without
        // clearing the stored id.
        _ownVoiceOwner = OwnVoiceOwner;
        OnPropertyChanged(nameof(SelectedOwnVoiceId));
        OnPropertyChanged(nameof(OwnVoiceSummary));
    }

    public IReadOnlyList<string> PhotoBackgroundPaths => PhotoBackgrounds.Select(item => item.Path).ToArray();
    public bool HasPhotoBackground => PhotoBackgrounds.Count > 0;
    public bool CanAddPhotoBackground => PhotoBackgrounds.Count < MaxPhotoBackgroundImages;
    /// <summary>
    /// Backgrounds rotate per shot, so the label reports how many are set.
    /// </summary>
    public string PhotoBackgroundLabel => HasPhotoBackground ? $"本次背景：{PhotoBackgrounds.Count} 张（按张轮换）" : "";
    public string PhotoBackgroundHelpText => HasPhotoBackground
        ? "背景参考已指定：本次会覆盖风格自带背景，多张按拍摄张数轮换；原图不会修改。"
        : "可选：指定拍摄背景；多张按拍摄张数轮换。留空则跟随摄影参考/风格背景。";

    /// <summary>是否显示背景参考输入：只用于人物照片；导演模式或固定动作时不显示。</summary>
    public bool ShowPhotoBackgroundInput
    {
        get
        {
            // The rules are checked in order and the first match decides; product photos and
            // non-person photos never show the input.
            if (!IsPersonPhoto || IsProductPhoto) return false;
            if (ImageReplicatePose || HasPhotoStyleReference) return true;
            if (UseImageDirectorMode || CaptureLibraryActionMatchCount() > 0
                || CaptureFixedActions().Any(id => !string.IsNullOrWhiteSpace(id))) return false;
            if (HasReferenceBatch) return true;
            if (HasPhotoBatch) return ImageReplicatePose || HasPhotoStyleReference || HasAppearanceImage || HasStyleReferenceImages;
            // Without batches, the input shows unless the identity mode index is 2.
            return ImageIdentityModeIndex != 2;
        }
    }

    public ImageAppendResult SetPhotoBackgroundPaths(IReadOnlyList<string> paths)
    {
        // Set replaces the list, while AppendPhotoBackgroundPathsDetailed adds to it; both go
        // through the same core.
        PhotoBackgrounds.Clear();
        return AddPhotoBackgroundPathsCore(paths);
    }

    public ImageAppendResult AppendPhotoBackgroundPathsDetailed(IReadOnlyList<string> paths)
        => AddPhotoBackgroundPathsCore(paths);

    private ImageAppendResult AddPhotoBackgroundPathsCore(IReadOnlyList<string> paths)
    {
        // existing.Add filters duplicates both against the current list and within the incoming
        // batch, ignoring case.
        var (candidates, rejected) = SplitReadable(paths);
        var existing = PhotoBackgrounds.Select(item => item.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fresh = candidates.Where(existing.Add).ToList();
        // With a hypothetical limit of 3, two present and three fresh paths, one is added and two
        // are reported as over the limit.
        var room = Math.Max(0, MaxPhotoBackgroundImages - PhotoBackgrounds.Count);
        var nextPaths = fresh.Take(room).ToList();

        foreach (var path in nextPaths)
            PhotoBackgrounds.Add(new LocalImageItem(path, null));
        // Notifies when anything was added, left out for lack of room or rejected as unreadable.
        if (nextPaths.Count > 0 || fresh.Count > nextPaths.Count || rejected.Count > 0)
            RaisePhotoBackgroundChanged();
        // The result reports the added count, the overflow count and the rejected paths.
        return new ImageAppendResult(nextPaths.Count, fresh.Count - nextPaths.Count, rejected);
    }

    public void RemovePhotoBackground(LocalImageItem item)
    {
        // A null item or one not in the list leaves everything unchanged.
        if (item is null || !PhotoBackgrounds.Remove(item)) return;
        RaisePhotoBackgroundChanged();
    }

    public void ClearPhotoBackgrounds()
    {
        // Buyer-show state is cleared even when there are no backgrounds to remove.
        BuyerShowStyling = null;
        BuyerShowFramingPlan = null;
        PendingBuyerShow = null;
        if (PhotoBackgrounds.Count == 0) return;
        PhotoBackgrounds.Clear();
        RaisePhotoBackgroundChanged();
    }

    private void RebuildPhotoBackgroundTiles()
    {
        // The tiles mirror the background list, followed by one add placeholder at the end.
        PhotoBackgroundTiles.Clear();
        foreach (var item in PhotoBackgrounds) PhotoBackgroundTiles.Add(item);
        PhotoBackgroundTiles.Add(LocalImageItem.CreateAddPlaceholder());
    }

    private void RaisePhotoBackgroundChanged()
    {
        OnPropertyChanged(nameof(PhotoBackgroundPaths));
        OnPropertyChanged(nameof(HasPhotoBackground));
        OnPropertyChanged(nameof(CanAddPhotoBackground));
        OnPropertyChanged(nameof(PhotoBackgroundLabel));
        OnPropertyChanged(nameof(PhotoBackgroundHelpText));
        OnPropertyChanged(nameof(ShowPhotoBackgroundInput));
        // Readiness and both submit commands depend on the background state.
        RefreshReadiness();
        RunCommand.NotifyCanExecuteChanged();
        ImageSubmitCommand.NotifyCanExecuteChanged();
    }

    /// <summary>照片批次的提交入口。</summary>
    public Func<System.Threading.Tasks.Task>? PhotoBatchSubmitRequested { get; set; }

    /// <summary>
    /// A null list compares as false, so HasPhotoBatch is then false.
    /// </summary>
    public bool HasPhotoBatch => PhotoBatchItems?.Count > 0;

    public bool ShowProductPhotoBatchGallery => HasPhotoBatch && !HasBuyerShowPhotoBatchItems;
    public bool CanRestartPhotoBatch => !IsSubmitting && PhotoBatchItems?.Any(item => item.Submitted) == true;

    /// <summary>
    /// Counts selected items that have not been submitted yet.
    /// </summary>
    public int PhotoBatchCount => PhotoBatchItems?.Count(item => item.IsSelected && !item.Submitted) ?? 0;
    /// <summary>
    /// With buyer-show batches, each product runs once per batch; e.g. 3 products × 2 batches = 6
    /// tasks.
    /// </summary>
    public int PhotoBatchTaskCount => _buyerShowPhotoBatches.Count > 0 ? PhotoBatchCount * _buyerShowPhotoBatches.Count : PhotoBatchCount;
    /// <summary>
    /// Non-buyer-show items contribute the summed photo counts of all buyer-show batches (each
    /// clamped to 1–MaxPhotos) or ImageGenerationCount; buyer-show items contribute their own path
    /// count, clamped to 1–12.
    /// </summary>
    public int SelectedPhotoBatchShotCount => PhotoBatchItems.Where(item => item.IsSelected && !item.Submitted).Sum(item =>
        !item.Unit.BuyerShow
            ? (_buyerShowPhotoBatches.Count > 0
                ? _buyerShowPhotoBatches.Sum(batch => Math.Clamp(batch.Photos.Count, 1, BuyerShowPhotoBatch.MaxPhotos))
                : ImageGenerationCount)
            : Math.Clamp(item.Unit.Paths.Count, 1, 12));

    /// <summary>
    /// The wording depends on the batch kind: reference batch, product × buyer-show batches,
    /// buyer-show photo batches, or plain tasks times the generation count.
    /// </summary>
    public string PhotoBatchSummary =>
        !HasReferenceBatch
            ? _buyerShowPhotoBatches.Count > 0
                ? $"商品批量 {PhotoBatchCount} 个商品 × {_buyerShowPhotoBatches.Count} 个买家秀批次 = {PhotoBatchTaskCount} 个任务 · 共生成 {SelectedPhotoBatchShotCount} 张"
                : PhotoBatchItems?.Any(item => item.Unit.BuyerShow) == true
                    ? $"批量 {PhotoBatchItems.Count} 个照片批次 · 已选 {PhotoBatchCount} 个 · 共生成 {SelectedPhotoBatchShotCount} 张"
                    : $"批量 {PhotoBatchItems?.Count ?? 0} 个任务 · 已选 {PhotoBatchCount} 个 · 共生成 {PhotoBatchCount * ImageGenerationCount} 张"
            : $"批量 {PhotoBatchItems?.Count ?? 0} 个任务 · 已选 {PhotoBatchCount} 个 · 参考图合计 {ReferenceBatchTotalShots} 张";

    // ---- 参考图批次 ----

    public bool HasReferenceBatch => ReferenceBatchItems?.Count > 0;
    /// <summary>
    /// Counts only the selected reference images.
    /// </summary>
    public int ReferenceBatchSelectedCount => ReferenceBatchItems.Count(item => item.IsSelected);
    public IReadOnlyList<string> ReferenceBatchSelectedPaths =>
        ReferenceBatchItems.Where(item => item.IsSelected).Select(item => item.Path).ToArray();
    public string ReferenceBatchSelectionSummary =>
        $"已选 {ReferenceBatchSelectedCount}/{ReferenceBatchItems.Count} 张参考图";

    public int ReferenceBatchVariations
    {
        get => _referenceBatchVariations;
        set
        {
            // Changes are ignored while a submission is running; otherwise the value is clamped by
            // the plan's rule and dependent state is notified.
            if (IsSubmitting) return;
            var clamped = PhotoReferenceBatchPlan.ClampVariations(value);
            if (!SetProperty(ref _referenceBatchVariations, clamped)) return;
            OnPropertyChanged(nameof(ReferenceBatchVariationsText));
            NotifyReferenceBatchChanged();
        }
    }
}
