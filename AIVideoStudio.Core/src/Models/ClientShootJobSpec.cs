/*
 * Data models for client board jobs and client shoot jobs, serialized with System.Text.Json where
 * attributes mark it. ClientShootJobSpec holds the shots, the look-card state and the target
 * images, and it sorts reference image paths into labelled input groups. ResolveTargetPaths reads
 * targets from TargetPaths first, then from the 目标图 input group, then from the first shot's
 * references. BuildInputGroups builds groups from paths whose roles are already known.
 * BuildInputGroupsFromReferences sorts an unlabelled reference list by path fragments in a fixed
 * precedence, and can hide private style inputs. Both compare paths case-insensitively.
 */
namespace AIVideoStudio.Core.Models;

public sealed class ClientBoardJobSpec
{
    public string? TargetScope { get; set; }
    public string? ModelId { get; set; }
    public string? ModelName { get; set; }
    public string? ModelSha256 { get; set; }
    public string? ModelGender { get; set; }
    public string? LookId { get; set; }
    public string? AssetId { get; set; }
    public string? CloudJobId { get; set; }
    public string? CloudTaskId { get; set; }
    public string? CaptureLook { get; set; }
    public string? WearingRole { get; set; }
    public string? BaseLayer { get; set; }
    public string? LocalPath { get; set; }
    public string? PromptPath { get; set; }
    /// <summary>
    /// These strings and the array below start non-null, so readers can skip null checks on them.
    /// </summary>
    public string GarmentId { get; set; } = "";
    public string StyleId { get; set; } = "";
    public string StyleName { get; set; } = "";
    public string[] SourceIds { get; set; } = Array.Empty<string>();
    public AIVideoStudio.Core.Services.CloudGarmentClient.CatalogCompanion[] Companions { get; set; } = Array.Empty<AIVideoStudio.Core.Services.CloudGarmentClient.CatalogCompanion>();
    public AIVideoStudio.Core.Services.ModelIdentityLook? ModelLook { get; set; }
    /// <summary>The batch selection this board was made for; null for a board made on its own.</summary>
    public AIVideoStudio.Core.Services.ClientBoardBatchItem? Batch { get; set; }
    public string? SelectedColor { get; set; }
    public int VariantIndex { get; set; }
    public int VariantCount { get; set; }
    /// <summary>Set once the image request has been sent, so a later failure may still hold an image.</summary>
    public bool ImageSubmissionStarted { get; set; }
    public ClientBoardImageState ImageState { get; set; }
    public string? AttemptToken { get; set; }
}

/// <summary>
/// Describes one shoot: its shots, look-card generation state, the flags that choose the kind of
/// target, and the saved target images and labelled input groups.
/// </summary>
public sealed class ClientShootJobSpec
{
    /// <summary>
    /// Caps every list built by Existing, so ResolveTargetPaths never returns more than six paths.
    /// </summary>
    public const int MaxTargetImages = 6;
    public List<ClientShootShot> Shots { get; set; } = [];
    public string CaptureLook { get; set; } = "";
    public string WearingRole { get; set; } = "";
    public string BaseLayer { get; set; } = "";
    public string? CloudJobId { get; set; }
    public AIVideoStudio.Core.Services.StyleOutfitSubmissionManifest? OutfitSubmission { get; set; }
    public string? MakeupAnchorPath { get; set; }
    public string[] LookCardReferencePaths { get; set; } = Array.Empty<string>();
    public string LookCardTaskId { get; set; } = "";
    public string? StyleMakeupPath { get; set; }
    public string? BodyReferencePath { get; set; }
    public bool IdentityLook { get; set; }
    public bool LockMakeupWithLookCard { get; set; }
    public string? LookCardPrompt { get; set; }
    public string? LookCardPromptPath { get; set; }
    public string? LookCardAspectRatio { get; set; }
    public string? LookCardPath { get; set; }
    public long LookCardUsageId { get; set; }
    public bool CompleteOutfitTarget { get; set; }
    public bool LookBoardTarget { get; set; }
    public bool WhiteBoardTarget { get; set; }
    public bool HidePrivateStyleInputs { get; set; }
    public string? PublicStylePreviewPath { get; set; }
    public List<string> TargetPaths { get; set; } = [];
    public List<ClientShootInputGroup> InputGroups { get; set; } = [];

