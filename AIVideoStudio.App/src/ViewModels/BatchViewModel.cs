/*
 * Drives the batch page. It collects outfit images, photography references or reference videos and
 * turns them into a BatchPlan through BatchPlanner. Almost every setter ends in RefreshPlan, which
 * rescans directories, rebuilds the preview collections, runs the per-outfit identity pre-check
 * for image batches and queues a debounced cost estimate. CanStart combines the plan with the
 * running, estimating, identity-checking and cost-guard flags. StartAsync captures all settings
 * first, then works through the items one at a time on the UI context: image items are imported
 * and queued directly, while video items also get a prompt written before being queued or reported
 * as failed. Three cancellation sources separate the three flows that can run at once: the run,
 * the identity check and the estimate.
 */
using AIVideoStudio.Core.Batch;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;

namespace AIVideoStudio.App.ViewModels;

/// <summary>
/// Batch generation: queue several jobs at once.
///
/// An image batch makes one task per outfit folder and edits the assigned photography
/// references; a video batch pairs the picked images with reference videos according to
/// the selected shape. The pairing rules themselves live in <see cref="BatchPlanner"/>.
/// </summary>
public sealed partial class BatchViewModel : ObservableObject
{
    /// <summary>
    /// Non-null only while a catalog photo batch prepared by PrepareCatalogPhotoBatch is active.
    /// SetImageDirectory, ApplyImagePreset and switching to a video batch all reset it to null.
    /// While it is set, it adds the catalog clause to the rules text and passes the plan through
    /// UseReferences. It also supplies the resolution, the director options and the fixed actions
    /// when the run starts.
    /// </summary>
    CatalogPhotoBatchSettings _catalogPhotoSettings;
    /// <summary>
    /// Callbacks supplied by the owner. _enqueue receives every record that is ready to run, and
    /// _recordFailed receives video records whose prompt analysis failed. The batch itself never
    /// executes jobs.
    /// </summary>
    readonly Action<JobRecord> _enqueue;
    readonly Action<JobRecord> _recordFailed;
    readonly IAssetPicker _filePicker;
    /// <summary>
    /// Created at the start of StartAsync and disposed in its finally block. Stop cancels it, but
    /// the loop only checks it before each new item, so an item already in progress finishes its
    /// current step unless the prompt analysis observes the token.
    /// </summary>
    CancellationTokenSource _cts;
    bool _isImageBatch;

    string _referenceImageDirectory;   // 下一步 生图 的「摄影参考」目录（连动作）
    /// <summary>
    /// Full count of reference images found. It can exceed the thumbnails kept in ReferenceImages,
    /// because those are capped at DirectoryImagesCap.
    /// </summary>
    int _referenceImageCount;
    bool _imageReplicatePose;
    bool _isCompilation;
    /// <summary>
    /// Switches the page into an image batch driven by catalog settings and refuses while a run is
    /// active. It stores the settings first, then writes the outfit directory straight into
    /// _imageDirectory instead of calling SetImageDirectory, which would clear the catalog settings
    /// again. Finally it copies shot count, pose mode, identity source, appearance and product
    /// images and aspect into the individual properties, so every picker shows the catalog values.
    /// </summary>
    public void PrepareCatalogPhotoBatch(
        string outfits, string references, CatalogPhotoBatchSettings settings)
    {
        if (IsRunning) throw new InvalidOperationException("当前批量任务正在运行，请完成后再准备新批次。");
        _catalogPhotoSettings = settings;
        _imageDirectory = outfits;
        _referenceImageDirectory = references;
        IsImageBatch = true;
        ImageShotsPerModel = settings.Photo.Count;
        ImageReplicatePose = settings.Photo.Replicate;
        ImageIdentityModeIndex = (int)settings.Photo.IdentitySource;
        // This runs after the identity index is assigned, so a non-blank appearance path moves the
        // identity mode to index 1 even when the settings named another source.
        SetAppearanceImagePath(settings.Photo.AppearancePath);
        SetProductImagePaths(settings.Photo.ProductPaths);
        ImageAspectIndex = settings.AspectIndex;
        // The caller's accessory mode is copied to this batch's picker here, so the picker
        // reflects it instead of showing its own stale default.
        ImageAccessorySourceIndex = settings.Photo.AccessorySource switch
        {
            ModelPhotoAccessorySource.KeepReference => 1,
            ModelPhotoAccessorySource.FreshStyle => 2,
            _ => 0,
        };
        // The reference directory was written through its field, bypassing its setter, so its
        // change is announced by hand. The single RefreshPlan that follows then rebuilds the plan
        // from every value set above.
        OnPropertyChanged(nameof(ReferenceImageDirectory));
        RefreshPlan();
    }
    BatchShapeOption _selectedShape;
    /// <summary>
    /// Starts as a failing plan with one error, so CanStart is false and the headline reads as not
    /// startable until the first RefreshPlan replaces it.
    /// </summary>
    BatchPlan _plan = BatchPlan.Fail(["还没有输入。"]);
    /// <summary>摄影参考目录里的图片缩略图（只画前 DirectoryImagesCap 张）。</summary>
    public ObservableCollection<LocalImageItem> ReferenceImages { get; } = new();
    /// <summary>「05 搭配」——生图基底图里自带的搭配配饰怎么处理。</summary>
    public IReadOnlyList<string> ImageAccessorySourceChoices { get; } =
        ["搭配来源模特照", "保持参考图搭配", "同风格重新搭配"];
    /// <summary>
    /// Index 2 maps to FreshStyle in SelectedImageAccessorySource, so a new page starts on the
    /// third accessory choice until something assigns another index.
    /// </summary>
    int _imageAccessorySourceIndex = 2;
    public IReadOnlyList<string> ImageAspectChoices { get; } = ["跟随各张摄影参考图", "3:4", "9:16", "16:9", "4:3"];

    public IReadOnlyList<string> ImageIdentityChoices { get; } = ["沿用每款服装图人物", "指定模特（整批共用）", "沿用本张摄影参考人物", "随机模特（AI生成）"];

    public IReadOnlyList<string> ImageRandomIdentityGenderChoices { get; } = ["自动（按账号）", "女装", "男装"];
    /// <summary>
    /// Default shot count per outfit; the property clamps every later value to 1–30.
    /// </summary>
    int _imageShotsPerModel = 5;     // 每款生成几张

    // ── 单款模式专用 ────────────────────────────────────────────

    readonly List<string> _groupPaths = new();
    readonly List<string> _productImagePaths = new();
    public ObservableCollection<BatchPairRow> PairPreview { get; } = new();
    /// <summary>
    /// Extra angles of the single image. _singleImagePath holds the primary, and BuildSpec passes
    /// both to the planner together.
    /// </summary>
    readonly List<string> _singleExtraImagePaths = new();
    /// <summary>单人图素材格的缩略图列表；末项永远是「添加图片」占位格。</summary>
    public ObservableCollection<LocalImageItem> SingleImageTiles { get; } = new();
    /// <summary>图片目录中已扫描到的图片。</summary>
    public ObservableCollection<LocalImageItem> DirectoryImages { get; } = new();
    /// <summary>当前这一组要用的图片，仅单款模式使用。</summary>
    public ObservableCollection<LocalImageItem> GroupTiles { get; } = new();

    /// <summary>视频目录中已扫描到的视频文件。</summary>
    public ObservableCollection<LocalImageItem> DirectoryVideos { get; } = new();
    string _previewText = string.Empty;
    string _planHeadline = string.Empty;
    string _planError = string.Empty;

    /// <summary>
    /// Identity pre-check results, keyed case-insensitively by the first image path of each look; a
    /// blank value means no usable person was found. The fingerprint map holds the look's
    /// fingerprint at the time of the check, so RefreshImagePlan can detect a changed look and drop
    /// its stale result.
    /// </summary>
    readonly ConcurrentDictionary<string, string> _identityResults = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, string> _identityFingerprints = new(StringComparer.OrdinalIgnoreCase);
    string _identityCheckText = string.Empty;
    /// <summary>
    /// Non-null while an identity check is in flight. QueueIdentityCheck returns early while it is
    /// set, and CheckIdentitiesAsync clears it itself on every exit.
    /// </summary>
    CancellationTokenSource _identityCts;
    bool _isCheckingIdentities;

    /// <summary>
    /// Delay before an estimate starts. Each plan refresh cancels the pending estimate, so a burst
    /// of edits within 350 ms ends in a single price lookup.
    /// </summary>
    const int EstimateDebounceMs = 350;
    /// <summary>
    /// Last video-batch estimate, read only for the start log line. Image estimates and
    /// ClearEstimate leave it null.
    /// </summary>
    BatchCostBreakdown _estimate;
    CancellationTokenSource _estimateCts;
    bool _isEstimating;
    bool _costBlocked;
    string _costPriceLine = string.Empty;
    string _costBalanceLine = string.Empty;
    string _costStatusText = string.Empty;
    string _costNotesText = string.Empty;
    string _costGuardReason = string.Empty;
    public ObservableCollection<BatchLookPreview> LookPreviews { get; } = new();
    bool _isRunning;
    /// <summary>
    /// Per-run counters, reset by StartAsync. _started and _succeeded rise together for each queued
    /// record, and _failed rises for each item whose assets or prompt failed. CountersText and
    /// RefreshSummary read them.
    /// </summary>
    int _started;
    int _succeeded;
    int _failed;
    /// <summary>
    /// Created fresh for each run and passed to every prompt analysis, so the summary shows only
    /// this run's prompt charges, refunds and failed voids.
    /// </summary>
    PromptCostLedger _promptLedger;
    string _progressText = string.Empty;
    string _summaryText = string.Empty;
    /// <summary>
    /// Records this batch queued or reported as failed. OnJobUpdated checks membership in this list
    /// to decide whether a job update concerns this batch.
    /// </summary>
    readonly List<JobRecord> _batchRecords = [];
    public IReadOnlyList<string> VideoPresentationChoices { get; } =
        ["单套展示", "多套合集", "多人同框"];

    public IReadOnlyList<string> VideoIdentityChoices { get; } =
        ["沿用原人物", "从模特库指定人物"];

    public IReadOnlyList<string> VideoCaptureChoices { get; } =
        ["复刻参考视频"];

    public BatchViewModel(
        Action<JobRecord> enqueue,
        Action<JobRecord> recordFailed,
        IAssetPicker filePicker)
    {
        _enqueue = enqueue;
        _recordFailed = recordFailed;
        _filePicker = filePicker;

        // Shapes must exist before RebuildShapes, because RebuildShapes clears and refills it.
        // RebuildShapes must also run before RefreshPlan, because BuildSpec and the Show*
        // properties dereference SelectedShape.Shape.
        Shapes = new ObservableCollection<BatchShapeOption>();
        RebuildShapes();

        RefreshPlan();
    }
    /// <summary>
    /// Rebuilds the shape list for the current mode and keeps the user's shape when the new list
    /// still offers it; otherwise the first entry is selected. An image batch offers only
    /// ManyImagesSingleVideo, so switching into image mode always lands on it. Switching back then
    /// keeps ManyImagesSingleVideo, because the video list contains it too.
    /// </summary>
    void RebuildShapes()
    {
        var previous = SelectedShape?.Shape;
        Shapes.Clear();
        if (IsImageBatch)
        {
            // 静态图「搭配」：服装参考每个子目录一款，选单张还是 N 张只是每款摄影参考图的数量，所以不单独进枚举。
            Shapes.Add(new BatchShapeOption(BatchShape.ManyImagesSingleVideo,
                "多款服装 → 摄影参考", "服装参考每个子目录一款；摄影参考按动作模式分配，逐张作为编辑基底"));
        }
        else
        {
            Shapes.Add(new BatchShapeOption(BatchShape.SingleImageManyVideos,
                "1 个图片参考 → N 个视频参考", "图片侧选一个（多款时是一组），视频侧选目录，逐个做"));
            Shapes.Add(new BatchShapeOption(BatchShape.ManyImagesSingleVideo,
                "N 个图片参考 → 1 个视频参考", "图片侧选目录，视频侧选一个，逐个做"));
            Shapes.Add(new BatchShapeOption(BatchShape.ManyImagesManyVideos,
                "N 个图片参考 → N 个视频参考", "两侧都选目录，按顺序配对（不够就循环）"));
        }
        SelectedShape = Shapes.FirstOrDefault(s => s.Shape == previous) ?? Shapes[0];
    }
    /// <summary>true = 图片批量（生图）；false = 视频批量（做视频）。</summary>
    public bool IsImageBatch
    {
        get => _isImageBatch;
        set
        {
            // A change of mode re-raises every mode-dependent label and visibility flag, rebuilds
            // the shape list and replans. Leaving image mode also drops the catalog settings, so a
            // later return to image mode starts from the ordinary directory-based batch.
            if (!SetProperty(ref _isImageBatch, value))
                return;
            if (!value)
                _catalogPhotoSettings = null;
            OnPropertyChanged(nameof(IsVideoBatch));
            OnPropertyChanged(nameof(ModeHint));
            OnPropertyChanged(nameof(ImageSideLabel));
            OnPropertyChanged(nameof(ReferenceSideLabel));
            OnPropertyChanged(nameof(ShowImageShotsPerModel));
            OnPropertyChanged(nameof(ShowStyleImagePick));
            OnPropertyChanged(nameof(ShowImageAppearancePick));
            OnPropertyChanged(nameof(ShowIdentityCheck));
            OnPropertyChanged(nameof(ShowGenerationModeSwitch));
            OnPropertyChanged(nameof(ShowVideoSlots));
            OnPropertyChanged(nameof(ShowImageBatchRules));
            OnPropertyChanged(nameof(PageCaption));
            OnPropertyChanged(nameof(WarningTitle));
            OnPropertyChanged(nameof(WarningMessage));
            OnPropertyChanged(nameof(CostCaption));
            OnPropertyChanged(nameof(ImageDirectoryPickText));
            OnPropertyChanged(nameof(ImageDirectoryHint));
            RaiseBatchVideoChanged();
            RebuildShapes();   // 图片批量只有一个「N 款 → 摄影参考」
            RefreshPlan();
        }
    }
    public bool IsVideoBatch => !IsImageBatch;
    public string PageCaption => IsImageBatch
        ? "批量编辑摄影参考图：一个款一个任务，逐张替换人物与服装。"
        : "一次准备素材，按配对规则批量生成。";
    public string WarningTitle => IsImageBatch
        ? "每个款都会真实生成并计费"
        : "每个任务都会真实生成并计费";

