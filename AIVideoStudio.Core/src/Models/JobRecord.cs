/*
 * Holds the full state of one generation job as a mutable record: its input media, generation
 * settings, remote and cloud tracking fields, outputs, and retry bookkeeping. Most members are
 * plain properties, and collections start empty rather than null. The few computed members gather
 * media paths into fresh lists with blank entries dropped, or run the automatic-resume counter
 * that NoteResumeFailed, NoteResumeSucceeded and AllowsAutomaticResume share. Alongside it,
 * JobSubjectKinds maps free-form kind text onto the three kind constants used by JobSubject.Kind.
 * LiveVideoSpec and LiveVideoItem describe a batch of live-video requests and their per-item
 * results.
 */
namespace AIVideoStudio.Core.Models;

public sealed class JobRecord
{
    /// <summary>
    /// Upper bound meant for ImageGenerationCount; the property setter does not clamp to it, so the
    /// code that sets the count must apply this limit and MinImageGenerationCount.
    /// </summary>
    public const int MaxImageGenerationCount = 30;
    public const int MinImageGenerationCount = 1;

    public bool UseLookbookReferenceVideo { get; set; }

    /// <summary>系统安全回放的非连续提示词锁定快照。为空时保留旧版任务的整段提示词兼容路径。</summary>
    public Dictionary<string, Services.VideoPromptVersion>? VideoPromptSnapshot { get; set; }

    public VideoSceneEdit? SceneEdit { get; set; }

    /// <summary>局部换件/换背景的原始普通文生视频参数；全段或卖点编排置空。</summary>
    public VideoWorkflowSubmission? OriginalVideoWorkflow { get; set; }
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format: 32 hex digits with no hyphens or braces.
    /// A loaded record overwrites this value only if its stored data includes an Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "未命名任务";
    /// <summary>
    /// Uses the local clock with its local UTC offset, so records created on machines in different
    /// time zones carry different offsets for the same instant.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public JobStatus Status { get; set; }
    public string? WorkDirectory { get; set; }
    public string? LongVideoAnalysisDirectory { get; set; }

    public JobTaskKind TaskKind { get; set; }

    // 视频「创始于定妆照或自由回退」：没有门店实拍参考视频，AI 自行拉一段 10s / 15s 的人物视频。
    public bool IsSelfDirectedVideo { get; set; }

    /// <summary>
    /// Length used for self-directed videos when nothing else is chosen; a new record starts at 10
    /// seconds.
    /// </summary>
    public int SelfDirectedSeconds { get; set; } = 10;
    // rc.41：这段视频是连续动作拆成的「分片」——列入片单但不单独发起。由导出把分片按
    // YoutubePackSegmentOrder 里的顺序缩放 + 拼接成一条完整长视频，raw 分片随后删除。
    public bool IsCompilation { get; set; }

    /// <summary>局部换件的兼容字段；新流程不再把玩法意图降解成「任选节目」。</summary>
    public VideoPresentationMode? VideoPresentation { get; set; }

