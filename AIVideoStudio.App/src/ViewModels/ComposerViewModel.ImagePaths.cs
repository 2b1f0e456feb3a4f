/*
 * Manages the composer's input images: model images (a primary slot plus extras), required
 * photography style references, product images, and the photo-shoot options stored in settings.
 * Picked paths are first screened, either by an existence check in SplitReadable or by a preview
 * load in ScreenImagePaths. The add methods then cut each batch to the free room, create
 * LocalImageItem entries, raise the related property notifications and call RefreshReadiness.
 * Model, appearance and product images share the single InputImageLimit quota shown by
 * TotalImageCount. Style references have their own MaxStyleReferenceImages cap. Adding a new batch
 * while a photo style is derived clears that style and the old references first.
 */
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class ComposerViewModel : ObservableObject
{
    /// <summary>
    /// Clamps the stored default into the JobRecord range and caches it in
    /// _loadedDefaultImageGenerationCount, so later calls only push a changed default. A user's
    /// edited count survives repeated calls while the setting stays the same. A stored value above
    /// JobRecord.MaxImageGenerationCount is lowered to that maximum before the comparison.
    /// </summary>
    private void ApplyDefaultImageGenerationCount()
    {
        int count = Math.Clamp(Services.Settings.DefaultImageGenerationCount, JobRecord.MinImageGenerationCount, JobRecord.MaxImageGenerationCount);
        if (count == _loadedDefaultImageGenerationCount) return;
        _loadedDefaultImageGenerationCount = count;

        // 产品图是一对一合成，本质不是候补抽卡。
        if (!IsProductPhoto)
            ImageGenerationCount = count;
    }

    /// <summary>
    /// Runs only for image tasks. Product photos are reset to exactly 1. Other modes keep the
    /// user's count, pulled back into the JobRecord range, and it is assigned only when clamping
    /// actually changed it.
    /// </summary>
    private void ResetImageGenerationCountForNextTask()
    {
        if (!IsImageTask) return;
        if (IsProductPhoto)
        {
            ImageGenerationCount = 1;
            return;
        }

        int count = Math.Clamp(ImageGenerationCount, JobRecord.MinImageGenerationCount, JobRecord.MaxImageGenerationCount);
        if (count != ImageGenerationCount) ImageGenerationCount = count;
    }

    private void PersistImageGenerationCount(int count)
    {
        // Product photos never write the default, and an unchanged value skips the save. Otherwise
        // a clone of the current settings is edited and handed to SaveSettings, unlike the
        // photo-shot setters below, which edit Services.Settings in place.
        if (IsProductPhoto || Services.Settings.DefaultImageGenerationCount == count) return;
        var settings = Services.CloneCurrentSettings();
        settings.DefaultImageGenerationCount = count;
        Services.SaveSettings(settings);
    }

    /// <summary>
    /// 图片模式数量的说明文案。这次生成 1..30 张即全部交付。
    /// </summary>
    public string ImageGenerationHint =>
        $"这一次生成 {ImageGenerationCount} 张模特照" +
        "（1–30 张）。";

    /// <summary>当前服务线路能否把图片或视频参考角色用于连续分镜。</summary>
    public bool SupportsCompilationMode => Services.ActiveSupportsCompilationMode;
    /// <summary>
    /// The compilation card needs both a video task and a service route that reports compilation
    /// support.
    /// </summary>
    public bool ShowCompilationCard => IsVideoTask && SupportsCompilationMode;
    public bool ShowOriginalSwitch => !IsCompilationMode;

    // ---------- 可排序图片格 ----------

    /// <summary>主图槽（Image）在合并栅格里的那一格。图片索引 1（AI 先看见）。</summary>
    public ExtraImageSlot PrimaryImageTile { get; }

    /// <summary>把「主图格 + 追加的图 + 末尾的虚线加号格」重新拼成一行。顺序就是 AI 看图的先后。</summary>
    private void RebuildImageTiles()
    {
        // The primary tile always comes first. The dashed add tile is appended only once the
        // primary slot has a file, so an empty grid shows a single primary tile. Example: a
        // primary file and two extras give four tiles: primary, extra 1, extra 2, add.
        ImageTiles.Clear();
        ImageTiles.Add(PrimaryImageTile);
        foreach (var slot in ExtraImages) ImageTiles.Add(slot);
        if (PrimaryImageTile.HasFile) ImageTiles.Add(ExtraImageSlot.CreateAddPlaceholder());
    }

    /// <summary>把摄影参考图拼成一行可拖动栅格，末尾带虚线加号格。顺序写进提示词。</summary>
    private void RebuildStyleReferenceTiles()
    {
        // Unlike the model grid, this grid always ends with the add tile, even when there are no
        // references yet.
        StyleReferenceTiles.Clear();
        foreach (var item in StyleReferenceImages) StyleReferenceTiles.Add(item);
        StyleReferenceTiles.Add(LocalImageItem.CreateAddPlaceholder());
    }

    /// <summary>把产品图拼成一行可拖动栅格，末尾带虚线加号格。</summary>
    private void RebuildProductTiles()
    {
        // Same layout as the style grid: the product items in list order, then one add tile, even
        // when the list is empty.
        ProductTiles.Clear();
        foreach (var item in ProductImages) ProductTiles.Add(item);
        ProductTiles.Add(LocalImageItem.CreateAddPlaceholder());
    }

    /// <summary>一共带几张模特图（主图 + 追加的）。</summary>
    public int ImageCount => 1 + ExtraImages.Count;

    /// <summary>所有图，主图在前、追加的随后（与格子顺序一致）。</summary>
    public IReadOnlyList<string> AllImagePaths
    {
        get
        {
            // Blank paths are skipped, so this list can be shorter than ImageCount, which always
            // counts the primary slot. With no primary file and no extras, ImageCount is 1 but
            // this list is empty.
            var list = new List<string>();
            if (!string.IsNullOrWhiteSpace(Image.Path)) list.Add(Image.Path);
            list.AddRange(ExtraImages.Select(slot => slot.Path).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!));
            return list;
        }
    }

    public bool HasExtraImages => ExtraImages.Count > 0;

    /// <summary>
    /// Product images count toward submission for image tasks and for single-video tasks; other
    /// video modes submit none. Example for an image task with the appearance image in use, two
    /// extras and three products: TotalImageCount = 1 + 3 + 3 = 7.
    /// </summary>
    private int SubmittedProductImageCount => !IsVideoTask || IsVideoSingle ? ProductImages.Count : 0;

    /// <summary>实际随图像或视频请求提交的本地图片总数。</summary>
    public int TotalImageCount => (UsesAppearanceImage ? 1 : 0) + ImageCount + SubmittedProductImageCount;

    /// <summary>当前模式的输入图片总数是否还能再加。</summary>
    public bool HasImageRoom => TotalImageCount < InputImageLimit;

    /// <summary>给界面显示的一行小字：现在几张图、还能加几张。</summary>
    public string ImageCountText =>
        $"模特图 {ImageCount} 张" +
        (SubmittedProductImageCount > 0 ? $" + 产品图 {SubmittedProductImageCount} 张" : string.Empty) +
        (UsesAppearanceImage ? " + 形象图 1 张" : string.Empty) +
        $"，共 {TotalImageCount} 张（上限 {InputImageLimit} 张）" +
        (HasImageRoom ? "" : " —— 已达上限");

    /// <summary>
    /// 一句人话说明：多张图是被当成什么交给 AI 的。图片模式里，多图就是「同一套衣服的多个角度」。
    /// </summary>
    public string AssignmentPreview =>
        ImageCount > 1
            ? (IsCompilationMode
                ? $"提示词里会写明：第 1 段穿图 1、第 2 段穿图 2……到图 {ImageCount} 后回到图 1 循环。"
                : $"这 {ImageCount} 张会当作**同一套衣服的不同角度**（正/背面、细节）一起交给 AI，" +
                  "它会把各张上看到的服装特征合并成一份描述（不会当成好几套衣服）。")
            : $"只有一张图。同一件衣服的正反面、细节都可以一起选进来（最多 {InputImageLimit} 张），" +
              "AI 会把它们写成一件完整的描述。";

    /// <summary>
    /// 空态按钮文案。
    /// </summary>
    public string ImagePickButtonText =>
        !Image.HasFile && ExtraImages.Count <= 0 ? "选择图片（可多选）" : "再加图片（可多选）";

    /// <summary>
    /// 选图入口前的功能筛选。只按实际能不能用分流：能用的交给调用方；用不了的另外收起来，
    /// 由调用方提示用户；预览取不到的图仍然可用，只单独报告。
    /// </summary>
    public static ImagePickScreening ScreenImagePaths(IReadOnlyList<string> paths)
    {
        // Each path goes into exactly one of two buckets, candidates or unusable. Candidates keep
        // their input order. A candidate whose preview did not load also adds a message to
        // previewFailures, so the caller can warn about it without dropping the image.
        var candidates = new List<string>();                                       // 实际能用的
        var unusable = new List<string>();                                         // 坏文件/路径异常
        var previewFailures = new List<string>();                                  // 真实图片，只是本次预览取不到
        foreach (var raw in paths)
        {
            // Blank entries cannot be loaded at all and are reported with a generic message rather
            // than a file name.
            if (string.IsNullOrWhiteSpace(raw))
            {
                unusable.Add("有一张图没有拿到本地路径（可能来自网盘/手机等虚拟位置），已经跳过。");
                continue;
            }
            // 预览读取失败不等于坏文件；只有硬失败才算用不了。
            var preview = ImagePreviewFactory.Load(raw, ImagePreviewFactory.DefaultMaxEdge);
            // Only a hard failure excludes the path. The loader's own message is preferred, with a
            // file-name fallback when it gives none.
            if (preview.IsHardFailure)
            {
                unusable.Add(preview.Message ?? $"这张图用不了：{ImagePreviewFactory.FileName(raw)}");
                continue;
            }

            candidates.Add(raw);
            if (!preview.Succeeded)
                previewFailures.Add(preview.Message ?? $"这张图的预览取不出来：{ImagePreviewFactory.FileName(raw)}");
        }
        return new ImagePickScreening(candidates, unusable, previewFailures);
    }

    /// <summary>设置主图（并清空追加的图 —— 例如从占位/历史记录恢复的场景）。</summary>
    public int SetImagePaths(IReadOnlyList<string> paths) => AddImagePathsCore(paths, 1, true).DroppedByLimit;

    /// <summary>设置主图并返回文件读取分流结果。</summary>
    public ImageAppendResult SetImagePathsDetailed(IReadOnlyList<string> paths) => AddImagePathsCore(paths, 1, true);

    /// <summary>再加几张图（追加到后面的槽），返回因上限没能加上的张数。</summary>
    public int AppendImagePaths(IReadOnlyList<string> paths) => AddImagePathsCore(paths, 0, false).DroppedByLimit;

    /// <summary>再加几张图并返回读取分流结果。</summary>
    public ImageAppendResult AppendImagePathsDetailed(IReadOnlyList<string> paths) => AddImagePathsCore(paths, 0, false);

    /// <summary>
    /// Pipeline: clear the complete-outfit target, split out unreadable paths, drop duplicates, cut
    /// the batch to the shared quota, add and probe each image, then notify. The returned result
    /// holds the added count, the count dropped by the limit, and the read-failure messages.
    /// </summary>
    private ImageAppendResult AddProductImagePathsCore(IReadOnlyList<string> paths)
    {
        // 只有「整装上传」交互会把 UI 语义设为 true。刷新任务或旧素材恢复也走本入口，
        // 这里必须再次收口，避免把非本次交互的图片混成整装。
        SetCompleteOutfitTarget(false);
        var (readable, failures) = SplitReadable(paths);
        // Existing product paths, compared case-insensitively, seed the duplicate filter.
        var known = ProductImages.Select(item => item.Path)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // HashSet.Add returns false for a path already present, so this removes repeats against
        // existing items and within the batch itself. Example: existing "A.png" and batch [a.png,
        // B.png, b.png] leave only B.png.
        readable = readable.Where(path => known.Add(path)).ToList();
        // Even when nothing new is added, notifications and readiness still run and the read
        // failures are returned to the caller.
        if (readable.Count == 0)
        {
            RaiseProductImagesChanged();
            RefreshReadiness();
            return new ImageAppendResult(0, 0, failures);
        }

        // 模特图、形象图与已有的产品图共享同一份输入图片配额。
        int usedSlots = ImageCount + (UsesAppearanceImage ? 1 : 0) + ProductImages.Count;
        // Used slots count every product image, including ones a multi-scene video would not
        // submit. The Math.Max guard keeps the capacity at 0 when the quota is already overfilled.
        // Example: with a limit of 8 and 1 + 0 + 5 = 6 slots used, the capacity is 2, so a batch
        // of 3 accepts 2 and reports 1.
        int capacity = Math.Max(0, InputImageLimit - usedSlots);
        var accepted = readable.Take(capacity).ToList();
        if (accepted.Count < readable.Count)
        {
            // Fires only when something was cut, and passes the number of dropped images.
            ImageLimitExceeded?.Invoke(readable.Count - accepted.Count);
        }

        foreach (var path in accepted)
        {
            // The item is added before probing, so an image whose probe throws or fails validation
            // stays in the list.
            ProductImages.Add(new LocalImageItem(path, null));
            // 这里不解码图片像素，只发起媒体探测并按当前活动配置校验。
            try
            {
                var media = MediaProbe.Probe(path);
                var validation = MediaProbe.ValidateAgainstLimits(media, Services.ActiveInputLimits?.For(MediaKind.Image));
                // Only the first validation error is kept. Later problems do not overwrite
                // _productImageProblem until it is cleared or revalidated.
                if (!validation.IsValid && _productImageProblem is null)
                    _productImageProblem = validation.ErrorText;
            }
            catch (Exception ex)
            {
                // A probe exception is logged with the path and exception type, then swallowed so
                // the rest of the batch is still added.
                Services.Logger.Write($"产品图校验读不出来：{path}（{ex.GetType().Name}: {ex.Message}）");
            }
        }

        RaiseProductImagesChanged();
        RefreshReadiness();
        return new ImageAppendResult(accepted.Count, readable.Count - accepted.Count, failures);
    }

    /// <summary>移除一张产品图，并让首页的图片配额可以立即恢复到可加状态。</summary>
    public void RemoveProductImage(LocalImageItem? item)
    {
        // A null item, or one not in the list, returns without side effects. Otherwise the
        // remaining images are revalidated and the outfit and white-board choices are reset.
        if (item is null || !ProductImages.Remove(item)) return;
        RevalidateProductImages();
        // 移除图片后，已选的整装关系和「整装」模式都没了依据。
        SetCompleteOutfitTarget(false);
        IsWhiteBoardStyling = false;
        RaiseProductImagesChanged();
        RefreshReadiness();
    }

    /// <summary>清空本次产品图。</summary>
    public void ClearProductImages()
    {
        ProductImages.Clear();
        // With no images left there is nothing to revalidate, so the stored problem text is
        // cleared directly.
        _productImageProblem = null;
        // 清图后旧选择不再可执行；重置整装语义。
        SetCompleteOutfitTarget(false);
        IsWhiteBoardStyling = false;
        RaiseProductImagesChanged();
        RefreshReadiness();
    }

    private void RaiseProductImagesChanged()
    {
        // 已选配饰里去掉不再属于产品图列表的路径。
        _selectedAccessoryPaths?.RemoveWhere(path =>
            !ProductImagePaths.Contains(path, StringComparer.OrdinalIgnoreCase));
        OnPropertyChanged(nameof(ProductSlotTitle));
        OnPropertyChanged(nameof(AccessorySourceLabel));
        OnPropertyChanged(nameof(HasImportedOutfit));
        OnPropertyChanged(nameof(AccessoryHint));
        OnPropertyChanged(nameof(HasProductImages));
        OnPropertyChanged(nameof(ProductPickButtonText));
        OnPropertyChanged(nameof(ProductImageCountText));
        RaiseImageCountChanged();
    }

    public MediaAssetViewModel Video { get; }
    public bool IsImageMode
    {
        get => IsImageTask;
        // Any false value switches to a video task, so this bool covers only the image and video
        // kinds.
        set => TaskKind = value ? JobTaskKind.Image : JobTaskKind.Video;
    }

    /// <summary>
    /// 配饰来源说明：图片模式下提示分析费用已包含在图片价格中。
    /// </summary>
    public string AccessoryHint
    {
        get
        {
            // Video tasks get an empty hint. Image tasks prefix the current accessory source
            // label.
            if (!IsImageTask) return string.Empty;
            return $"{AccessorySourceLabel}准备分析已包含在图片价格中。";
        }
    }

    /// <summary>图片模式的「人物保真」开关：开启时完全使用参考图中的人物。</summary>
    public bool ImagePreserveReferencePortrait
    {
        // false=自由发挥；true=完全使用参考图中的人物。索引 2 固定为后者。
        get => IsPersonPhoto && ImageIdentityModeIndex == 2;
        // Turning the switch off always goes to index 0, not to any earlier choice. The getter
        // also requires IsPersonPhoto, so it reads false at index 2 outside person photos.
        set => ImageIdentityModeIndex = value ? 2 : 0;
    }

    /// <summary>有形象图且形象输入可用时才把形象图纳入输入；否则不占用输入槽位。</summary>
    private bool UsesAppearanceImage => HasAppearanceImage && AppearanceInputEnabled;

    /// <summary>指定了模特时，形象参考才有实际用途。</summary>
    public bool AppearanceInputEnabled => IsImageTask ? IsImageIdentitySpecified : VideoUsesSpecifiedModel;
    /// <summary>
    /// A disabled appearance input is drawn at half opacity rather than hidden.
    /// </summary>
    public double AppearanceInputOpacity => AppearanceInputEnabled ? 1.0 : 0.5;
    /// <summary>
    /// The hint follows the preserve switch: a face and hair carry-over sentence when on, a style
    /// and pose sentence when off.
    /// </summary>
    public string ReferencePortraitHint => ImagePreserveReferencePortrait
        ? "每张沿用本张摄影参考的人脸与发型。"
        : "决定摄影风格、构图、光线与姿势。";
    public string AppearanceInputHint
    {
        get
        {
            if (!IsImageTask) return "提供模特面部、发型、妆容等参考。";
            return IsImageIdentitySpecified
                ? "提供人物脸、发型与可见身份特征，完整原图作为参考。"
                : "切到指定模特后使用此图，现有选择会保留。";
        }
    }

    /// <summary>
    /// 配饰来源：整装随穿图、沿用摄影参考或使用已导入商品图。
    /// </summary>
    public bool ImageAccessoriesUseOutfit
    {
        get => ImageAccessorySourceIndex == 0;
        // Only true selects. Assigning false leaves the index unchanged, so radio-style bindings
        // cannot clear the choice.
        set { if (value) ImageAccessorySourceIndex = 0; }
    }

    public bool ImageAccessoriesKeepReference
    {
        get => ImageAccessorySourceIndex == 1;
        set { if (value) ImageAccessorySourceIndex = 1; }
    }

    /// <summary>
    /// 配饰来源单源状态，0 是随整装穿图、1 是沿用摄影参考、2 是使用导入商品图。
    /// </summary>
    public int ImageAccessorySourceIndex
    {
        get => _imageAccessorySourceIndex;
        set
        {
            // Out-of-range values are clamped first; for example 5 is stored as 2. Dependent
            // properties are raised only when SetProperty reports an actual change.
            if (SetProperty(ref _imageAccessorySourceIndex, Math.Clamp(value, 0, 2)))
            {
                OnPropertyChanged(nameof(AccessorySourceLabel));
                OnPropertyChanged(nameof(AccessoryHint));
                OnPropertyChanged(nameof(SelectedImageAccessorySource));
                OnPropertyChanged(nameof(ImageAccessoriesUseOutfit));
                OnPropertyChanged(nameof(ImageAccessoriesKeepReference));
            }
        }
    }

    /// <summary>
    /// Index 0 and any other value fall through to the returns-outfit source, though the clamp in
    /// the setter keeps the index within 0..2.
    /// </summary>
    public ModelPhotoAccessorySource SelectedImageAccessorySource =>
        ImageAccessorySourceIndex switch
        {
            1 => ModelPhotoAccessorySource.PhotographyReference,
            2 => ModelPhotoAccessorySource.ProductImages,
            _ => ModelPhotoAccessorySource.CurrentReturnsOutfit,
        };

    /// <summary>
    /// 复刻姿势：AI 把每张参考图的动作读出来还原。
    /// 有摄影风格参考时，复刻状态会被强制为关闭。
    /// </summary>
    public bool ImageReplicatePose
    {
        get => _imageReplicatePose;
        set
        {
            // While a photo style reference exists, true is forced to false, so turning the switch
            // on is ignored and the field ends up off.
            if (HasPhotoStyleReference) value = false;
            if (SetProperty(ref _imageReplicatePose, value))
            {
                OnPropertyChanged(nameof(ReplicatePoseHint));
                OnPropertyChanged(nameof(ReplicatePoseSwitchText));
                OnPropertyChanged(nameof(ShowPhotoFramingSettings));
                OnPropertyChanged(nameof(ImageFramingSummary));
                OnPropertyChanged(nameof(ImageFramingMixSummary));
                OnPropertyChanged(nameof(ImageFramingPlanSummary));
                RaiseModelPhotoChanged();
                NotifyReferenceBatchChanged();
                ApplyDefaultTitleIfUntouched();
            }
        }
    }

    /// <summary>复刻卡右上角的开关文字。</summary>
    public string ReplicatePoseSwitchText => _imageReplicatePose
        ? "已打开：照参考图原样复刻动作与镜头"
        : "关闭：分析出 N 条互不相同的动作";

    public string ReplicatePoseHint => _imageReplicatePose
        ? "已打开：先一次分析全部摄影参考，再逐张使用对应的原动作、背景和裁切描述复刻 —— 动作、景别、机位与镜头方向、视线、表情保持一致，人物来源由所选身份决定。"
        : "关闭：AI 先读参考模特图，给出 N 条互不相同的动作（几张图动作不一样）。";

    public bool IsImageTask => TaskKind == JobTaskKind.Image;
    public bool IsVideoTask => TaskKind == JobTaskKind.Video;

    public string TaskKindHint => IsImageTask
        ? "生成图片：选要被拍的那位（模特图，可多张：正面/背面/不同人物）、**必选**的拍摄风格参考（参考模特图，可多张）、可选的定妆形象图，再定一次出几张。"
        : "生成视频：模特图 + 参考视频，把参考片里的人换成你的模特、商品换成你的货。";

    public string CostCardTitle => IsImageTask ? "费用（生成前）" : "费用预估（生成前）";
    public string LedgerUnitHint => IsImageTask ? "按张计费（图片）" : "按秒计费（视频）";

    // ------- 摄影参考图（多张，必选）-------

    /// <summary>摄影参考图路径（按添加顺序，写进提示词）。</summary>
    public IReadOnlyList<string> StyleReferenceImagePaths =>
        StyleReferenceImages.Select(item => item.Path).ToList();

    public bool HasStyleReferenceImages => StyleReferenceImages.Count > 0;

    /// <summary>空态时是「必选」，已有图时换成「再加一张」。</summary>
    public string StyleReferencePickButtonText => HasStyleReferenceImages ? "再加参考模特图" : "选择参考模特图";

    /// <summary>
    /// 必选的摄影风格参考的说明文案。
    /// </summary>
    public string StyleReferenceHint =>
        "必选，可多张。放我们想要的那种拍摄风格：光线、构图、背景、姿势氛围。" +
        "它只决定「怎么拍」——不决定「是谁」（长相与穿搭由模特图和形象图决定），也不换商品。" +
        $"最多 {MaxStyleReferenceImages} 张。";

    /// <summary>「已选 N 张摄影参考」的一行小字。</summary>
    public string StyleReferenceImageCountText
    {
        get
        {
            // With references present, at most the first three file names are joined. An ellipsis
            // marks any beyond three; five references show three names followed by "…".
            if (StyleReferenceImages.Count == 0)
                return "未选择参考模特图（必选：它决定拍摄风格）";
            var names = string.Join("、",
                StyleReferenceImages.Take(3).Select(item => item.FileName));
            return $"已选 {StyleReferenceImages.Count} 张参考模特图：{names}{(StyleReferenceImages.Count > 3 ? "…" : string.Empty)}";
        }
    }

    /// <summary>设置摄影参考图（先清空再加）。</summary>
    public int SetStyleReferenceImagePaths(IReadOnlyList<string> paths, string? previewPath = null)
    {
        // The photo style and both stores are cleared before adding, and the one previewPath is
        // applied to every path in the batch.
        ClearPhotoStyle();          // 换图 = 换拍摄风格，基于旧风格的输入也要清
        StyleReferenceImages.Clear();
        _styleReferenceDisplayPaths.Clear();
        return AddStyleReferenceImagePathsCore(paths, previewPath).DroppedByLimit;
    }

    /// <summary>追加摄影参考图（不超上限）。</summary>
    public int AppendStyleReferenceImagePaths(IReadOnlyList<string> paths)
        => AddStyleReferenceImagePathsCore(paths).DroppedByLimit;

    /// <summary>追加摄影参考；返回有效数量和读取分类。</summary>
    public ImageAppendResult AppendStyleReferenceImagePathsDetailed(IReadOnlyList<string> paths)
        => AddStyleReferenceImagePathsCore(paths);

    /// <summary>追加单张摄影参考，并按需要替换预览；拍摄风格照的便捷入口。</summary>
    public ImageAppendResult AppendStyleReferenceImage(string path, string? previewPath = null)
    {
        // 已有摄影风格时，这是新一次输入，旧风格不再成立，和路径替换/清空对齐。
        if (HasPhotoStyleReference) { ClearPhotoStyle(); StyleReferenceImages.Clear(); _styleReferenceDisplayPaths.Clear(); }
        // A missing file returns the raw path itself in the failure list, not a message. The check
        // here uses File.Exists directly rather than the long-path-safe helper.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new ImageAppendResult(0, 0, new[] { path });
        // A full list returns (0 added, 1 dropped) without changing state.
        if (StyleReferenceImages.Count >= MaxStyleReferenceImages)
            return new ImageAppendResult(0, 1, Array.Empty<string>());

        StyleReferenceImages.Add(new LocalImageItem(path, previewPath));
        // A blank preview removes any stale display mapping left from an earlier item with the
        // same path.
        if (string.IsNullOrWhiteSpace(previewPath))
            _styleReferenceDisplayPaths.Remove(path);
        else
            _styleReferenceDisplayPaths[path] = previewPath;
        RaiseStyleReferenceImagesChanged();
        RefreshReadiness();
        return new ImageAppendResult(1, 0, Array.Empty<string>());
    }

    /// <summary>追加摄影参考，(添加张数, 因上限舍弃)。</summary>
    private ImageAppendResult AddStyleReferenceImagePathsCore(IReadOnlyList<string> paths, string? previewPath = null)
    {
        // Because of this reset, even an append replaces the whole reference list once a photo
        // style exists.
        if (HasPhotoStyleReference)   // 换一批参考图 = 换风格
        {
            ClearPhotoStyle();
            StyleReferenceImages.Clear();
            _styleReferenceDisplayPaths.Clear();
        }
        var (readable, failures) = SplitReadable(paths);
        // Room is clamped at 0. Example: with MaxStyleReferenceImages at 6 and 4 already present,
        // a batch of 5 readable paths accepts 2 and reports 3 dropped.
        int room = Math.Max(0, MaxStyleReferenceImages - StyleReferenceImages.Count);
        var accepted = readable.Take(room).ToList();
        foreach (var path in accepted)
        {
            StyleReferenceImages.Add(new LocalImageItem(path, previewPath));
            // The display map only keeps previews that differ from the source path, compared
            // case-insensitively. The same preview path is used for every item in the batch.
            if (string.IsNullOrWhiteSpace(previewPath) || string.Equals(previewPath, path, StringComparison.OrdinalIgnoreCase))
                _styleReferenceDisplayPaths.Remove(path);
            else
                _styleReferenceDisplayPaths[path] = previewPath;
        }
        RaiseStyleReferenceImagesChanged();
        RefreshReadiness();
        return new ImageAppendResult(accepted.Count, readable.Count - accepted.Count, failures);
    }

    /// <summary>把路径分成「真实存在的文件」与「读不到的」（远端/网盘虚拟文件、已被移动删除）。</summary>
    public static (List<string> readable, List<string> failures) SplitReadable(IReadOnlyList<string> paths)
    {
        // Input order is kept. Blank entries get a generic message, and missing files get a
        // message naming the file.
        var readable = new List<string>();
        var failures = new List<string>();
        foreach (var raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                failures.Add("有一张图没有拿到本地路径（可能来自网盘未下载的占位、手机/U 盘等虚拟位置）");
                continue;
            }
            // 按长路径安全的方式检查文件是否存在。
            if (!FileExistsLongPathSafe(raw))
            {
                failures.Add($"读不到「{ImagePreviewFactory.FileName(raw)}」（可能已被移动、删除，或在尚未下载的同步盘上）");
                continue;
            }
            readable.Add(raw);
        }
        return (readable, failures);
    }

    private static bool FileExistsLongPathSafe(string path)
    {
        // The path is converted with NativePath before the check. Any exception counts as not
        // readable instead of failing the whole batch.
        try { return File.Exists(ImagePreviewFactory.NativePath(path)); }
        catch (Exception) { return false; }  // 路径异常、权限不足：按读不到处理
    }

    public void RemoveStyleReferenceImage(LocalImageItem? item)
    {
        // The photo style is cleared only when the last reference is removed; removing one of
        // several keeps it.
        if (item is null || !StyleReferenceImages.Remove(item)) return;
        _styleReferenceDisplayPaths.Remove(item.Path);
        if (StyleReferenceImages.Count == 0) ClearPhotoStyle();
        RaiseStyleReferenceImagesChanged();
        RefreshReadiness();
    }

    public void ClearStyleReferenceImages()
    {
        ClearPhotoStyle();
        StyleReferenceImages.Clear();
        _styleReferenceDisplayPaths.Clear();
        RaiseStyleReferenceImagesChanged();
        RefreshReadiness();
    }

    private void RaiseStyleReferenceImagesChanged()
    {
        OnPropertyChanged(nameof(HasStyleReferenceImages));
        OnPropertyChanged(nameof(StyleReferencePickButtonText));
        OnPropertyChanged(nameof(StyleReferenceImageCountText));
        OnPropertyChanged(nameof(StyleReferenceImagePaths));
        OnPropertyChanged(nameof(ShowImageCaptureLook));  // 有无参考图直接决定色感区块显示
        OnPropertyChanged(nameof(CanUsePhotographyIdentity));
        // Identity mode 2 uses the reference portrait, so it falls back to 0 once no style
        // references remain.
        if (ImageIdentityModeIndex == 2 && StyleReferenceImages.Count == 0)
            ImageIdentityModeIndex = 0;
    }

    /// <summary>
    /// 发送给拍摄监督器的镜头方向组合。
    /// </summary>
    public string PhotoShotMix
    {
        get
        {
            // Read order: the in-memory value, then the stored setting, then the serialized Auto
            // mix.
            if (_photoShotMix.Length > 0)
                return _photoShotMix;
            return Services.Settings.PhotoShotMix is { Length: > 0 } stored
                ? stored
                : PhotoAngleMix.Auto.Serialize();
        }
        set
        {
            // Unparseable input is stored as Auto. The comparison is against the in-memory field,
            // so the first assignment always saves, even when it equals the stored setting.
            var normalized = PhotoAngleMix.TryParse(value, out var mix)
                ? mix.Serialize()
                : PhotoAngleMix.Auto.Serialize();
            if (normalized == _photoShotMix)
                return;
            _photoShotMix = normalized;
            Services.Settings.PhotoShotMix = normalized;
            Services.SaveSettings(Services.Settings);
            OnPropertyChanged(nameof(PhotoShotMix));
            OnPropertyChanged(nameof(PhotoShotMixSummary));
        }
    }

    /// <summary>面板按钮旁的一句话摘要。</summary>
    public string PhotoShotMixSummary
    {
        get
        {
            // Built as the mix label, then "含走位" when walking is on, then the height label.
            // Example: walking on and height "eye" give "<mix> · 含走位 · 平视".
            string mixText = PhotoAngleMix.TryParse(PhotoShotMix, out var mix)
                ? mix.Label()
                : PhotoAngleMix.Auto.Label();
            string heightText = PhotoShotHeightLabel;
            return (PhotoShotWalk
                ? $"{mixText} · 含走位"
                : mixText) + $" · {heightText}";
        }
    }

    public bool PhotoShotWalk
    {
        get => Services.Settings.PhotoShotMixWalk;
        set
        {
            // Backed directly by settings, and saved only on an actual change.
            if (value == Services.Settings.PhotoShotMixWalk)
                return;
            Services.Settings.PhotoShotMixWalk = value;
            Services.SaveSettings(Services.Settings);
            OnPropertyChanged(nameof(PhotoShotWalk));
            OnPropertyChanged(nameof(PhotoShotMixSummary));
        }
    }

    /// <summary>机位高低：平视、有变化、至少一张俯视或至少一张仰视。</summary>
    public string PhotoShotHeight
    {
        // Any stored value outside the four known keys reads as "varied". The setter applies the
        // same normalization, so unknown input is stored as "varied".
        get => Services.Settings.PhotoShotHeight is "eye" or "varied" or "high" or "low"
            ? Services.Settings.PhotoShotHeight
            : "varied";
        set
        {
            var normalized = value is "eye" or "varied" or "high" or "low"
                ? value
                : "varied";
            if (normalized == Services.Settings.PhotoShotHeight)
                return;
            Services.Settings.PhotoShotHeight = normalized;
            Services.SaveSettings(Services.Settings);
            OnPropertyChanged(nameof(PhotoShotHeight));
            OnPropertyChanged(nameof(PhotoShotMixSummary));
        }
    }

    public string PhotoShotHeightLabel => PhotoShotHeight switch
    {
        "eye" => "平视",
        "high" => "至少一张俯视",
        "low" => "至少一张仰视",
        _ => "机位有变化",
    };

    /// <summary>拍摄编排剧本的当前选项下标（0..4）。</summary>
    public int PhotoShotScriptIndex
    {
        get => _photoShotScript;
        set
        {
            // Clamped to 0..4, so -1 becomes 0. This value is only kept in _photoShotScript and is
            // never written to settings.
            int clamped = Math.Clamp(value, 0, 4);
            if (clamped == _photoShotScript)
                return;
            _photoShotScript = clamped;
            OnPropertyChanged(nameof(PhotoShotScriptIndex));
            OnPropertyChanged(nameof(PhotoShotScriptSummary));
        }
    }

    /// <summary>面板按钮旁的一句话摘要。</summary>
    public string PhotoShotScriptSummary => PhotoShotScripts.Label((PhotoShotScript)_photoShotScript);

    /// <summary>拍摄时要一起出现的人与东西，最多 200 字。</summary>
    public string PhotoTextCompanions
    {
        get => _photoTextCompanions;
        set
        {
            // Null becomes empty. Trimming happens before the 200-character cut, so a
            // 250-character entry keeps its first 200 trimmed characters.
            var normalized = (value ?? "").Trim();
            if (normalized.Length > 200) normalized = normalized[..200];
            if (normalized == _photoTextCompanions)
                return;
            _photoTextCompanions = normalized;
            OnPropertyChanged(nameof(PhotoTextCompanions));
            OnPropertyChanged(nameof(PhotoTextCompanionsSummary));
        }
    }

    /// <summary>面板按钮旁的摘要：未填写时显示「未设置」，过长时截断。</summary>
    public string PhotoTextCompanionsSummary
    {
        get
        {
            // Empty text shows the "unset" label. Text longer than 18 characters shows its first
            // 18 characters plus an ellipsis.
            if (_photoTextCompanions.Length == 0)
                return "未设置";
            const int cap = 18;
            return _photoTextCompanions.Length > cap
                ? _photoTextCompanions[..cap] + "…"
                : _photoTextCompanions;
        }
    }
}
