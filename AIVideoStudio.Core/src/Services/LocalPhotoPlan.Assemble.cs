/*
 * Builds one StyleOutfitSession from analyzed inputs, a product JSON object whose "Rows" array
 * lists keyed product rows, and a scene JSON object holding objects, shots, lens data and text
 * hints. Pieces are gathered first, in this order: target pieces, row pieces, selected companions,
 * typed companions, then scene objects. Each scene object either reuses a piece or adds a
 * style-evidence piece. An AuthorContext instance carries the shared lists and, later, the
 * framing, camera and height decisions; every context field must be assigned before the shots are
 * built with context.BuildShot. After the shots, a long prompt cue is appended clause by clause
 * under flags and constraints, with authored text passed through PhotoEnglish.Validate, and
 * returned in the session with the board job text.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIVideoStudio.Core.Models;
using Std = System.StringComparer;

namespace AIVideoStudio.Core.Services;

public static partial class LocalPhotoPlan
{
    /// <summary>
    /// Returns the assembled session. Throws InvalidDataException for a frozen-look input, for a
    /// generated identity with no profile text, or for a scene whose shot count differs from the
    /// framing plan or ShotCount. When selection is null it is computed from the product. A
    /// non-empty targetPieces splits the first required product into separately described pieces,
    /// and targetPieceViews is matched to those pieces by index. requireSupport,
    /// companionSheetIndex and the other optional values are handed to the context or gate prompt
    /// clauses further down.
    /// </summary>
    public static StyleOutfitSession Assemble(StyleOutfitInputs inputs, StyleOutfitAuthorRequest request, string referenceId,
        string identityAuthority, string styleAuthority, JsonObject product, JsonObject scene,
        bool requireSupport = true, StyleOutfitFastSelection? selection = null,
        int? companionSheetIndex = null,
        IReadOnlyList<(string ProductId, string EnglishDescription, IReadOnlyList<StyleOutfitImage> Images, string Role)>? targetPieces = null,
        string? generatedIdentityEnglish = null,
        IReadOnlyList<IReadOnlyList<StyleOutfitTargetView>>? targetPieceViews = null)
    {
        // Inputs that carry a frozen look are rejected before any work, so no piece, shot or cue
        // is produced for them.
        if (inputs.FrozenLook != null) throw new InvalidDataException("Unsupported isolated fixture");
        // The profile may be filled in or replaced here. The check below then requires non-blank
        // profile text whenever the inputs ask for a generated identity, because the cue later
        // names that text as the sole appearance authority.
        generatedIdentityEnglish = RandomIdentityProfileFor(inputs, scene, generatedIdentityEnglish);
        if (inputs.GeneratedIdentity && string.IsNullOrWhiteSpace(generatedIdentityEnglish))
            throw new InvalidDataException("Generated person profile missing");
        // Gates the identity-source boundary and anchor clauses and the collection of per-target
        // image refs further down.
        var contractV2 = Flag(inputs, "ReferenceBatchContractV2");
        // Only computed when the caller supplies no selection. The target pieces' product ids and
        // English descriptions are forwarded, and the boolean is true when there are no target
        // pieces at all.
        selection ??= Select(inputs, product, referenceId, targetPieces?.Select(static t => t.ProductId).ToArray(),
            VariantSeed(inputs), targetPieces == null || targetPieces.Count == 0,
            targetPieces?.Select(static t => t.EnglishDescription).ToArray());
        var assessments = selection.Assessments;
        var rows = new Dictionary<int, JsonObject>();
        var ordinal = 0;
        // Rows are keyed by Ordinal applied to each row's Key and its 1-based position. The
        // position counter also advances for null entries, so after a null in second place the
        // next row is position 3. A later row that yields the same key replaces an earlier one in
        // the dictionary.
        foreach (JsonNode? raw in product["Rows"]!.AsArray())
        { ordinal++; if (raw != null) rows[Ordinal(raw["Key"], ordinal)] = raw.AsObject(); }
        var pieces = new List<StyleLookPlanPiece>();
        var instructions = new List<StyleOutfitPieceInstruction>();
        var productsByPiece = new Dictionary<string, StyleOutfitProduct>();
        // The assembly's closure: its cite, piece and shot steps read these shared locals.
        var context = new AuthorContext
        {
            request = request, rows = rows, pieces = pieces, productsByPiece = productsByPiece, inputs = inputs,
            instructions = instructions, referenceId = referenceId, targetPieceViews = targetPieceViews ?? [],
        };
        // Each input product is paired with a row by context.PairWithRow, using its index in
        // inputs.Products; the tuple items are renamed p and row for the steps below.
        var details = inputs.Products.Select((p, i) => context.PairWithRow(p, i)).Select(static x => (p: x.Item1, row: x.Item2)).ToArray();
        // Required products are the targets, kept in inputs.Products order, so index 0 is the
        // product that explicit target pieces split.
        var targetDetails = details.Where(x => x.p.Required).ToArray();
        // With explicit target pieces and at least one required product, the first required
        // product is expanded into one piece per target piece, and any further required products
        // are added as ordinary row pieces. Otherwise every required product becomes a row piece.
        if (targetPieces is { Count: > 0 } && targetDetails.Length > 0)
        {
            var visibleTargetImages = targetDetails[0].p.Images;
            // True when there is exactly one product image per target piece and no piece brings
            // its own images. Example: three pieces with empty image lists and a first target
            // product with three images give piece 0 image 0, piece 1 image 1 and piece 2 image 2.
            // With two images for three pieces the flag is false, and imageless pieces get null.
            var visibleTargetIndices = targetPieces.Count == visibleTargetImages.Count
                && targetPieces.All(static piece => piece.Images.Count == 0);
            for (var t = 0; t < targetPieces.Count; t++)
            {
                // A piece's own images take priority. Otherwise the positional image is used when
                // the flag above allows it; if not, the value is null.
                var targetImages = targetPieces[t].Images.Count > 0 ? targetPieces[t].Images
                    : visibleTargetIndices ? new[] { visibleTargetImages[t] } : null;
                // The null-forgiving operator only quiets the compiler, so the image argument can
                // still be null. The following boolean is true exactly when it is null and more
                // than one target piece exists. A view list is passed only when targetPieceViews
                // has an entry at the same index t.
                context.AddTargetPiece(targetDetails[0].p, targetPieces[t].Role, targetPieces[t].EnglishDescription,
                    targetImages!, targetImages is null && targetPieces.Count > 1,
                    targetPieceViews is { Count: > 0 } views && views.Count > t ? views[t] : null);
            }
            foreach (var old in targetDetails.Skip(1)) context.AddRowPiece(old.p, old.row);
        }
        else foreach (var raw in targetDetails) context.AddRowPiece(raw.p, raw.row);
        // Each companion is located among the paired products by product id and the Sha256 of its
        // first image. Single throws when no pair matches or more than one pair matches, and an
        // empty image list on either side throws on the [0] index. Companion pieces also receive
        // the optional sheet index.
        foreach (var companion in selection.Companions)
        {
            var (p, row) = details.Single(x => x.p.ProductId == companion.ProductId && x.p.Images[0].Sha256 == companion.Images[0].Sha256);
            context.AddRowPiece(p, row, companionSheetIndex);
        }

        // Typed companions and typed constraints are read only when the TextCompanions constraint
        // is non-empty. Otherwise both lists stay empty, which later skips the ADDED STYLING and
        // USER TEXT CONSTRAINT clauses.
        var addedTextCompanions = new List<string>();
        var textConstraints = new List<string>();
        if (Constraint(inputs, "TextCompanions").Length > 0)
        {
            // Only the first six AddedPieces entries are examined. Non-object entries and entries
            // lacking Role or Description are skipped but still use up one of the six.
            if (scene["AddedPieces"] is JsonArray addedPieces)
                foreach (var add in addedPieces.Take(6))
                {
                    if (add is not JsonObject added) continue;
                    var role = OptionalS(added["Role"]); var description = OptionalS(added["Description"]);
                    if (role == null || description == null) continue;
                    PhotoEnglish.Validate(description);
                    var palette = OptionalS(added["PaletteRole"]) ?? "accent";
                    // Ids come from the current piece count, so with four pieces already listed
                    // the next typed item is "item-5". Scene-object pieces below use the same
                    // scheme, and a missing PaletteRole means "accent".
                    var generatedId = "item-" + (pieces.Count + 1);
                    pieces.Add(new StyleLookPlanPiece(generatedId, description, false, role, false, true, palette,
                        true, false, false, StyleCompanionSource.Generated));
                    instructions.Add(new StyleOutfitPieceInstruction(generatedId,
                        "Added styling requested in words (not from any reference): " + description));
                    addedTextCompanions.Add(description);
                }
            if (scene["TextConstraints"] is JsonArray constraints)
                foreach (var constraint in constraints.Take(6))
                {
                    // A constraint may be a plain JSON string, or an object whose Constraint or,
                    // failing that, Description holds the text; either is trimmed. Other node
                    // kinds yield null and are dropped.
                    var text = (constraint is JsonValue value && value.TryGetValue<string>(out var direct)
                        ? direct?.Trim()
                        : (constraint as JsonObject) is { } fromObject
                            ? (OptionalS(fromObject["Constraint"]) ?? OptionalS(fromObject["Description"]))?.Trim()
                            : null);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        PhotoEnglish.Validate(text);
                        // Duplicates are ignored case-insensitively and the first spelling is
                        // kept; blank entries among the first six still use up a slot.
                        if (!textConstraints.Contains(text, StringComparer.OrdinalIgnoreCase)) textConstraints.Add(text);
                    }
                }
        }
        // True only when the flag is on and at least one target piece exists; it later adds the
        // TARGET CLOSURE LOCK clause.
        var targetOnlyStyling = Flag(inputs, "TargetOnlyStyling") && pieces.Any(p => p.IsTarget);
        // Scene objects are keyed with ordinal comparison. Null entries are skipped, and a later
        // object with the same Key replaces an earlier one, so each key yields one element and one
        // evidence entry.
        var objectMap = new Dictionary<string, JsonNode>(Std.Ordinal);
        var sceneObjects = scene["Objects"] as JsonArray ?? [];
        foreach (var raw in sceneObjects)
            if (raw != null) objectMap[S(raw["Key"])] = raw;
        var support = new HashSet<string>();
        var sceneElements = new List<StyleOutfitReferenceElement>();
        var evidence = new List<StyleOutfitEvidence>();
        var bound = new Dictionary<string, string>();
        foreach (var entry in objectMap)
        {
            // Role falls back to the key itself and region falls back to "visible region". The
            // function text falls back first to English and then to the description.
            var (key, raw) = entry; var role = OptionalS(raw["Role"]) ?? key;
            var region = OptionalS(raw["Region"]) ?? "visible region";
            var desc = S(raw["Description"]);
            var function = OptionalS(raw["Function"]) ?? OptionalS(raw["English"]) ?? desc;
            // Only a JSON boolean true counts; a string "true", a number or a missing Support
            // leaves the value false.
            var hasSupport = (raw["Support"] is JsonValue sv) && sv.TryGetValue<bool>(out var storedSupport) && storedSupport;
            // bagOverride marks objects that BagItem accepts, or whose role family is upper,
            // lower, footwear, bag or accessory. A supported object outside those groups is a
            // target decoration: it never reuses a piece and always gets a new style-evidence
            // piece.
            var bagOverride = BagItem(role, desc);
            if (!bagOverride)
            {
                var family = RoleFamily(role);
                bagOverride = family is "upper" or "lower" or "footwear" or "bag" or "accessory";
            }
            var targetDecoration = hasSupport && !bagOverride;
            // Reuse is tried in a fixed order and the first hit wins. The order is: a
            // style-evidence piece with the same role; a selected style-evidence companion whose
            // description, after WithoutWaistband, overlaps this one; a target with an overlapping
            // description; a target with the same role; a bag target when the object is a bag;
            // then family matches; and finally any bag piece. Reordering these steps changes which
            // piece an object binds to.
            StyleLookPlanPiece? reusable = targetDecoration ? null :
                pieces.FirstOrDefault(p => p.Source == StyleCompanionSource.StyleEvidence && p.WearingRole == role);
            reusable ??= targetDecoration ? null : pieces.FirstOrDefault(p => p.IsSelectedCompanion
                && p.Source == StyleCompanionSource.StyleEvidence && DescriptionOverlap(StyleOutfitFastPreparation.WithoutWaistband(p.Description), desc));
            reusable ??= targetDecoration ? null : pieces.FirstOrDefault(p => p.IsTarget
                && DescriptionOverlap(StyleOutfitFastPreparation.WithoutWaistband(p.Description), desc));
            reusable ??= targetDecoration ? null : pieces.FirstOrDefault(p => p.IsTarget && p.WearingRole == role);
            if (reusable == null && !targetDecoration && BagItem(role, desc))
                reusable = pieces.FirstOrDefault(p => p.IsTarget && RoleFamily(p.WearingRole) == "bag");
            if (reusable == null && !targetDecoration)
            {
                var family = RoleFamily(role);
                // Family fallback looks first for a selected style-evidence companion in the same
                // family, then a target in that family. Last, for an upper or lower object, it
                // takes a target whose family is "full".
                if (family != null) reusable = pieces.FirstOrDefault(p => p.IsSelectedCompanion && p.Source == StyleCompanionSource.StyleEvidence && RoleFamily(p.WearingRole) == family)
                    ?? pieces.FirstOrDefault(p => p.IsTarget && RoleFamily(p.WearingRole) == family)
                    ?? pieces.FirstOrDefault(p => p.IsTarget && RoleFamily(p.WearingRole) == "full" && family is "upper" or "lower");
            }
            // Last resort, for bag objects only: a style-evidence bag piece, then a target bag
            // piece; any other object leaves reusable null here.
            if (reusable == null && !targetDecoration) reusable = BagItem(role, desc)
                ? pieces.FirstOrDefault(p => p.Source == StyleCompanionSource.StyleEvidence && BagItem(p.WearingRole, p.Description))
                    ?? pieces.FirstOrDefault(p => p.IsTarget && BagItem(p.WearingRole, p.Description))
                : null;
            // A reused piece keeps its id; otherwise the id is "item-" plus the new list length,
            // for example "item-7" when six pieces already exist.
            var pieceId = reusable?.Id ?? "item-" + (pieces.Count + 1);
            // A new piece is recorded as style evidence that cites referenceId and the object's
            // region. Its instruction line cites the reference through context.Ref, followed by
            // the description.
            if (reusable == null) { pieces.Add(new StyleLookPlanPiece(pieceId, desc, false, role, false, true, null, false,
                false, false, StyleCompanionSource.StyleEvidence, null, null, new[] { referenceId }, region)); instructions.Add(new StyleOutfitPieceInstruction(pieceId, context.Ref(referenceId) + ": " + desc)); }
            // bound maps every object key to a piece id for the shot builder. support collects the
            // keys whose Support was true; the context receives it together with requireSupport.
            bound[key] = pieceId; if (hasSupport) support.Add(key);
            // The decision is Omit when a new piece was created for the object and UseSelection
            // when the object was bound to an existing piece; either way the element lists that
            // piece id.
            sceneElements.Add(new StyleOutfitReferenceElement(key, referenceId, region, desc, function,
                reusable == null ? StyleOutfitElementDecision.Omit : StyleOutfitElementDecision.UseSelection,
                new[] { pieceId }, function));
            evidence.Add(new StyleOutfitEvidence(referenceId, region, desc));
        }
        // With no scene objects, one "scene" element stands for the frame. Its region is
        // Environment, or "full frame" when blank, and its text is Shared, or that region when
        // blank. It binds no piece.
        if (objectMap.Count == 0)
        {
            var env = S(scene["Environment"]); if (env.Length == 0) env = "full frame";
            var envText = S(scene["Shared"]); if (envText.Length == 0) envText = env;
            sceneElements.Add(new StyleOutfitReferenceElement("scene", referenceId, env, envText, "photographic setting",
                StyleOutfitElementDecision.Omit, Array.Empty<string>(), envText));
            evidence.Add(new StyleOutfitEvidence(referenceId, env, envText));
        }

        // Shots must be present. The scene, FramingPlan and ShotCount must all agree on the number
        // of shots; any difference throws before framing is derived.
        var shotRows = scene["Shots"]!.AsArray();
        IReadOnlyList<PhotoFraming> frames = inputs.FramingPlan;
        // Only set in headless mode: a JSON true BodyVisible means a headless body is shown, and
        // otherwise headless output is product-only.
        var headlessBodyVisible = inputs.Headless && scene["BodyVisible"] is JsonValue bodyValue
            && bodyValue.TryGetValue<bool>(out var visible) && visible;
        if (shotRows.Count != frames.Count || frames.Count != inputs.ShotCount) throw new InvalidDataException("Shot count changed");
        // Also set below whenever all-Auto frames are replaced, so shots can tell that their
        // framing was derived.
        var synthesizedAutoFraming = Flag(inputs, "AutoFramingPattern")
            || (Flag(inputs, "BatchShotAngleVariation") && !inputs.Replicate && !inputs.Headless);
        // True only when every target piece's role family is lower or footwear; with no target
        // pieces it is false.
        var targetFamilies = pieces.Where(piece => piece.IsTarget).Select(piece => RoleFamily(piece.WearingRole)).ToArray();
        var completeGarmentSet = targetFamilies.Length > 0
            && targetFamilies.All(family => family is "lower" or "footwear");
        // For a multi-shot, non-replicate, non-headless batch in which every frame is Auto, the
        // frames are replaced. A lower or footwear target set gets all HalfBody; anything else
        // gets StyleOutfitBatchShotPlans.AutoPattern. Example: four Auto frames with a trouser
        // target become four HalfBody frames.
        if (!inputs.Replicate && !inputs.Headless && frames.Count > 1
            && frames.All(framing => framing == PhotoFraming.Auto))
        {
            frames = completeGarmentSet
                ? Enumerable.Repeat(PhotoFraming.HalfBody, frames.Count).ToArray()
                : StyleOutfitBatchShotPlans.AutoPattern(frames.Count);
            synthesizedAutoFraming = true;
        }
        var lens = scene["Lens"] as JsonObject;
        var viewpoint = OptionalS(lens?["Viewpoint"]);
        var overheadView = !inputs.Replicate && !inputs.Headless && StyleOutfitFastPreparation.OverheadView(viewpoint);
        var light = OptionalS(lens?["Light"]);
        var lensFeel = OptionalS(lens?["FocalFeel"]);
        // A plate is present when any auxiliary input has "background" in its role or an id
        // starting with "background", ignoring case. A null Auxiliary list counts as no plate.
        var hasBackgroundPlate = inputs.Auxiliary?.Any(static a => a.Role.Contains("background", StringComparison.OrdinalIgnoreCase)
            || a.Id.StartsWith("background", StringComparison.OrdinalIgnoreCase)) == true;
        var cameraV2 = Flag(inputs, "CameraConsistencyV2");
        // Camera text is chosen by case. With a plate, only a replicate run without
        // CameraConsistencyV2 and with a known viewpoint gets "Camera viewpoint: …". Without a
        // plate, V2 keeps only the light. Without a plate and without V2, either value being
        // present yields both, with the absent one written as "not observable".
        string? cameraText = null;
        if (hasBackgroundPlate)
        {
            if (inputs.Replicate && !cameraV2 && viewpoint != null) cameraText = "Camera viewpoint: " + viewpoint;
        }
        else if (cameraV2)
        {
            if (light != null) cameraText = "Light: " + light;
        }
        else if (viewpoint != null || light != null)
            cameraText = "Camera viewpoint: " + (viewpoint ?? "not observable")
                + " Light: " + (light ?? "not observable");
        var lensClause = "";
        // The lens clause is added for every non-replicate run and for replicate runs that have a
        // plate. It follows any viewpoint or light text, separated by one space.
        if (!inputs.Replicate || hasBackgroundPlate)
        {
            lensClause = LensCharacterClause(lens, !cameraV2, cameraV2, !hasBackgroundPlate);
            if (lensClause.Length > 0) cameraText = (cameraText == null ? "" : cameraText + " ") + lensClause;
        }
        var reportedHeadroom = Constraint(inputs, "MeasuredHeadroomPercent");
        // Headroom is used only without V2, is parsed with the invariant culture, and must lie
        // strictly between 0 and 40. Example: "12.34" appears as "12.3" in the sentence, while
        // "45" or "abc" adds nothing.
        if (!cameraV2 && reportedHeadroom.Length > 0 && double.TryParse(reportedHeadroom,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var headroom) && headroom > 0 && headroom < 40)
            cameraText = (cameraText == null ? "" : cameraText + " ")
                + "Measured headroom: " + headroom.ToString("0.#", CultureInfo.InvariantCulture)
                + "% of image height; keep this headroom in the opening full-body shot and all full-body crops.";
        var reportedHeight = Constraint(inputs, "MeasuredSubjectHeightPercent");
        var reportedFloorMargin = Constraint(inputs, "MeasuredFloorMarginPercent");
        var reportedCenter = Constraint(inputs, "MeasuredCenterPercent");
        var reportedFrame = new List<string>();
        // These measurements are copied as raw constraint strings without parsing, and only when
        // V2 is off; an empty list adds no sentence.
        if (!cameraV2)
        {
        if (reportedHeight.Length > 0) reportedFrame.Add("subject height " + reportedHeight + "% of image height");
        if (reportedFloorMargin.Length > 0) reportedFrame.Add("floor margin " + reportedFloorMargin + "%");
        if (reportedCenter.Length > 0) reportedFrame.Add("subject center at " + reportedCenter + "% of image width");
        }
        if (reportedFrame.Count > 0)
            cameraText = (cameraText == null ? "" : cameraText + " ")
                + "Measured reference frame: " + string.Join(", ", reportedFrame)
                + "; preserve these relationships when adapting the requested crop.";
        // Validation runs once on the combined camera text after all its parts are joined.
        if (cameraText != null) PhotoEnglish.Validate(cameraText);
        var fullBodyIndex = -1;
        // Index of the first FullBody frame, or -1 when there is none; it uses the frames after
        // any Auto replacement above.
        for (var i = 0; i < frames.Count; i++) if (frames[i] == PhotoFraming.FullBody) { fullBodyIndex = i; break; }
        var targetCount = pieces.Count(p => p.IsTarget);
        var replicateVariation = inputs.Replicate && targetCount > 0;
        var lowerHalfCrop = PhotoEnglish.LowerHalfCrop.None;
        // When explicit target pieces exist, RoleFamily is applied to their ProductId strings;
        // otherwise it is applied to the wearing roles of the target pieces.
        var targetRoleFamilies = (targetPieces is { Count: > 0 } ? targetPieces.Select(piece => piece.ProductId).ToArray()
            : pieces.Where(piece => piece.IsTarget).Select(piece => piece.WearingRole).ToArray()).Select(RoleFamily).ToArray();
        var garmentFamilies = targetRoleFamilies.Where(family => family is "lower" or "footwear" or "upper" or "full").ToArray();
        var lowerFamily = pieces.Any(piece => RoleFamily(piece.WearingRole) == "footwear");
        // A lower-half crop is chosen only when every garment family among the targets (upper,
        // lower, footwear or full) is lower or footwear; bag and accessory families are ignored.
        // Trace: a trouser target plus any footwear piece in the list gives LowerBodyToFeet, a
        // footwear target alone gives Footwear, and trousers with no footwear piece give
        // LowerBody.
        if (garmentFamilies.Length > 0 && garmentFamilies.All(family => family is "lower" or "footwear"))
        {
            var lowerTarget = targetRoleFamilies.Contains("lower");
            var shoesTarget = targetRoleFamilies.Contains("footwear") || (lowerTarget && lowerFamily);
            lowerHalfCrop = lowerTarget && shoesTarget ? PhotoEnglish.LowerHalfCrop.LowerBodyToFeet
                : shoesTarget ? PhotoEnglish.LowerHalfCrop.Footwear : PhotoEnglish.LowerHalfCrop.LowerBody;
        }
        var hasSelectedCompanion = pieces.Any(piece => piece.IsSelectedCompanion);
        // Empty when there are no targets. Replicate runs get the role-replacement lock. Other
        // runs get a TargetGeometryLock text, which is stricter when a companion is selected, or
        // else a default that excludes every style-reference item. A sentence on each target
        // image's sole authority is added when more than one target exists.
        var finalTargetLockText = targetCount > 0
            ? (inputs.Replicate
                ? " FINAL PIECE LOCK — the listed target products and selected companions are the locked outfit pieces. For every wearing role they cover, the reference's own version is not part of this outfit: never copy, approximate, layer or substitute the reference's garment in that role, even when it has the same colour, material or silhouette. Keep the reference's pose, hand positions, camera, crop, environment and light, and replace its version of each such role with the bound target product. Items in wearing roles with no listed target product may remain as the reference shows, but must never cover, replace, restyle or alter a listed target product or a selected companion."
                : (Flag(inputs, "TargetGeometryLock") ? (hasSelectedCompanion
                    ? " FINAL PIECE LOCK — the listed target products and selected companion pieces are the locked outfit; items visible only in the style reference are not part of this outfit: never add, layer, substitute or use them to replace, cover or restyle a target product or selected companion. Never substitute a style item for a target product."
                    : " FINAL PIECE LOCK — the listed target products and selected companions are the locked outfit; optional style accessories visible only in the style reference may appear, but must never cover, replace, restyle or alter a target product or selected companion. Never substitute a style item for a target product.")
                    : " FINAL PIECE LOCK — the photographed outfit consists only of the listed pieces. Do not copy, approximate or substitute any worn or carried item visible in the style reference, even when it has the same wearing role."))
                + (targetCount > 1 ? " Each locked target piece's bound target image is the only authority for its fit, length, volume, proportions, colour, material and construction; never crop, shorten, slim, widen or restyle it to match the style reference's silhouette." : "")
            : "";
        if (finalTargetLockText.Length > 0) PhotoEnglish.Validate(finalTargetLockText);
        // Unlike hasBackgroundPlate, only the Role is checked here, and items whose BindAuthority
        // result has no binding are dropped. A plate found by id alone therefore gives an empty
        // array while hasBackgroundPlate is still true.
        var backgroundBindings = inputs.Auxiliary?.Where(a => a.Role.Contains("background", StringComparison.OrdinalIgnoreCase))
            .Select(context.BindAuthority)
            .Where(static item => item.binding != null).ToArray() ?? [];
        // A missing or unparsable index gives 0, and a negative index is clamped to 0.
        var backgroundStart = int.TryParse(Constraint(inputs, "BackgroundStartIndex"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var requestedStart) ? Math.Max(0, requestedStart) : 0;

        // Only the file name of the first reference media is inspected. The substrings headmask,
        // facemask or faceblur, in any case, mark the style reference's face as masked.
        var photographyMediaName = Path.GetFileName(request.Media.FirstOrDefault(context.IsReferenceMedia)?.Path ?? "");
        var usesFaceMask = photographyMediaName.Contains("headmask", StringComparison.OrdinalIgnoreCase)
            || photographyMediaName.Contains("facemask", StringComparison.OrdinalIgnoreCase)
            || photographyMediaName.Contains("faceblur", StringComparison.OrdinalIgnoreCase);
        var finalIdentityLockText = "";
        // Built only when a real identity photo is used. The model ref is the first target
        // product's first image when IdentityFromTarget is set and that piece has a stored
        // product; otherwise it is the identity ref. Line breaks are flattened to spaces, and the
        // masked-reference lock is added when usesFaceMask is true.
        if (!inputs.Headless && !inputs.GeneratedIdentity)
        {
            var targetModel = Flag(inputs, "IdentityFromTarget")
                && pieces.FirstOrDefault(p => p.IsTarget) is { } targetPiece
                && productsByPiece.TryGetValue(targetPiece.Id, out var modelProduct)
                    ? context.Ref(modelProduct.Images[0].Id)
                    : context.Ref("identity");
            finalIdentityLockText = " " + PhotoEnglish.FinalIdentityLock(targetModel, context.Ref("identity"))
                .Replace("\n", " ") + (usesFaceMask ? " " + (
                    "[FINAL MASKED REFERENCE LOCK — the reference face is a privacy redaction, not a face]\n"
                    + "The photography reference's face area is a flat privacy redaction, not a face, expression, "
                    + "real mask, veil, accessory or occlusion. It must never appear in the output. "
                    + "Render the identity source's complete face inside the reference head outline: both eyes, "
                    + "eyebrows, nose, mouth, skin and a natural expression, fully visible. Never paint or keep any "
                    + "gray, white or skin-colored oval, patch, blur, censored bar or blank area over the face, and "
                    + "never output a faceless, blank-faced or masked model. Only the head's outer position, size "
                    + "and hair silhouette come from the reference.").Replace("\n", " ") : "");
        }

        (string, string)[]? shotScriptPlan = null;
        // A parsable ShotScriptMix takes priority. Otherwise an integer ShotScript is cast to
        // PhotoShotScript, and with neither the plan stays null.
        if (PhotoAngleMix.TryParse(Constraint(inputs, "ShotScriptMix"), out var mix)) shotScriptPlan = mix.Plan(shotRows.Count);
        else { var raw = Constraint(inputs, "ShotScript");
            if (raw is { Length: > 0 } && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var script))
                shotScriptPlan = PhotoShotScripts.Plan((PhotoShotScript)script, shotRows.Count); }
        // Without the ShotScriptWalk flag there is no walk shot, marked by -1.
        var walkShotIndex = Flag(inputs, "ShotScriptWalk") ? PhotoShotScripts.WalkShotIndex(frames, false) : -1;
        var batchAngleVariation = Flag(inputs, "BatchShotAngleVariation");
        // Measured only for replicate runs that show a person; non-replicate and headless runs
        // keep null.
        var replicateHeadBox = !inputs.Replicate || inputs.Headless ? null
            : ReferenceComposition.MeasureHeadBox(request.Media.FirstOrDefault(context.IsReferenceMedia)?.Path)
                // Privacy masking often replaces the real head hull with a neutral flat fill. Its outer
                // location, size and shape are still the authored head geometry; only its colour and
                // features are replaced.
                ?? ReferenceComposition.MeasureHeadMaskBox(request.Media.FirstOrDefault(context.IsReferenceSheet)?.Path);
        // The index of the first target piece for which context.HasBackView is true, or -1. Both
        // the target pieces and their view lists must be non-empty.
        var backViewPiece = targetPieces is { Count: > 0 } recordedTargetPieces && targetPieceViews is { Count: > 0 } recordedViewLists
            ? Enumerable.Range(0, recordedTargetPieces.Count).FirstOrDefault(context.HasBackView, -1)
            : -1;
        var backShotIndex = -1;
        context.frames = frames;
        // A back shot is placed only in multi-shot, non-headless, non-replicate batches that have
        // a back view. The first shot row whose View mentions "back" wins. Otherwise the last
        // FullBody frame is used, moved to an earlier FullBody frame when it is the walk shot;
        // failing that, the last ThreeQuarter, then the last HalfBody, then the final frame.
        // Example: FullBody, HalfBody, FullBody with the walk at index 2 gives back shot 0.
        if (backViewPiece >= 0 && !inputs.Headless && !inputs.Replicate && inputs.ShotCount > 1)
        {
            for (var i = 0; i < shotRows.Count; i++)
                if ((OptionalS(shotRows[i]["View"]) ?? "").Contains("back", StringComparison.OrdinalIgnoreCase)) { backShotIndex = i; break; }
            if (backShotIndex < 0)
            {
                backShotIndex = context.LastFrameIndex([PhotoFraming.FullBody]);
                if (backShotIndex == walkShotIndex && backShotIndex > 0)
                {
                    var fullBack = -1;
                    for (var j = backShotIndex - 1; j >= 0; j--)
                        if (frames[j] == PhotoFraming.FullBody) { fullBack = j; break; }
                    if (fullBack >= 0) backShotIndex = fullBack;
                }
                if (backShotIndex < 0) backShotIndex = context.LastFrameIndex([PhotoFraming.ThreeQuarter]);
                if (backShotIndex < 0) backShotIndex = context.LastFrameIndex([PhotoFraming.HalfBody]);
                if (backShotIndex < 0) backShotIndex = frames.Count - 1;
            }
        }
        // Trimmed and lower-cased. Anything other than eye, varied, high or low, including an
        // empty constraint, becomes "varied".
        var qualifiedHeight = Constraint(inputs, "ShotHeightMode").Trim().ToLowerInvariant();
        if (qualifiedHeight is not ("eye" or "varied" or "high" or "low")) qualifiedHeight = "varied";
        var eyeLevelShoot = qualifiedHeight == "eye";
        var heightLocks = new Dictionary<int, PhotoEnglish.ShotElevation>();
        context.backShotIndex = backShotIndex; context.walkShotIndex = walkShotIndex; context.heightLocks = heightLocks;
        // Height locks apply only to non-replicate, non-headless runs with CropScaleLock, at least
        // three shots and a mode other than eye. Usable shots whose authored Camera text already
        // reads High or Low are locked to that elevation first.
        if (!inputs.Headless && !inputs.Replicate && Flag(inputs, "CropScaleLock") && shotRows.Count >= 3 && !eyeLevelShoot)
        {
            var cameraElevations = shotRows.Select(row => PhotoEnglish.ElevationOf([OptionalS(row["Camera"]) ?? ""])).ToArray();
            var usableHeightShots = Enumerable.Range(0, shotRows.Count).Where(context.UsableHeightShot).ToArray();
            var heightScope = new HeightShotScope { usableHeightShots = usableHeightShots };
            foreach (var index in usableHeightShots)
                if (cameraElevations[index] is PhotoEnglish.ShotElevation.High or PhotoEnglish.ShotElevation.Low)
                    heightLocks[index] = cameraElevations[index];
            Nullable<int> highIndex = null;
            // In varied or high mode, and only if no High lock exists yet, PickHeightShot chooses
            // one shot, and its index is kept so the Low pick can avoid it. heightScope is passed
            // by reference, so the second pick sees any change the first one made.
            if (qualifiedHeight is "varied" or "high" && !heightLocks.Values.Any(value => value == PhotoEnglish.ShotElevation.High)
                && context.PickHeightShot(PhotoEnglish.ShotElevation.High, null, ref heightScope) is var found && found >= 0)
                    { highIndex = found; heightLocks[found] = PhotoEnglish.ShotElevation.High; }
            // The Low pick mirrors the High one. A returned index equal to the High shot is
            // rejected, so no shot holds both locks.
            if (qualifiedHeight is "varied" or "low" && !heightLocks.Values.Any(value => value == PhotoEnglish.ShotElevation.Low)
                && context.PickHeightShot(PhotoEnglish.ShotElevation.Low, highIndex, ref heightScope) is var other && other >= 0 && other != highIndex)
                    heightLocks[other] = PhotoEnglish.ShotElevation.Low;
        }

        // Each shot is built by the closure's shot builder (BuildShot), which reads these locals.
        context.bound = bound; context.fullBodyIndex = fullBodyIndex; context.targetOnlyStyling = targetOnlyStyling;
        context.requireSupport = requireSupport; context.support = support; context.hasBackgroundPlate = hasBackgroundPlate;
        context.headlessBodyVisible = headlessBodyVisible; context.lowerHalfCrop = lowerHalfCrop; context.backViewPiece = backViewPiece;
        // The null-forgiving operators only quiet nullable warnings; replicateHeadBox,
        // shotScriptPlan and lensFeel can still be null when handed to the context.
        context.shotRows = shotRows; context.replicateHeadBox = replicateHeadBox!; context.cameraV2 = cameraV2;
        context.shotScriptPlan = shotScriptPlan!; context.batchAngleVariation = batchAngleVariation; context.eyeLevelShoot = eyeLevelShoot;
        context.lensFeel = lensFeel!; context.synthesizedAutoFraming = synthesizedAutoFraming; context.backgroundBindings = backgroundBindings;
        context.backgroundStart = backgroundStart; context.finalIdentityLockText = finalIdentityLockText;
        context.finalTargetLockText = finalTargetLockText; context.overheadView = overheadView;
        // Shots are built in row order from the context state assigned above. Moving any of those
        // assignments after this line would leave BuildShot reading default values.
        var shots = shotRows.Select((row, index) => context.BuildShot(row!, index)).ToArray();
        // The six geometry entries are read by position below: silhouette, layering, palette,
        // materials, wearing method and product focus.
        var languageGeometry = Six(scene["Geometry"]);
        var activity = S(scene["Activity"]);
        // Each target is written as "role — description", and duplicates are removed with ordinal
        // comparison, so two pieces with the same role and description appear once.
        var targetDescriptions = pieces.Where(piece => piece.IsTarget)
            .Select(piece => piece.WearingRole + " — " + piece.Description)
            .Where(text => !string.IsNullOrWhiteSpace(text)).Distinct(StringComparer.Ordinal).ToArray();
        var targetProductLockText = targetDescriptions.Length > 0 && Flag(inputs, "TargetGeometryLock")
            ? "MUST-WEAR TARGET PRODUCTS — these are the locked target pieces; reproduce them exactly and never substitute a style item: "
                + string.Join("; ", targetDescriptions)
            : "";
        if (targetProductLockText.Length > 0) PhotoEnglish.Validate(targetProductLockText);
        // With exactly one bound plate, the text cites it as @Image plus its binding index and
        // scopes it to the whole batch. With none or several, it points to each shot's plate
        // citation and is scoped per shot.
        var plateSubject = backgroundBindings.Length != 1
            ? "the plate cited in BACKGROUND PLATE FOR THIS SHOT is"
            : "@Image" + backgroundBindings[0].binding!.Index + " is";
        var plateScope = backgroundBindings.Length == 1 ? "batch" : "shot";
        // With a plate, the wording depends on TargetGeometryLock: the stricter text keeps the
        // camera on the plate's side of the subject. Without a plate, the scene's Shared text is
        // used instead.
        var plateText = hasBackgroundPlate
            ? (Flag(inputs, "TargetGeometryLock")
                ? "EXPLICIT BACKGROUND PLATE — " + plateSubject + " the sole environment and light authority for this " + plateScope
                    + ". Keep its wall, floor, architecture, fixtures, materials and their arrangement; the analyzed lens character controls only how that same space is rendered in perspective and foreshortening. The camera may dolly in or out and change height, distance and crop, but must stay on the same side of the subject as the plate; never orbit behind or around the subject into unseen space, and never invent a doorway, corridor, garage, street, courtyard, room, building, fence, horizon or adjacent architecture. Turn the subject's body for side or back views instead of moving the camera to an unseen side. Ignore any environment, wall, street, room, floor, horizon, surface or lighting condition described by the style reference or any other non-background reference."
                : "EXPLICIT BACKGROUND PLATE — the supplied background plate is the environment and light reference for this " + plateScope
                    + ", not a fixed backdrop. Keep its materials, architecture, objects and light direction; when the camera moves or turns, continue the same space with correct perspective and parallax. Ignore any environment, wall, street, room, floor, horizon, surface or lighting condition described by the style reference or any other non-background reference.")
            : S(scene["Shared"]);
        var firstTarget = pieces.FirstOrDefault(p => p.IsTarget);
        // Ref of the first target product's first image, or null when the first target has no
        // stored product. It is used by the image-roles line and the target-based identity lock.
        var targetModelRef = firstTarget != null && productsByPiece.TryGetValue(firstTarget.Id, out var firstTargetProduct)
            ? context.Ref(firstTargetProduct.Images[0].Id)
            : null;
        // Under contractV2, the distinct refs of every target piece, gathered with
        // context.PieceRefs; an empty array otherwise.
        var targetRefs = contractV2
            ? pieces.Where(p => p.IsTarget).SelectMany(context.PieceRefs).Distinct(StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();

        // The cue opens with the identity part. That part is empty when headless, the generated
        // profile when generated, and otherwise the identity ref with its authority label. The
        // style reference ref and its authority label follow. Every later clause appends to this
        // one string, so clause order is reading order.
        var cue = (inputs.Headless ? "" : (
                inputs.GeneratedIdentity
                    ? "GENERATED PERSON — sole appearance authority: "
                      + generatedIdentityEnglish + " "
                    : context.Ref("identity") + " [" + identityAuthority + "] ")) + context.Ref(referenceId) + " ["
            + styleAuthority + "] ";
        if (targetProductLockText.Length > 0) cue += targetProductLockText + " ";
        // With a generated identity, masked head areas in any supplied image are declared privacy
        // redaction, to be rebuilt from the profile.
        if (inputs.GeneratedIdentity) cue += "Any redacted, blank or obscured head area on a supplied "
            + "target or reference image is privacy masking, not a face, hairstyle or headwear; rebuild it "
            + "from this generated person profile. ";
        // Under contractV2 with a real identity, the identity-from-reference clause and the
        // identity boundary are added, then the anchor text when AnchorEdit is set. Each literal
        // is passed to PhotoEnglish.Validate before the identical text is appended.
        if (contractV2 && !inputs.Headless && !inputs.GeneratedIdentity)
        {
            cue += context.IdentityFromReferenceClause();
            PhotoEnglish.Validate(" IDENTITY SOURCE BOUNDARY — the identity image supplies only the face, hair, skin tone and visible facial features. Its clothing, accessories, pose and background are never evidence for this outfit; the locked target images are the sole clothing authority.");
            cue += " IDENTITY SOURCE BOUNDARY — the identity image supplies only the face, hair, skin tone and visible facial features. Its clothing, accessories, pose and background are never evidence for this outfit; the locked target images are the sole clothing authority.";
            if (Flag(inputs, "AnchorEdit"))
            {
                PhotoEnglish.Validate(" ANCHOR OUTFIT EVIDENCE — the supplied anchor shows this person wearing the "
                    + "locked target outfit. Use it only for the outfit's construction, colour, material, identity, "
                    + "background and lighting; it is not a frame to edit and its pose is not a template. Discard the "
                    + "anchor's body orientation, stance, phone hand, phone height, torso angle, leg line, head angle, "
                    + "gaze and camera completely, and build this shot from the authored Body mechanics, Hand use and "
                    + "Action. If the anchor is a phone selfie or mirror selfie, keep the phone visible and keep the "
                    + "selfie relationship, but change the phone hand, phone height and body action; never convert it "
                    + "into a camera/editorial model portrait. Do not add, remove, replace or restyle any garment, layer "
                    + "or accessory, and do not import an outfit from another reference.");
                cue += " ANCHOR OUTFIT EVIDENCE — the supplied anchor shows this person wearing the locked target outfit. "
                    + "Use it only for the outfit's construction, colour, material, identity, background and lighting; it "
                    + "is not a frame to edit and its pose is not a template. Discard the anchor's body orientation, "
                    + "stance, phone hand, phone height, torso angle, leg line, head angle, gaze and camera completely, "
                    + "and build this shot from the authored Body mechanics, Hand use and Action. If the anchor is a phone "
                    + "selfie or mirror selfie, keep the phone visible and keep the selfie relationship, but change the "
                    + "phone hand, phone height and body action; never convert it into a camera/editorial model portrait. "
                    + "Do not add, remove, replace or restyle any garment, layer or accessory, and do not import an "
                    + "outfit from another reference.";
            }
        }
        else if (contractV2 && inputs.Headless && Flag(inputs, "AnchorEdit"))
        {
            // The headless anchor text differs from the person version: it forbids any head, face
            // or hair and speaks of torso framing and hand use.
            PhotoEnglish.Validate(" ANCHOR OUTFIT EVIDENCE — the supplied anchor shows the locked target outfit on "
                + "a headless body. Use it only for the outfit's construction, colour, material, torso framing, "
                + "background and lighting; it is not a frame to edit and its pose is not a template. Discard the "
                + "anchor's body orientation, stance, hand positions, torso angle, leg line and camera completely, "
                + "and build this shot from the authored Body mechanics, Hand use and Action. If the anchor is a "
                + "phone selfie or mirror selfie, keep the phone visible and keep the selfie relationship, but "
                + "change the hand use, phone height and visible body action; never convert it into a camera/editorial "
                + "model portrait. Never render a head, face, hair or facial features; do not add, remove, replace "
                + "or restyle any garment, layer or accessory, and do not import an outfit from another reference.");
            cue += " ANCHOR OUTFIT EVIDENCE — the supplied anchor shows the locked target outfit on a headless body. "
                + "Use it only for the outfit's construction, colour, material, torso framing, background and "
                + "lighting; it is not a frame to edit and its pose is not a template. Discard the anchor's body "
                + "orientation, stance, hand positions, torso angle, leg line and camera completely, and build this "
                + "shot from the authored Body mechanics, Hand use and Action. If the anchor is a phone selfie or "
                + "mirror selfie, keep the phone visible and keep the selfie relationship, but change the hand use, "
                + "phone height and visible body action; never convert it into a camera/editorial model portrait. "
                + "Never render a head, face, hair or facial features; do not add, remove, replace or restyle any "
                + "garment, layer or accessory, and do not import an outfit from another reference.";
        }
        cue += plateText;
        // The IMAGE ROLES line assigns each image a single job. It applies only with a plate,
        // without contractV2, and with a real identity. One bound plate is cited by index;
        // otherwise the text refers to the plate cited in each shot.
        if (hasBackgroundPlate && !contractV2 && !inputs.Headless && !inputs.GeneratedIdentity)
        {
            var backgroundImageCue = backgroundBindings.Length == 1
                ? "@Image" + backgroundBindings[0].binding!.Index
                : "the background plate cited in each shot";
            var styleImageCue = context.Ref(referenceId);
            var roleLine =
                     " IMAGE ROLES — " + context.Ref("identity") + " identity only; "
                     + (targetModelRef ?? "the locked target image")
                     + " locked target product; " + styleImageCue + " style and pose evidence only, never environment; "
                     + backgroundImageCue + " background plate and the only environment. "
                     + "If " + styleImageCue + " is a bedroom, mirror selfie, indoor room or studio, none of that is the output location; "
                     + "render " + backgroundImageCue + "'s environment instead. "
                     + "If " + backgroundImageCue + " itself is a bedroom, keep that plate's bedroom, walls, bed and wardrobe exactly as the plate shows them.";
            PhotoEnglish.Validate(roleLine);
            cue += roleLine;
        }
        // Skipped for replicate runs. The wearing-method and product-focus entries are omitted
        // when a plate exists, because the plate governs that context.
        if (!inputs.Replicate && languageGeometry.Length >= 6)
        {
            var geometryLanguage = $"silhouette: {languageGeometry[0]}; layering: {languageGeometry[1]}; palette: {languageGeometry[2]}; materials: {languageGeometry[3]}";
            if (!hasBackgroundPlate) geometryLanguage += $"; wearing method: {languageGeometry[4]}; product focus: {languageGeometry[5]}";
            var geometryCue = " SCENE GEOMETRY — " + geometryLanguage
                + ". Keep these observed style relationships; they never override a locked target product, a saved companion or the background plate.";
            PhotoEnglish.Validate(geometryCue);
            cue += geometryCue;
        }
        // The background surface rule is derived from the cue assembled so far, and only when
        // there is no plate.
        var backdropCue = hasBackgroundPlate ? ""
            : PhotoEnglish.BackgroundSurfaceLockRule(cue);
        if (backdropCue.Length > 0) { PhotoEnglish.Validate(backdropCue); cue += backdropCue; }
        // Replicate runs add the preservation text, which is body-only when headless and covers
        // pose and face otherwise. Then come any replicate lens clause and, for a person with a
        // measured head box, a head-scale lock. Example: a head height of 18.25% prints as
        // "18.3%".
        if (inputs.Replicate)
        {
            cue += " " + (inputs.Headless
            ? "[Replicate — exact body and framing preservation] This shot replicates the photographed body, not a new pose. Copy these classes exactly from the photography reference: body action and pose (body orientation, shoulder and hip line, weight distribution, leg line, every visible hand's screen position and contact object), framing and crop (visible subject size, placement, all four frame edges, and exactly which body parts, legs and shoes are visible or cropped), and camera height and viewing direction. Never add or infer a head, face, hair, gaze or expression; when the frame includes the upper torso, keep a natural neck and shoulders above the collar and never crop at the collar or leave a hollow neckline. Never invent a new person. Do not substitute a general gesture, a similar stance or an approximate version, and do not swap which hand does what. Never expand a cropped reference into a wider frame: if the reference cuts at mid-thigh, the output must also cut at mid-thigh and must not show knees, calves, ankles, shoes or floor that the reference does not show. Do not add body, legs or shoes outside the reference crop. When the reference is a flat product with no visible body, copy its presentation angle, crop and placement exactly and do not invent a wearer. Output exactly one continuous photograph."
            : "[Replicate — exact pose preservation] This shot is an exact replication of the photographed pose, not a new pose in a similar stance. Copy these five classes exactly from the photography reference: action and pose (body orientation, shoulder and hip line, weight distribution, leg line, every visible hand's screen position and contact object), framing and crop (subject size, placement, headroom, all four frame edges, and exactly which body parts and shoes are visible or cropped), camera height and viewing direction, head direction and gaze, and expression. If the photography reference's face is a privacy mask or redaction, copy only the head's outer position, size and hair silhouette; never copy the mask and never read or reproduce gaze or expression from it. Render the full face from the identity source inside that head outline. Do not substitute a general gesture, a similar stance or an approximate version; do not improvise and do not swap which hand does what. If the reference hand contacts a garment structure that the supplied product also has in a different state (zipper open vs closed, placket open vs buttoned, collar up vs down), the structure exists: keep the hand at the same coordinates and contact the closed placket, zipper pull or buttoned edge; only wrist and finger angle may adjust. Never move that hand to a pocket, waist, hip or another body position, and never change the closure or layer state to fit the pose. If a pocket, strap, sleeve, prop or support visible in the reference is genuinely absent from the supplied clothing and scene, keep the arm and hand at the nearest matching spatial position without inventing that item. Never invent a pocket, strap, prop, bag or garment to complete the pose, and never change the target product to make the pose possible. The reference framing and crop are the sole authority: match the reference's bottom edge exactly; the product may remain partially visible. Never turn a half-body reference into a full-body lookbook photograph: if the reference cuts at mid-thigh, the output must also cut at mid-thigh and must not show knees, calves, ankles, shoes or floor. Do not add shoes, legs or body outside the reference crop, and do not change the product's hem length or position. Output exactly one person in one continuous photograph.");
            var lensReplicateClause = ReplicateLensClause(lens);
            if (lensReplicateClause.Length > 0) { PhotoEnglish.Validate(lensReplicateClause); cue = cue + " " + lensReplicateClause; }
            if (!inputs.Headless && replicateHeadBox is { } replicateHead)
                cue += $" HEAD SCALE LOCK — the photography reference's head occupies about {replicateHead.HeightPercent:0.#}% of the frame height and {replicateHead.WidthPercent:0.#}% of its width, with its top at {replicateHead.TopPercent:0.#}% and center at {replicateHead.CenterPercent:0.#}%. The identity face comes from the identity source, but the rendered head and hair mass must stay inside those bounds: do not enlarge the head, widen the hair mass or shift it upward to fill the frame or match the face crop. When the reference head is a privacy mask, these are only its outer geometry; never copy the mask's colour, edge or shape.";
        }
        // Headless runs get one of three texts: a replicated body, a varied body, or product-only
        // when no body is visible.
        if (inputs.Headless) cue += headlessBodyVisible
            ? (inputs.Replicate
                ? " HEADLESS BODY — the person's head, face and hair are outside the frame by design: never render a head, face, hair or facial features, and never invent a new person. When the visible body includes the upper torso, keep a natural neck and shoulders above the collar and never crop at the collar or leave a hollow neckline. Keep the visible body exactly as the references show it: the same torso crop, the same arms, the same hands and hand placement, the same leg line, the same pose and the same garment support. Never remove, hide or crop away visible hands, arms or legs, never replace the body with a product-only flat lay, and never substitute a different body."
                : " HEADLESS BODY — the person's head, face and hair are outside the frame by design: never render a head, face, hair or facial features, and never invent a new person. When the visible body includes the upper torso, keep a natural neck and shoulders above the collar and never crop at the collar or leave a hollow neckline. Keep the same body identity, proportions, visible body parts and garment support; follow the authored action, hand use and camera for this shot. They must visibly differ from the reference in at least two of weight distribution, hand and arm use, visible leg line, torso and shoulder angle, and camera angle; do not copy the reference's pose, hand placement or leg line with only a small hand adjustment. Never remove, hide or crop away visible hands, arms or legs, never replace the body with a product-only flat lay, and never substitute a different body.")
            : " NO PERSON — this is a product-only photograph: no model, face, head, hair, body, hands, arms, legs, skin or person wearing the product. Show the product itself (flat, hanging, or on an invisible mannequin that shows its shape); never invent a person, a visible mannequin face or a styled model.";
        // Product-only output gets the texture-only realism text; every other output gets the
        // variant that covers skin and face.
        cue += inputs.Headless && !headlessBodyVisible
            ? "[Photographic realism — this is a real photograph, not a render] The frame must read as a real photograph taken with a camera: real material surfaces with visible weave, grain, creases, lint and small imperfections; natural light falloff, contact shadows, mild sensor grain and a real lens's depth of field. It is NOT a 3D render, NOT CGI, NOT an illustration, and nothing is over-smoothed: no plastic sheen, no wax or clay look, no glow or rim light the scene does not have."
            : "[Photographic realism — this is a real photograph, not a render] The frame must read as a real photograph taken with a camera: wherever skin is visible, render real skin with visible pores, fine vellus hair, subtle unevenness, natural shine and small imperfections; keep real fabric weave, creases and lint on the clothes; keep natural light falloff, contact shadows, mild sensor grain and a real lens's depth of field. It is NOT a 3D render, NOT CGI, NOT an illustration, and the face is NOT retouched: no poreless or waxy skin, no plastic sheen, no beauty-filter smoothing, no blurred or liquefied features, no perfectly symmetric face, no artificially bright eyes or over-whitened teeth, no glow or rim light the scene does not have. Realism adds surface texture only; it never changes the identity's facial structure, proportions, apparent age, skin tone, ethnicity or hair colour.";
        // The camera text is appended here, after the identity and realism clauses rather than
        // next to the plate text.
        if (cameraText != null) cue += " " + cameraText;
        if (hasBackgroundPlate && lens != null)
            cue += " LENS AND PLATE — the background plate supplies the surfaces, objects and their arrangement; the analyzed lens character above supplies only the perspective, foreshortening and edge rendering of that same space. Apply the lens to the plate's geometry; never import the style reference's background, corner, architecture or light.";
        var grooming = Constraint(inputs, "GroomingFacts");
        var identityMode = Constraint(inputs, "IdentityMode");
        // Grooming chain for a real identity. With IdentityContinuityLock and a non-empty identity
        // authority, @Image1 is locked, and grooming comes from GroomingFacts, else from
        // IdentityMode containing "grooming", else a hair-only default. With the lock plus
        // IdentityFromTarget and a target ref, the target person is locked instead. Otherwise only
        // authored grooming is added. Grooming text counts only when non-empty and free of Chinese
        // characters.
        if (!inputs.Headless && !inputs.GeneratedIdentity)
        {
            if (Flag(inputs, "IdentityContinuityLock") && identityAuthority.Length > 0)
            {
                cue += " IDENTITY LOCK — @Image1 is the sole face authority: preserve its face shape, facial proportions, skin tone, eye colour and visible facial marks in every shot; never substitute a different model between shots. Do not copy @Image1's background, clothing or pose.";
                cue += " IDENTITY SCALE — @Image1 supplies the face, facial features, head shape, hair colour and identity only. Do not copy its head size, crop scale, camera distance or body proportions: a face crop is not a body. Scale that face to this batch's body proportions and to this shot's crop scale; never enlarge the head or shorten the legs to match the identity crop.";
                if (grooming.Length > 0 && !PhotoEnglish.ContainsChinese(grooming))
                {
                    PhotoEnglish.Validate(grooming);
                    cue += " IDENTITY GROOMING LOCK — apply this one authored hairstyle and makeup direction in every shot: "
                        + grooming + " Do not borrow hair or makeup from any other reference.";
                }
                else if (identityMode.Contains("grooming", StringComparison.OrdinalIgnoreCase))
                    cue += " IDENTITY GROOMING LOCK — @Image1 is also the hairstyle and makeup authority: preserve its hairstyle length, cut, parting, texture, colour and makeup design in every shot.";
                else cue += " IDENTITY GROOMING LOCK — @Image1 is the only stable hairstyle authority: preserve its hairstyle length, cut, parting, texture and colour in every shot; do not borrow hair from any other reference.";
            }
            else if (Flag(inputs, "IdentityContinuityLock") && Flag(inputs, "IdentityFromTarget") && targetModelRef != null)
            {
                cue += " IDENTITY LOCK — the person visible in " + targetModelRef
                    + " is the sole identity authority: preserve that face, its facial proportions, skin tone, eye colour and visible facial marks in every shot; never substitute a different model between shots. Do not copy that person's other clothing beyond the target pieces, or the reference background.";
                if (grooming.Length > 0 && !PhotoEnglish.ContainsChinese(grooming))
                {
                    PhotoEnglish.Validate(grooming);
                    cue += " IDENTITY GROOMING LOCK — apply this one authored hairstyle and makeup direction in every shot: "
                        + grooming + " Do not borrow hair or makeup from any other reference.";
                }
                else cue += " IDENTITY GROOMING LOCK — preserve the target person's hairstyle and visible grooming identical in every shot; do not borrow hair or makeup from any other reference.";
            }
            else if (grooming.Length > 0 && !PhotoEnglish.ContainsChinese(grooming))
            {
                PhotoEnglish.Validate(grooming);
                cue += " IDENTITY GROOMING LOCK — apply this one authored hairstyle and makeup direction in every shot: " + grooming + " Do not borrow hair or makeup from any other reference.";
            }
        }
        // Added for any run showing a person when the flag is set, including generated identities.
        if (!inputs.Headless && Flag(inputs, "IdentityFaceMayBeCovered"))
            cue += " IDENTITY VISIBILITY — @Image1 is the visible head and hair authority for this shot. The face may be partly covered by a phone, turned away, small or seen in a mirror; preserve the visible head shape, hair, skin tone and any visible facial features, and never crop the head out or omit it. Do not copy the phone, hand, mirror, pose or background from @Image1.";
        var multiTargetPieces = pieces.Count(p => p.IsTarget) > 1;
        // A headless run with a visible body is pointed at the reference's body framing. Every
        // other run gets the not-this-model text, whose evidence sentence is chosen by multiple
        // targets first, then replicate variation, then plate presence.
        if (inputs.Headless && headlessBodyVisible)
            cue += " STYLE REFERENCE BODY — " + context.Ref(referenceId)
                + " shows the intended headless body framing: keep its visible torso, arms, hands and hand placement, leg line, garment support, environment and light. Never add a head, face or hair; when the upper torso is visible, keep a natural neck and shoulders above the collar and never crop at the collar or leave a hollow neckline. Never turn the body into a different person, and never reduce the frame to a product-only still life.";
        else cue += " STYLE REFERENCE PERSON — " + context.Ref(referenceId) + " may show a different person; that person is not this model and never "
            + "supplies identity: do not reproduce or blend their face, hairline, hair length, hair colour, eyebrows, makeup or skin tone. "
            + (multiTargetPieces
                ? (hasBackgroundPlate
                    ? "Only that reference's pose and wearing relationships are evidence; its environment, architecture and light are not, because the background plate is the sole environment and light authority."
                    : "Only that reference's pose, environment and light are evidence.")
                    + " Its garment shapes, colours and layering are not evidence for a locked target piece: never use them to change that piece's fit, length, volume, proportions, colour, material or construction. They may inform only companions that are not locked to the customer's target product."
            : replicateVariation
                ? "Only that reference's pose and body silhouette are evidence"
                    + (hasBackgroundPlate ? "; its environment and light are not, because the background plate is the sole environment and light authority" : "; its environment and light are evidence")
                    + ". Its version of a listed target wearing role is not part of this outfit and must never "
                    + "be copied, approximated, layered or substituted, even when it has the same colour, material or silhouette. Items in "
                    + "roles with no listed target product may remain as context."
            : hasBackgroundPlate
                ? "Only that reference's garment shapes, colours, layering, pose and wearing relationships are evidence; its environment, architecture and light are not, because the background plate is the sole environment and light authority."
                : "Only that reference's garment shapes, colours, layering, pose, environment and light are evidence.")
            + " A blank or masked head area in that reference is privacy redaction, not a garment, accessory, prop "
            + "or hairstyle; never copy its shape, colour or edge.";
        // When BodyProportionLock is empty, the default adult proportions are added. When it is
        // present, its own text is appended further below, with carriage returns and line feeds
        // turned into spaces.
        var rawBodyRatio = Constraint(inputs, "BodyProportionLock");
        if (!inputs.Headless && rawBodyRatio.Length == 0) cue +=
            " ADULT BODY PROPORTIONS — depict the same realistic adult figure in every shot at natural photographic scale: "
            + "about seven to eight head-heights tall, with a natural head-to-shoulder ratio, shoulder-to-waist and waist-to-hip "
            + "relationships, and natural leg length. Do not enlarge the head, shorten the legs, compress the torso or narrow the "
            + "shoulders to fit the frame, the crop or the outfit. A tighter crop changes only the visible area, never the person's "
            + "head size or body scale; keep the head and body identical across all shots of this task.";
        // Eyewear lock in three cases: a target eyewear piece is always worn. Failing that, an
        // eyewear companion may be added only if the identity wears none. Otherwise the identity
        // alone decides eyewear.
        if (Flag(inputs, "EyewearLock") && !inputs.Headless && !inputs.GeneratedIdentity)
        {
            var eyewearTarget = pieces.Any(p => p.IsTarget && TargetGeometryEngagesEyewearCrop(p.WearingRole));
            var eyewearCompanion = pieces.Any(p => !p.IsTarget && TargetGeometryEngagesEyewearCrop(p.WearingRole));
            if (eyewearTarget) cue += " IDENTITY EYEWEAR LOCK (over photography/style and outfit) — the target product is eyewear worn in the same position, so it replaces any identity eyewear and must appear on the face consistently in every shot.";
            else if (eyewearCompanion) cue += " IDENTITY EYEWEAR LOCK (over photography/style and outfit) — " + context.Ref("identity") + " is the authority for the selected person's face. If " + context.Ref("identity") + " wears eyewear, keep that exact pair and never add the authored pair on top. If " + context.Ref("identity") + " has no eyewear, the one authored eyewear piece may be added: keep that exact pair — same frames, lens shape, colour, opacity and wearing position — in every shot of the batch, and never drop it in some shots or swap it for another pair.";
            else cue += " IDENTITY EYEWEAR LOCK (over photography/style and outfit) — " + context.Ref("identity") + " is the only authority for the selected person's eyewear. If glasses or other eyewear are visible there, keep the exact same frames, lens shape, colour, opacity and wearing position in every shot; never remove them, replace them or hide them because the style reference or the outfit does not show them. If there is no eyewear there, do not add glasses; no authored look may introduce eyewear of its own.";
        }
        if (!inputs.Headless && rawBodyRatio.Length > 0)
        {
            var bodyRatioCue = rawBodyRatio.Replace("\r", " ").Replace("\n", " ").Trim();
            PhotoEnglish.Validate(bodyRatioCue);
            cue = cue + " " + bodyRatioCue;
        }
        var modelHeadHeights = Constraint(inputs, "MeasuredHeadCount");
        var bodyProfileBound = Constraint(inputs, "BodyProfileSource").Length > 0;
        // The measured head count is used only when a person is shown, no body profile is bound,
        // and the parsed value is strictly between 5 and 12. Below 7 it is treated as stylised and
        // overridden toward seven and a half to eight; otherwise it is kept. Example: "6.24"
        // prints as 6.2 and triggers the override, while "7.5" is kept.
        if (!inputs.Headless && !bodyProfileBound && modelHeadHeights.Length > 0 && double.TryParse(
            modelHeadHeights, NumberStyles.Float, CultureInfo.InvariantCulture, out var measuredHeadHeights)
            && measuredHeadHeights > 5 && measuredHeadHeights < 12)
        {
            var heights = measuredHeadHeights.ToString("0.#", CultureInfo.InvariantCulture);
            // When a BodyProportionLock text was appended, this sentence is marked as replacing
            // that profile.
            var source = rawBodyRatio.Length > 0 ? " (this replaces the default profile above)" : "";
            cue += measuredHeadHeights < 7
                ? " MEASURED HEAD SCALE" + source + " — the reference figure reads about " + heights +
                  " head-heights, which is a stylised big-head proportion; do not copy it. Render a natural adult " +
                  "figure of about seven and a half to eight head-heights, keeping natural head-to-shoulder, " +
                  "shoulder-to-waist and leg length; never enlarge the head or the hair mass, never shorten the legs " +
                  "and never compress the torso to fill the frame, the crop or the outfit."
                : " MEASURED HEAD SCALE" + source + " — the reference figure reads about " + heights +
                  " head-heights tall; keep that head-to-body relationship in every shot. Never enlarge the head or the " +
                  "hair mass, never shorten the legs and never compress the torso to fill the frame, the crop or the outfit.";
        }
        // The middle sentence depends on replicateVariation. Replicate runs replace reference
        // roles with targets; other runs keep a style-reference garment worn in every frame once
        // it appears.
        if (Flag(inputs, "OutfitContinuityLock"))
        {
            cue += " OUTFIT LOCK — the supplied pieces are one complete outfit and stay identical in every shot: same item type, colour, material, proportions, construction, closures, buttons, stitching, pockets, hardware and wearing method. Do not add, remove, swap or restyle any listed piece. A detail visible on a listed piece or on the target product reference stays as shown; never introduce a new worn accessory, jewellery, chain, belt, hat, glasses or bag between shots. "
                + (replicateVariation
                    ? "The reference's version of a listed target wearing role is never part of this outfit; replace it with the target product."
                    : "A garment that comes from the style reference is part of this outfit once a frame wears it: keep it worn in every frame of the batch, and never drop, unbutton-and-remove or swap it between shots (2026-11-10 job 256edaae: the black outer layer appeared in the front frames and vanished in the back one).")
                + " Only pose, expression and camera change.";
        }
        // The detail, construction-exclusivity and trim-path locks are appended for every run,
        // headless and replicate included.
        cue += " TARGET DETAIL LOCK — the target product reference is the sole authority for its visible construction: reproduce every visible panel, colour block, trim, edge, closure, pocket, strap, hardware and surface treatment exactly as shown, on the same edge, with the same material, colour, width and extent. Never omit a visible trim, merge two panels, simplify a closure or move a detail to another edge or opening.";
        cue += " TARGET CONSTRUCTION EXCLUSIVITY LOCK — for every listed target product, its own reference is the complete construction authority: never add, invent, extend or thicken any seam, panel line, yoke, pocket, welt, band, trim, zipper or hardware that its reference does not show. Keep every target pocket's exact count, type, opening angle, length and placement; a slanted side welt pocket stays slanted and short and never becomes a horizontal welt, a split kangaroo pocket, a chest pocket or a seam across the panel. Count every visible closure and hardware element — zipper sliders and pulls, snap buttons, buckles, drawcord tips and aglets — and reproduce exactly that count and placement. A jacket whose reference shows one zipper slider keeps exactly one; never add a second slider, a two-way zipper or an extra pull at the hem. Any closure or hardware count not visible in the target reference is forbidden. For example, a zip hoodie whose reference shows two slanted side welt pockets keeps exactly those two slanted welts and has no horizontal front-pocket line.";
        cue += TrimPathLock;
        // BuyerShowStyling here and TargetFitLock below are authored constraint texts, validated
        // and appended verbatim when non-empty.
        var buyerStyling = Constraint(inputs, "BuyerShowStyling");
        if (buyerStyling.Length > 0)
        {
            PhotoEnglish.Validate(buyerStyling);
            cue += " " + buyerStyling;
        }
        // Lists the typed companions collected from AddedPieces, in the order they were read.
        if (addedTextCompanions.Count > 0)
            cue += " ADDED STYLING (typed by the user, not visible in any reference) — add and render exactly "
                + "these items: " + string.Join("; ", addedTextCompanions) + ". Give each the stated item type, "
                + "colour and construction, place it in its natural wearing position and keep it identical in "
                + "every shot where the crop shows that area. Never look for these items in a reference image, "
                + "never substitute a different item, never duplicate one and never omit one.";
        var geometryLock = Constraint(inputs, "TargetFitLock");
        if (geometryLock.Length > 0)
        {
            PhotoEnglish.Validate(geometryLock);
            cue += " " + geometryLock;
        }
        // Only for non-replicate runs with a target. The style image is cited by its media index
        // when one binds as the reference, and generically otherwise. Multiple targets limit the
        // reference to pose and non-target styling. A plate removes environment and light from
        // what the reference may supply.
        if (!inputs.Replicate && pieces.Any(p => p.IsTarget))
        {
            var styleImage = request.Media.FirstOrDefault(context.IsReferenceBinding);
            var crossCheck = styleImage == null ? "the style reference" : "@Image" + styleImage.Index;
            const string NoInventedItems = " these listed pieces are the only worn and carried items; never invent another.";
            var boundary = $" STYLE REFERENCE CONTENT BOUNDARY — {crossCheck} is style evidence and a styling source. "
                + "Keep every visible non-target item from that reference: bags, shoes, skirts, scarves, hats, belts, jewellery and carried props are part of the look. "
                + "When a listed target product or selected companion covers the same wearing role (for example a reference hat and a target hat, or a reference bag and a selected bag), the listed piece replaces the reference item; never render both. "
                + "Items in wearing roles with no listed target product or selected companion remain exactly as the reference shows; never remove one merely because it is not a target product, and never invent a new item. "
                + "The person visible there is not a clothing source for a listed piece: never copy, approximate or restyle a listed piece after an item worn there, even when it has the same wearing role. "
                + "Use that reference for "
                + (multiTargetPieces
                    ? "pose" + (hasBackgroundPlate ? "" : ", environment and light") + ", and for the styling of items that have no target/companion counterpart; never use its silhouette, colour relationships or layering to change a locked target piece's fit, length, volume, proportions, colour, material or construction;"
                    : "silhouette language, colour relationships, layering logic, pose" + (hasBackgroundPlate ? "" : ", environment and light") + ";")
                + NoInventedItems
                + " Presentation padding in that reference — its outer white margin, border, frame, rounded mat, letterbox bar, collage seam, screenshot edge or drop shadow — is not scene content and is not part of the photograph: do not reproduce it, and fill the requested canvas edge to edge with the photographed scene.";
            PhotoEnglish.Validate(boundary);
            cue += boundary;
            // Added only when targetOnlyStyling holds, so the model does not fill revealed skin
            // with invented layers.
            if (targetOnlyStyling)
            {
                var closureLock = " TARGET CLOSURE LOCK — do not invent an inner shirt, base layer, undergarment, belt, "
                    + "sock or other garment to cover skin revealed by an open, cropped or low-rise target piece; keep "
                    + "the target's own neckline, closure state, hem and rise exactly as its bound image shows. If a "
                    + "selected companion or a kept reference item is held or leaned on, keep the hand position "
                    + "natural without changing the target product.";
                PhotoEnglish.Validate(closureLock);
                cue += closureLock;
            }
        }
        // Replicate runs with targets get this replacement boundary instead of the content
        // boundary above.
        if (replicateVariation)
        {
            var style = request.Media.FirstOrDefault(context.IsReferenceBinding);
            var reference = style == null ? "the reference" : "@Image" + style.Index;
            var replacement = $" REFERENCE REPLACEMENT BOUNDARY — {reference} is the pose, framing, camera, environment and light authority only. "
                + "Its version of every wearing role covered by a listed target product is NOT part of this outfit: never copy, approximate, layer or substitute the reference's own garment in that role, even when it has the same colour, material or silhouette. "
                + "Replace each such role with the bound target product while keeping the reference's pose, hand positions, camera, crop, environment and light. "
                + "Items in wearing roles with no listed target product (for example trousers, shoes or a bag when the target is only an outer layer) may remain as context, but must never cover, replace, restyle or alter a listed target product or a selected companion. "
                + "Do not invent any other worn or carried item.";
            PhotoEnglish.Validate(replacement);
            cue += replacement;
        }
        // These companion clauses need both a sheet index and at least one selected companion.
        // Eyewear is detected by an "eyewear" role or a description mentioning glasses. The
        // inner-layer clause needs an outer or "upper" target and an inner or "upper" companion
        // described with graphic, print, logo or lettering. The bag clause needs a companion role
        // containing "bag".
        if (companionSheetIndex != null)
        {
            if (pieces.Any(p => p.IsSelectedCompanion))
            {
                const string TargetPrecedence = " TARGET PRODUCT PRECEDENCE — the target product reference is the primary displayed product. The style reference and companion pieces are supplementary only: never replace, remove, cover, shorten, lengthen or restyle a target piece with an item taken from the style reference or from a companion. If a companion conflicts with a target piece on the same body region or layer, omit that companion and keep the target.";
                PhotoEnglish.Validate(TargetPrecedence);
                cue += TargetPrecedence;
                var companions = pieces.Where(p => p.IsSelectedCompanion).ToArray();
                var companionList = string.Join("; ", companions.Select(p => (string.IsNullOrWhiteSpace(p.WearingRole) ? "item" : p.WearingRole) + " = " + p.Description));
                var positionLock = " COMPANION POSITION LOCK — the selected companion sheet is the only authority for every wearing position it covers (lower body, footwear, bag, socks, headwear, and any layer tied around the waist). If the style reference shows a different garment at a position covered by a companion, omit the style reference's garment; never show the companion in some shots and the reference's own garment at the same position in others. This includes trousers, jeans, cargo pants, shorts, skirts, dresses, shoes, bags and any layer tied around the waist. The style reference's lower-body clothing is not optional styling for this batch.";
                PhotoEnglish.Validate(positionLock);
                cue += positionLock;
                if (companionList.Length > 0)
                {
                    var positionCue = $" SELECTED COMPANION POSITIONS — {companionList}. At every position listed here the style reference supplies no garment evidence at all: not its silhouette, fit, rise, leg width, length, colour, material or layering. The companion sheet is the only clothing authority there in every shot; the style reference may inform pose and the target product only.";
                    PhotoEnglish.Validate(positionCue);
                    cue += positionCue;
                }
                var exclusion = " COMPANION OUTFIT EXCLUSION — the target product plus the selected companion sheet are the complete worn outfit. Do not add any garment or layer that appears only in the style reference, including outerwear, tops, trousers, shorts, skirts, dresses, or a jacket tied around the waist. The style reference supplies pose and overall colour relationships only; at positions covered by the companion sheet it supplies no garment evidence, and it is not a clothing source.";
                PhotoEnglish.Validate(exclusion);
                cue += exclusion;
                if (companions.FirstOrDefault(p => p.WearingRole.Contains("eyewear", StringComparison.OrdinalIgnoreCase)
                    || p.Description.Contains("glasses", StringComparison.OrdinalIgnoreCase)
                    || p.Description.Contains("sunglasses", StringComparison.OrdinalIgnoreCase)) != null)
                {
                    var eyewearVisibility = " SELECTED EYEWEAR VISIBILITY — the selected companion sheet includes eyewear. Unless the identity image already wears eyewear, put that exact pair on the model's face in every shot where the face is visible; never leave the face bare, never substitute another pair, and never show it in only some shots.";
                    PhotoEnglish.Validate(eyewearVisibility);
                    cue += eyewearVisibility;
                }
                var outerTarget = pieces.Any(p => p.IsTarget && (p.WearingRole.Contains("outer", StringComparison.OrdinalIgnoreCase)
                    || p.WearingRole.Equals("upper", StringComparison.OrdinalIgnoreCase)));
                var innerGraphic = companions.FirstOrDefault(p => (p.WearingRole.Contains("inner", StringComparison.OrdinalIgnoreCase)
                        || p.WearingRole.Equals("upper", StringComparison.OrdinalIgnoreCase))
                        && new[] { "graphic", "print", "logo", "lettering" }.Any(word => p.Description.Contains(word, StringComparison.OrdinalIgnoreCase)));
                if (outerTarget && innerGraphic != null)
                {
                    var closureVisibility = " SELECTED INNER-LAYER VISIBILITY — the selected companion sheet includes an inner layer with a visible graphic. Wear the target outer layer open enough to expose that graphic in every shot where the torso is visible; keep the target's own zipper, trim, panels, pockets and hardware exactly as its product reference shows. This is the only allowed closure change and overrides any earlier 'same closures' or 'closure exactly as shown' sentence for this outer layer only; never replace the inner layer or hide it behind a closed outer layer.";
                    PhotoEnglish.Validate(closureVisibility);
                    cue += closureVisibility;
                }
                if (companions.FirstOrDefault(p => p.WearingRole.Contains("bag", StringComparison.OrdinalIgnoreCase)) != null)
                {
                    var bagVisibility = " SELECTED BAG VISIBILITY — the selected bag is part of the outfit: carry it on one shoulder or by the top handle at the side in every shot where the upper body is visible, with its strap and body identifiable, without covering the target product's front or back panels; never omit it, hide it completely or substitute a style-reference bag.";
                    PhotoEnglish.Validate(bagVisibility);
                    cue += bagVisibility;
                }
            }
        }
        // The sheet is cited as @Image plus the index under the same condition as the block above.
        if (companionSheetIndex is { } sheetImage)
        {
            if (pieces.Any(p => p.IsSelectedCompanion))
                cue += " @Image" + sheetImage + " [saved companion product sheet; each panel is one real selected companion product]";
        }
        // The lock needs all five PoseCamera parts non-empty. With TargetGeometryLock and more
        // than one shot, Height and Tilt are dropped from the lock, and each shot's Camera sets
        // them instead. The performance text is added whenever PoseCamera is an object, even if
        // some part is empty.
        if (!inputs.Replicate && Flag(inputs, "PoseCameraLock"))
        {
            var poseCamera = scene["PoseCamera"] as JsonObject;
            if (poseCamera != null)
            {
                var poseParts = new (string Name, string Value)[] { ("Height", PoseCameraText(poseCamera, "Height")), ("Tilt", PoseCameraText(poseCamera, "Tilt")),
                    ("Head", PoseCameraText(poseCamera, "Head")), ("Eyes", PoseCameraText(poseCamera, "Eyes")), ("Shoulders", PoseCameraText(poseCamera, "Shoulders")) };
                if (poseParts.All(static p => p.Value.Length > 0))
                {
                    foreach (var part in poseParts) PhotoEnglish.Validate(part.Value);
                    var cameraAllowsShotVariation = Flag(inputs, "TargetGeometryLock") && inputs.ShotCount > 1;
                    var varying = cameraAllowsShotVariation
                        ? poseParts.Where(static p => p.Name is not ("Height" or "Tilt")).ToArray()
                        : poseParts;
                    var varianceClause = cameraAllowsShotVariation
                        ? "Keep the same camera family and lens character. The reference frame's camera height and tilt are not a lock: each shot's own Camera sets its own height and tilt, the batch must not repeat one camera height in every frame, and at least one shot must be clearly lower or higher than the reference."
                        : "Keep Height and Tilt (the camera itself) identical in every shot.";
                    cue += " POSE CAMERA LOCK — authored from this style's saved pose and expression evidence and from the visible body (not from the redacted head). "
                     + string.Join("; ", varying.Select(static p => p.Name + ": " + p.Value)) + ". "
                     + varianceClause
                     + " Head, Eyes and Shoulders are this style's performance language, not a fixed frame: vary head pitch, gaze and the shoulder line from shot to shot inside that language. At least one shot must turn the face away from the lens — three-quarter, profile or a downward gaze — so the batch never shows the same frontal face in every frame. Each shot's body and gaze must stay consistent with the authored PoseCamera, and no shot may default to a neutral eye-level gaze.";
                }
                cue += " PERFORMANCE LEGIBILITY — the authored Body mechanics and Gaze and expression "
                 + "are this shot's performance authority: reproduce the stated weight leg, hip, shoulder "
                 + "line, hand contact, leg line, mouth, jaw and head angle, not an approximate or generic "
                 + "model stance. When opaque eyewear covers the eyes, the expression must still read "
                 + "through brows, mouth, jaw, cheeks and head angle, and two shots may not differ only "
                 + "behind the lenses: the mouth, jaw or head angle must visibly change between consecutive "
                 + "shots.";
            }
        }
        // Auxiliary bindings are serialized from the inputs and request; empty text adds nothing.
        var auxiliaryInstruction = PhotoAuxiliaryBindings.Serialize(inputs, request);
        if (auxiliaryInstruction.Length > 0) cue += " " + auxiliaryInstruction;
        // Final identity guards: the style-brief guard is added when the style authority label
        // contains "style evidence", and the masked-reference text when the media file name marked
        // a mask.
        if (!inputs.Headless && !inputs.GeneratedIdentity)
        {
            if (styleAuthority.Contains("style evidence", StringComparison.OrdinalIgnoreCase))
                cue += " [Final identity guard for this styled shoot] The output face must be the SAME person as the identity source. Preserve recognizable facial identity, facial structure, eyes, nose, mouth, apparent age, skin tone and ethnicity. Hairstyle, hair length and makeup MUST follow the saved style brief, while the face, age, skin tone and ethnicity must not change and the hair color must remain the identity's original hair color. When the identity image does not show a full body, the body proportions, height and build come from the bound body profile when one is supplied; otherwise from the complete full-body person in the photography/style reference. Never infer the body from any photograph when a body profile is bound, and do not invent a different body. Do not copy, blend or borrow the face, head, age, skin tone or ethnicity of the person in the photography/style reference. Never use the style reference person as the model.";
            if (usesFaceMask) cue += " [Style reference — facial features intentionally masked] The style reference's face may be intentionally masked so its identity cannot become this task's model. Only the facial features are redacted; its head and hair silhouette may stay visible solely as head-size, framing and pose evidence, never as identity, hair color, hairstyle or grooming authority. That is not a missing head or a reason to omit the model's head. The selected identity supplies the complete head, face, head shape, hair color and identity. Hairstyle shape, length, texture, root parting and makeup MUST follow the saved style brief and be applied to the identity face; keep the identity's original hair color. Do not copy, reconstruct or borrow the reference's face, hair, hair color or grooming, and ignore any headwear visible only there. The privacy mask is not a face, expression, garment, headwear or accessory: never render it, and never paint or keep any gray, white or skin-colored oval, patch, blur or blank area over the face. Render the identity's complete face — both eyes, eyebrows, nose, mouth, skin and a natural expression — inside the reference head outline; the mask is redaction, not an occlusion. Use its pose family; take body proportions from the bound body profile when one is supplied, otherwise from the full-body person visible in this reference. where the plan has no locked target product or explicit background plate, its visible silhouette and broader scene may inform the look. Its exact outfit, composition and crop must never override a locked target, saved companion or background plate.";
        }
        // A non-blank CaptureLook is parsed. It reshapes the board contract used as jobText and
        // adds a capture clause to the cue. A blank value leaves the default contract.
        var lookText = Constraint(inputs, "CaptureLook");
        CaptureLook? chosenLook = string.IsNullOrWhiteSpace(lookText) ? null : CaptureLookPolicy.Parse(lookText);
        var jobText = chosenLook.HasValue
            ? CaptureLookPolicy.ApplyBoardRules(ClientLookBoardPrompt.BoardLayoutContract, chosenLook)
            : ClientLookBoardPrompt.BoardLayoutContract;
        if (chosenLook is { } look)
        {
            var captureLook = CaptureLookPolicy.Prompt(look).Trim();
            PhotoEnglish.Validate(captureLook);
            cue += " " + captureLook + " The capture look controls only the device, camera height/perspective, lens character, depth of field, light quality/texture and pose. It never supplies a location. The location, background, floor, walls and environment always come from the style reference plate or the background plate. Keep exactly the environment the plate shows; if the plate is a plain white or seamless surface, keep that plain surface and do not add or substitute another environment. CAPTURE LIGHT PRECEDENCE — the style plate supplies the location, background and baseline light direction; the capture look supplies light quality/texture (softbox/strobe, direct flash, film grain/halation, phone HDR), lens character, focus/depth of field and pose. The capture's photographic signature must remain visible even when the plate is a plain studio or another environment; do not let the plate's even light erase it. CAPTURE DEVICE PRECEDENCE — the capture look decides whether this is a phone or camera photograph. If it says phone, the image must read as a handheld smartphone photograph (slight wide-angle, deep focus, conversational distance, handheld perspective) even when the style photography mentions film or editorial; do not render studio strobe, 85mm compression or a formal catalog pose. A phone capture must show a 2–4° camera roll, a subject 4–8% of the frame width off centre, phone sensor noise and real skin texture; a level, centred, noise-free, retouched result counts as a camera photograph and does not satisfy this capture. If it says camera, do not add phone distortion or a selfie look. The capture never decides the location or background; the plate owns them.";
        }
        // Typed constraints come near the end of the cue, and the clause states that they override
        // the clauses above.
        if (textConstraints.Count > 0)
        {
            var constraintCue = " USER TEXT CONSTRAINT (typed by the user; this is a hard requirement that "
                + "overrides every style-reference, optional-accessory and layering clause above) — "
                + string.Join("; ", textConstraints) + ". Never add, keep or imply the forbidden item or layer; "
                + "if the reference or a style clause shows it, omit it from the outfit. Do not use this "
                + "requirement to change a listed target product, the selected identity, the scene or the camera.";
            PhotoEnglish.Validate(constraintCue);
            cue = cue + " " + constraintCue;
        }
        // roleCoverage is parsed from the scene, returned in the session, and decides below
        // whether the reference exclusions apply.
        var roleCoverage = OutfitRoleCoverageBuilder.Parse(scene);
        var mappedTarget = pieces.FirstOrDefault(piece => piece.IsTarget);
        if (mappedTarget != null)
        {
            var mappedTargetCount = pieces.Count(piece => piece.IsTarget);
            var targetRoleFamily = RoleFamily(mappedTarget.WearingRole ?? "");
            // Visibility locks are added only when the first target's family is upper, lower or
            // full. Example: one jacket target with no garment companion and empty coverage gets
            // the visibility lock and the outer-layer exclusion; two targets with empty coverage
            // get the garment exclusion instead.
            if (targetRoleFamily is "upper" or "lower" or "full")
            {
                // True when any selected companion has a garment role according to IsGarmentRole;
                // that allows an open outer companion over the target.
                var targetedByCompanion = pieces.Any(piece => piece.IsSelectedCompanion && IsGarmentRole(piece.WearingRole));
                var visibilityLock = mappedTargetCount > 1
                    ? " TARGET VISIBILITY LOCK — the user-supplied target set is the complete outfit; its own "
                        + "layer order and closure state from the target images are authoritative. Target pieces "
                        + "may layer over one another only in that order. Reference-only garments must never cover "
                        + "any target piece. The primary target piece (" + mappedTarget.Description + ") must remain "
                        + "identifiable: at least its front panel, neckline, hem or cuffs must stay visible even "
                        + "when another target piece in the set is worn over it."
                        + (targetedByCompanion ? " A selected outer companion may be worn over the target set only "
                            + "when open or unbuttoned and the primary target remains visible." : "")
                    : " TARGET VISIBILITY LOCK — the required target product (" + mappedTarget.Description + ") is the "
                        + "primary displayed product. No reference-only garment may cover it. "
                        + (targetedByCompanion ? "A selected outer companion may be worn over it only when open or "
                            + "unbuttoned, leaving the target's front panel, neckline, hem and cuffs visible." : "No "
                            + "outer layer may be worn over it; the target is the outermost garment in its body region.");
                PhotoEnglish.Validate(visibilityLock);
                cue = cue + " " + visibilityLock;
                if (roleCoverage.Count == 0 && mappedTargetCount == 1 && !targetedByCompanion)
                {
                    var outerExclusion = " REFERENCE OUTER LAYER EXCLUSION — the style or photography reference's "
                        + "outerwear, cardigan, jacket, coat, vest or any other layer over the target is not part "
                        + "of this outfit. Omit it; the target is the outermost layer in its body region. Keep the "
                        + "reference only for pose, environment, light and non-covering accessories.";
                    PhotoEnglish.Validate(outerExclusion);
                    cue = cue + " " + outerExclusion;
                }
                else if (roleCoverage.Count == 0 && mappedTargetCount > 1)
                {
                    var garmentExclusion = " REFERENCE GARMENT EXCLUSION — the target set is the complete outfit. "
                        + "Do not render any clothing garment from the photography reference: its shirt, blouse, "
                        + "cardigan, sweater, jacket, coat, vest, trousers, skirt or dress must not appear over, "
                        + "under, between or beside the target pieces, even partially at the neckline, cuffs or "
                        + "hem. Keep the reference only for pose, framing, camera, environment, light and "
                        + "accessories with no clothing role (shoes, bags, jewellery, props). This overrides any "
                        + "earlier clause that lets the reference's own garments remain as context.";
                    PhotoEnglish.Validate(garmentExclusion);
                    cue = cue + " " + garmentExclusion;
                }
            }
        }
        // The board job lists every piece's description in list order, targets, companions and
        // style-evidence pieces alike.
        jobText += " Board these exact pieces, all worn by the model and each also shown as one matching cutout panel: "
            + string.Join("; ", pieces.Select(p => p.Description)) + ".";
        // With NewOutfitVariant set, the variant seed is named so that different variants author
        // different poses and layouts.
        if (Constraint(inputs, "NewOutfitVariant").Length > 0)
            jobText += " Variant seed " + VariantSeed(inputs) + ": author a different pose family, camera height, subject placement and editorial rhythm from the other variants; do not repeat the same stance or layout.";
        const int sessionVersion = 1;
        var sessionStyleId = inputs.StyleId;
        var identityFingerprint = inputs.IdentitySha256;
        // The brief reads all six geometry entries by index and carries the reference id and the
        // evidence collected from scene objects.
        var brief = new StyleOutfitBrief(new[] { referenceId }, languageGeometry[0], languageGeometry[1], languageGeometry[2], languageGeometry[3], languageGeometry[4], languageGeometry[5], evidence);
        // The plan's primary id is the first target piece; First throws InvalidOperationException
        // when the list has no target piece.
        var plan = new StyleLookPlan(activity, pieces.First(p => p.IsTarget).Id, pieces, Array.Empty<string>());
        var relations = Array.Empty<StyleOutfitRelation>();
        var states = Array.Empty<StyleOutfitState>();
        var workingShots = shots;
        var stateClause = "";
        var coreAssessments = assessments;
        var assembledCue = cue;
        // Relations and states are empty and the state clause is blank. The context carries the
        // environment, activity, scene elements and piece instructions, and a null generated
        // profile is stored as an empty string.
        return new StyleOutfitSession(sessionVersion, sessionStyleId, identityFingerprint, brief, plan,
            relations, states, workingShots, stateClause, null, null, coreAssessments, assembledCue, null,
            inputs.GeneratedIdentity, generatedIdentityEnglish ?? "",
            new StyleOutfitContext(S(scene["Environment"]), activity, sceneElements, instructions),
            jobText, false, roleCoverage);
    }
}