    public string? ImagePath { get; set; }                       // 穿搭图（参考图）
    public string? AppearanceImagePath { get; set; }             // 人物外观独立图；v26 任务仍兼容由 ImagePath 兜底
    public string? VideoIdentityDescriptionJson { get; set; }    // 视频里的人体/发型/面部描述；与图片末帧分开保存，不得交叉兜底。
    public bool IdentityFromModelImage { get; set; }             // 人物外观图是 AI 主模特图：后验只核人脸/发型/体貌，不再把整套服装当人物特征锁定。
    public bool OutfitIsCompleteLook { get; set; }               // 正向明确选择「当前穿的是成套穿搭」：明确不要换搭配，但边缘无关配饰仍按高优先级单独报出。
    public bool WhiteBoardTarget { get; set; }                   // 白板生图的固定商品识图目标：只保存给识图和 Agent 核验，不进入连续生图的人物参考，也不参与主体写入。
    public bool WhiteBoardStyling { get; set; }                  // 白板生图「AI 全自动穿搭杂志大片」：由提示词构图优先、参考视频首帧补充方位。
    public PhotoStyleReference? PhotoStyleReference { get; set; } // 拍照生图成功后的「风格参考图」（服装/搭配灵感）。
    public int ImageGenerationCount { get; set; }
    public LiveVideoSpec? LiveVideo { get; set; }
    public string? LiveVideoOutputPath { get; set; }
    public List<string> LiveVideoOutputs { get; set; } = new();
    public string? ImageOutputDirectory { get; set; }
    public string? VideoOutputDirectory { get; set; }
    public string? VideoOutputSaveError { get; set; }
    public PhotoFinishSettings? PhotoFinish { get; set; }
    /// <summary>
    /// Keyed by an integer shot number, so one receipt is kept per shot, and a later receipt for
    /// the same number replaces the earlier one.
    /// </summary>
    public Dictionary<int, PhotoFinishReceipt> PhotoFinishReceipts { get; set; } = new();
    public string? StyleToneTargetPath { get; set; }
    public bool StyleToneApplied { get; set; }
    /// <summary>
    /// Default strength of 0.25 for the style-tone step; StyleToneApplied separately records
    /// whether that step has already run.
    /// </summary>
    public double StyleToneStrength { get; set; } = 0.25;
    public List<string> ExtraImagePaths { get; set; } = new();   // 多图穿搭参考（如 首饰+上衣 各一张）
    public List<string> ProductImagePaths { get; set; } = new(); // 产品参考图：拍摄道具/画面重点，不替代人物外观/服装继承
    public List<JobSubject> Subjects { get; set; } = new();      // 角色库：客户/宠物/重要物体各自的自有真图，可按剧情出现。
    /// <summary>
    /// Holds positions in the product library list rather than paths, so the indices go stale if
    /// that list is reordered.
    /// </summary>
    public List<int> SelectedAccessoryProductIndices { get; set; } = new(); // 产品库饰品显示页：用户点选哪些真实饰品参与换装；空表示只用报告里的非必保留饰品。
    public List<int> RequiredProductImageIndices { get; set; } = new(); // 搜索/批量入口给出的产品库图片绝对顺序（主图=0）：这些饰品必须可见；不得用报表名称文字反查顺序。
    public List<string> StyleReferenceImagePaths { get; set; } = new(); // 拍照生图的风格参考图：在图片提示词里交替注入，三图时作 image 3
    /// <summary>拍照生图风格参考的侧栏短标签（顺序同 StyleReferenceImagePaths）：1=服装单品、2=体态风格参考、3=背景参考、4=发型参考。缺项按旧任务保持单一服装参考。</summary>
    public List<string> StyleReferenceDisplayPaths { get; set; } = new();

    public List<string> StyleReferenceIdentityPaths { get; set; } = new(); // 仅类型 2 体态风格参考里的真实人物底图；服装图/重人物弱背景/发型图不得放入。
    public List<string> StyleReferenceIdentitySendPaths { get; set; } = new(); // 类型 2 中不能证明真人身体结构的图片；送进图像模型时改用中性身体轮廓。
    public List<string> PhotoBackgroundPaths { get; set; } = new();

    public List<string> ImageOutputPaths { get; set; } = new();
    public List<string> OotdVideoPaths { get; set; } = new();

    /// <summary>穿搭图：主穿搭图在前，其后是额外的穿搭参考图（忽略空路径）。</summary>
    public IReadOnlyList<string> OutfitImagePaths
    {
        // Builds a new list on every read, so adding to the result never changes the record.
        // ImagePath comes first, then ExtraImagePaths in their stored order, skipping null, empty
        // or whitespace-only entries. Kept paths are neither trimmed nor de-duplicated. Example:
        // ImagePath "a.jpg" with ExtraImagePaths [" ", "b.jpg", "a.jpg"] yields ["a.jpg", "b.jpg",
        // "a.jpg"].
        get
        {
            var paths = new List<string>();
            if (!string.IsNullOrWhiteSpace(ImagePath))
                paths.Add(ImagePath);
            paths.AddRange(ExtraImagePaths.Where(path => !string.IsNullOrWhiteSpace(path)));
            return paths;
        }
    }