    public string WarningMessage => IsImageBatch
        ? "逐款编辑分配到的摄影参考图，替换为所选人物与服装；每张图片一次请求、按张计费。" + Environment.NewLine +
          "复刻先分析全部摄影参考，再逐张使用对应描述；设计新动作先准备动作方案（单张也准备）。准备分析包含在图片价格内，不另收费。"
        : "批量只是把多个任务排好队，单个任务按成片秒数计费，提示词分析按次计费。";

    public string CostCaption => IsImageBatch
        ? "预计总价 = 款数 × 每款张数 × 图片单价。选素材时只做本地预检和价格查询；点击开始后才准备动作及提交出图。"
        : "开工前按云端当前价格估算提示词与视频费用，只读价格，不冻结金额。";

    public string ImageDirectoryPickText => IsImageBatch ? "选择服装参考目录（一个子目录一个款）" : "选择图片目录";

    public string ImageDirectoryHint => IsImageBatch
        ? "这个目录里每个子目录算一个款（子目录里放这个款的服装参考图，可以多张：正面/背面/细节）；放在最外层的散图不算素材。子目录与图片都按文件名排序。"
        : string.Empty;
    /// <summary>「下一步 生图」的摄影参考目录——和「视频」那边共用同一个目录。</summary>
    public string ReferenceImageDirectory
    {
        get => _referenceImageDirectory;
        private set
        {
            // A new directory re-raises the reference display and replans. RefreshImagePlan then
            // rescans the folder and updates the thumbnails and the count.
            if (SetProperty(ref _referenceImageDirectory, value))
            {
                OnPropertyChanged(nameof(HasReferenceImages));
                OnPropertyChanged(nameof(ReferenceImagesDisplay));
                RefreshPlan();
            }
        }
    }

    /// <summary>是否已接上「摄影参考」目录——静态连动作生图的基底。</summary>
    public bool HasReferenceImages => _referenceImageCount > 0;
    /// <summary>
    /// TrimEnd strips a trailing separator so that GetFileName returns the folder name rather than
    /// an empty string. A path ending in "refs" plus a separator therefore shows "refs" with the
    /// image count.
    /// </summary>
    public string ReferenceImagesDisplay => string.IsNullOrWhiteSpace(_referenceImageDirectory)
        ? "还没有选参考图目录"
        : $"{Path.GetFileName(_referenceImageDirectory.TrimEnd(Path.DirectorySeparatorChar))}（{_referenceImageCount} 张参考图）";

    /// <summary>参考图缩略条是否要显示。</summary>
    public bool HasReferenceImagesList => ReferenceImages.Count > 0;

    /// <summary>摄影参考图缩略条——让用户看见这个目录被读成了哪几张图。</summary>
    void SetReferenceImages(IReadOnlyList<string> images)
    {
        // Only the first DirectoryImagesCap paths become thumbnails, but _referenceImageCount
        // keeps the full count. For example, 60 images give 48 tiles and a count of 60.
        ReferenceImages.Clear();
        foreach (var path in images.Take(DirectoryImagesCap))
            ReferenceImages.Add(new LocalImageItem(path));
        _referenceImageCount = images.Count;
        OnPropertyChanged(nameof(HasReferenceImages));
        OnPropertyChanged(nameof(ReferenceImagesDisplay));
        OnPropertyChanged(nameof(HasReferenceImagesList));
    }


    /// <summary>
    /// Goes through the setter, so clearing the directory also replans, and the next scan finds no
    /// reference images.
    /// </summary>
    public void ClearReferenceImages() => ReferenceImageDirectory = null;

    /// <summary>
    /// Radio-button views over ImageAccessorySourceIndex. Each getter tests one index, and setting
    /// true selects it. Setting false does nothing, because the newly checked button sets its own
    /// index.
    /// </summary>
    public bool ImageAccessoriesUseOutfit
    {
        get => ImageAccessorySourceIndex == 0;
        set { if (value) ImageAccessorySourceIndex = 0; }
    }

    public bool ImageAccessoriesKeepReference
    {
        get => ImageAccessorySourceIndex == 1;
        set { if (value) ImageAccessorySourceIndex = 1; }
    }

    public int ImageAccessorySourceIndex
    {
        get => _imageAccessorySourceIndex;
        set
        {
            // Values outside 0–2 are clamped, so 5 becomes 2 and -1 becomes 0. The two radio flags
            // and the enum view are re-raised together. This does not replan, because the
            // accessory source is only read when the run starts.
            if (SetProperty(ref _imageAccessorySourceIndex, Math.Clamp(value, 0, 2)))
            {
                OnPropertyChanged(nameof(ImageAccessoriesUseOutfit));
                OnPropertyChanged(nameof(ImageAccessoriesKeepReference));
                OnPropertyChanged(nameof(SelectedImageAccessorySource));
            }
        }
    }

    /// <summary>
    /// Index 1 maps to KeepReference, 2 to FreshStyle and anything else to OutfitSet. StartAsync
    /// passes this only when pose replication is on, and otherwise passes the enum's default value.
    /// </summary>
    public ModelPhotoAccessorySource SelectedImageAccessorySource =>
        ImageAccessorySourceIndex switch { 1 => ModelPhotoAccessorySource.KeepReference, 2 => ModelPhotoAccessorySource.FreshStyle, _ => ModelPhotoAccessorySource.OutfitSet };

    public bool ImageReplicatePose
    {
        get => _imageReplicatePose;
        set { if (SetProperty(ref _imageReplicatePose, value)) RefreshPlan(); }
    }

    /// <summary>每款生成几张；款目数不影响这个值。</summary>
    public int ImageShotsPerModel
    {
        get => _imageShotsPerModel;
        set
        {
            // Clamped to 1–30, so 0 becomes 1 and 45 becomes 30. A value that clamps to the
            // current one raises nothing and does not replan.
            var clamped = Math.Clamp(value, 1, 30);
            if (!SetProperty(ref _imageShotsPerModel, clamped))
                return;
            OnPropertyChanged(nameof(ImageShotsPerModelValue));
            OnPropertyChanged(nameof(ImageShotsPerModelText));
            RefreshPlan();
        }
    }

    public double ImageShotsPerModelValue
    {
        get => _imageShotsPerModel;
        // Slider binding. Math.Round uses banker's rounding, so 4.6 gives 5 and 2.5 gives 2, and
        // the result then goes through the 1–30 clamp.
        set => ImageShotsPerModel = (int)Math.Round(value);
    }

    public string ImageShotsPerModelText => $"每个款出 {ImageShotsPerModel} 张（1–30，并发提交、每 1 秒发下一个）";

    public bool ShowStyleImagePick => IsImageBatch;

    public bool ShowImageShotsPerModel => IsImageBatch;

    public bool ShowImageBatchRules => IsImageBatch;
    /// <summary>
    /// 批量出来的是几条独立成片，还是一条把几段拼起来的合集。
    /// </summary>
    public bool IsCompilation
    {
        get => _isCompilation;
        set
        {
            if (SetProperty(ref _isCompilation, value))
            {
                // Keeps the presentation index in step. Turning compilation on forces index 1.
                // Turning it off moves index 1 back to 0, but leaves index 2 (several people in
                // one frame) alone.
                if (value) _videoPresentationIndex = 1;
                else if (_videoPresentationIndex == 1) _videoPresentationIndex = 0;
                RaiseBatchVideoChanged();
                OnPropertyChanged(nameof(ModeHint));
                OnPropertyChanged(nameof(ImageSideLabel));
                OnPropertyChanged(nameof(GroupPickButtonText));
                OnPropertyChanged(nameof(ShowGroupCount));
                RefreshPlan();
            }
        }
    }
    /// <summary>
    /// The hint is chosen in order: image batch first, then single presentation, then presentation
    /// index 2. Every other grouped presentation falls through to the compilation text.
    /// </summary>
    public string ModeHint => IsImageBatch
        ? "生成模特照：每个子目录一款；以分配的摄影参考图为编辑基底，按所选身份与动作模式拍摄。"
        : !UsesVideoGroups
        ? "单套展示：可传穿搭照或商品正背面；一组多角度用于同一任务，目录里的图片逐条配对。"
        : VideoPresentationIndex == 2
        ? "多人同框：一组照片对应多位人物，同时出镜；目录模式按每组人数抽样。"
        : "多套合集：每张照片一套穿搭，沿用原人物，按照片顺序分段展示。";
    public ObservableCollection<BatchShapeOption> Shapes { get; }

    public BatchShapeOption SelectedShape
    {
        get => _selectedShape;
        set
        {
            // Null is ignored, so the visibility flags and BuildSpec can rely on a selected shape
            // once RebuildShapes has run. A real change re-raises the five picker flags and
            // replans.
            if (value != null && SetProperty(ref _selectedShape, value))
            {
                OnPropertyChanged(nameof(ShowSingleImage));
                OnPropertyChanged(nameof(ShowGroupPick));
                OnPropertyChanged(nameof(ShowImageDirectory));
                OnPropertyChanged(nameof(ShowSingleVideo));
                OnPropertyChanged(nameof(ShowVideoDirectory));
                RefreshPlan();
            }
        }
    }
    /// <summary>
    /// Exactly one image-side picker is visible. A one-image shape shows the single-image picker
    /// for single presentation and the group picker for grouped presentations. A many-image shape
    /// always shows the directory picker, and its group-count editor appears only with groups.
    /// </summary>
    public bool ShowSingleImage => !SelectedShape.Shape.ImagesAreMany() && !UsesVideoGroups;
    public bool ShowGroupPick => !SelectedShape.Shape.ImagesAreMany() && UsesVideoGroups;
    public bool ShowImageDirectory => SelectedShape.Shape.ImagesAreMany();
    public bool ShowGroupCount => UsesVideoGroups && SelectedShape.Shape.ImagesAreMany();

    /// <summary>
    /// Video pickers are hidden in an image batch. Otherwise the shape decides between one video
    /// and a video directory.
    /// </summary>
    public bool ShowVideoSlots => !IsImageBatch;
    public bool ShowSingleVideo => ShowVideoSlots && !SelectedShape.Shape.VideosAreMany();
    public bool ShowVideoDirectory => ShowVideoSlots && SelectedShape.Shape.VideosAreMany();
    public bool ShowGenerationModeSwitch => !IsImageBatch;

    /// <summary>Label for whichever image-side section is currently visible (single vs directory).</summary>
    public string ImageSideLabel => IsImageBatch
        ? "01 穿什么 · 服装参考"
        : UsesVideoGroups ? "01 展示什么 · 人物 / 穿搭（一组）" : "01 展示什么 · 穿搭 / 商品";

    public string ReferenceSideLabel => IsImageBatch ? "03 怎么拍 · 摄影参考" : "参考视频";
    string _appearanceImagePath;
    public string AppearanceImagePath
    {
        get => _appearanceImagePath;
        private set
        {
            // Changing the appearance image re-raises its display, its presence flag and the
            // identity-check flag, then replans. Identity mode 1 makes an image plan fail when no
            // valid file is present.
            if (SetProperty(ref _appearanceImagePath, value))
            {
                OnPropertyChanged(nameof(AppearanceImageDisplay));
                OnPropertyChanged(nameof(HasAppearanceImage));
                OnPropertyChanged(nameof(ShowIdentityCheck));
                RefreshPlan();
            }
        }
    }
    int _imageAspectIndex;

    /// <summary>「08 画幅」——生成出来的图片这一批用什么比例；0 = 跟随各张摄影参考图的比例（沿用它），
    /// 1… = 这一批锁定的比例（Seedream 当前支持的几档）。</summary>
    public int ImageAspectIndex
    {
        get => _imageAspectIndex;
        set
        {
            // Clamped to the choice list, 0–4 here. A change re-raises the preview geometry and
            // replans, because the rules text and the stored override depend on it.
            if (!SetProperty(ref _imageAspectIndex, Math.Clamp(value, 0, ImageAspectChoices.Count - 1)))
                return;
            OnPropertyChanged(nameof(ShowImageAspectPreview));
            OnPropertyChanged(nameof(ImageAspectPreviewWidth));
            OnPropertyChanged(nameof(ImageAspectPreviewHeight));
            RefreshPlan();
        }
    }

