/*
 * Loads model photos, outfit images, look boards, white boards and styling items into the
 * composer's main image and product-image list, and switches the task kind to match. Every import
 * follows the same order: check the file exists, reset the related workspace state, load the
 * image, verify it was accepted, then set the target flags. The target flags are complete outfit,
 * look board, white board and white-board styling. They have private setters, so the code raises
 * their change notifications by hand, and derived labels such as ProductSlotTitle are notified
 * along with them. The constructor connects the media assets and collections to readiness checks
 * and tile rebuilds, so later edits refresh the UI without being called explicitly.
 */
using System.Collections.ObjectModel;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers;
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

/// <summary>任务输入编辑器。</summary>
public sealed partial class ComposerViewModel : ObservableObject
{
    [ObservableProperty]
    private string _removeVideoAccessoryCustom = "";
    private IReadOnlyList<BuyerShowPhotoBatch> _buyerShowPhotoBatches = [];
    private IReadOnlyList<LibraryAssetSelection> _selectedLibraryAssets = [];
    private List<string> _jointVideoSourceHashes = [];
    private readonly Dictionary<string, CancellationTokenSource> _preparations = new();
    public ObservableCollection<LocalImageItem> ProductImages { get; } = new();
    /// <summary>
    /// Product-image paths marked as accessories, compared case-insensitively. Entries are only
    /// reported while the same path is still in ProductImages, so a removed image drops out of the
    /// accessory views without being deleted here. SetProductImagePaths clears the set.
    /// </summary>
    private readonly HashSet<string> _selectedAccessoryPaths = new(StringComparer.OrdinalIgnoreCase);
    public bool ImageAccessoryFromReference { get; set; } = true;
    /// <summary>
    /// Starts at 2, the position of the last of the three ImageAccessorySourceChoices entries.
    /// </summary>
    private int _imageAccessorySourceIndex = 2;
    public IReadOnlyList<string> ImageAccessorySourceChoices { get; } =
        new[] { "搭配来源模特照", "保持参考图搭配", "同风格重新搭配" };
    private readonly Dictionary<string, string> _styleReferenceDisplayPaths = new(StringComparer.OrdinalIgnoreCase);
    public ObservableCollection<LocalImageItem> StyleReferenceImages { get; } = new();
    [ObservableProperty]
    private int _imageGenerationCount = 5;
    private int _loadedDefaultImageGenerationCount = -1;
    private string _photoShotMix = "";
    private string _photoTextCompanions = "";
    public ObservableCollection<ExtraImageSlot> ExtraImages { get; } = new();
    /// <summary>
    /// Rebuilt from PrimaryImageTile and ExtraImages whenever either one changes.
    /// </summary>
    public ObservableCollection<ExtraImageSlot> ImageTiles { get; } = new();
    public ObservableCollection<LocalImageItem> StyleReferenceTiles { get; } = new();
    public ObservableCollection<LocalImageItem> ProductTiles { get; } = new();
    [ObservableProperty]
    private string _title = string.Empty;
    [ObservableProperty]
    private string _prompt = string.Empty;
    [ObservableProperty]
    private string _analysisStatus = string.Empty;
    private string _analysisModelName = "（读取中）";
    public ObservableCollection<ModelDefinition> ModelOptions { get; } = new();
    public ObservableCollection<string> AspectRatioOptions { get; } = new();
    private string _costPriceLine = string.Empty;
    private string _costBalanceLine = string.Empty;
    private string _costStatusText = string.Empty;
    private string _costNotesText = string.Empty;
    private string _costWarning = string.Empty;
    private string _costAnalysisAmount = string.Empty;
    private string _costGenerationAmount = string.Empty;
    private string _costTotalAmount = string.Empty;
    private string _costSceneText = string.Empty;
    private string _costBalanceAmount = string.Empty;
    [ObservableProperty]
    private string _submitNotice = string.Empty;
    public ObservableCollection<SubmissionFeedbackViewModel> SubmissionFeedbacks { get; } = new();
    private readonly Dictionary<string, SubmissionFeedbackViewModel> _submissionFeedbackByJob = new();
    [ObservableProperty]
    private string _submissionStage = string.Empty;
    [ObservableProperty]
    private string _submitError = string.Empty;
    private string _imageFixedAction1 = "";
    private string _imageFixedAction2 = "";
    private string _imageFixedAction3 = "";
    public IReadOnlyList<string> ImageCaptureLookChoices { get; } =
        ["自动（跟摄影参考）", "影棚相机", "编辑相机", "胶片", "手机自拍", "手机网红", "手机随手拍"];
    public IReadOnlyList<string> RandomIdentityGenderOptions { get; } =
        ["自动（按商品判断）", "女装", "男装"];
    private string _rerunRandomIdentityProfile = "";
    private string _rerunRandomIdentitySummary = "";
    private string _rerunRandomIdentityGender = "";
    private string _rerunRandomIdentitySeed = "";
    public IReadOnlyList<string> ImageFramingChoices { get; } =
        ["自动（跟随参考/风格）", "全身", "七分身（膝上）", "半身（大腿中部）", "上半身（胸上）", "特写（脸部）"];
    /// <summary>
    /// Six slots, the same count as ImageFramingChoices.
    /// </summary>
    private readonly int[] _framingWeights = new int[6];
    public ObservableCollection<LocalImageItem> PhotoBackgrounds { get; } = new();
    public ObservableCollection<LocalImageItem> PhotoBackgroundTiles { get; } = new();
    public PhotoBatchSelectionCollection PhotoBatchItems { get; } = new();
    public ObservableCollection<ReferenceBatchItem> ReferenceBatchItems { get; } = new();
    private int _referenceBatchVariations = 5;
    private string _photoBatchCatalogStage = string.Empty;
    private string _photoStyleBackgroundLabel = "";
    private IReadOnlyList<string> _photoStyleBackgroundPaths = [];
    public ObservableCollection<ReferenceVideoItem> ReferenceVideos { get; } = new();
    private string _replacementScopeOther = "";
    public IReadOnlyList<string> VideoPresentationChoices { get; } =
        ["单套展示", "多套合集", "多人同框", "原创短片", "LIVE 视频"];
    public ObservableCollection<PhotoBatchSelection> VideoBatchItems { get; } = new();
    public ObservableCollection<string> VideoBatchVideos { get; } = new();