    /// <summary>任务用到的全部图片：人物外观图、穿搭图、产品图、角色库图片（忽略空路径）。</summary>
    public IReadOnlyList<string> AllImagePaths
    {
        // Order is fixed: appearance image, then the outfit paths from OutfitImagePaths, then
        // product images, then each subject's images in list order. Blank entries are dropped but
        // duplicates are not. When AppearanceImagePath equals ImagePath, that file appears twice,
        // so callers that need distinct files must de-duplicate themselves.
        get
        {
            var paths = new List<string>();
            if (!string.IsNullOrWhiteSpace(AppearanceImagePath))
                paths.Add(AppearanceImagePath);
            paths.AddRange(OutfitImagePaths);
            paths.AddRange(ProductImagePaths.Where(path => !string.IsNullOrWhiteSpace(path)));
            foreach (var subject in Subjects)
                paths.AddRange(subject.ImagePaths.Where(path => !string.IsNullOrWhiteSpace(path)));
            return paths;
        }
    }

    public int ImageGenerationContractVersion { get; set; }
    public int ReferenceBatchContractVersion { get; set; }
    public string? ImageIdentitySourceKind { get; set; }
    public string? ReferenceBatchAnchorPath { get; set; }
    public ModelPhotoIdentitySource? ImageIdentitySource { get; set; }
    public bool ImageIdentityPerReference { get; set; }
    public int ImageOutfitIdentityIndex { get; set; }
    public ModelPhotoGenerationSpec? ImageGenerationSpec { get; set; }
    public ClientBoardJobSpec? ClientBoard { get; set; }
    public ClientShootJobSpec? ClientShoot { get; set; }
    public string? LookCardPath { get; set; }
    public int PhotoCreativeVersion { get; set; }
    public PhotoCreativeOptions? PhotoCreativeOptions { get; set; }
    public bool PreferLibraryActions { get; set; }
    public int LibraryActionMatchCount { get; set; }
    public bool ImagePreserveReferencePortrait { get; set; }
    public List<string> ImageFixedActions { get; set; } = new();
    /// <summary>
    /// Empty string rather than null when no category is chosen, so string comparisons need no null
    /// check.
    /// </summary>
    public string ActionLibraryCategory { get; set; } = "";

    /// <summary>Cloud execution owner; empty keeps the local/legacy account.</summary>
    public string CloudOwnerKey { get; set; } = "";

    /// <summary>Exact cloud uploads consumed by this immutable cloud execution snapshot.</summary>
    public long CloudSnapshotRevision { get; set; }
    /// <summary>
    /// Paired with CloudSnapshotRevision: together they record which cloud uploads the execution
    /// snapshot used.
    /// </summary>
    public List<Services.CloudMaterialAsset> CloudMaterialAssets { get; set; } = new();

