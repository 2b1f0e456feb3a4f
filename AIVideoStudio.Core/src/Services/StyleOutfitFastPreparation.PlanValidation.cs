/*
 * Validates an authored outfit plan held as JSON. StyleOutfitFastPlanContext bundles the plan's
 * products object, the chosen selection and host callbacks, and runs two kinds of check: candidate
 * scenes get a mode-dependent set of Scene*Failures checks returned as message arrays, and target
 * images must be accounted for exactly once across TargetPieces and ImageCoverage, with failures
 * thrown as StyleOutfitFastPlanException coded fast_target_pieces_invalid. DropSurplusCoverage can
 * first prune ImageCoverage entries that the mapping check would reject. The repair and batch-shot
 * callback classes wrap one author repair call in a lazy task and turn shot JSON into batch shot
 * records.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

public static partial class StyleOutfitFastPreparation
{
    /// <summary>
    /// Shared state for one plan validation pass; fields are assigned by the caller and read by
    /// every method, so all non-nullable references must be set before any method runs.
    /// </summary>
    private sealed class StyleOutfitFastPlanContext
    {
        /// <summary>
        /// Passed to the framing check and also enables the lens check in CandidateFailures.
        /// </summary>
        public bool reuseFullBodyCamera;
        /// <summary>
        /// When false, CandidateFailures skips SceneActionFailures entirely.
        /// </summary>
        public bool actionContract;
        /// <summary>
        /// Human-readable list of target images, quoted verbatim in every mapping error message.
        /// </summary>
        public string targetOrdinalText = null!;
        /// <summary>
        /// One-based transport image numbers that must be mapped; when empty, ValidateTargetMapping
        /// and DropSurplusCoverage do nothing.
        /// </summary>
        public HashSet<int> requiredOrdinals = null!;
        /// <summary>
        /// Accepted ImageCoverage Kind values, compared after trimming and with case kept.
        /// </summary>
        public HashSet<string> coverageKinds = null!;
        /// <summary>
        /// Plan JSON read for TargetPieces and ImageCoverage; DropSurplusCoverage may replace its
        /// ImageCoverage array.
        /// </summary>
        public JsonObject products = null!;
        public StyleOutfitFastSelection selection = null!;
        public StyleOutfitFastPreparation.PlanCallbacks callbacks = null!;
        public Func<StyleOutfitCandidateAssessment, bool> companionFilter = null!;

        /// <summary>
        /// Collects every failure message for one candidate scene, an empty array meaning it
        /// passed; note it may first mutate the candidate by deriving action keys.
        /// </summary>
        internal string[] CandidateFailures(JsonObject candidate, IReadOnlyList<PhotoFraming> frames, bool perUnitShotPlan = false,
            bool requireWalk = true, bool strictOverhead = true)
        {
            // Batching means a batch shot planner exists and this is not a per-unit plan;
            // per-scene framing, action, orientation, overhead and gaze checks are then skipped
            // and only the shot count is checked.
            var batching = callbacks.batchShotPlan != null && !perUnitShotPlan;
            if (!batching)
            {
                // Runs only outside batching, so the action check below sees the derived keys.
                DeriveMissingActionKeys(candidate, callbacks.log);
            }
            // Replicate mode drops most checks, Headless swaps framing for the headless check, and
            // the pose camera check runs only when the PoseCameraLock flag is set and Replicate is
            // off.
            return StyleOutfitFastPreparation.SceneGeometryFailures(candidate)
                .Concat(requireWalk ? callbacks.WalkFailures(candidate) : [])
                .Concat(batching ? StyleOutfitFastPreparation.SceneShotCountFailures(candidate, frames) : [])
                .Concat(callbacks.inputs.Replicate ? [] : callbacks.inputs.Headless
                    ? StyleOutfitFastPreparation.SceneHeadlessFailures(candidate, frames)
                    : batching ? []
                        : StyleOutfitFastPreparation.SceneFramingFailures(candidate, frames, reuseFullBodyCamera))
                .Concat(callbacks.inputs.Replicate || !actionContract || batching ? []
                    : StyleOutfitFastPreparation.SceneActionFailures(candidate,
                        StyleOutfitFastPreparation.ConstraintText(callbacks.inputs, "RequiredSupport"),
                        StyleOutfitFastPreparation.Flag(callbacks.inputs, "AllowStandingBatch")))
                .Concat(callbacks.inputs.Replicate || batching ? [] : StyleOutfitFastPreparation.SceneOrientationFailures(candidate, callbacks.inputs))
                .Concat(callbacks.inputs.Replicate || callbacks.inputs.Headless || batching || !strictOverhead
                    ? [] : StyleOutfitFastPreparation.SceneOverheadFailures(candidate, frames))
                .Concat(callbacks.inputs.Replicate || callbacks.inputs.Headless || batching ? [] : StyleOutfitFastPreparation.SceneGazeHeadFailures(candidate))
                .Concat(reuseFullBodyCamera ? StyleOutfitFastPreparation.SceneLensFailures(candidate) : [])
                .Concat(callbacks.inputs.Replicate || !StyleOutfitFastPreparation.Flag(callbacks.inputs, "PoseCameraLock")
                    ? [] : StyleOutfitFastPreparation.ScenePoseCameraFailures(candidate))
                .ToArray();
        }

        /// <summary>
        /// Per-unit check against the inputs' own framing plan, so batching is off and walk and
        /// strict overhead checks stay on.
        /// </summary>
        internal string[] FramingPlanFailures(JsonObject candidate)
        {
            return CandidateFailures(candidate, callbacks.inputs.FramingPlan, true);
        }

        /// <summary>
        /// Throws unless the ordinal is between 1 and the number of product bindings and is also a
        /// required target; for example, with three bindings, 4 fails the range test while an
        /// in-range 2 that is a candidate fails the membership test.
        /// </summary>
        internal void RequireTargetOrdinal(int ordinal, string what)
        {
            if (ordinal < 1 || ordinal > callbacks.allProductBindings.Length)
            {
                throw new StyleOutfitFastPlanException(
                    "fast_target_pieces_invalid",
                    what + " contains an out-of-range transport image number. The target images are " +
                    targetOrdinalText + "; every other image is a candidate or the style reference.");
            }

            if (!requiredOrdinals.Contains(ordinal))
            {
                throw new StyleOutfitFastPlanException(
                    "fast_target_pieces_invalid",
                    what + " points to a candidate or non-target image. The target images are " +
                    targetOrdinalText + "; every other image is a candidate or the style reference.");
            }
        }

        /// <summary>
        /// Requires every required ordinal to appear exactly once across TargetPieces Images and
        /// ImageCoverage; it returns early only when nothing is required or nothing is mapped at
        /// all.
        /// </summary>
        internal void ValidateTargetMapping(
            IReadOnlyList<JsonObject> rawRows,
            IReadOnlyList<JsonObject> coverageRows)
        {
            if (requiredOrdinals.Count == 0)
            {
                return;
            }
            // An empty rawRows list passes All, so coverage rows alone still go through full
            // validation.
            if (rawRows.All(row => row["Images"] == null) && coverageRows.Count == 0)
            {
                return;
            }
            if (rawRows.Any(row => row["Images"] == null))
            {
                throw new StyleOutfitFastPlanException(
                    "fast_target_pieces_invalid",
                    "Some target pieces have Images and some do not; refusing to guess the mapping.");
            }

            var rawMapped = new List<int>();
            foreach (var row in rawRows)
            {
                // ImageOrdinals comes from the callbacks; every ordinal it yields must name a
                // target image.
                foreach (var image in callbacks.ImageOrdinals(row))
                {
                    RequireTargetOrdinal(image, "TargetPieces.Images");
                    rawMapped.Add(image);
                }
            }

            var coverageImages = new List<int>();
            foreach (var row in coverageRows)
            {
                // Ordinal may be stored as a number or a string, since its text form is parsed.
                if (!int.TryParse(row["Ordinal"]?.ToString(), out var image))
                {
                    throw new StyleOutfitFastPlanException(
                        "fast_target_pieces_invalid",
                        "ImageCoverage.Ordinal must be a transport image number.");
                }
                var kind = (row["Kind"]?.GetValue<string>() ?? "").Trim();
                if (!coverageKinds.Contains(kind))
                {
                    throw new StyleOutfitFastPlanException(
                        "fast_target_pieces_invalid",
                        "ImageCoverage.Kind must be model_reference, base_layer, duplicate_view or not_apparel.");
                }
                RequireTargetOrdinal(image, "ImageCoverage.Ordinal");
                coverageImages.Add(image);
            }

            // Duplicates are counted only among coverage rows; one image listed in several
            // TargetPieces rows is allowed.
            var duplicateMappings = coverageImages
                .GroupBy(ordinal => ordinal)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key)
                .OrderBy(ordinal => ordinal)
                .ToArray();
            // An image both draped in TargetPieces and declared in coverage is rejected; e.g.
            // required {2,3}, pieces map 2, coverage lists 2 and 3, so the error names @Image2.
            var bothMappings = rawMapped
                .Intersect(coverageImages)
                .OrderBy(ordinal => ordinal)
                .ToArray();
            if (duplicateMappings.Length > 0 || bothMappings.Length > 0)
            {
                var bad = duplicateMappings.Concat(bothMappings).Distinct().OrderBy(n => n)
                    .Select(n => "@Image" + n.ToString());
                throw new StyleOutfitFastPlanException(
                    "fast_target_pieces_invalid",
                    "Target images accounted for more than once: " + string.Join(", ", bad) + ".");
            }
            var accountedOrdinals = new HashSet<int>(rawMapped.Concat(coverageImages));
            // Whatever required ordinal is left unmapped is reported in ascending order.
            var missing = requiredOrdinals
                .Where(ordinal => !accountedOrdinals.Contains(ordinal))
                .OrderBy(ordinal => ordinal)
                .ToArray();
            if (missing.Length > 0)
            {
                throw new StyleOutfitFastPlanException(
                    "fast_target_pieces_invalid",
                    "TargetPieces/ImageCoverage does not account for target images: " +
                    string.Join(", ", missing.Select(n => "@Image" + n.ToString())) + ". The target images are " +
                    targetOrdinalText + ".");
            }
        }

        /// <summary>
        /// Accepts TargetPieces either as an array or as an object with a Pieces array; non-object
        /// entries are dropped and absence yields an empty array.
        /// </summary>
        internal JsonObject[] TargetPieceRows()
        {
            return (products["TargetPieces"] as JsonArray ?? (products["TargetPieces"] as JsonObject)?["Pieces"] as JsonArray)?
                .OfType<JsonObject>().ToArray() ?? [];
        }

        internal JsonObject[] CoverageRows()
        {
            return (products["ImageCoverage"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? [];
        }

        /// <summary>
        /// Rewrites ImageCoverage without rows that are not targets, already draped in
        /// TargetPieces, or repeated, keeping the first of each ordinal, then logs the counts and
        /// ordinals per category.
        /// </summary>
        internal void DropSurplusCoverage()
        {
            if (requiredOrdinals.Count == 0)
            {
                return;
            }
            var coverage = products["ImageCoverage"] as JsonArray;
            if (coverage == null || coverage.Count == 0)
            {
                return;
            }

            var drapedOrdinals = new HashSet<int>();
            foreach (var row in TargetPieceRows())
            {
                try
                {
                    // A row whose images fail to parse contributes nothing here instead of
                    // aborting the pruning.
                    foreach (var image in callbacks.ImageOrdinals(row))
                    {
                        drapedOrdinals.Add(image);
                    }
                }
                catch (StyleOutfitFastPlanException)
                {
                }
            }

            var cleaned = new JsonArray();
            var seenOrdinals = new HashSet<int>();
            var beyond = new List<int>();
            var inState = new List<int>();
            var duplicated = new List<int>();
            foreach (var node in coverage)
            {
                if (node is not JsonObject row)
                {
                    continue;
                }
                // An unparseable ordinal becomes 0 and is dropped as not a target unless 0 is in
                // requiredOrdinals.
                var ordinal = int.TryParse(row["Ordinal"]?.ToString(), out var value) ? value : 0;
                if (!requiredOrdinals.Contains(ordinal))
                {
                    beyond.Add(ordinal);
                    continue;
                }
                if (drapedOrdinals.Contains(ordinal))
                {
                    inState.Add(ordinal);
                    continue;
                }
                if (!seenOrdinals.Add(ordinal))
                {
                    duplicated.Add(ordinal);
                    continue;
                }
                // Clones because a JsonNode can belong to only one parent, and the row still sits
                // in the old array.
                cleaned.Add(row.DeepClone());
            }

            var removed = beyond.Count + inState.Count + duplicated.Count;
            // Non-object nodes are skipped but not counted, so an array containing only those is
            // left untouched.
            if (removed == 0)
            {
                return;
            }
            products["ImageCoverage"] = cleaned;
            callbacks.log?.Invoke(
                "快速搭配：ImageCoverage 忽略 " + removed.ToString() + " 条多余声明，不补答" +
                (beyond.Count > 0 ? "（" + FormatImageTags(beyond) + " 不是目标图）" : "") +
                (inState.Count > 0 ? "（" + FormatImageTags(inState) + " 已在 TargetPieces 里，按该行处理）" : "") +
                (duplicated.Count > 0 ? "（" + FormatImageTags(duplicated) + " 重复声明，按第一条处理）" : "") + "。");
        }

        /// <summary>
        /// True when coverage marks the image as model_reference or base_layer, or a TargetPieces
        /// row of kind base lists it; ImageOrdinals errors are not caught here.
        /// </summary>
        internal bool IsBasePhoto(int ordinal)
        {
            return CoverageRows().Any(row =>
            {
                var hasOrdinal = int.TryParse(row["Ordinal"]?.ToString(), out var value) && value == ordinal;
                var kind = RowKind(row);
                return hasOrdinal && (kind == "model_reference" || kind == "base_layer");
            }) ||
                   TargetPieceRows().Any(row =>
                       RowKind(row) == "base" && callbacks.ImageOrdinals(row).Contains(ordinal));
        }

        /// <summary>
        /// For an image claimed only by base rows, joins those rows' descriptions with notes from
        /// coverage rows passing VisualComparison and returns true when that text does not read as
        /// basics only; otherwise false.
        /// </summary>
        internal bool BaseOnlyNamesGarment(int ordinal)
        {
            if (!TargetPieceRows().Any(row => RowKind(row) != "base" && callbacks.MentionsImage(row, ordinal)) &&
                IsBasePhoto(ordinal))
            {
                var markers = string.Join(
                    " ",
                    TargetPieceRows().Where(row => RowKind(row) == "base" && callbacks.MentionsImage(row, ordinal))
                        .Select(row => row["Description"]?.GetValue<string>() ?? "")
                        .Concat(CoverageRows().Where(row => StyleOutfitFastPreparation.VisualComparison(row, ordinal))
                            .Select(row => row["Note"]?.GetValue<string>() ?? "")));
                return !StyleOutfitFastPreparation.ReadsAsBasicsOnly(markers);
            }
            return false;
        }

        /// <summary>
        /// Only user-supplied companions in the current selection can need review: any failed
        /// compatibility flag means yes, and with all three passing, a present silhouette that
        /// cannot preserve the style or lists critical differences means yes.
        /// </summary>
        internal bool CompanionNeedsReview(StyleOutfitCandidateAssessment a)
        {
            if (a.ProductId.StartsWith("user-companion:", StringComparison.Ordinal) &&
                this.selection.Companions.Any(p => p.ProductId == a.ProductId))
            {
                if (a.ShapeCompatible && a.WearingCompatible && a.OriginalColorCompatible)
                {
                    return a.Silhouette != null &&
                           a.Silhouette is not { CanPreserveStyle: true, CriticalDifferences.Count: 0 };
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the first assessment with a matching product id; null when none exists.
        /// </summary>
        internal string? WearingRoleOf(StyleOutfitProduct product)
        {
            return this.selection.Assessments.FirstOrDefault(assessment => assessment.ProductId == product.ProductId)?.WearingRole;
        }
    }

    private sealed class StyleOutfitFastPlanRepairCallbacks
    {
        public StyleOutfitAuthorRequest repair = null!;
        public int repairAttempt;
        public StyleOutfitFastPlanContext context = null!;
        public Func<Task<StyleOutfitAuthorResponse>>? authorRepair;
        public Func<string, Lazy<Task<StyleOutfitAuthorResponse>>>? repairFactory;

        /// <summary>
        /// The string argument is ignored; each call returns a new Lazy, so the author runs at most
        /// once per returned Lazy, even under concurrent access.
        /// </summary>
        internal Lazy<Task<StyleOutfitAuthorResponse>> RepairFor(string _)
        {
            return new Lazy<Task<StyleOutfitAuthorResponse>>(
                authorRepair ??= AuthorRepair, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        internal Task<StyleOutfitAuthorResponse> AuthorRepair()
        {
            // Uses CancellationToken.None, so this repair call cannot be cancelled.
            return context.callbacks.author(repair, repairAttempt, CancellationToken.None);
        }
    }

    private sealed partial class StyleOutfitFastBatchShotCallbacks
    {
        public StyleOutfitBatchShotContext batch = null!;
        public JsonObject data = null!;
        public Func<StyleOutfitAuthorRequest, int, CancellationToken, Task<StyleOutfitAuthorResponse>> author = null!;
        public StyleOutfitMediaBinding[] media = null!;
        public CancellationToken ct;
        public PhotoFraming[] frames = null!;
        public JsonObject scene = null!;
        public IReadOnlyList<string> cameraPlan = null!;
        public StyleOutfitInputs inputs = null!;
        public bool bodyVisible;
        public bool selfie;
        public Func<JsonObject, string[]> validate = null!;
        public Func<JsonObject, int, StyleOutfitBatchShot> shotFactory = null!;

        /// <summary>
        /// Absent ActionKey or Action become empty strings; index must be a valid position in
        /// frames, as the signature pairs that frame with the shot's camera text.
        /// </summary>
        internal StyleOutfitBatchShot ToBatchShot(JsonObject shot, int index)
        {
            return new StyleOutfitBatchShot(
                Optional(shot["ActionKey"]) ?? "",
                Optional(shot["Action"]) ?? "",
                StyleOutfitBatchShotContext.ShotSignature(frames[index], Optional(shot["Camera"])));
        }
    }
}
