/*
 * Turns an authored style-outfit session into finished English prompt text for image jobs: a
 * shared block, a board prompt and one prompt per shot, returned as a modified copy of the
 * session. Compile picks one of two paths. The compact photo-reference path rebuilds everything
 * around one reference photograph and the request's bound images, cited as "@Image" plus the
 * binding index. The general path layers a rule-priority line, the authored shared text, auxiliary
 * bindings and piece sentences. Both paths collect clauses in lists through Add, which drops blank
 * clauses and any clause an earlier entry already contains, so clause order decides which copy of
 * repeated wording survives. Each rebuilt shot finally has its piece visibility rewritten so that
 * pieces neither targeted nor shown are marked out of frame.
 */
using System.Text.RegularExpressions;
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>Serializes fixed inputs and one single-turn Codex plan into native image-job text.</summary>
public static class StyleOutfitPromptCompiler
{
    /// <summary>
    /// Alternation of outer-layer nouns, matched case-insensitively against a piece's wearing role
    /// plus description in IsOuterCompanion. Word boundaries keep "fur" from matching inside
    /// "furniture". A role written as "outer_layer" does not match by itself, because the
    /// underscore is a word character and breaks the boundary before "layer".
    /// </summary>
    private const string OuterwearNouns = @"\b(coats?|jackets?|puffers?|parkas?|fur|vests?|gilets?|blazers?|outerwear|outer\s+layer)\b";

    /// <summary>
    /// Entry point. It returns a copy of authored with SharedPromptEnglish, BoardPromptEnglish and
    /// every shot's PromptEnglish filled in. When compactRequest qualifies, the work is handed to
    /// CompileCompactPhotoReference. Otherwise the general prompt is built here. With filterHidden
    /// set, companion piece sentences are cut out of the shared text and re-added per shot only for
    /// pieces that shot does not mark out of frame. Without it, all companion sentences sit once in
    /// the shared block.
    /// </summary>
    public static StyleOutfitSession Compile(
        StyleOutfitInputs inputs,
        StyleOutfitSession authored,
        StyleOutfitAuthorRequest? request = null,
        bool filterHidden = false,
        StyleOutfitAuthorRequest? compactRequest = null)
    {
        // The compact path needs a compact request and no frozen look, plus one of two shapes.
        // Either a replicate job with exactly one reference, one product and one shot, or a
        // non-replicate job whose style id begins with "photo-reference:". It also needs a
        // style-evidence binding in the request. Every other combination falls through to the
        // general path, where compactRequest plays no further part.
        if (compactRequest is not null && inputs.FrozenLook is null)
        {
            if ((inputs.Replicate && inputs.References.Count == 1 && inputs.Products.Count == 1 && inputs.ShotCount == 1)
                || (!inputs.Replicate && inputs.StyleId.StartsWith("photo-reference:", StringComparison.Ordinal)))
            {
                // The native reference + product bindings are the authority.
                if (compactRequest.GenerationMedia.Any(binding => binding.Authority == "style evidence, not identity or target product"))
                    return CompileCompactPhotoReference(inputs, authored, compactRequest);
            }
        }

        // The general path clears CompactPrompt on its working copy, so the returned session is
        // flagged non-compact whatever the authored value was.
        authored = authored with { CompactPrompt = false };
        // Companion sentences come from the authored context. A missing context yields an empty
        // list, which makes the filterHidden removal and the companion appends below do nothing.
        var companions = authored.Context?.PieceInstructions ?? Array.Empty<StyleOutfitPieceInstruction>();
        // Holds the id of every target piece, whatever its wearing family. ApplyShotVisibility
        // keeps the authored visibility of these ids, so no target is forced out of frame by the
        // rewrite at the end of each shot.
        var lowerBodyTargetIds = authored.LookPlan.Pieces.Where(piece => piece.IsTarget).Select(piece => piece.Id).ToHashSet(StringComparer.Ordinal);
        var shared = authored.SharedPromptEnglish;
        // In filterHidden mode each companion sentence is removed from the shared text by exact
        // ordinal match, so AddPieces can place it per shot instead. A companion sentence that the
        // shared text words even slightly differently is not removed and stays in every shot.
        if (filterHidden)
        {
            foreach (var companion in companions)
                if (!string.IsNullOrEmpty(companion.InstructionEnglish))
                    shared = shared.Replace(companion.InstructionEnglish, "", StringComparison.Ordinal);
        }
        // Order matters here. The rule-priority line comes first and the shared text second. Add
        // later refuses any clause already contained in an earlier entry, so repeated wording
        // resolves in favour of these leading entries.
        var sharedParts = new List<string>
        {
            // Records which rule wins when two clauses conflict.
            "RULE PRIORITY (use this order when two rules below conflict): shot crop and framing > identity > locked target product > background plate > outfit continuity > style reference > expression and pose interpretation.",
            shared
        };
        // Auxiliary photo bindings are serialized only when the general-path request is supplied
        // and no look is frozen.
        if (request is not null && inputs.FrozenLook is null)
            Add(sharedParts, PhotoAuxiliaryBindings.Serialize(inputs, request, null));
        // Without filtering, every companion sentence joins the shared block once. With filtering
        // they were stripped above and go into each shot through AddPieces.
        if (!filterHidden)
        {
            foreach (var companion in companions)
                Add(sharedParts, companion.InstructionEnglish);
        }
        // Join drops blank parts and joins with spaces. Dedupe then splits at sentence ends and
        // keeps the first copy of each whitespace-normalised sentence. That catches repeats Add's
        // whole-clause check misses, such as one sentence appearing both inside the authored
        // shared text and inside a longer companion instruction.
        shared = Dedupe(Join(sharedParts));
        // The capture look is read from the "CaptureLook" key of CaptureConstraints. A missing
        // dictionary, a missing key or a blank value leaves capture null, so no shot in this path
        // is treated as a selfie.
        var captureString = inputs.CaptureConstraints is not null && inputs.CaptureConstraints.TryGetValue("CaptureLook", out var captureValue) ? captureValue : null;
        var capture = string.IsNullOrWhiteSpace(captureString) ? (CaptureLook?)null : CaptureLookPolicy.Parse(captureString, null);
        var boardParts = new List<string> { shared };
        // In filterHidden mode the shared text no longer carries the piece sentences, so the board
        // adds them back. Passing a null shot makes IsHidden false for every piece, so all
        // companion sentences are included.
        if (filterHidden) AddPieces(boardParts, authored, null);
        Add(boardParts, authored.BoardLayoutEnglish);
        // Board state sentences follow the layout sentence; a null collection counts as empty.
        foreach (var state in authored.BoardStateInstructions ?? Array.Empty<StyleOutfitStateInstruction>()) Add(boardParts, state.InstructionEnglish);
        return authored with
        {
            SharedPromptEnglish = shared,
            BoardPromptEnglish = Join(boardParts),
            Shots = authored.Shots.Select(shot =>
            {
                // Selfie handling needs a parsed phone-selfie capture look and a non-replicate
                // job.
                var selfie = capture == CaptureLook.PhoneSelfie && !inputs.Replicate;
                // True only for a lower-body or lower-body-to-feet target set on a three-quarter,
                // half-body or upper-body shot, and only when that shot does not follow the
                // reference framing or is authored headless (see ShotIsLowerBodyFrame).
                var lowerCrop = ShotIsLowerBodyFrame(inputs, authored, shot);
                // Positional arguments, in order: selfie, headlessBody false, the lower-half crop
                // only for a lower-body frame, completeLowerBody false, and whether a multi-piece
                // target set needs full body. An empty result means framing is Auto or
                // unrecognised; then neither SHOT FRAME nor FINAL FRAME is written.
                var photoCrop = ShotFrameCrop(shot, selfie, false, lowerCrop ? LowerHalfCropOf(authored) : PhotoEnglish.LowerHalfCrop.None, false, TargetSetNeedsFullBody(authored));
                var promptParts = new List<string>();
                if (photoCrop.Length > 0) Add(promptParts, "SHOT FRAME — " + photoCrop);
                // A lower-body crop has no room for a neck or head.
                if (lowerCrop) Add(promptParts, "LOWER-BODY FRAME — no head or face is in frame: the identity reference supplies skin tone and body proportions only; ignore every face, hair, makeup, gaze, expression and headwear instruction below; render no head, face, hair or neck, and never pull back to include them.");
                if (selfie)
                {
                    Add(promptParts, "SELFIE LOCK — this photograph is taken with the phone itself: one hand holds the phone visibly inside the frame in every shot, at face, chest or waist height, and the phone never covers the eyes, nose, mouth or the target. The face and eyes stay toward the phone and the lens; never turn the back to the camera and never drop the phone. Vary the phone hand and height, the free hand, the torso angle and the camera between shots; do not repeat one selfie stance.");
                    var selfieTake = ShotTake(shot);
                    // The selfie take gets the anti-template sentence only when CaptureConstraints
                    // has "AnchorEdit" equal to "true" after trimming, compared ignoring case. An
                    // empty take is never extended, and Add skips it.
                    if (selfieTake.Length > 0 && inputs.CaptureConstraints is not null
                        && inputs.CaptureConstraints.TryGetValue("AnchorEdit", out var selfieAnchorEdit)
                        && string.Equals(selfieAnchorEdit?.Trim(), "true", StringComparison.OrdinalIgnoreCase))
                        selfieTake += " The anchor/reference stance is not a pose template; render this action, not the anchor's pose.";
                    Add(promptParts, selfieTake);
                }
                // The shared block is appended with the list's own Add, not the deduplicating
                // helper, so it is present in every shot prompt. Every clause added after it is
                // skipped by the helper when the shared block already contains that clause.
                promptParts.Add(shared);
                // In filterHidden mode only piece sentences this shot does not mark out of frame
                // are added. On a lower-body frame, head and neck pieces are dropped as well.
                if (filterHidden) AddPieces(promptParts, authored, shot, dropHeadwear: lowerCrop);
                Add(promptParts, shot.Photography?.InstructionEnglish);
                Add(promptParts, shot.Performance?.InstructionEnglish);
                foreach (var state in shot.StateInstructions ?? Array.Empty<StyleOutfitStateInstruction>()) Add(promptParts, state.InstructionEnglish);
                // FINAL ACTION LOCK needs a non-selfie, non-replicate shot whose performance has a
                // non-blank Action. It restates the authored body, hands and action late in the
                // prompt. On a lower-body frame the gaze text is replaced by a fixed no-face
                // sentence.
                if (!selfie && !inputs.Replicate && shot.Performance is { } finalAction && !string.IsNullOrWhiteSpace(finalAction.Action))
                    Add(promptParts, "FINAL ACTION LOCK — the anchor and photography reference are clothing, identity, background and light evidence only; their pose is not a template. Render exactly this authored action and not the anchor's stance: Body mechanics: " + finalAction.BodyMechanics + " Hand use: " + finalAction.HandUse + (lowerCrop ? " Gaze and expression: No head or face is in frame; no gaze or expression is visible." : " Gaze and expression: " + finalAction.GazeAndExpression) + " Action: " + finalAction.Action + ". Do not reproduce the anchor's body orientation, phone hand, phone height, torso angle, leg line, head angle or camera. The outfit, identity, background, framing, light and lens stay exactly as locked above; this overrides every earlier sentence that preserves the anchor frame or its pose.");
                // FINAL FRAME repeats the crop after every other clause. Its different prefix
                // keeps Add from treating it as a copy of the opening SHOT FRAME.
                if (photoCrop.Length > 0) Add(promptParts, "FINAL FRAME — " + photoCrop);
                // The visible set holds companion piece ids that this shot does not hide and that
                // are not head or neck pieces. Headwear is excluded on every shot here, not only
                // on lower-body frames. So a non-target headwear visibility entry becomes
                // OutOfFrame whenever the shot has a performance.
                var visible = new HashSet<string>((authored.Context?.PieceInstructions ?? Array.Empty<StyleOutfitPieceInstruction>()).Where(instruction => !IsHidden(shot, instruction.PieceId) && !HeadwearPiece(authored, instruction)).Select(instruction => instruction.PieceId), StringComparer.Ordinal);
                // Blank Camera, Pose, Expression and StyleReason fields are back-filled from the
                // photography and performance records. They become empty strings when those
                // records are absent. Visibility is rewritten afterwards.
                return ApplyShotVisibility(shot with { PromptEnglish = Join(promptParts), Camera = string.IsNullOrWhiteSpace(shot.Camera) ? shot.Photography?.InstructionEnglish ?? "" : shot.Camera, Pose = string.IsNullOrWhiteSpace(shot.Pose) ? shot.Performance?.BodyMechanics ?? "" : shot.Pose, Expression = string.IsNullOrWhiteSpace(shot.Expression) ? shot.Performance?.GazeAndExpression ?? "" : shot.Expression, StyleReason = string.IsNullOrWhiteSpace(shot.StyleReason) ? shot.Photography?.StyleAdaptation ?? "" : shot.StyleReason }, lowerBodyTargetIds, visible);
            }).ToArray()
        };
    }

