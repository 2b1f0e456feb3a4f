/*
 * Keeps the composer's video accessory-removal choices, buyer-show photo batches, library
 * selections and catalog source ownership, and decides when each of them still applies to the
 * current inputs. Checkbox changes raise change notifications for the labels, summaries and flags
 * that derive from them, and most paths end by refreshing readiness or queueing an estimate.
 * Submission-time captures re-check visibility, the current cloud account token and the selected
 * file paths before returning stored selections, so a choice made for earlier inputs yields null
 * or an empty list rather than leaking into a new job.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Providers.Generic;
using AIVideoStudio.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AIVideoStudio.App.ViewModels;

public sealed partial class ComposerViewModel : ObservableObject
{
    /// <summary>
    /// Incremented on every accessory checkbox or custom-text change, whether or not the removal
    /// section is visible.
    /// </summary>
    private long _videoAccessoryRemovalVersion;
    [ObservableProperty] private bool _removeVideoHat;
    [ObservableProperty] private bool _removeVideoGlasses;
    [ObservableProperty] private bool _removeVideoEarrings;
    [ObservableProperty] private bool _removeVideoNecklace;
    [ObservableProperty] private bool _removeVideoScarf;
    [ObservableProperty] private bool _removeVideoBag;
    private BuyerShowPending? _pendingBuyerShow;
    /// <summary>
    /// Set together with the path and video flag by SetCatalogSource and read only through
    /// CaptureCatalogSource, which drops the source once the inputs no longer match.
    /// </summary>
    private CatalogGenerationSource? _catalogSource;
    private string? _catalogSourcePath;
    private bool _catalogSourceVideo;
    private LibraryModelSelection? _selectedLibraryModel;
    private string? _selectedLibraryModelPath;
    /// <summary>
    /// Cloud account token captured with the library selections; the capture methods ignore those
    /// selections if the current token differs.
    /// </summary>
    private string? _selectedLibraryAccount;
    public const int MaxInputImages = 7;
    private string? _jointVideoAnalysisJson;
    private string? _jointVideoAuthoredPrompt;
    private string? _jointVideoPrompt;
    private int _videoExecutionContractVersion;
    private int _videoContractVersion;
    private bool _videoExecutionPrepared;
    private string? _videoExecutionInputContract;
    private readonly Action<JobRecord> _submit;
    private readonly Action<JobRecord> _registerPreparing;
    private readonly Action<JobRecord> _preparationUpdated;
    private VideoTimestampRepairMode _selectedVideoTimestampRepairMode;
    private string? _videoTimestampRepairDecisionPath;
    private bool _videoTimestampRepairDecisionPending;
    private PreparedReferenceVideo? _preparedReferenceVideo;
    private int _videoSelectionVersion;
    private Task<bool>? _videoPreparationTask;
    private string? _videoPreparationPath;
    private int _videoPreparationVersion;
    private string? _productImageProblem;
    private string? _importedOutfitPath;

    [ObservableProperty] private JobTaskKind _taskKind = JobTaskKind.ReferenceImage;

    private bool _imageReplicatePose;

    public const int MaxStyleReferenceImages = 20;

    private int _photoShotScript;

    [ObservableProperty] private bool _isCompilationMode;
    [ObservableProperty] private bool _isOriginalMode;
    [ObservableProperty] private bool _isAnalyzing;
    [ObservableProperty] private bool _hasAnalysisStatus;
    private bool _analysisSupportsWholeVideo;
    private AnalysisOption? _compilationOption;
    [ObservableProperty] private bool _overlayReferenceAudio;
    [ObservableProperty] private ModelDefinition? _selectedModelOption;
    [ObservableProperty] private string? _selectedAspectRatio;

    private const int EstimateDebounceMs = 350;
    private CancellationTokenSource? _estimateCts;

    private SubmissionFeedbackViewModel? _latestSubmissionFeedback;

    [ObservableProperty] private bool _isSubmitting;
    private int _activeSingleImageSubmissions;
    private long _lastRunTick;
    private int _submissionCompleted;
    private int _submissionTotal;
    [ObservableProperty] private string? _videoThumbnailPath;
    private bool _imageDirectorMode;
    private bool _preferLibraryActions;
    private int _libraryActionMatchCount;
    private int _actionCategoryIndex;
    private Func<Task<bool>>? _clientShootSubmitRequested;
    private long inputRevision;
    private int _photoCaptureModeIndex = 1;
    private int _imageCaptureLookIndex;
    private bool _identityLookActive;
    private int _imageIdentityModeIndex;
    private string _imageIdentityName = string.Empty;
    private int _imageOutfitIdentityIndex;
    private int _outfitIdentityChoiceRevision;
    private IReadOnlyList<ModelPhotoIdentityChoice> _imageOutfitIdentityChoices = Array.Empty<ModelPhotoIdentityChoice>();
    private int _randomIdentityGenderIndex;
    private int _imageAspectRatioIndex;
    /// <summary>
    /// Keys use ordinal comparison, so entries differing only in letter case are kept apart.
    /// </summary>
    private ConcurrentDictionary<string, string> _imageAspectCache = new(StringComparer.Ordinal);
    private int _imageFramingIndex;
    private int? _imageResolutionIndex;
    private int? _photoLineSetIndex;
    private string? _ownVoiceId;
    private string? _ownVoiceLabel;
    private string? _ownVoiceOwner;

    public const int MaxPhotoBackgroundImages = 8;

    [ObservableProperty] private bool _isPhotoBatchCatalogPreparing;
    private int _photoBatchCatalogCompleted;
    private int _photoBatchCatalogTotal;
    private PhotoStyleReference? _photoStyleReference;
    private string? _photoStyleBackgroundPath;
    private string? _photoStylePreviewPath;
    private QianchuanMaterialSource? _qianchuanSource;

    public const int MaxReferenceVideos = 10;
    private bool _isPreparingReferenceVideos;
    private bool _referenceVideoListStop;
    private string? _referenceVideoListActiveJobId;
    private VideoReplacementScope _replacementScope = VideoReplacementScope.TimelineOnly;
    private bool _selfDirectedVideo;
    private int _selfDirectedDurationIndex;
    private int _videoEditionIndex;
    private bool _isReferenceReshoot;
    private int _editionBeforeReshoot;
    private bool _isMagiVideo;
    private int _videoPresentationIndex;
    private bool _isLongVideoWorkspace;
    private int _videoIdentityIndex;
    private bool _preserveReferenceOutfit;
    private int _videoSelectedSourceIndex;
    private bool _videoBatchEnabled;
    private VideoSceneEdit? _selectedSceneEdit;
    private string? _sceneVideoSignature;
    private VideoWorkflowSubmission? _configuredVideoWorkflow;
    private string? _videoRerunWorkflowMode;

    /// <summary>
    /// Removal applies only to video tasks that edit a reference video; every capture below returns
    /// empty when this is false.
    /// </summary>
    public bool ShowVideoAccessoryRemoval => IsVideoTask && IsReferenceEditVideo;

    public string VideoAccessoryRemovalButtonText
    {
        get
        {
            // Counts preset checkboxes plus parsed custom entries; for example Hat and Glasses
            // checked with one custom item gives 3, shown after the base label, while 0 leaves the
            // bare label.
            int count = SelectedVideoAccessories().Count + SelectedVideoAccessoriesCustom().Count;
            return count <= 0 ? "移除配饰" : $"移除配饰 · {count}";
        }
    }

    /// <summary>
    /// Hidden selections are kept for the UI but never submitted, so switching away from
    /// reference-edit video quietly sends an empty list.
    /// </summary>
    public List<VideoAccessory> CaptureVideoAccessoryRemoval() =>
        ShowVideoAccessoryRemoval ? SelectedVideoAccessories() : new List<VideoAccessory>();

    public List<string> CaptureVideoAccessoryRemovalCustom() =>
        ShowVideoAccessoryRemoval ? SelectedVideoAccessoriesCustom() : new List<string>();

    /// <summary>
    /// Builds the list in a fixed order (hat, glasses, earrings, necklace, scarf, bag) whatever
    /// order the boxes were ticked in.
    /// </summary>
    private List<VideoAccessory> SelectedVideoAccessories()
    {
        List<VideoAccessory> accessories = new();
        if (RemoveVideoHat)
            accessories.Add(VideoAccessory.Hat);
        if (RemoveVideoGlasses)
            accessories.Add(VideoAccessory.Glasses);
        if (RemoveVideoEarrings)
            accessories.Add(VideoAccessory.Earrings);
        if (RemoveVideoNecklace)
            accessories.Add(VideoAccessory.Necklace);
        if (RemoveVideoScarf)
            accessories.Add(VideoAccessory.Scarf);
        if (RemoveVideoBag)
            accessories.Add(VideoAccessory.Bag);
        return accessories;
    }

    private List<string> SelectedVideoAccessoriesCustom() =>
        VideoAccessoryRemoval.ParseCustom(RemoveVideoAccessoryCustom);

    public void RestoreVideoAccessoryRemoval(IEnumerable<VideoAccessory>? accessories, IEnumerable<string>? custom = null)
    {
        // A null argument is treated as no selection, so every checkbox is cleared rather than
        // left at its previous state.
        HashSet<VideoAccessory> selected = (accessories ?? Array.Empty<VideoAccessory>()).ToHashSet();
        // The custom entries are joined and re-parsed through the same parser used at capture
        // time, so restored text is normalised the same way as typed text.
        RemoveVideoAccessoryCustom = string.Join("、", VideoAccessoryRemoval.ParseCustom(string.Join("、", custom ?? Array.Empty<string>())));
        RemoveVideoHat = selected.Contains(VideoAccessory.Hat);
        RemoveVideoGlasses = selected.Contains(VideoAccessory.Glasses);
        RemoveVideoEarrings = selected.Contains(VideoAccessory.Earrings);
        RemoveVideoNecklace = selected.Contains(VideoAccessory.Necklace);
        RemoveVideoScarf = selected.Contains(VideoAccessory.Scarf);
        RemoveVideoBag = selected.Contains(VideoAccessory.Bag);
    }

    private void VideoAccessoryRemovalChanged()
    {
        _videoAccessoryRemovalVersion++;
        if (ShowVideoAccessoryRemoval)
        {
            // Checked before the joint fields are cleared: the prompt is wiped only if it still
            // equals the generated joint prompt after trimming, so a prompt the user edited
            // survives.
            bool promptWasJoint = _jointVideoPrompt != null
                && string.Equals(Prompt?.Trim(), _jointVideoPrompt.Trim(), StringComparison.Ordinal);
            _jointVideoPrompt = null;
            _jointVideoAnalysisJson = null;
            // The joint analysis, source hashes and contract versions describe the old accessory
            // choice, so they are reset and must be rebuilt before the next video submission.
            _jointVideoSourceHashes = new List<string>();
            _videoExecutionContractVersion = 0;
            _videoContractVersion = 0;
            _videoExecutionPrepared = false;
            _videoExecutionInputContract = null;
            if (promptWasJoint)
                Prompt = string.Empty;
        }
        OnPropertyChanged(nameof(VideoAccessoryRemovalButtonText));
    }

    public string? BuyerShowStyling { get; set; }
    public IReadOnlyList<PhotoFraming>? BuyerShowFramingPlan { get; set; }
    public IReadOnlyList<string>? BuyerShowFixedActionPaths { get; set; }
    public IReadOnlyList<BuyerShowPhotoBatch> BuyerShowPhotoBatches => _buyerShowPhotoBatches;
    public int BuyerShowPhotoBatchCount => _buyerShowPhotoBatches.Count;

    public void SetBuyerShowPhotoBatches(IReadOnlyList<BuyerShowPhotoBatch>? batches)
    {
        // Null becomes an empty array, so the Count checks in the dependent properties never see
        // null.
        _buyerShowPhotoBatches = batches ?? Array.Empty<BuyerShowPhotoBatch>();
        OnPropertyChanged(nameof(BuyerShowPhotoBatches));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchCount));
        OnPropertyChanged(nameof(HasBuyerShowPhotoBatch));
        OnPropertyChanged(nameof(HasAnyBuyerShowPhotoBatch));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchSummary));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchStyleLabel));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchPreviewItems));
        OnPropertyChanged(nameof(PhotoBatchSummary));
        OnPropertyChanged(nameof(SelectedPhotoBatchShotCount));
        OnPropertyChanged(nameof(PhotoBatchTaskCount));
        OnPropertyChanged(nameof(SubmitButtonText));
        // Batch count feeds the submit label and task count, so readiness is re-evaluated after
        // the notifications.
        RefreshReadiness();
    }

    public BuyerShowPending? PendingBuyerShow
    {
        get => _pendingBuyerShow;
        set
        {
            // SetProperty returns false when the value is unchanged, so assigning the same pending
            // item raises no notifications and queues no estimate.
            if (!SetProperty(ref _pendingBuyerShow, value, nameof(PendingBuyerShow)))
                return;
            // Fixed action paths belong to the pending item, so they are dropped with it; the
            // batch list itself is left untouched.
            if (value == null)
                BuyerShowFixedActionPaths = null;
            OnPropertyChanged(nameof(HasBuyerShowScene));
            OnPropertyChanged(nameof(HasBuyerShowPhotoBatch));
            OnPropertyChanged(nameof(HasAnyBuyerShowPhotoBatch));
            OnPropertyChanged(nameof(BuyerShowPhotoBatchSummary));
            OnPropertyChanged(nameof(BuyerShowPhotoBatchStyleLabel));
            OnPropertyChanged(nameof(BuyerShowPhotoBatchPreviewItems));
            OnPropertyChanged(nameof(SubmitButtonText));
            QueueEstimate();
            RefreshReadiness();
        }
    }

    public bool HasBuyerShowScene {
        // True only for an image task whose pending item is in "new" scene mode with a non-blank
        // scene prompt.
        get => IsImageTask && PendingBuyerShow is { SceneMode: "new" } pending && !string.IsNullOrWhiteSpace(pending.ScenePrompt);
    }

    public bool HasBuyerShowPhotoBatch
    {
        // Either a stored batch list or a pending item in "photo" mode with at least one shot
        // counts.
        get => IsImageTask && (_buyerShowPhotoBatches.Count > 0 || PendingBuyerShow is { SceneMode: "photo", Shots: > 0 });
    }

    /// <summary>
    /// Unlike HasBuyerShowPhotoBatch, this ignores the task kind and looks only at queued batch
    /// items flagged as buyer-show.
    /// </summary>
    public bool HasBuyerShowPhotoBatchItems =>
        System.Linq.Enumerable.Any(PhotoBatchItems, item => item.Unit.BuyerShow);

    public bool HasAnyBuyerShowPhotoBatch => HasBuyerShowPhotoBatch || HasBuyerShowPhotoBatchItems;

    public string BuyerShowPhotoBatchSummary
    {
        get
        {
            // A stored batch list takes precedence; the single pending item is summarised only
            // when no batches exist, and anything other than "photo" mode yields an empty string.
            if (_buyerShowPhotoBatches.Count <= 0)
            {
                if (PendingBuyerShow is not { SceneMode: "photo" } single)
                    return "";
                return SingleBatchSummary(single);
            }
            return MultiBatchSummary(_buyerShowPhotoBatches);
        }
    }

    private string SingleBatchSummary(BuyerShowPending pending)
    {
        // Products are the selected, not yet submitted, non-buyer-show batch items; the multiplier
        // is shown only when there are at least two, e.g. 4 shots × 3 products shows 12 in total.
        int products = System.Linq.Enumerable.Count(PhotoBatchItems, item => item.IsSelected && !item.Submitted && !item.Unit.BuyerShow);
        string total = products > 1 ? $" × {products} 个商品 = {pending.Shots * products} 张" : "";
        return $"「{pending.Name}」 · {pending.Shots} 张{total} · {(pending.AutoStyle ? "自动搭配" : "沿用照片穿搭")} · {(pending.ActionMode == "design" ? "设计新动作" : "保持原动作")}";
    }

    private static string MultiBatchSummary(IReadOnlyList<BuyerShowPhotoBatch> batches)
    {
        string names = string.Join("、", batches.Select(batch => "「" + batch.Name + "」"));
        // Each batch counts between 1 and MaxPhotos photos, so a batch with no photos still adds
        // 1; for example batches of 0 and 3 photos sum to 4.
        int photos = batches.Sum(batch => Math.Clamp(batch.Photos.Count, 1, BuyerShowPhotoBatch.MaxPhotos));
        // Styling and action each collapse to one label when every batch agrees and to a mixed
        // label otherwise.
        string styling = batches.All(batch => batch.AutoStyle) ? "自动搭配"
            : batches.All(batch => !batch.AutoStyle) ? "沿用照片穿搭"
            : "搭配方式混合";
        string action = batches.All(batch => batch.ActionMode == "design") ? "设计新动作"
            : batches.All(batch => batch.ActionMode != "design") ? "保持原动作"
            : "动作方式混合";
        return $"{names} · 每商品 {photos} 张 · {styling} · {action}";
    }

    public string BuyerShowPhotoBatchStyleLabel
    {
        get
        {
            if (_buyerShowPhotoBatches.Count <= 0)
            {
                if (PendingBuyerShow is not { SceneMode: "photo" } pending)
                    return "沿用照片穿搭";
                return pending.AutoStyle ? "自动搭配（公共搭配库）" : "沿用照片穿搭";
            }
            // Both flags are needed: a mixed list is neither all-auto nor all-keep and gets the
            // per-batch label.
            bool allAuto = System.Linq.Enumerable.All(_buyerShowPhotoBatches, batch => batch.AutoStyle);
            bool allKeep = System.Linq.Enumerable.All(_buyerShowPhotoBatches, batch => !batch.AutoStyle);
            return allAuto ? "自动搭配（公共搭配库）"
                : allKeep ? "沿用照片穿搭"
                : "按批次搭配（自动/沿用混合）";
        }
    }

    public IReadOnlyList<BuyerShowPreviewItem> BuyerShowPhotoBatchPreviewItems
    {
        get
        {
            if (_buyerShowPhotoBatches.Count <= 0)
            {
                if (PendingBuyerShow is not { SceneMode: "photo" })
                    return Array.Empty<BuyerShowPreviewItem>();
                // For a single pending item the preview shows its fixed action paths; blank paths
                // are skipped in both branches.
                return (BuyerShowFixedActionPaths ?? Array.Empty<string>())
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(path => new BuyerShowPreviewItem(path))
                    .ToArray();
            }
            // With stored batches, every batch's photos are flattened into one preview list in
            // batch order.
            return _buyerShowPhotoBatches
                .SelectMany(batch => batch.Photos)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => new BuyerShowPreviewItem(path))
                .ToArray();
        }
    }

    public void ClearBuyerShowPhotoBatch()
    {
        // Emptied before PendingBuyerShow is cleared, so the setter's notifications already see no
        // batches.
        _buyerShowPhotoBatches = Array.Empty<BuyerShowPhotoBatch>();
        PendingBuyerShow = null;
        BuyerShowStyling = null;
        BuyerShowFramingPlan = null;
        BuyerShowFixedActionPaths = null;
        // Raised again explicitly because the setter skips its notifications when PendingBuyerShow
        // was already null.
        OnPropertyChanged(nameof(BuyerShowPhotoBatches));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchCount));
        OnPropertyChanged(nameof(HasBuyerShowPhotoBatch));
        OnPropertyChanged(nameof(HasAnyBuyerShowPhotoBatch));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchSummary));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchStyleLabel));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchPreviewItems));
    }

    public void ResetForBuyerShowTemplate()
    {
        // Read before the clears run so a specified-identity mode (index 3) can be restored
        // afterwards; any other mode resets to 0.
        bool wasSpecifiedIdentity = ImageIdentityModeIndex == 3;

        ClearProductImages();
        ClearStyleReferenceImages();
        ClearPhotoBackgrounds();
        ClearExtraImages();
        ClearSpecifiedIdentity();
        Image.Clear();
        Prompt = string.Empty;
        ImageReplicatePose = false;
        ImageIdentityModeIndex = wasSpecifiedIdentity ? 3 : 0;
        ImageAccessoryFromReference = true;
        ImageAccessorySourceIndex = 2;
        _importedOutfitPath = null;
        // All three fixed-action slots are cleared so no pose from the previous template carries
        // over.
        ClearImageFixedAction(1);
        ClearImageFixedAction(2);
        ClearImageFixedAction(3);
        // Queued photo and reference batches are cleared only when no submission is running.
        if (!IsSubmitting) { ClearPhotoBatch(); ClearReferenceBatch(); }
        PendingBuyerShow = null;
        _buyerShowPhotoBatches = Array.Empty<BuyerShowPhotoBatch>();
        BuyerShowStyling = null;
        BuyerShowFramingPlan = null;
        BuyerShowFixedActionPaths = null;
        OnPropertyChanged(nameof(BuyerShowPhotoBatches));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchCount));
        OnPropertyChanged(nameof(HasBuyerShowPhotoBatch));
        OnPropertyChanged(nameof(HasAnyBuyerShowPhotoBatch));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchSummary));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchStyleLabel));
        OnPropertyChanged(nameof(BuyerShowPhotoBatchPreviewItems));
        SubmitError = string.Empty;
        SubmitNotice = string.Empty;
        RefreshReadiness();
    }

    /// <summary>
    /// Slots left for catalog references after the appearance image and submitted product images;
    /// for example a limit of 7 with an appearance image and 2 products leaves 4, and it never
    /// drops below 1.
    /// </summary>
    public int CatalogReferenceCapacity =>
        Math.Max(1, InputImageLimit - (UsesAppearanceImage ? 1 : 0) - SubmittedProductImageCount);

    /// <summary>Non-file selections carried with the same submission decision as the pixels.</summary>
    public void SetShootingLibraryInputs(
        IReadOnlyList<LibraryAssetSelection>? assets = null,
        LibraryModelSelection? model = null,
        string? modelPath = null)
    {
        // Null arguments leave earlier selections in place, and the model path is replaced only
        // together with the model; the asset list is copied into a new array.
        if (assets != null)
            _selectedLibraryAssets = assets.ToArray();
        if (model is not null)
        {
            _selectedLibraryModel = model;
            _selectedLibraryModelPath = modelPath;
        }
        // The account token is refreshed on every call, even when nothing else changes, so later
        // captures compare against the token current at this moment.
        _selectedLibraryAccount = Services.Settings.CloudAccountToken;
    }

    /// <summary>
    /// The stored model applies only under the same account, with the appearance image in use, and
    /// while that image's path still equals the path recorded with the model.
    /// </summary>
    private LibraryModelSelection? CaptureLibraryModel() =>
        _selectedLibraryAccount == Services.Settings.CloudAccountToken && UsesAppearanceImage &&
        _selectedLibraryModelPath == AppearanceImage.Path ? _selectedLibraryModel : null;

    /// <summary>
    /// Assets are returned as a fresh list only for the same account and when a photo batch or a
    /// still-valid catalog source exists; otherwise an empty list.
    /// </summary>
    private List<LibraryAssetSelection> CaptureLibraryAssets() =>
        _selectedLibraryAccount == Services.Settings.CloudAccountToken && (HasPhotoBatch || CaptureCatalogSource() is not null)
            ? _selectedLibraryAssets.ToList() : [];

    /// <summary>Catalog submission ownership observed when an imported file became its input.</summary>
    public void SetCatalogSource(CatalogGenerationSource? source, string? path, bool video = false)
    {
        _catalogSource = source;
        _catalogSourcePath = path;
        _catalogSourceVideo = video;
    }

    /// <summary>Immutable accepted source, or null once any selected input changes.</summary>
    public CatalogGenerationSource? CurrentCatalogSource => CaptureCatalogSource();
    private CatalogGenerationSource? CaptureCatalogSource()
    {
        CatalogGenerationSource? source = _catalogSource;
        if (source is null || _catalogSourcePath is null)
            return null;
        AppSettings settings = Services.Settings;
        // The environment variable overrides the settings value, and a built-in default is used
        // when both are missing; this base address is part of the account scope check.
        string baseUrl = Environment.GetEnvironmentVariable("AIVIDEO_CLOUD_BASE_URL") ??
            settings.CloudBaseUrl ?? "https://studio-cloud.example:18444/cloud";
        // A source recorded under a different base address or account token no longer matches and
        // is dropped.
        if (source.AccountScope != CatalogMediaSync.AccountScope(
                baseUrl, settings.CloudAccountToken))
            return null;
        // A video source must still be the selected video path; an image source only needs to
        // appear anywhere among the current image paths.
        bool matchesInput = _catalogSourceVideo
            ? Video.Path == _catalogSourcePath
            : AllImagePaths.Contains(_catalogSourcePath);
        return matchesInput ? source : null;
    }

    /// <summary>
    /// The fixed maximum of 7 is further capped by the active service limit and floored at 1; an
    /// active limit of 4 gives 4, and 0 gives 1.
    /// </summary>
    public static int InputImageLimit => Math.Max(1, Math.Min(MaxInputImages, Services.ActiveMaxReferenceImages));
    public event Action<int>? ImageLimitExceeded;
    public Func<ReferenceVideoTrimPrompt, Task<bool>>? ReferenceVideoTrimPromptRequested { get; set; }
    public Func<CancellationToken, Task<bool>>? BeforeImageSubmitAsync { get; set; }
    public IAsyncRelayCommand ImageSubmitCommand { get; }
    public bool VideoTimestampRepairDecisionPending => _videoTimestampRepairDecisionPending;
}
