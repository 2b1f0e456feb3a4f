/*
 * Filters a stored V4 style analysis and its photo permissions so that prompts and source images
 * only carry what each photo's frozen reference scope allows. Analyses whose depth_version is not
 * 4 skip the filtering. PhotographyPhotos picks which library photos may be used as photography
 * sources. MissingLowerRule decides, per bound source image, whether it may supply a lower
 * garment. ForPrompt rebuilds the analysis from scratch, keeping only entries whose evidence
 * photos hold the role each section needs.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static class StyleAnalysisV4Projection
{
    /// <summary>
    /// Policy text for image use. It matches the role rules enforced in code: mood for photography,
    /// outfit for clothing and layout for presentation.
    /// </summary>
    public const string ImagePermissionPolicy = "Use frozen ReferenceScope for each PhotoId, mapped by source_bindings only. Mood permits photographic composition, pose, lighting, color and environment, never reference clothing or identity. Clothing DNA requires outfit permission. Layout-only sources permit flat presentation only and must not be supplied as photography images. Missing or unknown permissions grant nothing. Group and per-photo Summary/Traits are display-only and excluded.";
    /// <summary>
    /// Only an object whose depth_version is the integer 4 qualifies. A string "4", 4.5 or a
    /// missing field all return false.
    /// </summary>
    public static bool Applies(JsonElement analysis) => analysis.ValueKind == JsonValueKind.Object
        && analysis.TryGetProperty("depth_version", out var version) && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var number) && number == 4;
    /// <summary>
    /// A null reference or malformed Analysis JSON counts as not V4 rather than failing.
    /// </summary>
    public static bool Applies(PhotoStyleReference reference)
    {
        if (reference is null) return false;
        try
        {
            using var document = JsonDocument.Parse(reference.Analysis);
            var root = document.RootElement;
            // When the stored root wraps the analysis in common_analysis, the version is read from
            // there. Otherwise it is read from the root itself.
            return Applies(root.ValueKind == JsonValueKind.Object && root.TryGetProperty("common_analysis", out var common) ? common : root);
        }
        catch (JsonException) { return false; }
    }
    /// <summary>
    /// Both conditions are required: scope version exactly 1 and an ordinal "mood" role. A null
    /// scope, another version or a role such as "Mood" grants nothing.
    /// </summary>
    public static bool AllowsPhotography(StylePhotoReferenceScope? scope) => scope is { Version: 1 }
        && scope.Roles.Contains("mood", StringComparer.Ordinal);
    /// <summary>
    /// The selection is materialized once so it is enumerated only a single time.
    /// </summary>
    public static IReadOnlyList<StyleLibraryPhoto> PhotographyPhotos(StyleLibraryStyle style, IEnumerable<StyleLibraryPhoto> selection, bool fixedScene)
    {
        var selected = selection.ToArray();
        // Non-V4 styles keep the whole selection unfiltered.
        if (!Applies(style.Analysis)) return selected;
        // A fixed scene must be exactly one photo with mood permission. It throws instead of
        // substituting another photo.
        if (fixedScene && (selected.Length != 1 || !AllowsPhotography(selected[0].ReferenceScope)))
            throw new InvalidOperationException("所选V4固定场景照片未明确授权摄影氛围用途，请设置照片用途或选择已授权照片；未替换为其他场景。");
        // Without a fixed scene, only mood-permitted photos are kept, and an empty result throws.
        var photos = selected.Where(photo => AllowsPhotography(photo.ReferenceScope)).ToArray();
        if (photos.Length == 0) throw new InvalidOperationException("此V4风格没有明确授权摄影氛围用途的照片，不能作为本地摄影原图；请先设置照片用途。");
        return photos;
    }
    /// <summary>
    /// For V4, each photo is reduced to id, hash and scope. Otherwise the full Photos list is
    /// serialized, and a null reference or list yields null.
    /// </summary>
    public static JsonNode? PromptPhotoMetadata(PhotoStyleReference? reference)
        => Applies(reference) ? JsonSerializer.SerializeToNode(reference!.Photos?.Select(photo => new { photo.PhotoId, photo.Sha256, photo.ReferenceScope })) : JsonSerializer.SerializeToNode(reference?.Photos);
    /// <summary>
    /// Maps a zero-based asset index to the style photo whose Sha256 matches the asset hash,
    /// ignoring case. The index must be in range and the asset's role must be "photography". Zero
    /// or several matches give null, so an ambiguous hash grants no permission.
    /// </summary>
    private static PhotoStylePhotoSnapshot? BoundPhoto(ModelPhotoGenerationSpec spec, int source)
        => source < 0 || source >= spec.Assets.Count || spec.Assets[source].Role != "photography" ? null
            : spec.ReferenceStyle?.Photos?.Where(photo => string.Equals(photo.Sha256, spec.Assets[source].Hash, StringComparison.OrdinalIgnoreCase)).ToArray() is [var photo] ? photo : null;

    public static string MissingLowerInstructions(ModelPhotoGenerationSpec spec, bool english) => string.Join("\n",
        spec.Assets.Select((asset, index) => new { asset, index }).Where(item => item.asset.Role == "photography")
            .Select(item => MissingLowerRule(spec, "@source" + (item.index + 1), english)));

    public static string MissingLowerRule(ModelPhotoGenerationSpec spec, string photograph, bool english)
    {
        // "@source3" parses to index 2. Any other label, or one without a number after it, becomes
        // -1, so BoundPhoto returns null and the unauthorized text is used.
        var source = photograph.StartsWith("@source", StringComparison.Ordinal) && int.TryParse(photograph.AsSpan(7), out var number) ? number - 1 : -1;
        var photo = BoundPhoto(spec, source);
        // 仅在已冻结的明确穿搭权限下启用补充下半身；普通 mood 图不会突然变成换衣图。
        var authorized = photo?.ReferenceScope is { Version: 1 } scope && scope.Roles.Contains("outfit", StringComparer.Ordinal);
        if (!authorized)
        {
            return english
                ? "[V4 missing lower-garment permission] " + photograph + " is not authorized to supply clothing. Preserve every garment and layer already supplied by the independent clothing source; incomplete recognition, cropping or poor visibility does not make it missing. If a lower garment is truly absent, request an independent clothing reference or use an upper-body framing. Do not borrow clothing from this mood-only, layout-only, unknown-permission reference, another style image, portrait or head crop; do not invent a replacement."
                : "【V4缺失下装权限】" + photograph + "未授权提供衣服。独立服装来源已提供的全部衣物及层次原样保留，看不清、被裁切或识别遗漏不算缺失。确认未提供下装时，要求补充独立服装参考或改上半身取景；不得从仅摄影氛围、仅版式或未知权限的参考、其他风格图、头像及裁图借衣服，也不能自行补造。";
        }
        return english
            ? "[V4 explicitly authorized supplementary lower garment] " + photograph + " (PhotoId " + photo!.PhotoId + ") has explicit frozen outfit permission. Preserve all independently supplied garments and layers first. Only if the independent clothing source truly supplies no lower garment and this shot reveals the lower body may this assigned reference supply its visible lower garment. This limited supplementary permission never replaces the target product, borrows another photograph or portrait, redesigns clothing or guesses unseen construction. If evidence is insufficient, request an independent garment reference or use upper-body framing."
            : "【V4已授权补充下装】" + photograph + "（照片ID " + photo!.PhotoId + "）具有冻结的明确穿搭权限。独立服装来源已提供衣物和层次优先原样保留；仅确认未提供下装且本张露出下身时，本张参考可提供实际可见下装。此补充权限不替换目标商品，不借其他摄影图或头像，不改款、不猜不可见结构；证据不足时要求独立服装参考或上半身取景。";
    }
    /// <summary>
    /// The analysis root must be a JSON object, because AsObject throws otherwise.
    /// </summary>
    public static JsonObject ForPrompt(JsonElement analysis, IReadOnlyList<PhotoStylePhotoSnapshot>? photos)
    {
        var root = JsonNode.Parse(analysis.GetRawText())!.AsObject();
        // Permissions are keyed by PhotoId, and an id that appears more than once is dropped
        // entirely. For example, [A mood, B outfit, B mood] leaves only A, so B grants nothing.
        var permissions = (photos ?? Array.Empty<PhotoStylePhotoSnapshot>()).GroupBy(p => p.PhotoId, StringComparer.Ordinal).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single().ReferenceScope, StringComparer.Ordinal);
        HashSet<string> silhouetteIds;
        // A role is granted only for a known id whose scope is version 1 and contains that exact
        // role.
        bool Allowed(string id, string role) => permissions.TryGetValue(id, out var scope) && scope is { Version: 1 } && scope.Roles.Contains(role, StringComparer.Ordinal);
        // Every listed evidence id must be a string holding the role. A missing or empty list
        // fails, so unsupported entries are excluded.
        bool Evidence(JsonNode? item, string role) => item?["evidence_photo_ids"] is JsonArray ids && ids.Count > 0 && ids.All(id =>
            id is JsonValue value && value.TryGetValue<string>(out var photo) && Allowed(photo, role));
        // 上游即使产生空数组，也不等于授权覆盖整个适用范围；必须同时给出非空证据范围。
        bool CoversEvidence(JsonNode? item) => item?["applies_to"] is JsonArray covered && covered.Count > 0
            // 图片只能映射到原始摄影或权限型服装条目；版式可能只授权平铺呈现。
            && covered.All(scope => scope?.GetValue<string>() switch {
                "photography" => Evidence(item, "mood"),
                "presentation" => Evidence(item, "layout"),
                _ when scope?.GetValue<string>().StartsWith("supplementary_", StringComparison.Ordinal) == true => Evidence(item, "outfit"),
                _ => false
            });
        // A signature that names silhouettes is kept only if each named silhouette survived
        // garment filtering. It reads silhouetteIds, which is assigned only after the garments are
        // filtered.
        bool SilhouetteAuthorized(JsonNode? item) => CoversEvidence(item)
            && (item?["silhouette_ids"] is not JsonArray ids || ids.All(id => silhouetteIds.Contains(id?.GetValue<string>() ?? "")));
        // Garments and proportions need outfit evidence only, with no applies_to check.
        bool GarmentAllowed(JsonNode? item) => Evidence(item, "outfit");
        bool ProportionAllowed(JsonNode? item) => Evidence(item, "outfit");
        bool SignatureAllowed(JsonNode? item) => CoversEvidence(item) && SilhouetteAuthorized(item);
        bool MoodAllowed(JsonNode? item) => Evidence(item, "mood");
        var silhouette = new JsonObject
        {
            ["garments"] = ArrayWhere(root["silhouette_dna"]?["garments"], GarmentAllowed),
            ["proportions"] = ArrayWhere(root["silhouette_dna"]?["proportions"], ProportionAllowed)
        };
        // This must run before style_signatures are filtered, because SignatureAllowed depends on
        // the set of kept garment silhouette ids.
        silhouetteIds = silhouette["garments"]!.AsArray().Select(item => Text(item, "silhouette_id")).ToHashSet(StringComparer.Ordinal);
        var features = ArrayWhere(root["style_signatures"], SignatureAllowed);
        var featureIds = features.Select(item => Text(item, "feature_id")).ToHashSet(StringComparer.Ordinal);
        var photography = new JsonObject();
        // Each of the five photography dimensions is filtered independently by mood evidence.
        // Absent dimensions become empty arrays.
        foreach (var dimension in new[] { "environment", "shot_distribution", "camera", "lighting", "color" })
            photography[dimension] = ArrayWhere(root["photography_dna"]?[dimension], MoodAllowed);
        var recipes = new JsonArray();
        // Recipes are copied only for photos with mood permission, keeping just photo_id and
        // shot_recipe.
        foreach (var item in root["photo_dna"] as JsonArray ?? [])
            if (item is not null && Allowed(Text(item, "photo_id"), "mood"))
                recipes.Add(new JsonObject { ["photo_id"] = Text(item, "photo_id"), ["shot_recipe"] = item["shot_recipe"]?.DeepClone() });
        // Evidence survives only when its feature was kept and that feature lists this photo_id
        // among its evidence ids.
        var evidence = ArrayWhere(root["visual_evidence"], item => featureIds.Contains(Text(item, "feature_id")) && features.Any(feature =>
            Text(feature, "feature_id") == Text(item, "feature_id") && (feature?["evidence_photo_ids"] as JsonArray)?.Any(id => id?.GetValue<string>() == Text(item, "photo_id")) == true));
        var branches = new JsonArray();
        foreach (var item in root["branches"] as JsonArray ?? [])
        {
            // Branches without a signature_ids array, or whose signatures were all removed, are
            // dropped.
            if (item?["signature_ids"] is not JsonArray ids) continue;
            var kept = ids.Where(id => featureIds.Contains(id?.GetValue<string>() ?? "")).Select(id => id!.DeepClone()).ToArray();
            if (kept.Length == 0) continue;
            // A branch keeps only the photo ids that back at least one of its surviving
            // signatures.
            var supported = features.Where(feature => kept.Any(id => id!.GetValue<string>() == Text(feature, "feature_id")))
                .SelectMany(feature => feature?["evidence_photo_ids"] as JsonArray ?? [])
                .Select(id => id?.GetValue<string>() ?? "").ToHashSet(StringComparer.Ordinal);
            branches.Add(new JsonObject { ["branch_id"] = Text(item, "branch_id"), ["signature_ids"] = new JsonArray(kept), ["photo_ids"] = ArrayWhere(item["photo_ids"], id => supported.Contains(id!.GetValue<string>())) });
        }
        // The output contains only the filtered sections. permissions_unavailable is true when no
        // unique permissions exist or any scope is not version 1, including a null scope.
        return new JsonObject
        {
            ["depth_version"] = 4,
            // 权限是补充/已有图像的硬范围，但不能伪装成目标商品的授权范围。
            ["scope_policy"] = "Use only permitted supplementary scopes when compatible. Current target garment, original markings and designated identity are authoritative. No reference identity transfer. Target-product scope is unknown here; do not replace the target garment. SIGNATURE is a compatible priority, PREFERRED a preference, OPTIONAL optional, and OUTLIER an exception, never a group-wide requirement. Layout permissions authorize flat presentation only, not clothing or photography.",
            ["permissions_unavailable"] = permissions.Count == 0 || permissions.Values.Any(scope => scope is not { Version: 1 }),
            ["silhouette_dna"] = silhouette,
            ["photography_dna"] = photography,
            ["style_signatures"] = features,
            ["visual_evidence"] = evidence,
            ["branches"] = branches,
            ["photo_dna"] = recipes
        };
    }
    /// <summary>
    /// Deep clones let the kept nodes join new arrays, since a JsonNode can have only one parent. A
    /// non-array input yields an empty array, and null items are skipped.
    /// </summary>
    internal static JsonArray ArrayWhere(JsonNode? node, Func<JsonNode?, bool> predicate)
        => new(((node as JsonArray) ?? []).Where(item => item is not null && predicate(item)).Select(item => item!.DeepClone()).ToArray());
    /// <summary>
    /// A missing key returns an empty string. A non-string value throws from GetValue.
    /// </summary>
    internal static string Text(JsonNode? node, string key) => node?[key]?.GetValue<string>() ?? "";
}