    /// <summary>Authenticated cloud media consumed by recovery only; the execution snapshot stays immutable.</summary>
    public long ProgressRevision { get; set; }
    public List<string> CloudArchiveImageRefs { get; set; } = new();
    public List<Services.CloudMaterialAsset> CloudArchiveMaterialAssets { get; set; } = new();
    public string? CloudArchiveVideoRef { get; set; }
    public string? CloudArchiveDiagnosticRef { get; set; }
    public bool CloudArchiveAttempted { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public DateTimeOffset? RunningSince { get; set; }

    /// <summary>逐张拍照生图的成功图。</summary>
    public Dictionary<int, string> ImageGalleryUris { get; set; } = new();
    /// <summary>兼容旧任务记录，已不参与任何提交。</summary>
    public int? ImageOutfitProductIndex { get; set; }
    public bool ImageReplicatePose { get; set; }      // 是否保留「图1原版真实动作」；开=身体1:1全程保留，关=改由图2的造型做姿势
    /// <summary>「第一套饰品」注入方式：false =【图1 线索】文字线索，true =直接挂上参考图。</summary>
    public bool ImageAccessoryFromReference { get; set; } = true;
    public ModelPhotoAccessorySource ImageAccessorySource { get; set; }
    /// <summary>视频「移除饰品」待办。</summary>
    public List<VideoAccessory> RemovedVideoAccessories { get; set; } = new();
    public List<string> RemovedVideoAccessoriesCustom { get; set; } = new();

    public string? VideoPath { get; set; }
    public List<string> ExtraVideoPaths { get; set; } = new();

    /// <summary>任务用到的全部视频：主视频在前，其后是额外视频（忽略空路径）。</summary>
    public IReadOnlyList<string> AllVideoPaths
    {
        // Returns a fresh list with VideoPath first and then ExtraVideoPaths in order. Blank
        // entries are skipped; duplicates and untrimmed whitespace inside paths are kept as they
        // are.
        get
        {
            var paths = new List<string>();
            if (!string.IsNullOrWhiteSpace(VideoPath))
                paths.Add(VideoPath);
            paths.AddRange(ExtraVideoPaths.Where(path => !string.IsNullOrWhiteSpace(path)));
            return paths;
        }
    }

    public List<string> OutfitChangeReferenceParts { get; set; } = new();

    /// <summary>单图拍照生图的「参考图吻合度」自检开关（rc.5）：开（默认）=生成后用视觉模型判穿搭/饰品是否原样；关=旧行为。</summary>
    public bool CheckImage { get; set; } = true;

    public List<string> KeyframePaths { get; set; } = new();

    /// <summary>每个关键帧的画幅/景别指令；缺省旧内容兼容，新任务按取景细改。</summary>
    public List<PhotoFraming> ImageFramingPlan { get; set; } = new();
    public List<string> KeyframePrompts { get; set; } = new();

    /// <summary>「视频素材选择」开关（rc.14）：发哪些素材给 AI。旧数据缺键按全开 = 旧行为。</summary>
    public bool SendKeyframes { get; set; } = true;
    public bool SendSubjectPhotos { get; set; } = true;
    public bool SendReferenceVideo { get; set; } = true;
    public bool SendFirstFrame { get; set; } = true;
    public bool DeriveHeadCrop { get; set; } = true;

    public string PhotoLineSet { get; set; } = "";

    public List<string> SubjectImageKinds { get; set; } = new();
    public string ProviderId { get; set; } = "dashscope";
    public string VideoModelId { get; set; } = ""; // 「选择秒数/模型」保存的视频模型
    public string SilentReferenceVideoPath { get; set; } = "";

    public Services.LibraryModelSelection? SelectedLibraryModel { get; set; }
    public string PhotoTextCompanions { get; set; } = "";
    /// <summary>
    /// The catalog text fields on this line default to empty strings, and the collections to empty
    /// instances, so readers can test length without null checks.
    /// </summary>
    public string CatalogProductFacts { get; set; } = "";      public string CatalogFitEvidence { get; set; } = "";      public string CatalogFitLock { get; set; } = "";      public List<Services.LibraryAssetSelection> SelectedLibraryAssets { get; set; } = new();      public Dictionary<string, string> CatalogSavedOutputs { get; set; } = new();      public string CatalogSyncError { get; set; } = "";
    public string RandomIdentityEnglish { get; set; } = "";
    public string RandomIdentitySummary { get; set; } = "";
    public string RandomIdentityGender { get; set; } = "";
    public string RandomIdentitySeed { get; set; } = "";

    public string? Prompt { get; set; }
    /// <summary>任务提交时固定保存的实际视频指令。为空时保留 Prompt 的旧任务兼容路径。</summary>
    public string? SubmittedPrompt { get; set; }
    public ServiceMode Mode { get; set; }
    public bool Watermark { get; set; }
    public GenerationMode GenerationMode { get; set; }
    public string? FirstFramePath { get; set; }
    public string? FusionOpeningFramePath { get; set; }
    public string? FirstFramePrompt { get; set; }

    public double? FirstFrameBaseSeconds { get; set; }

    /// <summary>
    /// Nullable, so "no count chosen" stays distinct from an explicit zero.
    /// </summary>
    public int? KeyframeCount { get; set; }

    /// <summary>图片生成离不开「分辨率 + 画幅/景别」，缺一不可：分辨率记在这里，画幅/景别记在下面的 ImageFraming。</summary>
    public string? ImageResolution { get; set; }
    public PhotoFraming? ImageFraming { get; set; }
    public ReferenceIntent ReferenceIntent { get; set; }

    public int OurPersonCount { get; set; }
    public int ReferenceWidth { get; set; }
    public int ReferenceHeight { get; set; }
    /// <summary>用户显式选择（如拍照生图 9:16）：贯穿提交→轮询，仅本任务的视频规格，不写回模型账本。</summary>
    public string? AspectRatioOverride { get; set; }
    public double ReferenceSeconds { get; set; }

    public VideoTimestampRepairMode ReferenceVideoTimestampRepairMode { get; set; }
    public bool ReferenceVideoTimestampRepairApplied { get; set; }
    public string? PreparedReferenceVideoSha256 { get; set; }

    // 「发原片给 AI」开启时是否在根视频上叠加口播解说音轨。
    public bool OverlayReferenceAudio { get; set; }

    /// <summary>实际已叠加时为 true；导出时据此判定源可用音轨，避免再叠一遍。</summary>
    public bool ReferenceAudioOverlaid { get; set; }
    public bool StripReferenceAudioBeforeUpload { get; set; }
    public string? ModelName { get; set; }
    public string? RemoteTaskId { get; set; }
    public string? VideoTargetLineId { get; set; }           // 视频创作目标线：本次选择时锁定的商品/人物小线。
    public bool VideoBackupAttempted { get; set; }           // rc.20：视频是否已经做过一次「换高可靠性视频链」改判（防止无限兜底/烧钱）。
    public bool VideoMaterialRetryAttempted { get; set; }    // rc.21：「素材配置错误」是否已经净重试过一次（防止无限重提烧钱）。
    public bool VideoSilentRetryAttempted { get; set; }      // 主动字幕盲区误判的有界静音重试（最多一次）；另建独立远端任务，不覆盖原失败记录。
    public string? PreviousFailedRemoteTaskId { get; set; }  // 移除饰品换高可靠性改判前的 403 审核拒绝记录（本地 taskid，诊断主线）。
    public string? RemoteRequestJson { get; set; }
    public string? OutputVideoPath { get; set; }
    public string? RemoteVideoUrl { get; set; }
    public double? OutputDurationSeconds { get; set; }
    public int? BilledCent { get; set; }
    public int? RefundedCent { get; set; }
    public string? ErrorMessage { get; set; }
    public long? CloudUsageId { get; set; }
    public bool CloudUsageClosed { get; set; }

    // 续查重试封顶：自动续查每失败一次就 +1，达 ResumeAttemptLimit 置 ResumeAbandoned。
    public int ResumeAttempts { get; set; }
    public bool ResumeAbandoned { get; set; }
    public string? ResumeAbandonedReason { get; set; }
    /// <summary>自动续查每失败一次 +1，达上限打 ResumeAbandoned（续查成功会归零）。</summary>
    public const int ResumeAttemptLimit = 5;
    /// <summary>
    /// True only while the job is not marked abandoned and fewer than ResumeAttemptLimit failures
    /// have been counted. With the limit at 5, counts 0 to 4 allow automatic resume and count 5
    /// stops it, even before NoteResumeFailed sets the flag.
    /// </summary>
    public bool AllowsAutomaticResume => !ResumeAbandoned && ResumeAttempts < ResumeAttemptLimit;

    /// <summary>续查失败计入 1 次；达上限即放弃自动续查并给出可读原因（供 UI 卡片、日志展示）。</summary>
    public bool NoteResumeFailed()
    {
        // The counter rises on every call, including calls after abandonment, so ResumeAttempts
        // can grow past the limit.
        ResumeAttempts++;
        // Returns true only on the single call that first reaches the limit. Trace with limit 5:
        // the count goes from 4 to 5, the flag is still false, and 5 < 5 fails, so the method
        // abandons and returns true. The next call raises the count to 6, sees the flag set, and
        // returns false.
        if (ResumeAbandoned || ResumeAttempts < ResumeAttemptLimit) return false;
        ResumeAbandoned = true;
        ResumeAbandonedReason =
            $"已放弃自动续查：连续 {ResumeAttemptLimit} 次都没取到结果（远端任务可能已过期）。" +
            "仍可在任务卡片上手动「续查」。";
        return true;
    }

    /// <summary>续查成功：失败计数归零，恢复自动续查。</summary>
    public void NoteResumeSucceeded()
    {
        // Clearing all three fields together is what lets AllowsAutomaticResume become true again;
        // resetting only the count would leave an abandoned job blocked.
        ResumeAttempts = 0;
        ResumeAbandoned = false;
        ResumeAbandonedReason = null;
    }

    public double Progress { get; set; }
    public string? FirstFrameReviewFingerprint { get; set; }
    public int FirstFrameRepairAttempt { get; set; }
    public bool FirstFrameRepairPending { get; set; }
    public string? FirstFrameRepairPrompt { get; set; }
    public string? StatusDetail { get; set; }

    // 拍照生图按张顺序发起的生图远端任务 ID：key=图 N。
    public Dictionary<int, string> ImageShotTaskIds { get; set; } = new();

    public List<int> ImageAuthorizationUnconfirmedShots { get; set; } = new();
    public bool ImageAuthorizationUnconfirmed { get; set; }
    public DateTimeOffset? ImageAuthorizationPendingSince { get; set; }
    public bool ImageAuthorizationReadyToResume { get; set; }
    public bool ImageSubmissionUnconfirmed { get; set; }
    public string? ImageSubmissionTaskId { get; set; }
    public string? IdempotencyKey { get; set; }
    public string ImageShotSummary { get; set; } = string.Empty;

    /// <summary>任务可以启动或续查的状态（失败/已取消可重试；生成中与已完成不可启动）。</summary>
    public bool CanRun => Status is not (JobStatus.Running or JobStatus.Completed);
    public List<string> FirstFrameExecutionSourceHashes { get; set; } = new();
    public List<string> VideoExecutionReferencePaths { get; set; } = new();
    public List<string> VideoExecutionMediaHashes { get; set; } = new();
    public string? FirstFrameExecutionAnalysisJson { get; set; }
    public double VideoExecutionSeconds { get; set; }
    public int VideoExecutionAnalysisChargedCent { get; set; }
    public bool VideoExecutionAnalysisSettlementPending { get; set; }
    public int VideoExecutionContractVersion { get; set; }
    public int VideoContractVersion { get; set; }
    public bool VideoExecutionPrepared { get; set; }
    public string? VideoExecutionInputContract { get; set; }
    public string? VideoHeadReferencePath { get; set; }
    public string? VideoHeadReferenceSourceHash { get; set; }
    public string? JointVideoAnalysisJson { get; set; }
    public List<string> JointVideoSourceHashes { get; set; } = new();
    public string? AuthoredPrompt { get; set; }
    public string? PromptPipeline { get; set; }

    public VideoReplacementScope ReplacementScope { get; set; }
    public string ReplacementScopeOther { get; set; } = "";
    public int PhotoShotScript { get; set; }
    public bool PreserveVideoIdentity { get; set; }
    public string? VideoProductFamily { get; set; }
    public bool PreserveReferenceOutfit { get; set; }
    public PhotoCaptureMode PhotoCaptureMode { get; set; }
    public bool ProductPhotoFlatLayOnly { get; set; }
    public CatalogGenerationSource CatalogSource { get; set; }
    public string? BuyerShowTemplateId { get; set; }
    public string? BuyerShowSceneMode { get; set; }
    public string? BuyerShowStylingPlan { get; set; }
    public bool BuyerShowAutoStyle { get; set; }
    public string? BuyerShowCompanionNames { get; set; }
    public string? BuyerShowGradeProfile { get; set; }
    public bool BuyerShowReferenceIdentity { get; set; }
    public string? BuyerShowActionMode { get; set; }
    public QianchuanMaterialSource QianchuanSource { get; set; }
}

public static class ServiceModeExtensions
{
    /// <summary>
    /// Any mode other than Professional, including values outside the enum's named members, maps to
    /// the standard value.
    /// </summary>
    public static string ToApiValue(this ServiceMode mode)
        => mode == ServiceMode.Professional ? "wan-pro" : "wan-std";

