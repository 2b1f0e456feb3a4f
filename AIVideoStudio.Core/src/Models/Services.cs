namespace AIVideoStudio.Core.Models;
using AIVideoStudio.Core.Services;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

    public sealed class ModelPhotoGenerationSpec
    {
        /// <summary>
        /// A stored file without a Version property keeps this initializer, so it reads back as 2.
        /// </summary>
        public int Version { get; set; } = 2;
        public PhotoCaptureMode CaptureMode { get; set; }
        public PhotoStyleReference ReferenceStyle { get; set; }
        public int PhotoCreativeVersion { get; set; }
        /// <summary>
        /// WhenWritingDefault drops zero, false and null values from the saved JSON, and reading
        /// falls back to the same defaults. The lists under this attribute default to null, so an
        /// empty initialized list is still written.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public PhotoFraming Framing { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int DirectorSinglePassVersion { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int DirectorFallbackVersion { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int DirectorIdentityFallbackVersion { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int WatermarkOutputPolicyVersion { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int PhotoPromptConflictFixVersion { get; set; }
        public List<PhotoFraming> FramingPlan { get; set; } = [];
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public List<PhotoFixedAction> FixedActionRefs { get; set; } = [];
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public List<ModelPhotoAsset> BackgroundRefs { get; set; } = [];
        public List<ModelPhotoAsset> ExtraUploads { get; set; } = [];
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string ActionLibraryCategory { get; set; } = "";
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public string ProductCategory { get; set; } = "";
        public List<PhotoWearingEvidence> WearingEvidence { get; set; } = [];
        public PhotoCreativeOptions CreativeOptions { get; set; }
        // Product-library action selection. PreferLibraryActions records what the
        // user asked for. LibraryActionMatchCount is the requested number of this
        // task's actions to take from library-matched references.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool PreferLibraryActions { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int LibraryActionMatchCount { get; set; }
        /// Output: how many of this task's actions were actually pinned to a
        /// library-matched reference.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int MatchedLibraryActionCount { get; set; }
        /// <summary>
        /// Not saved, so it must be set again after every load before any path under it is used.
        /// </summary>
        [JsonIgnore]
        public string WorkDirectory { get; set; }
        public string TaskId { get; set; } = "";
        public string TemplateName { get; set; } = "";
        public string RandomIdentityEnglish { get; set; } = "";
        public string RandomIdentitySummary { get; set; } = "";
        public PhotoCreativePlan? CreativePlan { get; set; }
        public int ReferenceStyleInferenceVersion { get; set; }
        public int CreativeOutputContractVersion { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int StyleExecutionVersion { get; set; }
        public PhotoReferenceStyle? InferredReferenceStyle { get; set; }
        public int Count { get; set; }
        public int OutfitIdentityIndex { get; set; }
        public int? PricePerCallCent { get; set; }
        public ModelPhotoIdentitySource IdentitySource { get; set; }
        public bool AllowGarmentOnlyIdentity { get; set; }
        public bool? OutfitHasPerson { get; set; }
        public bool Replicate { get; set; }
        public ModelPhotoAccessorySource AccessorySource { get; set; }
        public string AspectRatio { get; set; }
        public string Resolution { get; set; }
        public string Model { get; set; }
        public ModelPhotoAsset? IdentityCrop { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<PhotoIdentityCropEvidence>? IdentityCropEvidence { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ConcurrentDictionary<string, PhotoVisualReview>? VisualReviews { get; set; }
        public string Template { get; set; } = "";
        public string TemplateHash { get; set; } = "";
        public List<ModelPhotoAsset> Assets { get; set; } = [];
        /// Exact identity-source crops derived from Assets[SourceIndex] when face
        /// detection returns no face box. These are submitted as primary identity
        /// references, while Assets and SourceAsset(index) remain the original provenance.
        public List<ModelPhotoIdentityHead> IdentityHeads { get; set; } = [];
        public List<ImagePose> Poses { get; set; } = [];
        public string ProductAnalysisJson { get; set; } = "";
        public string NewPoseAnalysisJson { get; set; } = "";
        public string ClothingLock { get; set; } = "";
        /// <summary>
        /// Keyed by int, which System.Text.Json writes as string property names.
        /// </summary>
        public Dictionary<int, PhotoIdentityContract> IdentityContracts { get; set; } = [];
        public int ReplicationAnalysisVersion { get; set; }
        public int RestylingMotionVersion { get; set; }
        public int ProductAnalysisVersion { get; set; }
        public int NewPoseAnalysisVersion { get; set; }
        public string PhotographyScenesJson { get; set; } = "";
        public int NewPoseReviewVersion { get; set; }
        public string FinalPromptJson { get; set; } = "";
        public int IdentityAuthorityFixVersion { get; set; }
        /// <summary>
        /// The [] initializer means an empty list is still written. Only an explicit null is left
        /// out.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<ImageExecutionPrompt.Shot>? RecordedValidationPrompts { get; set; } = [];
        public int FinalPromptPreparationVersion { get; set; }
        public List<ModelPhotoExecutionBinding> FinalPromptBindings { get; set; } = [];
        public int FinalPromptReviewVersion { get; set; }
        public int SourceContractVersion { get; set; }
        public List<ReplicationReference> ReplicationReferences { get; set; } = [];
        /// <summary>
        /// Keyed by shot number, and concurrent so shots can be filled from parallel work.
        /// </summary>
        public ConcurrentDictionary<int, ModelPhotoShotSpec> Shots { get; set; } = new();
        /// Sources, identity crop and heads, fixed actions, backgrounds, then extra uploads.
        [JsonIgnore]
        public IEnumerable<ModelPhotoAsset> GenerationAssets =>
            Assets.Concat(IdentityCrop is null ? [] : [IdentityCrop])
                .Concat(IdentityHeads.Select(h => h.Asset))
                .Concat(FixedActionRefs.Select(f => f.Asset))
                .Concat(BackgroundRefs)
                .Concat(ExtraUploads);
        /// <summary>
        /// The index is a position in GenerationAssets, not in Assets. ElementAt walks the whole
        /// sequence and throws when the index is past its end.
        /// </summary>
        public ModelPhotoAsset SourceAsset(int index) => GenerationAssets.ElementAt(index);
        /// <summary>
        /// The order of checks matters. Extra-upload, background and fixed-action ranges are tested before the
        /// Assets range, so those slots keep their own roles. Any other index at or above
        /// Assets.Count falls through to "identity_crop", which covers the crop and the heads. A
        /// negative index throws, because it passes the Assets.Count test and then indexes Assets.
        /// </summary>
        [JsonIgnore] // derived from Assets.Count/IdentityCrop/IdentityHeads.Count
        public int FixedActionBaseIndex => Assets.Count + (IdentityCrop is null ? 0 : 1) + IdentityHeads.Count;
        /// <summary>
        /// Example: 3 assets, a crop, 2 heads and 2 fixed actions give 6+2=8. Backgrounds then fill
        /// 8 and 9 when there are two.
        /// </summary>
        [JsonIgnore] // derived from Assets.Count/IdentityCrop/IdentityHeads.Count/FixedActionRefs.Count
        public int BackgroundBaseIndex => FixedActionBaseIndex + FixedActionRefs.Count;
        /// Provider index of this shot's fixed action reference, or null when the
        /// shot has none — the array position never depends on which shots have one.
        public int? FixedActionIndex(int shot)
        {
            // If two refs carry the same shot, the first in the list wins.
            int p = FixedActionRefs.FindIndex(f => f.Shot == shot);
            return p < 0 ? null : FixedActionBaseIndex + p;
        }
        /// The role of the asset at a given provider index. Reading this
        /// off the index alone would misclassify a fixed action reference
        /// (extra count follows Assets/IdentityCrop/IdentityHeads/FixedAction/Background) as a
        /// "background_reference" the moment any fixed action is present.
        public string GenerationRole(int index) =>
            index >= BackgroundBaseIndex + BackgroundRefs.Count && index < BackgroundBaseIndex + BackgroundRefs.Count + ExtraUploads.Count ? ExtraUploads[index - BackgroundBaseIndex - BackgroundRefs.Count].Role :
            index >= BackgroundBaseIndex && index < BackgroundBaseIndex + BackgroundRefs.Count ? "background_reference" :
            index >= FixedActionBaseIndex && index < FixedActionBaseIndex + FixedActionRefs.Count ? "action_reference" :
            index < Assets.Count ? Assets[index].Role : "identity_crop";
        /// <summary>
        /// Returns the provider index of the head cut from this source. With no head for that
        /// source it falls back to the shared identity crop, which sits at Assets.Count, or returns
        /// null when there is no crop either. Example: 3 assets, a crop, and heads for sources 0
        /// and 2. Source 2 gives 3+1+1=5, and source 1 gives 3.
        /// </summary>
        public int? HeadIndex(int identitySource)
        {
            int p = IdentityHeads.FindIndex(h => h.SourceIndex == identitySource);
            return p < 0 ? IdentityCrop is null ? null : Assets.Count :
                Assets.Count + (IdentityCrop is null ? 0 : 1) + p;
        }
    }
    public sealed record ModelPhotoAsset(string Path, string Hash, string Role);
    public sealed record PhotoFixedAction(int Shot, string Id, ModelPhotoAsset Asset,
        bool LibraryMatched = false);
    public sealed record ModelPhotoIdentityHead(int SourceIndex, ModelPhotoAsset Asset);
    public sealed record PhotoIdentityCropEvidence(
        int SourceIndex,
        string SourceHash,
        string Status,
        int FaceCount,
        FaceBox? Face = null,
        ModelPhotoAsset? Crop = null);