    /// <summary>
    /// Resolve the canonical target-image set for new shoots and historical
    /// shoots. Historical jobs did not have TargetPaths/InputGroups; their
    /// target images were the references of the first photographed shot.
    /// </summary>
    public IReadOnlyList<string> ResolveTargetPaths()
    {
        // Existing drops blank entries, case-insensitive duplicates and files missing on disk. If
        // every saved target file has been deleted, the count is zero and resolution falls through
        // to the next source.
        var explicitTargets = Existing(TargetPaths);
        if (explicitTargets.Count > 0) return explicitTargets;
        // Only the first group labelled exactly 目标图 is read; when there is none, an empty list is
        // passed on.
        var groupTargets = Existing(InputGroups.FirstOrDefault(group => group.Label == "目标图")?.Paths ?? []);
        if (groupTargets.Count > 0) return groupTargets;
        var firstShot = Shots.FirstOrDefault();
        // This fallback yields at most one path: the first existing reference of the first shot
        // that passes IsTargetReference and is neither the makeup anchor nor the look card. For
        // references [a \face-only\ crop, garment.png], it picks garment.png.
        var fallback = Existing(firstShot?.ReferencePaths ?? []).FirstOrDefault(path =>
            IsTargetReference(path) &&
            (string.IsNullOrWhiteSpace(MakeupAnchorPath) || !string.Equals(path, MakeupAnchorPath, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(LookCardPath) || !string.Equals(path, LookCardPath, StringComparison.OrdinalIgnoreCase)));
        return fallback is null ? Array.Empty<string>() : [fallback];
    }

    /// <summary>
    /// Computed from other state and not serialized. It is true once any shot has a task id or a
    /// positive usage id, or the look card has either.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasSubmittedOrAuthorizedShot =>
        Shots.Any(shot => !string.IsNullOrWhiteSpace(shot.TaskId) || shot.UsageId > 0) ||
        !string.IsNullOrWhiteSpace(LookCardTaskId) ||
        LookCardUsageId > 0;

    /// <summary>
    /// Blank paths are removed before Distinct, and the existence check runs after it, so each path
    /// is checked once. Take comes last, so missing files do not use up any of the six slots.
    /// </summary>
    private static List<string> Existing(IEnumerable<string> paths) =>
        paths.Where(path => !string.IsNullOrWhiteSpace(path))
             .Distinct(StringComparer.OrdinalIgnoreCase)
             .Where(System.IO.File.Exists)
             .Take(MaxTargetImages)
             .ToList();

    /// <summary>
    /// Rejects paths that look like derived inputs rather than target photos: identity crops,
    /// anchors, masks, blurred references, makeup, backgrounds and action references.
    /// </summary>
    private static bool IsTargetReference(string path)
    {
        // Forward slashes become backslashes, so the backslash fragments below match either
        // separator style. Fragments without separators, such as target-detail, match anywhere in
        // the path, file names included.
        var text = path.Replace('/', '\\');
        return !text.Contains("\\cache\\photo-identity\\", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("\\face-only\\", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("\\prepared-head\\", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("\\reference-head-mask\\", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("\\makeup-anchor\\", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("\\look-card-anchor\\", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("\\client-shoots\\targets\\", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("target-detail", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("style-reference-face-blur", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("\\cache\\body-reference-face-blur\\", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("style-lower-body", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("\\style-makeup\\", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("\\style-backgrounds\\", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("background-plate", StringComparison.OrdinalIgnoreCase) &&
               !text.Contains("\\fixed-actions\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds groups in a fixed order, skipping any that end up empty. Duplicates are removed
    /// within a group but not across groups.
    /// </summary>
    public static List<ClientShootInputGroup> BuildInputGroups(
        IReadOnlyList<string> targets,
        IReadOnlyList<string> stylePaths,
        string? identityPath,
        string? backgroundPath = null,
        string? fullBodyPath = null,
        string styleLabel = "风格/摄影参考",
        IReadOnlyList<string>? backgroundPaths = null,
        string? bodyReferencePath = null)
    {
        var groups = new List<ClientShootInputGroup>();
        // Shared by every group: drops blanks and case-insensitive duplicates, and adds the group
        // only if a path remains.
        void Add(string label, IEnumerable<string> paths)
        {
            var values = paths.Where(path => !string.IsNullOrWhiteSpace(path))
                              .Distinct(StringComparer.OrdinalIgnoreCase)
                              .ToList();
            if (values.Count > 0) groups.Add(new ClientShootInputGroup { Label = label, Paths = values });
        }
        Add("目标图", targets);
        // The body reference path is removed from the style group, so it shows only under 身体参考.
        Add(styleLabel, stylePaths.Where(path => string.IsNullOrWhiteSpace(bodyReferencePath) || !string.Equals(path, bodyReferencePath, StringComparison.OrdinalIgnoreCase)));
        Add("身份参考", string.IsNullOrWhiteSpace(identityPath) ? Array.Empty<string>() : new[] { identityPath });
        // A non-empty backgroundPaths list wins, and backgroundPath is then ignored. Only when the
        // list is null or empty does the single path become a one-item group.
        Add("背景板", (backgroundPaths is { Count: > 0 } ? backgroundPaths : string.IsNullOrWhiteSpace(backgroundPath) ? Array.Empty<string>() : new[] { backgroundPath })
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase));
        Add("下半身/鞋参考", string.IsNullOrWhiteSpace(fullBodyPath) ? Array.Empty<string>() : new[] { fullBodyPath });
        Add("身体参考", string.IsNullOrWhiteSpace(bodyReferencePath) ? Array.Empty<string>() : new[] { bodyReferencePath });
        return groups;
    }

    /// <summary>
    /// Decides which paths count as private style material when hidden. Separators are mapped to
    /// '/' using the platform's own separator characters, unlike Contains, which always maps '/' to
    /// '\'.
    /// </summary>
    public static bool IsPrivateStylePath(string path)
    {
        var text = path.Replace(System.IO.Path.DirectorySeparatorChar, '/').Replace(System.IO.Path.AltDirectorySeparatorChar, '/');
        return text.Contains("/reference-head-mask/", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("style-reference-face-blur", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("style-lower-body", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("/style-makeup/", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("/style-backgrounds/", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("/background-tone/", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("headmask-", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("facemask-", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("faceblur-", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("body-reference-face-blur", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sorts existing reference files into labelled groups. Each category excludes the ones
    /// computed before it, so a path lands in the first category that matches, in this order:
    /// identity, fixed actions, details, companions, makeup, masked style, lower body, background,
    /// style, target, misc.
    /// </summary>
    public static List<ClientShootInputGroup> BuildInputGroupsFromReferences(IReadOnlyList<string> references, IReadOnlyList<string> targets, IReadOnlyList<string> stylePaths, string? identityPath, string? backgroundPath, string styleLabel = "风格/摄影参考", string? styleDisplayPath = null, bool hidePrivateStyleInputs = false, string? makeupAnchorPath = null, string? lookCardPath = null, string? styleMakeupPath = null, IReadOnlyList<string>? backgroundPaths = null, string? bodyReferencePath = null, IReadOnlyList<string>? userBackgroundPaths = null)
    {
        // The cleaned list keeps only existing files. It also drops look-card candidates, and
        // drops private style paths when hiding is on.
        var cleaned = references.Where(path => !string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
                                .Where(path => !IsLookCardCandidatePath(path, makeupAnchorPath, lookCardPath))
                                .Where(path => !hidePrivateStyleInputs || !IsPrivateStylePath(path))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();
        // Stays empty unless bodyReferencePath is given. It then also picks up any face-blurred
        // body cache copies. These paths are excluded only from style and misc, not from the
        // earlier categories.
        var body = cleaned.Where(path => !string.IsNullOrWhiteSpace(bodyReferencePath) && (Same(path, bodyReferencePath) || Contains(path, "\\cache\\body-reference-face-blur\\"))).ToList();
        var targetSet = targets.Where(path => !string.IsNullOrWhiteSpace(path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var styleSet = stylePaths.Where(path => !string.IsNullOrWhiteSpace(path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Identity comes first, so an identity crop is never reused elsewhere. A null identityPath
        // matches nothing through Same, but the cache fragments still match.
        var identity = cleaned.Where(path => Same(path, identityPath) || Contains(path, "\\cache\\photo-identity\\") || Contains(path, "\\face-only\\") || Contains(path, "\\prepared-head\\") || Contains(path, "\\random-identity-anchor\\")).ToList();
        // Example of the precedence: a file under \fixed-actions\ whose name contains faceblur-
        // goes here, not to masked style.
        var fixedActions = cleaned.Where(path => !identity.Contains(path) && Contains(path, "\\fixed-actions\\")).ToList();
        var details = cleaned.Where(path => !identity.Contains(path) && !fixedActions.Contains(path) && (Contains(path, "target-detail") || Contains(path, "\\client-shoots\\targets\\"))).ToList();
        // A companion is a file whose name starts with companions, under a client-shoot folder or
        // a style-outfit session folder.
        static bool IsCompanionPath(string path) =>
            (Contains(path, "\\client-shoots\\") || Contains(path, "\\style-outfit\\sessions\\")) &&
            System.IO.Path.GetFileName(path).StartsWith("companions", StringComparison.OrdinalIgnoreCase);
        var companions = cleaned.Where(path => !identity.Contains(path) && !fixedActions.Contains(path) && !details.Contains(path) && IsCompanionPath(path)).ToList();
        var makeup = cleaned.Where(path => !identity.Contains(path) && !fixedActions.Contains(path) && !details.Contains(path) && !companions.Contains(path) && (Same(path, styleMakeupPath) || Contains(path, "\\style-makeup\\"))).ToList();
        // Masked style paths get no group of their own; they are folded into style below.
        var maskedStyle = cleaned.Where(path => !identity.Contains(path) && !fixedActions.Contains(path) && !details.Contains(path) && !companions.Contains(path) && !makeup.Contains(path) && (Contains(path, "\\reference-head-mask\\") || Contains(path, "headmask-") || Contains(path, "facemask-") || Contains(path, "faceblur-"))).ToList();
        var lower = cleaned.Where(path => !identity.Contains(path) && !fixedActions.Contains(path) && !details.Contains(path) && !companions.Contains(path) && !makeup.Contains(path) && !maskedStyle.Contains(path) && Contains(path, "style-lower-body")).ToList();
        // The known background paths are merged into one case-insensitive set with the single
        // backgroundPath, if given.
        var backgroundSet = new HashSet<string>(backgroundPaths?.Where(path => !string.IsNullOrWhiteSpace(path)) ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(backgroundPath)) backgroundSet.Add(backgroundPath);
        var userBackgroundSet = new HashSet<string>((userBackgroundPaths ?? Array.Empty<string>()).Where(path => !string.IsNullOrWhiteSpace(path)), StringComparer.OrdinalIgnoreCase);
        var background = cleaned.Where(path => !identity.Contains(path) && !fixedActions.Contains(path) && !details.Contains(path) && !companions.Contains(path) && !makeup.Contains(path) && !maskedStyle.Contains(path) && !lower.Contains(path) && (backgroundSet.Contains(path) || Contains(path, "\\cache\\background-tone\\") || Contains(path, "\\background-tone\\"))).ToList();
        // Style takes the known style paths, blurred style references and the masked style paths.
        // It leaves out body paths, so the body reference does not appear twice.
        var style = cleaned.Where(path => !identity.Contains(path) && !fixedActions.Contains(path) && !details.Contains(path) && !companions.Contains(path) && !makeup.Contains(path) && !lower.Contains(path) && !background.Contains(path) && !body.Contains(path) && (styleSet.Contains(path) || Contains(path, "style-reference-face-blur") || maskedStyle.Contains(path))).ToList();
        // A path becomes a target only if it was passed in as a target and no earlier category
        // claimed it. When hiding is on, a path that is also a style path is held back here too.
        var target = cleaned.Where(path => !identity.Contains(path) && !fixedActions.Contains(path) && !details.Contains(path) && !companions.Contains(path) && !makeup.Contains(path) && !lower.Contains(path) && !background.Contains(path) && !style.Contains(path) && targetSet.Contains(path) && (!hidePrivateStyleInputs || !styleSet.Contains(path))).ToList();
        var misc = cleaned.Where(path => !identity.Contains(path) && !fixedActions.Contains(path) && !details.Contains(path) && !companions.Contains(path) && !makeup.Contains(path) && !lower.Contains(path) && !background.Contains(path) && !style.Contains(path) && !target.Contains(path) && !body.Contains(path)).ToList();
        var groups = new List<ClientShootInputGroup>();
        // Same cleaning as in BuildInputGroups: blanks and duplicates are dropped, and empty
        // groups are skipped.
        void Add(string label, IEnumerable<string> paths)
        {
            var values = paths.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (values.Count > 0) groups.Add(new ClientShootInputGroup { Label = label, Paths = values });
        }
        // The order of these calls sets the order of the groups in the result.
        Add("目标图", target);
        Add("目标细节", details);
        Add("搭配品参考", companions);
        Add("动作参考", fixedActions);
        // When hiding is on, the real style paths are replaced by the single public cover path,
        // under the style label plus a suffix. If styleDisplayPath is blank, no style group
        // appears.
        if (hidePrivateStyleInputs)
        {
            Add(styleLabel + "（公共封面）", string.IsNullOrWhiteSpace(styleDisplayPath) ? Array.Empty<string>() : new[] { styleDisplayPath });
        }
        else
        {
            Add(styleLabel, style);
        }
        Add("身份参考", identity);
        if (!hidePrivateStyleInputs) Add("身体参考", body);
        if (!hidePrivateStyleInputs)
        {
            Add("固定妆发", makeup);
            Add("背景板", background);
            Add("下半身/鞋参考", lower);
            Add("其他参考", misc);
        }
        if (hidePrivateStyleInputs)
        {
            // This filter removes 动作参考, which was added even when hiding is on, and keeps any
            // group whose label ends in the cover suffix.
            groups = groups.Where(group => group.Label is "目标图" or "目标细节" or "搭配品参考" or "身份参考" || group.Label.EndsWith("（公共封面）", StringComparison.Ordinal)).ToList();
            if (userBackgroundSet.Count > 0)
            {
                // User-supplied backgrounds are added back after the filter so they survive
                // hiding. Only those that passed the cleaning step above can appear.
                Add("背景板", cleaned.Where(path => userBackgroundSet.Contains(path)));
            }
        }
        return groups;
    }

    /// <summary>
    /// A fixed look-card anchor is a style board, not a person from a client
    /// photo. Keep it out of target, identity, body, and companion groups.
    /// </summary>
    internal static bool IsLookCardCandidatePath(string path, string? makeupAnchorPath, string? lookCardPath) =>
        Same(path, makeupAnchorPath) || Same(path, lookCardPath) || Contains(path, "\\makeup-anchor\\") || Contains(path, "look-card-anchor");

    /// <summary>
    /// False whenever right is null or blank, so optional anchor and identity paths that are not
    /// set never match a path.
    /// </summary>
    internal static bool Same(string left, string? right) => !string.IsNullOrWhiteSpace(right) && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The path's forward slashes are turned into backslashes, so every fragment passed in must be
    /// written with backslashes.
    /// </summary>
    internal static bool Contains(string path, string value) => path.Replace('/', '\\').Contains(value, StringComparison.OrdinalIgnoreCase);
}
/// <summary>
/// One labelled group of distinct reference paths.
/// </summary>
public sealed class ClientShootInputGroup
{
    public string Label { get; set; } = "";
    public List<string> Paths { get; set; } = [];
}
/// <summary>
/// One shot of a shoot. Its reference paths feed the fallback in ResolveTargetPaths.
/// </summary>
public sealed class ClientShootShot
{
    public string Prompt { get; set; } = "";
    public string PromptPath { get; set; } = "";
    public string? AspectRatio { get; set; }
    public string[] ReferencePaths { get; set; } = Array.Empty<string>();
    public string CameraAngle { get; set; } = "";
    /// <summary>
    /// A non-blank TaskId or a positive UsageId makes HasSubmittedOrAuthorizedShot true.
    /// </summary>
    public string TaskId { get; set; } = "";
    public long UsageId { get; set; }
    public bool IdentityAnchorApplied { get; set; }
    /// <summary>
    /// Not serialized, so OutputPath is null after the spec is read back from JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? OutputPath { get; set; }
}