    public static string ToDisplayName(this ServiceMode mode)
        => mode == ServiceMode.Professional ? "专业模式 (wan-pro)" : "标准模式 (wan-std)";
}

/// <summary>角色库里角色的种类：人物 / 宠物 / 物品。</summary>
public static class JobSubjectKinds
{
    public const string Person = "person";
    public const string Pet = "pet";
    public const string Object = "object";

    /// <summary>
    /// Trims the input and lower-cases it with invariant culture, then turns hyphens and spaces
    /// into underscores before matching synonyms. Null or blank input becomes Pet. Unrecognised
    /// text is returned in its normalised form rather than rejected. Examples: " Human " becomes
    /// "person", "cat" becomes "pet", and "Stuffed-Toy" becomes "stuffed_toy". The Chinese synonyms
    /// match only when written exactly, since lower-casing leaves them unchanged.
    /// </summary>
    public static string Normalize(string? kind)
    {
        string normalized = (kind ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        return normalized switch
        {
            Person or "human" or "people" or "man" or "woman" or "child" => Person,
            Pet or "animal" or "cat" or "dog" or "宠物" => Pet,
            Object or "product" or "prop" or "item" or "物品" or "商品" => Object,
            "" => Pet,
            _ => normalized,
        };
    }

    /// <summary>
    /// Normalises first, so synonyms and mixed case get the matching label. Any kind outside the
    /// three constants falls back to the generic label instead of showing the raw text.
    /// </summary>
    public static string DisplayName(string? kind) => Normalize(kind) switch
    {
        Person => "人物",
        Pet => "宠物",
        Object => "物品",
        _ => "角色",
    };
}

public sealed class JobSubject
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Defaults to Pet, the same kind that JobSubjectKinds.Normalize gives for blank input, so a
    /// new subject and a blank-kind subject are treated alike.
    /// </summary>
    public string Kind { get; set; } = JobSubjectKinds.Pet;
    public string Label { get; set; } = "";
    public List<string> ImagePaths { get; set; } = new();
    public string? Description { get; set; }
    public List<int> SegmentIndexes { get; set; } = new();