    /// <summary>Serializes one reference photograph and its product into a compact image-edit recipe.</summary>
    private static StyleOutfitSession CompileCompactPhotoReference(
        StyleOutfitInputs inputs,
        StyleOutfitSession authored,
        StyleOutfitAuthorRequest request)
    {
        // Decided from the request alone. With no identity-only or accepted-generated-person
        // binding and no generated identity there is no face source, and every shot is framed
        // body-only.
        var headlessBody = !HasIdentityBinding(request) && !authored.GeneratedIdentity;
        // Unlike the general path, selfie here is a case-insensitive comparison of the raw
        // CaptureLook value with "phone_selfie", without parsing. A replicate job never counts as
        // a selfie.
        var selfie = !inputs.Replicate && string.Equals(inputs.CaptureConstraints?.GetValueOrDefault("CaptureLook"), "phone_selfie", StringComparison.OrdinalIgnoreCase);
        // The first style-evidence binding names the base photograph, e.g. index 2 gives
        // "@Image2". Without one, clauses say "The reference photograph".
        var sourceOutfitBinding = request.GenerationMedia.FirstOrDefault(binding =>
            binding.Authority == "style evidence, not identity or target product");
        var outfitBaseLabel = sourceOutfitBinding is null
            ? "The reference photograph"
            : "@Image" + sourceOutfitBinding.Index;
        // Computed once per compile. It is true only when no explicit background plate is bound
        // and the style-evidence image is classified as a seamless white backdrop. It later
        // rewrites invisible-support wording in ACTION clauses and changes several shared clauses.
        var seamlessBase = SeamlessWhiteBase(request);
        // Replication uses the photo-edit shared block, which also becomes each shot's whole
        // prompt. Reinterpretation uses the photo-reference block with replicate passed as false.
        var shared = inputs.Replicate
            ? BuildCompactPhotoEditShared(inputs, authored, request)
            : BuildCompactPhotoReferenceShared(inputs, authored, request, selfie, false);
        var shotTarget = authored.LookPlan.Pieces.FirstOrDefault(piece => piece.IsTarget);
        var multiTargetPieces = authored.LookPlan.Pieces.Where(piece => piece.IsTarget).ToArray();
        var targetSetComplete = TargetSetNeedsFullBody(authored);
        var targetTopLock = TargetTopLayerClause(shotTarget);
        // Target product ids choose which binding labels the target. When no target has a product
        // id, the set is empty and the first binding with any product id is taken. For example,
        // bindings 1 (style, no product) and 3 (product P9) give "@Image3". With no product
        // binding at all the label is "target".
        var shotTargetProductIds = authored.LookPlan.Pieces
            .Where(piece => piece.IsTarget)
            .Select(piece => piece.ProductId)
            .Where(productId => !string.IsNullOrWhiteSpace(productId))
            .Select(productId => productId!)
            .ToHashSet(StringComparer.Ordinal);
        var shotTargetBinding = request.GenerationMedia.FirstOrDefault(binding =>
            binding.ProductId is { Length: > 0 } productId && (shotTargetProductIds.Count == 0 || shotTargetProductIds.Contains(productId)));
        var shotTargetLabel = shotTargetBinding is null ? "target" : "@Image" + shotTargetBinding.Index;
        // The board prompt is the shared block plus every piece instruction and board state
        // sentence, whatever any shot hides.
        var boardParts = new List<string> { shared };
        foreach (var instruction in authored.Context?.PieceInstructions ?? Array.Empty<StyleOutfitPieceInstruction>())
            Add(boardParts, instruction.InstructionEnglish);
        foreach (var state in authored.BoardStateInstructions ?? Array.Empty<StyleOutfitStateInstruction>())
            Add(boardParts, state.InstructionEnglish);
        var targetPieceIds = authored.LookPlan.Pieces.Where(piece => piece.IsTarget).Select(piece => piece.Id).ToHashSet(StringComparer.Ordinal);
        // Per-image view tags of the target: front, back or side.
        var targetViewTags = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var instruction in authored.Context?.PieceInstructions ?? Array.Empty<StyleOutfitPieceInstruction>())
        {
            if (!targetPieceIds.Contains(instruction.PieceId))
                continue;
            // Only target piece instructions are scanned, ignoring case. A phrase such as "@Image4
            // is the back view" yields view "back" and tag "@Image4". Side views are collected
            // too, though only front and back are read later.
            foreach (System.Text.RegularExpressions.Match viewMatch in System.Text.RegularExpressions.Regex
                .Matches(instruction.InstructionEnglish, @"(@Image\d+)\s+is the\s+(front|back|side)\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            {
                var view = viewMatch.Groups[2].Value.ToLowerInvariant();
                var tag = viewMatch.Groups[1].Value;
                // A tag whose number does not parse, or that matches no binding index in this
                // request, is skipped. View clauses therefore cite only supplied images.
                if (!int.TryParse(tag.AsSpan("@Image".Length), out var tagIndex)
                    || request.GenerationMedia.All(binding => binding.Index != tagIndex))
                    continue;
                // Tags gather per view without duplicates. "@Image4 is the back" in two
                // instructions plus "@Image5 is the back" gives back = [@Image4, @Image5], later
                // written as "@Image4 and @Image5".
                targetViewTags[view] = targetViewTags.TryGetValue(view, out var existing)
                    ? existing.Append(tag).Distinct(StringComparer.Ordinal).ToArray()
                    : [tag];
            }
        }

        // Picks the front or back target view that this shot's facing direction shows.
        string? TargetViewForShot(StyleOutfitShot shot)
        {
            // With no collected views this local function returns null for every shot, and no
            // TARGET VIEW clause is added.
            if (targetViewTags.Count == 0)
                return null;
            // The shot's reference is found by ReferencePhotoId, falling back to the first
            // reference. An empty reference list leaves the path empty, so neither the markers nor
            // the file check can find a face.
            var reference = inputs.References.FirstOrDefault(candidate => string.Equals(candidate.Id, shot.Photography?.ReferencePhotoId, StringComparison.Ordinal))
                ?? inputs.References.FirstOrDefault();
            var path = reference?.Path ?? "";
            // A path containing facemask, headmask or faceblur is treated as a face-bearing photo
            // outright. Otherwise the face locator is asked only for an existing file. If no
            // locator is available or the call throws, the face counts as not visible.
            var faceVisible = path.Contains("facemask", StringComparison.OrdinalIgnoreCase) || path.Contains("headmask", StringComparison.OrdinalIgnoreCase) || path.Contains("faceblur", StringComparison.OrdinalIgnoreCase);
            if (!faceVisible && File.Exists(path))
            {
                var faces = HeadCrop.Faces;
                if (faces is not null)
                    try { faceVisible = faces.Locate(path).Count > 0; } catch { }
            }
            var poseText = shot.Pose + " " + shot.Camera;
            // Back-facing comes from a back, rear or behind view entry for a target piece, or from
            // pose-plus-camera phrases such as "walking away", "back to the camera" or "from
            // behind".
            var backFacing = shot.Views.Any(view => targetPieceIds.Contains(view.PieceId) && (view.View ?? "").Trim().ToLowerInvariant() is "back" or "rear" or "behind")
                || System.Text.RegularExpressions.Regex.IsMatch(poseText, @"\b(walk(?:s|ing)? away|away from (?:the )?(?:camera|lens)|back to (?:the )?(?:camera|lens)|from behind|back[- ]facing|back view)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // A visible face overrides every back-facing cue, so a face-bearing reference always
            // falls into the front branch.
            if (faceVisible) backFacing = false;
            var frontFacing = !backFacing && (faceVisible
                || shot.Views.Any(view => targetPieceIds.Contains(view.PieceId) && (view.View ?? "").Trim().ToLowerInvariant() is "front" or "frontal")
                || System.Text.RegularExpressions.Regex.IsMatch(poseText, @"\b(front|frontal|facing (?:the )?camera|face visible|toward the lens)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant));
            // Each branch returns a clause only when views of that side were tagged. A back-facing
            // shot with only front tags gets no clause, never the front one.
            if (backFacing)
            {
                if (!targetViewTags.TryGetValue("back", out var backTags) || backTags.Length == 0)
                    return null;
                return "TARGET VIEW FOR THIS SHOT — this frame shows the BACK. Use " + string.Join(" and ", backTags) + " only; the back's own seams or plain surface are authoritative, and every front-only detail stays absent. Do not turn the body or mirror the front.";
            }
            if (frontFacing)
            {
                if (!targetViewTags.TryGetValue("front", out var frontTags) || frontTags.Length == 0)
                    return null;
                return "TARGET VIEW FOR THIS SHOT — this frame shows the FRONT. Use " + string.Join(" and ", frontTags) + " only; the front view is the sole authority for every front-only detail. Do not use the back view, do not turn the body, and do not carry a back-only detail onto the front.";
            }
            return null;
        }

        // Shots are rebuilt with their index, which picks a fallback reference and the 1-based
        // fixed-action pose tag.
        var shots = authored.Shots.Select((shot, shotIndex) =>
        {
            // Replication never reaches the per-shot clauses below.
            if (inputs.Replicate)
            {
                // Replication uses the shared block as the whole prompt.
                return WithPrompt(shot, shared);
            }
            var promptParts = new List<string>();
            // Lookup prefers the shot's ReferencePhotoId and otherwise cycles by index: with three
            // references, shot index 4 uses reference 4 % 3 = 1. Math.Max keeps the divisor at
            // least 1 when there are none. ElementAtOrDefault then gives null and an empty path.
            var facingReference = inputs.References.FirstOrDefault(reference => string.Equals(reference.Id, shot.Photography?.ReferencePhotoId, StringComparison.Ordinal))
                ?? inputs.References.ElementAtOrDefault(shotIndex % Math.Max(1, inputs.References.Count));
            var facingPath = facingReference?.Path ?? "";
            // The masked flag depends only on the file-name markers. referenceShowsFace may also
            // come from the face locator, but only the masked flag triggers the redaction clause
            // below.
            var referenceFaceMasked = facingPath.Contains("facemask", StringComparison.OrdinalIgnoreCase) || facingPath.Contains("headmask", StringComparison.OrdinalIgnoreCase) || facingPath.Contains("faceblur", StringComparison.OrdinalIgnoreCase);
            var referenceShowsFace = referenceFaceMasked;
            if (!referenceShowsFace && File.Exists(facingPath))
            {
                var faces = HeadCrop.Faces;
                if (faces is not null)
                    try { referenceShowsFace = faces.Locate(facingPath).Count > 0; } catch { }
            }
            var lowerBodyFrame = ShotIsLowerBodyFrame(inputs, authored, shot);
            // Returns the very same instance unless a lower-body-only target set is re-framed to
            // full body. The reference inequality on the next line detects that re-framing.
            var renderShot = ShotForRendering(inputs, authored, shot);
            var frameReboundOnMaskedBase = !ReferenceEquals(renderShot, shot);
            // Companions are chosen from the re-framed shot. Its full-body framing and cleared
            // visibility keep shoes and lower garments that the original crop would have dropped.
            var shotPieces = ShotCompanionPieces(authored, renderShot, headlessBody, lowerBodyFrame);
            var shotOuterCompanion = shotPieces.Any(IsOuterCompanion);
            var shotBag = shotPieces.Any(IsBagPiece);
            // The outer-layer lead is written for an upper or full-body target whenever no
            // companion in this shot is itself outerwear. Two or more targets get the multi-target
            // variant, keyed to their image tags.
            if (targetTopLock.Length > 0 && !shotOuterCompanion)
                Add(promptParts, multiTargetPieces.Length > 1 ? MultiTargetOuterLayerLead(multiTargetPieces, outfitBaseLabel, request) : OuterLayerLead(shotTarget, shotTargetLabel, outfitBaseLabel));
            // Exactly one REFERENCE FACING clause is chosen, first match winning: headless body,
            // lower-body frame, face-bearing reference, and otherwise a back view.
            if (headlessBody)
                Add(promptParts, "REFERENCE FACING — this shot's reference is a headless crop: no head or face is in frame. Keep the visible body's facing direction exactly as the reference shows it (front, three-quarter or back); render no head, face or neck.");
            else if (lowerBodyFrame)
                Add(promptParts, "REFERENCE FACING — keep the visible body's facing direction exactly as the reference shows it (front, three-quarter or back). LOWER-BODY FRAME — no head or face is in frame: the identity reference supplies skin tone and body proportions only; ignore every face, hair, makeup, gaze, expression and headwear instruction below; render no head, face, hair or neck, and never pull back to include them.");
            else if (referenceShowsFace)
                Add(promptParts, "REFERENCE FACING — this shot's reference photo shows the person's face (the supplied copy is privacy-masked). Keep the subject facing the camera; never turn the back of the head or body to the lens. If the SHOT FRAME/ACTION below says behind/back, treat that as an error and keep the face toward the camera.");
            else Add(promptParts, "REFERENCE FACING — this shot's reference photo has no visible face. Keep the subject turned away from the camera; do not turn the face to the lens. If the SHOT FRAME/ACTION below asks for a frontal face, treat that as an error and keep the back.");
            // The redaction clause needs a marker-masked reference, a shot that is not headless,
            // and an identity binding to paint from. The mask's tag comes from the binding whose
            // path equals the reference path ignoring case; with no such binding it reads "the
            // reference photo".
            if (referenceFaceMasked && !headlessBody && HasIdentityBinding(request))
            {
                var maskedReference = request.GenerationMedia.FirstOrDefault(binding => string.Equals(binding.Path, facingPath, StringComparison.OrdinalIgnoreCase));
                var maskTag = maskedReference is null ? "the reference photo" : "@Image" + maskedReference.Index;
                // The face is painted from the first binding whose authority is exactly "identity
                // only" or starts with "accepted generated person".
                var identityBinding = request.GenerationMedia.First(binding => binding.Authority == "identity only" || (binding.Authority ?? "").StartsWith("accepted generated person", StringComparison.Ordinal));
                var blockDescription = "the grey block over the face in " + maskTag
                    + (lowerBodyFrame
                        ? " is a privacy redaction added by the customer, not part of the photograph and not a phone, screen, card or accessory"
                        : " is a privacy mask added by the customer, not part of the photograph and not a phone, screen, card, mask or accessory");
                Add(promptParts, lowerBodyFrame
                    ? "IF A HEAD APPEARS — this frame has no head and none may be added. But " + blockDescription + ". Never render the block, a blank face or a censor bar. If a head or face is nonetheless visible in the output, erase the block completely and render the face and hair from @Image" + identityBinding.Index + " at that position."
                    : "PRIVACY REDACTION — " + blockDescription + ". Erase it completely and paint the complete face and hair from @Image" + identityBinding.Index + " at the same head position and size. Never render the block, a blank face or a censor bar.");
            }
            Add(promptParts, "REFERENCE ORIENTATION — keep the reference photograph's facing direction, front/back side and camera family. A front-facing reference stays front-facing; a back-facing reference stays back-facing; a top-down selfie stays top-down. The SHOT FRAME and ACTION below may change pose, hands, framing or height inside that same orientation, but must never flip front/back or orbit to the opposite side.");
            // Fires when the camera says top-down or overhead, or the photography text says
            // top-down. It applies only for an upper or full target with no outer companion in the
            // shot.
            if (((shot.Camera ?? "").Contains("top-down", StringComparison.OrdinalIgnoreCase) || (shot.Camera ?? "").Contains("overhead", StringComparison.OrdinalIgnoreCase) || (shot.Photography?.InstructionEnglish ?? "").Contains("top-down", StringComparison.OrdinalIgnoreCase)) && targetTopLock.Length > 0 && !shotOuterCompanion)
                Add(promptParts, "TOP-DOWN SELFIE — the camera is above the head looking down; the visible shoulders, sleeves and hood are the target outer layer, worn exactly as its own image shows it. The reference's printed, fur or textured coat is removed completely in this top-down crop too: no trace of its print, pattern, fur, colour or texture may remain anywhere in the frame, and the reference's own hood or scarf is not the target.");
            Add(promptParts, "SINGLE FRAME — output exactly one photograph from one camera frame. Every supplied image is evidence only: never combine them into a split image, collage, diptych, stacked panel, inset, before/after, contact sheet, labelled comparison board or multiple frames; no captions, numbers, arrows or labels.");
            // completeLowerBody is set only for a re-framed shot. The headless and
            // lower-body-frame flags select the body-only or lower-half crop wording.
            var crop = ShotFrameCrop(renderShot, completeLowerBody: frameReboundOnMaskedBase, headlessBody: headlessBody, lowerHalfCrop: lowerBodyFrame ? LowerHalfCropOf(authored) : PhotoEnglish.LowerHalfCrop.None, targetSetComplete: targetSetComplete);
            if (crop.Length > 0) Add(promptParts, "SHOT FRAME — " + crop);
            // Completeness is skipped for lower-body frames, selfies and headless shots, whose
            // crops cannot show a whole multi-piece set.
            if (targetSetComplete && !lowerBodyFrame && !selfie && !headlessBody)
                Add(promptParts, TargetSetCompletenessClause(multiTargetPieces));
            if (frameReboundOnMaskedBase)
                Add(promptParts, "FRAMING INTENT — the target is a lower-body garment and this photograph must show it complete: waistband, full length and hem, together with the shoes, all inside the frame. The reference photograph supplies the action language and the scene only; where it crops the trousers (a half-body or close crop), widen to the full body instead of copying that crop. Never cut the hem or the shoes.");
            if (selfie)
            {
                Add(promptParts, "SELFIE LOCK — this photograph is taken with the phone itself: one hand holds the phone visibly inside the frame in every shot, at face, chest or waist height, and the phone never covers the eyes, nose, mouth or the target. The face and eyes stay toward the phone and the lens; never turn the back to the camera and never drop the phone. Vary the phone hand and height, the free hand, the torso angle and the camera between shots; do not repeat one selfie stance.");
                Add(promptParts, "SELFIE PHONE — the phone is the camera, not a styling accessory; it is always allowed and must stay visible even when it is not a target or companion.");
            }
            var backgroundTag = BackgroundTagForShot(shot);
            // Pose images are numbered from 1, so shot index 1 looks for an authority beginning
            // "explicit fixed_action_shot_2 authority".
            var poseTag = FixedActionTag(request, shotIndex + 1);
            if (poseTag is not null)
            {
                // A fixed pose image replaces the reference pose entirely.
                Add(promptParts, "POSE REFERENCE LOCK — " + poseTag + " is the sole body-pose authority for this shot. Match its body orientation, stance and weight distribution, arm and hand positions, leg stance and head direction; adapt only the parts visible inside the assigned framing. Ignore its face, hair, garments, shoes, props, background, light and text. This pose overrides the base reference pose and any conflicting body sentence below.");
            }
            // The authored performance is used only when no pose image claims the shot; otherwise
            // Pose text is the fallback. When a pose image exists, no ACTION clause is written at
            // all.
            if (poseTag is null && shot.Performance is { } performance)
            {
                // The authored action may still name the old garment; scrub those nouns.
                var actionScrub = OldGarmentScrub(authored);
                var handful = new List<string>();
                // Each axis is scrubbed, trimmed and given exactly one trailing full stop. "leans
                // on rail.." becomes "Body: leans on rail."
                if (!string.IsNullOrWhiteSpace(performance.BodyMechanics)) handful.Add("Body: " + actionScrub(performance.BodyMechanics).Trim().TrimEnd('.') + ".");
                if (!string.IsNullOrWhiteSpace(performance.HandUse)) handful.Add("Hands: " + actionScrub(performance.HandUse).Trim().TrimEnd('.') + ".");
                if (lowerBodyFrame) handful.Add("Gaze: No head or face is in frame; no gaze or expression is visible.");
                else if (!string.IsNullOrWhiteSpace(performance.GazeAndExpression)) handful.Add("Gaze: " + RedactionFree(actionScrub(performance.GazeAndExpression)).Trim().TrimEnd('.') + ".");
                if (!string.IsNullOrWhiteSpace(performance.Action)) handful.Add("Action: " + actionScrub(performance.Action).Trim().TrimEnd('.') + ".");
                // On a seamless white base the joined action has invisible-support phrases
                // rewritten and gains a no-support sentence, since the backdrop offers nothing to
                // lean or sit on.
                if (handful.Count > 0) Add(promptParts, "ACTION — " + (seamlessBase ? WithoutInvisibleSupport(string.Join(" ", handful)) : string.Join(" ", handful)) + (seamlessBase ? " There is no wall, furniture or prop behind or under the person." : ""));
            }
            else if (poseTag is null && !string.IsNullOrWhiteSpace(shot.Pose))
                Add(promptParts, "ACTION — " + shot.Pose.Trim().TrimEnd('.') + ".");
            // Null when no view tags exist or the facing has no tagged side. Add ignores the null.
            var targetView = TargetViewForShot(shot);
            if (targetView is not null) Add(promptParts, targetView);
            // Uses the same re-framed shot and flags as shotPieces, so the block lists exactly
            // those pieces. An empty block is skipped.
            var pieceBlock = ShotPieceBlock(authored, renderShot, request, headlessBody, lowerBodyFrame);
            if (pieceBlock.Length > 0) Add(promptParts, pieceBlock);
            if (shotBag)
                Add(promptParts, "BAG LOCK — the listed bag replaces every bag the reference person carries in this shot, regardless of type (shoulder bag, tote, crossbody, backpack, handbag); remove the reference bag completely and never show two bags. Exactly one bag is carried in this shot.");
            // REFERENCE OUTFIT wording, first match winning: authored reference items defer to
            // OUTFIT ROLE COVERAGE; multiple targets use role-by-role removal; an upper or full
            // target without an outer companion also strips the reference outer layer; otherwise
            // the reference supplies the whole non-target outfit.
            Add(promptParts, authored.ReferenceItems is { Count: > 0 }
                ? "REFERENCE OUTFIT — " + outfitBaseLabel + " supplies the scene and light. The reference outfit is handled role by role in OUTFIT ROLE COVERAGE; every supplied piece is worn or carried from the first frame, and only the KEEP items listed there remain from " + outfitBaseLabel + "."
                : multiTargetPieces.Length > 1
                    ? MultiTargetReferenceOutfit(outfitBaseLabel)
                    : targetTopLock.Length > 0 && !shotOuterCompanion
                        ? "REFERENCE OUTFIT — " + outfitBaseLabel + " supplies the scene and every non-target garment EXCEPT the torso outer layer: the reference's coat, jacket, fur, puffer or vest over that torso is the old upper-body garment the target replaces; remove it completely and never wear it over the target. Every other non-target garment and accessory the person wears there stays exactly as worn — same item type, colour, material and fit; add nothing that is not worn there; only the target garment is replaced, plus any reference item whose wearing role a listed companion piece takes over. The pieces list names key pieces and never limits the outfit."
                        : "REFERENCE OUTFIT — " + outfitBaseLabel + " is the outfit authority: every non-target garment and accessory the person wears there stays exactly as worn — same item type, colour, material and fit; add nothing that is not worn there; only the target garment is replaced, plus any reference item whose wearing role a listed companion piece takes over. The pieces list names key pieces and never limits the outfit.");
            if (targetTopLock.Length > 0 && !shotOuterCompanion)
                Add(promptParts, targetTopLock);
            // Both locks return null when no qualifying piece exists or its image cannot be
            // tagged, and Add skips null.
            var outerwearLock = OuterwearLock(authored, request);
            if (outerwearLock is not null) Add(promptParts, outerwearLock);
            var lowerBodyLock = LowerBodyLock(authored, request);
            if (lowerBodyLock is not null) Add(promptParts, lowerBodyLock);
            if (lowerBodyFrame)
            {
                // The feet clause names the look's own footwear only when the target set reaches
                // the feet (lower plus footwear). Otherwise it points to the reference pair, or to
                // plain shoes when the reference shows none.
                var handheldLower = LowerHalfCropOf(authored) == PhotoEnglish.LowerHalfCrop.LowerBodyToFeet;
                Add(promptParts, "FEET AND SHOES — this lower-body frame runs down to the feet: both feet and the shoes they wear stay fully inside the frame with a small margin below them; the legs are never cut at the ankle. " + (handheldLower ? "The shoes are the footwear of this look — a footwear target or a selected companion — worn exactly as shown; it takes the place of whatever the person wears on the feet in " + outfitBaseLabel + ", and that reference pair is never shown." : "The shoes are the pair the person wears in " + outfitBaseLabel + " when it shows them; when it does not, the person wears plain shoes that suit this outfit — the one thing this frame adds that " + outfitBaseLabel + " does not show.") + " Never leave the feet bare and never crop the feet away.");
            }
            // These ids become the visible set for ApplyShotVisibility, so any non-target piece
            // left out of shotPieces is marked out of frame.
            var shotPieceIds = shotPieces.Select(piece => piece.Id).ToHashSet(StringComparer.Ordinal);
            // The per-shot clauses are copied and the shared block is appended by the list's own
            // Add, so the shot-specific opening comes first. Each later clause is checked by the
            // helper and dropped when the shared block already contains it.
            var commonShotPart = new List<string>(promptParts) { shared };
            if (backgroundTag is not null) Add(commonShotPart, "BACKGROUND FOR THIS SHOT — " + backgroundTag + " is the environment and light authority for this shot; ignore every other background plate and never blend two plates in one frame.");
            if (lowerBodyFrame) Add(commonShotPart, "EXPRESSION — Not applicable; no head or face in frame.");
            else if (!string.IsNullOrWhiteSpace(shot.Expression)) Add(commonShotPart, "EXPRESSION — " + RedactionFree(shot.Expression).Trim().TrimEnd('.') + ".");
            foreach (var state in shot.StateInstructions ?? Array.Empty<StyleOutfitStateInstruction>())
                Add(commonShotPart, state.InstructionEnglish);
            if (selfie) Add(commonShotPart, "FINAL SELFIE LOCK — this frame must show the phone in one hand; never crop the phone hand out, hide it behind the body, or replace the selfie with a plain portrait.");
            return ApplyShotVisibility(WithPrompt(shot, Join(commonShotPart)), targetPieceIds, shotPieceIds);
        }).ToArray();
        // The compact result carries the shared block, the board prompt and the rebuilt shots, and
        // sets CompactPrompt true.
        return authored with { SharedPromptEnglish = shared, BoardPromptEnglish = Join(boardParts), Shots = shots, CompactPrompt = true };
    }

    /// <summary>
    /// Builds the single shared prompt that replication uses as every shot's whole prompt: an
    /// in-place edit of the base photograph in which only the target region and the face change.
    /// Clauses are gathered in order; NEW PERSON is inserted at the front afterwards. Only one of
    /// the headless, identity-image or generated-profile blocks is written.
    /// </summary>
    private static string BuildCompactPhotoEditShared(StyleOutfitInputs inputs, StyleOutfitSession authored, StyleOutfitAuthorRequest request)
    {
        var targetPieces = authored.LookPlan.Pieces.Where(piece => piece.IsTarget).ToArray();
        var target = targetPieces.FirstOrDefault();
        var targetRole = TargetGarmentLabel(target, targetPieces.Length);
        // Up to six distinct target descriptions, each whitespace-collapsed and cut at 420
        // characters, are joined with "; ". With none, the first target's description, or a
        // generic phrase, cut at 240 characters is used.
        var productTags = targetPieces.Select(piece => Compact(piece.Description, 420).TrimEnd('.', ' '))
            .Where(description => description.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Take(6)
            .ToArray();
        var productText = productTags.Length == 0 ? Compact(target?.Description ?? "the supplied target product", 240).TrimEnd('.', ' ') : string.Join("; ", productTags);
        // Only images bound to target products label the target.
        var targetProductIds = targetPieces.Select(piece => piece.ProductId).Where(productId => !string.IsNullOrWhiteSpace(productId)).Select(productId => productId!).ToHashSet(StringComparer.Ordinal);
        // Product tags are bindings whose product id belongs to a target, or any product binding
        // when no target has a product id. Target ids {P1} with bindings 2:P1 and 5:P3 give
        // "@Image2"; none found gives "the supplied product image".
        var productReferences = request.GenerationMedia.Where(binding => binding.ProductId is { Length: > 0 } productId && (targetProductIds.Count == 0 || targetProductIds.Contains(productId))).Select(binding => "@Image" + binding.Index).Distinct(StringComparer.Ordinal).ToArray();
        var productImageTags = productReferences.Length == 0 ? "the supplied product image" : string.Join(" and ", productReferences);
        var baseBinding = request.GenerationMedia.FirstOrDefault(binding => binding.Authority == "style evidence, not identity or target product");
        var baseImageTag = baseBinding is null ? "the base photograph" : "@Image" + baseBinding.Index;
        var identityBinding = request.GenerationMedia.FirstOrDefault(binding => binding.Authority == "identity only" || (binding.Authority ?? "").StartsWith("accepted generated person", StringComparison.Ordinal));
        var identityTag = identityBinding is null ? null : "@Image" + identityBinding.Index;
        // A plate is any binding whose authority starts with "explicit background", ignoring case.
        // With one present, BASE IMAGE LOCK exempts the background and names the plate.
        var backgroundBinding = request.GenerationMedia.FirstOrDefault(binding => (binding.Authority ?? "").StartsWith("explicit background", StringComparison.OrdinalIgnoreCase));
        var backgroundTag = backgroundBinding is null ? null : "@Image" + backgroundBinding.Index;
        // Same headless rule as the compact caller: no identity binding and no generated identity.
        var headlessBody = !HasIdentityBinding(request) && !authored.GeneratedIdentity;
        var parts = new List<string>
        {
            "PHOTO EDIT — this is a real photograph edit, not a new generation.",
            "BASE IMAGE LOCK — " + baseImageTag + " is the exact base photograph. Preserve its scene, background, camera angle, framing, crop, body pose, body position, hands, legs, head position and every garment, shoe, bag and accessory EXCEPT the target region and the face" + (backgroundTag is null ? "." : ", and the background, which is replaced by " + backgroundTag + ".") + " Do not change the pose, background, crop, perspective or lighting. Do not add or remove any person. Remove any overlaid captions, stickers or watermarks from the base."
        };

        // Inserted at index 0 so it leads ahead of PHOTO EDIT. It fires on the GeneratedIdentity
        // flag or on any non-blank generated identity text.
        if (authored.GeneratedIdentity || !string.IsNullOrWhiteSpace(authored.GeneratedIdentityEnglish))
            parts.Insert(0, "NEW PERSON — the final face, head, hair, skin tone, age and identity come only from the RANDOM IDENTITY profile below, not from the base photograph. A grey, blank or rectangular redaction over the base head is an editing artifact, not a face, mask, helmet, hat, hood, hairstyle or part of the photograph: erase it completely and paint a complete new head and hair over the same area at the same size and position. Never render the redaction rectangle, a blank or grey face, a censor bar or the base person's hair.");
        var maskedReferenceMedia = request.GenerationMedia.FirstOrDefault(binding => binding.Authority == "style evidence, not identity or target product");
        // The seamless-white surface lock needs no plate and a style-evidence image classified
        // seamless white. Otherwise the generic keep-background or plate wording is used.
        if (backgroundTag is null && maskedReferenceMedia is not null && BackgroundPlateClassifier.IsSeamlessWhiteBehindSubject(maskedReferenceMedia.Path))
            Add(parts, "BACKGROUND SURFACE LOCK — the base photograph is one plain seamless white studio backdrop with no floor line, no wall join and no horizon. Keep the entire frame that same flat white behind and below the person; the only grounding is a soft contact shadow directly under the shoes. Never add a floor, street, sidewalk, room, wall, horizon or any new location.");
        else
        Add(parts, backgroundTag is null ? "BACKGROUND SURFACE LOCK — keep the base background exactly as it is. If it is plain white or seamless with no visible location, keep the entire frame plain white; never add a street, sidewalk, storefront, room, floor, wall, horizon or any new location. If it has a location, keep the same location, objects and light." : "BACKGROUND PLATE SURFACE LOCK — if the plate is plain white or seamless with no visible floor line, keep it plain white; never add a street, floor, wall, horizon or location. Otherwise keep the plate's exact surfaces, objects and light.");

        // Only the first shot's camera text is checked. It is copied verbatim as FRAME LOCK when
        // it contains the case-sensitive marker "REPLICATE FRAME".
        var requestedFrame = authored.Shots.FirstOrDefault()?.Camera;
        if (!string.IsNullOrWhiteSpace(requestedFrame) && requestedFrame!.Contains("REPLICATE FRAME", StringComparison.Ordinal))
            Add(parts, "FRAME LOCK — " + requestedFrame);
        // First match wins: headless, identity image, generated profile. Generated identity text
        // without the flag and without an identity binding still counts as headless by the rule
        // above, so such a session gets the headless block.
        if (headlessBody)
        {
            Add(parts, "HEADLESS — the base photograph has no visible head or face. Keep the exact headless crop: the visible body must meet the same top edge as the base, with no empty background band above the neck or shoulders. Remove any visible hair, ears, chin or other head remnant from the base and reconstruct a clean natural neck, shoulders and any garment area they covered. Never add or invent a head, face, hair, gaze, chin or ears, never enlarge the canvas or shrink the subject to make room for a head, and never leave a head-shaped gap, loose hair or hollow neckline.");
        }
        else if (identityTag is not null)
        {
            Add(parts, "IDENTITY — the person's face, hair and skin must match " + identityTag + ": same face shape, eyes, nose, mouth, skin tone, hair colour and hair length. Ignore its clothing, background, head angle and any hat or accessory. Keep the base photograph's head position and head size.");
            Add(parts, "FACE REPLACEMENT — rebuild the face from " + identityTag + ". If the base face is pixelated, mosaic, blurred, masked, covered by a sticker or hidden behind a phone, remove that treatment completely and render a clean, sharp, unobstructed face at the same head position and size. Never reproduce the base photograph's pixelation, mosaic, blur, mask or censor bar.");
            Add(parts, "HAIR REPLACEMENT — the hairstyle, hair colour and hair length come only from " + identityTag + ". Remove the base person's visible hair wherever it differs, including around the face, phone, hat and shoulders, and rebuild it from " + identityTag + ". Never keep a hybrid of the base hair and the identity hair.");
        }
        else if (authored.GeneratedIdentity || !string.IsNullOrWhiteSpace(authored.GeneratedIdentityEnglish))
        {
            var profile = string.IsNullOrWhiteSpace(authored.GeneratedIdentityEnglish) ? inputs.GeneratedIdentityProfile : authored.GeneratedIdentityEnglish;
            Add(parts, profile + " This exact person is the sole appearance authority for the face, hair, skin tone and body. Keep the base photograph's head position and head size.");
            Add(parts, "FACE REPLACEMENT — rebuild the face from the RANDOM IDENTITY profile above. If the base face is pixelated, mosaic, blurred, masked, covered by a sticker or hidden behind a phone, remove that treatment completely and render a clean, sharp, unobstructed face at the same head position and size. Never keep or blend the base person's face; never copy a face from the product or style reference.");
            Add(parts, "HAIR REPLACEMENT — the hairstyle, hair colour and hair length come only from the RANDOM IDENTITY profile above. Remove the base person's visible hair wherever it differs, including around the face, phone, hat and shoulders, and rebuild it from that profile. Never keep a hybrid of the base hair and the profile hair.");
            Add(parts, "A redacted, blank or obscured head area on the base photograph or any supplied image is privacy masking, not a face, hairstyle or headwear. Rebuild that head completely from the RANDOM IDENTITY profile above; never reconstruct the masked source face or its hair.");
        }

        // Joins the role label, product tags and text, the removal sentence and the keep list. An
        // upper-family target says to remove a covering outer layer; other families say to remove
        // or open it.
        Add(parts, "TARGET GARMENT — replace only the " + targetRole + " with the product shown in " + productImageTags + ": " + productText + ". Match its exact colour(s), material, print, seams, hood/collar, cuffs, hem, pockets and length. " + OldGarmentRemoval(target, targetRole) + ". If an old outer layer would cover the product, " + (TargetFamily(target) == "upper" ? "remove it completely" : "remove or open it") + ". Keep every non-target garment exactly as the base photo: " + NonTargetKeepText(targetRole) + ". Do not copy the product into any other item.");

        // Non-bag accessory targets get a same-kind replacement clause against the base image.
        var shotAccessoryPieces = targetPieces.Where(IsAccessoryPiece).ToArray();
        if (shotAccessoryPieces.Length > 0)
            Add(parts, AccessoryLock(shotAccessoryPieces, request, baseImageTag));

        var compactTargetTopLock = TargetTopLayerClause(target);
        if (compactTargetTopLock.Length > 0)
            Add(parts, compactTargetTopLock);
        Add(parts, "CONSTRUCTION FEATURE LOCK — reproduce every structural feature actually named in the target description and its front/back view details; never flatten, remove or replace a named feature with a different construction.");
        // Every piece instruction is appended, not only target ones; Add skips any already
        // contained in an earlier clause.
        foreach (var instruction in authored.Context?.PieceInstructions ?? Array.Empty<StyleOutfitPieceInstruction>())
            Add(parts, instruction.InstructionEnglish);

        if (backgroundTag is not null)
            Add(parts, "BACKGROUND PLATE — " + backgroundTag + " is the environment and light authority; keep the base pose, crop, subject scale and camera, and reproduce the plate's surfaces, objects and light exactly.");
        // These companion and bag clauses depend on plan-wide flags, not on any shot, because
        // replication uses this block unchanged as each shot's prompt.
        if (authored.LookPlan.Pieces.Any(piece => piece.IsSelectedCompanion))
            Add(parts, "COMPANION REPLACEMENT — a selected companion replaces the base item in the same wearing role; keep every other base bag, phone, hat, scarf, shoe and prop exactly as shown. Never show both versions.");
        if (authored.LookPlan.Pieces.Any(piece => !piece.IsTarget && IsBagPiece(piece)))
            Add(parts, "BAG LOCK — a selected companion bag replaces every reference bag in the same carrying role, regardless of bag type (shoulder bag, tote, crossbody, backpack, handbag); remove the reference bag and never show two bags. Exactly one bag is carried.");
        Add(parts, "REALISM — real phone photograph, same grain, exposure, lens character and imperfections as " + baseImageTag + "; real skin texture and natural fabric folds. No beauty filter, no plastic skin, no CGI, no 3D render, no HDR glow, no studio lighting, no extra text or logo.");
        Add(parts, "ANATOMY LOCK — exactly two arms and two hands; five fingers on each hand. A bag, phone or prop is held by one hand; the other hand is empty, in a pocket or resting. Never render a third hand, an extra arm, a detached or floating hand, or two hands emerging from one sleeve.");
        Add(parts, "NEGATIVE — no extra person, no third hand, no extra arm, no duplicate or floating limb, no extra garment, no invented accessory, no added text, no collage, no pixelated or mosaic face, no censor bar, no blurred face.");
        return Join(parts);
    }

    /// <summary>
    /// Classifies a non-target piece for the PIECES IN THIS SHOT list and for support filtering.
    /// The first check that hits wins, in this order: garment or shoe words in the description,
    /// "belt" in the description, role keywords, the element's style function, then environment and
    /// prop roles. Example: role "handheld" with description "woven straw hat" hits no garment
    /// word, no belt and no worn role keyword, so "handheld" makes it Carried.
    /// </summary>
    private static CompactPieceKind CompactPieceKindOf(StyleLookPlanPiece piece, StyleOutfitContext? context)
    {
        // A garment named in the description is worn; a belt is carried.
        var role = (piece.WearingRole ?? "").Trim().ToLowerInvariant();
        var description = (piece.Description ?? "").ToLowerInvariant();
        if (System.Text.RegularExpressions.Regex.IsMatch(description, @"\b(shoes?|boots?|sneakers?|trainers?|loafers?|sandals?|heels?|slippers?|footwear|shirt|tee|t-shirt|top|blouse|sweater|hoodie|jacket|coat|trousers|jeans|pants|shorts|skirt|dress|leggings)\b"))
            return CompactPieceKind.Worn;
        if (description.Contains("belt", StringComparison.Ordinal))
            return CompactPieceKind.Carried;
        // The style function comes from the first context element listing this piece id. With no
        // context or no element it is empty, and the function checks never match.
        var function = context?.Elements.Where(element => element.PieceIds.Contains(piece.Id, StringComparer.Ordinal)).Select(element => element.StyleFunction ?? "").FirstOrDefault() ?? "";
        var functionLower = function.ToLowerInvariant();
        // Role keywords are plain substring tests on the lowercased role, so "outer_layer",
        // "midlayer" and "legwear" all count as worn.
        if (role.Contains("upper", StringComparison.Ordinal) || role.Contains("top", StringComparison.Ordinal) || role.Contains("outer", StringComparison.Ordinal) || role.Contains("inner", StringComparison.Ordinal) || role.Contains("mid", StringComparison.Ordinal)
            || role.Contains("lower", StringComparison.Ordinal) || role.Contains("bottom", StringComparison.Ordinal) || role.Contains("dress", StringComparison.Ordinal) || role.Contains("full", StringComparison.Ordinal)
            || role.Contains("head", StringComparison.Ordinal) || role.Contains("hat", StringComparison.Ordinal) || role.Contains("neck", StringComparison.Ordinal) || role.Contains("scarf", StringComparison.Ordinal)
            || role.Contains("legwear", StringComparison.Ordinal) || role.Contains("leg", StringComparison.Ordinal)
            || role.Contains("footwear", StringComparison.Ordinal) || role.Contains("shoe", StringComparison.Ordinal) || role.Contains("boot", StringComparison.Ordinal) || role.Contains("sock", StringComparison.Ordinal))
            return CompactPieceKind.Worn;
        if (role.Contains("bag", StringComparison.Ordinal) || role.Contains("handheld", StringComparison.Ordinal) || role.Contains("carried", StringComparison.Ordinal) || role.Contains("accessory", StringComparison.Ordinal)
            || role.Contains("jewel", StringComparison.Ordinal) || role.Contains("belt", StringComparison.Ordinal)) return CompactPieceKind.Carried;
        // Function words are consulted only when neither the description nor the role decided.
        // "carried", "held" or "handheld" means carried; "support" or "surface for" means support.
        if (functionLower.Contains("carried", StringComparison.Ordinal) || functionLower.Contains("held", StringComparison.Ordinal) || functionLower.Contains("handheld", StringComparison.Ordinal)) return CompactPieceKind.Carried;
        if (functionLower.Contains("support", StringComparison.Ordinal) || functionLower.Contains("surface for", StringComparison.Ordinal)) return CompactPieceKind.Support;
        if (role.Contains("environment", StringComparison.Ordinal) || role.Contains("ambient", StringComparison.Ordinal) || role.Contains("background", StringComparison.Ordinal)) return CompactPieceKind.Environment;
        if (role.Contains("prop", StringComparison.Ordinal) || role.Contains("furniture", StringComparison.Ordinal) || role.Contains("support", StringComparison.Ordinal) || role.Contains("surface", StringComparison.Ordinal) || role.Contains("seat", StringComparison.Ordinal) || role.Contains("table", StringComparison.Ordinal) || role.Contains("desk", StringComparison.Ordinal)) return CompactPieceKind.Support;
        return CompactPieceKind.Other;
    }

    /// <summary>
    /// Decides whether a footwear or short legwear companion falls below a shot's crop. Full-body
    /// and Auto framing show everything. Footwear roles fall below any other crop. Legwear or sock
    /// roles fall below only when the description mentions ankle or calf, or the role says ankle.
    /// Example: role "legwear" with "knee-high wool socks" stays in a half-body shot.
    /// </summary>
    private static bool IsBelowCropCompanion(string role, string description, PhotoFraming framing)
    {
        if (framing is PhotoFraming.FullBody or PhotoFraming.Auto) return false;
        // Footwear is always below a non-full-body crop; ankle or calf legwear too.
        if (role.Contains("footwear", StringComparison.Ordinal) || role.Contains("shoe", StringComparison.Ordinal)
            || role.Contains("boot", StringComparison.Ordinal) || role.Contains("sandal", StringComparison.Ordinal)) return true;
        return (role.Contains("legwear", StringComparison.Ordinal) || role.Contains("sock", StringComparison.Ordinal) || role.Contains("leg warmer", StringComparison.Ordinal) || role.Contains("legwarmer", StringComparison.Ordinal))
            && (description.Contains("ankle", StringComparison.OrdinalIgnoreCase)
                || description.Contains("calf", StringComparison.OrdinalIgnoreCase)
                || role.Contains("ankle", StringComparison.Ordinal));
    }

    // A lower-body companion is out of frame in an upper-body or close-up crop.
    private static bool IsLowerGarmentBelowUpperCrop(string role, PhotoFraming framing)
    {
        // Only upper-body and close-up crops exclude lower garments. The role test is a substring
        // match, so "pant" also covers "pants".
        if (framing is not (PhotoFraming.UpperBody or PhotoFraming.CloseUp))
            return false;
        return role.Contains("lower", StringComparison.Ordinal) || role.Contains("bottom", StringComparison.Ordinal)
               || role.Contains("skirt", StringComparison.Ordinal) || role.Contains("trouser", StringComparison.Ordinal)
               || role.Contains("pant", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lists the non-target pieces that belong in one shot. The filters run in order. Targets,
    /// blank descriptions and pieces marked out of frame are skipped, and so are environment
    /// pieces. Head or neck pieces drop on headless or lower-body frames. Footwear and short
    /// legwear below the crop drop except on lower-body frames. Lower garments drop from upper-body
    /// and close-up crops. Support pieces stay only when the action names them.
    /// </summary>
    private static IReadOnlyList<StyleLookPlanPiece> ShotCompanionPieces(StyleOutfitSession authored, StyleOutfitShot shot, bool headless, bool lowerBodyFrame = false)
    {
        var framing = shot.Photography?.Framing ?? PhotoFraming.Auto;
        // A support piece joins the frame only when the action puts the person on it.
        var actionText = shot.Performance?.InteractionPieceIds ?? Array.Empty<string>();
        var pieces = new List<StyleLookPlanPiece>();
        foreach (var piece in authored.LookPlan.Pieces)
        {
            if (piece.IsTarget || string.IsNullOrWhiteSpace(piece.Description) || IsHidden(shot, piece.Id)) continue;
            var kind = CompactPieceKindOf(piece, authored.Context);
            if (kind == CompactPieceKind.Environment) continue;
            var pieceRole = (piece.WearingRole ?? "").Trim().ToLowerInvariant();
            // Head or neck detection uses role keywords plus LowerBodyFrameLint.IsWornOnHeadOrNeck
            // applied to the description.
            if ((headless || lowerBodyFrame) && (pieceRole.Contains("head", StringComparison.Ordinal) || pieceRole.Contains("neck", StringComparison.Ordinal) || pieceRole.Contains("hat", StringComparison.Ordinal) || pieceRole.Contains("scarf", StringComparison.Ordinal) || LowerBodyFrameLint.IsWornOnHeadOrNeck(piece.Description))) continue;
            // Lower-body frames skip the below-crop test because their crop runs down to the feet.
            if (!lowerBodyFrame && IsBelowCropCompanion(pieceRole, piece.Description, framing)) continue;
            if (IsLowerGarmentBelowUpperCrop(pieceRole, framing)) continue;
            // The interaction list holds piece ids. A support piece stays only when its id appears
            // there, compared ordinally.
            if (kind == CompactPieceKind.Support && !actionText.Contains(piece.Id, StringComparer.Ordinal)) continue;
            pieces.Add(piece);
        }
        return pieces;
    }

    /// <summary>
    /// Resolves a piece's image tag, trying three keys in order: the product image SHA-256, the
    /// product id, then each evidence photo id against binding SourceId, all compared ignoring
    /// case. Returns null when nothing matches; callers then use a generic phrase or omit the tag.
    /// </summary>
    private static string PieceImageTag(StyleLookPlanPiece piece, StyleOutfitAuthorRequest request)
    {
        var bindings = request.GenerationMedia;
        if (!string.IsNullOrWhiteSpace(piece.ProductImageSha256))
        {
            var byHash = bindings.FirstOrDefault(binding => string.Equals(binding.Sha256, piece.ProductImageSha256, StringComparison.OrdinalIgnoreCase));
            if (byHash is not null) return "@Image" + byHash.Index;
        }
        if (!string.IsNullOrWhiteSpace(piece.ProductId))
        {
            var product = bindings.FirstOrDefault(binding => string.Equals(binding.ProductId, piece.ProductId, StringComparison.OrdinalIgnoreCase));
            if (product is not null) return "@Image" + product.Index;
        }
        foreach (var evidenceId in piece.EvidencePhotoIds ?? Array.Empty<string>())
        {
            var evidence = bindings.FirstOrDefault(candidate => string.Equals(candidate.SourceId, evidenceId, StringComparison.OrdinalIgnoreCase));
            if (evidence is not null) return "@Image" + evidence.Index;
        }
        return null;
    }

    private static string ShotPieceLine(StyleLookPlanPiece piece, StyleOutfitSession authored, StyleOutfitAuthorRequest request)
    {
        // Compiled piece prose first; the raw description is the fallback.
        var compiled = authored.Context?.PieceInstructions.FirstOrDefault(candidate => candidate.PieceId == piece.Id)?.InstructionEnglish;
        var kind = CompactPieceKindOf(piece, authored.Context);
        var category = kind switch { CompactPieceKind.Worn => "WORN", CompactPieceKind.Carried => "CARRIED", CompactPieceKind.Support => "SUPPORT", _ => "PIECE" };
        if (!string.IsNullOrWhiteSpace(compiled)) return category + " — " + compiled.Trim() + (compiled.Trim().EndsWith('.') || compiled.Trim().EndsWith('。') ? "" : ".");
        var tag = PieceImageTag(piece, request);
        var description = piece.Description.Trim().TrimEnd('.');
        return category + " — " + (tag is null ? "" : tag + ": ") + description + ".";
    }

    /// <summary>
    /// Builds the whole PIECES IN THIS SHOT clause, or an empty string when no companion fits the
    /// shot, which Add then skips.
    /// </summary>
    private static string ShotPieceBlock(StyleOutfitSession authored, StyleOutfitShot shot, StyleOutfitAuthorRequest request, bool headless, bool lowerBodyFrame = false)
    {
        var pieces = ShotCompanionPieces(authored, shot, headless, lowerBodyFrame);
        if (pieces.Count == 0) return "";
        var lines = pieces.Select(piece => ShotPieceLine(piece, authored, request)).ToArray();
        // True only with two or more target pieces. It switches the replacement and exclusion
        // wording to mention target pieces.
        var hasTarget = authored.LookPlan.Pieces.Count(piece => piece.IsTarget) > 1;
        var whatToDo = hasTarget ? "a target piece or one of these listed pieces" : "one of these listed pieces";
        var notIncluded = hasTarget ? "Do not render or substitute any supplied candidate accessory, shoe, hat, bag or worn prop that is not a target piece." : "Do not render or substitute any other supplied accessory, shoe, hat, bag or worn prop.";
        return "PIECES IN THIS SHOT — " + string.Join(" ", lines) + " Keep each listed piece's exact colour, material, hardware and shape; a support piece is furniture, not clothing. These pieces are worn exactly as shown. Every other non-target garment or accessory the person wears in the base photograph — except a reference item whose wearing role " + whatToDo + " takes over, which is replaced by that piece and never shown twice — belongs to the subject and stays exactly as worn there: never swap, recolour or drop one, and add nothing else. Fixed furniture, plants and ambient objects are part of the location and stay as the background shows. " + notIncluded;
    }

    // Pins the lower-body layer so the reference person's old bottoms do not survive.
    private static string LowerBodyLock(StyleOutfitSession authored, StyleOutfitAuthorRequest request)
    {
        // Targets the first piece that is a target or has a product id and whose wearing family is
        // lower. Without such a piece, or without an image tag for it, no lock is written.
        var lowerPiece = authored.LookPlan.Pieces.FirstOrDefault(candidate => (candidate.IsTarget || !string.IsNullOrWhiteSpace(candidate.ProductId)) && LocalPhotoPlan.WearingFamily(candidate.WearingRole ?? "") == "lower");
        if (lowerPiece is null) return null;
        var tag = PieceImageTag(lowerPiece, request);
        if (tag is null) return null;
        // Old garment names come from reference items positioned "lower_body", de-duplicated
        // ignoring case. "blue jeans" and "Blue Jeans" give just "blue jeans"; with none the
        // generic "lower-body garment" is used.
        var lowerReferenceItems = authored.ReferenceItems?.Where(item => item.Position == "lower_body").Select(item => item.Name).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? Array.Empty<string>();
        var oldGarments = lowerReferenceItems.Length == 0 ? "lower-body garment" : string.Join(", ", lowerReferenceItems);
        return "LOWER-BODY LOCK — " + tag + " (" + lowerPiece.Description.Trim().TrimEnd('.') + ") is the only lower-body garment in this shot; nothing of the reference's " + oldGarments + " is worn or visible, not even partly under the coat or at the frame edge — no jeans, no denim and no long trousers from the reference — and never copy the reference garment's colour, print, material or construction into " + tag + ".";
    }

    // A coordinated set needs a whole-body frame only when one of its targets is lower-body or footwear.
    private static bool TargetSetNeedsFullBody(StyleOutfitSession authored)
    {
        // A single target never needs full body. Two or more do when any is lower or footwear: an
        // upper plus a lower target returns true, an upper plus an accessory returns false.
        var targetPieces = authored.LookPlan.Pieces.Where(piece => piece.IsTarget).ToArray();
        if (targetPieces.Length <= 1) return false;
        return targetPieces.Any(piece => LocalPhotoPlan.WearingFamily(piece.WearingRole ?? "") is "lower" or "footwear");
    }

    /// <summary>
    /// Lists each target as a short name plus a placement. The name is the description up to its
    /// first comma: "Black wool coat, double-breasted." with an upper-family role reads "Black wool
    /// coat on the torso". Head-like role words are checked before the family, so a role containing
    /// "cap" reads "on the head".
    /// </summary>
    private static string TargetSetCompletenessClause(IReadOnlyList<StyleLookPlanPiece> pieces)
    {
        var segments = new List<string>();
        foreach (var piece in pieces)
        {
            var name = piece.Description.Trim().TrimEnd('.');
            var commaIndex = name.IndexOf(',');
            if (commaIndex > 0) name = name.Substring(0, commaIndex).Trim();
            var role = (piece.WearingRole ?? "").Trim().ToLowerInvariant();
            string carried;
            if (role.Contains("head") || role.Contains("hat") || role.Contains("cap") || role.Contains("beanie") || role.Contains("beret")) carried = "on the head";
            else carried = LocalPhotoPlan.WearingFamily(piece.WearingRole ?? "") switch
            {
                "upper" => "on the torso",
                "lower" => "on the legs",
                "footwear" => "on both feet",
                "headwear" => "on the head",
                "bag" => "carried",
                "accessory" => "worn",
                _ => "in its own place",
            };
            segments.Add(name + " " + carried);
        }
        return "TARGET SET COMPLETENESS — this frame shows the complete target set: " + string.Join(", ", segments) + "; every target piece is visible and worn in its own place, fully inside the frame.";
    }

    /// <summary>
    /// Locks an upper-family piece that counts as outerwear, by how it is worn or by its nouns, as
    /// the worn outer layer. It must be a target or carry a product id; no such piece, or no tag,
    /// returns null.
    /// </summary>
    private static string OuterwearLock(StyleOutfitSession authored, StyleOutfitAuthorRequest request)
    {
        var outerPiece = authored.LookPlan.Pieces.FirstOrDefault(candidate => (candidate.IsTarget || !string.IsNullOrWhiteSpace(candidate.ProductId)) && TargetFamily(candidate) == "upper" && (TargetIsOuterwear(candidate) || IsOuterCompanion(candidate)));
        if (outerPiece is null) return null;
        var tag = PieceImageTag(outerPiece, request);
        if (tag is null) return null;
        return "OUTERWEAR LOCK — " + tag + " (" + outerPiece.Description.Trim().TrimEnd('.') + ") is the outer layer worn over the inner top in this shot; the inner top never replaces it and the torso is never shown with the inner top alone — the jacket stays on from the first frame, never carried, tied around the waist, left as a second layer or removed for comfort or heat.";
    }

    /// <summary>
    /// Rewrites only the performance visibility list. Entries for targets or visible ids keep their
    /// state; every other entry becomes OutOfFrame. Example: targets {t1} and visible {c2} with
    /// entries t1, c2 and c3 all Visible leaves c3 OutOfFrame. A shot without a performance is
    /// returned as is.
    /// </summary>
    private static StyleOutfitShot ApplyShotVisibility(StyleOutfitShot shot, HashSet<string> targetIds, HashSet<string> visibleIds)
    {
        if (shot.Performance is null) return shot;
        var visibility = shot.Performance.Visibility.Select(entry => entry with { Visibility = targetIds.Contains(entry.PieceId) || visibleIds.Contains(entry.PieceId) ? entry.Visibility : StyleOutfitVisibility.OutOfFrame }).ToArray();
        return shot with { Performance = shot.Performance with { Visibility = visibility } };
    }

    private static bool SeamlessWhiteBase(StyleOutfitAuthorRequest request)
    {
        // An explicit background plate overrides the base location entirely.
        if (request.GenerationMedia.Any(binding => (binding.Authority ?? "").StartsWith("explicit background", StringComparison.OrdinalIgnoreCase))) return false;
        // Only the first style-evidence binding's path is classified. With no such binding there
        // is no seamless base.
        var target = request.GenerationMedia.FirstOrDefault(binding => binding.Authority == "style evidence, not identity or target product");
        return target is not null && BackgroundPlateClassifier.IsSeamlessWhiteBehindSubject(target.Path);
    }

    /// <summary>
    /// On a seamless white studio base nothing in the frame can hold the body, so an
    /// invisible wall or seat in the action becomes "with no visible support".
    /// </summary>
    private static string WithoutInvisibleSupport(string action) => InvisibleSupport.Replace(action, "with no visible support");

    /// <summary>
    /// Builds the shared reinterpretation prompt for the compact photo-reference path. Fixed
    /// opening clauses set mode, vibe, shot change, orientation and rule priority. A REFERENCES
    /// line per binding follows, then target, view, identity, background, realism, camera and
    /// anatomy clauses. In replicate mode the orientation and composition entries are empty
    /// strings, which Join drops.
    /// </summary>
    private static string BuildCompactPhotoReferenceShared(StyleOutfitInputs inputs, StyleOutfitSession authored, StyleOutfitAuthorRequest request, bool selfie, bool replicate)
    {
        // When every shot is a lower-body frame no head is rendered at all.
        var headlessBody = authored.Shots.Count > 0
            && authored.Shots.All(shot => ShotIsLowerBodyFrame(inputs, authored, shot));
        var targetPieces = authored.LookPlan.Pieces.Where(piece => piece.IsTarget).ToArray();
        var target = targetPieces.FirstOrDefault();
        var targetRole = TargetGarmentLabel(target, targetPieces.Length);
        var targetFamily = TargetFamily(target);
        // The note is appended to the style-evidence base line, so only an upper-family target
        // tells the model to treat a reference coat as the replaced garment.
        var upperTargetFraming = targetFamily == "upper"
            ? " An upper-body target covers the torso role even when the reference item is a coat, jacket, fur, puffer or vest: replace that outer layer with the target, never keep it as a second layer."
            : "";
        var hasOuterCompanion = authored.LookPlan.Pieces.Any(piece => !piece.IsTarget && IsOuterCompanion(piece));
        // Promotion applies to upper or full targets when no companion is outerwear. "worn as
        // inner layer" becomes "worn as outermost visible top layer".
        var promoteOutermost = targetFamily is "upper" or "full" && !hasOuterCompanion;
        var productTags = targetPieces.Select(piece => Compact(piece.Description, 420).TrimEnd('.', ' '))
            .Where(description => description.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Take(6)
            .ToArray();
        var productText = productTags.Length == 0 ? Compact(target?.Description ?? "the supplied target product", 240).TrimEnd('.', ' ') : string.Join("; ", productTags);
        if (promoteOutermost)
            productText = PromoteTargetToOutermost(productText);
        var targetProductIds = targetPieces.Select(piece => piece.ProductId).Where(productId => !string.IsNullOrWhiteSpace(productId)).Select(productId => productId!).ToHashSet(StringComparer.Ordinal);
        var evidenceReferences = request.GenerationMedia.Where(binding => binding.Authority == "style evidence, not identity or target product").Select(binding => "@Image" + binding.Index).ToArray();
        var backgroundReferences = request.GenerationMedia.Where(binding => (binding.Authority ?? "").StartsWith("explicit background", StringComparison.OrdinalIgnoreCase)).Select(binding => "@Image" + binding.Index).ToArray();
        var styleReference = evidenceReferences.FirstOrDefault() ?? "the photography reference";
        var place = Compact(authored.Context?.Environment ?? "", 140);
        var backgroundIsPlate = backgroundReferences.Length > 0;
        var seamlessBase = SeamlessWhiteBase(request);
        // The profile is the authored generated-identity text, or the input profile when that is
        // blank. Without any generated identity it is empty. Only a "FEMALE" or "MALE" result from
        // GenderFromEnglish produces a gender lock.
        var identityProfile = authored.GeneratedIdentity || !string.IsNullOrWhiteSpace(authored.GeneratedIdentityEnglish)
            ? (string.IsNullOrWhiteSpace(authored.GeneratedIdentityEnglish) ? inputs.GeneratedIdentityProfile : authored.GeneratedIdentityEnglish)!.Trim()
            : "";
        var gender = RandomModelProfile.GenderFromEnglish(identityProfile);
        var genderLock = gender switch
        {
            "FEMALE" => "GENDER LOCK — adult WOMAN: female face, hair, body and presentation in every shot; never render a man, even when the product is unisex or the reference model is masked.",
            "MALE" => "GENDER LOCK — adult MAN: male face, hair, body and presentation in every shot; never render a woman, even when the product is unisex or the reference model is masked.",
            _ => "",
        };
        // For batches of more than one shot, CHANGE THE SHOT demands a change of gross body
        // support in at least one shot; a single shot keeps the authored support.
        var parts = new List<string>
        {
            replicate
                ? "PHOTO REPLICATION — " + styleReference + " is the reference photograph to reproduce, not a new composition. Keep its exact body pose, body orientation, hand placement, camera position, height, angle, lens, crop, framing, background, light and colour grade. Do not redesign or vary the pose."
                : "PHOTO REINTERPRETATION — " + styleReference + " is a real reference photograph, not a pixel-lock. Create a NEW photograph that is clearly similar in scene type, palette and mood, but NOT identical. Reinterpret only camera angle, pose, expression and framing; the set, fixed furniture and the complete non-target outfit (every garment, shoe and accessory the person wears, except items replaced by the target or by a listed companion piece) are continuity items, not creative variation. Copy their exact colour, material, hardware and shape from " + styleReference + ".",
            backgroundIsPlate ? "KEEP THE VIBE — keep " + styleReference + "'s overall colour grade, lens character and phone-photo feel; the explicit background plate owns the location and light."
                : (seamlessBase ? "KEEP THE VIBE — the location is a plain seamless white studio backdrop: no wall, no floor line and no architecture; keep " + styleReference + "'s colour grade and lens character." : "KEEP THE VIBE — keep the same kind of real location" + (place.Length == 0 ? "" : " (" + place + ")") + " and architecture as " + styleReference + ", and the same overall colour grade, lens character and phone-photo feel."),
            replicate
                ? "REPLICATION LOCK — reproduce " + styleReference + " exactly: same pose, weight distribution, leg line, arm and hand positions, phone and carried items, camera height, distance, angle, subject scale and crop. Only the target garment and same-role companions change; never change the support, stance or camera to make a new photograph."
                : "CHANGE THE SHOT — " + (selfie ? "This is a phone selfie: one hand must hold the phone visibly inside the frame; never drop the phone, hide it behind the body, or turn the shot into a plain portrait. " : "") + "do not copy " + styleReference + "'s exact body pose, hand position, crop, camera angle or composition. The body pose must be clearly different. " + (inputs.ShotCount > 1 ? "At least one shot in this batch must change the gross body support — standing to seated, leaning, walking or crouching — not only hands, head or camera; " : "Keep the authored body support unless the action explicitly changes it; do not invent a seated, lying or crouching pose just to differ from the reference; ") + (backgroundIsPlate ? "keep the assigned background plate's location recognisably the same, but do not reproduce its exact layout or crop." : (seamlessBase ? "keep the same seamless white backdrop exactly — no wall, no floor line, no new objects; only the pose, camera height and crop change. A leaning or seated pose is performed with no visible support: there is nothing behind or under the person to lean on or sit on." : "keep the background recognisably the same place, but do not reproduce its exact layout or crop.")),
            replicate ? "" : "ORIENTATION LOCK — keep the reference's subject-to-camera facing direction and front/back orientation. A front-facing reference must not become a back view, and a back-facing reference must not become a front view; never orbit the camera to the opposite side just to make the shot different. Keep the reference's camera family and height too: a top-down selfie stays a top-down phone shot, an eye-level frame stays eye-level, a low-angle frame stays low-angle; vary framing and pose inside that same family. Change weight, hands, leg line, torso and camera height/angle inside that same facing direction.",
            replicate ? "RULE PRIORITY — shot crop/framing > target product visibility > identity > pose and camera replication > background > outfit continuity > photography reference." : "RULE PRIORITY — shot crop/framing > action and body support > target product visibility > identity > background > outfit continuity > photography reference.",
            replicate ? "" : "COMPOSITION OVERRIDE — the reference is evidence only. When it is full-body but the per-shot SHOT FRAME is three-quarter or half-body, obey SHOT FRAME and never expand the frame to show out-of-crop companions, shoes, legs or floor.",
            "REFERENCES (strict):"
        };
        if (authored.GeneratedIdentity || !string.IsNullOrWhiteSpace(authored.GeneratedIdentityEnglish))
        {
            // Every bound image index is listed once, so the sentence covers identity, product and
            // reference images alike.
            var prohibitedReferences = request.GenerationMedia.Select(binding => "@Image" + binding.Index).Distinct(StringComparer.Ordinal).ToArray();
            // Up to four images are named, e.g. "@Image1, @Image2, @Image3 may show a source
            // model". Zero or five or more get a general sentence.
            var prohibitedText = prohibitedReferences.Length switch
            {
                0 => "Any supplied product or reference image may show a source model",
                <= 4 => string.Join(", ", prohibitedReferences) + " may show a source model",
                _ => "Every supplied product and reference image may show a source model",
            };
            parts.Insert(0, "NEW PERSON — " + (identityProfile.Length == 0 ? "" : identityProfile + " ") + "This is a newly generated person, not an edit of any supplied photograph. The final face, head, hair, skin tone, age, body and identity come only from that RANDOM IDENTITY profile. " + (genderLock.Length == 0 ? "" : genderLock + " ") + prohibitedText + "; that model is never this photograph's person. A grey, blank or rectangular redaction over any head is an editing artifact, not a face, mask, helmet, hat, hood, hairstyle or part of the scene: erase it completely and paint a complete new head and hair; the head position, gaze and crop come from this shot's SHOT FRAME and ACTION, not from the reference. Never render the redaction rectangle, a blank or grey face, a censor bar or the source model's hair.");
        }

        string? identityTag = null, hairReference = null;
        var targetProductTags = new List<string>();
        var evidenceCount = 0;
        // Each binding adds one REFERENCES line, dispatched in a fixed order: identity, companion
        // sheet, product id, style evidence, explicit background, grooming, fixed-action pose,
        // then a generic echo. A product id therefore outranks evidence, background, grooming and
        // pose authorities.
        foreach (var binding in request.GenerationMedia)
        {
            var tag = "@Image" + binding.Index;
            var authority = (binding.Authority ?? "").ToLowerInvariant();
            // The first identity binding becomes identityTag for IDENTITY LOCK. This method's
            // headless flag comes from all shots being lower-body frames, not from missing
            // identity bindings as in the caller.
            if (authority == "identity only" || authority.StartsWith("accepted generated person", StringComparison.Ordinal))
            {
                identityTag ??= tag;
                Add(parts, headlessBody
                    ? "- " + tag + ": body reference only. Use its skin tone and visible body proportions; its face, hair, clothing, background and pose are not used because no head or face is in frame."
                    : "- " + tag + ": identity only. Same face, skin tone and hair colour; ignore clothing, background and head angle. Do not copy its crop scale. Never copy its hat or any headwear: they are clothing, not identity, and are not worn in this shot unless the pieces list names them.");
                continue;
            }
            if (binding.Authority == "saved companion product sheet; each panel is one real selected companion product")
            {
                Add(parts, "- " + tag + ": selected outfit companion sheet. Each panel is one real selected companion; keep its colour and shape."); continue;
            }
            if (binding.ProductId is { Length: > 0 } bindingProductId)
            {
                var matchingPiece = authored.LookPlan.Pieces.FirstOrDefault(candidate => candidate.ProductId == bindingProductId);
                // A product binding is the target when its id is among the target ids, or when the
                // first plan piece with that id is a target. Its tag is collected for the TARGET
                // GARMENT clause.
                var isTheTargetProduct = targetProductIds.Contains(bindingProductId) || (matchingPiece?.IsTarget ?? false);
                if (isTheTargetProduct) targetProductTags.Add(tag);
                var pieceDescription = !string.IsNullOrWhiteSpace(matchingPiece?.Description) ? Compact(matchingPiece!.Description, 220).TrimEnd('.', ' ') : "the supplied product";
                Add(parts, isTheTargetProduct ? "- " + tag + ": target product only. Use the locked target contract below; keep colour, construction and hardware exactly." + (authored.GeneratedIdentity ? " Its visible source model is not this photograph's person: never use its face, head, hair, skin tone, age or body as identity. Any grey or blank redaction over its head is an editing artifact; replace that entire head and hair with the RANDOM IDENTITY profile." : "") : "- " + tag + ": selected companion product only — " + pieceDescription + ". Keep colour, construction and hardware exactly.");
                continue;
            }
            if (binding.Authority == "style evidence, not identity or target product")
            {
                evidenceCount++;
                // Only the first style-evidence image is the scene base; later ones may supply
                // only scene and light continuity.
                if (evidenceCount == 1)
                {
                    Add(parts, replicate
                        ? "- " + tag + ": scene/style and replication base — its location, fixed furniture, architecture, plants, ambient objects, animals and every visible non-target item are part of the look. Its person's pose, body orientation, hand placement, crop, camera and composition ARE the replication authority; its face, hair and expression are not identity. Keep its hat, bag, scarf, shoes, bottle, carried props, phone and ambient animals unless a target piece or selected companion covers the same wearing role; then replace that item and never show both. Never remove a visible reference item merely because it is not a target/companion, and never invent a new one." + upperTargetFraming
                        : "- " + tag + ": scene/style base — its location, fixed furniture, architecture, plants, ambient objects, animals and every visible non-target item are part of the look. Its person's face, hair, pose, expression and text are not. " + (authored.GeneratedIdentity ? "Any grey or blank redaction over its head is an editing artifact, not a face or hairstyle; erase it and paint the RANDOM IDENTITY head over that area. " : "") + (headlessBody ? "Keep its bag, shoes, bottle, carried props and ambient animals unless a target piece or selected companion covers the same wearing role; then replace that item and never show both. Anything worn on the head or neck is out of frame with the head: never render it. Never remove a visible reference item merely because it is not a target/companion, and never invent a new one." : "Keep its hat, bag, scarf, shoes, bottle, carried props and ambient animals unless a target piece or selected companion covers the same wearing role; then replace that item and never show both. Never remove a visible reference item merely because it is not a target/companion, and never invent a new one.") + upperTargetFraming);
                }
                else
                {
                    Add(parts, "- " + tag + ": additional style reference from the same group — use it only for scene and light continuity; do not copy its pose, face, garment, crop or text.");
                }
                continue;
            }
            if (authority.StartsWith("explicit background", StringComparison.Ordinal))
            {
                Add(parts, "- " + tag + ": background only. Use it only for the shot assigned by the per-shot BACKGROUND FOR THIS SHOT clause; reproduce its surfaces and light exactly; no added props or text.");
                continue;
            }
            if (authority.StartsWith("explicit grooming", StringComparison.Ordinal))
            {
                // A grooming reference is unusable when no head is in frame.
                if (headlessBody)
                {
                    Add(parts, "- " + tag + ": not used in these shots — there is no head, face or hair in frame; ignore this reference.");
                    continue;
                }
                // The first grooming image supplies hair and makeup wording in IDENTITY LOCK.
                hairReference ??= tag;
                Add(parts, "- " + tag + ": grooming only — apply its hairstyle and makeup; it is not a face or identity source.");
                continue;
            }
            if (authority.StartsWith("explicit fixed_action_shot_", StringComparison.Ordinal))
            {
                // The shot number is the text after the marker up to the first space: "explicit
                // fixed_action_shot_3 authority" yields "3".
                var shotOrdinal = authority["explicit fixed_action_shot_".Length..].Split(' ')[0];
                Add(parts, "- " + tag + ": pose reference for shot " + shotOrdinal + " only; it supplies body pose, not face, garments, background or light.");
                continue;
            }
            // Any other authority is echoed verbatim after "explicit".
            Add(parts, "- " + tag + ": explicit " + binding.Authority + " only.");
        }
        var pieceProductTag = targetProductTags.Count > 0 ? string.Join(" and ", targetProductTags.Distinct(StringComparer.Ordinal)) : "the supplied product image";
        var lockTargets = authored.LookPlan.Pieces.Where(piece => piece.IsTarget).ToArray();
        // Role coverage replaces the TARGET GARMENT and OLD GARMENT text whenever the session has
        // reference items. Its rendered clauses are added in order against the style reference.
        var coverage = authored.ReferenceItems is { Count: > 0 }
            ? OutfitRoleCoverageBuilder.Build(SuppliedPiecesForCoverage(authored, request), authored.ReferenceItems)
            : null;
        if (coverage is not null)
            foreach (var clause in OutfitRoleCoverageBuilder.Render(coverage, styleReference))
                Add(parts, clause);
        else
        {
            // Without reference items, a single target gets TARGET GARMENT plus a family-keyed OLD
            // GARMENT clause, and several targets get role-mapped versions. An unknown family
            // gives an empty OLD GARMENT, which Add skips. The accessory lock is left out on
            // headless sessions.
            Add(parts, lockTargets.Length > 1
                ? MultiTargetGarmentText(lockTargets, productText, styleReference, request, replicate)
                : "TARGET GARMENT — replace only the " + targetRole + " with the product shown in " + pieceProductTag + ": " + productText + ". Match its exact colour, material, seams, collar, cuffs, hem, pockets and length. " + OldGarmentRemoval(target, targetRole) + ". Keep the " + NonTargetKeepText(targetRole) + " from " + styleReference + " unless a target piece or selected companion covers the same wearing role; if one does, replace that reference item and never show both. Never drop a visible reference item merely because it has no target counterpart; " + (replicate ? "keep its exact pose, hand and support relationship from the reference." : "their position may change with the new pose. Pieces below the assigned SHOT FRAME crop stay out of frame; the crop wins over complete-outfit display.") + " Do not invent a new bag, strap, belt, jewellery, hat or other prop.");
            var shotAccessoryPieces = lockTargets.Where(IsAccessoryPiece).ToArray();
            if (shotAccessoryPieces.Length > 0 && !headlessBody)
                Add(parts, AccessoryLock(shotAccessoryPieces, request, styleReference));
            Add(parts, lockTargets.Length > 1
                ? MultiTargetOldGarmentsClause(lockTargets, styleReference, request)
                : OldGarmentClause(target, styleReference, pieceProductTag));
        }
        Add(parts, "TARGET CROP — the target contract's 'never cropped' forbids replacing or hiding the product; it does not override the per-shot SHOT FRAME. Crop the frame as requested and keep the visible portion of the target exact.");
        Add(parts, "TARGET VIEW — with front and back target views, a back-facing frame uses the back view and must not show the front print; a front-facing frame uses the front view. Never mirror a print or closure to the other side. When the target description mentions a front chest print, that print stays on the front view only; the back view is plain and must remain plain even if the pose turns away.");
        Add(parts, "CONSTRUCTION FEATURE LOCK — reproduce every structural feature actually named in the target description and its front/back view details; never flatten, remove or replace a named feature with a different construction.");
        // Target view coverage and geometry sentences from the compiled piece instructions.
        var targetPieceIds = lockTargets.Select(piece => piece.Id).ToHashSet(StringComparer.Ordinal);
        // Of the target piece instructions, only those carrying view-coverage, front-only,
        // back-only or target-geometry markers are repeated, promoted to outermost-top wording
        // when applicable. Add drops any already present.
        foreach (var instruction in authored.Context?.PieceInstructions ?? Array.Empty<StyleOutfitPieceInstruction>())
            if (targetPieceIds.Contains(instruction.PieceId))
                if (instruction.InstructionEnglish.Contains("VIEW COVERAGE LOCK", StringComparison.Ordinal)
                    || instruction.InstructionEnglish.Contains("FRONT-ONLY DETAILS", StringComparison.Ordinal)
                    || instruction.InstructionEnglish.Contains("BACK-ONLY DETAILS", StringComparison.Ordinal)
                    || instruction.InstructionEnglish.Contains("Target geometry:", StringComparison.Ordinal))
                    Add(parts, promoteOutermost ? PromoteTargetToOutermost(instruction.InstructionEnglish) : instruction.InstructionEnglish);
        // An identity image wins over a generated profile. With neither, no identity lock is
        // written.
        if (identityTag is not null)
            Add(parts, headlessBody
                ? "IDENTITY LOCK — skin tone and body proportions only from " + identityTag + "; no head, face, hair or makeup is rendered in these shots; copy nothing else from " + styleReference + "."
                : "IDENTITY LOCK — same face as " + identityTag + "; "
                  + (hairReference is null ? "keep natural hair and makeup from that image" : "hair and makeup from " + hairReference)
                  + "; ignore its clothing, hat, background and head angle"
                  + "; do not copy the face or hair of the person in " + styleReference + "; no beauty filter, face slimming or eye enlargement.");
        else if (authored.GeneratedIdentity || !string.IsNullOrWhiteSpace(authored.GeneratedIdentityEnglish))
            Add(parts, "RANDOM IDENTITY LOCK — the person's face, hair, skin tone and body come only from the RANDOM IDENTITY profile above; never copy the face, hair or skin tone of the person in " + styleReference + " or any other supplied image; no beauty filter, face slimming or eye enlargement. Keep one consistent person across every shot. A redacted, blank or obscured head area on a supplied target or reference image is privacy masking, not a face, hairstyle or headwear; rebuild it from the RANDOM IDENTITY profile.");
        // With several plates the lock defers to the per-shot clause. With one, that plate is the
        // authority; with none, the style reference is.
        if (backgroundReferences.Length > 1)
            Add(parts, "BACKGROUND LOCK — only the background plate named in this shot's BACKGROUND FOR THIS SHOT clause is the environment and light authority; ignore every other supplied plate and never blend two plates in one frame. Match the assigned plate's surfaces, light direction and colour temperature exactly; no new props, colour cast or text.");
        else Add(parts, "BACKGROUND LOCK — " + (backgroundReferences.FirstOrDefault() ?? styleReference) + " is the sole environment and light authority. Match its surfaces, light direction and colour temperature exactly; no new props, colour cast or text.");
        // Seamless white bases get a flat-white-only lock. Other bases keep their own floor and
        // wall lines.
        if (seamlessBase)
            Add(parts, "BACKGROUND SURFACE LOCK — " + styleReference + " is one plain seamless white studio backdrop with no floor line, no wall join and no horizon. Keep the entire frame that same flat white behind and below the person; the only grounding is a soft contact shadow directly under the shoes. Do not add a floor, ground plane, plinth, studio sweep, horizon, wall join, gradient or any environment.");
        else Add(parts, "BACKGROUND SURFACE LOCK — reproduce the assigned background exactly. If it is a plain white or seamless backdrop with no visible floor line, keep the entire frame plain white; do not add a floor, plinth, studio sweep, horizon, wall join or gradient. If it shows a floor or wall line, keep that same line and material; never replace it with a different studio.");
        if (replicate)
            Add(parts, "BACKGROUND OBJECT LOCK — keep every visible background object from " + styleReference + " in the same position, scale and colour: curtains and folds, desk, computer, furniture, floor line, wall and props. Do not replace, simplify, move or invent any of them; only the subject and target garment change.");
        Add(parts, "TARGET LAYER — keep the target identifiable; a companion or pose may overlap it naturally, but never replace it or hide its key construction, print or hardware. On a back-facing frame, the back view's plain surface is the correct target appearance: never turn the body or carry a front-only print, graphic, closure or pocket onto the back just to keep it visible. Only the pieces named for this shot are worn or carried; never invent an unlisted accessory or prop.");
        if (seamlessBase)
            Add(parts, "REALISM — match " + styleReference + "'s brightness, colour cast, saturation, grain size and softness. Keep natural skin pores and real fabric folds; no beauty filter, no plastic skin, no CGI; keep the reference's studio light and its seamless white backdrop exactly — no relight, no added environment.");
        else Add(parts, "REALISM / SOOC — this must look like an unedited photo pulled straight from a phone camera roll, not a retouched portrait. Match " + styleReference + "'s brightness, colour cast, saturation, grain size, softness and JPEG compression. The output must not be darker, more desaturated, cleaner, sharper, smoother or more HDR than " + styleReference + ". Keep natural skin pores, small blemishes, flyaway hair and real fabric folds; no beauty filter, no plastic skin, no CGI, no studio lighting.");
        // Reinterpretation on a non-seamless base prescribes a phone lens. Seamless bases and
        // replication keep the reference lens character instead.
        Add(parts, replicate
            ? "CAMERA — copy " + styleReference + "'s exact lens character, perspective, depth of field, camera height, distance, angle, subject scale and framing. Do not switch to a studio lens, recompose, crop differently or change the background blur."
            : (seamlessBase ? "CAMERA — keep " + styleReference + "'s lens character, perspective, depth of field and background blur; do not change the backdrop or the lighting setup." : "CAMERA — phone main lens, 26mm, f/1.8, handheld; keep " + styleReference + "'s perspective, depth of field and background blur. Do not turn the image into a studio or campaign photograph."));
        Add(parts, "ANATOMY LOCK — exactly two arms and two hands; five fingers on each hand. A bag, phone or prop is held by one hand; the other hand is empty, in a pocket or resting. Never render a third hand, an extra arm, a detached or floating hand, or two hands emerging from one sleeve.");
        Add(parts, "NEGATIVE — no extra person, no third hand, no extra arm, no duplicate or floating limb, no invented animal, no invented accessory, no extra garment, no text, no collage" + (seamlessBase ? ", no floor line, no horizon, no wall join, no added environment" : "") + ".");
        return Join(parts);
    }

    // Shared upper limit for every prompt description.
    private static string Compact(string value, int max)
    {
        // Collapses runs of spaces, tabs and line breaks to single spaces, then cuts at max
        // characters and appends an ellipsis. A 500-character text with max 420 keeps its first
        // 420 characters, trailing space trimmed, plus "…". Null gives an empty string.
        var words = (value ?? "").Split([' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var sentence = string.Join(" ", words);
        return sentence.Length <= max ? sentence : sentence[..max].TrimEnd() + "…";
    }

    /// <summary>
    /// Human label for the target in TARGET GARMENT clauses and the keep list. Any count above one
    /// gives "target garments".
    /// </summary>
    private static string TargetGarmentLabel(StyleLookPlanPiece? target, int count)
    {
        if (count > 1) return "target garments";
        // A role such as inner_layer names a vertical slot, not a garment family: resolve
        // the family first, then the role, before falling back to "garment".
        var role = (target?.WearingRole ?? "").Trim().ToLowerInvariant();
        var family = TargetFamily(target);
        // A recognised family decides first: family "upper" gives "upper-body garment" even for
        // role "outer_layer". The exact role switch applies only when the family is none of these,
        // and an unmatched role gives "garment".
        if (family is "lower" or "upper" or "footwear" or "bag" or "full" or "accessory")
            return family switch
            {
                "lower" => "lower-body garment",
                "upper" => "upper-body garment",
                "footwear" => "shoes",
                "bag" => "bag or accessory",
                "full" => "dress",
                _ => "accessory"
            };
        return role switch
        {
            "outer_layer" or "inner_layer" or "outerwear" or "mid_layer" or "upper" or "inner" or "top" => "upper-body garment",
            "lower" or "bottoms" or "bottom" => "lower-body garment",
            "dress" or "onepiece" => "dress",
            "shoes" or "footwear" => "shoes",
            "bag" or "handheld_accessory" => "bag or accessory",
            _ => "garment"
        };
    }

    /// <summary>
    /// Returns LocalPhotoPlan's family when it maps the role. Otherwise it guesses from description
    /// words in the order lower, footwear, bag, upper. With an unmapped role, "hooded jacket over
    /// cargo pants" is "lower" because the lower pattern is tried first. An empty description
    /// returns null.
    /// </summary>
    private static string TargetFamily(StyleLookPlanPiece target)
    {
        var role = LocalPhotoPlan.WearingFamily(target?.WearingRole ?? "");
        if (role is not null) return role;
        var description = (target?.Description ?? "").ToLowerInvariant();
        if (description.Length == 0) return null;
        if (System.Text.RegularExpressions.Regex.IsMatch(description, @"\b(jeans?|trousers?|pants?|skirt|shorts?|leggings?|sweatpants?|joggers?)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)) return "lower";
        if (System.Text.RegularExpressions.Regex.IsMatch(description, @"\b(shoes?|sneakers?|boots?|loafers?|sandals?|heels?|slippers?|footwear)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)) return "footwear";
        if (System.Text.RegularExpressions.Regex.IsMatch(description, @"\b(bags?|handbags?|totes?|purses?|backpacks?)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)) return "bag";
        if (System.Text.RegularExpressions.Regex.IsMatch(description, @"\b(hoodies?|sweatshirts?|shirts?|t-shirts?|tees?|tops?|sweaters?|jumpers?|cardigans?|jackets?|coats?|blazers?|vests?|gilets?|outerwear)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)) return "upper";
        return null;
    }

    /// <summary>
    /// A bag is a bag-family role, or a bag word in role plus description. "crossbody" counts here,
    /// though TargetFamily's bag pattern lacks it.
    /// </summary>
    private static bool IsBagPiece(StyleLookPlanPiece piece)
    {
        if (LocalPhotoPlan.WearingFamily(piece.WearingRole ?? "") == "bag") return true;
        return System.Text.RegularExpressions.Regex.IsMatch(piece.WearingRole + " " + piece.Description, @"\b(bags?|handbags?|totes?|purses?|backpacks?|crossbody)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    // Bags are handled by the bag lock, not the accessory lock.
    internal static bool IsAccessoryPiece(StyleLookPlanPiece piece)
    {
        // Bags are excluded first. A piece is an accessory when its family is accessory or its
        // role, not its description, names jewellery, hats, scarves, belts, gloves, glasses and
        // the like.
        if (IsBagPiece(piece)) return false;
        var role = piece.WearingRole ?? "";
        return LocalPhotoPlan.WearingFamily(role) == "accessory" || AccessoryRole.IsMatch(role);
    }

    // A target accessory replaces the reference accessory of the same kind.
    internal static string AccessoryLock(IReadOnlyList<StyleLookPlanPiece> pieces, StyleOutfitAuthorRequest request, string baseLabel)
    {
        // Each accessory appears as its tag, when found, and its description cut at 160
        // characters, joined by semicolons. baseLabel names where unlisted accessory kinds are
        // kept.
        return "ACCESSORY LOCK — the person also wears these target accessories exactly as shown — " + string.Join("; ", pieces.Select(piece =>
        {
            var tag = PieceImageTag(piece, request);
            return (tag is null ? "" : tag + ": ") + Compact(piece.Description, 160).TrimEnd('.', ' ');
        })) + ". Each one takes the place of whatever the reference person wears in the same role — a necklace for a necklace, earrings for earrings, a bracelet for a bracelet, a hat for a hat, a scarf for a scarf: remove the reference item of that kind completely and never show both. Reference accessories of a kind this list does not show stay exactly as worn in " + baseLabel + ".";
    }

    // Every target or product piece with its image tag; an outer upper target covers the inner upper ones.
    private static IReadOnlyList<OutfitSuppliedPiece> SuppliedPiecesForCoverage(StyleOutfitSession authored, StyleOutfitAuthorRequest request)
    {
        // Feeds OutfitRoleCoverageBuilder with every target or product piece that has a
        // description, labelled "the supplied image" when untagged. An upper non-outer piece is
        // marked covered when an upper outerwear piece exists. With unmapped roles and no HowWorn,
        // a "puffer jacket" and a "cotton t-shirt" give the jacket outer and the t-shirt covered.
        var targets = authored.LookPlan.Pieces.Where(piece => piece.IsTarget || piece.ProductId is { Length: > 0 }).ToArray();
        var hasOuterUpper = targets.Any(piece => TargetFamily(piece) == "upper" && TargetIsOuterwear(piece));
        var supplied = new List<OutfitSuppliedPiece>();
        foreach (var piece in targets)
        {
            if (string.IsNullOrWhiteSpace(piece.Description)) continue;
            var tag = PieceImageTag(piece, request) ?? "the supplied image";
            var family = TargetFamily(piece);
            var outer = family == "upper" && TargetIsOuterwear(piece);
            var covered = family == "upper" && !outer && hasOuterUpper;
            supplied.Add(new OutfitSuppliedPiece(tag, piece.WearingRole ?? "",
                Compact(piece.Description, 360).TrimEnd('.', ' '), outer, covered));
        }
        return supplied;
    }

    private static string MultiTargetGarmentText(IReadOnlyList<StyleLookPlanPiece> targetPieces, string targetDescription, string baseLabel, StyleOutfitAuthorRequest request, bool replicate)
    {
        var roleMap = string.Join("; ", targetPieces.Select(piece =>
        {
            var tag = PieceImageTag(piece, request) ?? "the supplied image";
            return tag + " " + TargetRolePhrase(piece.WearingRole);
        }));
        return "TARGET GARMENTS — the customer supplied " + targetPieces.Count + " target pieces; each one replaces the reference item in its wearing role: "
            + roleMap + ". The pieces are: " + targetDescription + ". Replace every reference item in those roles completely — never keep, blend or layer it under or over the target piece — and never show both. Match each piece's exact colour, material, seams, collar, cuffs, hem, pockets and length. Keep the rest of the reference outfit from " + baseLabel + " exactly as worn; never drop a visible reference item merely because it has no target counterpart; " + (replicate ? "keep its exact pose, hand and support relationship from the reference." : "their position may change with the new pose. Pieces below the assigned SHOT FRAME crop stay out of frame; the crop wins over complete-outfit display.")
            + " Do not invent a new bag, strap, belt, jewellery, hat or other prop.";
    }

    /// <summary>
    /// Short role phrase from the wearing family. Accessories whose role says head, hat or cap read
    /// "headwear". A role the family mapping does not cover falls back to the raw role with
    /// underscores as spaces, so an unmapped "leg_warmer" reads "leg warmer".
    /// </summary>
    private static string TargetRolePhrase(string role)
    {
        var family = LocalPhotoPlan.WearingFamily(role);
        return family switch
        {
            "upper" => "upper-body top",
            "lower" => "lower-body bottom",
            "footwear" => "footwear",
            "accessory" => role.Contains("head", StringComparison.OrdinalIgnoreCase) || role.Contains("hat", StringComparison.OrdinalIgnoreCase) || role.Contains("cap", StringComparison.OrdinalIgnoreCase) ? "headwear" : "accessory",
            "bag" => "bag",
            "outer" => "outer layer",
            "full" => "one-piece outfit",
            _ => role.Replace('_', ' ')
        };
    }

    // A coat, jacket, puffer, parka, fur or gilet named in the role or description is an outer layer.
    private static bool IsOuterCompanion(StyleLookPlanPiece piece)
    {
        // Bags and the lower, footwear, bag and accessory families are never outer. Otherwise an
        // outerwear noun anywhere in role plus description decides, so "quilted gilet" with an
        // unmapped role counts.
        if (IsBagPiece(piece)) return false;
        var family = LocalPhotoPlan.WearingFamily(piece.WearingRole ?? "");
        if (family is "lower" or "footwear" or "bag" or "accessory") return false;
        return System.Text.RegularExpressions.Regex.IsMatch(piece.WearingRole + " " + piece.Description, OuterwearNouns, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    // An upper target worn "over" is outerwear, one that "replace"s is not; otherwise the nouns decide.
    private static bool TargetIsOuterwear(StyleLookPlanPiece target)
    {
        // HowWorn overrides the nouns: "over" makes any upper target outerwear and "replace" rules
        // it out, ignoring case. Blank or other values defer to IsOuterCompanion.
        if (TargetFamily(target) != "upper") return false;
        var howWorn = (target.HowWorn ?? "").Trim();
        if (howWorn.Equals("over", StringComparison.OrdinalIgnoreCase)) return true;
        if (howWorn.Equals("replace", StringComparison.OrdinalIgnoreCase))
            return false;
        return IsOuterCompanion(target);
    }

    /// <summary>
    /// A non-outer target becomes the outermost top with the reference outer removed. An outer
    /// target keeps the reference top or dress beneath it.
    /// </summary>
    private static string OuterLayerLead(StyleLookPlanPiece target, string targetLabel, string baseLabel)
    {
        if (!TargetIsOuterwear(target))
            return "OUTER LAYER — no coat, jacket, puffer, fur or vest from " + baseLabel + " is worn in this shot; the reference's outer layer is removed completely and the target is the outermost top. Shoulder tabs/epaulettes and trim are part of that old outer, not separate accessories.";
        return "OUTER LAYER — the target itself is the outer layer of this shot: the " + targetLabel + " target is worn on the torso the way its own image shows it — zipped or buttoned if that is how the image shows it — and nothing from the reference is worn over it. No coat, jacket, puffer, fur or vest from " + baseLabel + " is worn under it either; the reference's own outer layer is removed completely. The torso is never bare under the target: the reference's own top or dress stays underneath it as the inner layer and shows wherever the target does not cover it (an open front, a sleeveless style); where the target is closed nothing of that layer shows. Shoulder tabs/epaulettes and trim are part of that old outer, not separate accessories.";
    }

    /// <summary>
    /// Picks the first upper outerwear target and the first upper non-outer target, using
    /// WearingFamily only, with no description guessing. The lead names the outer piece, the inner
    /// piece or both. With no inner target, the reference top stays beneath.
    /// </summary>
    private static string MultiTargetOuterLayerLead(IReadOnlyList<StyleLookPlanPiece> pieces, string baseLabel, StyleOutfitAuthorRequest request)
    {
        var outerPiece = pieces.FirstOrDefault(piece => LocalPhotoPlan.WearingFamily(piece.WearingRole ?? "") == "upper" && TargetIsOuterwear(piece));
        var innerPiece = pieces.FirstOrDefault(piece => LocalPhotoPlan.WearingFamily(piece.WearingRole ?? "") == "upper" && !TargetIsOuterwear(piece));
        var outerName = outerPiece is null ? "the target outer layer" : PieceImageTag(outerPiece, request) ?? "the target outer layer";
        var innerName = innerPiece is null ? null : PieceImageTag(innerPiece, request) ?? "the target inner top";
        var outer = outerPiece is null
            ? "OUTER LAYER — the reference's coat, jacket, puffer, fur or vest over the torso is removed completely; the target upper-body pieces are the only layers on the torso. "
            : "OUTER LAYER — " + outerName + " is the outer layer of this shot and is worn on the torso exactly as its own image shows it; nothing from " + baseLabel + " is worn over it, and the reference's own coat, jacket, puffer, fur or vest is removed completely — its print, fur, colour, texture, seams and trim never appears anywhere in the frame. ";
        if (innerName is null)
            return outer + "The reference's own top or dress stays underneath as the inner layer and shows wherever the target does not cover it; the torso is never bare.";
        return outer + (outerPiece is null ? innerName + " is the only top on the torso; the reference's own top, hoodie or shirt is removed and must not show at the neck, cuffs or hem. The torso is never bare." : innerName + " is the only top worn underneath " + outerName + "; the reference's own top, hoodie or shirt is removed and must not show at the neck, cuffs or hem. The torso is never bare.");
    }

    private static string MultiTargetReferenceOutfit(string baseLabel) => "REFERENCE OUTFIT — " + baseLabel + " supplies the scene and light. Every reference garment or accessory in a wearing role a target piece covers is old and is removed completely (see OLD GARMENTS); the reference's coat, inner top, trousers, shoes, hat or scarf in those roles never appears, not even partly. Reference items in roles no target piece covers stay exactly as worn — same item type, colour, material and fit. Add nothing that is not worn there.";

    /// <summary>
    /// Builds one replacement sentence and one placement per role key: upper outerwear is "outer",
    /// other upper is "inner", and the rest use their family, or their role phrase when unmapped. A
    /// second piece with the same key is skipped, so two lower targets yield only the first one's
    /// sentence.
    /// </summary>
    private static string MultiTargetOldGarmentsClause(IReadOnlyList<StyleLookPlanPiece> pieces, string baseLabel, StyleOutfitAuthorRequest request)
    {
        var replaced = new List<string>();
        var placements = new List<string>();
        var coveredRoles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var piece in pieces)
        {
            var tag = PieceImageTag(piece, request) ?? "the supplied target image";
            var role = LocalPhotoPlan.WearingFamily(piece.WearingRole ?? "");
            var phrase = TargetRolePhrase(piece.WearingRole ?? "");
            var outer = role == "upper" && TargetIsOuterwear(piece);
            var inner = role == "upper" && !outer;
            var roleKey = outer ? "outer" : inner ? "inner" : role ?? phrase;
            if (!coveredRoles.Add(roleKey)) continue; // one replacement sentence per covered role
            if (roleKey == "outer") { replaced.Add("the reference's coat, jacket, puffer, fur or vest over the torso — with its colour, print, fur, texture, seams and trim — is old: " + tag + " is the only outer layer"); placements.Add(tag + " on the torso as the outer layer"); }
            else if (roleKey == "inner") { replaced.Add("the reference's top, hoodie or shirt under it is old too: " + tag + " is the only top under the outer layer and shows at the neck, cuffs and hem instead of the reference top"); placements.Add(tag + " on the torso under the outer layer"); }
            else if (roleKey == "lower") { replaced.Add("the reference's trousers, jeans, skirt or shorts are old: " + tag + " is the only lower-body garment"); placements.Add(tag + " on the legs"); }
            else if (roleKey == "footwear") { replaced.Add("the reference's shoes are old: " + tag + " is the only footwear"); placements.Add(tag + " on the feet"); }
            else if (roleKey == "bag") { replaced.Add("the reference's bag is old: " + tag + " is the only bag"); placements.Add(tag + " carried in place of the reference bag"); }
            else if (roleKey == "accessory") { replaced.Add("the reference's " + (phrase == "headwear" ? "hat, hood or scarf" : "jewellery or accessory of that kind") + " is old: " + tag + " is the only one worn there"); placements.Add(tag + (phrase == "headwear" ? " on the head" : " as the only accessory of that kind")); }
            else { replaced.Add("the reference item in the " + phrase + " role is old: " + tag + " replaces it"); placements.Add(tag + " in the " + phrase + " role"); }
        }
        return "OLD GARMENTS — the reference person's items in every role the target pieces cover are old and are removed completely: " + string.Join("; ", replaced) + ". Render each target piece in its own wearing position — " + string.Join("; ", placements) + " — never all in the outer-layer place and never as a second layer. Never keep, blend or layer a reference item in a covered role under or over its target piece, and never show both. This includes a printed, fur or textured reference coat: no trace of its print, fur, colour or texture may remain in any frame, even a top-down selfie crop. Reference items in roles no target piece covers (for example the bag when no target bag is supplied) stay exactly as worn.";
    }

    /// <summary>
    /// Removal sentence for single-target clauses. Only an outerwear target keeps the reference
    /// inner layer.
    /// </summary>
    private static string OldGarmentRemoval(StyleLookPlanPiece target, string targetRole)
    {
        if (!TargetIsOuterwear(target))
            return "Remove the old " + targetRole + " completely";
        return "Remove the reference's old outer layer completely; its inner top or dress stays on underneath and shows only where the " + targetRole + " leaves it visible (an open front, a sleeveless style) — the torso is never bare";
    }

    /// <summary>
    /// Replaces an "inner/mid layer" slot word with the outermost-top semantics the
    /// target actually holds.
    /// </summary>
    private static string PromoteTargetToOutermost(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text, @"\b(?:inner|mid)[ _-]?layer\b", "outermost visible top layer", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The upper-body-target top-layer lock: a torso target replaces whatever top layer sits
    /// on the torso — including an outer layer — so the model stops wearing the reference
    /// coat over it or leaving it as a second layer.
    /// </summary>
    private static string TargetTopLayerClause(StyleLookPlanPiece target)
    {
        // Only upper or full-body targets get this lock. Any other family, or none, returns an
        // empty string, which callers test through its Length.
        var family = TargetFamily(target);
        if (family is not ("upper" or "full"))
            return "";

        // Outerwear targets get softer base-outer wording ("if there is one"), a reminder that the
        // target keeps its own hood and trim, and permission for the reference inner layer to
        // show. Non-outer targets list every edge to remove and stand as the only visible upper
        // garment unless a companion is outerwear.
        var targetIsOuterwear = TargetIsOuterwear(target);
        return "TARGET TOP LOCK — the target upper-body garment or dress is the top layer on the torso in every shot. The coat, jacket, hooded outerwear, fur, puffer, vest or any other outer layer the person wears in the base photograph over that torso" + (targetIsOuterwear ? " — if there is one —" : "") + " IS the old upper-body garment being replaced: remove it completely" + (targetIsOuterwear ? "" : " — hood, sleeves, collar, cuffs, fur trim and every visible edge —") + " and never wear it open over the target, tie it around the waist, carry it or leave it as a second layer. " + (targetIsOuterwear ? "That sentence is about the base photograph only and never about the target: the target keeps its own hood, fur trim, collar, cuffs and every detail exactly as the target image shows them. " : "") + "Shoulder tabs, epaulettes, badges, buttons and trim are attached components of that old outer, never separate accessories; remove them with it. " + (targetIsOuterwear ? "The reference's inner top or dress may show only where the target itself leaves it visible (an open front, a sleeveless style); the torso is never bare. " : "Unless a selected companion piece is itself outerwear, the target is the only upper-body garment visible. ") + "Take the target's colour and construction from the target image, not from a colour word in the description.";
    }

    /// <summary>
    /// Single-target OLD GARMENT clause. Outerwear targets name the reference outer layer and keep
    /// the top beneath; other families name the reference item in that role.
    /// </summary>
    private static string OldGarmentClause(StyleLookPlanPiece target, string baseLabel, string productTags)
    {
        var family = TargetFamily(target);
        if (family == "upper" && TargetIsOuterwear(target))
            return "OLD GARMENT — the coat, jacket, puffer, fur or vest the person wears in " + baseLabel + ", if there is one, IS the old outer garment being replaced: remove it completely in every shot, including its colour, wash, fabric texture, seams, stripes, prints, pockets and hem, and render only the " + productTags + " item in that place. Never keep, blend or layer that reference outer under or over the target. The top or dress under it is not the old garment: it stays on as the inner layer and shows only where the target leaves it visible (an open front, a sleeveless style).";
        var oldWhat = family switch
        {
            "lower" => ("trousers, jeans, skirt or shorts the person wears on their legs", "lower-body garment"),
            "upper" => ("top, shirt, jacket or coat the person wears on their torso", "upper-body garment"),
            "footwear" => ("shoes the person wears", "shoes"),
            "bag" => ("bag the person carries", "bag"),
            "full" => ("entire outfit the person wears", "outfit"),
            "accessory" => ("accessory the person wears in that role", "accessory"),
            _ => ("", "")
        };
        var (old, role) = oldWhat;
        // An unknown or null family returns an empty string, which the caller's Add skips.
        if (old.Length == 0) return "";
        return "OLD GARMENT — the " + old + " in " + baseLabel + " IS the old " + role + " being replaced: remove it completely in every shot, including its colour, wash, fabric texture, seams, stripes, prints, pockets and hem, and render only the " + productTags + " item in that place. Never keep, blend or layer the reference item under or over the target, and never treat it as a non-target piece to preserve.";
    }

    /// <summary>
    /// Returns a rewriter that drops old garment nouns in front of part nouns in action text. It is
    /// active only when every target is lower or every target is upper; mixed or empty sets return
    /// the text unchanged. For lower targets, "hand in jeans pocket" becomes "hand in pocket".
    /// </summary>
    private static Func<string, string> OldGarmentScrub(StyleOutfitSession authored)
    {
        var families = authored.LookPlan.Pieces.Where(piece => piece.IsTarget).Select(piece => LocalPhotoPlan.WearingFamily(piece.WearingRole ?? "") ?? "").Distinct().ToArray();
        var pattern = families.Length == 0 ? null : families.All(family => family == "lower") ? LowerGarmentNouns : families.All(family => family == "upper") ? UpperGarmentNouns : null;
        return pattern is null ? text => text : text => pattern.Replace(text, "$1");
    }

    /// <summary>
    /// Replaces redaction wording with a facing instruction, capitalised when the match starts the
    /// text. "Face obscured by a grey block, looking down" becomes "Face toward the camera, looking
    /// down". Blank input returns an empty string.
    /// </summary>
    private static string RedactionFree(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        return RedactionPhrase.Replace(text, match => match.Index == 0 ? "Face toward the camera" : "face toward the camera");
    }

    // Names what stays from the base so the prompt never asks to replace anything except the target.
    private static string NonTargetKeepText(string targetRole)
    {
        // The keep list omits the target's own slot. Unmatched labels, including the plural
        // "target garments", use the generic list.
        return targetRole switch
        {
            "upper-body garment" => "non-target lower body, shoes, bag and accessories",
            "lower-body garment" => "non-target upper body, shoes, bag and accessories",
            "dress" => "non-target shoes, bag and accessories",
            "shoes" => "non-target upper body, lower body, bag and accessories",
            "bag or accessory" => "non-target upper body, lower body, shoes and other accessories",
            _ => "non-target outfit, shoes, bag and accessories"
        };
    }

    /// <summary>
    /// Adds piece sentences not hidden in the shot; a null shot hides nothing. With dropHeadwear,
    /// head and neck pieces are left out.
    /// </summary>
    private static void AddPieces(List<string> parts, StyleOutfitSession authored, StyleOutfitShot shot, bool dropHeadwear = false)
    {
        foreach (var sentence in authored.Context?.PieceInstructions ?? Array.Empty<StyleOutfitPieceInstruction>())
            if (!IsHidden(shot, sentence.PieceId) && !(dropHeadwear && HeadwearPiece(authored, sentence)))
                Add(parts, sentence.InstructionEnglish);
    }

    /// <summary>
    /// Decides from the piece's role keywords or its description. When the instruction's id matches
    /// no plan piece, the instruction's own sentence is checked instead.
    /// </summary>
    private static bool HeadwearPiece(StyleOutfitSession authored, StyleOutfitPieceInstruction instruction)
    {
        var piece = authored.LookPlan.Pieces.FirstOrDefault(candidate => candidate.Id == instruction.PieceId);
        if (piece is null) return LowerBodyFrameLint.IsWornOnHeadOrNeck(instruction.InstructionEnglish);
        var role = (piece.WearingRole ?? "").Trim().ToLowerInvariant();
        return role.Contains("head", StringComparison.Ordinal) || role.Contains("hat", StringComparison.Ordinal) || role.Contains("neck", StringComparison.Ordinal) || role.Contains("scarf", StringComparison.Ordinal)
            || LowerBodyFrameLint.IsWornOnHeadOrNeck(piece.Description);
    }

    /// <summary>
    /// True when any binding's lowercased authority is "identity only" or starts with "accepted
    /// generated person".
    /// </summary>
    private static bool HasIdentityBinding(StyleOutfitAuthorRequest request) => request.GenerationMedia.Any(binding =>
    {
        var authority = (binding.Authority ?? "").ToLowerInvariant();
        return authority == "identity only" || authority.StartsWith("accepted generated person", StringComparison.Ordinal);
    });

    /// <summary>
    /// The marker is compared as a prefix ignoring case. The trailing " authority" keeps shot 1
    /// from matching "fixed_action_shot_12". Shot 2 matches "Explicit FIXED_ACTION_SHOT_2 authority
    /// ...".
    /// </summary>
    private static string FixedActionTag(StyleOutfitAuthorRequest request, int shotNumber)
    {
        var marker = "explicit fixed_action_shot_" + shotNumber + " authority";
        var binding = request.GenerationMedia.FirstOrDefault(candidate => (candidate.Authority ?? "").StartsWith(marker, StringComparison.OrdinalIgnoreCase));
        return binding is null ? null : "@Image" + binding.Index;
    }

    private static string BackgroundTagForShot(StyleOutfitShot shot)
    {
        var match = System.Text.RegularExpressions.Regex.Match(shot.Camera + " " + shot.Performance?.InstructionEnglish, @"BACKGROUND PLATE FOR THIS SHOT\s*—\s*(@Image\d+)");
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// A lower-body frame needs a target set cropping to the lower body, with or without feet, and
    /// a three-quarter, half-body or upper-body shot. The framing plan must give that shot an
    /// explicit size, or the shot must be authored headless. A footwear-only crop never qualifies.
    /// </summary>
    private static bool ShotIsLowerBodyFrame(StyleOutfitInputs inputs, StyleOutfitSession authored, StyleOutfitShot shot)
    {
        var crop = LowerHalfCropOf(authored);
        if (crop is not (PhotoEnglish.LowerHalfCrop.LowerBody or PhotoEnglish.LowerHalfCrop.LowerBodyToFeet)) return false;
        var framing = shot.Photography?.Framing;
        if (framing is not (PhotoFraming.ThreeQuarter or PhotoFraming.HalfBody or PhotoFraming.UpperBody)) return false;
        return !FramingFollowsReference(inputs, authored, shot) || AuthoredHeadless(inputs, shot);
    }

    // A shot follows the reference framing when no framing plan is given or its planned framing is Auto.
    private static bool FramingFollowsReference(StyleOutfitInputs inputs, StyleOutfitSession authored, StyleOutfitShot shot)
    {
        var framingPlan = inputs.FramingPlan;
        if (framingPlan is null || framingPlan.Count == 0) return true;
        // IndexOf uses the shot type's equality to find the position. A shot not found, like any
        // shot past the plan's end, uses the last plan entry. With plan [Auto, HalfBody], shot 0
        // follows the reference and shots 1 onward do not.
        var shotIndex = authored.Shots.ToList().IndexOf(shot);
        return (shotIndex >= 0 && shotIndex < framingPlan.Count ? framingPlan[shotIndex] : framingPlan[framingPlan.Count - 1]) == PhotoFraming.Auto;
    }

    // A lower-body-only target set on a reference-framed shot is re-framed full body.
    private static StyleOutfitShot ShotForRendering(StyleOutfitInputs inputs, StyleOutfitSession authored, StyleOutfitShot shot)
    {
        // Only reference-framed, non-headless shots with photography and an all-lower target set
        // are re-framed. Every other case returns the same instance, which the compact caller
        // detects with ReferenceEquals.
        if (!FramingFollowsReference(inputs, authored, shot) || AuthoredHeadless(inputs, shot)) return shot;
        var photography = shot.Photography;
        if (photography is null) return shot;
        var families = authored.LookPlan.Pieces.Where(piece => piece.IsTarget).Select(piece => LocalPhotoPlan.WearingFamily(piece.WearingRole ?? "") ?? "").Distinct().ToArray();
        if (families.Length == 0 || !families.All(family => family == "lower")) return shot;
        // Visibility is cleared on the re-framed copy, so no piece counts as hidden when
        // companions are chosen for the wider frame.
        return shot with
        {
            Photography = photography with { Framing = PhotoFraming.FullBody },
            Performance = shot.Performance is null ? shot.Performance : shot.Performance with { Visibility = Array.Empty<StyleOutfitPieceVisibility>() }
        };
    }

    /// <summary>
    /// Headless when inputs say so, or when either expression field contains "No head or face",
    /// ignoring case.
    /// </summary>
    private static bool AuthoredHeadless(StyleOutfitInputs inputs, StyleOutfitShot shot) =>
        inputs.Headless
        || (shot.Expression ?? "").Contains("No head or face", StringComparison.OrdinalIgnoreCase)
        || (shot.Performance?.GazeAndExpression ?? "").Contains("No head or face", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps target families to a lower-half crop; no targets, or any target outside lower and
    /// footwear, gives None. A lower target plus a footwear piece anywhere in the plan gives
    /// LowerBodyToFeet. A footwear-only target gives Footwear. A lower target with no footwear
    /// piece gives LowerBody.
    /// </summary>
    private static PhotoEnglish.LowerHalfCrop LowerHalfCropOf(StyleOutfitSession authored)
    {
        var pieces = authored.LookPlan.Pieces;
        var families = pieces.Where(piece => piece.IsTarget).Select(piece => LocalPhotoPlan.WearingFamily(piece.WearingRole ?? "")).ToArray();
        if (families.Length == 0 || families.Any(family => family is not ("lower" or "footwear"))) return PhotoEnglish.LowerHalfCrop.None;
        var hasLower = families.Contains("lower");
        var handheldFooting = families.Contains("footwear") || (hasLower && pieces.Any(piece => LocalPhotoPlan.WearingFamily(piece.WearingRole ?? "") == "footwear"));
        return hasLower && handheldFooting ? PhotoEnglish.LowerHalfCrop.LowerBodyToFeet : handheldFooting ? PhotoEnglish.LowerHalfCrop.Footwear : PhotoEnglish.LowerHalfCrop.LowerBody;
    }

    /// <summary>
    /// Turns a shot's framing into crop wording, or an empty string for Auto. Lower-half crops on
    /// mid-size framings defer to PhotoEnglish. A full-body selfie narrows to half body, which only
    /// the general path triggers, since the compact caller never passes selfie. A complete target
    /// set widens three-quarter and half-body framing to full. Otherwise body-only or normal
    /// wording is used, plus any camera angle.
    /// </summary>
    private static string ShotFrameCrop(StyleOutfitShot shot, bool selfie = false, bool headlessBody = false, PhotoEnglish.LowerHalfCrop lowerHalfCrop = PhotoEnglish.LowerHalfCrop.None, bool completeLowerBody = false, bool targetSetComplete = false)
    {
        var framing = shot.Photography?.Framing ?? PhotoFraming.Auto;
        // FramingLockRule is asked for the mid-thigh half-body variant. Its "FRAMING LOCK — "
        // prefix is removed so the caller's own prefix reads once.
        if (lowerHalfCrop != PhotoEnglish.LowerHalfCrop.None && framing is PhotoFraming.ThreeQuarter or PhotoFraming.HalfBody or PhotoFraming.UpperBody)
            return PhotoEnglish.FramingLockRule(framing, lowerHalfCrop, PhotoEnglish.HalfBodyCrop.MidThigh).Trim().Replace("FRAMING LOCK — ", "", StringComparison.Ordinal);
        // A headless body or an authored "No head or face" expression frames the body only.
        var bodyOnly = headlessBody || (shot.Expression ?? "").Contains("No head or face", StringComparison.OrdinalIgnoreCase) || (shot.Performance?.GazeAndExpression ?? "").Contains("No head or face", StringComparison.OrdinalIgnoreCase);
        // A selfie needs the camera hand in frame, so a full-body selfie drops to half body.
        if (selfie && framing == PhotoFraming.FullBody && !completeLowerBody) framing = PhotoFraming.HalfBody;
        // A whole-outfit set needs the framing that shows the whole look.
        if (targetSetComplete && !selfie && !bodyOnly && framing is PhotoFraming.ThreeQuarter or PhotoFraming.HalfBody)
            framing = PhotoFraming.FullBody;
        // The complete-lower-body sentence applies only to full-body framing on a shot that is not
        // body-only. A camera angle is appended when ShotCameraCrop finds one.
        if (completeLowerBody && framing == PhotoFraming.FullBody && !bodyOnly)
        {
            var handheldLowerFrame = "full-body crop from head to feet, shoes included; the complete lower-body garment — waistband, full length and hem — and both shoes fully inside the frame with a small margin on every edge; never crop the hem or the shoes";
            var cameraAngle0 = ShotCameraCrop(shot.Camera ?? "");
            return handheldLowerFrame + (cameraAngle0 is { Length: > 0 } ? "; camera: " + cameraAngle0 : "") + ". This shot's crop overrides the style reference, the background plate and every complete-outfit or subject-size sentence.";
        }
        string framingFrame;
        if (bodyOnly) framingFrame = framing switch
        {
            // Body-only shots crop the head out of the frame.
            PhotoFraming.FullBody => "body-only crop from the neck to the feet, shoes included; the head is not in frame",
            PhotoFraming.ThreeQuarter => "body-only crop from the neck to mid-calf or the knee; the head is not in frame; do not show feet, ankles, shoes or floor",
            PhotoFraming.HalfBody => "body-only crop from the shoulders to mid-thigh; the head is not in frame; do not show knees, calves, feet, shoes or floor",
            PhotoFraming.UpperBody => "body-only crop from the shoulders to the waist; the head is not in frame; do not show hips, thighs, knees, feet or shoes",
            PhotoFraming.CloseUp => "close-up on the requested detail; the head and face are not in frame",
            _ => ""
        };
        else framingFrame = framing switch
        {
            PhotoFraming.FullBody => "full-body crop from head to feet, shoes included",
            PhotoFraming.ThreeQuarter => "three-quarter crop ending at mid-calf or the knee; do not show feet, ankles, shoes or floor",
            PhotoFraming.HalfBody => "half-body crop from the top of the head to mid-thigh; do not show knees, calves, feet, shoes or floor",
            PhotoFraming.UpperBody => "upper-body crop from the head to the waist; do not show hips, thighs, knees, feet or shoes",
            PhotoFraming.CloseUp => "close-up on the face or the requested detail",
            _ => ""
        };
        // Auto or unknown framing yields no crop, and callers then skip both frame clauses.
        if (framingFrame.Length == 0) return "";
        var cameraAngle = ShotCameraCrop(shot.Camera ?? "");
        // Any framing narrower than full body also forbids pulling back to show out-of-frame
        // pieces.
        var completeOutfitDisplay = framing == PhotoFraming.FullBody ? "" : " Do not pull back to show out-of-frame companions, shoes or the complete outfit.";
        return framingFrame + (cameraAngle.Length == 0 ? "" : "; camera: " + cameraAngle) + "." + completeOutfitDisplay + " This shot's crop overrides the style reference, the background plate and every complete-outfit or subject-size sentence.";
    }

    /// <summary>
    /// Summarizes one shot's body, hands, gaze and action as a single take sentence,
    /// or an empty string when the shot has none.
    /// </summary>
    private static string ShotTake(StyleOutfitShot shot)
    {
        // A missing performance gives an empty take. Each non-blank axis is trimmed and ends in
        // exactly one full stop.
        var take = shot.Performance;
        if (take is null) return "";
        var body = (take.BodyMechanics ?? "").Trim();
        var hands = (take.HandUse ?? "").Trim();
        var gaze = (take.GazeAndExpression ?? "").Trim();
        var action = (take.Action ?? "").Trim();
        var axes = new List<string>();
        if (body.Length > 0) axes.Add("Body: " + body.TrimEnd('.') + ".");
        if (hands.Length > 0) axes.Add("Hands: " + hands.TrimEnd('.') + ".");
        if (gaze.Length > 0) axes.Add("Gaze: " + gaze.TrimEnd('.') + ".");
        if (action.Length > 0) axes.Add("Action: " + action.TrimEnd('.') + ".");
        return axes.Count == 0 ? "" : "SHOT TAKE — " + string.Join(" ", axes);
    }

    // Extracts the scripted camera angle and the locked camera height from the camera sentence.
    private static string ShotCameraCrop(string camera)
    {
        // "Shot script camera angle: low three-quarter; CAMERA HEIGHT LOCK at hip, low angle."
        // yields "low three-quarter, low angle". The angle stops at the first full stop or
        // semicolon. The height phrase must sit in the same sentence as the lock marker, and low
        // angle is checked before high angle.
        var height = new List<string>();
        var angleMatch = System.Text.RegularExpressions.Regex.Match(camera, @"Shot script camera angle:\s*([^.;]+)");
        if (angleMatch.Success) height.Add(angleMatch.Groups[1].Value.Trim());
        if (System.Text.RegularExpressions.Regex.IsMatch(camera, @"CAMERA HEIGHT LOCK[^.]*low angle", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) height.Add("low angle");
        else if (System.Text.RegularExpressions.Regex.IsMatch(camera, @"CAMERA HEIGHT LOCK[^.]*(?:high angle|overhead)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) height.Add("high angle");
        return string.Join(", ", height);
    }

    /// <summary>
    /// True only when the shot's performance lists this piece id as OutOfFrame. A null shot or
    /// performance hides nothing.
    /// </summary>
    internal static bool IsHidden(StyleOutfitShot? shot, string pieceId) => shot?.Performance?.Visibility.Any(v => v.PieceId == pieceId && v.Visibility == StyleOutfitVisibility.OutOfFrame) == true;

    /// <summary>
    /// Order-sensitive dedupe. A clause is skipped when blank, or when any earlier part already
    /// contains it as an ordinal substring. A short clause is therefore lost after a longer one
    /// that quotes it, while a longer clause added after a shorter one is kept.
    /// </summary>
    private static void Add(List<string> parts, string? clause)
    {
        if (!string.IsNullOrWhiteSpace(clause) && !parts.Any(existing => existing?.Contains(clause, StringComparison.Ordinal) == true)) parts.Add(clause);
    }
    /// <summary>
    /// Joins non-blank parts with single spaces.
    /// </summary>
    private static string Join(IEnumerable<string> parts) => string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    /// <summary>
    /// Sentence-level dedupe. It splits after ., ! or ? followed by whitespace, normalises inner
    /// whitespace for comparison, and keeps the first occurrence as trimmed. "Keep the bag. Keep
    /// the bag. Add nothing." becomes "Keep the bag. Add nothing."
    /// </summary>
    private static string Dedupe(string text)
    {
        var parts = System.Text.RegularExpressions.Regex.Split(text, "(?<=[.!?])\\s+");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<string>();
        foreach (var raw in parts)
        {
            var trimmedClause = raw.Trim();
            if (trimmedClause.Length == 0) continue;
            var normalized = System.Text.RegularExpressions.Regex.Replace(trimmedClause, @"\s+", " ");
            if (seen.Add(normalized)) kept.Add(trimmedClause);
        }
        return string.Join(" ", kept);
    }

    /// <summary>
    /// Matches a preposition, an optional article, an invisibility adjective and a support noun,
    /// ignoring case. "leans against an invisible wall" becomes "leans with no visible support".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex InvisibleSupport = new(@"\b(against|on|onto)\s+(an?\s+|the\s+)?(invisible|imaginary|unseen|imaginary)\s+(wall|support|stool|chair|seat|box|barre|ledge)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Role words treated as accessories. Optional underscores let roles such as wrist_accessory
    /// and neck_accessory match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AccessoryRole = new(@"\b(accessor(y|ies)|jewell?ery|necklaces?|pendants?|earrings?|bracelets?|wrist_?accessory|neck_?accessory|watch|hats?|headwear|caps?|beanie|scarf|scarves|belts?|gloves?|glasses|sunglasses|rings?)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the part noun after a lower-garment word, so OldGarmentScrub keeps only the part.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LowerGarmentNouns = new(@"\b(?:jeans|denim|trousers?|pants|skirt|shorts|leggings|sweatpants|joggers?)\s+(pockets?|waistband|fly|hems?|cuffs?)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex UpperGarmentNouns = new(@"\b(?:coats?|jackets?|shirts?|hoodies?|sweaters?|cardigans?|tops?|blazers?|gilets?|vests?)\s+(collars?|lapels?|pockets?|cuffs?|hems?|zipper|zip|buttons?)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Subject and verb are optional, followed by a redaction participle, a preposition, an
    /// optional article and an optional colour or kind, then the covering noun. "masked by a grey
    /// box" matches on its own.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RedactionPhrase = new(@"\b(?:face|head|gaze|expression|eyes|mouth)?\s*(?:is|are|was|were|remains?|stays?)?\s*(?:obscured|covered|hidden|blocked|masked|blurred|redacted|censored)\s+(?:by|with|behind)\s+(?:an?\s+|the\s+)?(?:privacy|redaction|grey|gray|white|censorship)?\s*(?:masks?|blocks?|box|boxes|redaction|blur|stickers?|bars?|rectangles?|squares?)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Fills blank shot fields from photography and performance text. When those are blank too,
    /// fixed defaults such as "phone camera, eye level" and "natural standing pose" are used, so
    /// none of the four fields is left blank.
    /// </summary>
    internal static StyleOutfitShot WithPrompt(StyleOutfitShot shot, string prompt) => shot with { PromptEnglish = prompt, Camera = string.IsNullOrWhiteSpace(shot.Camera) ? (string.IsNullOrWhiteSpace(shot.Photography?.InstructionEnglish) ? "phone camera, eye level" : shot.Photography.InstructionEnglish) : shot.Camera, Pose = string.IsNullOrWhiteSpace(shot.Pose) ? (string.IsNullOrWhiteSpace(shot.Performance?.BodyMechanics) ? "natural standing pose" : shot.Performance.BodyMechanics) : shot.Pose, Expression = string.IsNullOrWhiteSpace(shot.Expression) ? (string.IsNullOrWhiteSpace(shot.Performance?.GazeAndExpression) ? "natural expression" : shot.Performance.GazeAndExpression) : shot.Expression, StyleReason = string.IsNullOrWhiteSpace(shot.StyleReason) ? (string.IsNullOrWhiteSpace(shot.Photography?.StyleAdaptation) ? "photography-reference reinterpretation" : shot.Photography.StyleAdaptation) : shot.StyleReason };

    /// <summary>
    /// Categories from CompactPieceKindOf. Environment pieces are never listed, support pieces need
    /// an interaction, and Other prints as PIECE.
    /// </summary>
    private enum CompactPieceKind { Worn, Carried, Support, Environment, Other }
}