    /// <summary>跟随时画幅还没定，不画比例预览。</summary>
    public bool ShowImageAspectPreview => ImageAspectIndex > 0;

    /// <summary>
    /// Preview boxes follow each locked ratio: 3:4 gives 36×48, 9:16 gives 27×48, 16:9 gives 64×36
    /// and 4:3 gives 64×48. Index 0 is never previewed.
    /// </summary>
    public double ImageAspectPreviewWidth => ImageAspectIndex switch { 1 => 36, 2 => 27, 3 => 64, 4 => 64, _ => 0 };

    public double ImageAspectPreviewHeight => ImageAspectIndex == 3 ? 36 : 48;

    /// <summary>写进任务的画幅覆盖；0（跟随）就是 null，不覆盖。</summary>
    string ImageAspectOverride => ImageAspectIndex == 0 ? null : ImageAspectChoices[ImageAspectIndex];
    int _imageIdentityModeIndex;

    /// <summary>整批生图时「02 人物是谁」的所有人物来源。</summary>
    public int ImageIdentityModeIndex
    {
        get => _imageIdentityModeIndex;
        set
        {
            // Clamped to 0–3, one value per ImageIdentityChoices entry. StartAsync casts it
            // straight to ModelPhotoIdentitySource, and PrepareCatalogPhotoBatch casts the other
            // way, so the list order must follow that enum's values.
            if (!SetProperty(ref _imageIdentityModeIndex, Math.Clamp(value, 0, 3)))
                return;
            OnPropertyChanged(nameof(ShowIdentityCheck));
            OnPropertyChanged(nameof(ShowImageAppearancePick));
            OnPropertyChanged(nameof(ShowRandomIdentityGender));
            RefreshPlan();
        }
    }

    public bool ShowImageAppearancePick => IsImageBatch && ImageIdentityModeIndex == 1;
    public bool ShowRandomIdentityGender => IsImageBatch && ImageIdentityModeIndex == 3;
    int _imageRandomIdentityGenderIndex;
    public int ImageRandomIdentityGenderIndex
    {
        // Clamped on both read and write, so the getter stays within 0–2 whatever the field holds.
        // It is read only when a random-model record is built, so changing it does not replan.
        get => Math.Clamp(_imageRandomIdentityGenderIndex, 0, 2);
        set => SetProperty(ref _imageRandomIdentityGenderIndex, Math.Clamp(value, 0, 2));
    }
    public bool HasAppearanceImage => !string.IsNullOrWhiteSpace(_appearanceImagePath);
    public string AppearanceImageDisplay => string.IsNullOrWhiteSpace(_appearanceImagePath)
        ? "没选（可选）" : Path.GetFileName(_appearanceImagePath);

    /// <summary>
    /// Set/clear the appearance (model) reference image. Picking one in an image batch puts
    /// the batch in "指定模特（整批共用）" mode.
    /// </summary>
    public void SetAppearanceImagePath(string path)
    {
        // In an image batch, picking a path switches the identity mode to 1 before the path is
        // stored. A blank path leaves the mode as it is and stores null.
        if (IsImageBatch && !string.IsNullOrWhiteSpace(path)) ImageIdentityModeIndex = 1;
        AppearanceImagePath = string.IsNullOrWhiteSpace(path) ? null : path;
    }

    /// <summary>
    /// Sets null through the setter. In identity mode 1, the replanned image batch then reports the
    /// missing model image.
    /// </summary>
    public void ClearAppearanceImage() => AppearanceImagePath = null;

    public IReadOnlyList<string> ProductImagePaths => _productImagePaths;
    public bool HasProductImages => _productImagePaths.Count > 0;
    public bool HasPairPreview => PairPreview.Count > 0;
    public string PairPreviewSummary => PairPreview.Count == 0
        ? string.Empty
        : $"共 {PairPreview.Count} 个任务";
    /// <summary>
    /// Shows at most three file names. Five paths read as the count 5, followed by the first three
    /// names and an ellipsis.
    /// </summary>
    public string ProductImageDisplay => _productImagePaths.Count == 0
        ? "没选（可选）"
        : $"已选 {_productImagePaths.Count} 张：" +
          string.Join("、", _productImagePaths.Take(3).Select(Path.GetFileName)) +
          (_productImagePaths.Count > 3 ? "…" : string.Empty);
    public void SetProductImagePaths(IReadOnlyList<string> paths)
    {
        _productImagePaths.Clear();
        // A null list just empties the selection, which is how ClearProductImages works. Blank
        // entries are dropped and the rest keep their order.
        if (paths != null) _productImagePaths.AddRange(paths.Where(p => !string.IsNullOrWhiteSpace(p)));
        OnPropertyChanged(nameof(ProductImagePaths));
        OnPropertyChanged(nameof(HasProductImages));
        OnPropertyChanged(nameof(ProductImageDisplay));
        RefreshPlan();
    }
    public void ClearProductImages() => SetProductImagePaths(null);

    // ── Single-composition sides (old two-picker layout) ─────────

    string _singleImagePath;   // which person — "01 展示什么"
    string _imageDirectory;

    public string SingleImagePath
    {
        get => _singleImagePath;
        private set
        {
            // Only a real change re-raises the display and replans. AppendSingleImagePaths and
            // RemoveSingleImage write the field directly and raise these notifications themselves.
            if (SetProperty(ref _singleImagePath, value))
            {
                OnPropertyChanged(nameof(SingleImageDisplay));
                RefreshPlan();
            }
        }
    }

    /// <summary>
    /// The 单人图素材格 strip, rebuilt whenever the primary or the extras change:
    /// one tile per real image plus one 添加图片 placeholder at the end.
    /// </summary>
    public bool HasSingleImageTiles => SingleImageTiles.Any(t => !t.IsAddPlaceholder);

    /// <summary>
    /// Tiles go in order: the primary, then the extras in pick order, then one placeholder. The add
    /// tile therefore always sits last, and HasSingleImageTiles ignores it.
    /// </summary>
    void RebuildSingleImageTiles()
    {
        SingleImageTiles.Clear();
        if (!string.IsNullOrWhiteSpace(_singleImagePath))
            SingleImageTiles.Add(new LocalImageItem(_singleImagePath));
        foreach (var path in _singleExtraImagePaths)
            SingleImageTiles.Add(new LocalImageItem(path));
        SingleImageTiles.Add(LocalImageItem.CreateAddPlaceholder());
        OnPropertyChanged(nameof(HasSingleImageTiles));
    }

    public void ClearSingleImage()
    {
        _singleExtraImagePaths.Clear();
        SingleImagePath = null;
        RebuildSingleImageTiles();
    }

    /// <summary>
    /// Removing the primary promotes the first extra: with primary a and extras b and c, removing a
    /// leaves b as primary and c as the only extra. Removing any other path deletes every
    /// case-insensitive match, and the placeholder or a blank path is ignored. Because the field is
    /// written directly, the notifications are raised by hand before the tiles are rebuilt and the
    /// plan is refreshed.
    /// </summary>
    public void RemoveSingleImage(LocalImageItem item)
    {
        if (item.IsAddPlaceholder || string.IsNullOrWhiteSpace(item.Path)) return;
        if (string.Equals(item.Path, _singleImagePath, StringComparison.OrdinalIgnoreCase))
        {
            _singleImagePath = _singleExtraImagePaths.FirstOrDefault();
            if (_singleExtraImagePaths.Count > 0) _singleExtraImagePaths.RemoveAt(0);
        }
        else
        {
            _singleExtraImagePaths.RemoveAll(p => string.Equals(p, item.Path, StringComparison.OrdinalIgnoreCase));
        }
        OnPropertyChanged(nameof(SingleImagePath));
        OnPropertyChanged(nameof(SingleImageDisplay));
        RebuildSingleImageTiles();
        RefreshPlan();
    }