    /// <summary>
    /// Uses the trimmed Label when it has any visible text; otherwise falls back to the localized
    /// name for Kind, so a subject with no label still has a readable caption.
    /// </summary>
    public string DisplayLabel => !string.IsNullOrWhiteSpace(Label)
        ? Label.Trim()
        : JobSubjectKinds.DisplayName(Kind);

    /// <summary>
    /// Copies both lists into new instances, so later edits to the clone's image paths or segment
    /// indexes leave the source unchanged. The Id is kept, so the clone still refers to the same
    /// subject.
    /// </summary>
    public JobSubject Clone() => new()
    {
        Id = Id,
        Kind = Kind,
        Label = Label,
        ImagePaths = ImagePaths.ToList(),
        Description = Description,
        SegmentIndexes = SegmentIndexes.ToList(),
    };
}

public sealed class LiveVideoSpec
{
    /// <summary>第一张参考图；赋值时若尚未收录则插到最前。</summary>
    public string ReferencePath
    {
        // Returns an empty string rather than null when there are no reference paths, so callers
        // can treat the result as a non-null string.
        get => ReferencePaths.FirstOrDefault() ?? "";
        // Blank values are ignored. A value already present anywhere in ReferencePaths is not
        // moved, using case-sensitive ordinal comparison, so the getter can return a different
        // path than the one just assigned. Example: with ["a", "b"], assigning "b" leaves the list
        // unchanged and the getter still returns "a".
        set
        {
            if (!string.IsNullOrWhiteSpace(value) && !ReferencePaths.Contains(value))
                ReferencePaths.Insert(0, value);
        }
    }

    public List<string> ReferencePaths { get; set; } = new();
    public string? IdentityPath { get; set; }
    public List<string> ProductPaths { get; set; } = new();
    public string? OutputPath { get; set; }
    /// <summary>这批 LIVE 的声音 / 动作提示词；LIVE 页不填时为空。</summary>
    public string? AudioPrompt { get; set; }
    public string? MotionPrompt { get; set; }
    public bool RecoveryOnly { get; set; }
    /// <summary>
    /// Holds per-item results; each item keeps its own output path and request identifiers, apart
    /// from the batch-level OutputPath above.
    /// </summary>
    public List<LiveVideoItem> Items { get; set; } = new();
}

public sealed class LiveVideoItem
{
    public string? StillPath { get; set; }
    public string ReferencePath { get; set; } = "";
    /// <summary>
    /// Together with CloudJobId, this ties an item back to its remote request, so results can be
    /// matched to items when a batch is recovered.
    /// </summary>
    public string? RequestId { get; set; }
    public string? CloudJobId { get; set; }
    public string? OutputPath { get; set; }
}