    /// <summary>
    /// Order matters: the three media assets are created before PrimaryImageTile, which wraps
    /// Image. Each Rebuild call runs once right after its subscription, so the tiles match the
    /// starting collections before any change event fires. registerPreparing and preparationUpdated
    /// are optional and are stored as given, possibly null.
    /// </summary>
    public ComposerViewModel(
        Action<JobRecord> submit,
        Action<JobRecord>? registerPreparing = null,
        Action<JobRecord>? preparationUpdated = null)
    {
        _submit = submit;
        _registerPreparing = registerPreparing;
        _preparationUpdated = preparationUpdated;
        var limits = Services.ActiveInputLimits;
        Image = new MediaAssetViewModel(MediaKind.Image, limits);
        Video = new MediaAssetViewModel(MediaKind.Video, limits);
        AppearanceImage = new MediaAssetViewModel(MediaKind.Image, limits);
        // Any property change on an asset re-evaluates readiness, whatever property changed.
        Image.PropertyChanged += (_, _) => RefreshReadiness();
        Video.PropertyChanged += (_, _) => RefreshReadiness();
        AppearanceImage.PropertyChanged += (_, _) => RefreshReadiness();
        PrimaryImageTile = new ExtraImageSlot(1, limits, Image, true);
        // Only HasFile or Path changes rebuild the tiles; other slot property changes are ignored
        // to avoid needless rebuilds.
        PrimaryImageTile.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(ExtraImageSlot.HasFile) or nameof(ExtraImageSlot.Path)) RebuildImageTiles(); };
        ExtraImages.CollectionChanged += (_, _) => RebuildImageTiles();
        RebuildImageTiles();
        StyleReferenceImages.CollectionChanged += (_, _) => RebuildStyleReferenceTiles();
        RebuildStyleReferenceTiles();
        PhotoBackgrounds.CollectionChanged += (_, _) => RebuildPhotoBackgroundTiles();
        RebuildPhotoBackgroundTiles();
        ProductImages.CollectionChanged += (_, _) => RebuildProductTiles();
        RebuildProductTiles();
        ReloadModels();
        ApplyDefaultImageGenerationCount();
        ApplySavedFramingWeights();
        Title = NextDefaultTitle();
        RestoreVideoAccessoryRemoval(Services.Settings.RemovedVideoAccessories, Services.Settings.RemovedVideoAccessoriesCustom);
        // Runs the optional BeforeImageSubmitAsync gate first; if it returns false, nothing is
        // submitted. Otherwise it delegates to RunCommand, and concurrent executions are allowed,
        // so repeated clicks are not serialized here.
        ImageSubmitCommand = new AsyncRelayCommand(async () =>
        {
            if (BeforeImageSubmitAsync is not null && !await BeforeImageSubmitAsync(CancellationToken.None))
            {
                return;
            }
            await RunCommand.ExecuteAsync(null);
        }, () => CanRunCommand(), AsyncRelayCommandOptions.AllowConcurrentExecutions);
        // Forwards RunCommand's can-execute changes, so the image submit button enables and
        // disables together with it.
        RunCommand.CanExecuteChanged += (_, _) => ImageSubmitCommand.NotifyCanExecuteChanged();
    }

    public MediaAssetViewModel Image { get; }
    public MediaAssetViewModel AppearanceImage { get; }
    public bool HasAppearanceImage => AppearanceImage.HasFile;
    public string AppearancePickButtonText =>
        HasAppearanceImage ? "换一张形象图" : "选择形象图（可选）";
    public string AppearanceHint =>
        "可选。只从它取人物的**五官、脸与发型**（长相的依据）——**形象图里的服装一概不看**。传了会一起交给 AI 分析并写进提示词，也会作为参考图一起发出去；不传就只用上面的模特图，和以前一样。";
    public string? AppearanceModelGender { get; private set; }

    /// <summary>设置指定身份形象图及来源模特。</summary>
    public void SetAppearanceImagePath(string? path, string? modelName = null, string? gender = null)
    {
        // A null or whitespace path counts as removal and goes through ClearAppearanceImage, so
        // the identity name and gender are cleared too.
        if (string.IsNullOrWhiteSpace(path))
        {
            ClearAppearanceImage();
            return;
        }
        // The name and gender are stored before the path is set. The derived properties below are
        // computed and do not notify by themselves, so each one is raised by hand after the
        // change.
        _imageIdentityName = modelName;
        AppearanceModelGender = gender;
        AppearanceImage.SetPath(path);
        OnPropertyChanged(nameof(HasAppearanceImage));
        OnPropertyChanged(nameof(AppearancePickButtonText));
        OnPropertyChanged(nameof(ImageIdentityPreviewPath));
        OnPropertyChanged(nameof(ImageIdentitySummary));
        RaiseImageCountChanged();
    }

    /// <summary>清除指定身份形象图。</summary>
    public void ClearAppearanceImage()
    {
        // Undoes exactly what SetAppearanceImagePath sets and raises the same notifications. It
        // does not touch ImageIdentityModeIndex; ClearSpecifiedIdentity does that.
        _imageIdentityName = null;
        AppearanceModelGender = null;
        AppearanceImage.SetPath(null);
        OnPropertyChanged(nameof(HasAppearanceImage));
        OnPropertyChanged(nameof(AppearancePickButtonText));
        OnPropertyChanged(nameof(ImageIdentityPreviewPath));
        OnPropertyChanged(nameof(ImageIdentitySummary));
        RaiseImageCountChanged();
    }

    /// <summary>
    /// Also resets the identity mode to index 0, in addition to removing the appearance image.
    /// </summary>
    public void ClearSpecifiedIdentity()
    {
        ClearAppearanceImage();
        ImageIdentityModeIndex = 0;
    }

    /// <summary>当前商品图路径。</summary>
    public IReadOnlyList<string> ProductImagePaths =>
        ProductImages.Select(item => item.Path).ToList();

    /// <summary>被选为配饰的商品图在当前顺序中的下标。</summary>
    public List<int> SelectedAccessoryProductIndices => ProductImagePaths
        .Select((path, index) => (path, index))
        .Where(pair => _selectedAccessoryPaths?.Contains(pair.path) ?? false)
        .Select(pair => pair.index)
        .ToList();

    /// <summary>当前被明确选择的配饰参考图路径。</summary>
    public IReadOnlyList<string> SelectedAccessoryPaths =>
        ProductImagePaths.Where(path => _selectedAccessoryPaths.Contains(path)).ToArray();

    /// <summary>
    /// Appends first, then marks as accessories only the given paths now present in
    /// ProductImagePaths, compared case-insensitively. For example, if three paths are passed and
    /// one is dropped by the count limit, two are marked. A path that was already in the list
    /// before is marked as well.
    /// </summary>
    public ImageAppendResult AppendAccessoryImagePaths(IReadOnlyList<string> paths)
    {
        var result = AppendProductImagePathsDetailed(paths);
        foreach (var path in paths.Where(path =>
            ProductImagePaths.Contains(path, StringComparer.OrdinalIgnoreCase)))
            _selectedAccessoryPaths.Add(path);
        return result;
    }

    /// <summary>
    /// Position of _importedOutfitPath within the current product images, compared
    /// case-insensitively. It is null when that path is null or has been removed from the list, so
    /// HasImportedOutfit turns false without the field being cleared.
    /// </summary>
    private int? ImportedOutfitIndex
    {
        get
        {
            var paths = ProductImagePaths.ToList();
            var index = paths.FindIndex(path =>
                string.Equals(path, _importedOutfitPath, StringComparison.OrdinalIgnoreCase));
            return index < 0 ? null : index;
        }
    }
    public bool HasImportedOutfit => ImportedOutfitIndex.HasValue;
    /// <summary>
    /// These flags are changed only through the methods below, which raise their notifications
    /// manually.
    /// </summary>
    public bool IsCompleteOutfitTarget { get; private set; }
    public bool IsLookBoardTarget { get; private set; }
    public bool IsWhiteBoardTarget { get; private set; }
    public bool IsWhiteBoardStyling { get; private set; }
    /// <summary>
    /// Turning complete outfit off also clears the look-board and white-board flags, because both
    /// only make sense on a complete-outfit target. Those are cleared before the early return, so
    /// they are reset even when the complete-outfit flag is already false. Turning it on leaves
    /// them alone. IsWhiteBoardStyling is never touched here.
    /// </summary>
    private void SetCompleteOutfitTarget(bool value)
    {
        if (!value && IsLookBoardTarget)
        {
            IsLookBoardTarget = false;
            OnPropertyChanged(nameof(IsLookBoardTarget));
        }
        if (!value && IsWhiteBoardTarget)
        {
            IsWhiteBoardTarget = false;
            OnPropertyChanged(nameof(IsWhiteBoardTarget));
        }
        if (IsCompleteOutfitTarget == value) return;
        IsCompleteOutfitTarget = value;
        OnPropertyChanged(nameof(IsCompleteOutfitTarget));
        OnPropertyChanged(nameof(ProductSlotTitle));
    }
    public void RestoreCompleteOutfitTarget(bool value) => SetCompleteOutfitTarget(value);
    /// <summary>
    /// The look board takes priority: when lookBoard is true, completeOutfit is ignored, because
    /// marking a look board sets complete outfit anyway.
    /// </summary>
    public void RestoreTargetKind(bool completeOutfit, bool lookBoard)
    {
        if (lookBoard) MarkLookBoardTarget();
        else SetCompleteOutfitTarget(completeOutfit);
    }
    public void MarkCompleteOutfitTarget() => SetCompleteOutfitTarget(true);
    /// <summary>
    /// Look board and white board are mutually exclusive; setting the look board clears the white
    /// board.
    /// </summary>
    public void MarkLookBoardTarget()
    {
        SetCompleteOutfitTarget(true);
        if (IsWhiteBoardTarget)
        {
            IsWhiteBoardTarget = false;
            OnPropertyChanged(nameof(IsWhiteBoardTarget));
        }
        if (!IsLookBoardTarget)
        {
            IsLookBoardTarget = true;
            OnPropertyChanged(nameof(IsLookBoardTarget));
        }
    }
    /// <summary>
    /// Either an explicit complete-outfit target or a still-present imported outfit switches the
    /// title.
    /// </summary>
    public string ProductSlotTitle =>
        IsCompleteOutfitTarget || HasImportedOutfit ? "整套搭配" : "产品图";
    /// <summary>
    /// Only 2 and 1 have their own text; 0 and any out-of-range value fall through to the default
    /// text about the source model's accessories.
    /// </summary>
    public string AccessorySourceLabel => ImageAccessorySourceIndex switch
    {
        2 => "保留上传商品，其他单品同类型、同风格换款；多张按商品部位轻微变化动作。",
        1 => "配饰沿用本张摄影参考，主服装仍按来源模特替换。",
        _ => "带入来源模特全部配饰，只显示构图内可见的部分。",
    };
    /// <summary>
    /// Both files are checked up front. The model photo must be accepted as exactly one image,
    /// otherwise the import throws. The return value of SetProductImagePaths is ignored; instead,
    /// the outfit path is checked in ProductImagePaths. _importedOutfitPath is recorded only after
    /// that check passes.
    /// </summary>
    public void ImportOutfitMaterials(string modelPath, string outfitPath, bool whiteBoard = false)
    {
        if (!File.Exists(modelPath) || !File.Exists(outfitPath))
            throw new InvalidOperationException("模特图或搭配白底图不存在，请重新导入。");
        TaskKind = JobTaskKind.ProductImage;
        ClearProductImages();
        if (SetImagePathsDetailed([modelPath]).Accepted != 1)
            throw new InvalidOperationException("模特图未能导入，请检查图片格式和图片数量上限。");
        SetProductImagePaths([outfitPath]);
        if (!ProductImagePaths.Contains(outfitPath))
            throw new InvalidOperationException("搭配图未能导入，请检查图片数量上限。");
        _importedOutfitPath = outfitPath;
        SetCompleteOutfitTarget(true);
        // With whiteBoard set, the white-board flag replaces any look-board flag on top of the
        // complete-outfit target.
        if (whiteBoard)
        {
            if (IsLookBoardTarget) { IsLookBoardTarget = false; OnPropertyChanged(nameof(IsLookBoardTarget)); }
            if (!IsWhiteBoardTarget) { IsWhiteBoardTarget = true; OnPropertyChanged(nameof(IsWhiteBoardTarget)); }
        }
        // Identity mode goes back to index 0, and accessories are taken from the reference. The
        // dependent labels are then raised, since the flags they read have just changed.
        ImageIdentityModeIndex = 0;
        RaiseModelPhotoChanged();
        ImageAccessoryFromReference = true;
        OnPropertyChanged(nameof(ProductSlotTitle));
        OnPropertyChanged(nameof(AccessorySourceLabel));
        OnPropertyChanged(nameof(HasImportedOutfit));
        OnPropertyChanged(nameof(AccessoryHint));
    }
    public bool HasProductImages => ProductImages.Count > 0;
    /// <summary>把搭配图作为唯一图片载入：
    /// - <paramref name="photo"/>=true 用作「生成模特照」的图片；
    /// - false 用作「视频主图」（图生视频）。</summary>
    public void ImportLookBoard(string path, bool photo)
    {
        // A photo import targets ProductImage and a video import targets Image. In both cases the
        // imported outfit, product images and the presentation and identity indices are reset
        // before the board becomes the only image.
        if (!File.Exists(path))
            throw new InvalidOperationException("搭配图不存在，请重新打开商品后再试。");
        TaskKind = photo ? JobTaskKind.ProductImage : JobTaskKind.Image;
        ClearImportedOutfit();
        ClearProductImages();
        VideoPresentationIndex = 0;
        VideoIdentityIndex = 0;
        ImageIdentityModeIndex = 0;
        if (SetImagePathsDetailed([path]).Accepted != 1)
            throw new InvalidOperationException("搭配图未能导入，请检查图片格式。");
        // A photo import marks a look-board target. A video import turns complete outfit off,
        // which also clears the look-board and white-board flags.
        if (photo) MarkLookBoardTarget();
        else SetCompleteOutfitTarget(false);
    }

    /// <summary>搭配板载入视频工作区作为唯一来源图，并清空已有的视频提示词与分析结果。</summary>
    public void ImportWhiteBoard(string path)
    {
        // Scene edits and the video batch are cleared before the task kind changes. The board must
        // then be accepted as the only image, or the import throws.
        if (!File.Exists(path))
            throw new InvalidOperationException("搭配板不存在，请重新打开搭配中心后再试。");
        ClearSceneEdit();
        ClearVideoBatch();
        TaskKind = JobTaskKind.Image;
        ClearImportedOutfit();
        ClearProductImages();
        VideoPresentationIndex = 0;
        if (SetImagePathsDetailed([path]).Accepted != 1)
            throw new InvalidOperationException("搭配板未能导入，请检查图片格式。");
        SetCompleteOutfitTarget(true);
        if (IsLookBoardTarget)
        {
            IsLookBoardTarget = false;
            OnPropertyChanged(nameof(IsLookBoardTarget));
        }
        if (!IsWhiteBoardTarget)
        {
            IsWhiteBoardTarget = true;
            OnPropertyChanged(nameof(IsWhiteBoardTarget));
        }
        // The prompt, the cached joint-video analysis, its source hashes and the video contract
        // state are all reset, so an analysis built from the previous source image is not reused.
        // The same block appears in ImportStylingMaterial and ImportWhiteBoardAsStyling; any new
        // cached video field needs resetting in all three.
        Prompt = string.Empty;
        _jointVideoPrompt = null;
        _jointVideoAnalysisJson = null;
        _jointVideoSourceHashes = [];
        _videoExecutionContractVersion = 0;
        _videoContractVersion = 0;
        _videoExecutionPrepared = false;
        _videoExecutionInputContract = null;
        RaiseModelPhotoChanged();
        RefreshReadiness();
    }

    /// <summary>把搭配品图片追加为产品图，并清空已有的视频提示词与分析结果。</summary>
    public void ImportStylingMaterial(string path, bool photo)
    {
        // This import appends rather than replaces. It fails if any path was dropped by the limit
        // or the path is missing afterwards. It leaves the imported outfit and the target flags as
        // they are.
        if (!File.Exists(path))
            throw new InvalidOperationException("搭配品图片不存在，请重新打开搭配中心后再试。");
        ClearSceneEdit();
        ClearVideoBatch();
        TaskKind = photo ? JobTaskKind.ProductImage : JobTaskKind.Image;
        VideoPresentationIndex = 0;
        if (AppendProductImagePaths([path]) != 0 || !ProductImagePaths.Contains(path))
            throw new InvalidOperationException("搭配品未能导入，请检查图片格式或图片数量上限。");
        Prompt = string.Empty;
        _jointVideoPrompt = null;
        _jointVideoAnalysisJson = null;
        _jointVideoSourceHashes = [];
        _videoExecutionContractVersion = 0;
        _videoContractVersion = 0;
        _videoExecutionPrepared = false;
        _videoExecutionInputContract = null;
        // Identity mode is reset only for photo tasks; video identity settings are kept.
        if (photo) ImageIdentityModeIndex = 0;
        RaiseModelPhotoChanged();
        RefreshReadiness();
    }

    /// <summary>
    /// IsWhiteBoardStyling is cleared before the load, so it stays false if the import throws.
    /// SetProductImagePaths replaces the whole product list and also clears the accessory
    /// selection.
    /// </summary>
    public void ImportWhiteBoardAsStyling(string path, bool photo)
    {
        if (!File.Exists(path))
            throw new InvalidOperationException("搭配板不存在，请重新打开搭配中心后再试。");
        ClearSceneEdit();
        ClearVideoBatch();
        TaskKind = photo ? JobTaskKind.ProductImage : JobTaskKind.Image;
        VideoPresentationIndex = 0;
        IsWhiteBoardStyling = false;
        if (SetProductImagePaths([path]) != 0 || !ProductImagePaths.Contains(path))
            throw new InvalidOperationException("搭配板未能导入，请检查图片格式。");
        // Complete outfit is marked and any look-board flag is cleared. A photo task then adds the
        // white-board flag, while a video task sets only IsWhiteBoardStyling.
        MarkCompleteOutfitTarget();
        if (IsLookBoardTarget) { IsLookBoardTarget = false; OnPropertyChanged(nameof(IsLookBoardTarget)); }
        if (photo)
        {
            if (!IsWhiteBoardTarget)
            {
                IsWhiteBoardTarget = true;
                OnPropertyChanged(nameof(IsWhiteBoardTarget));
            }
        }
        else IsWhiteBoardStyling = true;
        Prompt = string.Empty;
        _jointVideoPrompt = null;
        _jointVideoAnalysisJson = null;
        _jointVideoSourceHashes = [];
        _videoExecutionContractVersion = 0;
        _videoContractVersion = 0;
        _videoExecutionPrepared = false;
        _videoExecutionInputContract = null;
        if (photo) ImageIdentityModeIndex = 0;
        RaiseModelPhotoChanged();
        RefreshReadiness();
    }

    /// <summary>
    /// Clears product images and forgets the imported outfit path, so HasImportedOutfit reads
    /// false. The model photo must then be accepted as the only image. The target flags are left
    /// unchanged.
    /// </summary>
    public void ImportOutfitVideoModel(string modelPath)
    {
        if (!File.Exists(modelPath))
            throw new InvalidOperationException("模特图不存在，请重新导入。");
        TaskKind = JobTaskKind.Image;
        ClearProductImages();
        _importedOutfitPath = null;
        if (SetImagePathsDetailed([modelPath]).Accepted != 1)
            throw new InvalidOperationException("模特图未能导入，请检查图片格式和图片数量上限。");
    }
    public string ProductPickButtonText =>
        HasProductImages ? "再加产品图（可多选）" : "选择产品图（可选）";

    /// <summary>随产品图卡一起显示的使用说明。</summary>
    public string ProductHint => !IsImageTask
        ? "可选。只放商品本身的照片（平铺的上衣、单独拍的裤子、拎着的包）——人像照请放上面的模特图。"
          + "这里的图会被当成商品、而不是要换的那个人：类型（上衣/裤子/包…）由看图得出，用来和参考视频里演示的那件商品配对替换。"
          + "它们会排在其它参考图之后一起发出去；不传就和以前完全一样。"
        : "可选。只放商品本身的照片（平铺的上衣、单独拍的裤子、拎着的包）——人像照请放上面的模特图。"
          + "生成模特照时，它专门补模特图看不到的角度：模特图只有正面时，把平铺的背面/内衬/细节放这里，"
          + "模型就知道背面长什么样（颜色/面料/版型仍以模特图身上那件为准，不会被平铺图改掉）。"
          + "它们会排在其它参考图之后一起发出去；不传就和以前完全一样。";

    /// <summary>产品图卡片的标题：出图时是\u201c补角度\u201d入口，要有被一眼看见。</summary>
    public string ProductCardTitle => IsImageTask
        ? "1d. 产品图（可选，建议放平铺图）"
        : "1c. 产品图（可选）";
    /// <summary>产品图卡片的计数行。</summary>
    public string ProductImageCountText => ProductImages.Count == 0
        ? "未选择产品图"
        : $"已选 {ProductImages.Count} 张产品图：" +
          string.Join("、", ProductImages.Take(3).Select(item => item.FileName)) + (ProductImages.Count > 3 ? "…" : string.Empty);

    /// <summary>用一批新商品图替换当前商品图，返回因数量上限未能加入的张数。</summary>
    public int SetProductImagePaths(IReadOnlyList<string> paths)
    {
        // The accessory selection is cleared together with the images it referred to, and any
        // earlier product-image problem is reset. Only the count dropped by the limit is returned;
        // for example, if four paths are passed and three fit, it returns 1.
        _selectedAccessoryPaths.Clear();
        ProductImages.Clear();
        _productImageProblem = null;
        return AddProductImagePathsCore(paths).DroppedByLimit;
    }

    /// <summary>追加商品图：只追加，不清掉已经选择的图片。</summary>
    public int AppendProductImagePaths(IReadOnlyList<string> paths)
    {
        // Existing images and the accessory selection are kept; only the dropped count is
        // returned.
        return AddProductImagePathsCore(paths).DroppedByLimit;
    }

    /// <summary>追加商品图并返回完整的追加结果。</summary>
    public ImageAppendResult AppendProductImagePathsDetailed(IReadOnlyList<string> paths)
    {
        // Returns the full append result, which AppendAccessoryImagePaths passes on to its caller.
        return AddProductImagePathsCore(paths);
    }
}