    public string SingleImageDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_singleImagePath))
                return "还没有选图";
            // Counts the primary plus the extras. A primary with two extras shows its name with a
            // total of 3, while a lone primary shows only its name.
            var total = (string.IsNullOrWhiteSpace(_singleImagePath) ? 0 : 1) + _singleExtraImagePaths.Count;
            var name = Path.GetFileName(_singleImagePath);
            return total <= 1 ? name : $"{name} 等 {total} 张（同一个款的几个角度）";
        }
    }

    public string GroupDisplay
    {
        get
        {
            if (_groupPaths.Count == 0) return "还没有选图";
            return $"已选 {_groupPaths.Count} 张：{string.Join("、", _groupPaths.Take(3).Select(Path.GetFileName))}"
                   + (_groupPaths.Count > 3 ? "…" : string.Empty);
        }
    }

    public string ImageDirectoryDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_imageDirectory))
                return "还没有选目录";
            // _imageDirCount comes from the last refresh: the file count in a video batch and the
            // number of looks in an image batch.
            return $"{Path.GetFileName(_imageDirectory.TrimEnd(Path.DirectorySeparatorChar))}（{_imageDirCount} 张图片）";
        }
    }

    /// <summary>
    /// One cap shared by every thumbnail strip here. Planning and the counts always use the full
    /// lists.
    /// </summary>
    const int DirectoryImagesCap = 48;
    int _imageDirCount;
    int _videoDirCount;

    /// <summary>Whether the thumbnail strip should render at all — empty directory means nothing to show, and this keeps the strip from rendering as an empty rectangle.</summary>
    public bool HasDirectoryImages => DirectoryImages.Count > 0;

    /// <summary>Warning shown under the strip when the directory holds more than the cap — the batch itself still plans over every file, only the thumbnails are capped, and silently truncating their display would otherwise look like some files weren't counted at all.</summary>
    public string DirectoryImagesNote => _imageDirCount > DirectoryImages.Count
        ? $"…还有 {_imageDirCount - DirectoryImages.Count} 张（这里只画前 {DirectoryImagesCap} 张，不影响任务数）"
        : string.Empty;

    public bool HasDirectoryImagesNote => DirectoryImagesNote.Length > 0;

    /// <summary>The picked group of images (single-composition mode) — drawn the same way as DirectoryImages so each picked image is shown, not just a count.</summary>
    public bool HasGroupTiles => GroupTiles.Count > 0;
    /// <summary>
    /// The note appears only when the group holds more paths than drawn tiles. For example, 50
    /// picked images against 48 tiles leave 2 mentioned in the note.
    /// </summary>
    public string GroupImagesNote => _groupPaths.Count > GroupTiles.Count
        ? $"…还有 {_groupPaths.Count - GroupTiles.Count} 张（这里只画前 {DirectoryImagesCap} 张）"
        : string.Empty;
    public bool HasGroupImagesNote => GroupImagesNote.Length > 0;

    void RebuildGroupTiles()
    {
        // Draws at most DirectoryImagesCap tiles from the group, then re-raises the tile flag and
        // the overflow note that compares the group count with the tiles drawn.
        GroupTiles.Clear();
        foreach (var path in _groupPaths.Take(DirectoryImagesCap))
            GroupTiles.Add(new LocalImageItem(path));
        OnPropertyChanged(nameof(HasGroupTiles));
        OnPropertyChanged(nameof(GroupImagesNote));
        OnPropertyChanged(nameof(HasGroupImagesNote));
    }

    public bool HasDirectoryVideos => DirectoryVideos.Count > 0;
    public string DirectoryVideosNote => _videoDirCount > DirectoryVideos.Count
        ? $"…还有 {_videoDirCount - DirectoryVideos.Count} 个（这里只列前 {DirectoryImagesCap} 个）"
        : string.Empty;

    public bool HasDirectoryVideosNote => DirectoryVideosNote.Length > 0;

    /// <summary>
    /// Uses the same cap as the image strip. DirectoryVideosNote compares against _videoDirCount,
    /// which RefreshPlan updates before calling this, so the note reflects the new total.
    /// </summary>
    void SetDirectoryVideos(IReadOnlyList<string> videos)
    {
        DirectoryVideos.Clear();
        foreach (var path in videos.Take(DirectoryImagesCap))
            DirectoryVideos.Add(new LocalImageItem(path));
        OnPropertyChanged(nameof(HasDirectoryVideos));
        OnPropertyChanged(nameof(DirectoryVideosNote));
        OnPropertyChanged(nameof(HasDirectoryVideosNote));
    }

    /// <summary>
    /// DirectoryImagesNote relies on _imageDirCount being updated before this runs, which both
    /// refresh paths do.
    /// </summary>
    void SetDirectoryImages(IReadOnlyList<string> images)
    {
        DirectoryImages.Clear();
        foreach (var path in images.Take(DirectoryImagesCap))
            DirectoryImages.Add(new LocalImageItem(path));
        OnPropertyChanged(nameof(HasDirectoryImages));
        OnPropertyChanged(nameof(DirectoryImagesNote));
        OnPropertyChanged(nameof(HasDirectoryImagesNote));
    }

    string _singleVideoPath;      // reference video — "03 怎么拍"
    string _videoDirectory;
    public string SingleVideoPath
    {
        get => _singleVideoPath;
        private set
        {
            if (SetProperty(ref _singleVideoPath, value))
            {
                OnPropertyChanged(nameof(SingleVideoDisplay));
                RefreshPlan();
            }
        }
    }

    /// <summary>
    /// Goes through the setter, so clearing the video replans and a single-video shape then has no
    /// video to pair.
    /// </summary>
    public void ClearSingleVideo() => SingleVideoPath = null;

    public string SingleVideoDisplay => string.IsNullOrWhiteSpace(_singleVideoPath)
        ? "还没有选视频"
        : Path.GetFileName(_singleVideoPath);

    public string VideoDirectoryDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_videoDirectory))
                return "还没有选目录";
            return $"{Path.GetFileName(_videoDirectory.TrimEnd(Path.DirectorySeparatorChar))}（{_videoDirCount} 个视频）";
        }
    }

    // ── The "How many per group" number editors ───────────────

    int _groupSize = 3;
    public int GroupSize
    {
        get => _groupSize;
        // Group size is clamped to 2–10 and group count to 1–100, and both go into BuildSpec. The
        // Value twins below take slider doubles and round them to whole numbers before the clamp.
        set { if (SetProperty(ref _groupSize, Math.Clamp(value, 2, 10))) { OnPropertyChanged(nameof(GroupSizeValue)); RefreshPlan(); } }
    }

    int _groupCount = 1;
    public int GroupCount
    {
        get => _groupCount;
        set { if (SetProperty(ref _groupCount, Math.Clamp(value, 1, 100))) { OnPropertyChanged(nameof(GroupCountValue)); RefreshPlan(); } }
    }

    public double GroupSizeValue { get => _groupSize; set => GroupSize = (int)Math.Round(value); }
    public double GroupCountValue { get => _groupCount; set => GroupCount = (int)Math.Round(value); }

    /// <summary>
    /// The label reflects the current group size, so picking an empty selection, which
    /// SetGroupImagePaths ignores, leaves the old count on the button.
    /// </summary>
    public string GroupPickButtonText => _groupPaths.Count == 0
        ? "选择一组图片（可多选）"
        : $"重新选择一组图片（当前 {_groupPaths.Count} 张）";

    // ── Plan — what will actually happen, kept current as settings change ──

    public string PlanHeadline
    {
        get => _planHeadline;
        private set => SetProperty(ref _planHeadline, value);
    }

    public string PreviewText
    {
        get => _previewText;
        private set => SetProperty(ref _previewText, value);
    }

    public string PlanError
    {
        get => _planError;
        private set { if (SetProperty(ref _planError, value)) OnPropertyChanged(nameof(HasPlanError)); }
    }
    public bool HasPlanError => !string.IsNullOrWhiteSpace(_planError);

    /// <summary>
    /// Start is allowed only when the plan is runnable, no run, estimate or identity check is in
    /// progress, and the cost guard is clear. Each flag that feeds this calls NotifyStartState when
    /// it changes, so the command re-evaluates.
    /// </summary>
    public bool CanStart => _plan.IsRunnable && !IsRunning && !IsEstimating
        && !IsCheckingIdentities && !CostBlocked;

    /// <summary>
    /// Recalculates BatchPlan from the current inputs. For the directory shapes the
    /// directory scan happens here rather than only at Start so the user sees how many
    /// files were found before committing to a run.
    /// </summary>
    void RefreshPlan()
    {
        // Image batches take their own path, which scans looks and references. The rest of this
        // method serves only video batches.
        if (IsImageBatch) { RefreshImagePlan(); return; }
        var spec = BuildSpec();

        // Both directories are rescanned on every refresh, so files added to a folder appear at
        // the next setting change. The counts are stored before the strips, so the overflow notes
        // compare against the new totals.
        var outfits = SafeList(spec.ImageDirectory, BatchPlanner.ImageExtensions);
        var videos = SafeList(spec.VideoDirectory, BatchPlanner.VideoExtensions);
        _imageDirCount = outfits.Count;
        _videoDirCount = videos.Count;
        SetDirectoryImages(outfits);
        SetDirectoryVideos(videos);

        OnPropertyChanged(nameof(ImageDirectoryDisplay));
        OnPropertyChanged(nameof(VideoDirectoryDisplay));
        OnPropertyChanged(nameof(GroupDisplay));
        OnPropertyChanged(nameof(GroupPickButtonText));

        // The planner pairs the scanned files according to the shape and presentation carried in
        // the spec.
        var plan = BatchPlanner.Plan(spec, outfits, videos);

        // 指定模特 = 视频模特库里的一个人：没挑就是空计划，挑了就只做这一个人。
        if (IsVideoSingle && VideoIdentityIndex == 1)
        {
            // With a library identity chosen, a missing or deleted library file replaces the
            // planner's errors with one message asking for a library model. The items and notes
            // are kept.
            if (string.IsNullOrWhiteSpace(_videoLibraryPath) || !File.Exists(_videoLibraryPath))
                plan = new BatchPlan(plan.Items, ["请从模特库选择本批使用的人物，或切换为沿用原人物。"], plan.Notes);
        }

        // ApplyPlan stores the plan and refreshes everything derived from it, including the
        // estimate.
        ApplyPlan(plan, BatchPlanner.DescribePreview(plan, 5));
    }

    public string ImageBatchRulesText
    {
        get
        {
            // Catalog mode adds a leading clause and describes each task as using all current
            // references. Otherwise, replication assigns that many references per outfit and
            // cycles when they run short, while the new-pose mode assigns one reference as the
            // editing base.
            var fixedModelClause = _catalogPhotoSettings == null
                ? string.Empty
                : $"· 商品库每张选中的搭配图独立创建任务；每任务使用当前全部摄影参考，每任务 {ImageShotsPerModel} 张。\n";
            var animationClause = _catalogPhotoSettings == null
                ? (ImageReplicatePose
                    ? $"· 03 怎么拍：每款依次分配 {ImageShotsPerModel} 张摄影参考，不足时循环，每张复刻自己的参考动作。\n"
                    : $"· 03 怎么拍：每款分配一张摄影参考，以它为编辑基底，准备 {ImageShotsPerModel} 个新动作（单张也准备）。\n")
                : $"· 03 怎么拍：每个任务沿用当前全部摄影参考，按{(ImageReplicatePose ? "复刻动作" : "设计新动作")}生成 {ImageShotsPerModel} 张。\n";
            return
                fixedModelClause +
                $"· 01 穿什么：服装参考目录每个子目录一款，款内图片按文件名排序。\n" +
                $"· 02 人物是谁：{ImageIdentityChoices[ImageIdentityModeIndex]}；不自动裁头像，也不额外生成头像。\n" +
                animationClause +
                $"· 画幅：{ImageAspectChoices[ImageAspectIndex]}（跟随时匹配最接近的支持比例）。\n" +
                $"· 点击开始冻结整批设置，随后逐款复制素材、入队；上传和动作准备由任务执行，准备失败不提交出图。\n" +
                $"· 每张一次请求，准备分析包含在图片价格内；生成进度及结果在任务历史查看。";
        }
    }

    void RefreshImagePlan()
    {
        OnPropertyChanged(nameof(ImageBatchRulesText));
        var looks = ScanLooks(_imageDirectory);
        // Drops the cached identity result of any look whose fingerprint changed since it was
        // checked, keyed by its first image. An edited outfit folder is therefore checked again
        // instead of reusing an old answer.
        foreach (var look in looks.Where(look => look.Count > 0))
        {
            var fingerprint = ModelPhotoBatchSettings.IdentityFingerprint(look);
            if (_identityFingerprints.TryGetValue(look[0], out var cached) && cached != fingerprint)
            {
                _identityResults.TryRemove(look[0], out _);
                _identityFingerprints.TryRemove(look[0], out _);
            }
        }
        // The flat strip shows every image of every look, while _imageDirCount is set to the
        // number of looks and the video count is zeroed.
        var outfits = looks.SelectMany(l => l).ToList();
        var refs = SafeList(_referenceImageDirectory, BatchPlanner.ImageExtensions);
        _imageDirCount = looks.Count;
        _videoDirCount = 0;
        SetDirectoryImages(outfits);
        SetLookPreviews(looks);
        SetReferenceImages(refs);

        OnPropertyChanged(nameof(ImageDirectoryDisplay));
        OnPropertyChanged(nameof(VideoDirectoryDisplay));
        OnPropertyChanged(nameof(GroupDisplay));
        OnPropertyChanged(nameof(GroupPickButtonText));

        // The third argument is true for every identity mode except index 0. The cached identity
        // results are passed in alongside the looks, references, pose mode and shot count.
        var plan = BatchPlanner.PlanImageBatch(looks, refs, ImageIdentityModeIndex != 0,
                                               ImageReplicatePose, ImageShotsPerModel,
                                               _identityResults);
        if (ImageIdentityModeIndex == 1)
        {
            // 指定模特 = 模特库里的一个人；没挑就报错，不默认用第一张图顶上。
            if (!HasAppearanceImage || !File.Exists(AppearanceImagePath))
                plan = new BatchPlan(
                    plan.Items,
                    ["指定模特：请选择有效的模特形象图，或切换人物来源。"],
                    plan.Notes);
        }

        // Catalog settings get the last word on the plan, after the appearance check above.
        if (_catalogPhotoSettings != null)
            plan = _catalogPhotoSettings.UseReferences(plan, refs);

        // The image preview is described with the reference directory and the shot count, after
        // any catalog adjustment.
        ApplyPlan(plan, BatchPlanner.DescribeImagePreview(
            plan, _referenceImageDirectory, ImageShotsPerModel, 8));
        // Runs after ApplyPlan, so the identity check reads the new _plan items.
        QueueIdentityCheck();
    }

    /// <summary>
    /// Replaces the stored plan, refills the pair rows, sets the error text and headline, and shows
    /// preview text only when the plan is runnable. It then restarts the estimate and re-evaluates
    /// Start, so every plan change also triggers a fresh cost estimate.
    /// </summary>
    void ApplyPlan(BatchPlan plan, string preview)
    {
        _plan = plan;
        PairPreview.Clear();
        foreach (var item in plan.Items) PairPreview.Add(new BatchPairRow(item));
        OnPropertyChanged(nameof(PairPreview));
        OnPropertyChanged(nameof(HasPairPreview));
        OnPropertyChanged(nameof(PairPreviewSummary));
        PlanError = string.Join("\n", plan.Errors);
        // There are three states. A runnable plan shows its task count; a non-runnable plan with
        // errors says it cannot start yet; a non-runnable plan without errors means nothing has
        // been entered.
        PlanHeadline = plan.IsRunnable
            ? $"将创建 {plan.Total} 个任务"
            : plan.Errors.Count > 0 ? "还不能开始" : "还没有输入";
        PreviewText = plan.IsRunnable ? preview : string.Empty;
        QueueEstimate();
        NotifyStartState();
    }

    void NotifyStartState()
    {
        OnPropertyChanged(nameof(CanStart));
        StartCommand.NotifyCanExecuteChanged();
    }

    public bool IsCheckingIdentities
    {
        get => _isCheckingIdentities;
        private set { if (SetProperty(ref _isCheckingIdentities, value)) NotifyStartState(); }
    }

    public string IdentityCheckText
    {
        get => _identityCheckText;
        private set => SetProperty(ref _identityCheckText, value);
    }

    public bool ShowIdentityCheck => IsImageBatch && ImageIdentityModeIndex == 0;

    /// <summary>
    /// Only image batches in identity mode 0 with planned items need the check; otherwise any
    /// running check is cancelled and the text cleared. A running check is never duplicated. When
    /// every item's first image already has a cached result, the summary is written at once instead
    /// of starting a new pass.
    /// </summary>
    void QueueIdentityCheck()
    {
        if (!IsImageBatch || ImageIdentityModeIndex != 0 || _plan.Total == 0)
        { _identityCts?.Cancel(); IdentityCheckText = string.Empty; return; }
        if (_identityCts != null) return;
        // After a finished check calls RefreshPlan, this branch turns the cached results into the
        // summary text and lowers the checking flag.
        if (_plan.Items.All(item => _identityResults.ContainsKey(item.ImagePaths[0])))
        { IsCheckingIdentities = false; DescribeIdentityResult(); return; }
        if (IsCheckingIdentities) return;
        // Starts the check without awaiting it. CheckIdentitiesAsync owns this source and disposes
        // it on every exit.
        var token = new CancellationTokenSource();
        _identityCts = token;
        IsCheckingIdentities = true;
        IdentityCheckText = "正在检查每款服装原图中的人物…";
        _ = CheckIdentitiesAsync(token);
    }

    /// <summary>
    /// Checks only the items whose first image has no cached result, one after another.
    /// SelectOutfitIdentity runs on the thread pool and the method resumes on the captured context,
    /// so properties and dictionaries are updated there. Each result is stored under the first
    /// image path together with the look's fingerprint, and a blank result counts as failed. The
    /// normal exit and the cancelled exit both replan, which re-enters QueueIdentityCheck to
    /// summarise or start again.
    /// </summary>
    async Task CheckIdentitiesAsync(CancellationTokenSource cts)
    {
        var token = cts.Token;
        var pending = _plan.Items.Where(item => !_identityResults.ContainsKey(item.ImagePaths[0]))
                                 .Select(item => item.ImagePaths.ToArray()).ToList();
        var failed = 0;
        try
        {
            for (var i = 0; i < pending.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var paths = pending[i]; var path = paths[0];
                var fingerprint = ModelPhotoBatchSettings.IdentityFingerprint(paths);
                IdentityCheckText = $"正在检查每款人物来源（{i + 1}/{pending.Count}）：{Path.GetFileName(path)}";
                var selected = await Task.Run(
                    () => ModelPhotoBatchSettings.SelectOutfitIdentity(paths), token)
                    .ConfigureAwait(true);
                // Cancellation is checked again after the await, so a result that arrives after a
                // cancel is not stored.
                token.ThrowIfCancellationRequested();
                _identityResults[path] = selected;
                _identityFingerprints[path] = fingerprint;
                if (string.IsNullOrWhiteSpace(selected)) failed++;
            }
        }
        catch (OperationCanceledException)
        {
            // Replanning after a cancel lets QueueIdentityCheck decide afresh whether another pass
            // is needed, for example after the outfit directory changed.
            _identityCts = null; cts.Dispose(); IsCheckingIdentities = false;
            RefreshPlan(); return;
        }
        catch (Exception ex)
        {
            // Any other failure ends the pass without replanning. Results stored before the
            // failure stay cached, and the text asks the user to pick the directory again.
            Services.Logger.Write("图片批量：身份图预检出错（按没查出来处理）：" + ex.Message);
            _identityCts = null; cts.Dispose(); IsCheckingIdentities = false;
            IdentityCheckText = "人物来源预检出错（" + ex.Message + "）；请重新选择目录，生成前仍会校验。";
            return;
        }
        _identityCts = null; cts.Dispose(); IsCheckingIdentities = false;
        Services.Logger.Write($"图片批量：身份图预检完成 —— 这一轮 {pending.Count} 张，" +
                     $"其中 {failed} 款未找到可用人物原图。");
        RefreshPlan();
    }

    void DescribeIdentityResult()
    {
        // Counts the distinct first images of planned items that have a cached answer. Those
        // cached as blank are reported, naming the first three and adding an "etc." marker when
        // there are more.
        var paths = _plan.Items.Select(i => i.ImagePaths[0]).Where(_identityResults.ContainsKey)
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var missing = paths.Where(p =>
            _identityResults.TryGetValue(p, out var selected) && string.IsNullOrWhiteSpace(selected)).ToList();
        if (missing.Count == 0)
        {
            IdentityCheckText = $"服装素材检查完成：{paths.Count} 款；有可用人物时沿用原人物，平铺图也可正常生成，不额外上传头像。";
            return;
        }
        var names = string.Join("、", missing.Take(3).Select(Path.GetFileName));
        IdentityCheckText = $"有 {missing.Count} 款未找到可用人物，已跳过：{names}{(missing.Count > 3 ? " 等" : string.Empty)}。请指定模特、沿用摄影参考人物，或补充清晰的人物服装图。";
    }

    /// <summary>
    /// One timeout shared with the other pricing lookups; both estimate paths apply it through a
    /// linked cancellation source.
    /// </summary>
    static TimeSpan PriceLookupTimeout => PricingWorkflow.LookupTimeout;

    public bool IsEstimating
    {
        get => _isEstimating;
        private set { if (SetProperty(ref _isEstimating, value)) NotifyStartState(); }
    }
    public bool CostBlocked
    {
        get => _costBlocked;
        private set
        {
            // Blocking Start goes through NotifyStartState, and HasCostGuard mirrors the flag for
            // the view.
            if (SetProperty(ref _costBlocked, value))
            {
                OnPropertyChanged(nameof(HasCostGuard));
                NotifyStartState();
            }
        }
    }
    public bool HasCostGuard => _costBlocked;
    public string CostPriceLine
    {
        get => _costPriceLine;
        private set => SetProperty(ref _costPriceLine, value);
    }
    public string CostBalanceLine
    {
        get => _costBalanceLine;
        private set => SetProperty(ref _costBalanceLine, value);
    }
    public string CostStatusText
    {
        get => _costStatusText;
        private set => SetProperty(ref _costStatusText, value);
    }
    public string CostNotesText
    {
        get => _costNotesText;
        private set { if (SetProperty(ref _costNotesText, value)) OnPropertyChanged(nameof(HasCostNotes)); }
    }
    public bool HasCostNotes => !string.IsNullOrWhiteSpace(_costNotesText);
    public string CostGuardReason
    {
        get => _costGuardReason;
        private set => SetProperty(ref _costGuardReason, value);
    }

    /// <summary>
    /// Every block comes with a reason string; ClearCostGuard empties the reason and lifts the
    /// block together.
    /// </summary>
    void SetCostGuard(string reason)
    {
        CostGuardReason = reason;
        CostBlocked = true;
    }
    void ClearCostGuard()
    {
        CostGuardReason = string.Empty;
        CostBlocked = false;
    }
    /// <summary>
    /// Cancels and discards any pending estimate before anything else, so at most one estimate is
    /// live. A plan that cannot run clears the figures with a prompt text. Otherwise the figures
    /// are cleared, IsEstimating is raised (which disables Start) and EstimateAsync runs unawaited
    /// with the new token.
    /// </summary>
    void QueueEstimate()
    {
        _estimateCts?.Cancel();
        _estimateCts?.Dispose();
        _estimateCts = null;
        if (!_plan.IsRunnable)
        {
            IsEstimating = false;
            ClearEstimate("填好素材后这里会先算出这一批要花多少钱。");
            return;
        }
        var token = new CancellationTokenSource();
        _estimateCts = token;
        ClearEstimate("正在估算费用…");
        IsEstimating = true;
        _ = EstimateAsync(token.Token);
    }

    /// <summary>
    /// The generated RefreshEstimateCommand lets the user retry by hand, for example after a
    /// timeout or a top-up.
    /// </summary>
    [RelayCommand]
    void RefreshEstimate()
    {
        Services.Logger.Write("批量：用户手动重新估算费用。");
        QueueEstimate();
    }

    /// <summary>
    /// Also lifts the cost guard, so a cleared estimate never leaves Start blocked by an earlier
    /// shortfall.
    /// </summary>
    void ClearEstimate(string status)
    {
        _estimate = null;
        CostPriceLine = string.Empty;
        CostBalanceLine = string.Empty;
        CostNotesText = string.Empty;
        ClearCostGuard();
        CostStatusText = status;
    }
    /// <summary>
    /// Price per task is (unit price + finishing) × shots, and the total is that times the task
    /// count plus any director-analysis quote. With a unit price of 20, finishing on (5) and 5
    /// shots, one task costs 125, and three tasks cost 375 before analysis. token carries the
    /// lookup timeout. superseded is the caller's own token, and it decides whether a balance
    /// failure is logged and ignored or left to propagate.
    /// </summary>
    async Task EstimateImageBatchAsync(BatchPlan plan, CancellationToken token, CancellationToken superseded)
    {
        var shots = Math.Clamp(ImageShotsPerModel, 1, 30);
        // The unit price is requested for the catalog resolution when catalog settings exist, and
        // for the default image resolution otherwise, normalized by QualityTiers.
        var price = await Services.Billing.GetUnitPriceAsync("aiimage-shot", "image-2.5-sunburst", token,
            QualityTiers.NormalizeImage(_catalogPhotoSettings?.Photo.Resolution ?? Services.Settings.DefaultImageResolution))
            .ConfigureAwait(true);
        var finish = Services.Settings.PhotoFinish;
        // Finishing adds 5 per image whenever PhotoFinish is present and enabled; the note text
        // below mentions it under the same condition.
        var finishing = finish is { Enabled: true } ? 5 : 0;
        var perTask = (price.PricePerCallCent + finishing) * shots;
        // Director analysis is quoted only when pose replication is off and the catalog settings
        // use director capture with no style and creative version 1. The quote takes the task
        // count, the shots, the first item's reference count (1 when there are none) and the
        // identity source.
        var directorAnalysis = !ImageReplicatePose
            && _catalogPhotoSettings is { CaptureMode: PhotoCaptureMode.Director, Style: null, Photo.PhotoCreativeVersion: 1 }
            ? await PhotoDirectorPricing.QuoteAsync(
                plan.Total,
                shots,
                plan.Items.FirstOrDefault()?.ReferencePaths?.Count ?? 1,
                (ModelPhotoIdentitySource)ImageIdentityModeIndex,
                token).ConfigureAwait(true)
            : 0;
        var total = perTask * plan.Total;
        total += directorAnalysis;
        AccountBalance balance = null;
        // A balance that could not be read leaves the balance line empty and the guard clear, so
        // the estimate still shows its price.
        try { balance = await Services.Billing.GetBalanceAsync(token).ConfigureAwait(true); }
        catch (Exception ex) when (!superseded.IsCancellationRequested) { Services.Logger.Write("图片批量预估：余额没取到（" + ex.Message + "）"); }
        // Each part of the sum is shown. With finishing on, 5 shots and 3 tasks, the finishing
        // part is 5 × 5 × 3 = 75 cents.
        CostPriceLine = $"{plan.Total} 个任务 × {shots} 张 × {BatchCostBreakdown.Yuan(price.PricePerCallCent)} 元/张"
                      + (finishing > 0 ? $" + 后期 {BatchCostBreakdown.Yuan(finishing * shots * plan.Total)} 元" : "")
                      + (directorAnalysis > 0 ? $" + 导演分析 {BatchCostBreakdown.Yuan(directorAnalysis)} 元" : "")
                      + $" = {BatchCostBreakdown.Yuan(total)} 元";
        CostBalanceLine = balance == null ? string.Empty : "当前余额 " + BatchCostBreakdown.Yuan(balance.BalanceCent) + " 元";
        CostStatusText = string.Empty;
        CostNotesText = directorAnalysis > 0
            ? "每个导演任务统一进行一次分析与编排，已计入预计合计。"
            : "准备分析已包含在图片价格中。";
        if (finishing > 0) CostNotesText += " 后期另收 0.05 元/张，已计入合计；原图保留。";
        _estimate = null;
        // Start is blocked only when a known balance is below the total. A balance of 300 against
        // 375 blocks, with a shortfall of 75.
        if (balance is { } current && current.BalanceCent < total)
            SetCostGuard($"余额可能不够：这一批预计 {BatchCostBreakdown.Yuan(total)} 元，" +
                         $"当前余额 {BatchCostBreakdown.Yuan(current.BalanceCent)} 元，" +
                         $"还差 {BatchCostBreakdown.Yuan(total - current.BalanceCent)} 元。请先充值。");
        else
            ClearCostGuard();
        Services.Logger.Write($"图片批量费用预估：{plan.Total} 个任务 × {shots} 张 × {BatchCostBreakdown.Yuan(price.PricePerCallCent)} 元/张 = {BatchCostBreakdown.Yuan(total)} 元" + (balance == null ? "，余额未取到" : $"，余额 {BatchCostBreakdown.Yuan(balance.BalanceCent)} 元"));
    }

    /// <summary>
    /// Waits for the debounce delay first, so a newer QueueEstimate cancels this call before any
    /// network work starts. It then reads _plan as it stands, handles the no-billing and
    /// not-logged-in cases, and routes image batches to EstimateImageBatchAsync. For video batches
    /// it probes reference lengths on the thread pool, fetches prices under a timeout and builds
    /// the estimate with BatchCostEstimator.
    /// </summary>
    async Task EstimateAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(EstimateDebounceMs, token).ConfigureAwait(true);
            var plan = _plan;
            if (!plan.IsRunnable) return;
            // Without a billing service the estimate is skipped and the guard stays clear, so
            // Start remains enabled.
            if (Services.Billing == null)
            { ClearEstimate("未启用云端计费（按本地配置生成），本批不产生云端扣费，因此不做费用预估。"); return; }
            // When not logged in, the figures are cleared and the guard is set, so Start stays
            // disabled until login.
            if (!PricingWorkflow.TryReadFakePricing(out _) && !Services.CanUseCloudBilling)
            { ClearEstimate("尚未登录 —— 登录后这里会先算出这一批的费用。请到「设置」登录账号。"); SetCostGuard("尚未登录，已禁用「开始批量」：请先到「设置」登录账号。"); return; }
            if (IsImageBatch)
            {
                // The linked source adds the price timeout on top of the caller's token. The
                // caller's token is also passed separately, so a superseding edit can be told
                // apart from a timeout.
                using var imagePriceCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                imagePriceCts.CancelAfter(PriceLookupTimeout);
                await EstimateImageBatchAsync(plan, imagePriceCts.Token, token).ConfigureAwait(true);
                return;
            }
            var (perItemSeconds, probeNotes) = await Task.Run(() => ProbeItemSeconds(plan.Items), token)
                .ConfigureAwait(true);
            using var priceCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            priceCts.CancelAfter(PriceLookupTimeout);
            var pricing = await FetchPricesAsync(priceCts.Token).ConfigureAwait(true);
            // A cancel that lands after the price fetch still stops here, before an outdated
            // estimate is shown.
            token.ThrowIfCancellationRequested();
            var notes = new List<string>(probeNotes);
            notes.AddRange(pricing.Notes);
            // Probe notes come first and pricing notes after them, all shown together in the notes
            // text.
            var estimate = BatchCostEstimator.Estimate(perItemSeconds, pricing.PromptPrice,
                pricing.GenerationPrice, pricing.BalanceCent, notes, pricing.SourceNote,
                pricing.PromptCallsPerTask, pricing.PromptCallNote);
            ApplyEstimate(estimate);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception ex)
        {
            Services.Logger.Write("批量费用预估失败：" + ex.Message);
            // Cancellation caused by a newer estimate ends silently. A timeout does not match the
            // filter above, so it reaches this catch and is reported as no response within the
            // lookup timeout.
            if (token.IsCancellationRequested) return;
            if (!Services.CanUseCloudBilling)
            { ClearEstimate("尚未登录 —— 登录后这里会先算出这一批的费用。请到「设置」登录账号。"); SetCostGuard("尚未登录，已禁用「开始批量」：请先到「设置」登录账号。"); return; }
            var reason = ex is OperationCanceledException
                ? $"云端在 {PriceLookupTimeout.TotalSeconds:F0} 秒内没有回应" : ex.Message;
            // A failed estimate clears the guard, so Start remains possible even though no figures
            // are shown.
            ClearEstimate("无法预估这一批的费用：" + reason + "。\n（仍可开始 —— 每条任务开始时都会向云端确认余额，不够会在那时被拒绝。）");
            return;
        }
        finally { if (!token.IsCancellationRequested) IsEstimating = false; }
    }

    /// <summary>
    /// Probes every item's reference video for its length, memoised by path. Unreadable
    /// lengths and lengths over the 15-second limit are reported as notes.
    /// </summary>
    static (List<int> Seconds, List<string> Notes) ProbeItemSeconds(IReadOnlyList<BatchItem> items)
    {
        // Probed lengths are cached per reference video, case-insensitively, so items that share
        // one video probe it only once.
        var home = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var seconds = new List<int>(items.Count);
        var notes = new List<string>();
        var unreadable = 0;
        var capped = 0;
        var maxSeconds = 15;
        foreach (var item in items)
        {
            if (!home.TryGetValue(item.VideoPath, out var known))
            {
                // A missing file and a probe error both leave the length at 0, which is counted as
                // unreadable.
                known = 0;
                try
                {
                    if (File.Exists(item.VideoPath))
                        known = MediaProbe.Probe(item.VideoPath).DurationSeconds;
                }
                catch (Exception ex)
                { Services.Logger.Write("批量估算：探测参考视频失败 " + item.VideoPath + "：" + ex.Message); }
                home[item.VideoPath] = known;
            }
            if (known <= 0) unreadable++;
            else if (known > maxSeconds + 0.01) capped++;
            // Each item's billed seconds come from BatchCostEstimator.SecondsForReference, so
            // items keep the plan's order in the returned list.
            seconds.Add(BatchCostEstimator.SecondsForReference(known));
        }
        if (unreadable > 0)
            notes.Add($"有 {unreadable} 个参考视频读不出时长，按兜底 5 秒估算" +
                      "（实际按成片秒数结算）。");
        if (capped > 0)
            notes.Add($"有 {capped} 个参考视频超过 {maxSeconds} 秒上限，导入时会自动无损裁剪，" +
                      $"费用按裁剪后的 {maxSeconds} 秒计算。");
        return (seconds, notes);
    }

    /// <summary>
    /// Prices depend on the compilation flag and on the generation mode and presentation taken from
    /// the current video settings.
    /// </summary>
    Task<JobPricing> FetchPricesAsync(CancellationToken token)
        => PricingWorkflow.FetchAsync(IsCompilation, CaptureVideoSettings().Generation, token, presentation: CaptureVideoSettings().Presentation);

    /// <summary>
    /// Shows the estimate lines, then sets or clears the cost guard from BalanceSufficient. A
    /// balance that could not be read shows as 0 in the shortfall message.
    /// </summary>
    void ApplyEstimate(BatchCostBreakdown estimate)
    {
        _estimate = estimate;
        CostStatusText = string.Empty;
        CostPriceLine = estimate.PriceLine;
        CostBalanceLine = estimate.BalanceLine;
        CostNotesText = string.Join("\n", estimate.Notes);
        if (estimate.BalanceSufficient)
        {
            ClearCostGuard();
        }
        else
        {
            SetCostGuard(
                $"余额不足，已禁用「开始批量」：这一批预计 {BatchCostBreakdown.Yuan(estimate.TotalCent)} 元" +
                $"（提示词 {BatchCostBreakdown.Yuan(estimate.PromptTotalCent)} 元 + " +
                $"生成 {BatchCostBreakdown.Yuan(estimate.GenerationTotalCent)} 元），" +
                $"当前余额 {BatchCostBreakdown.Yuan(estimate.BalanceCent ?? 0)} 元，" +
                $"还差 {BatchCostBreakdown.Yuan(estimate.ShortfallCent)} 元。请先充值，或减少任务数后再试。");
        }
        Services.Logger.Write(
            $"批量费用预估：{estimate.ItemCount} 条 / 提示词 {estimate.PromptCount} 次 × {BatchCostBreakdown.Yuan(estimate.PromptUnitCent)} 元/次 = {BatchCostBreakdown.Yuan(estimate.PromptTotalCent)} 元 / 生成 {estimate.GenerationSeconds} 秒 → " +
            $"合计 {BatchCostBreakdown.Yuan(estimate.TotalCent)} 元" +
            (estimate.BalanceCent is { } b
                ? $"，余额 {BatchCostBreakdown.Yuan(b)} 元" + (estimate.BalanceSufficient ? "（够用）" : "（不足，已禁用开始）")
                : "（余额未取到）") + (estimate.PriceSourceNote is { } note ? "。" + note : "。"));
    }

    /// <summary>
    /// Captures all video-batch inputs for the planner. The spread syntax copies each list into a
    /// new collection, so later edits to the selections do not reach a spec already handed out.
    /// SingleImageIsSet follows the shape, not whether a path exists.
    /// </summary>
    BatchSpec BuildSpec() => new()
    {
        IsCompilation = IsCompilation,
        VideoPresentation = (VideoPresentationMode)VideoPresentationIndex,
        Shape = SelectedShape.Shape,
        SingleImagePath = _singleImagePath,
        SingleImageExtraPaths = [.. _singleExtraImagePaths],
        SingleImageIsSet = !SelectedShape.Shape.ImagesAreMany(),
        ImageGroupPaths = [.. _groupPaths],
        ImageDirectory = _imageDirectory,
        SingleVideoPath = _singleVideoPath,
        VideoDirectory = _videoDirectory,
        GroupSize = _groupSize,
        GroupCount = _groupCount,
        AppearanceImagePath = CaptureVideoSettings().AppearancePath,
        ProductImagePaths = [.. _productImagePaths]
    };

    /// <summary>
    /// 扫模特图目录：每个子目录是一套穿搭。
    ///
    /// 一个子目录就是一款，里面的图按文件名排序；放在目录第一层里的散图不算任何子目录的
    /// 素材，没有图片的子目录也不算。
    /// </summary>
    static IReadOnlyList<IReadOnlyList<string>> ScanLooks(string directory)
    {
        // Subfolders are sorted by name and the images within each by file name, both
        // case-insensitively. Only direct subfolders are read: loose top-level files are ignored,
        // and folders with no matching image are dropped. Any error during enumeration is logged
        // and yields an empty list.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return [];
        try
        {
            return Directory.EnumerateDirectories(directory)
                .OrderBy(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)
                .Select(d => (IReadOnlyList<string>)Directory.EnumerateFiles(d)
                    .Where(f => BatchPlanner.ImageExtensions.Contains(
                        Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                    .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                    .ToList())
                .Where(look => look.Count > 0)
                .ToList();
        }
        catch (Exception ex)
        {
            Services.Logger.Write("扫模特图目录失败：" + ex.Message);
            return [];
        }
    }

    public bool HasLookPreviews => LookPreviews.Count > 0;
    public bool ShowFlatDirectoryStrip => !IsImageBatch;

    void SetLookPreviews(IReadOnlyList<IReadOnlyList<string>> looks)
    {
        // At most DirectoryImagesCap looks get a preview card, while planning still uses every
        // look.
        LookPreviews.Clear();
        foreach (var look in looks.Take(DirectoryImagesCap))
            LookPreviews.Add(new BatchLookPreview(look));
        OnPropertyChanged(nameof(HasLookPreviews));
    }

    /// <summary>
    /// Lists only the top level of a directory, filtered case-insensitively by extension, in the
    /// order the file system returns. A blank, missing or unreadable directory yields an empty
    /// list.
    /// </summary>
    static IReadOnlyList<string> SafeList(string directory, string[] extensions)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return Array.Empty<string>();
        try
        {
            return Directory.EnumerateFiles(directory)
                .Where(p => extensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
                .ToList();
        }
        catch (Exception ex)
        {
            Services.Logger.Write($"批量：列目录失败 {directory}：{ex.Message}");
            return Array.Empty<string>();
        }
    }

    // ── Commands called by the window's folder pickers ───────────

    public async Task PickSingleImagesAsync()
    {
        // The picked list goes straight to AppendSingleImagePaths, which treats an empty pick as
        // no change.
        var picked = await _filePicker.PickImagesAsync();
        AppendSingleImagePaths(picked);
    }

    /// <summary>
    /// Adds picked paths without duplicates, comparing case-insensitively against the current
    /// primary, the extras and earlier paths of the same pick. When no primary exists, the first
    /// new path becomes the primary: picking a, b, a with nothing set gives primary a and extra b.
    /// An empty pick changes nothing.
    /// </summary>
    public void AppendSingleImagePaths(IReadOnlyList<string> picked)
    {
        if (picked.Count == 0) return;
        var existing = new HashSet<string>(
            new[] { _singleImagePath }.Concat(_singleExtraImagePaths).Where(p => !string.IsNullOrWhiteSpace(p)),
            StringComparer.OrdinalIgnoreCase);
        bool first = true;
        foreach (var path in picked)
        {
            if (string.IsNullOrWhiteSpace(path) || !existing.Add(path))
                continue;
            if (first && string.IsNullOrWhiteSpace(_singleImagePath))
            {
                _singleImagePath = path;
                first = false;
            }
            else
            {
                first = false;
                _singleExtraImagePaths.Add(path);
            }
        }
        OnPropertyChanged(nameof(SingleImagePath));
        OnPropertyChanged(nameof(SingleImageDisplay));
        RebuildSingleImageTiles();
        RefreshPlan();
    }

    public async Task PickGroupAsync()
    {
        var picked = await _filePicker.PickImagesAsync();
        SetGroupImagePaths(picked);
    }

    public void SetGroupImagePaths(IReadOnlyList<string> picked)
    {
        // Ignored while running. An empty pick keeps the previous group; otherwise the group is
        // replaced as a whole, in pick order.
        if (IsRunning) return;
        if (picked.Count == 0) return;
        _groupPaths.Clear();
        _groupPaths.AddRange(picked);
        RebuildGroupTiles();
        RefreshPlan();
    }

    public async Task PickReferenceDirectoryAsync()
    {
        var dir = await _filePicker.PickFolderAsync();
        // A cancelled folder pick returns null and leaves the directory unchanged; a chosen folder
        // goes through the setter and replans.
        if (dir != null) ReferenceImageDirectory = dir;
    }

    public async Task PickAppearanceImageAsync()
    {
        var path = await _filePicker.PickImageAsync();
        if (path != null) SetAppearanceImagePath(path);
    }

    public async Task PickProductImagesAsync()
    {
        var paths = await _filePicker.PickImagesAsync();
        // An empty pick keeps the current product images instead of clearing them.
        if (paths.Count == 0) return;
        SetProductImagePaths(paths);
    }

    public async Task PickImageDirectoryAsync()
    {
        var dir = await _filePicker.PickFolderAsync();
        if (dir != null) SetImageDirectory(dir);
    }

    public void SetReferenceDirectory(string path)
    {
        // Ignored while a run is active, as are the single-video and directory setters below.
        if (!IsRunning) ReferenceImageDirectory = path;
    }

    public void SetSingleVideoPath(string path)
    {
        if (!IsRunning) SingleVideoPath = path;
    }

    /// <summary>
    /// Throws for a directory that does not exist rather than planning over nothing. Choosing a
    /// directory here leaves catalog mode by clearing its settings.
    /// </summary>
    public void SetImageDirectory(string path)
    {
        if (IsRunning) return;
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("素材目录不存在。");
        _catalogPhotoSettings = null;
        _imageDirectory = path;
        RefreshPlan();
    }

    public void SetVideoDirectory(string path)
    {
        if (IsRunning) return;
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("视频目录不存在。");
        _videoDirectory = path;
        RefreshPlan();
    }

    public async Task PickSingleVideoAsync()
    {
        var path = await _filePicker.PickVideoAsync();
        if (path != null) SetSingleVideoPath(path);
    }

    public async Task PickVideoDirectoryAsync()
    {
        var dir = await _filePicker.PickFolderAsync();
        if (dir != null) SetVideoDirectory(dir);
    }

    /// <summary>
    /// The shape must already be in Shapes, because First throws otherwise. singleImage may hold
    /// several paths separated by semicolons, so "a.jpg; b.jpg" gives primary a.jpg and extra
    /// b.jpg. Paths are written into fields directly, bypassing their setters, and the RefreshPlan
    /// at the end plans from all of them.
    /// </summary>
    public void ApplyPreset(bool isCompilation,
                            BatchShape shape,
                            string singleImage, IReadOnlyList<string> group,
                            string imageDir,
                            string singleVideo,
                            string videoDir)
    {
        IsCompilation = isCompilation;
        SelectedShape = Shapes.First(s => s.Shape == shape);

        var imageParts = (singleImage ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _singleImagePath = imageParts.FirstOrDefault();
        _singleExtraImagePaths.Clear();
        _singleExtraImagePaths.AddRange(imageParts.Skip(1));
        _groupPaths.Clear();
        if (group != null) _groupPaths.AddRange(group);
        RebuildGroupTiles();
        _imageDirectory = imageDir;
        _singleVideoPath = singleVideo;
        _videoDirectory = videoDir;

        OnPropertyChanged(nameof(SingleImageDisplay));
        OnPropertyChanged(nameof(GroupDisplay));
        RebuildSingleImageTiles();
        RefreshPlan();
    }

    /// <summary>
    /// The reference directory is the folder that contains styleImage, so a style image inside a
    /// folder named refs makes refs the reference directory. A shot count of 0 or less falls back
    /// to 5. The appearance and reference fields are written directly with their notifications
    /// raised by hand, and the appearance path does not switch the identity mode here.
    /// </summary>
    public void ApplyImagePreset(string imageDir, string styleImage, string appearance, int shots, bool replicate = false)
    {
        _catalogPhotoSettings = null;
        IsImageBatch = true;
        _imageDirectory = imageDir;
        _appearanceImagePath = appearance;
        OnPropertyChanged(nameof(AppearanceImageDisplay));
        OnPropertyChanged(nameof(HasAppearanceImage));
        OnPropertyChanged(nameof(ShowIdentityCheck));
        _referenceImageDirectory = string.IsNullOrWhiteSpace(styleImage) ? null : Path.GetDirectoryName(styleImage);
        OnPropertyChanged(nameof(ReferenceImageDirectory));
        OnPropertyChanged(nameof(ReferenceImagesDisplay));
        ImageShotsPerModel = shots > 0 ? shots : 5;
        ImageReplicatePose = replicate;
        RefreshPlan();
    }
    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            // Raising or lowering the flag re-evaluates both Start and Stop, so each is enabled
            // only in its own state.
            if (SetProperty(ref _isRunning, value))
            {
                NotifyStartState();
                StopCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string ProgressText
    {
        get => _progressText;
        private set => SetProperty(ref _progressText, value);
    }
    public double ProgressValue { get; private set; }
    public string ProgressPercentText => $"{ProgressValue * 100:0}%";
    /// <summary>
    /// Fraction of items done, clamped to 0–1. Three of four gives 0.75, shown as 75%, and a total
    /// of 0 gives 0.
    /// </summary>
    void SetBatchProgress(int completed, int total)
    {
        ProgressValue = total <= 0 ? 0 : Math.Clamp((double)completed / total, 0, 1);
        OnPropertyChanged(nameof(ProgressValue));
        OnPropertyChanged(nameof(ProgressPercentText));
    }

    /// <summary>
    /// Empty until the first record is queued; the failure label depends on the current mode.
    /// </summary>
    public string CountersText => _started == 0
        ? string.Empty
        : $"已提交 {_started} 个 · {(IsImageBatch ? "素材失败" : "提示词失败")} {_failed} 个";
    bool CanStartBatch() => CanStart;

    bool CanStop() => IsRunning;

    /// <summary>
    /// Runs the current plan once. All settings are captured before the loop, including a copy of
    /// the identity results, so edits made during the run do not affect items still to come. Items
    /// are processed strictly in order. Image items are imported and queued by
    /// EnqueueImageItemAsync, and each video item is imported, gets its prompt written, and is then
    /// queued or handed to the failure callback. A failed item increases _failed and the loop moves
    /// on.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartBatch))]
    async Task StartAsync()
    {
        // Reads _plan once, so replans during the run do not change the items being processed.
        var plan = _plan;
        if (!plan.IsRunnable) return;

        var multiCompilation = IsCompilation;
        var imageBatch = IsImageBatch;
        var videoSettings = CaptureVideoSettings();
        var catalogSettings = _catalogPhotoSettings;
        var imageSettings = ModelPhotoBatchSettings.Capture(
            ImageShotsPerModel, ImageReplicatePose,
            (ModelPhotoIdentitySource)ImageIdentityModeIndex,
            AppearanceImagePath, _productImagePaths,
            catalogSettings?.Photo.Resolution ?? Services.Settings.DefaultImageResolution,
            ImageAspectOverride,
            ImageReplicatePose ? SelectedImageAccessorySource : default(ModelPhotoAccessorySource),
            (Services.Settings.PhotoFinish ?? new()).Snapshot(),
            !ImageReplicatePose && catalogSettings is { CaptureMode: PhotoCaptureMode.Director, Style: null } ? catalogSettings.Photo.PhotoCreativeVersion : 0,
            !ImageReplicatePose && catalogSettings is { CaptureMode: PhotoCaptureMode.Director, Style: null } ? catalogSettings.Photo.CreativeOptions : null,
            catalogSettings?.Photo.FixedActions);
        // A snapshot copy, so identity checks that finish during the run do not change answers for
        // items still to come.
        var identities = _identityResults.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        var batchFailedLabel = imageBatch ? "素材失败" : "提示词失败";

        // Per-run state is reset only after the settings are captured. IsRunning disables Start
        // and enables Stop.
        _cts = new CancellationTokenSource();
        IsRunning = true;
        SetBatchProgress(0, plan.Total);
        _started = 0; _succeeded = 0; _failed = 0;
        OnPropertyChanged(nameof(CountersText));
        _batchRecords.Clear();
        _promptLedger = new PromptCostLedger();
        SummaryText = string.Empty;

        // Give the UI thread one turn to actually paint the 取消 button before any work starts.
        await Task.Yield();

        Services.Logger.Write(imageBatch
            ? $"图片批量开始：{plan.Total} 个任务 × {ImageShotsPerModel} 张，" +
              $"参考图目录 {(_referenceImageDirectory == null ? "（缺）" : Path.GetFileName(_referenceImageDirectory))}，" +
              $"复刻={(ImageReplicatePose ? "开" : "关")}，" +
              $"人物来源 {imageSettings.IdentitySource}。" +
              $"以摄影参考为编辑基底，使用 v2 请求契约；动作准备由入队后的统一流程负责。"
            : $"批量开始：{plan.Total} 个任务，模式={(multiCompilation ? "多款合集" : "单款")}，" +
              $"每个任务各写各的提示词（按次计费）。" + (_estimate is { } e
                  ? $"开工前预估：提示词 {BatchCostBreakdown.Yuan(e.PromptTotalCent)} 元 + " +
                    $"生成 {BatchCostBreakdown.Yuan(e.GenerationTotalCent)} 元 = {BatchCostBreakdown.Yuan(e.TotalCent)} 元。"
                  : "（没有可用的费用预估）"));

        try
        {
            for (var index = 0; index < plan.Total; index++)
            {
                // Stop takes effect only between items; the items not yet reached are never
                // created.
                if (_cts.IsCancellationRequested)
                {
                    ProgressText = $"已停止。已提交 {_started} 个任务，剩下的没有创建。";
                    break;
                }

                var item = plan.Items[index];
                var step = $"第 {index + 1}/{plan.Total} 个";
                ProgressText = $"{step}：正在准备…";
                // Yields once per item so the new progress text can render before that item's work
                // begins.
                await Task.Yield();

                if (imageBatch)
                {
                    await EnqueueImageItemAsync(item, step, index, imageSettings, identities, catalogSettings).ConfigureAwait(true);
                    SetBatchProgress(index + 1, plan.Total);
                    continue;
                }

                // Importing the assets blocks on file copies and media probing, so it runs
                // on a background thread; everything else stays on the UI thread.
                JobRecord record;
                try
                {
                    ProgressText = step + "：正在准备素材…";
                    record = BuildRecord(item, multiCompilation);
                    // Video settings are applied with the item's image count. Records in Original
                    // generation mode also receive the fusion frame seconds from settings.
                    videoSettings.Apply(record, item.ImagePaths.Count);
                    if (record.GenerationMode == GenerationMode.Original)
                        OriginalModeProfile.ApplyFusion(record, Services.Settings.OriginalFusionFrameSeconds);
                    // Import runs on the thread pool with the active video length limit, the
                    // shared appearance path and the product images. Any failure while building or
                    // importing counts as a failed item and reports no record.
                    await Task.Run(() => Services.JobStore.ImportAssets(record, item.ImagePaths,
                                                   item.VideoPath, maxVideoSeconds: Services.ActiveInputLimits.VideoMaxSeconds,
                                                   appearanceImagePath: videoSettings.AppearancePath, productImagePaths: videoSettings.ProductPaths))
                        .ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    _failed++;
                    OnPropertyChanged(nameof(CountersText));
                    Services.Logger.Write($"批量第 {index + 1} 个：准备素材失败：{ex.Message}");
                    ProgressText = step + "：素材准备失败 —— " + ex.Message;
                    SetBatchProgress(index + 1, plan.Total);
                    continue;
                }

                ProgressText = step + "：正在让模型写提示词…";
                var appearanceImagePath = VideoHeadReference.AnalysisAppearance(
                    record, record.WorkDirectory ?? Services.JobStore.GetWorkDirectory(record.Id), Services.Logger.Write);
                // The prompt analysis receives the record's prepared inputs and the run's ledger,
                // writes its progress into ProgressText, and gets the run token for cancellation.
                var analysis = await PromptWorkflow.RunAsync(new PromptAnalysisRequest(
                    multiCompilation, record.OutfitImagePaths, item.VideoPath, record.ReferenceSeconds,
                    null, appearanceImagePath, record.GenerationMode, record.ProductImagePaths,
                    record.VideoPresentation, record.IsSelfDirectedVideo,
                    record.SelfDirectedSeconds, record.SendFirstFrame,
                    record.SendKeyframes, record.SendSubjectPhotos,
                    record.SendReferenceVideo, record.FirstFrameBaseSeconds,
                    record.Id)
                {
                    RemovedVideoAccessories = record.RemovedVideoAccessories.ToArray(),
                    RemovedVideoAccessoriesCustom = record.RemovedVideoAccessoriesCustom.ToArray(),
                    SelectedAccessoryProductIndices = record.SelectedAccessoryProductIndices.ToArray(),
                    RequiredProductImageIndices = record.RequiredProductImageIndices.ToArray(),
                    ReplacementScope = record.ReplacementScope,
                    ReplacementScopeOther = record.ReplacementScopeOther,
                    PreserveVideoIdentity = record.PreserveVideoIdentity,
                    PreserveReferenceOutfit = record.PreserveReferenceOutfit,
                    UseLookbookReferenceVideo = record.UseLookbookReferenceVideo
                }, text => ProgressText = step + "：" + text, token: _cts.Token, ledger: _promptLedger).ConfigureAwait(true);
                // A failed analysis marks the record as failed and reports it through
                // _recordFailed instead of _enqueue. It is still tracked, so the summary includes
                // it.
                if (!analysis.Success || analysis.Prompt is null)
                {
                    record.Status = JobStatus.Failed;
                    record.ErrorMessage = analysis.Message;
                    record.StatusDetail = "提示词没写成";
                    _recordFailed(record);
                    _batchRecords.Add(record);
                    _failed++;
                    OnPropertyChanged(nameof(CountersText));
                    RefreshSummary();
                    ProgressText = step + "：提示词没写成 —— " + analysis.Message;
                    SetBatchProgress(index + 1, plan.Total);
                    continue;
                }
                // Copies the analysis outputs onto the record before queueing, and replaces the
                // optional parts only when the analysis returned them.
                record.Prompt = analysis.Prompt;
                record.JointVideoAnalysisJson = analysis.JointVideoAnalysisJson;
                record.AuthoredPrompt = analysis.AuthoredPrompt;
                record.JointVideoSourceHashes = analysis.JointVideoSourceHashes?.ToList() ?? [];
                record.VideoExecutionContractVersion = analysis.VideoExecutionContractVersion;
                record.VideoContractVersion = analysis.VideoContractVersion;
                record.VideoExecutionPrepared = analysis.VideoExecutionPrepared;
                record.VideoExecutionInputContract = analysis.VideoExecutionInputContract;
                if (analysis.VideoPromptSnapshot is not null) record.VideoPromptSnapshot = new(analysis.VideoPromptSnapshot);
                if (analysis.ReferenceIntent is not null) record.ReferenceIntent = analysis.ReferenceIntent;
                if (analysis.SubjectImageKinds is { Count: > 0 }) record.SubjectImageKinds = analysis.SubjectImageKinds.ToList();
                record.OurPersonCount = analysis.OurPersonCount;
                record.Status = JobStatus.Queued;
                record.StatusDetail = "等待执行";
                _enqueue(record);
                _batchRecords.Add(record);
                _started++;
                _succeeded++;
                OnPropertyChanged(nameof(CountersText));
                RefreshSummary();
                ProgressText = step + "：已提交（写提示词完成）";
                SetBatchProgress(index + 1, plan.Total);
            }
        }
        finally
        {
            // Always clears the running state and the token and logs the totals. Progress is
            // forced to 100% even after a stop, because the counters in the text carry the real
            // outcome.
            IsRunning = false;
            _cts?.Dispose();
            _cts = null;
            Services.Logger.Write($"批量结束：提交 {_started} 个，{batchFailedLabel} {_failed} 个（共 {plan.Total} 个）。"
                         + (SummaryText.Length > 0 ? " " + SummaryText : string.Empty));
            // With an empty plan the last progress text is kept; otherwise the closing summary
            // replaces it.
            ProgressText = plan.Total == 0
                ? ProgressText
                : $"这一批做完了：提交 {_started} 个，{batchFailedLabel} {_failed} 个 —— " +
                  "生成进度与结果在「任务历史」里看（和单条任务一样）。";
            SetBatchProgress(plan.Total, plan.Total);
            RefreshSummary();
        }
    }

    /// <summary>
    /// Builds one image task. The record receives the captured settings along with the position of
    /// the pre-checked identity image among the item's images. It then gets random-model details
    /// when needed, the catalog settings and a work directory, and its assets are imported on the
    /// thread pool. Any failure counts as failed without reporting a record; success queues the
    /// record.
    /// </summary>
    async Task EnqueueImageItemAsync(BatchItem item, string step, int index, ModelPhotoBatchSettings settings, IReadOnlyDictionary<string, string> identities, CatalogPhotoBatchSettings catalogSettings = null)
    {
        JobRecord record;
        try
        {
            ProgressText = step + "：正在准备素材…";
            record = BuildRecord(item, false);
            var selectedIdentity = identities.TryGetValue(item.ImagePaths[0], out var identity) ? identity : null;
            // FindIndex returns -1 when the identity image is not among the item's paths, and
            // Math.Max then turns that into 0, the first image.
            var primaryOutfitInputIndex = selectedIdentity == null ? 0 : item.ImagePaths.ToList().FindIndex(path => path == selectedIdentity);
            settings.Apply(record, Math.Max(0, primaryOutfitInputIndex));
            if (settings.IdentitySource == ModelPhotoIdentitySource.RandomModel)
            {
                var gender = GarmentStylingPreferences.GetGender(Services.Settings);
                // Index 1 asks for female and 2 for male; any other index uses the gender read
                // from the styling preferences.
                var requestedGender = ImageRandomIdentityGenderIndex switch { 1 => "FEMALE", 2 => "MALE", _ => gender };
                // The seed string is built from the record id, so each task gets its own random
                // profile.
                var profile = RandomModelProfile.Create(record.Id + "|random-identity", requestedGender);
                record.RandomIdentityEnglish = profile.English;
                record.RandomIdentitySummary = profile.Summary;
                record.RandomIdentityGender = profile.Gender;
                record.RandomIdentitySeed = profile.Seed;
                Services.Logger.Write($"图片批量：随机模特 {profile.Summary}（seed={profile.Seed}）");
            }
            catalogSettings?.Apply(record);
            record.WorkDirectory = Services.JobStore.GetWorkDirectory(record.Id);
            var stylePaths = item.References;
            var productPaths = settings.ProductPaths;
            await Task.Run(() => ImageTaskAssets.Import(record, item.ImagePaths, stylePaths, productPaths, settings.AppearancePath, preparedHeadCrop: null, count: settings.Count, log: Services.Logger.Write, resolution: settings.Resolution)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _failed++;
            OnPropertyChanged(nameof(CountersText));
            Services.Logger.Write($"图片批量第 {index + 1} 个：准备素材失败：{ex.Message}");
            ProgressText = step + "：素材准备失败 —— " + ex.Message;
            return;
        }

        record.Status = JobStatus.Queued;
        record.StatusDetail = "等待执行";
        _enqueue(record);
        _batchRecords.Add(record);
        _started++;
        _succeeded++;
        OnPropertyChanged(nameof(CountersText));
        RefreshSummary();
        ProgressText = $"{step}：已入队（此款 {record.ImageGenerationCount} 张）；上传、动作准备及出图进度在任务历史查看";
    }

    internal void OnJobUpdated(JobRecord record)
    {
        // Job updates for records outside this batch are ignored, so the summary only follows its
        // own jobs.
        if (_batchRecords.Count == 0 || !_batchRecords.Contains(record)) return;
        RefreshSummary();
    }

    /// <summary>
    /// Adds up billed and refunded cents over this batch's records, and video batches also add the
    /// prompt ledger's charges and refunds. Records in Queued, Uploading, Analyzing or Rendering
    /// count as still waiting in the queue.
    /// </summary>
    void RefreshSummary()
    {
        if (_batchRecords.Count == 0)
        {
            SummaryText = string.Empty;
            return;
        }
        var charged = _batchRecords.Sum(r => r.BilledCent ?? 0);
        var refunded = _batchRecords.Sum(r => r.RefundedCent ?? 0);
        var promptCharged = _promptLedger?.ChargedCent ?? 0;
        var promptRefunded = _promptLedger?.RefundedCent ?? 0;
        var queued = _batchRecords.Count(r => r.Status is JobStatus.Queued or JobStatus.Uploading
            or JobStatus.Analyzing or JobStatus.Rendering);

        var text = IsImageBatch
            ? $"本批汇总：已扣 {BatchCostBreakdown.Yuan(charged)} 元（全部是生成）· " +
              $"已退 {BatchCostBreakdown.Yuan(refunded)} 元 · " +
              $"还有 {queued} 条在队列里"
            : $"本批汇总：已扣 {BatchCostBreakdown.Yuan(charged + promptCharged)} 元" +
              $"（提示词 {BatchCostBreakdown.Yuan(promptCharged)} 元 + 生成 {BatchCostBreakdown.Yuan(charged)} 元）· " +
              $"已退 {BatchCostBreakdown.Yuan(refunded + promptRefunded)} 元 · " +
              $"还有 {queued} 条在队列里";
        if (_failed > 0)
            text += IsImageBatch
                ? $" · 素材没准备好 {_failed} 条（没有产生生成费用）"
                : $" · 提示词没写成 {_failed} 条（没有产生生成费用）";
        // Failed voids exist only in the prompt ledger, so this warning can appear only after a
        // video run.
        if (_promptLedger is { } ledger && ledger.FailedVoids > 0)
            text += $"；有 {ledger.FailedVoids} 条没退成功，请联系管理员核对";
        SummaryText = text;
    }

    /// <summary>
    /// Only sets the cancellation flag. StartAsync sees it before the next item, and the prompt
    /// analysis receives the same token.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStop))]
    void Stop()
    {
        _cts?.Cancel();
        ProgressText = "正在停止…（已经提交出去的任务不受影响，可以在任务历史里取消）";
    }

    /// <summary>
    /// Every record comes from the shared factory using the current settings and the item's
    /// suggested title. Image items always pass false for compilation.
    /// </summary>
    static JobRecord BuildRecord(BatchItem item, bool isCompilation)
        => JobRecordFactory.Create(Services.Settings, item.SuggestedTitle, isCompilation);

    // ── 视频批量 ─────────────────────────────────────────

    int _videoPresentationIndex;
    int _videoIdentityIndex;
    string _videoLibraryPath, _videoLibraryName;
    bool _preserveReferenceOutfit;

    /// <summary>
    /// Reads 1 whenever compilation is on, whatever the field holds. The setter clamps to 0–2 and
    /// then drives IsCompilation, whose setter normalises the field: choosing 2 while in
    /// compilation stores 2 and turns compilation off, and choosing 1 turns it on.
    /// </summary>
    public int VideoPresentationIndex
    {
        get => IsCompilation ? 1 : _videoPresentationIndex;
        set
        {
            var selected = Math.Clamp(value, 0, 2);
            if (VideoPresentationIndex == selected) return;
            _videoPresentationIndex = selected;
            IsCompilation = selected == 1;
            RaiseBatchVideoChanged();
            RefreshPlan();
        }
    }
    public int VideoIdentityIndex
    {
        get => _videoIdentityIndex;
        // Clamped to 0–1. A change re-raises all video-side properties and replans, because a
        // library identity with no valid file blocks the plan.
        set { if (SetProperty(ref _videoIdentityIndex, Math.Clamp(value, 0, 1))) { RaiseBatchVideoChanged(); RefreshPlan(); } }
    }
    /// <summary>
    /// Only one capture choice exists, so the getter is fixed at 0. A non-zero write re-raises the
    /// property, so a bound picker returns to 0.
    /// </summary>
    public int VideoCaptureIndex
    {
        get => 0;
        set
        {
            if (value == 0) return;
            OnPropertyChanged(nameof(VideoCaptureIndex));
            RefreshPlan();
        }
    }

    public bool IsVideoSingle => VideoPresentationIndex == 0;
    public bool PreserveReferenceOutfit
    {
        // The stored flag survives mode changes, but it only reads true in single presentation
        // with a library model.
        get => _preserveReferenceOutfit && IsVideoSingle && VideoIdentityIndex == 1;
        set
        {
            if (_preserveReferenceOutfit == value) return;
            _preserveReferenceOutfit = value;
            RaiseBatchVideoChanged();
            RefreshPlan();
        }
    }

    public bool ShowPreserveReferenceOutfit => ShowVideoIdentityChoice && VideoIdentityIndex == 1;
    public bool UsesVideoGroups => !IsVideoSingle;

    /// <summary>只有单套展示区分人物来源；合集和多人同框永远沿用 N 上传图里的人物。</summary>
    public bool ShowVideoIdentityChoice => IsVideoBatch && IsVideoSingle;

    public bool ShowVideoLibraryPick => ShowVideoIdentityChoice && VideoIdentityIndex == 1;

    public string VideoLibraryName => _videoLibraryName ?? "从模特库选择（整批共用）";
    public string VideoLibraryPath => _videoLibraryPath;

    public string VideoIdentityHint => (IsVideoSingle
        ? "素材有人物时沿用素材人物；只有商品图时沿用参考视频人物，仅替换对应商品。指定模特仅提供人物形象。"
        : "沿用每张原图的人物、服装和配饰；多套合集按顺序展示，多人同框同时出镜。")
        + (PreserveReferenceOutfit ? " 已勾选保留原视频服装：素材里的穿搭不参与替换，只换脸 / 发型。" : "");

    public string VideoGroupHint => VideoPresentationIndex == 2
        ? "一组照片用于每个任务，每张单人照对应一位人物，所有人物同时同框；保留各自的人物与完整穿搭。"
        : "一组照片用于每个任务，按选图顺序分段展示穿搭；每套沿用本张原图人物。";

    /// <summary>
    /// Writes the field instead of VideoIdentityIndex, so the change notifications come from
    /// RaiseBatchVideoChanged before the replan.
    /// </summary>
    public void SelectVideoLibraryModel(string path, string name)
    {
        _videoLibraryPath = path; _videoLibraryName = name;
        _videoIdentityIndex = 1;
        RaiseBatchVideoChanged();
        RefreshPlan();
    }
    public void ClearVideoLibraryModel()
    {
        // Clearing the library model also falls back to index 0, so the plan no longer needs a
        // library file.
        _videoLibraryPath = _videoLibraryName = null;
        _videoIdentityIndex = 0;
        RaiseBatchVideoChanged();
        RefreshPlan();
    }

    /// <summary>
    /// Builds the video settings from the current state. Generation mode is always Standard, the
    /// library path is included only for single presentation with library identity, and the product
    /// paths are copied into a read-only array.
    /// </summary>
    VideoBatchSettings CaptureVideoSettings() => new(
        (VideoPresentationMode)VideoPresentationIndex,
        GenerationMode.Standard,
        IsVideoSingle && VideoIdentityIndex == 1 ? _videoLibraryPath : null,
        Array.AsReadOnly(_productImagePaths.ToArray()),
        PreserveReferenceOutfit);

    void RaiseBatchVideoChanged()
    {
        // One place that re-raises every video-dependent property, including the image-side
        // pickers whose visibility depends on the presentation.
        foreach (var name in new[] { nameof(VideoPresentationIndex), nameof(VideoIdentityIndex), nameof(VideoCaptureIndex), nameof(IsVideoSingle),
            nameof(UsesVideoGroups), nameof(ShowVideoIdentityChoice), nameof(ShowVideoLibraryPick),
            nameof(VideoLibraryName), nameof(VideoLibraryPath), nameof(VideoIdentityHint), nameof(VideoGroupHint),
            nameof(ModeHint), nameof(ImageSideLabel), nameof(PreserveReferenceOutfit), nameof(ShowPreserveReferenceOutfit),
            nameof(ShowSingleImage), nameof(ShowGroupPick), nameof(ShowGroupCount) })
            OnPropertyChanged(name);
    }
}
